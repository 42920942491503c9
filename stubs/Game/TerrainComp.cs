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

public partial class TerrainComp : MonoBehaviour
{
    public static TerrainComp FindTerrainCompiler(Vector3 pos) { return default; }
    public void Save(bool force = false) { }
    public bool m_initialized;
    public float[] m_levelDelta;
    public bool[] m_modifiedHeight;
    public bool[] m_modifiedPaint;
    public ZNetView m_nview;
    public float[] m_smoothDelta;
}
