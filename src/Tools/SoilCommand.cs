/*
 * Explains why crops are not being planted on tilled ground near the player, using one crop as the
 * test case. It prefers sapling_carrot and falls back to the first known crop. It reports the
 * paint colour at the feet, whether that vertex has modified paint, the biome, and whether
 * FarmIndex counts the spot as tilled. It then samples an 8 m square at 0.5 m steps and counts the
 * tilled spots and those where FarmIndex.WhyNotHere finds no objection. Failure reasons are
 * tallied and printed, most frequent first.
 */
using System.Linq;
using GreydwarfSorter.Farming;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_soil` reports why crops will not be planted around the player: the paint under their feet, the
/// biome, and which checks fail at how many of the tilled spots near by.
/// </summary>
internal class SoilCommand : ConsoleCommand
{
    public override string Name => "gs_soil";
    public override string Help => "Why crops can't be planted in the tilled soil around you";

    public override void Run(string[] args)
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        var crop = CropBook.All.FirstOrDefault(s => s.Name == "sapling_carrot") ?? CropBook.All.FirstOrDefault();
        if (crop is null)
        {
            Console.instance.Print("gs_soil: no crops known");
            return;
        }

        var here = p.transform.position;
        var hm = Heightmap.FindHeightmap(here);
        if (hm)
        {
            var paint = hm.GetPaintMask(here);
            var tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            hm.WorldToVertexMask(here, out var vx, out var vy);
            // The paint array is row-major with m_width + 1 vertices per row. With width 64,
            // vertex (3, 2) is at 2 * 65 + 3 = 133, and the bounds check guards against a position
            // outside the array.
            var idx = vy * (hm.m_width + 1) + vx;
            var painted = tc && tc.m_modifiedPaint != null && idx >= 0 && idx < tc.m_modifiedPaint.Length
                          && tc.m_modifiedPaint[idx];
            Console.instance.Print($"gs_soil: ground here r {paint.r:0.00} g {paint.g:0.00} b {paint.b:0.00} a " +
                                   $"{paint.a:0.00}, painted {painted}, biome {Heightmap.FindBiome(here)}, counts as tilled {FarmIndex.Cultivated(here)}");
        }

        var reasons = new System.Collections.Generic.Dictionary<string, int>();
        var free = 0;
        var tilled = 0;
        // Steps of 0.5 are exact in floating point, so both ends are reached: 17 values per axis,
        // 289 samples.
        for (float dx = -4f; dx <= 4f; dx += 0.5f)
        for (float dz = -4f; dz <= 4f; dz += 0.5f)
        {
            var q = new Vector3(here.x + dx, here.y, here.z + dz);
            if (!FarmIndex.Cultivated(q)) continue;
            // Cultivated is tested at the player's height; the sample is then moved to ground
            // level before the planting checks.
            q.y = ZoneSystem.instance.GetGroundHeight(q);
            tilled++;
            var why = FarmIndex.WhyNotHere(crop, q);
            if (why is null) free++;
            else reasons[why] = reasons.TryGetValue(why, out var n) ? n + 1 : 1;
        }

        Console.instance.Print($"gs_soil: {tilled} tilled spots within 4 m, {free} free for {crop.Name} (grow radius {crop.GrowRadius:0.00})");
        // Shows at most the eight most frequent reasons.
        foreach (var kv in reasons.OrderByDescending(kv => kv.Value).Take(8))
            Console.instance.Print($"  {kv.Value}: {kv.Key}");
    }
}
