// Stand-in for Jotunn's CustomCreature: a mod's creature prefab with its config applied.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomCreature
{
    public GameObject Prefab { get; }

    // fixReference asks Jotunn to swap placeholder references for the game's; no placeholders
    // are made here, so there is nothing to fix.
    public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
    {
        Prefab = creaturePrefab;
        creatureConfig.Apply(creaturePrefab);
    }
}
