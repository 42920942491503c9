// Stand-in for the game's CharacterDrop: the loot a creature leaves when it dies.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        // The chance doubles with each star.
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Rolls each drop at the creature's level and spawns what came up, one item at a time, around its middle.
    public void DropAll()
    {
        Character character = GetComponent<Character>();
        Vector3 center = character.GetCenterPoint();
        foreach (Drop drop in m_drops)
        {
            float chance = drop.m_chance * (drop.m_levelMultiplier ? Mathf.Pow(2f, character.GetLevel() - 1) : 1f);
            if (Random.value > chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
            {
                Vector2 offset = Random.insideUnitCircle * 0.5f;
                Instantiate(drop.m_prefab, center + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
        }
    }
}
