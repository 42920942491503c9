// Stand-in for the game's ShieldGenerator: a dome kept up by fuel, filled one unit at a time.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds fuel but never spends it or raises a dome; the game's generator uses up fuel as its shield
/// takes hits.
/// </summary>
public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    // Every generator awake in the world.
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public string m_name = "Shield generator";
    public ItemDrop[] m_fuelItems = new ItemDrop[0];
    public int m_maxFuel = 10;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_instances.Add(this);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void OnDestroy() => m_instances.Remove(this);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && UseItem(user, user.GetInventory().GetAllItems().Find(i => m_fuelItems.Any(f => f.gameObject == i.m_dropPrefab)));

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_fuelItems.Any(f => f.gameObject == item.m_dropPrefab) || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize($"{m_name} ({GetFuel():0}/{m_maxFuel})\n[E] Add fuel");

    public string GetHoverName() => m_name;
}
