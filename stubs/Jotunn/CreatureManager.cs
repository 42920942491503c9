// Stand-in for Jotunn's CreatureManager: makes a mod's creatures spawnable by name.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers;

public class CreatureManager
{
    public static CreatureManager Instance { get; } = new CreatureManager();

    private readonly List<CustomCreature> _creatures = new();

    public bool AddCreature(CustomCreature customCreature)
    {
        _creatures.Add(customCreature);
        return true;
    }

    /// <summary>Stand-in-only, called by PrefabManager.RaiseVanillaPrefabsAvailable.</summary>
    public void RegisterCreatures()
    {
        foreach (CustomCreature creature in _creatures) PrefabManager.AddToZNetScene(creature.Prefab);
    }
}
