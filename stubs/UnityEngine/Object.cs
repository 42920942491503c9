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

public partial class Object
{
    public static void Destroy(Object obj) { }
    public static void Destroy(Object obj, float t) { }
    public static void DestroyImmediate(Object obj) { }
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) { return default; }
    public static Object[] FindObjectsOfType(Type type) { return default; }
    public static T[] FindObjectsOfType<T>() { return default; }
    public int GetInstanceID() { return default; }
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) { return default; }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) { return default; }
    public string name { get; set; }
    public static bool operator ==(Object x, Object y) { return default; }
    public static implicit operator bool(Object exists) { return default; }
    public static bool operator !=(Object x, Object y) { return default; }
}
