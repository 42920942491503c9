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

public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    // Harmony target: void MineRock5.Awake()
    public void Damage(HitData hit) { }
    public DropTable m_dropItems;
    public List<MineRock5.HitArea> m_hitAreas;
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }

    public partial class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }
}
