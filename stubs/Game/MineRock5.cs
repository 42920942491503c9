// Stand-in for the game's MineRock5: an ore vein of many pieces, each with its own health; a piece
// broken off gives the vein's drops, and the vein goes with its last piece.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "Rock";
    // Each piece's at first.
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas;
    public ZNetView m_nview;

    private static int HealthKey(int area) => ("Health" + area).GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each child collider is one piece of the vein.
        m_hitAreas = GetComponentsInChildren<Collider>().Where(c => c.gameObject != gameObject)
            .Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat(HealthKey(i), m_health);
            if (m_hitAreas[i].m_health <= 0f) m_hitAreas[i].m_collider.gameObject.SetActive(false);
        }
    }

    // The piece hit, or the first one standing when the hit names none of them.
    public void Damage(HitData hit)
    {
        int area = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (area < 0) area = m_hitAreas.FindIndex(a => a.m_health > 0f);
        if (area >= 0) m_nview.InvokeRPC("RPC_Damage", hit, area);
    }

    public void RPC_Damage(long sender, HitData hit, int area)
    {
        HitArea piece = m_hitAreas[area];
        if (!m_nview.IsOwner() || piece.m_health <= 0f) return;
        piece.m_health -= hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(HealthKey(area), piece.m_health);
        if (piece.m_health > 0f) return;
        m_dropItems.DropAround(piece.m_collider.bounds.center, 0.5f);
        piece.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.All(a => a.m_health <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}
