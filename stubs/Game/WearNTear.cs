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

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public void ChangeSnow(float amount) { }
    public void Damage(HitData hit) { }
    public void Remove(bool blockDrop = false) { }
    public bool Repair() { return default; }
    public bool m_autoCreateFragments;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect;
    public float m_health;
    public EffectList m_hitEffect;
    public WearNTear.MaterialType m_materialType;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public ZNetView m_nview;
    public Action m_onDestroyed;
    public Piece m_piece;
    public float m_snowBuildup;
    public bool m_supports;
    public static List<WearNTear> s_allInstances;

    public enum MaterialType
    {
        Wood
    }
}
