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

namespace UnityEngine;

public static partial class Random
{
    public static float Range(float minInclusive, float maxInclusive) { return default; }
    public static int Range(int minInclusive, int maxExclusive) { return default; }
    public static Vector2 insideUnitCircle { get; set; }
    public static Vector3 insideUnitSphere { get; set; }
    public static float value { get; set; }
}
