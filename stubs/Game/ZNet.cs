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

public partial class ZNet : MonoBehaviour
{
    public ZNetPeer GetPeer(long uid) { return default; }
    public List<ZNetPeer> GetPeers() { return default; }
    public ZNetPeer GetServerPeer() { return default; }
    public DateTime GetTime() { return default; }
    public double GetTimeSeconds() { return default; }
    public static bool IsSinglePlayer { get; set; }
    public static ZNet instance { get; set; }
}
