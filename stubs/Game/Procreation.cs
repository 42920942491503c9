// Stand-in for the game's Procreation: a fed tame with a partner near gathers love over time, gets pregnant and has its offspring.
using System;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    // The chance a check passes without a love point.
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    // Another prefab that counts as its partner, when the kind has two.
    public GameObject m_seperatePartner;
    // Lays its offspring alone, as a hen lays eggs.
    public bool m_noPartnerOffspring;

    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;
    public BaseAI m_baseAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_baseAI = GetComponent<BaseAI>();
        InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    private void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            DateTime since = new DateTime(zdo.GetLong(ZDOVars.s_pregnant, 0L));
            if ((ZNet.instance.GetTime() - since).TotalSeconds < m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GiveBirth();
            return;
        }
        if (m_tameable.IsHungry() || m_baseAI.IsAlerted()) return;
        GameObject own = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        Vector3 pos = transform.position;
        int around = SpawnSystem.GetNrOfInstances(own, pos, m_totalCheckRange) + SpawnSystem.GetNrOfInstances(m_offspring, pos, m_totalCheckRange);
        if (around >= m_maxCreatures) return;
        if (!m_noPartnerOffspring)
        {
            GameObject partner = m_seperatePartner ? m_seperatePartner : own;
            // Of its own kind it counts itself too.
            int partners = SpawnSystem.GetNrOfInstances(partner, pos, m_partnerCheckRange, false, true);
            if (partners < (m_seperatePartner ? 1 : 2)) return;
        }
        if (UnityEngine.Random.value <= m_pregnancyChance) return;
        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        if (love < m_requiredLovePoints)
        {
            zdo.Set(ZDOVars.s_lovePoints, love);
            return;
        }
        zdo.Set(ZDOVars.s_lovePoints, 0);
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    // The young are born tame, at the parent's level; an egg is simply laid beside it.
    private void GiveBirth()
    {
        GameObject young = Instantiate(m_offspring, transform.position - transform.forward * 0.5f, transform.rotation);
        Character child = young.GetComponent<Character>();
        if (!child) return;
        child.SetTamed(true);
        child.SetLevel(m_character.GetLevel());
    }
}
