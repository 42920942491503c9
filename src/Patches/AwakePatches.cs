/*
 * Harmony postfixes on the Awake of game pieces (Start for MineRock) hand each new instance to the
 * mod's indexes: smelters, fires and other upkeep pieces, fermenters, trees and logs, and rocks.
 * Most registrations require a network view with a ZDO. Destructibles go to two indexes under
 * different conditions. The two MineRock patches register without any check. The fireplace patch
 * also writes one log line per fire prefab, describing its fuel settings and saved state.
 */
using System.Collections.Generic;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Upkeep;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>Registers the pieces Peltedex tends as they come into the world.</summary>
[HarmonyPatch(typeof(Smelter), "Awake")]
internal static class SmelterAwakePatch
{
    private static void Postfix(Smelter __instance)
    {
        // Unity's bool conversion of m_nview is false when the view is missing or destroyed. A
        // view without a ZDO is not registered.
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            SmelterIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(Fireplace), "Awake")]
internal static class FireplaceAwakePatch
{
    /// <summary>
    /// Prefab names already logged. The set is static, so it lasts for the whole session.
    /// </summary>
    private static readonly HashSet<string> _seen = new HashSet<string>();

    private static void Postfix(Fireplace __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            UpkeepIndex.Add(__instance);

        string name = Utils.GetPrefabName(__instance.gameObject);
        // HashSet.Add returns false for a name already present, so each fire prefab is logged
        // once, the first time one with a ZDO wakes.
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null && _seen.Add(name))
        {
            var zdo = __instance.m_nview.GetZDO();
            var piece = __instance.GetComponent<Piece>();
            // The saved state is read with a default of 1 and the fuel with a default of 0 when
            // the ZDO lacks them.
            Plugin.Log.LogInfo(
                $"Fire seen: {name} \"{__instance.m_name}\" fuel {(__instance.m_fuelItem ? __instance.m_fuelItem.gameObject.name : "none")}, max {__instance.m_maxFuel}, "
                + $"infinite {__instance.m_infiniteFuel}, refill {__instance.m_canRefill}, turn off {__instance.m_canTurnOff}, state {zdo.GetInt(ZDOVars.s_state, 1)}, "
                + $"fuel now {zdo.GetFloat(ZDOVars.s_fuel, 0f):0.0}, built {(piece ? piece.IsPlacedByPlayer().ToString() : "no piece")}");
        }
    }
}

[HarmonyPatch(typeof(Beehive), "Awake")]
internal static class BeehiveAwakePatch
{
    private static void Postfix(Beehive __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            UpkeepIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(SapCollector), "Awake")]
internal static class SapCollectorAwakePatch
{
    private static void Postfix(SapCollector __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            UpkeepIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(CookingStation), "Awake")]
internal static class CookingStationAwakePatch
{
    private static void Postfix(CookingStation __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            UpkeepIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(Fermenter), "Awake")]
internal static class FermenterAwakePatch
{
    private static void Postfix(Fermenter __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            Fermenters.Add(__instance);
    }
}

[HarmonyPatch(typeof(TreeBase), "Awake")]
internal static class TreeBaseAwakePatch
{
    private static void Postfix(TreeBase __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            TreeIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(TreeLog), "Awake")]
internal static class TreeLogAwakePatch
{
    private static void Postfix(TreeLog __instance)
    {
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            TreeIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(Destructible), "Awake")]
internal static class DestructibleAwakePatch
{
    private static void Postfix(Destructible __instance)
    {
        // TreeIndex needs a ZDO, but RockIndex below only needs a network view, so a destructible
        // can reach RockIndex alone.
        if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
            TreeIndex.Add(__instance);
        if (__instance.m_nview)
            RockIndex.Add(__instance);
    }
}

/// <summary>
/// MineRock is hooked on Start rather than Awake, and it is registered with no view check.
/// </summary>
[HarmonyPatch(typeof(MineRock), "Start")]
internal static class MineRockStartPatch
{
    private static void Postfix(MineRock __instance)
    {
        RockIndex.Add(__instance);
    }
}

[HarmonyPatch(typeof(MineRock5), "Awake")]
internal static class MineRock5AwakePatch
{
    private static void Postfix(MineRock5 __instance)
    {
        RockIndex.Add(__instance);
    }
}
