/*
 * Loads the player-editable item categories from a simple YAML-like file, keeps them as an ordered
 * list plus an id lookup, and decides which category any item belongs to. Load reads or rewrites
 * the config file and parses it with CategoryYaml. It then re-adds the four fixed categories,
 * indexes them by id and clears ItemClassifier's cache. ItemClassifier walks CategoryRegistry.All
 * in order: explicit item lists first, then rule names evaluated by Rules, then the incoming-loot
 * category. Load must run first: until then All is empty, Migrate returns every label unchanged
 * and the fallback lookup yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GreydwarfSorter.Categories
{
    /// <summary>
    /// Named categories. Player-editable via
    /// BepInEx/config/GreydwarfSorter/categories.yaml.
    ///
    /// The work-order, sort-me, scavenged and catch-all categories are part of
    /// the sorter design: a player edit that deletes one is HEALED at load.
    /// </summary>
    public static class CategoryRegistry
    {
        /// <summary>
        /// Auto is not an entry in All; it exists only as a dropdown label, handled by NextLabel
        /// and DisplayName.
        /// </summary>
        public const string AutoId = "auto";
        /// <summary>
        /// This is the category Classify falls back to when no list or rule claims a prefab.
        /// </summary>
        public const string IncomingLootId = "incoming_loot";
        public const string WorkOrdersId = "work_orders";
        public const string SortMeId = "sort_me";
        public const string ScavengedId = "scavenged";

        // A categories.yaml without the current version marker is replaced
        // by the bundled default, backed up to .bak.
        const string DefaultResource = "GreydwarfSorter.categories.yaml";
        /// <summary>
        /// Load matches this as a substring anywhere in the file, so an edited file that still
        /// carries the line is kept. Raising the number makes every existing file get replaced on
        /// the next Load.
        /// </summary>
        const string VersionMarker = "# categories-version: 15";

        /// <summary>
        /// File order matters: Classify takes the first matching category, and NextLabel cycles in
        /// this order. Duplicate ids stay in this list.
        /// </summary>
        public static IReadOnlyList<Category> All => _all;
        public static string FilePath =>
            System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "GreydwarfSorter"), "categories.yaml");

        /// <summary>v1 category label (no longer in categories.yaml) → v2 id.</summary>
        static readonly Dictionary<string, string> _v1ToV2 = new Dictionary<string, string>
        {
            { "boss_items",         "valuables_boss" },
            { "coins_valuables",    "valuables_boss" },
            { "portal_supplies",    "valuables_boss" },
            { "arrows_bolts",       "weapons_ammo" },
            { "spare_weapons",      "weapons_ammo" },
            { "spare_armour",       "armour_accessories" },
            { "spare_accessories",  "armour_accessories" },
            { "finished_meads",     "meads" },
            { "cooked_health",      "cooked_food" },
            { "cooked_stamina",     "cooked_food" },
            { "eitr_food",          "cooked_food" },
            { "cooked_food_meads",  "cooked_food" },
            { "mead_ingredients",   "cooking_ingredients" },
            { "seeds",              "farming" },
            { "farm_crops",         "farming" },
            { "raw_meat",           "raw_food" },
            { "fish",               "raw_food" },
            { "berries_fruit",      "raw_food" },
            { "mushrooms_foraged",  "raw_food" },
            { "fine_core_wood",     "wood" },
            { "basic_wood",         "wood" },
            { "stone",              "stone_minerals" },
            { "terrain_materials",  "stone_minerals" },
            { "unsmelted_ore",      "ore_coal" },
            { "coal_fuel",          "ore_coal" },
            { "smelted_metals",     "metals_parts" },
            { "mechanical_parts",   "metals_parts" },
            { "hides_leather",      "creature_materials" },
            { "bones_horns",        "creature_materials" },
            { "feathers",           "creature_materials" },
            { "creature_drops",     "creature_materials" },
        };

        /// <summary>Maps a saved target that is no longer a category id onto
        /// its v2 successor. Ids that are current pass through untouched.</summary>
        public static string Migrate(string label) =>
            label != null && !_byId.ContainsKey(label) && _v1ToV2.TryGetValue(label, out var v2) && _byId.ContainsKey(v2)
                ? v2 : label;

        /// <summary>
        /// Replaced wholesale by Load. Readers holding the old list keep seeing the previous
        /// categories.
        /// </summary>
        static List<Category> _all = new List<Category>();
        static Dictionary<string, Category> _byId = new Dictionary<string, Category>();

        /// <summary>
        /// A null or unknown id gives null rather than throwing.
        /// </summary>
        public static Category Get(string id) => id != null && _byId.TryGetValue(id, out var c) ? c : null;

        public static void Load()
        {
            // The bundled text is read up front so it can serve both as the new file and as the
            // parse fallback.
            var defaults = ReadDefault();
            // rewrite the category file unless it carries the current version
            // marker — back up the old copy first
            if (System.IO.File.Exists(FilePath) && !System.IO.File.ReadAllText(FilePath).Contains(VersionMarker))
            {
                // Only one backup is kept: a later replacement overwrites the previous .bak.
                System.IO.File.Copy(FilePath, FilePath + ".bak", overwrite: true);
                System.IO.File.Delete(FilePath);
                Plugin.Log.LogInfo($"Replaced the old categories.yaml; previous copy at {FilePath}.bak");
            }
            // This covers both a first run and the file just deleted above.
            if (!System.IO.File.Exists(FilePath))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                System.IO.File.WriteAllText(FilePath, defaults);
                Plugin.Log.LogInfo($"Wrote default categories to {FilePath}");
            }
            List<Category> cs;
            // On a parse error the built-in text is used for this session only. The broken file
            // stays on disk for the player to correct.
            try { cs = CategoryYaml.Parse(System.IO.File.ReadAllText(FilePath)); }
            catch (Exception e) { Plugin.Log.LogError($"{FilePath}: {e.Message}. Using the built-in categories."); cs = CategoryYaml.Parse(defaults); }
            // re-add any of the fixed categories a player edit removed
            if (!cs.Any(c => c.Id == IncomingLootId)) cs.Add(new Category(IncomingLootId, "Other items", "Other") { Rules = { "fallback" } });
            // Healed categories are appended at the end, so they come last in dropdowns and lose
            // every Classify collision to player categories.
            if (!cs.Any(c => c.Id == WorkOrdersId)) cs.Add(new Category(WorkOrdersId, "Work Orders", "Work Orders"));
            if (!cs.Any(c => c.Id == SortMeId)) cs.Add(new Category(SortMeId, "Sort me", "Sort me"));
            if (!cs.Any(c => c.Id == ScavengedId)) cs.Add(new Category(ScavengedId, "Scavenged", "Scavenged"));
            _all = cs;
            _byId = new Dictionary<string, Category>();
            foreach (var c in cs)
            {
                // A duplicate is left out of _byId but stays in _all, so its list and rules still
                // take part in Classify and it still appears in NextLabel.
                if (_byId.ContainsKey(c.Id)) Plugin.Log.LogWarning($"categories.yaml: duplicate id '{c.Id}', first one wins");
                else _byId[c.Id] = c;
            }
            // Cached entries hold Category objects from the previous load and answers that the new
            // rules may change, so they must go.
            ItemClassifier.ClearCache();
            Plugin.Log.LogInfo($"Loaded {_all.Count} categories");
        }

        /// <summary>
        /// If the resource is missing, GetManifestResourceStream returns null and the StreamReader
        /// constructor throws. Load then fails before touching the config file.
        /// </summary>
        static string ReadDefault()
        {
            using var s = typeof(CategoryRegistry).Assembly.GetManifestResourceStream(DefaultResource);
            using var r = new System.IO.StreamReader(s);
            return r.ReadToEnd();
        }

        /// <summary>Next category in the pile dropdowns: "" → Auto → each category → "".</summary>
        public static string NextLabel(string current, int step)
        {
            // The cycle is none (""), then Auto, then every id in file order. For example, three
            // categories give n = 5.
            var order = new[] { "", AutoId }.Concat(All.Select(c => c.Id)).ToList();
            // An unknown or null current label is treated as "", so stepping starts from the
            // beginning.
            int i = order.IndexOf(current ?? ""); if (i < 0) i = 0;
            int n = order.Count;
            // The double modulo keeps negative steps in range. With n = 5, i = 0 and step = -1: -1
            // % 5 = -1, plus 5 is 4, and 4 % 5 = 4, which wraps to the last category.
            return order[((i + step) % n + n) % n];
        }

        public static string DisplayName(string label)
        {
            if (string.IsNullOrEmpty(label)) return "";
            if (label == AutoId) return "Auto";
            // An unknown label, such as a v1 id Migrate could not map, is shown as its raw text.
            return Get(label)?.Name ?? label;
        }
    }

    /// <summary>
    /// A line-based reader for a small YAML subset: list entries of key: value pairs with one-line
    /// bracket lists. Nesting and indentation carry no meaning.
    /// </summary>
    static class CategoryYaml
    {
        public static List<Category> Parse(string text)
        {
            var cs = new List<Category>();
            Category cur = null;
            int n = 0;
            // Removing \r lets files with Windows line endings parse the same. n counts every
            // physical line so error messages point at the right line.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                n++;
                var raw = StripComment(line).TrimEnd();
                if (raw.Trim().Length == 0) continue;
                var t = raw.TrimStart();
                // "- " opens a new category with Area "Other", and the rest of the line is parsed
                // as a key. For example, "- id: wood" creates the entry and then sets Id = "wood".
                if (t.StartsWith("- ")) { cur = new Category("", "", "Other"); cs.Add(cur); t = t.Substring(2).TrimStart(); }
                // Any key: value line before the first "- " rejects the whole file.
                if (cur == null) throw new FormatException($"line {n}: expected '- id: ...'");
                // Only the first colon splits, so a value may itself contain colons.
                int colon = t.IndexOf(':');
                if (colon < 0) throw new FormatException($"line {n}: expected 'key: value'");
                string key = t.Substring(0, colon).Trim(), val = t.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "id": cur.Id = Unquote(val); break;
                    case "name": cur.Name = Unquote(val); break;
                    case "area": cur.Area = Unquote(val); break;
                    // Brackets are optional here, so "rule: food" and "rule: [food, mead]" both
                    // work. A second rule line replaces the first rather than adding to it, and
                    // empty entries are dropped.
                    case "rule": cur.Rules = val.Trim('[', ']').Split(',')
                        .Select(s => Unquote(s.Trim())).Where(s => s.Length > 0).ToList(); break;
                    // For example, "items: []" becomes Substring(1, 0) = "", which splits to one
                    // empty entry that the filter removes, leaving an empty list.
                    case "items":
                        if (!val.StartsWith("[") || !val.EndsWith("]"))
                            throw new FormatException($"line {n}: items must be [A, B, ...] on one line");
                        cur.Items = val.Substring(1, val.Length - 2).Split(',')
                            .Select(s => Unquote(s.Trim())).Where(s => s.Length > 0).ToList();
                        break;
                    // An unknown key throws, which makes Load fall back to the bundled categories
                    // for the whole file.
                    default: throw new FormatException($"line {n}: unknown key '{key}'");
                }
            }
            foreach (var c in cs)
            {
                // The id check runs only after all lines are read, so an entry may set id after
                // its other keys. A missing name falls back to the id.
                if (c.Id.Length == 0) throw new FormatException("a category has no id");
                if (c.Name.Length == 0) c.Name = c.Id;
            }
            return cs;
        }

        /// <summary>
        /// A # between double quotes is kept, so name: "A # B" keeps the whole value. Single quotes
        /// are not tracked, so a # inside them ends the line.
        /// </summary>
        static string StripComment(string line)
        {
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') q = !q;
                else if (line[i] == '#' && !q) return line.Substring(0, i);
            }
            return line;
        }

        /// <summary>
        /// A pair is removed only when the first and last characters are the same quote character.
        /// A lone quote or mismatched quotes are left as they are.
        /// </summary>
        static string Unquote(string s) =>
            s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[s.Length - 1] == s[0] ? s.Substring(1, s.Length - 2) : s;
    }

    /// <summary>Where should a fallen/picked-up item go? Session-cached. The fixed
    /// rule order is also the collision winner, so a prefab clearly belongs to one
    /// category no matter how long the list is. Order: explicit list → rules.</summary>
    public static class ItemClassifier
    {
        /// <summary>
        /// The category and the way it was found are cached together, so repeat calls report the
        /// same via string.
        /// </summary>
        readonly struct Entry { public readonly Category Cat; public readonly string Via; public Entry(Category c, string v) { Cat = c; Via = v; } }
        /// <summary>
        /// The cache is keyed by prefab name and lives until ClearCache. Fallback answers are
        /// cached too, and Cat can be null if the incoming-loot category was absent.
        /// </summary>
        static readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>();
        static Dictionary<string, string> _prefabBySharedName;

        /// <summary>Drops the cached answers and the shared-name map.</summary>
        public static void ClearCache()
        {
            _cache.Clear();
            _prefabBySharedName = null;
        }

        public static Category Classify(ItemDrop.ItemData item) => Classify(item, out _);

        /// <summary>Also reports HOW it was classified ("list", "rule:food", "fallback").</summary>
        public static Category Classify(ItemDrop.ItemData item, out string via)
        {
            // Items that resolve to the same prefab name share one cached answer. Rules read only
            // shared data, so per-item state never changes the result.
            string prefab = PrefabName(item);
            if (_cache.TryGetValue(prefab, out var hit)) { via = hit.Via; return hit.Cat; }

            Category hitCat = null;
            via = "fallback";
            // the list is the stronger statement of intent and decides first,
            // across ALL categories; rules only fill in for prefabs no list claims
            foreach (var c in CategoryRegistry.All)
                if (c.Items.Count > 0 && c.ListMatches(prefab)) { hitCat = c; via = "list"; break; }
            // The rules pass runs in category order and then in each category's rule order,
            // recording the first matching rule name. "fallback" is skipped here so a catch-all
            // rule never pre-empts later categories.
            if (hitCat == null)
                foreach (var c in CategoryRegistry.All)
                {
                    var rule = c.Rules.FirstOrDefault(r => r != "fallback" && Rules.Match(r, prefab, item.m_shared));
                    if (rule != null) { hitCat = c; via = "rule:" + rule; break; }
                }

            // via stays "fallback" on this path. Before Load, Get returns null and null is what
            // gets cached.
            if (hitCat == null) hitCat = CategoryRegistry.Get(CategoryRegistry.IncomingLootId);
            _cache[prefab] = new Entry(hitCat, via);
            return hitCat;
        }

        /// <summary>The category id for a prefab name, or null when the prefab
        /// isn't a known item.</summary>
        public static string CategoryIdOf(string prefab)
        {
            if (prefab == null) return null;
            // Cat can be null in a cached entry, hence the null-conditional.
            if (_cache.TryGetValue(prefab, out var hit)) return hit.Cat?.Id;
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            // A name that is not an item prefab is not cached at all.
            if (!drop) return null; // an odd prefab; classifying it would only cache trash
            // The item data is cloned so that setting m_dropPrefab on the probe leaves the
            // catalogue's own item untouched. With m_dropPrefab set, PrefabName takes go's name
            // directly instead of the shared-name map.
            var probe = drop.m_itemData.Clone(); probe.m_dropPrefab = go;
            return Classify(probe).Id;
        }

        /// <summary>The prefab an item came from. A dropped item carries its source in
        /// m_dropPrefab; instantiated inventory items don't, so fall back to matching
        /// the shared-data name against the catalogue. The map is built once;
        /// ClearCache drops it with the rest.</summary>
        public static string PrefabName(ItemDrop.ItemData item)
        {
            // The Unity object test also treats a destroyed prefab as absent.
            if (item.m_dropPrefab) return item.m_dropPrefab.name;
            // If ObjectDB is not ready yet, the map stays null and the build is retried on a later
            // call.
            if (_prefabBySharedName == null && ObjectDB.instance)
            {
                _prefabBySharedName = new Dictionary<string, string>();
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var o = go ? go.GetComponent<ItemDrop>() : null;
                    // When several prefabs share one shared-data name, the first in catalogue
                    // order wins.
                    if (o && !_prefabBySharedName.ContainsKey(o.m_itemData.m_shared.m_name))
                        _prefabBySharedName[o.m_itemData.m_shared.m_name] = go.name;
                }
            }
            // With no map or no match, the shared-data name itself is returned and then used as
            // the cache key.
            return _prefabBySharedName?.TryGetValue(item.m_shared.m_name, out var p) == true
                ? p : item.m_shared.m_name;
        }
    }

    /// <summary>Item-rule combinators usable in a category's `rule:` list.</summary>
    public static class Rules
    {
        /// <summary>
        /// Rule names match exactly and are case-sensitive. An unknown name never matches.
        /// </summary>
        public static bool Match(string rule, string prefab, ItemDrop.ItemData.SharedData s)
        {
            switch (rule)
            {
                // Axes and pickaxes have weapon item types, so they are excluded here and only the
                // "tool" rule picks them up.
                case "weapon":  return IsWeaponType(s.m_itemType) && !IsTool(prefab, s);   // pickaxes and axes count as tools
                case "armour":  return s.m_itemType == ItemDrop.ItemData.ItemType.Helmet || s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                                || s.m_itemType == ItemDrop.ItemData.ItemType.Legs || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
                                || s.m_itemType == ItemDrop.ItemData.ItemType.Hands;
                case "accessory": return s.m_itemType == ItemDrop.ItemData.ItemType.Utility || s.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
                case "tool":    return IsTool(prefab, s);
                case "ammo":    return s.m_itemType == ItemDrop.ItemData.ItemType.Ammo || s.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                case "trophy":  return s.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
                case "fish":    return s.m_itemType == ItemDrop.ItemData.ItemType.Fish;
                case "food":    return IsFood(s);
                // The three food rules split every food by its largest stat, so each food matches
                // exactly one of them. Health wins ties, and stamina beats eitr on a tie: food 20
                // with stamina 20 is health, and food 10 with stamina 30 and eitr 30 is stamina.
                case "food_health":  return IsFood(s) && s.m_food >= s.m_foodStamina && s.m_food >= s.m_foodEitr;
                case "food_stamina": return IsFood(s) && s.m_foodStamina > s.m_food && s.m_foodStamina >= s.m_foodEitr;
                case "food_eitr":    return IsFood(s) && s.m_foodEitr > s.m_food && s.m_foodEitr > s.m_foodStamina;
                // A consumable counts as a mead only when it gives no food stats at all and has a
                // status effect.
                case "mead":    return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_food <= 0 && s.m_foodStamina <= 0 && s.m_foodEitr <= 0
                                && s.m_consumeStatusEffect != null;
                // This always matches, but Classify skips it and relies on its own fallback to the
                // incoming-loot category.
                case "fallback": return true;
                default:        return false;
            }
        }

        static bool IsFood(ItemDrop.ItemData.SharedData s) =>
            s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0);

        /// <summary>
        /// Shields, torches and atgeirs count as weapon types here.
        /// </summary>
        static bool IsWeaponType(ItemDrop.ItemData.ItemType t) =>
            t == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow
            || t == ItemDrop.ItemData.ItemType.Shield
            || t == ItemDrop.ItemData.ItemType.Torch
            || t == ItemDrop.ItemData.ItemType.Attach_Atgeir;

        /// <summary>
        /// The FishingRod prefix check is case-sensitive and matches any prefab name that starts
        /// with it.
        /// </summary>
        static bool IsTool(string prefab, ItemDrop.ItemData.SharedData s) =>
            s.m_itemType == ItemDrop.ItemData.ItemType.Tool      // hoe, hammer, cultivator
            || s.m_skillType == Skills.SkillType.Pickaxes        // pickaxes
            || (s.m_skillType == Skills.SkillType.Axes && s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)  // one-handed axes
            || prefab.StartsWith("FishingRod");                  // fishing rods
    }
}
