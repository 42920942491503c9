using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Crafting
{
    /// <summary>
    /// The catalogue of "things he can make". From the live game database, no
    /// hand-kept list: a player adds new items and changes their recipes, and
    /// shipping our own copy of that table would be wrong the day after.
    /// </summary>
    public static class OrderBook
    {
        public const string KitPrefix = "piece:";
        public static bool IsKit(string prefab) => prefab != null && prefab.StartsWith(KitPrefix);

        /// <summary>
        /// Pieces that want to be BUILT, not made: the workbench, the forge,
        /// the windmill, the Karve. Keyed by the kit prefix and the piece's
        /// prefab name, gathered once from every build tool's piece table.
        /// </summary>
        private static Dictionary<string, Piece> _kits;
        public static Dictionary<string, Piece> Kits
        {
            get
            {
                // Until the game database exists this returns a fresh empty map and caches
                // nothing, so a call made too early is retried later instead of sticking empty for
                // the session.
                if (_kits != null || !ObjectDB.instance) return _kits ?? new Dictionary<string, Piece>();
                var built = new Dictionary<string, Piece>();
                foreach (var obj in ObjectDB.instance.m_items)
                {
                    // An item with no build piece table, such as any item that is not a
                    // hammer-like tool, yields null here and is skipped.
                    var tools = obj ? obj.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                    if (!tools) continue;
                    foreach (var go in tools.m_pieces)
                    {
                        var p = go ? go.GetComponent<Piece>() : null;
                        // Disabled pieces and anything without a station, machine or ship
                        // component are left out, so ordinary walls and floors never become kits.
                        if (!p || !p.m_enabled || !IsWorkshop(go)) continue;
                        // Only pieces that ask for at least one item he can
                        // bring to the site.
                        if (!p.m_resources.All(r => !r.m_resItem)) built[KitPrefix + go.name] = p;
                    }
                }
                _kits = built;
                Plugin.Log.LogInfo($"Build kits: {built.Count} stations, production buildings and ships " +
                    $"({string.Join(", ", built.Where(k => k.Value.GetComponent<Ship>()).Select(k => k.Value.name).ToArray())})");
                return _kits;
            }
        }
        // What he can BUILD: the workbenches and forges and their extensions,
        // the production buildings, and the ships.
        private static bool IsWorkshop(GameObject go) =>
            go.GetComponent<CraftingStation>() ||
            go.GetComponent<StationExtension>() ||
            go.GetComponent<Smelter>() ||
            go.GetComponent<Fermenter>() ||
            go.GetComponent<CookingStation>() ||
            go.GetComponent<Beehive>() ||
            go.GetComponent<SapCollector>() ||
            go.GetComponent<ShieldGenerator>() ||
            go.GetComponent<Incinerator>() ||
            go.GetComponent<Ship>();

        /// <summary>What a build kit takes: the piece's own requirements.</summary>
        public static List<KeyValuePair<string, int>> KitMaterials(string kit)
        {
            if (!Kits.TryGetValue(kit, out var piece)) return new List<KeyValuePair<string, int>>();
            // Slots with no item or a zero amount are dropped; an unknown kit gives an empty list,
            // not null.
            return piece.m_resources.Where(r => r.m_resItem && r.m_amount > 0)
                .Select(r => new KeyValuePair<string, int>(r.m_resItem.gameObject.name, r.m_amount)).ToList();
        }

        private static Dictionary<string, Step> _steps;
        private static Dictionary<string, Step> Steps
        {
            get
            {
                // Same rule as Kits: both the item database and the scene must exist before
                // anything is cached, or the table would miss the cooking and fermenting half.
                if (_steps != null || !ObjectDB.instance || !ZNetScene.instance) return _steps ?? new Dictionary<string, Step>();
                var list = new Dictionary<string, Step>();

                foreach (var r in ObjectDB.instance.m_recipes)
                {
                    // Upgrade-only recipes and recipes that take any one of their ingredients are
                    // skipped, because neither gives a fixed list of inputs to fetch.
                    if (!r || !r.m_enabled || !r.m_item || r.m_noCraftOnlyUpgrade || r.m_requireOnlyOneIngredient) continue;
                    var item = r.m_item.gameObject.name;
                    // The first enabled recipe for an item wins; later recipes for the same output
                    // are ignored, which is why HowToMake returns only one way.
                    if (list.ContainsKey(item)) continue;
                    // Amounts are read for quality 1, the grade NewItem creates; upgrade-only
                    // materials are excluded.
                    var needs = r.m_resources.Where(q => q.m_resItem && !q.m_upgraderResource && q.GetAmount(1) > 0)
                        .Select(q => new KeyValuePair<string, int>(q.m_resItem.gameObject.name, q.GetAmount(1))).ToList();
                    if (needs.Count == 0) continue;
                    list[item] = new Step
                    {
                        Kind = StepKind.Craft,
                        Output = item,
                        Yield = Mathf.Max(1, r.m_amount),
                        Recipe = r,
                        Station = r.m_craftingStation ? r.m_craftingStation.m_name : "",
                        StationLevel = Mathf.Max(1, r.m_minStationLevel),
                        Inputs = needs,
                    };
                }

                // Cooking and fermenting are defined by the machines themselves.
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (!prefab) continue;
                    var cook = prefab.GetComponent<CookingStation>();
                    if (cook) foreach (CookingStation.ItemConversion c in cook.m_conversion)
                    {
                        // Recipes were read first, so an item that is both crafted and cooked
                        // keeps its crafting step. Among machines, the first prefab in scene order
                        // wins.
                        if (!c.m_from || !c.m_to || list.ContainsKey(c.m_to.gameObject.name)) continue;
                        list[c.m_to.gameObject.name] = new Step
                        {
                            Kind = StepKind.Cook, Output = c.m_to.gameObject.name, From = c.m_from.gameObject.name,
                        };
                    }
                    var fer = prefab.GetComponent<Fermenter>();
                    if (fer) foreach (Fermenter.ItemConversion f in fer.m_conversion)
                    {
                        if (!f.m_from || !f.m_to || list.ContainsKey(f.m_to.gameObject.name)) continue;
                        list[f.m_to.gameObject.name] = new Step
                        {
                            Kind = StepKind.Ferment, Output = f.m_to.gameObject.name, From = f.m_from.gameObject.name,
                            Yield = Mathf.Max(1, f.m_producedItems),
                        };
                    }
                }

                _steps = list;
                Plugin.Log.LogInfo($"Work orders: {list.Count} things he can make " +
                    $"({list.Values.Count(s => s.Kind == StepKind.Craft)} recipes, " +
                    $"{list.Values.Count(s => s.Kind == StepKind.Cook)} cooked, " +
                    $"{list.Values.Count(s => s.Kind == StepKind.Ferment)} fermented)");
                return list;
            }
        }

        /// <summary>The one way to make this thing, or null if nothing makes it.</summary>
        public static Step HowToMake(string prefab)
        {
            return prefab != null && Steps.TryGetValue(prefab, out var s) ? s : null;
        }

        // The nearest station of the recipe's kind and level within range.
        public static CraftingStation Bench(Step s, Vector3 home, float radius) =>
            CraftingStation.m_allStations.Where(c => c && c.m_name == s.Station
                && Vector3.Distance(c.transform.position, home) <= radius
                && c.GetLevel(true) >= s.StationLevel)
                .OrderBy(c => Vector3.Distance(c.transform.position, home)).FirstOrDefault();

        public static List<CookingStation> Cookers(Step s, Vector3 home, float radius) =>
            GreydwarfSorter.Upkeep.UpkeepIndex.Cookers(home, radius)
                .Where(c => c.m_conversion.Any(x => x.m_from && x.m_from.gameObject.name == s.From)).ToList();

        // Through our own list of barrels, like the cooking one above.
        public static List<Fermenter> Barrels(Step s, Vector3 home, float radius) =>
            Fermenters.Near(home, radius)
                .Where(f => f.m_conversion.Any(x => x.m_from && x.m_from.gameObject.name == s.From)).ToList();

        public static bool CanMakeHere(string prefab, Vector3 home, float radius, int depth = 0)
        {
            var s = HowToMake(prefab);
            // The depth limit stops a deep chain of calls. Here no recursion happens, so any depth
            // above 4 simply answers no.
            if (s == null || depth > 4) return false;
            return s.Kind == StepKind.Craft
                ? s.Station == "" || Bench(s, home, radius) != null
                : s.Kind == StepKind.Cook ? Cookers(s, home, radius).Count > 0 : Barrels(s, home, radius).Count > 0;
        }

        // Every item a recipe builds or a machine turns one thing into.
        public static List<KeyValuePair<string, string>> Known() =>
            Steps.Keys.Select(k => new KeyValuePair<string, string>(k, DisplayName(k))).ToList();

        /// <summary>Everything that can be ordered here: the recipes a station
        /// in range can make (minus upgrade-only gear) and every buildable
        /// piece, sorted by name.</summary>
        public static List<KeyValuePair<string, string>> Orderable(Vector3 home, float radius)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var kv in Steps)
            {
                if (kv.Value.Kind == StepKind.Craft && IsUpgradeOnlyGear(kv.Value)) continue;
                if (!CanMakeHere(kv.Key, home, radius)) continue;
                list.Add(new KeyValuePair<string, string>(kv.Key, DisplayName(kv.Key)));
            }
            foreach (var kit in Kits.Keys)
                list.Add(new KeyValuePair<string, string>(kit, DisplayName(kit)));
            // Sorted by the localized name, so the order follows the player's language rather than
            // the prefab names.
            return list.OrderBy(kv => kv.Value).ToList();
        }

        /// <summary>A recipe that exists only as the jump from one grade to
        /// the next on the same bench.</summary>
        private static bool IsUpgradeOnlyGear(Step s) =>
            s.Recipe && s.Recipe.m_noCraftOnlyUpgrade;

        /// <summary>The item a prefab makes, spelt the way the game spells it. The
        /// prefab name can differ (icepickaxe makes PickaxeBlackMetal).</summary>
        public static string DisplayName(string prefab)
        {
            if (IsKit(prefab))
                return Kits.TryGetValue(prefab, out var p) ? Localization.instance.Localize(p.m_name) + " (build kit)" : prefab;
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            // Unknown prefabs, or calls before the database is loaded, return the prefab name
            // unchanged.
            return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>One item stack, as the game would make it, to put in the chest.</summary>
        public static ItemDrop.ItemData NewItem(string prefab, int stack, string crafter = "Peltedex", long crafterID = 1)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (!go) return null;
            // The prefab's shared item data is cloned so the new stack does not alter the
            // template.
            var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_quality = 1;
            it.m_durability = it.GetMaxDurability();
            // A stack larger than the item's maximum is cut to the maximum; the caller must split
            // bigger orders.
            it.m_stack = Mathf.Min(stack, it.m_shared.m_maxStackSize);
            // A crafter id of 0 is replaced by 1, so the item always has a maker.
            it.m_crafterID = crafterID != 0 ? crafterID : 1;
            it.m_crafterName = crafter;
            return it;
        }

        /// <summary>What is actually failing, in plain words rather than "no".
        /// When something refuses an order the player can only conclude that
        /// they are wrong; this says which link is missing and how far the eye
        /// looks for it (a machine 300 m off is not missing from the world).</summary>
        public static string Missing(string prefab, Vector3 home, float radius, int depth = 0)
        {
            string L(string t) => Localization.instance.Localize(t);
            var s = HowToMake(prefab);
            // An empty string means nothing is missing. It is also returned for unknown items, so
            // callers such as NotHere must check HowToMake themselves.
            if (s == null || depth > 4) return "";
            switch (s.Kind)
            {
                case StepKind.Craft:
                    if (s.Station == "" || Bench(s, home, radius) != null) return "";
                    // This runs only after Bench found nothing, so any station of the right name
                    // in range must be too low in level.
                    var any = CraftingStation.m_allStations.Where(c => c && c.m_name == s.Station
                        && Vector3.Distance(c.transform.position, home) <= radius).ToList();
                    return any.Count == 0
                        ? $"needs a {L(s.Station)} within {radius:0} m of the nest"
                        : $"needs a {L(s.Station)} of level {s.StationLevel}; " +
                          $"the one here is level {any.Max(c => c.GetLevel(true))} (add its upgrades beside it)";
                case StepKind.Cook:
                    return Cookers(s, home, radius).Count > 0 ? ""
                        : $"is cooked from {DisplayName(s.From)} on {MachinesFor(s.From, true)}, and none is within {radius:0} m of the nest";
                default:
                    return Barrels(s, home, radius).Count > 0 ? ""
                        : $"is fermented from {DisplayName(s.From)} in {MachinesFor(s.From, false)}, and none is within {radius:0} m of the nest";
            }
        }

        /// <summary>The machines that run this one step, by their names in the world.</summary>
        private static string MachinesFor(string from, bool cook)
        {
            var names = ZNetScene.instance.m_prefabs.Where(p => p)
                .Where(p => cook
                    ? p.GetComponent<CookingStation>() && p.GetComponent<CookingStation>().m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == from)
                    : p.GetComponent<Fermenter>() && p.GetComponent<Fermenter>().m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == from))
                .Select(p => p.GetComponent<Piece>() ? Localization.instance.Localize(p.GetComponent<Piece>().m_name) : p.name)
                .Distinct().ToList();
            // With no machine known for the input, the text falls back to "a machine".
            return names.Count > 0 ? string.Join(" or ", names.Select(n => "the " + n).ToArray()) : "a machine";
        }
    }

    public class Step
    {
        public StepKind Kind;
        public string Output, From;
        public int Yield = 1;
        public Recipe Recipe;
        public string Station;
        public int StationLevel = 1;
        public List<KeyValuePair<string, int>> Inputs = new List<KeyValuePair<string, int>>();
    }
}
