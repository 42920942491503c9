// Stand-in for the game's Trader: what a trader sells.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
    }

    public List<TradeItem> m_items = new List<TradeItem>();
}
