// Stand-in for the game's Tameable: a tame's hunger (a feeding timer in its ZDO), its name, and petting or commanding it.
using System;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    private static readonly int LastFedKey = "TameLastFeeding".GetStableHashCode();
    private static readonly int HaveSaddleKey = "HaveSaddle".GetStableHashCode();

    // Seconds a meal lasts.
    public float m_fedDuration = 600f;
    // A commandable tame follows whoever uses it, and stays when used again.
    public bool m_commandable;
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public bool IsTamed() => m_character.IsTamed();

    public bool IsHungry()
    {
        DateTime lastFed = new DateTime(m_nview.GetZDO().GetLong(LastFedKey, 0L));
        return (ZNet.instance.GetTime() - lastFed).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer() => m_nview.GetZDO().Set(LastFedKey, ZNet.instance.GetTime().Ticks);

    public bool HaveSaddle() => m_nview.GetZDO().GetBool(HaveSaddleKey);

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);

    public string GetHoverText()
    {
        string text = m_character.GetHoverName() + (IsHungry() ? " ( Hungry )" : " ( Happy )");
        return text + "\n[E] " + (m_commandable ? "Command" : "Pet") + "\n[Alt+E] Rename";
    }

    // Use pets it or commands it; with Alt it asks for a new name.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        if (alt)
        {
            TextInput.instance.RequestText(this, "$hud_rename", 10);
            return true;
        }
        string name = m_character.GetHoverName();
        if (m_commandable && m_monsterAI)
        {
            bool follows = !m_monsterAI.m_follow;
            m_monsterAI.m_follow = follows ? user.gameObject : null;
            user.Message(MessageHud.MessageType.Center, name + (follows ? " follows you" : " stays"));
            return true;
        }
        m_petEffect.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, name + " loves you");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
