using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using UnityEngine;

namespace GreydwarfSorter.Chests
{
    /// <summary>
    /// Static cache of labelled chests; callers must call Changed whenever a label changes, or
    /// stale snapshots are served for up to SnapSeconds.
    /// </summary>
    public static class ChestIndex
    {
        private static readonly List<Container> _all = new List<Container>();
        private static readonly Dictionary<ZDOID, float> _blacklist = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<long, Snap> _snaps = new Dictionary<long, Snap>();
        /// <summary>
        /// Keyed by Unity instance id and never cleared, so a chest's scope is computed once for
        /// its lifetime.
        /// </summary>
        private static readonly Dictionary<int, bool> _inScope = new Dictionary<int, bool>();
        /// <summary>
        /// Shared empty result for unknown labels; callers must not add to it.
        /// </summary>
        private static readonly List<Container> None = new List<Container>();
        private static int _version;
        private const float SnapSeconds = 1f;
        public const float MergeRange = 8f;

        // one pass over the labelled chests around a station, reused until
        // something changes or it ages out
        private class Snap
        {
            public int Version;
            public float At;
            public List<Container> All;
            public Dictionary<string, List<Container>> ByLabel;
        }

        // registers a chest as it is created
        public static void Add(Container c)
        {
            _all.Add(c);
            Changed();
        }

        // call on anything that changes which chest holds what
        // a label changes; a stack moving doesn't, a freshly stacked chest's reading simply goes stale
        public static void Changed()
        {
            _version++;
        }

        public static int Version => _version;

        // a chest can be destroyed without any of this mod hearing about it,
        // so destroyed ones are pruned before each rebuild
        private static Snap Snapshot(Vector3 station, float radius)
        {
            // Station x and z rounded to whole metres plus radius in quarter metres, e.g. station
            // (100.4, 0, -7.6) with radius 30 packs 100, -8 and 120; nearby stations can collide,
            // which only costs a rebuild.
            long key = (long)Mathf.RoundToInt(station.x) << 40 ^ (long)Mathf.RoundToInt(station.z) << 16 ^ Mathf.RoundToInt(radius * 4);
            // a destroyed chest in the cached list forces a rebuild
            if (_snaps.TryGetValue(key, out Snap s) && s.Version == _version && Time.time - s.At < SnapSeconds
                && s.All.TrueForAll(c => (bool)c))
                return s;

            // Also drops chests whose network view went invalid, so later ZDO lookups on _all
            // entries have a view to read.
            _all.RemoveAll(c => !c || !c.m_nview || !c.m_nview.IsValid());
            s = new Snap { Version = _version, At = Time.time, All = new List<Container>(), ByLabel = new Dictionary<string, List<Container>>() };
            foreach (Container c in _all)
            {
                if (Vector3.Distance(c.transform.position, station) > radius) continue;
                string label = ChestLabel.Get(c);
                // Unlabelled chests are skipped before the scope check, so only labelled chests
                // populate the scope cache.
                if (label.Length == 0 || !InScopeCached(c)) continue;
                s.All.Add(c);
                if (!s.ByLabel.TryGetValue(label, out var list)) s.ByLabel[label] = list = new List<Container>();
                list.Add(c);
            }
            // Crude bound on cache size: past 64 keys everything is dropped rather than evicting
            // one.
            if (_snaps.Count > 64) _snaps.Clear();
            _snaps[key] = s;
            return s;
        }

        // InScope walks several components and its answer only changes when pieces are placed
        private static bool InScopeCached(Container c)
        {
            int id = c.GetInstanceID();
            if (!_inScope.TryGetValue(id, out bool v)) _inScope[id] = v = ChestLabel.InScope(c);
            return v;
        }

        public static List<Container> LabelledAs(Vector3 station, float radius, string label)
        {
            // A null label yields the shared empty list; the returned list is the snapshot's own,
            // not a copy.
            return label != null && Snapshot(station, radius).ByLabel.TryGetValue(label, out var v) ? v : None;
        }

        // skips a chest for a while, e.g. after access to it was refused
        public static void Blacklist(Container c, float seconds)
        {
            if (c && c.m_nview && c.m_nview.IsValid()) _blacklist[c.m_nview.GetZDO().m_uid] = Time.time + seconds;
        }

        /// <summary>
        /// Assumes a live chest with a valid view; the snapshot prune guarantees that for chests
        /// coming from Labelled.
        /// </summary>
        public static bool IsBlacklisted(Container c) =>
            _blacklist.TryGetValue(c.m_nview.GetZDO().m_uid, out float t) && Time.time < t;

