/*
 * Builds a report of ObjectDB items by walking recipes, tool build pieces and every scene prefab,
 * recording in _used the prefab names something consumes and in _sources the ways each item is
 * obtained. Run clears both collections, fills them, then sorts each item that has an icon into
 * three lists: nothing uses it, nothing gives it, or it is given only by "plant". Items named in
 * the Biomes loot lists are tagged [SCAVENGED] and listed first within each section. The text is
 * written to unused.txt under the BepInEx config folder, and the counts are printed to the
 * console.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static GreydwarfSorter.Pieces.Scavenging;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// <summary>
    /// One file with three lists: everything nothing uses, everything nothing gives,
    /// and everything that only comes from plants.
    /// </summary>
    internal class UnusedItemsCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "gs_unused";
        public override string Help => "List items nothing uses or nothing gives (to BepInEx/config/GreydwarfSorter/unused.txt)";

        /// <summary>
        /// Prefab names that a recipe, piece cost, station, fuel slot, offering, item stand,
        /// creature or turret consumes; it is filled during Run and cleared at the start of each
        /// run.
        /// </summary>
        private readonly HashSet<string> _used = new HashSet<string>();
        /// <summary>
        /// For each prefab name, the labels of the ways it can be obtained; a set, so a mushroom
        /// found on ten pickables ends up holding just {"plant"}.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _sources = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Keys come from Utils.GetPrefabName, so they can be matched against the ObjectDB item
        /// names when the lists are built.
        /// </summary>
        private void Use(GameObject go) { if (go) _used.Add(Utils.GetPrefabName(go)); }
        private void Use(Component c) { if (c) Use(c.gameObject); }

        private void Give(GameObject go, string how)
        {
            if (!go) return;
            string n = Utils.GetPrefabName(go);
            // The set is created the first time a name is given, and later labels go into it.
            if (!_sources.TryGetValue(n, out HashSet<string> s)) _sources[n] = s = new HashSet<string>();
            s.Add(how);
        }
        private void Give(Component c, string how) { if (c) Give(c.gameObject, how); }
        /// <summary>
        /// A null table or a null drop list adds nothing; each entry goes through the GameObject
        /// overload, which skips null items.
        /// </summary>
        private void Give(DropTable t, string how)
        {
            if (t?.m_drops != null) foreach (var d in t.m_drops) Give(d.m_item, how);
        }

        public override void Run(string[] args)
        {
            // food, a status effect, a price, or anything that can be equipped
            bool UsefulInItself(ItemDrop item)
            {
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f || shared.m_consumeStatusEffect) return true;
                if (shared.m_value > 0) return true;
                ItemDrop.ItemData.ItemType type = shared.m_itemType;
                // Equippable types count as useful in themselves; None, Material, Consumable and
                // Misc items count as used only when _used holds them or the food, effect or value
                // checks above pass.
                return type != ItemDrop.ItemData.ItemType.None && type != ItemDrop.ItemData.ItemType.Material
                    && type != ItemDrop.ItemData.ItemType.Consumable && type != ItemDrop.ItemData.ItemType.Misc;
            }

            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            // Without a loaded ObjectDB holding items and a ZNetScene, the command prints a hint
            // and stops before touching the file.
            if (!db || db.m_items.Count == 0 || !scene)
            {
                global::Console.instance.Print("gs_unused: run this in a world");
                return;
            }
            // The lists reflect only this run, not any earlier call on the same command instance.
            _used.Clear();
            _sources.Clear();

            // ---- things made of other things ---------------------------------------
            foreach (Recipe r in db.m_recipes)
            {
                if (!r || !r.m_item) continue;
                // A recipe's output counts as a source and each of its resources as a use.
                Give(r.m_item, "crafted");
                if (r.m_resources != null) foreach (var req in r.m_resources) Use(req.m_resItem);
            }
            foreach (GameObject go in db.m_items)
            {
                // Only items carrying a build-piece table get past this; the resource costs of
                // their pieces count as uses.
                PieceTable t = go ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (!t) continue;
                foreach (GameObject p in t.m_pieces)
                {
                    Piece piece = p ? p.GetComponent<Piece>() : null;
                    if (piece?.m_resources != null) foreach (var req in piece.m_resources) Use(req.m_resItem);
                }
            }

            // ---- every prefab in the game -------------------------------------------
            foreach (GameObject go in scene.m_prefabs)
            {
                if (!go) continue;
                // Passing true also finds components on inactive children, so disabled parts of a
                // prefab are counted.
                foreach (var s in go.GetComponentsInChildren<Smelter>(true))
                {
                    Use(s.m_fuelItem);
                    foreach (var conv in s.m_conversion) { Use(conv.m_from); Give(conv.m_to, "smelted"); }
                }
                foreach (var cs in go.GetComponentsInChildren<CookingStation>(true))
                {
                    Use(cs.m_fuelItem);
                    foreach (var conv in cs.m_conversion) { Use(conv.m_from); Give(conv.m_to, "cooked"); }
                }
                foreach (var f in go.GetComponentsInChildren<Fermenter>(true))
                    foreach (var conv in f.m_conversion) { Use(conv.m_from); Give(conv.m_to, "fermented"); }
                foreach (var fire in go.GetComponentsInChildren<Fireplace>(true))
                    Use(fire.m_fuelItem);
                foreach (var shield in go.GetComponentsInChildren<ShieldGenerator>(true))
                    if (shield.m_fuelItems != null) foreach (var it in shield.m_fuelItems) Use(it);
                foreach (var bowl in go.GetComponentsInChildren<OfferingBowl>(true))
                    Use(bowl.m_bossItem);
                foreach (var stand in go.GetComponentsInChildren<ItemStand>(true))
                    if (stand.m_supportedItems != null) foreach (var it in stand.m_supportedItems) Use(it);
                foreach (var mob in go.GetComponentsInChildren<MonsterAI>(true))
                    if (mob.m_consumeItems != null) foreach (var it in mob.m_consumeItems) Use(it);
                foreach (var turret in go.GetComponentsInChildren<Turret>(true))
                    if (turret.m_allowedAmmo != null) foreach (var a in turret.m_allowedAmmo) Use(a.m_ammo);

                // ---- where things come from ------------------------------------------
                foreach (var tr in go.GetComponentsInChildren<Trader>(true))
                    if (tr.m_items != null) foreach (var it in tr.m_items) Give(it.m_prefab, "sold by a trader");
                foreach (var h in go.GetComponentsInChildren<Beehive>(true)) Give(h.m_honeyItem, "beehive");
                foreach (var s in go.GetComponentsInChildren<SapCollector>(true)) Give(s.m_spawnItem, "sap collector");
                foreach (var p in go.GetComponentsInChildren<Pickable>(true))
                {
                    Give(p.m_itemPrefab, "plant");
                    Give(p.m_extraDrops, "plant");
                }
                foreach (var c in go.GetComponentsInChildren<PickableItem>(true))
                {
                    Give(c.m_itemPrefab, "lying about");
                    if (c.m_randomItemPrefabs != null) foreach (var rp in c.m_randomItemPrefabs) Give(rp.m_itemPrefab, "lying about");
                }
                foreach (var c in go.GetComponentsInChildren<CharacterDrop>(true))
                    if (c.m_drops != null) foreach (var d in c.m_drops) Give(d.m_prefab, "creature");
                foreach (var m in go.GetComponentsInChildren<MineRock>(true)) Give(m.m_dropItems, "mined");
                foreach (var m in go.GetComponentsInChildren<MineRock5>(true)) Give(m.m_dropItems, "mined");
                foreach (var t in go.GetComponentsInChildren<TreeBase>(true)) Give(t.m_dropWhenDestroyed, "tree");
                foreach (var t in go.GetComponentsInChildren<TreeLog>(true)) Give(t.m_dropWhenDestroyed, "tree");
                foreach (var d in go.GetComponentsInChildren<DropOnDestroyed>(true)) Give(d.m_dropWhenDestroyed, "broken");
                foreach (var c in go.GetComponentsInChildren<Container>(true)) Give(c.m_defaultItems, "chest");
                foreach (var ls in go.GetComponentsInChildren<LootSpawner>(true)) Give(ls.m_items, "loot");
                // The fish prefab is itself the item, so its own object is recorded as a source.
                foreach (var f in go.GetComponentsInChildren<Fish>(true)) Give(f.gameObject, "fished");  // caught in the water, never in a table
            }

            // ---- what we say it can be ------------------------------------------------
            var scavenged = new HashSet<string>(Biomes.SelectMany(b => b.Loot).Select(l => l.Item));
            var nothingUses = new List<string>();
            var nothingGivesIt = new List<string>();
            var onlyFromPlants = new List<string>();

            // Ordering by name keeps each section alphabetical, apart from the [SCAVENGED] lines,
            // which are moved to the front.
            foreach (GameObject go in db.m_items.Where(g => g && g.GetComponent<ItemDrop>()).OrderBy(g => g.name))
            {
                string name = go.name;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                if (sh.m_icons == null || sh.m_icons.Length == 0 || !sh.m_icons[0]) continue;   // debug/test items, not in the game
                // Customization items are left out of every list.
                if (sh.m_itemType == ItemDrop.ItemData.ItemType.Customization) continue;

                string label = name + " (" + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + ")"
                             + (scavenged.Contains(name) ? "  [SCAVENGED]" : "");

                // An item with m_value above zero counts as used even when no recipe or station
                // takes it.
                bool used = _used.Contains(name) || UsefulInItself(drop);
                // how stays null when the name has no entry; the && keeps it from being read then.
                bool given = _sources.TryGetValue(name, out HashSet<string> how) && how.Count > 0;

                // An item can appear in both of the first two lists; it goes to "only from plants"
                // only when it has sources and every label is "plant", so {"plant", "creature"} is
                // left out.
                if (!used) nothingUses.Add(label);
                if (!given) nothingGivesIt.Add(label);
                else if (how.All(h => h == "plant")) onlyFromPlants.Add(label);
            }

            // ---- write it -------------------------------------------------------------
            var sb = new StringBuilder();
            void Section(string title, List<string> list)
            {
                sb.Append($"== {title}: {list.Count} ==\n");
                // OrderByDescending on a bool puts true first, and LINQ ordering is stable, so the
                // alphabetical order holds inside each group.
                foreach (string l in list.OrderByDescending(l => l.Contains("[SCAVENGED]"))) sb.Append(l).Append('\n');
                sb.Append('\n');
            }
            Section("Nothing uses it", nothingUses);
            Section("Nothing gives it (only spawned, or not in the game)", nothingGivesIt);
            Section("Only from plants (check the plant grows somewhere)", onlyFromPlants);

            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "GreydwarfSorter");
            // CreateDirectory does nothing when the folder already exists; WriteAllText replaces
            // any earlier report.
            System.IO.Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, "unused.txt");
            System.IO.File.WriteAllText(path, sb.ToString());

            // An item listed in two sections is counted twice here.
            int scav = nothingUses.Concat(nothingGivesIt).Concat(onlyFromPlants).Count(l => l.Contains("[SCAVENGED]"));
            Console.instance.Print($"gs_unused: {nothingUses.Count} with no use, {nothingGivesIt.Count} with no source, {onlyFromPlants.Count} only from plants ({scav} of them scavenged) -> {path}");
            Plugin.Log.LogInfo("gs_unused: written to " + path);
        }
    }
}
