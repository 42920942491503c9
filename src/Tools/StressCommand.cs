/*
 * Times how fast a station is emptied after it is filled with random full stacks. The command
 * finds the nearest station within 30 m, goes on only if this client owns its network object, and
 * adds up to 50 stacks drawn from the category item names. StressRun.Start then records the
 * inventory count against the station's ZDOID. Each StressRun.Check call for that id notes when
 * the count last changed. Once the station is empty, or the count has not changed for over 60 s,
 * Check reports once and drops the run. Check must be called again and again for a run to finish,
 * and it ignores stations with no run.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_stress` fills the nearest station with a fresh mixed load and times Peltedex against it, so
/// emptying speed shows up as a number rather than a feeling.
/// </summary>
internal class StressCommand : ConsoleCommand
{
    public override string Name => "gs_stress";
    public override string Help => "Fill the nearest station with 50 mixed stacks and time Peltedex emptying it";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var station = Object.FindObjectsByType<Pieces.SorterStation>(FindObjectsSortMode.None)
            .OrderBy(s => Vector3.Distance(s.transform.position, player.transform.position)).FirstOrDefault();
        if (!station || Vector3.Distance(station.transform.position, player.transform.position) > 30f)
        {
            Console.instance.Print("gs_stress: no station within 30 m");
            return;
        }

        var zn = station.GetComponent<ZNetView>();
        if (!zn.IsOwner())
        {
            Console.instance.Print("gs_stress: another client owns this station");
            return;
        }

        // Names containing "*" are skipped, and names GetItemPrefab can't resolve are dropped.
        var pool = Categories.CategoryRegistry.All.SelectMany(c => c.Items).Where(n => !n.Contains("*"))
            .Select(n => ObjectDB.instance.GetItemPrefab(n)).Where(p => p).ToList();
        if (pool.Count == 0)
        {
            Console.instance.Print("gs_stress: no items found");
            return;
        }

        var inv = station.Container.GetInventory();
        var added = 0;
        // Stops after 50 tries or when no slot is free. Picks are random with repeats, and a
        // failed AddItem is not counted.
        for (var i = 0; i < 50 && inv.HaveEmptySlot(); i++)
        {
            var prefab = pool[Random.Range(0, pool.Count)];
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Each stack is set to the item's full stack size.
            item.m_stack = item.m_shared.m_maxStackSize;
            if (inv.AddItem(item)) added++;
        }

        // The starting count is the whole inventory, so items already in the station count towards
        // the run. Starting again on the same station replaces its earlier run.
        StressRun.Start(zn.GetZDO().m_uid, inv.NrOfItems());
        Console.instance.Print($"gs_stress: added {added} stacks; station holds {inv.NrOfItems()}. Timing started.");
    }
}

/// <summary>
/// Watches nests after `gs_stress` until they empty or stall, then reports the elapsed time in
/// the log and as a message on screen.
/// </summary>
public static class StressRun
{
    /// <summary>
    /// LastCount and LastChange record the last count seen and the time it changed, which the stall
    /// test uses.
    /// </summary>
    private class Run
    {
        public float Start;
        public int Stacks;
        public int LastCount;
        public float LastChange;
    }

    /// <summary>
    /// Keyed by the station's ZDOID, so several stations can be timed at once, but only one run per
    /// station.
    /// </summary>
    private static readonly Dictionary<ZDOID, Run> _runs = new();

    public static void Start(ZDOID station, int stacks)
    {
        _runs[station] = new Run { Start = Time.time, Stacks = stacks, LastCount = stacks, LastChange = Time.time };
    }

    public static void Check(ZDOID station, Inventory inv)
    {
        if (!_runs.TryGetValue(station, out var r)) return;
        var count = inv.NrOfItems();
        if (count != r.LastCount)
        {
            r.LastCount = count;
            r.LastChange = Time.time;
        }

        var emptied = count == 0;
        // A stall means more than 60 s without any change in the count.
        var stalled = Time.time - r.LastChange > 60f;
        if (!emptied && !stalled) return;
        // A stall is timed up to the last change, so the idle minute is left out. For example,
        // start 100, last change 250, check at 311: stalled, elapsed 150 s.
        var elapsed = (emptied ? Time.time : r.LastChange) - r.Start;
        var msg = emptied
            ? $"gs_stress: station emptied, {r.Stacks} stacks in {elapsed:F0}s"
            : $"gs_stress: stalled with {count} stacks left after {elapsed:F0}s ({r.Stacks - count} moved)";
        Plugin.Log.LogInfo(msg);
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
        // Removing the run means the report is made only once.
        _runs.Remove(station);
    }
}
