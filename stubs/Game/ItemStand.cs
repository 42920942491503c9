// Stand-in for the game's ItemStand: the items it can hold.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
}
