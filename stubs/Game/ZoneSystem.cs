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

public partial class ZoneSystem : MonoBehaviour
{
    public bool GetGlobalKey(GlobalKeys key) { return default; }
    public bool GetGlobalKey(string name) { return default; }
    public float GetGroundHeight(Vector3 p) { return default; }
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = default; return default; }
    public void RemoveGlobalKey(string name) { }
    public void SetGlobalKey(string name) { }
    public static ZoneSystem instance { get; set; }
    public float m_waterLevel;
}
