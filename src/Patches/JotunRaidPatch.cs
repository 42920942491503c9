/*
 * Decides whether a Jotun invasion can occur and keeps a yes as a world global key. Once that key
 * is set, Possible answers true at once. Until then it runs a live check at most every ten seconds
 * of game time and caches the answer. The SetActiveEvent postfix logs every raid start and sets
 * the key when the started event is a Jotun one. An event counts as Jotun when its name, localized
 * HUD text or any spawn prefab name contains "jotun", compared case-insensitively.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>
/// Whether a Jotun invasion can happen in this world. Checked live every ten seconds
/// until it can, then the world key decides.
/// </summary>
[HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetActiveEvent))]
internal static class JotunRaidPatch
{
    /// <summary>
    /// This global key makes the answer permanent for the world.
    /// </summary>
    public const string Key = "peltedex_jotun_invasion";

    /// <summary>
    /// Time.time before which the cached answer is reused. It starts at 0, so the first call checks
    /// at once.
    /// </summary>
    private static float _nextCheck;
    private static bool _possible;

    /// <summary>Can a Jotun invasion happen in this world?</summary>
    public static bool Possible()
    {
        if (!ZoneSystem.instance)
            return false;
        if (ZoneSystem.instance.GetGlobalKey(Key))
            return true;
        // For example, if a check at 100s finds no Jotun event, every call until 110s returns
        // false without looking again.
        if (Time.time < _nextCheck)
            return _possible;
        _nextCheck = Time.time + 10f;

        var events = RandEventSystem.instance ? RandEventSystem.instance.m_events : null;
        var player = Player.m_localPlayer;
        // All() over an empty key list is true, so a Jotun event with no required global keys
        // counts as possible straight away.
        _possible = events != null && events.Any(ev => IsJotun(ev)
            && (ev.m_requiredGlobalKeys.All(k => ZoneSystem.instance.GetGlobalKey(k))
                || (player && RandEventSystem.instance.PlayerIsReadyForEvent(player, ev))));
        if (_possible)
        {
            // After this, the key check above returns true before any timing or event lookup.
            ZoneSystem.instance.SetGlobalKey(Key);
            Plugin.Log.LogInfo("Scavenging: the Jotun invasion can happen in this world; the Deep North is open");
        }
        return _possible;
    }

    private static bool IsJotun(RandomEvent ev)
    {
        var hud = Localization.instance != null ? Localization.instance.Localize(ev.GetHudText() ?? "") : "";
        if ((ev.m_name ?? "").ToLowerInvariant().Contains("jotun")
            || hud.ToLowerInvariant().Contains("jotun"))
            return true;
        // Some invasions ride under their own names - but a Jotun spawns in them.
        return ev.m_spawn != null && ev.m_spawn.Any(s => s != null && s.m_prefab
            && s.m_prefab.name.ToLowerInvariant().Contains("jotun"));
    }

    [HarmonyPostfix]
    private static void Postfix(RandomEvent ev)
    {
        if (ev == null || !ZoneSystem.instance)
            return;
        string hud = Localization.instance != null ? Localization.instance.Localize(ev.GetHudText() ?? "") : "";
        // This is the same Jotun test as IsJotun, written inline.
        bool isJotun = (ev.m_name ?? "").ToLowerInvariant().Contains("jotun")
            || hud.ToLowerInvariant().Contains("jotun")
            || (ev.m_spawn != null && ev.m_spawn.Any(s => s != null && s.m_prefab
                && s.m_prefab.name.ToLowerInvariant().Contains("jotun")));
        Plugin.Log.LogInfo($"Raid started: {ev.m_name} (\"{hud}\")" + (isJotun ? " (a Jotun invasion)" : ""));
        if (isJotun && !ZoneSystem.instance.GetGlobalKey(Key))
            ZoneSystem.instance.SetGlobalKey(Key);
    }
}
