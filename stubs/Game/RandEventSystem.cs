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

public partial class RandEventSystem : MonoBehaviour
{
    // Harmony target: void RandEventSystem.SetActiveEvent(RandomEvent ev, bool end = false)
    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev) { return default; }
    public void SetActiveEvent(RandomEvent ev, bool end = false) { }
    public static RandEventSystem instance { get; set; }
    public List<RandomEvent> m_events;
}
