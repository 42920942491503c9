// Stand-in for the game's DropTable: the items something gives, a stack of each entry.
using System.Collections.Generic;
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

    // What the table gives, a stack of between min and max of each entry, dropped round a point.
    public void DropAround(Vector3 center, float radius)
    {
        foreach (DropData drop in m_drops)
        {
            Vector2 offset = Random.insideUnitCircle * radius;
            Drop(drop.m_item, Random.Range(drop.m_stackMin, drop.m_stackMax + 1), center + new Vector3(offset.x, 0f, offset.y));
        }
    }

    // A stack of an item dropped at a point comes to rest on the ground below it.
    public static ItemDrop Drop(GameObject item, int amount, Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        return ItemDrop.DropItem(item.GetComponent<ItemDrop>().m_itemData, amount, at, Quaternion.identity);
    }
}
