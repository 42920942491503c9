// Stand-in for the game's Character: a creature's body, health, level and death, kept in its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, MountainMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int LevelKey = "level".GetStableHashCode();
    // Feet are lifted this far to look for the floor under them, so a character walks up steps and slopes.
    private const float StepHeight = 0.5f;
    private const float Gravity = 9.81f;
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public string m_name = "";
    public Faction m_faction;
    // Health at level 1; each star adds as much again.
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    // Water deeper than this lifts the body off the ground and it swims with its head out.
    public float m_swimDepth = 2f;
    public float m_jumpForce;
    public float m_jumpForceForward;
    public bool m_tamed;
    public bool m_tolerateFire;
    public bool m_aiSkipTarget;
    public bool m_hideHud;
    public float m_lavaProximity;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public HitData m_lastHit;
    // Told each hit that lands: the damage and who dealt it.
    public Action<float, Character> m_onDamaged;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public BaseAI m_baseAI;
    public Tameable m_tameable;
    public SEMan m_seman;
    // What the feet last stood on; null on bare ground found without a collider.
    public Collider m_lastGroundCollider;
    public bool m_onGround;
    public Vector3 m_airVelocity;
    public bool m_dead;
    public int m_level = 1;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
        m_seman = new SEMan();
        if (!m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO zdo = m_nview.GetZDO();
        m_tamed = zdo.GetBool(ZDOVars.s_tamed, m_tamed);
        m_level = zdo.GetInt(LevelKey, 1);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // Keeps the body on what lies under it, or lets it fly on after a jump.
    private void FixedUpdate()
    {
        if (!m_nview.IsValid()) return;
        Vector3 p = transform.position;
        if (m_airVelocity != Vector3.zero)
        {
            p += m_airVelocity * Time.fixedDeltaTime;
            m_airVelocity.y -= Gravity * Time.fixedDeltaTime;
            float stand = StandHeight(p);
            if (p.y <= stand)
            {
                p.y = stand;
                m_airVelocity = Vector3.zero;
            }
        }
        else p.y = StandHeight(p);
        Place(p);
        m_onGround = m_airVelocity == Vector3.zero && !IsSwimming();
    }

    // Moves the body along the ground by step (its height ignored) and turns it that way.
    public void Move(Vector3 step)
    {
        step.y = 0f;
        if (step.sqrMagnitude <= 0f) return;
        transform.rotation = Quaternion.LookRotation(step);
        Vector3 p = transform.position + step;
        if (m_airVelocity == Vector3.zero) p.y = StandHeight(p);
        Place(p);
    }

    public void Place(Vector3 p)
    {
        transform.position = p;
        if (m_body) m_body.position = p;
    }

    // Where the feet rest at this spot: the ground, or in deep water the swimming depth under the surface.
    private float StandHeight(Vector3 p)
    {
        float ground = GroundHeight(p);
        float water = Floating.GetLiquidLevel(p);
        return water - ground > m_swimDepth ? water - m_swimDepth : ground;
    }

    // The first solid thing under the feet (ground, floor, deck); the ground itself when the feet are below it.
    private float GroundHeight(Vector3 p)
    {
        if (Physics.Raycast(p + Vector3.up * StepHeight, Vector3.down, out RaycastHit hit, 1000f, SolidMask, QueryTriggerInteraction.Ignore))
        {
            m_lastGroundCollider = hit.collider;
            return hit.point.y;
        }
        m_lastGroundCollider = null;
        return ZoneSystem.instance.GetGroundHeight(p);
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_airVelocity = vel;
        m_onGround = false;
    }

    public bool IsOnGround() => m_onGround;

    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position);

    public bool InWater() => GetLiquidLevel() > transform.position.y;

    public bool IsSwimming() => GetLiquidLevel() - transform.position.y > m_swimDepth - 0.01f;

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;

    public Vector3 GetHeadPoint()
    {
        if (!m_collider) return transform.position + Vector3.up * 1.6f;
        Bounds bounds = m_collider.bounds;
        return new Vector3(bounds.center.x, bounds.max.y - 0.2f, bounds.center.z);
    }

    public Faction GetFaction() => m_faction;

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public virtual bool IsPlayer() => false;

    // Only a player teleports, and his teleport is over at once.
    public virtual bool IsTeleporting() => false;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public int GetLevel() => m_level;

    // Stars: level 2 is one star. Health grows with the level and is full again.
    public void SetLevel(int level)
    {
        m_level = level;
        m_nview.GetZDO().Set(LevelKey, level);
        SetHealth(GetMaxHealth());
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects) effects.SetupLevelVisualization(level);
    }

    public float GetMaxHealth() => m_health * m_level;

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());

    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));

    public bool IsDead() => m_dead;

    public void Heal(float hp, bool showText = true)
    {
        if (IsDead() || !m_nview.IsOwner()) return;
        SetHealth(GetHealth() + hp);
    }

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        float health = GetHealth() - damage;
        SetHealth(health);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    // Drops the loot and leaves the world through the scene, so the ZDO goes too.
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (m_baseAI) m_baseAI.OnDeath();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.DropAll();
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        if (m_tameable && IsTamed()) return m_tameable.GetHoverText();
        return GetHoverName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        string tamedName = IsTamed() && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
        return tamedName.Length > 0 ? tamedName : Localization.instance.Localize(m_name);
    }

    // Only a player reads messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unknown5th = false) { }
}
