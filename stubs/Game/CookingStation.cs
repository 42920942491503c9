// Stand-in for the game's CookingStation: slots where raw food cooks over time until it is done,
// and then burns; ovens also burn fuel while they cook.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public enum Status { NotDone, Done, Burnt }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 300f;
    public Switch m_addFuelSwitch;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_addFuelSwitch)
        {
            m_addFuelSwitch.m_onUse = (caller, user, item) => AddFuel(user, item);
            m_addFuelSwitch.m_onHover = () => Localization.instance.Localize($"{m_name} ({GetFuel():0}/{m_maxFuel})\n[E] Add fuel");
        }
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private static int SlotKey(int slot) => ("slot" + slot).GetStableHashCode();
    private static int TimeKey(int slot) => ("slottime" + slot).GetStableHashCode();

    // donePlace: the slot holds something to take off, cooked or burnt.
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool donePlace)
    {
        itemName = m_nview.GetZDO().GetString(SlotKey(slot));
        cookedTime = m_nview.GetZDO().GetFloat(TimeKey(slot));
        status = StatusOf(itemName);
        donePlace = itemName != "" && status != Status.NotDone;
    }

    private Status StatusOf(string itemName) =>
        m_overCookedItem && itemName == m_overCookedItem.gameObject.name ? Status.Burnt
        : m_conversion.Exists(c => c.m_to.gameObject.name == itemName) ? Status.Done : Status.NotDone;

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString(SlotKey(i)) == "") return i;
        return -1;
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public bool IsItemDone(string itemName) => itemName != "" && StatusOf(itemName) != Status.NotDone;

    public bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (RawConversion(m_nview.GetZDO().GetString(SlotKey(i))) != null) return true;
        return false;
    }

    private ItemConversion RawConversion(string itemName) => m_conversion.Find(c => c.m_from.gameObject.name == itemName);

    /// <summary>
    /// Cooking and fuel here advance only by frame time on the owner, so nothing cooks, burns or
    /// uses fuel while no Update runs; the game instead works out the time passed from a world time
    /// kept in the ZDO. Nothing here checks for fire under the station either, while in the game a
    /// station that needs fire cooks only over a lit one.
    /// </summary>
    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !Occupied()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_useFuel)
        {
            if (GetFuel() <= 0f) return;
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString(SlotKey(i));
            if (item == "") continue;
            float time = zdo.GetFloat(TimeKey(i)) + Time.deltaTime;
            zdo.Set(TimeKey(i), time);
            ItemConversion raw = RawConversion(item);
            ItemConversion cooked = m_conversion.Find(c => c.m_to.gameObject.name == item);
            // Done after its cooking time, burnt after twice that.
            if (raw != null && time > raw.m_cookTime) zdo.Set(SlotKey(i), raw.m_to.gameObject.name);
            else if (cooked != null && m_overCookedItem && time > cooked.m_cookTime * 2f) zdo.Set(SlotKey(i), m_overCookedItem.gameObject.name);
        }
    }

    private bool Occupied()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString(SlotKey(i)) != "") return true;
        return false;
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0 || RawConversion(itemName) == null || m_useFuel && GetFuel() <= 0f) return;
        // The item is kept only in the ZDO, and nothing is placed at the slot's transform, so in
        // this stub the food is not shown on the station as it is in the game.
        m_nview.GetZDO().Set(SlotKey(slot), itemName);
        m_nview.GetZDO().Set(TimeKey(slot), 0f);
    }

    // Takes done or burnt food off; it drops beside the station, on the side of whoever took it.
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            GetSlot(i, out string item, out _, out _, out bool done);
            if (!done) continue;
            Vector3 toward = userPoint - m_slots[i].position;
            toward.y = 0f;
            DropTable.Drop(ZNetScene.instance.GetPrefab(item), 1, m_slots[i].position + toward.normalized * 0.8f);
            m_nview.GetZDO().Set(SlotKey(i), "");
            m_nview.GetZDO().Set(TimeKey(i), 0f);
            amount--;
        }
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // E takes done food off, else puts raw food from the inventory on.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slots.Length; i++)
            if (IsItemDone(m_nview.GetZDO().GetString(SlotKey(i))))
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
                return true;
            }
        return UseItem(user, user.GetInventory().GetAllItems().Find(i => RawConversion(i.m_dropPrefab.name) != null));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (m_useFuel && m_fuelItem && item.m_dropPrefab == m_fuelItem.gameObject) return AddFuel(user, item);
        if (RawConversion(item.m_dropPrefab.name) == null || GetFreeSlot() < 0 || m_useFuel && GetFuel() <= 0f)
        {
            user.Message(MessageHud.MessageType.Center, GetFreeSlot() < 0 ? "It's full" : "It can't cook that now");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, false);
        return true;
    }

    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().Find(i => m_fuelItem && i.m_dropPrefab == m_fuelItem.gameObject);
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        var text = m_name;
        if (m_useFuel) text += $" (fuel {GetFuel():0}/{m_maxFuel})";
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "") text += $"\n{item}: {status}";
        }
        return Localization.instance.Localize(text + "\n[E] Cook or take off");
    }

    public string GetHoverName() => m_name;
}
