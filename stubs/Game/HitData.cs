// Stand-in for the game's HitData: one hit's damage, where it landed and who dealt it.
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined, Tree, CinderFire, AshlandsOcean
    }

    public enum DamageModifier
    {
        Normal, Immune
    }

    public struct DamageModifiers
    {
        public DamageModifier m_fire;
        public DamageModifier m_poison;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        // Chop and pickaxe damage only count against trees and rocks.
        public float m_chop;
        public float m_pickaxe;

        // What a creature takes: everything but chop and pickaxe.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public short m_toolTier;
    public Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;
}