        // a copy of the snapshot, so callers may filter it
        public static List<Container> Labelled(Vector3 station, float radius) =>
            new List<Container>(Snapshot(station, radius).All);

        // a stack already mostly in one chest prefers that chest,
        // even when it isn't the category's nearest - so the next cut band lands next to the last one.
        // strict keeps the old behaviour for callers that mustn't scatter things into a stranger's chest
        public static Container FindTarget(Category cat, ItemDrop.ItemData item, Vector3 station, float radius, Vector3 from, bool strict = false)
        {
            var chests = Labelled(station, radius);
            chests.RemoveAll(IsBlacklisted);
            // Loot chests are filled by nearest with room only, never by where a matching stack
            // already sits.
            bool incoming = cat.Id == CategoryRegistry.IncomingLootId;

            // loot goes to the nearest loot chest that still has room
            if (incoming)
                return Nearest(chests, from, c => ChestLabel.Get(c) == CategoryRegistry.IncomingLootId && HasRoom(c, item));

            string prefab = ItemClassifier.PrefabName(item);
                Container best = null;
                int bestStack = 0;
                foreach (var c in chests)
                {
                    // Only chests labelled with exactly this category and with room for at least
                    // one item are candidates.
                    if (ChestLabel.Get(c) != cat.Id || !HasRoom(c, item)) continue;
                    // sum the matching stacks: two half-full chests holding this prefab are
                    // a better home than one with a single partial stack
                    int here = c.GetInventory().GetAllItems().Where(i => ItemClassifier.PrefabName(i) == prefab).Sum(i => i.m_stack);
                    // tie-break on instance id so the pick doesn't follow scan order
                    if (here > bestStack || (here == bestStack && here > 0 && best && c.GetInstanceID() < best.GetInstanceID()))
                    { best = c; bestStack = here; }
                }

            // Strict mode never uses the distance override or the area fallback, only a matching
            // chest or an empty chest of this category or of "auto".
            if (strict)
                return best ?? Nearest(chests, from, c => ChestLabel.Get(c) == cat.Id && c.GetInventory().NrOfItems() == 0)
                            ?? Nearest(chests, from, c => ChestLabel.Get(c) == "auto" && c.GetInventory().NrOfItems() == 0);

            // if the best pick is for this prefab already, check whether a nearer chest
            // is half as far away - if so, don't haul the item across the base for the sake
            // of a single matching stack
            Container nearestRoom = Nearest(chests, from, c => ChestLabel.Get(c) == cat.Id && HasRoom(c, item));
            if (best && nearestRoom && nearestRoom != best)
            {
                float dbest = Vector3.Distance(best.transform.position, from);
                float dnear = Vector3.Distance(nearestRoom.transform.position, from);
                // Both conditions must hold: e.g. best at 30 m and nearest at 12 m switches (12 ≤
                // 15, gap 18 > 8), while 10 m versus 4 m stays put because the gap is only 6.
                if (dnear <= dbest * 0.5f && dbest - dnear > 8f) best = nearestRoom;
            }
            if (!best) best = nearestRoom;
            // Loot never falls back to auto or area chests; a null here means nowhere to put it.
            if (best || incoming) return best;
            // An empty "auto" chest is taken before the area fallback, which only runs when the
            // config allows it.
            if ((best = Nearest(chests, from, c => ChestLabel.Get(c) == "auto" && c.GetInventory().NrOfItems() == 0)) ||
                !ModConfig.AreaFallback.Value) return best;
            // last resort: any category in the same area that still has room.
            // wrong-but-contained beats piled outdoors
            return Nearest(chests, from, c =>
            {
                Category o = CategoryRegistry.Get(ChestLabel.Get(c));
                return o != null && o.Id != CategoryRegistry.IncomingLootId && o.Area == cat.Area && HasRoom(c, item);
            });
        }

        private static bool HasRoom(Container c, ItemDrop.ItemData item) =>
            ContainerAccess.SpaceFor(c.GetInventory(), item) > 0;

        /// <summary>
        /// Returns null when no chest passes ok; ties keep the first chest in list order.
        /// </summary>
        private static Container Nearest(List<Container> chests, Vector3 from, System.Func<Container, bool> ok)
        {
            Container best = null;
            float bestDist = float.MaxValue;
            foreach (var c in chests)
            {
                if (!ok(c)) continue;
                float d = Vector3.Distance(c.transform.position, from);
                if (d < bestDist) { best = c; bestDist = d; }
            }
            return best;
        }
    }
}
