/*
 * A cheat command that finds the nearest WorkerCarry in the scene and refuses unless it is within
 * 30 m and owned by the local client. It then adds one full stack of each test item, taking at
 * most as many items as the carry is wide, and calls Save.
 */
using System.Linq;
using GreydwarfSorter.Worker;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// gs_fillcarry: put a full stack of each test item into the nearest Peltedex's carry,
    /// for checking how a Peltedex delivers to chests.
    internal class FillCarryCommand : ConsoleCommand
    {
        public override string Name => "gs_fillcarry";
        public override string Help => "Fill the nearest Peltedex's carry with test stacks";
        /// <summary>
        /// Marked through Jotunn's IsCheat flag.
        /// </summary>
        public override bool IsCheat => true;

        private static readonly string[] Prefabs =
        { "Wood", "Stone", "Resin", "Flint", "RawMeat" };

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (!player) return;

            // All carries are sorted by distance to pick the nearest one, and the 30 m limit is
            // checked only afterwards.
            WorkerCarry peltedex = UnityEngine.Object.FindObjectsByType<WorkerCarry>(FindObjectsSortMode.None)
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                .FirstOrDefault();
            if (!peltedex || Vector3.Distance(peltedex.transform.position, player.transform.position) > 30f)
            { Console.instance.Print("gs_fillcarry: no Peltedex within 30 m"); return; }
            // Refuses when another client owns the worker's ZNetView, so only a carry this client
            // owns gets changed and saved.
            if (!peltedex.GetComponent<ZNetView>().IsOwner())
            { Console.instance.Print("gs_fillcarry: another client owns this Peltedex"); return; }

            // One item per carry column, in list order; a width of 3 takes Wood, Stone and Resin.
            foreach (string name in Prefabs.Take(peltedex.Inventory.GetWidth()))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                // Test items whose prefab isn't found are skipped without a message.
                if (!prefab) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // Each added stack is set to the item's maximum stack size.
                item.m_stack = item.m_shared.m_maxStackSize;
                peltedex.Inventory.AddItem(item);
            }
            // Save runs once, after all the stacks have been added.
            peltedex.Save();
            Console.instance.Print($"gs_fillcarry: Peltedex carries {peltedex.Inventory.NrOfItems()} stacks");
        }
    }
}
