// Stand-in for the game's SEMan: the status effects on one character, by name hash. An effect
// whose time is up is gone.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    // Puts on a copy of the ObjectDB effect, under its name; one already on only has its time reset,
    // and only when asked.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0, long attacker = -1)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (!effect)
        {
            StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
            if (!template) return null;
            effect = Object.Instantiate(template);
            effect.name = template.name;
            m_statusEffects.Add(effect);
        }
        else if (!resetTime) return effect;
        effect.m_startTime = Time.time;
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        m_statusEffects.RemoveAll(effect => effect.IsDone());
        return m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) =>
        m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
}
