using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Where the item drops are, asked once per frame no matter how many Peltedex take the
    /// question. Scanning <c>ItemDrop.s_instances</c> from every worker is what freezes
    /// the game once a few are around — it is a list of everything lying on the ground.
    /// </summary>
    internal static class DropScan
    {
        private static readonly List<ItemDrop> _live = new List<ItemDrop>();
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static int _frame = -1;

        /// <summary>
        /// The valid drops on the ground, rebuilt the first time it is asked in a frame
        /// and shared by every caller for the rest of that frame.
        /// </summary>
        public static List<ItemDrop> Live
        {
            get
            {
                // Every caller in the same frame gets the same list instance; callers must not
                // modify it.
                if (_frame == Time.frameCount) return _live;
                _frame = Time.frameCount;
                _live.Clear();
                foreach (ItemDrop d in ItemDrop.s_instances)
                    if (d && d.m_nview && d.m_nview.IsValid()) _live.Add(d);

                // the name cache would otherwise keep every drop ever seen
                if (_names.Count > _live.Count * 4 + 256) _names.Clear();
                return _live;
            }
        }

        /// <summary>
        /// Whether Valheim will put this in a nearby player's inventory on its own —
        /// <b>m_autoPickup</b>, checked on the instance and, failing that, on its prefab.
        /// </summary>
        public static bool Pickable(ItemDrop d)
        {
            if (d.m_autoPickup) return true;
            // Instances spawned at runtime may differ from the prefab, so the prefab's flag is the
            // fallback.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Name(d)) : null;
            ItemDrop pd = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return pd && pd.m_autoPickup;
        }

        /// <summary>
        /// The prefab's name for it, cached by instance so <b>Utils.GetPrefabName</b> runs
        /// once per drop rather than on every look.
        /// </summary>
        public static string Name(ItemDrop d)
        {
            // Keyed by instance id, which Unity keeps unique while the object lives, so two drops
            // of one item cache separately.
            int id = d.GetInstanceID();
            if (!_names.TryGetValue(id, out string name)) _names[id] = name = Utils.GetPrefabName(d.gameObject);
            return name;
        }
    }
}
