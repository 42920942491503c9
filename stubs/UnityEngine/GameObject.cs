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

public partial class GameObject : Object
{
    public GameObject(string name) { }
    public T AddComponent<T>() { return default; }
    public T GetComponent<T>() { return default; }
    public T GetComponentInChildren<T>() { return default; }
    public T GetComponentInParent<T>() { return default; }
    public T[] GetComponents<T>() { return default; }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { return default; }
    public void SetActive(bool value) { }
    public bool activeInHierarchy { get; set; }
    public bool activeSelf { get; set; }
    public Transform transform { get; set; }
}
