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

public partial struct Vector2 : System.IEquatable<Vector2>
{
    public Vector2(float x, float y) { }
    public static float Distance(Vector2 a, Vector2 b) { return default; }
    public static Vector2 operator *(Vector2 a, float d) { return default; }
    public float x;
    public float y;
    public static Vector2 zero { get; set; }
    public bool Equals(Vector2 other) { return default; }
}
