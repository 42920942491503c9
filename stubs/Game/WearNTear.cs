// Stand-in for the game's WearNTear: a building piece's health, lost to damage and given back by
// repair, and the snow that settles on it in the Deep North.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood }

    private static readonly int s_snow = "snow".GetStableHashCode();

    // Every piece awake in the world.
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    // Full health; what is left is in the ZDO.
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public Piece m_piece;
    public ZNetView m_nview;
    public Action m_onDestroyed;
    public float m_snowBuildup;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview.GetZDO() == null) return;
        s_allInstances.Add(this);
        m_snowBuildup = m_nview.GetZDO().GetFloat(s_snow);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
    }

    public void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    // In the Deep North snow settles on it, a full load in ten minutes.
    public void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_snowBuildup < 1f
            && WorldGenerator.IsDeepnorth(transform.position.x, transform.position.z))
            ChangeSnow(Time.deltaTime / 600f);
    }

    public void ChangeSnow(float amount)
    {
        m_snowBuildup = Mathf.Clamp01(m_snowBuildup + amount);
        m_nview.GetZDO().Set(s_snow, m_snowBuildup);
    }

    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner() && Destructible.TakeDamage(m_nview, m_health, hit.GetTotalDamage()) <= 0f) DestroyPiece();
    }

    // False when there is nothing to repair.
    public bool Repair()
    {
        if (!m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    public void RPC_Repair(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public void Remove(bool blockDrop = false) => m_nview.InvokeRPC("RPC_Remove", blockDrop);

    public void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsOwner()) DestroyPiece();
    }

    private void DestroyPiece()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}
