using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Crafting
{
    /// <summary>
    /// The barrels registered with us, so a lookup by range needs no world
    /// scan. Destroyed ones are dropped on the next lookup.
    /// </summary>
    public static class Fermenters
    {
        private static readonly List<Fermenter> _all = new List<Fermenter>();

        public static void Add(Fermenter f)
        {
            // Registering the same barrel twice is a no-op, so a repeated Awake or hook call does
            // no harm.
            if (!_all.Contains(f)) _all.Add(f);
        }

        public static List<Fermenter> Near(Vector3 at, float radius)
        {
            // Unity's overloaded null check drops destroyed barrels here; the list is only pruned
            // when a lookup runs.
            _all.RemoveAll(f => !f);
            // A barrel whose network view is missing or invalid is skipped but kept, since it may
            // become valid again.
            return _all.Where(f => f.m_nview && f.m_nview.IsValid() &&
                                   Vector3.Distance(f.transform.position, at) <= radius).ToList();
        }
    }
}
