// Stand-in for the game's Smelter: fuel and a queue of ore, turned into products over time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private static readonly int s_queue = "queue".GetStableHashCode();
    private static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    private static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    private static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();

    public string m_name = "Smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    // Products are kept in the machine until it is emptied, instead of dropping one by one.
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = () => Hover($"{GetQueueSize()}/{m_maxOre}", "Add ore");
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = () => Hover($"{GetFuel():0}/{m_maxFuel}", "Add " + m_fuelItem.m_itemData.m_shared.m_name);
        }
        if (m_emptyOreSwitch)
        {
            m_emptyOreSwitch.m_onUse = (caller, user, item) => { m_nview.InvokeRPC("RPC_EmptyProcessed"); return true; };
            m_emptyOreSwitch.m_onHover = () => Hover($"{GetProcessedQueueSize()} done", "Empty");
        }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public int GetQueueSize() => Queue().Count;
    public int GetProcessedQueueSize() => m_nview.GetZDO().GetInt(s_spawnAmount);

    private List<string> Queue() =>
        m_nview.GetZDO().GetString(s_queue).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

    private ItemConversion GetConversion(string ore) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == ore);

    private Vector3 OutputPosition => m_outputPoint ? m_outputPoint.position : transform.position;

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        m_nview.GetZDO().Set(s_queue, string.Join(",", Queue().Append(name)));
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    public void RPC_EmptyProcessed(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || GetProcessedQueueSize() == 0) return;
        DropTable.Drop(ZNetScene.instance.GetPrefab(zdo.GetString(s_spawnOre)), GetProcessedQueueSize(), OutputPosition);
        zdo.Set(s_spawnAmount, 0);
    }

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = GetFuel();
        // A heater turns nothing into anything: it only burns its fuel.
        if (m_conversion.Count == 0)
        {
            if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerProduct * m_fuelPerProduct));
            return;
        }
        List<string> queue = Queue();
        if (queue.Count == 0)
        {
            zdo.Set(s_bakeTimer, 0f);
            return;
        }
        // Out of fuel the work waits where it was.
        if (m_fuelItem && fuel < m_fuelPerProduct) return;
        // Counts only frame time while this object is loaded and owned, unlike the game's Smelter,
        // which keeps a start time in its ZDO and catches up on the time it was away.
        float bake = zdo.GetFloat(s_bakeTimer) + Time.deltaTime;
        while (queue.Count > 0 && bake >= m_secPerProduct && (!m_fuelItem || fuel >= m_fuelPerProduct))
        {
            bake -= m_secPerProduct;
            if (m_fuelItem) fuel -= m_fuelPerProduct;
            Produce(GetConversion(queue[0]).m_to);
            queue.RemoveAt(0);
        }
        zdo.Set(s_bakeTimer, bake);
        zdo.Set(ZDOVars.s_fuel, fuel);
        zdo.Set(s_queue, string.Join(",", queue));
    }

    private void Produce(ItemDrop product)
    {
        if (!m_spawnStack)
        {
            DropTable.Drop(product.gameObject, 1, OutputPosition);
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        // What is held is one kind: a different product first drops the held ones.
        if (zdo.GetString(s_spawnOre) != product.gameObject.name) RPC_EmptyProcessed(0L);
        zdo.Set(s_spawnOre, product.gameObject.name);
        zdo.Set(s_spawnAmount, GetProcessedQueueSize() + 1);
    }

    private bool OnAddOre(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().Find(i => GetConversion(i.m_dropPrefab.name) != null);
        if (item == null || GetConversion(item.m_dropPrefab.name) == null)
        {
            user.Message(MessageHud.MessageType.Center, "Nothing to put in");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, false);
        return true;
    }

    private bool OnAddFuel(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab == m_fuelItem.gameObject);
        if (item == null || item.m_dropPrefab != m_fuelItem.gameObject || GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, item == null ? "No fuel" : "It's full");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string Hover(string state, string use) => Localization.instance.Localize($"{m_name} ({state})\n[E] {use}");
}
