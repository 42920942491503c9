// Stand-in scaffold (generated from shared/host-surface.md): signatures only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public partial class PrefabManager : IManager
{
    public GameObject CreateClonedPrefab(string name, string baseName) { return default; }
    public GameObject CreateEmptyPrefab(string name, bool addZNetView = true) { return default; }
    public GameObject GetPrefab(string name) { return default; }
    public static PrefabManager Instance { get; set; }
    public static event Action OnVanillaPrefabsAvailable;

    public static partial class Cache
    {
        public static Dictionary<string, Object> GetPrefabs(Type type) { return default; }
    }
}
