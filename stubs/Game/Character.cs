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

public partial class Character : MonoBehaviour, IDestructible, Hoverable, IWaterInteractable
{
    // Harmony target: virtual string Character.GetHoverText()
    // Harmony target: void Character.RPC_Damage(long sender, HitData hit)
    // Harmony target: virtual string Character.GetHoverText()
    // Harmony target: virtual string Character.GetHoverName()
    public void Damage(HitData hit) { }
    public void ForceJump(Vector3 vel, bool effects = true) { }
    public static List<Character> GetAllCharacters() { return default; }
    public BaseAI GetBaseAI() { return default; }
    public Vector3 GetCenterPoint() { return default; }
    public Character.Faction GetFaction() { return default; }
    public Vector3 GetHeadPoint() { return default; }
    public float GetHealth() { return default; }
    public virtual string GetHoverName() { return default; }
    public int GetLevel() { return default; }
    public float GetMaxHealth() { return default; }
    public SEMan GetSEMan() { return default; }
    public void Heal(float hp, bool showText = true) { }
    public bool InWater() { return default; }
    public bool IsDead() { return default; }
    public bool IsOnGround() { return default; }
    public virtual bool IsPlayer() { return default; }
    public bool IsSwimming() { return default; }
    public bool IsTamed() { return default; }
    public virtual bool IsTeleporting() { return default; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unknown5th = false) { }
    public bool m_aiSkipTarget;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects;
    public Character.Faction m_faction;
    public float m_health;
    public bool m_hideHud;
    public float m_jumpForce;
    public float m_jumpForceForward;
    public HitData m_lastHit;
    public Action<float, Character> m_onDamaged;
    public float m_lavaProximity;
    public string m_name;
    public ZNetView m_nview;
    public float m_runSpeed;
    public bool m_tamed;
    public bool m_tolerateFire;
    public float m_walkSpeed;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }

    public enum Faction
    {
        AnimalsVeg, Dverger, PlayerSpawned, Players, TrainingDummy
    }
}
