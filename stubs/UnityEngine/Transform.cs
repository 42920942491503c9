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

public partial class Transform : Component, System.Collections.IEnumerable
{
    public Transform Find(string n) { return default; }
    public System.Collections.IEnumerator GetEnumerator() { return default; }
    public void SetParent(Transform parent, bool worldPositionStays) { }
    public int childCount { get; set; }
    public Vector3 forward { get; set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; }
    public Vector3 localScale { get; set; }
    public Vector3 lossyScale { get; set; }
    public Transform parent { get; set; }
    public Vector3 position { get; set; }
    public Vector3 right { get; set; }
    public Transform root { get; set; }
    public Quaternion rotation { get; set; }
    public Vector3 up { get; set; }
}
