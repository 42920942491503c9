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

public partial struct Color : System.IEquatable<Color>
{
    public Color(float r, float g, float b) { }
    public Color(float r, float g, float b, float a) { }
    public float a;
    public float b;
    public static Color black { get; set; }
    public float g;
    public static Color operator *(Color a, Color b) { return default; }
    public static Color operator *(Color a, float b) { return default; }
    public float r;
    public bool Equals(Color other) { return default; }
}
