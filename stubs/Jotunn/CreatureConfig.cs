// Stand-in for Jotunn's CreatureConfig: a creature's name and faction.
using UnityEngine;

namespace Jotunn.Configs;

public class CreatureConfig
{
    public string Name { get; set; }
    public Character.Faction? Faction { get; set; }

    public void Apply(GameObject prefab)
    {
        Character character = prefab.GetComponent<Character>();
        if (Name != null) character.m_name = Name;
        if (Faction.HasValue) character.m_faction = Faction.Value;
    }
}
