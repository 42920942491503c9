// Stand-in for Jotunn's PrefabManager: finds the game's prefabs, makes the mod's own (clones and
// empty ones) under Jotunn's inactive container, and raises the vanilla-prefabs event, after which
// everything the handlers added goes into the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    public static PrefabManager Instance { get; } = new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    // What was made through Jotunn, by name; GetPrefab looks here before the game.
    private readonly Dictionary<string, GameObject> _prefabs = new();
    private GameObject _container;

    // Inactive, as the game's own prefab root is, so what is kept under it never wakes.
    private Transform Container
    {
        get
        {
            if (!_container)
            {
                _container = new GameObject("Jotunn Prefabs");
                _container.SetActive(false);
            }
            return _container.transform;
        }
    }

    /// <summary>
    /// Stand-in-only: the host and the tests call it once the base content exists, as Jotunn
    /// does when the game's prefabs are up. The handlers register their pieces, creatures and
    /// status effects, which then go into the game, and the items-registered event follows.
    /// </summary>
    public void RaiseVanillaPrefabsAvailable()
    {
        OnVanillaPrefabsAvailable?.Invoke();
        PieceManager.Instance.RegisterPieces();
        CreatureManager.Instance.RegisterCreatures();
        ItemManager.Instance.RegisterItems();
    }

    public GameObject GetPrefab(string name)
    {
        if (_prefabs.TryGetValue(name, out GameObject own) && own) return own;
        return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        // Null when there is no such prefab; the caller says what is missing.
        GameObject prefabBase = GetPrefab(baseName);
        return prefabBase ? CreateClonedPrefab(name, prefabBase) : null;
    }

    public GameObject CreateClonedPrefab(string name, GameObject prefabBase)
    {
        GameObject clone = Object.Instantiate(prefabBase, Container, false);
        clone.name = name;
        _prefabs[name] = clone;
        return clone;
    }

    public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
    {
        var prefab = new GameObject(name);
        // Parented before any component is added, so none of them wakes.
        prefab.transform.SetParent(Container, false);
        if (addZNetView) prefab.AddComponent<ZNetView>();
        _prefabs[name] = prefab;
        return prefab;
    }

    /// <summary>Makes a prefab spawnable by name and by hash, as the game's own are.</summary>
    public static void AddToZNetScene(GameObject prefab)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public static class Cache
    {
        /// <summary>
        /// The game's prefabs and Jotunn's that are of the type, by name. Only GameObjects are
        /// cached here, which is what src/ asks for.
        /// </summary>
        public static Dictionary<string, Object> GetPrefabs(Type type)
        {
            var found = new Dictionary<string, Object>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Concat(Instance._prefabs.Values))
            {
                if (type.IsInstanceOfType(prefab)) found[prefab.name] = prefab;
            }
            return found;
        }
    }
}
