// Stand-in for the game's Inventory: a grid of item stacks. Adding tops up the stacks already
// there before taking empty slots; every change raises m_onChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    // The first free slot row by row, from the top row or from the bottom one; (-1, -1) when full.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    // Room left in the stacks of that item already here.
    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(item => item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
            .Sum(item => item.m_shared.m_maxStackSize - item.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // Fills the stacks of the same item first, then empty slots. The stack itself goes into the
    // last slot it needs; when not all of it fits, it keeps what is left over and false is returned.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int maxStack = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality
                || stack.m_worldLevel != item.m_worldLevel || stack.m_stack >= maxStack) continue;
            int moved = Mathf.Min(item.m_stack, maxStack - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        bool added = item.m_stack == 0;
        while (!added)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            if (item.m_stack <= maxStack)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                added = true;
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = maxStack;
                part.m_gridPos = slot;
                m_inventory.Add(part);
                item.m_stack -= maxStack;
            }
        }
        Changed();
        return added;
    }

    // How a saved stack comes back (Load): at its saved slot, which may lie outside the grid when
    // the grid has shrunk since. The mod patches this overload to move old slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp,
        bool unknown13th, bool unknown14th)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        if (!prefab || GetItemAt(pos.x, pos.y) != null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_gridPos = pos;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevel;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount off the stack; a stack taken down to nothing leaves the grid.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Everything that fits moves here; what does not stays behind.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int prefabHash = pkg.ReadString().GetStableHashCode();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            AddItem(prefabHash, stack, durability, pos, false, quality, variant, crafterID, crafterName, null, worldLevel, false, false, false);
        }
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}
