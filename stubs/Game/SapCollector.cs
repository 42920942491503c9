// Stand-in for the game's SapCollector: sap that builds up over time, taken out all at once.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sap collector";
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetLevel() => Buildup.GetLevel(m_nview);

    public void Update() => Buildup.Grow(m_nview, m_maxLevel, m_secPerUnit);

    public void RPC_Extract(long sender) => Buildup.Extract(m_nview, m_spawnItem, m_spawnPoint);

    public bool Interact(Humanoid user, bool hold, bool alt) => Buildup.Interact(m_nview, hold);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Buildup.GetHoverText(m_nview, m_name, m_maxLevel);

    public string GetHoverName() => m_name;
}
