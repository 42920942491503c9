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

public partial class BaseAI : MonoBehaviour
{
    public virtual void Awake() { }
    public static List<BaseAI> BaseAIInstances;
    public bool IsAggravated() { return default; }
    public bool IsAlerted() { return default; }
    public void LookAt(Vector3 point) { }
    public bool MoveTo(float dt, Vector3 point, float dist, bool run) { return default; }
    public void MoveTowards(Vector3 dir, bool run) { }
    public virtual void OnDeath() { }
    public virtual void OnDisable() { }
    public void StopMoving() { }
    public virtual bool UpdateAI(float dt) { return default; }
    public ZSyncAnimation m_animator;
    public bool m_avoidWater;
    public Rigidbody m_body;
    public Character m_character;
    public string m_deathMessage;
    public float m_lastFindPathTime;
    public ZNetView m_nview;
    public Pathfinding.AgentType m_pathAgentType;
    public string m_spawnMessage;
}
