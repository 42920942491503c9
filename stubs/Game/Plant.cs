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

public partial class Plant : SlowUpdate, Hoverable
{
    // Harmony target: void Plant.Awake()
    public bool HaveGrowSpace() { return default; }
    public Heightmap.Biome m_biome;
    public float m_growRadius;
    public GameObject[] m_grownPrefabs;
    public bool m_needCultivatedGround;
    public ZNetView m_nview;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }
}
