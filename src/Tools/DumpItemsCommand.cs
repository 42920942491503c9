/*
 * Writes one CSV row per ItemDrop prefab in ObjectDB, sorted by prefab name, to items.csv under
 * the GreydwarfSorter config folder. Each row holds the prefab name, the localized name, the item
 * type, the food, stamina and eitr values, and whether a consume status effect is set. It refuses
 * to run until ObjectDB has items.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// gs_dumpitems: writes every item prefab with its vanilla shared fields to
    /// BepInEx/config/GreydwarfSorter/items.csv, for building and checking the
    /// categories.yaml rules. Run it in a world, not on the main menu.
    internal class DumpItemsCommand : ConsoleCommand
    {
        public override string Name => "gs_dumpitems";
        public override string Help => "Write every item prefab to BepInEx/config/GreydwarfSorter/items.csv";

        public override void Run(string[] args)
        {
            if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0)
            {
                Console.instance.Print("gs_dumpitems: ObjectDB not loaded, run this in a world");
                return;
            }

            // The header's column order must match the Append order below.
            var sb = new StringBuilder("prefab,name,itemType,food,stamina,eitr,hasStatusEffect\n");
            // This is a lazy query that the foreach enumerates once.
            var items = ObjectDB.instance.m_items.Where(go => go && go.GetComponent<ItemDrop>()).OrderBy(go => go.name);
            int n = 0;
            foreach (GameObject prefab in items)
            {
                ItemDrop.ItemData.SharedData s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // The numbers use InvariantCulture so decimals always print with '.'; a
                // comma-decimal locale would turn 12.5 into "12,5" and split the column. The last
                // column is the bool printed as True or False.
                sb.Append(Csv(prefab.name)).Append(',')
                  .Append(Csv(Localization.instance.Localize(s.m_name))).Append(',')
                  .Append(s.m_itemType).Append(',')
                  .Append(s.m_food.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(s.m_foodStamina.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(s.m_foodEitr.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(s.m_consumeStatusEffect != null).Append('\n');
                n++;
            }

            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "GreydwarfSorter");
            // Creating the folder does nothing if it already exists, so the write below doesn't
            // fail on a first run.
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "items.csv");
            File.WriteAllText(path, sb.ToString());
            Console.instance.Print($"gs_dumpitems: {n} items -> {path}");
        }

        /// <summary>
        /// A value that contains a comma, a quote or a newline is wrapped in quotes with its inner
        /// quotes doubled; any other value passes through unchanged.
        /// </summary>
        private static string Csv(string v) =>
            v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
