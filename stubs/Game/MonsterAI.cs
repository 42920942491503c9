// Stand-in for the game's MonsterAI: a creature's brain with what it eats; a commanded tame walks after its target.
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public GameObject m_follow;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (!m_follow)
        {
            StopMoving();
            return true;
        }
        // Keeps close, running when left far behind.
        float dist = Vector3.Distance(transform.position, m_follow.transform.position);
        MoveTo(dt, m_follow.transform.position, 3f, dist > 10f);
        return true;
    }
}
