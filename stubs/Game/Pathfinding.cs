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

public partial class Pathfinding : MonoBehaviour
{
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, Pathfinding.AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false) { return default; }
    public Pathfinding.AgentSettings GetSettings(Pathfinding.AgentType agentType) { return default; }
    public void PokeArea(Vector3 point, Pathfinding.AgentType agentType) { }
    public static Pathfinding instance { get; set; }

    public partial class AgentSettings
    {
        public int m_areaMask;
        public NavMeshBuildSettings m_build;
    }

    public enum AgentType
    {
        Humanoid, HumanoidNoSwim
    }
}
