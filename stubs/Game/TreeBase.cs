// Stand-in for the game's TreeBase: a standing tree that takes chopping until it falls, leaving
// its stump, its trunk as a log lying the way it fell, and its drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 40f;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || Destructible.TakeDamage(m_nview, m_health, hit.m_damage.m_chop) > 0f) return;
        Vector3 fall = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z);
        if (fall.sqrMagnitude < 0.01f) fall = transform.forward;
        fall.Normalize();
        if (m_stubPrefab) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab)
        {
            Vector3 at = transform.position + fall * 4f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Instantiate(m_logPrefab, at, Quaternion.LookRotation(fall));
        }
        m_dropWhenDestroyed.DropAround(transform.position, 1f);
        ZNetScene.instance.Destroy(gameObject);
    }
}
