// Stand-in for the game's StatusEffect: a named effect on a character for a time (m_ttl seconds,
// 0 for as long as it is not removed).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    // When it was put on the character.
    public float m_startTime;

    public int NameHash() => name.GetStableHashCode();

    public bool IsDone() => m_ttl > 0f && Time.time - m_startTime >= m_ttl;
}
