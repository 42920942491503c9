/*
 * Describes the hovered object and the rocks within 30 m of the player, as the rock helpers see
 * them. When something is hovered, it prints its root and, for each transform up the parent chain,
 * the component types found there. It then collects MineRock5, MineRock, and those Destructibles
 * that RockIndex gives materials for, keeping the ones whose transform lies within 30 m. Each is
 * printed with whether RockIndex knows it, its materials, its live pieces split into showing and
 * buried, its distance to the nearest nest and that nest's mode, and the TreeIndex
 * building-clearance result.
 */
using System.Linq;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_rocks` describes what is at the player's feet and in 30 m of it: whether the helper knows
/// the rock, what it gives, and how many of its pieces are still standing.
/// </summary>
internal class RocksCommand : ConsoleCommand
{
    public override string Name => "gs_rocks";
    public override string Help => "What Peltedex makes of the rocks and ore veins around you";

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var hover = player.GetHoverObject();
        if (hover)
        {
            var root = hover.transform.root;
            Console.instance.Print($"gs_rocks: looking at {hover.name} (root {root.name} at {root.position}, " +
                                   $"{Vector3.Distance(root.position, player.transform.position):0} m)");
            // Climbs from the hovered transform to the root; the loop ends when parent is null.
            for (var t = hover.transform; t; t = t.parent)
                Console.instance.Print("  " + t.name + ": " +
                                       string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));
        }

        var at = player.transform.position;
        var all = new System.Collections.Generic.List<Component>();
        all.AddRange(Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None));
        all.AddRange(Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
        // A Destructible counts only when RockIndex lists at least one material for it, which
        // keeps ordinary breakables out.
        all.AddRange(Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
            .Where(d => RockIndex.MaterialsOf(d).Count > 0));
        // The check on r drops destroyed objects. Distance is measured to the transform position,
        // not to the collider's edge.
        all = all.Where(r => r && Vector3.Distance(r.transform.position, at) <= 30f).ToList();
        Console.instance.Print($"gs_rocks: {all.Count} rocks and veins within 30 m");

        // Stations are looked up once, and the nearest one is picked per rock in the loop below.
        var stations = Object.FindObjectsByType<SorterStation>(FindObjectsSortMode.None);
        foreach (var r in all)
        {
            var showing = 0;
            var buried = 0;
            // Only MineRock5 has hit areas, so every other type prints 0 showing / 0 buried. Areas
            // with no health left or no collider are skipped.
            if (r is MineRock5 rock && rock.m_hitAreas != null)
                foreach (var area in rock.m_hitAreas.Where(a => a != null && a.m_health > 0 && a.m_collider))
                {
                    if (RockIndex.Buried(area.m_collider)) buried++;
                    else showing++;
                }

            // nearest is null when no station is loaded. The clearance check then gets a null
            // position instead of a nest's.
            var nearest = stations.OrderBy(n => Vector3.Distance(n.transform.position, r.transform.position)).FirstOrDefault();
            var dist = nearest
                ? $"{Vector3.Distance(nearest.transform.position, r.transform.position):0} m from the nearest nest ({SorterStation.ModeName(nearest.CurrentMode)})"
                : "no nest loaded";
            Console.instance.Print(
                $"  {r.gameObject.name} ({r.GetType().Name}) at {r.transform.position}: known {RockIndex.Known(r)}, " +
                $"gives {string.Join(", ", RockIndex.MaterialsOf(r).ToArray())}, " +
                $"pieces {showing} showing / {buried} buried, {dist}, clear of buildings " +
                $"{TreeIndex.ClearOfPlayerBuilds(r.transform.position, nearest ? nearest.transform.position : (Vector3?)null, TreeIndex.ClearOfBuildings)}");
        }
    }
}
