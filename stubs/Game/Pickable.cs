// Stand-in for the game's Pickable: a plant to pick, which drops its item and then grows back
// after a while, or goes when it never does.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The owner carries out a pick RPC: it drops the item and extras, then destroys a plant that never
/// regrows or marks it picked with the time, which Update clears once the respawn time passes.
/// </summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    // 0: picked once, then gone.
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool GetPicked() => m_nview.GetZDO().GetBool(s_picked);

    public void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && GetPicked() &&
            ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat(s_pickedTime) >= m_respawnTimeMinutes * 60f)
            m_nview.GetZDO().Set(s_picked, false);
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        DropTable.Drop(m_itemPrefab, m_amount + bonus, transform.position);
        m_extraDrops.DropAround(transform.position, 0.5f);
        if (m_respawnTimeMinutes <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        m_nview.GetZDO().Set(s_picked, true);
        m_nview.GetZDO().Set(s_pickedTime, (float)ZNet.instance.GetTimeSeconds());
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetPicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetPicked() ? "" : Localization.instance.Localize(GetHoverName() + "\n[E] Pick");

    public string GetHoverName() => m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
}
