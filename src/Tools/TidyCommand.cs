using System.Linq;
using GreydwarfSorter.Worker;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// <summary>
    /// Asks every worker about the items lying around near the local player — a sorter
    /// that sees the item either is working on it, or says what stops it.
    /// </summary>
    internal class TidyCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "gs_tidy";
        public override string Help => "Why each Peltedex leaves the items on the ground near you";

        public override void Run(string[] args)
        {
            Player me = Player.m_localPlayer;
            if (!me) return;

            // Only workers bound to a station are asked; the line below reads the station's name
            // and mode, which a free worker has none of.
            var workers = Object.FindObjectsByType<SorterAI>(FindObjectsSortMode.None)
                .Where(a => a.Station).ToList();
            if (workers.Count == 0) { Say("No Peltedex loaded."); return; }

            // at most ten drops within 6 m
            var drops = ItemDrop.s_instances.Where(d => d && Vector3.Distance(d.transform.position, me.transform.position) <= 6f).Take(10).ToList();
            if (drops.Count == 0) { Say("Nothing on the ground within 6 m of you."); return; }

            // Every drop is paired with every worker, so up to ten drops times the worker count
            // lines are printed.
            foreach (ItemDrop drop in drops)
                foreach (SorterAI ai in workers)
                    Say($"{Utils.GetPrefabName(drop.gameObject)} x{drop.m_itemData.m_stack}, {ai.Station.WorkerName} ({Pieces.SorterStation.ModeName(ai.Station.CurrentMode)}): {ai.TidyWhyNot(drop)}");
        }

        /// <summary>Console and log both — seeing it without leaving the game is the point.</summary>
        private static void Say(string line) { Plugin.Log.LogInfo("gs_tidy: " + line); global::Console.instance?.Print(line); }
    }
}
