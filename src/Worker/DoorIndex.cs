using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// A worker can't ask "is there a door near here?"
    /// so doors keep themselves in a list and ask for the live ones.
    /// Player doors only, no keys, nothing that can never close.
    public static class DoorIndex
    {
        private static readonly List<Door> _all = new List<Door>();

        public static void Add(Door d) { _all.Add(d); }

        public static IEnumerable<Door> Near(Vector3 at, float radius)
        {
            // Destroyed or unloaded doors are pruned on every query, so the list only grows
            // between calls and a stale entry is never returned.
            _all.RemoveAll(d => !d || !d.m_nview || !d.m_nview.IsValid());
            return _all.Where(d => Vector3.Distance(d.transform.position, at) <= radius && Usable(d));
        }

        private static bool Usable(Door d)
        {
            // Keyed doors and doors that can never close are skipped, as are doors not placed by a
            // player.
            if (d.m_keyItem || d.m_canNotBeClosed) return false;
            Piece p = d.GetComponent<Piece>();
            return p && p.IsPlacedByPlayer();
        }
    }
}
