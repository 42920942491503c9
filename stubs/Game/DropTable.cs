// Stand-in for the game's DropTable: the items something gives, drawn at random.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();
    // How many draws; with m_oneOfEach no entry is drawn twice.
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // One entry per item given.
    public List<GameObject> GetDropList()
    {
        var items = new List<GameObject>();
        if (Random.value > m_dropChance) return items;
        var left = new List<DropData>(m_drops);
        for (int draws = Random.Range(m_dropMin, m_dropMax + 1); draws > 0 && left.Count > 0; draws--)
        {
            DropData drop = left[Random.Range(0, left.Count)];
            if (m_oneOfEach) left.Remove(drop);
            for (int n = Random.Range(drop.m_stackMin, drop.m_stackMax + 1); n > 0; n--) items.Add(drop.m_item);
        }
        return items;
    }

    // What the table gives, a stack of each item, dropped round a point.
    public void DropAround(Vector3 center, float radius)
    {
        foreach (var item in GetDropList().GroupBy(i => i))
        {
            Vector2 offset = Random.insideUnitCircle * radius;
            Drop(item.Key, item.Count(), center + new Vector3(offset.x, 0f, offset.y));
        }
    }

    // A stack of an item dropped at a point comes to rest on the ground below it.
    public static ItemDrop Drop(GameObject item, int amount, Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        return ItemDrop.DropItem(item.GetComponent<ItemDrop>().m_itemData, amount, at, Quaternion.identity);
    }
}
