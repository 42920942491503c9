using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Two level terrain ops built by hand: a square one with a small radius and a
    /// point one with none, both added to ObjectDB once items are registered.
    /// </summary>
    internal static class LevelOp
    {
        public const string Name = "peltedex_level";

        /// <summary>The level square's radius.</summary>
        public const float Reach = 1f;

        /// <summary>
        /// Not assigned to either op's settings in this file.
        /// </summary>
        public const float Influence = 2f;

        public const string PointName = "peltedex_level_point";

        /// <summary>The square level op's prefab.</summary>
        public static GameObject Prefab { get; private set; }

        /// <summary>The zero-radius level op's prefab.</summary>
        public static GameObject PointPrefab { get; private set; }

        public static void Register()
        {
            Prefab = PrefabManager.Instance.CreateEmptyPrefab(Name, false);
            var t = Prefab.AddComponent<TerrainOp>();
            // Square, so the levelled area follows the grid rather than a circle.
            t.m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = Reach, m_square = true };

            // Borrow the placement effect of the hoe's mud road
            var hoe = PrefabManager.Instance.GetPrefab("Hoe")?.GetComponent<ItemDrop>();
            // The piece is matched by name prefix; if none is found, the op simply has no
            // placement effect.
            GameObject road = hoe ? hoe.m_itemData.m_shared.m_buildPieces?.m_pieces.Find(p => p && p.name.StartsWith("mud_road")) : null;
            TerrainOp roadOp = road ? road.GetComponentInChildren<TerrainOp>() : null;
            if (roadOp) t.m_onPlacedEffect = roadOp.m_onPlacedEffect;

            // The same level at radius zero: it only touches the point it is placed on.
            PointPrefab = PrefabManager.Instance.CreateEmptyPrefab(PointName, false);
            var point = PointPrefab.AddComponent<TerrainOp>();
            point.m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = 0f, m_square = true };

            // Added to ObjectDB once the items are registered.
            Jotunn.Managers.ItemManager.OnItemsRegistered += AddToObjectDB;
        }

        private static void AddToObjectDB()
        {
            ObjectDB db = ObjectDB.instance;
            if (!db) return;
            foreach (GameObject go in new[] { Prefab, PointPrefab })
            {
                TerrainOp op = go ? go.GetComponent<TerrainOp>() : null;
                if (!op) continue;
                // Guarded so repeated registration does not add the same op twice.
                if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
                // The hash table is keyed by prefab name, which must match what the op is spawned
                // by.
                db.m_terrainOpsByHash[go.name.GetStableHashCode()] = op;
            }
        }
    }
}
