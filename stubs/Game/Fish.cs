// Stand-in for the game's Fish: on a fish item, what it bites on and what catching it gives.
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public List<BaitSetting> m_baits = new List<BaitSetting>();
}
