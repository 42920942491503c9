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

public partial class ObjectDB : MonoBehaviour
{
    public GameObject GetItemPrefab(string name) { return default; }
    public static ObjectDB instance { get; set; }
    public List<StatusEffect> m_StatusEffects;
    public List<GameObject> m_items;
    public List<Recipe> m_recipes;
    public List<TerrainOp> m_terrainOps;
    public Dictionary<int, TerrainOp> m_terrainOpsByHash;
}
