// Stand-in for the game's SapCollector: sap that builds up over time, taken out all at once.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();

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

    public int GetLevel() => m_nview.GetZDO().GetInt(s_level);

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || GetLevel() >= m_maxLevel) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(s_product) + Time.deltaTime;
        if (product >= m_secPerUnit)
        {
            product -= m_secPerUnit;
            zdo.Set(s_level, GetLevel() + 1);
        }
        zdo.Set(s_product, product);
    }

    public void RPC_Extract(long sender)
    {
        if (!m_nview.IsOwner() || GetLevel() == 0) return;
        DropTable.Drop(m_spawnItem.gameObject, GetLevel(), m_spawnPoint ? m_spawnPoint.position : transform.position);
        m_nview.GetZDO().Set(s_level, 0);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() == 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ({GetLevel()}/{m_maxLevel})" + (GetLevel() > 0 ? "\n[E] Extract" : ""));

    public string GetHoverName() => m_name;
}
