// Stand-in for the game's OfferingBowl: the item offered to call its boss.
using UnityEngine;

public class OfferingBowl : MonoBehaviour
{
    public ItemDrop m_bossItem;
}
