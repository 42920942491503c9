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

public partial class Smelter : MonoBehaviour
{
    // Harmony target: void Smelter.Awake()
    public float GetFuel() { return default; }
    public int GetProcessedQueueSize() { return default; }
    public int GetQueueSize() { return default; }
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public List<Smelter.ItemConversion> m_conversion;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public int m_maxOre;
    public string m_name;
    public ZNetView m_nview;
    public Transform m_outputPoint;

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}
