/*
 * Console tooling around ItemClassifier. gs_classify resolves one item prefab and prints the
 * category and rule it lands on. gs_classify_all reloads the category registry, classifies every
 * ItemDrop prefab in ObjectDB and writes the results to a CSV. It then appends the yaml entries
 * that match no prefab name. Both commands classify a clone of the prefab's ItemData with
 * m_dropPrefab pointed back at the prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using GreydwarfSorter.Categories;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// Dev tooling for the classification rules.
    /// gs_classify <prefab>: which category an item lands in, and by which rule.
    internal class ClassifyCommand : ConsoleCommand
    {
        public override string Name => "gs_classify";
        public override string Help => "gs_classify <prefab> - show the category an item sorts into";

        public override void Run(string[] args)
        {
            // Only args[0] is used; any further arguments are ignored.
            if (args.Length == 0) { Console.instance.Print("usage: gs_classify <prefab>"); return; }

            // When ObjectDB isn't loaded, this falls through to the same "no item prefab" message
            // as an unknown name.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) { Console.instance.Print("gs_classify: no item prefab '" + args[0] + "'"); return; }

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            // The classifier is given the prefab through m_dropPrefab, the same way the bulk
            // command does it.
            data.m_dropPrefab = prefab;

            Category category = ItemClassifier.Classify(data, out string rule);
            Console.instance.Print($"{prefab.name} -> {category.Name} ({category.Id}, {rule})");
        }
    }

    /// gs_classify_all: writes every item prefab and its category to classified.csv.
    /// Reloads categories.yaml first, so the names written are the ones in effect —
    /// run it after sorting a tricky item from the menu, or after editing the yaml.
    internal class ClassifyAllCommand : ConsoleCommand
    {
        public override string Name => "gs_classify_all";
        public override string Help => "Reload categories.yaml and write every item's category to classified.csv";

        public override void Run(string[] args)
        {
            // An ObjectDB that exists but has no items yet is treated as not loaded.
            if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0)
            {
                Console.instance.Print("gs_classify_all: ObjectDB not loaded, run this in a world"); return;
            }
            // Reloading first makes the CSV reflect the yaml as it is on disk now, not as it was
            // at startup.
            CategoryRegistry.Load();

            List<GameObject> items = ObjectDB.instance.m_items
                .Where(go => go && go.GetComponent<ItemDrop>()).OrderBy(go => go.name).ToList();

            var sb = new StringBuilder("prefab,name,itemType,category,via\n");
            int loot = 0;
            foreach (GameObject prefab in items)
            {
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefab;
                Category category = ItemClassifier.Classify(data, out string rule);
                // This tally of items that fall to incoming_loot only feeds the summary line.
                if (category.Id == "incoming_loot") loot++;

                // Only the localized display name goes through Csv quoting; the item type and
                // category id are written as they are.
                sb.Append(prefab.name).Append(',')
                  .Append(Csv(Localization.instance.Localize(data.m_shared.m_name))).Append(',')
                  .Append(data.m_shared.m_itemType).Append(',')
                  .Append(category.Id).Append(',')
                  .Append(rule).Append('\n');
            }

            // yaml entries that match no item prefab - dead entries to clean up.
            List<string> names = items.Select(p => p.name).ToList();
            // Each yaml entry is tested on its own by wrapping it in a throwaway Category holding
            // only that entry. ListMatches then runs against every prefab name. An entry is
            // reported only if no name matches, so the cost is entries × prefabs calls.
            var unmatched = CategoryRegistry.All
                .SelectMany(c => c.Items.Select(i => new { c.Id, Entry = i }))
                .Where(x => !names.Any(n => new Category("", "", "") { Items = { x.Entry } }.ListMatches(n)))
                .ToList();

            // Unmatched entries follow a blank line as '#'-prefixed lines, after the CSV rows.
            sb.Append("\n# yaml entries matching no item\n");
            foreach (var u in unmatched)
                sb.Append("# ").Append(u.Id).Append(": ").Append(u.Entry).Append('\n');

            // The file goes to ConfigPath/GreydwarfSorter/classified.csv and replaces any earlier
            // file.
            string path = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "GreydwarfSorter"), "classified.csv");
            File.WriteAllText(path, sb.ToString());
            Console.instance.Print($"gs_classify_all: {items.Count} items, {loot} to Incoming Loot, " +
                $"{unmatched.Count} yaml names match nothing -> {path}");
        }

        /// <summary>
        /// A value that contains a comma, a quote or a newline is wrapped in quotes with its inner
        /// quotes doubled, so a,"b" becomes "a,""b"""; any other value is returned as it is.
        /// </summary>
        private static string Csv(string v) =>
            v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
