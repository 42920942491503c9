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

public partial class Heightmap : MonoBehaviour
{
    public static bool AtMaxLevelDepth(Vector3 worldPos) { return default; }
    public static Heightmap.Biome FindBiome(Vector3 point) { return default; }
    public static Heightmap FindHeightmap(Vector3 point) { return default; }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) { }
    public TerrainComp GetAndCreateTerrainCompiler() { return default; }
    public float GetCultivationMask(Vector3 worldPos) { return default; }
    public static bool GetHeight(Vector3 worldPos, out float height) { height = default; return default; }
    public Color GetPaintMask(Vector3 worldPos) { return default; }
    public void Poke(int a, bool delayed) { }
    public void WorldToVertex(Vector3 worldPos, out int x, out int y) { x = default; y = default; }
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y) { x = default; y = default; }
    public float m_scale;
    public int m_width;

    [System.Flags]
    public enum Biome
    {
        AshLands, BlackForest, DeepNorth, Meadows, Mistlands, Mountain, None, Ocean, Plains, Swamp
    }
}
