// Stand-in for Jotunn's ItemManager: puts a mod's status effects into ObjectDB and says when the
// items are registered.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers;

public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();

    public static event Action OnItemsRegistered;

    private readonly List<CustomStatusEffect> _statusEffects = new();

    public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
    {
        _statusEffects.Add(customStatusEffect);
        return true;
    }

    /// <summary>
    /// Stand-in-only, called last by PrefabManager.RaiseVanillaPrefabsAvailable, so handlers of
    /// OnItemsRegistered find everything in ObjectDB.
    /// </summary>
    public void RegisterItems()
    {
        ObjectDB db = ObjectDB.instance;
        foreach (CustomStatusEffect custom in _statusEffects)
        {
            if (!db.m_StatusEffects.Contains(custom.StatusEffect)) db.m_StatusEffects.Add(custom.StatusEffect);
        }
        OnItemsRegistered?.Invoke();
    }
}
