/*
 * Appends a red note to the hover text of several piece types when Peltedex won't tend that piece.
 * TasksFor maps the hovered component to the work tasks that concern it, and it may swap in a
 * different component to judge. SorterStation.HoverNote builds the note from that component and
 * those tasks. A fire with no station note gets a second check through UpkeepIndex. Any exception
 * is logged at debug level, so the game's own hover text is still shown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Upkeep;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>A note under a piece's hover text when Peltedex won't tend it.</summary>
[HarmonyPatch]
internal static class PieceHoverPatch
{
    /// <summary>
    /// Tasks that concern a smelter reached through its switch.
    /// </summary>
    private static readonly WorkTask[] Machines =
    {
        WorkTask.SmelterFuel, WorkTask.OreAndScrap, WorkTask.EitrRefinery, WorkTask.Kilns,
        WorkTask.CollectOutput, WorkTask.Windmills, WorkTask.SpinningWheels
    };

    private static readonly WorkTask[] Fires =
        { WorkTask.Fires, WorkTask.Torches, WorkTask.HotTubs, WorkTask.OvenFuel };

    private static readonly WorkTask[] Cooking = { WorkTask.Cooking, WorkTask.OvenFuel };

    /// <summary>
    /// Types without a concrete GetHoverText yield nothing to patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in new[]
                 {
                     typeof(Switch), typeof(Fireplace), typeof(Beehive), typeof(SapCollector),
                     typeof(CookingStation), typeof(Fermenter), typeof(ShieldGenerator), typeof(Pickable)
                 })
        {
            var method = AccessTools.Method(type, "GetHoverText");
            if (method != null && !method.IsAbstract)
                yield return method;
        }
    }

    private static void Postfix(Component __instance, ref string __result)
    {
        // An empty result means there is no hover to extend.
        if (!__instance || string.IsNullOrEmpty(__result))
            return;
        try
        {
            // For a switch, thing becomes its parent Smelter. A null task list means the piece
            // gets no note.
            var tasks = TasksFor(__instance, out var thing);
            if (tasks == null)
                return;
            string note = SorterStation.HoverNote(thing, tasks);
            // When the station note is empty but a fire is in range, the fire's own state may
            // still keep Peltedex away.
            if (note.Length == 0 && thing is Fireplace fire && SorterStation.InRangeFor(fire.transform.position, tasks))
            {
                // Only these two reasons become a note. Any other answer from WhyNot leaves the
                // hover unchanged.
                string why = UpkeepIndex.WhyNot(fire, null);
                if (why == "switched off" || why == "not built by a player")
                    note = "Peltedex won't refuel this: it's " + why;
            }
            if (note.Length > 0)
                __result += "\n<color=#ff8080>" + note + "</color>";
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Hover note: " + e.Message);
        }
    }

    private static WorkTask[] TasksFor(Component c, out Component thing)
    {
        thing = c;
        switch (c)
        {
            // A switch with no Smelter above it returns null, so ordinary switches get no note.
            case Switch sw:
                var smelter = sw.GetComponentInParent<Smelter>();
                thing = smelter;
                return smelter ? Machines : null;
            case Fireplace:
                return Fires;
            case Beehive:
                return new[] { WorkTask.Beehives };
            case SapCollector:
                return new[] { WorkTask.SapCollectors };
            case CookingStation:
                return Cooking;
            case Fermenter:
                // A fermenter concerns both collecting its output and cooking.
                return new[] { WorkTask.CollectOutput, WorkTask.Cooking };
            case ShieldGenerator:
                return new[] { WorkTask.ShieldGenerators };
            case Pickable:
                return new[] { WorkTask.Harvest };
            default:
                return null;
        }
    }
}
