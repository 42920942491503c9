using System;
using System.Collections.Generic;
using System.Linq;

namespace GreydwarfSorter.Crafting
{
    /// <summary>
    /// What a player types in the header search, and what it matches: every
    /// typed word is looked for, case-insensitively, in the text of each entry.
    /// </summary>
    public static class OrderSearch
    {
        /// <summary>Every word must hit. If nothing does and more than one
        /// word was typed, the entries that miss just one word are returned,
        /// so a single wrong word does not empty the result.</summary>
        public static List<KeyValuePair<string, string>> Match(
            IEnumerable<KeyValuePair<string, string>> items, string query,
            Func<KeyValuePair<string, string>, string> text)
        {
            var words = Words(query);
            // An empty or blank query matches nothing, not everything.
            if (words.Length == 0) return new List<KeyValuePair<string, string>>();
            var ranked = items.Select(kv => new
            {
                Kv = kv,
                Hits = words.Count(w => text(kv).ToLowerInvariant().Contains(w)),
            }).ToList();
            var all = ranked.Where(x => x.Hits == words.Length).Select(x => x.Kv).ToList();
            if (all.Count > 0 || words.Length < 2) return all;
            // Example: for "bronze axe helmet", entries hitting two of the three words are
            // returned only when none hits all three.
            return ranked.Where(x => x.Hits == words.Length - 1).Select(x => x.Kv).ToList();
        }

        /// <summary>Why the best match cannot be made here, in plain words:
        /// the shortest matching name and what is still missing for it.</summary>
        public static string NotHere(string query, UnityEngine.Vector3 home, float radius)
        {
            var hits = Match(OrderBook.Known(), query, kv => kv.Value);
            if (hits.Count == 0) return "nothing matches";
            var best = hits.OrderBy(kv => kv.Value.Length).First().Value;
            // Ties in name length keep input order, so the same entry gives both the name and the
            // reason.
            var why = OrderBook.Missing(hits.OrderBy(kv => kv.Value.Length).First().Key, home, radius);
            // When Missing has nothing to add, the item can be made here or has no known way to be
            // made, and this fixed text covers both.
            return best + (why.Length > 0 ? " " + why : ": nothing in range makes it");
        }

        private static string[] Words(string query) =>
            (query ?? "").ToLowerInvariant()
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
