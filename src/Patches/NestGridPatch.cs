/*
 * Remaps items saved in columns that the current nest grid no longer has. A prefix on one
 * Inventory.AddItem overload rewrites the position before the game places the item. It acts only
 * on an inventory named "Peltedex's Nest" with the nest's current width and height, and only for
 * positions inside the old grid's extra columns.
 */
using System.Collections.Generic;
using System.Reflection;
using GreydwarfSorter.Pieces;
using HarmonyLib;

namespace GreydwarfSorter.Patches;

/// <summary>Items saved in the nest's old hidden columns are moved into the rows
/// below the grid as they load.</summary>
[HarmonyPatch]
internal static class NestGridPatch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Inventory), "AddItem", new[]
        {
            typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool),
            typeof(bool), typeof(bool)
        });

    private static void Prefix(Inventory __instance, ref Vector2i pos)
    {
        // Only cells in columns NestWidth to OldWidth-1 and rows 0 to OldHeight-1 are moved. Every
        // other position passes through unchanged.
        if (pos.x < StationRegistration.NestWidth || pos.x >= StationRegistration.OldWidth || pos.y < 0 || pos.y >= StationRegistration.OldHeight)
            return;
        if (__instance.m_width != StationRegistration.NestWidth || __instance.m_height != StationRegistration.NestHeight || __instance.m_name != "Peltedex's Nest")
            return;
        // Numbers the old hidden cells column by column. The top cell of the first hidden column,
        // (NestWidth, 0), gets index 0.
        int index = (pos.x - StationRegistration.NestWidth) * StationRegistration.OldHeight + pos.y;
        // Index 0 lands at (0, OldHeight). Later indexes fill that row left to right and wrap to
        // the next row every NestWidth cells.
        var moved = new Vector2i(index % StationRegistration.NestWidth, StationRegistration.OldHeight + index / StationRegistration.NestWidth);
        Plugin.Log.LogInfo($"Nest grid: an item saved at {pos.x},{pos.y} (the old hidden columns) moved to {moved.x},{moved.y}");
        pos = moved;
    }
}
