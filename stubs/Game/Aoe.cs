// Stand-in for the game's Aoe: an area that hurts the characters in it once per interval (spikes, bursts).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 1f;
    public float m_hitInterval = 1f;
    private float m_hitTimer;

    private void FixedUpdate()
    {
        m_hitTimer -= Time.fixedDeltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        var hit = new HashSet<Character>();
        // Only characters are hit in this stub, of any faction; the game's Aoe can also hit props
        // and other destructibles, and chooses its targets by faction settings.
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius, LayerMask.GetMask("character"), QueryTriggerInteraction.UseGlobal))
        {
            if (!ShouldHit(collider)) continue;
            Character character = Projectile.FindHitObject(collider).GetComponent<Character>();
            if (!hit.Add(character)) continue;
            character.Damage(new HitData { m_damage = m_damage, m_point = collider.ClosestPoint(transform.position), m_hitCollider = collider });
        }
    }

    // A living character with some of it within the radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldHit(Collider collider)
    {
        GameObject target = Projectile.FindHitObject(collider);
        Character character = target ? target.GetComponent<Character>() : null;
        if (!character || character.IsDead()) return false;
        return Vector3.Distance(collider.ClosestPoint(transform.position), transform.position) <= m_radius;
    }
}
