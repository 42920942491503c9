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

public partial class Inventory
{
    // Harmony target: bool Inventory.AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool unknown13th, bool unknown14th)
    public Inventory(string name, Sprite bkg, int w, int h) { }
    public bool AddItem(GameObject prefab, int amount) { return default; }
    public bool AddItem(ItemDrop.ItemData item) { return default; }
    public bool CanAddItem(GameObject prefab, int stack = -1) { return default; }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) { return default; }
    public Vector2i FindEmptySlot(bool topFirst) { return default; }
    public int FindFreeStackSpace(string name, float worldLevel) { return default; }
    public List<ItemDrop.ItemData> GetAllItems() { return default; }
    public int GetEmptySlots() { return default; }
    public int GetHeight() { return default; }
    public int GetWidth() { return default; }
    public bool HaveEmptySlot() { return default; }
    public void Load(ZPackage pkg) { }
    public void MoveAll(Inventory fromInventory) { }
    public int NrOfItems() { return default; }
    public void RemoveAll() { }
    public bool RemoveItem(ItemDrop.ItemData item) { return default; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount) { return default; }
    public void Save(ZPackage pkg) { }
    public int m_height;
    public string m_name;
    public Action m_onChanged;
    public int m_width;
}
