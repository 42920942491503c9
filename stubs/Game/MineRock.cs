// Stand-in for the game's MineRock: a rock of a few pieces, each with its own health; a piece
// broken off gives the rock's drops, and the rock goes with its last piece.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "Rock";
    // Each piece's.
    public float m_health = 30f;
    public DropTable m_dropItems = new DropTable();
    // Its pieces: the colliders of its children.
    public Collider[] m_hitAreas;
    public ZNetView m_nview;

    private static int HealthKey(int area) => ("Health" + area).GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>().Where(c => c.gameObject != gameObject).ToArray();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData, int>("RPC_Hit", RPC_Hit);
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (m_nview.GetZDO().GetFloat(HealthKey(i), m_health) <= 0f) m_hitAreas[i].gameObject.SetActive(false);
    }

    // The piece hit, or the first one standing when the hit names none of them.
    public void Damage(HitData hit)
    {
        int area = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (area < 0) area = Array.FindIndex(m_hitAreas, c => c.gameObject.activeSelf);
        if (area >= 0) m_nview.InvokeRPC("RPC_Hit", hit, area);
    }

    public void RPC_Hit(long sender, HitData hit, int area)
    {
        if (!m_nview.IsOwner() || !m_hitAreas[area].gameObject.activeSelf) return;
        float health = m_nview.GetZDO().GetFloat(HealthKey(area), m_health) - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(HealthKey(area), health);
        if (health > 0f) return;
        m_dropItems.DropAround(m_hitAreas[area].bounds.center, 0.5f);
        m_hitAreas[area].gameObject.SetActive(false);
        if (!m_hitAreas.Any(c => c.gameObject.activeSelf)) ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}
