// Stand-in for the game's TreeLog: a fallen log that takes chopping until it splits into smaller
// logs, or into its drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public GameObject m_subLogPrefab;
    // Where the smaller logs lie once it splits.
    public Transform[] m_subLogPoints = new Transform[0];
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
        if (m_subLogPrefab)
            foreach (Transform point in m_subLogPoints)
                Instantiate(m_subLogPrefab, point.position, point.rotation);
        m_dropWhenDestroyed.DropAround(transform.position, 1f);
        ZNetScene.instance.Destroy(gameObject);
    }
}
