using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Smelting
{
    /// Every smelter the sorter reaches, found by being near, so neither mod has
    /// to know the other is there.
    public static class SmelterIndex
    {
        private static readonly List<Smelter> _all = new List<Smelter>();

        // Smelters that take nothing more from the sorter.
        public static readonly HashSet<Smelter> Capped = new HashSet<Smelter>();

        // Vanilla prefab names for coal and wood.
        public const string CoalPrefab = "Coal";
        public const string WoodPrefab = "Wood";

        public static void Add(Smelter s) { _all.Add(s); }

        // Fuelled, and not a charcoal kiln.
        public static bool IsFueled(Smelter s) => s.m_fuelItem && s.m_maxFuel > 0 && !IsKiln(s);

        // The fuel's prefab name.
        public static string FuelPrefab(Smelter s) => s.m_fuelItem ? s.m_fuelItem.gameObject.name : null;

        // A mill: unfuelled, not a kiln, and turns one item into another.
        public static bool IsMill(Smelter s) =>
            !IsFueled(s) && !IsKiln(s)
            && s.m_conversion.Any(c => c.m_from && c.m_to);

        // A plain heater: burns fuel, and that's all. No conversion table entries at all.
        public static bool IsHeater(Smelter s) =>
            IsFueled(s) && !s.m_conversion.Any(c => c.m_from && c.m_to);

        // Burns coal.
        public static bool IsFurnace(Smelter s) => IsFueled(s) && FuelPrefab(s) == CoalPrefab;

        // Turns wood into coal: coal is what it turns out, not what it burns.
        public static bool IsKiln(Smelter s) =>
            s.m_conversion.Any(c => c.m_from && c.m_to
                && c.m_from.gameObject.name == WoodPrefab && c.m_to.gameObject.name == CoalPrefab);

        public static List<Smelter> Near(Vector3 station, float radius)
        {
            _all.RemoveAll(s => !s || !s.m_nview || !s.m_nview.IsValid());
            return _all.Where(s => Vector3.Distance(s.transform.position, station) <= radius).ToList();
        }

        public static int FuelNeed(Smelter s)
        {
            // Capped smelters and unfuelled ones need nothing.
            if (Capped.Contains(s) || !IsFueled(s)) return 0;
            // Fractional room rounds down: 4.6 room asks for 4.
            return Mathf.Max(0, Mathf.FloorToInt(s.m_maxFuel - s.GetFuel()));
        }

        // The fuel a coal furnace still has room for; none for anything else.
        public static int CoalNeed(Smelter s)
            => IsFurnace(s) ? FuelNeed(s) : 0;

        public static int OreRoom(Smelter s)
        {
            if (Capped.Contains(s)) return 0;
            // m_maxOre, so a smelter is never asked for more than its queue holds.
            return Mathf.Max(0, s.m_maxOre - s.GetQueueSize());
        }
        public static int KilnRoom(Smelter s) => OreRoom(s);

        public static IEnumerable<string> Inputs(Smelter s) =>
            s.m_conversion.Where(c => c.m_from).Select(c => c.m_from.gameObject.name);

        public static bool Accepts(Smelter s, string prefab) => Inputs(s).Contains(prefab);

        // At least half empty, or out of fuel: worth a trip.
        public static bool WantsFuel(Smelter s) =>
            IsFueled(s) && (FuelNeed(s) >= Mathf.Max(1, s.m_maxFuel / 2) || s.GetFuel() < 1f);

        public static bool WantsInput(Smelter s) =>
            OreRoom(s) >= Mathf.Max(1, s.m_maxOre / 2) || (OreRoom(s) > 0 && s.GetQueueSize() == 0);

        public static int HeldOutput(Smelter s) => s.GetProcessedQueueSize();

        // Switch is where the player uses it; without one, the smelter itself.
        public static Vector3 FuelPoint(Smelter s) => s.m_addWoodSwitch
            ? s.m_addWoodSwitch.transform.position : s.transform.position;

        public static Vector3 OrePoint(Smelter s) => s.m_addOreSwitch
            ? s.m_addOreSwitch.transform.position : s.transform.position;

        public static Vector3 OutputPoint(Smelter s) => s.m_outputPoint
            ? s.m_outputPoint.position : s.transform.position;

        // The point an item fed in through Use adds at.
        public static Vector3 FeedPoint(Smelter s) => IsFueled(s) ? FuelPoint(s) : OrePoint(s);
        public static Vector3 FeedPoint(Smelter s, string prefab) =>
            IsFueled(s) && prefab == FuelPrefab(s) ? FuelPoint(s) : OrePoint(s);
    }
}
