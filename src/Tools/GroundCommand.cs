/*
 * Prints the ground under and around the local player, next to the nearest nest's flatten height,
 * so the sources can be compared. It first finds the nearest live station by straight-line
 * distance and reports its flatten height, radius and distance. Then it samples a 5 by 5 grid, 2 m
 * apart, round the player's position rounded to whole metres. Each cell shows the heightmap
 * height, the zone ground height, a downward raycast hit and what it struck, and any liquid
 * standing clear of the ground. Every line goes to the plugin log and the in-game console through
 * Say.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_ground` prints the ground heights in a grid round the player and the nearest nest's flatten height.
/// </summary>
internal class GroundCommand : ConsoleCommand
{
    public override string Name => "gs_ground";
    public override string Help => "Ground heights round you against the nearest nest's flatten height";

    public override void Run(string[] args)
    {
        var me = Player.m_localPlayer;
        if (!me) return;
        // Where(s => s) drops destroyed stations. FirstOrDefault yields null when none are left,
        // which the st checks below allow for.
        var st = SorterStation.All.Where(s => s).OrderBy(s => Vector3.Distance(s.transform.position, me.transform.position))
            .FirstOrDefault();
        // NaN rather than 0 when there is no nest, so a missing nest can't be read as a real
        // height.
        var flatten = st ? st.FlattenHeight : float.NaN;
        Say($"you at {me.transform.position:F1}; nest {(st ? st.WorkerName : "none")} at " +
            $"{(st ? st.transform.position.ToString("F1") : "-")}, flatten height {flatten:0.00}, radius " +
            $"{(st ? st.FlattenRadius : 0):0}, {(st ? Vector3.Distance(st.transform.position, me.transform.position) : 0):0} m from it");
        var layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // Rows run z = 4, 2, 0, -2, -4, so the +z row is printed first and each row lists x from
        // -4 to +4.
        for (float dz = 4f; dz >= -4f; dz -= 2f)
        {
            var row = new System.Text.StringBuilder();
            for (float dx = -4f; dx <= 4f; dx += 2f)
            {
                // Rounding keeps the grid on whole metres. For a player at x 10.6, z -3.2 the
                // centre is (11, -3), and the cells span x 7..15 and z -7..1.
                var p = new Vector3(Mathf.Round(me.transform.position.x) + dx, 0f,
                    Mathf.Round(me.transform.position.z) + dz);
                var mapOk = Heightmap.GetHeight(p, out var map);
                var mapH = mapOk ? map.ToString("0.0") : "-";
                var zone = ZoneSystem.instance.GetGroundHeight(p);
                // The ray starts 200 m above y = 0 and reaches 400 m, so it finds surfaces between
                // heights +200 and -200.
                var ray = Physics.Raycast(p + Vector3.up * 200f, Vector3.down, out var hit, 400f, layers,
                    QueryTriggerInteraction.Ignore);
                // A hit under a Heightmap is labelled "terrain"; otherwise the label is the prefab
                // name of the collider's root object.
                var src = ray
                    ? $"{hit.point.y:0.0}({(hit.collider.GetComponentInParent<Heightmap>() ? "terrain" : Utils.GetPrefabName(hit.collider.transform.root.gameObject))})"
                    : "-";
                var liquid = Floating.GetLiquidLevel(p, 1f);
                // Liquid is shown only when it is more than 0.3 m above the zone height. The sign
                // format prints offsets as "[+2,-4]" and zero as "0".
                row.Append($"[{dx:+0;-0;0},{dz:+0;-0;0}] map {mapH} zone {zone:0.0} ray {src}" +
                           $"{(liquid > zone + 0.3f ? $" liquid {liquid:0.0}" : "")}   ");
            }
            Say(row.ToString());
        }
    }

    private static void Say(string line)
    {
        Plugin.Log.LogInfo("gs_ground: " + line);
        Console.instance?.Print(line);
    }
}
