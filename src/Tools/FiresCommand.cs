/*
 * Lists every Fireplace within 30 m of the local player, nearest first. For each fire it finds the
 * Upkeep-mode SorterStation closest to that fire, wherever it is, and asks UpkeepIndex.WhyNot
 * about it. A null answer is reported as fuelled, with the fuel prefab and the remaining room;
 * anything else is printed as the reason.
 */
using System.Linq;
using GreydwarfSorter.Upkeep;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// Lists nearby fires with a Peltedex's take on each: fuelled, or why not.
    internal class FiresCommand : ConsoleCommand
    {
        public override string Name => "gs_fires";
        public override string Help => "List fires within 30 m and whether Peltedex (Upkeep) fuels them";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Vector3 at = player.transform.position;
            var fires = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
                .Where(f => Vector3.Distance(f.transform.position, at) <= 30f)
                .OrderBy(f => Vector3.Distance(f.transform.position, at)).ToList();
            if (fires.Count == 0) { Console.instance.Print("gs_fires: no fires within 30 m"); return; }

            foreach (Fireplace f in fires)
            {
                // The fire is named after its parent Piece when it has one, otherwise after its
                // own object.
                Piece p = f.GetComponentInParent<Piece>();
                string name = p ? Utils.GetPrefabName(p.gameObject) : Utils.GetPrefabName(f.gameObject);
                // The station chosen is the one nearest the fire, not the player; with no Upkeep
                // station, WhyNot receives null.
                Pieces.SorterStation station = Pieces.SorterStation.All
                    .Where(s => s && s.CurrentMode == Pieces.SorterStation.Mode.Upkeep)
                    .OrderBy(s => Vector3.Distance(s.transform.position, f.transform.position))
                    .FirstOrDefault();
                // The (Vector3?) cast gives both branches of the conditional the same nullable
                // type.
                string why = UpkeepIndex.WhyNot(f, station ? (Vector3?)station.transform.position : null);
                Console.instance.Print(name + ": " + (why == null
                    ? $"fuelled ({UpkeepIndex.FuelPrefab(f)}, room {UpkeepIndex.FuelRoom(f)})"
                    : "not fuelled: " + why));
            }
        }
    }
}
