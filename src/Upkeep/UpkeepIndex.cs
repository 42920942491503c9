/*
 * Keeps four static lists of fireplaces, beehives, sap collectors and cooking stations, which are
 * filled through Add and queried by position. Each query first drops entries that were destroyed
 * or whose network view is no longer valid. It then keeps those within the radius whose parent
 * Piece was placed by a player, plus one test for that kind of object. Fuel is read from each
 * object's ZDO rather than from local fields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Upkeep
{
    /// The fireplaces, hives, taps and cookers within a nest's work radius.
    /// They don't own the transfer, only decide what's wrong with them.
    public static class UpkeepIndex
    {
        /// <summary>
        /// Entries are removed only by the pruning at the start of a query, so between queries a
        /// list can still hold dead objects.
        /// </summary>
        private static readonly List<Fireplace> _fires = new List<Fireplace>();
        private static readonly List<Beehive> _hives = new List<Beehive>();
        private static readonly List<SapCollector> _taps = new List<SapCollector>();
        private static readonly List<CookingStation> _cookers = new List<CookingStation>();

        public static void Add(Fireplace f) { _fires.Add(f); }
        public static void Add(Beehive b) { _hives.Add(b); }
        public static void Add(SapCollector s) { _taps.Add(s); }
        public static void Add(CookingStation c) { _cookers.Add(c); }

        // All cookers in range.
        public static List<CookingStation> Cookers(Vector3 at, float radius)
        {
            _cookers.RemoveAll(c => !c || !c.m_nview || !c.m_nview.IsValid());
            // Cookers are not filtered by type here; callers use IsOven to tell ovens from plain
            // cooking stations.
            return _cookers.Where(c => Near(c, at, radius)).ToList();
        }

        // An oven: fuelled, and it cooks.
        public static bool IsOven(CookingStation c) => c.m_useFuel && c.m_fuelItem;
        public static string OvenFuelPrefab(CookingStation c) => c.m_fuelItem.gameObject.name;
        /// <summary>
        /// Stored fuel is rounded up before it is subtracted, so a partly burnt unit counts as
        /// full: with m_maxFuel 10 and 3.2 stored, room is 10 - 4 = 6.
        /// </summary>
        public static int OvenFuelRoom(CookingStation c) =>
            Mathf.Max(0, c.m_maxFuel - Mathf.CeilToInt(c.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0)));

        // A cold oven with food on it comes first, then any cold one, then one under half full.
        public static float OvenUrgency(CookingStation c)
        {
            // For example, fuel 0.5 with raw food on it gives 5, and fuel 0.5 with nothing to cook
            // gives 3. Fuel 4 of 10 gives 1, and fuel 6 of 10 gives 0.
            float fuel = c.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0);
            if (fuel < 1) return c.HaveUncookedItem() ? 5f : 3f;
            return fuel < c.m_maxFuel * 0.5f ? 1f : 0f;
        }

        // What it has turned out. Burnt items only count when asked for.
        public static int Ready(CookingStation c, bool burnt)
        {
            int n = 0;
            string charred = c.m_overCookedItem ? c.m_overCookedItem.name : null;
            for (int i = 0; i < c.m_slots.Length; i++)
            {
                c.GetSlot(i, out string prefab, out _, out _, out _);
                if (string.IsNullOrEmpty(prefab)) continue;
                // The charred check comes first, so a burnt slot is never counted through
                // IsItemDone, even when burnt is false.
                if (prefab == charred) { if (burnt) n++; }
                else if (c.IsItemDone(prefab)) n++;
            }
            return n;
        }

        public static List<Fireplace> Fires(Vector3 at, float radius)
        {
            _fires.RemoveAll(f => !f || !f.m_nview || !f.m_nview.IsValid());
            return _fires.Where(f => Near(f, at, radius) && Refuelable(f)).ToList();
        }

        public static List<Beehive> Hives(Vector3 at, float radius)
        {
            _hives.RemoveAll(b => !b || !b.m_nview || !b.m_nview.IsValid());
            return _hives.Where(b => Near(b, at, radius) && b.m_honeyItem).ToList();
        }

        public static List<SapCollector> Taps(Vector3 at, float radius)
        {
            _taps.RemoveAll(s => !s || !s.m_nview || !s.m_nview.IsValid());
            return _taps.Where(s => Near(s, at, radius) && s.m_spawnItem).ToList();
        }

        private static bool Near(Component c, Vector3 at, float radius)
        {
            if (Vector3.Distance(c.transform.position, at) > radius) return false;
            Piece p = c.GetComponentInParent<Piece>();
            return p && p.IsPlacedByPlayer();
        }

        /// Why a fireplace isn't being fed, when it is within reach; null if nothing is stopping its fuelling.
        /// For the debug readout, which has to be able to tell "so far" from "never".
        public static string WhyNot(Fireplace f, Vector3? nest)
        {
            // The checks follow the same order as Refuelable and Near and return the first one
            // that fails, so the readout names a single cause.
            if (!f.m_nview || !f.m_nview.IsValid()) return "not loaded";
            if (!f.m_fuelItem) return "takes no fuel";
            if (f.m_infiniteFuel) return "never runs out";
            if (!f.m_canRefill) return "can't be refilled";
            // A missing state value reads as 1, so a fire that never stored one counts as switched
            // on.
            if (f.m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 1) return "switched off";
            Piece p = f.GetComponentInParent<Piece>();
            if (!p || !p.IsPlacedByPlayer()) return "not built by a player";
            if (!nest.HasValue) return "no Upkeep nest loaded";
            float d = Vector3.Distance(f.transform.position, nest.Value);
            if (d > ModConfig.WorkRadius.Value) return $"{d:0} m from the nearest Upkeep nest (range {ModConfig.WorkRadius.Value:0} m)";
            return null;
        }

        private static bool Refuelable(Fireplace f) => f.m_fuelItem && !f.m_infiniteFuel && f.m_canRefill
            && f.m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;

        public static string FuelPrefab(Fireplace f) => f.m_fuelItem.gameObject.name;
        /// <summary>
        /// Capacity is rounded down and stored fuel is rounded up, so a top-up never exceeds the
        /// maximum: max 10 with 7.5 stored leaves 10 - 8 = 2.
        /// </summary>
        public static int FuelRoom(Fireplace f) =>
            Mathf.Max(0, Mathf.FloorToInt(f.m_maxFuel) - Mathf.CeilToInt(f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0)));
        public static bool Low(Fireplace f) => f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0) < f.m_maxFuel * 0.5f;
        public static int Level(Beehive b) => b.GetHoneyLevel();
        public static int Level(SapCollector s) => s.GetLevel();
    }
}
