/*
 * Rewrites Peltedex's hover. WorkerHoverPatch replaces the whole text with three parts. The first
 * is a status built from his station's mode and the AI state saved in his ZDO. The second is a
 * list of what he carries, rebuilt from a saved package. The third is key hints. WorkerNamePatch
 * supplies the name that text starts with.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>Peltedex's hover: his job, what he carries, and his keys.</summary>
[HarmonyPatch(typeof(Character), "GetHoverText")]
internal static class WorkerHoverPatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        var ai = __instance.GetComponent<SorterAI>();
        // Only Peltedex with a valid network view gets this hover; other characters keep theirs.
        if (!ai || !__instance.m_nview || !__instance.m_nview.IsValid())
            return;
        var zdo = __instance.m_nview.GetZDO();
        string status = "";
        // The station is found by id through ZNetScene. When it isn't loaded, the mode prefix and
        // the pause hint are left out.
        var stationObject = ZNetScene.instance.FindInstance(ai.StationId);
        var station = stationObject ? stationObject.GetComponent<SorterStation>() : null;
        if (station)
            status = SorterStation.ModeName(station.CurrentMode) + ": ";
        var state = (SorterAI.State)zdo.GetInt(Keys.State, 0);
        // The Chop state is shown as "Mine" while the station is in Mining mode.
        status += state == SorterAI.State.Chop && station && station.CurrentMode == SorterStation.Mode.Mining
            ? "Mine"
            : state.ToString();
        // Following replaces the status, and Paused applies only when not following. This order
        // decides which label wins.
        if (ai.Following)
            status = ai.FollowingNow ? "Follow: with his player" : "Follow: waiting for his player by the nest";
        bool paused = station && station.Paused && !ai.Following;
        if (paused)
            status = "<color=yellow>Paused</color>";
        string pauseHint = station && !ai.Following
            ? $"  [<color=yellow><b>{ModConfig.PauseKey.Value}</b></color>] {(paused ? "Carry on" : "Pause")}"
            : "";

        // A throwaway inventory sized by the carry shape is filled from the saved package. An
        // empty string leaves it empty, and that shows "nothing".
        var shape = WorkerCarry.Shape(ModConfig.CarryStacks.Value);
        var carry = new Inventory("hover", null, shape.x, shape.y);
        string saved = zdo.GetString(Keys.Carry, "");
        if (!string.IsNullOrEmpty(saved))
            carry.Load(new ZPackage(saved));
        var items = carry.GetAllItems();
        // Produces text such as "20 Wood, 5 Stone", with each item name localized.
        string carrying = items.Count == 0
            ? "nothing"
            : string.Join(", ", items.Select(i => $"{i.m_stack} {Localization.instance.Localize(i.m_shared.m_name)}"));

        // The game's text is replaced rather than extended. The backpack hint appears only while
        // following with the backpack option on.
        __result = __instance.GetHoverName() + "\n<color=orange>" + status + "</color>\nCarrying: " + carrying
                   + (ai.Following && ModConfig.FollowBackpack.Value
                       ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Open his backpack  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_pet")
                       : Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet"))
                   + pauseHint
                   + (ai.Following ? $"  [<color=yellow><b>{ModConfig.TasksKey.Value}</b></color>] Send him home" : "");
    }
}

/// <summary>Peltedex's name: his station's, or the one he carries while following.</summary>
[HarmonyPatch(typeof(Character), "GetHoverName")]
internal static class WorkerNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        var ai = __instance.GetComponent<SorterAI>();
        var station = ai ? ai.Station : null;
        // The station's name takes priority over everything else.
        if (station)
        {
            __result = station.WorkerName;
            return;
        }
        if (ai && ai.Following)
        {
            // While following with no station, the name comes from his ZDO. An empty name leaves
            // the game's own name in place.
            string name = __instance.m_nview && __instance.m_nview.IsValid()
                ? __instance.m_nview.GetZDO().GetString(SorterAI.NameKey, "")
                : "";
            if (name.Length > 0)
                __result = name;
        }
    }
}
