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

public partial class WorldGenerator
{
    public static float GetAshlandsOceanGradient(Vector3 pos) { return default; }
    public Heightmap.Biome GetBiome(Vector3 point) { return default; }
    public float GetHeight(float wx, float wy) { return default; }
    public static bool IsDeepnorth(float x, float y) { return default; }
    public static WorldGenerator instance { get; set; }
}
