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

public static partial class Mathf
{
    public static float Abs(float f) { return default; }
    public static int Abs(int value) { return default; }
    public static bool Approximately(float a, float b) { return default; }
    public static float Ceil(float f) { return default; }
    public static int CeilToInt(float f) { return default; }
    public static float Clamp(float value, float min, float max) { return default; }
    public static int Clamp(int value, int min, int max) { return default; }
    public static float Clamp01(float value) { return default; }
    public static float Cos(float f) { return default; }
    public static float Floor(float f) { return default; }
    public static int FloorToInt(float f) { return default; }
    public static float Max(float a, float b) { return default; }
    public static float Max(params float[] values) { return default; }
    public static int Max(int a, int b) { return default; }
    public static float Min(float a, float b) { return default; }
    public static int Min(int a, int b) { return default; }
    public static int Min(params int[] values) { return default; }
    public const float PI = default;
    public static float Pow(float f, float p) { return default; }
    public static float Round(float f) { return default; }
    public static int RoundToInt(float f) { return default; }
    public static float Sign(float f) { return default; }
    public static float Sin(float f) { return default; }
}
