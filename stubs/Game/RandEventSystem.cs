// Stand-in for the game's RandEventSystem: the raids there are, a raid's start, and who is ready for one.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public List<RandomEvent> m_events = new List<RandomEvent>();

    public static RandEventSystem instance { get; set; }

    private void Awake()
    {
        instance = this;
    }

    // Starts the raid, telling the player; ending one leaves nothing to do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveEvent(RandomEvent ev, bool end = false)
    {
        if (!end && ev != null && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(ev.GetHudText()));
    }

    // Ready once the world holds every key the raid needs.
    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev) => ev.m_requiredGlobalKeys.All(key => ZoneSystem.instance.GetGlobalKey(key));
}
