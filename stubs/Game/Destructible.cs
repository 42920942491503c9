// Stand-in for the game's Destructible: something that takes damage until it breaks, giving its
// drops and turning into what it leaves behind.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;
    // Broken already: a second blow in the same frame drops nothing more.
    public bool m_broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_broken) return;
        // Tools count here: an axe breaks a stump, a pickaxe a pile of stones.
        if (TakeDamage(m_nview, m_health, hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe) <= 0f) Destroy(hit);
    }

    // Takes damage off the health kept in the ZDO (full at first) and gives what is left.
    public static float TakeDamage(ZNetView nview, float fullHealth, float damage)
    {
        float health = nview.GetZDO().GetFloat(ZDOVars.s_health, fullHealth) - damage;
        nview.GetZDO().Set(ZDOVars.s_health, health);
        return health;
    }

    public void Destroy(HitData hit = null)
    {
        if (m_broken) return;
        m_broken = true;
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops) drops.OnDestroyed();
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
