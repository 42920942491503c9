// Stand-in for the game's Fermenter: a barrel that turns what it is filled with into its product
// over time, while it stands under a roof, to be tapped once ready.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    private static readonly int s_content = "Content".GetStableHashCode();
    private static readonly int s_startTime = "StartTime".GetStableHashCode();

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public float m_tapDelay = 1.5f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    // The hash of the prefab name of what it holds, 0 when empty.
    public int GetContent() => m_nview.GetZDO().GetInt(s_content);

    private float Elapsed => (float)ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat(s_startTime);

    // Nothing built above it within 30 m: it stands under the open sky.
    public bool IsExposed() => !Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, 30f,
        LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore);

    public Status GetStatus() =>
        GetContent() != 0 && Elapsed >= m_fermentationDuration ? Status.Ready
        : IsExposed() ? Status.Exposed
        : GetContent() == 0 ? Status.Empty : Status.Fermenting;

    // Under the open sky the brew waits: its time starts again from now.
    public void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && GetStatus() == Status.Exposed && GetContent() != 0)
            m_nview.GetZDO().Set(s_startTime, (float)ZNet.instance.GetTimeSeconds());
    }

    private ItemConversion Conversion(int content) =>
        m_conversion.Find(c => c.m_from.gameObject.name.GetStableHashCode() == content);

    public void RPC_AddItem(long sender, int item, bool cheated)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || Conversion(item) == null) return;
        m_nview.GetZDO().Set(s_content, item);
        m_nview.GetZDO().Set(s_startTime, (float)ZNet.instance.GetTimeSeconds());
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion conversion = Conversion(GetContent());
        DropTable.Drop(conversion.m_to.gameObject, conversion.m_producedItems,
            m_outputPoint ? m_outputPoint.position : transform.position);
        m_nview.GetZDO().Set(s_content, 0);
    }

    // E taps it when ready, else fills it from the inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        return UseItem(user, user.GetInventory().GetAllItems().Find(i => Conversion(i.m_dropPrefab.name.GetStableHashCode()) != null));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || GetStatus() != Status.Empty || Conversion(item.m_dropPrefab.name.GetStableHashCode()) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Status status = GetStatus();
        return Localization.instance.Localize($"{m_name} ({status})" + (status == Status.Ready ? "\n[E] Tap" : status == Status.Empty ? "\n[E] Fill" : ""));
    }

    public string GetHoverName() => m_name;
}
