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

public partial class HitData
{
    public HitData() { }
    public Character GetAttacker() { return default; }
    public float GetTotalDamage() { return default; }
    public void SetAttacker(Character attacker) { }
    public HitData.DamageTypes m_damage;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public HitData.HitType m_hitType;
    public Vector3 m_point;
    public short m_toolTier;

    public enum DamageModifier
    {
        Immune
    }

    public partial struct DamageModifiers
    {
        public HitData.DamageModifier m_fire;
        public HitData.DamageModifier m_poison;
    }

    public partial struct DamageTypes
    {
        public float GetTotalDamage() { return default; }
        public void Modify(float multiplier) { }
        public float m_blunt;
        public float m_chop;
        public float m_damage;
        public float m_pickaxe;
        public float m_slash;
    }

    public enum HitType
    {
        AshlandsOcean, CinderFire, Tree
    }
}
