using System.Linq;
using System.Text;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Chests
{
    public static class ChestLabel
    {
        public const string RpcSetLabel = "gs_SetLabel";

        /// <summary>
        /// Returns an empty string, never null, for a missing chest or view, so callers can test
        /// Length directly.
        /// </summary>
        public static string Get(Container c)
        {
            ZDO z = c && c.m_nview ? c.m_nview.GetZDO() : null;
            // retired category ids are mapped to their current ones on every read
            return z != null ? CategoryRegistry.Migrate(z.GetString(Keys.Label)) : "";
        }

        // write the canonical id back so every later read and
        // sync is already right, no dual lookups anywhere downstream
        public static void MigrateStored(Container c)
        {
            ZDO z = c.m_nview.GetZDO();
            string stored = z.GetString(Keys.Label);
            string canonical = CategoryRegistry.Migrate(stored);
            // Only the owner writes, so non-owners keep reading the old id through Migrate until
            // the owner syncs it.
            if (canonical != stored && c.m_nview.IsOwner()) z.Set(Keys.Label, canonical);
        }

        public static void Request(Container c, string label)
        {
            if (!c || !c.m_nview || !c.m_nview.IsValid()) return;
            // Null is sent as an empty string, which clears the label on the owner.
            c.m_nview.InvokeRPC(RpcSetLabel, label ?? "");
            // refresh the local index without waiting for the owner
            ChestIndex.Changed();
        }

        // writes directly, only when this peer owns the chest
        public static void SetOwned(Container c, string label)
        {
            if (!c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            c.m_nview.GetZDO().Set(Keys.Label, label ?? "");
            ChestIndex.Changed();
        }

        // runs on the chest's owner
        public static void RPC_SetLabel(Container c, long sender, string label)
        {
            // Non-owners ignore the call, so the label is written once, by whoever holds the ZDO.
            if (!c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            c.m_nview.GetZDO().Set(Keys.Label, label ?? "");
            // a label changes which chest a category can be filed into
            ChestIndex.Changed();
        }

        // labels are for chests placed as part of a base
        public static bool InScope(Container c)
        {
            if (!c || !c.m_nview || c.m_nview.GetZDO() == null) return false;
            GameObject go = c.m_rootObjectOverride ? c.m_rootObjectOverride.gameObject : c.gameObject;
            // ship and cart storage is carried from place to place, not a home
            if (go.GetComponentInParent<Ship>() || go.GetComponentInParent<Vagon>() || c.m_wagon) return false;
            // tombstones and anything a player carries
            if (go.GetComponent<TombStone>() || go.GetComponentInParent<Player>()) return false;
            // the sorter station's own storage
            if (go.GetComponent<SorterStation>()) return false;
            // only pieces a player built
            Piece piece = go.GetComponent<Piece>();
            // A buildable piece not placed by a player, such as one spawned by the world, is out
            // of scope.
            return piece && piece.IsPlacedByPlayer();
        }

        public static string HoverLine(Container c)
        {
            string key = ModConfig.LabelKey.Value.ToString();
            string label = Get(c);
            string name = CategoryRegistry.DisplayName(label);
            string line = name.Length > 0
                ? $"<color=orange>[{name}]</color>\n"
                : "<color=#a0a0a0>Peltedex won't touch this</color>\n";
            return "\n" + line +
                   $"[<color=yellow><b>{key}</b></color>] Set label  " +
                   $"[<color=yellow><b>Ctrl+{key}</b></color>] Pick from the list";
        }

        // for migrating existing unlabelled chests: what's inside decides the label
        public static string MostCommonCategory(Container c)
        {
            var items = c.GetInventory().GetAllItems();
            if (items.Count == 0) return null;
            // Groups by category id and picks the largest total stack count; returns null when the
            // chest holds only loot-category items.
            return items.GroupBy(i => ItemClassifier.Classify(i).Id)
                .Where(g => g.Key != CategoryRegistry.IncomingLootId)      // misplaced loot isn't the chest's purpose
                .OrderByDescending(g => g.Sum(i => i.m_stack))
                .FirstOrDefault()?.Key;
        }
    }
}
