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

public partial struct Vector3 : System.IEquatable<Vector3>
{
    public Vector3(float x, float y, float z) { }
    public static Vector3 Cross(Vector3 lhs, Vector3 rhs) { return default; }
    public static float Distance(Vector3 a, Vector3 b) { return default; }
    public static float Dot(Vector3 lhs, Vector3 rhs) { return default; }
    public void Normalize() { }
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) { return default; }
    public static Vector3 Scale(Vector3 a, Vector3 b) { return default; }
    public override string ToString() { return default; }
    public string ToString(string format) { return default; }
    public static Vector3 down { get; set; }
    public static Vector3 forward { get; set; }
    public float magnitude { get => default; set { } }
    public Vector3 normalized { get => default; set { } }
    public static Vector3 one { get; set; }
    public static Vector3 operator +(Vector3 a, Vector3 b) { return default; }
    public static Vector3 operator /(Vector3 a, float d) { return default; }
    public static bool operator ==(Vector3 lhs, Vector3 rhs) { return default; }
    public static bool operator !=(Vector3 lhs, Vector3 rhs) { return default; }
    public static Vector3 operator *(Vector3 a, float d) { return default; }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return default; }
    public static Vector3 operator -(Vector3 a) { return default; }
    public float sqrMagnitude { get => default; set { } }
    public static Vector3 up { get; set; }
    public float x;
    public float y;
    public float z;
    public static Vector3 zero { get; set; }
    public bool Equals(Vector3 other) { return default; }
}
