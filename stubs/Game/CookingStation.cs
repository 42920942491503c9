// Stand-in scaffold (generated from shared/host-surface.md): signatures only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Object = UnityEngine.Object;

public partial class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    // Harmony target: void CookingStation.Awake()
    // Harmony target: string CookingStation.GetHoverText()
    public int GetFreeSlot() { return default; }
    public float GetFuel() { return default; }
    public void GetSlot(int slot, out string itemName, out float cookedTime, out CookingStation.Status status, out bool donePlace) { itemName = default; cookedTime = default; status = default; donePlace = default; }
    public bool HaveUncookedItem() { return default; }
    public bool IsItemDone(string itemName) { return default; }
    public Switch m_addFuelSwitch;
    public List<CookingStation.ItemConversion> m_conversion;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public string m_name;
    public ZNetView m_nview;
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots;
    public bool m_useFuel;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public enum Status
    {
        Burnt, NotDone
    }
}
