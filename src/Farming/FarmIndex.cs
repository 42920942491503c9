using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Plants and pickables as they appear, and whether a crop can grow at a spot.
namespace GreydwarfSorter.Farming
{
    public static class FarmIndex
    {
        // Why a crop would not grow on a spot with room for it.
        public enum NoGrow { None, Roof, NoSupport, WrongBiome, TooCold, TooHot }

        static readonly List<Plant> _plants = new List<Plant>();
        static readonly List<Pickable> _pickables = new List<Pickable>();
        static int _roofMask;

        public static void Add(Plant p) => _plants.Add(p);
        public static void Add(Pickable p) => _pickables.Add(p);

        // Destroyed or unloaded entries are dropped on each query, so the index needs no removal
        // hook.
        static List<Plant> Plants(Vector3 at, float radius)
        {
            _plants.RemoveAll(p => !p || !p.m_nview || !p.m_nview.IsValid());
            return _plants.Where(p => Vector3.Distance(p.transform.position, at) <= radius).ToList();
        }

        public static IEnumerable<Pickable> All(Vector3 at, float radius)
        {
            _pickables.RemoveAll(p => !p || !p.m_nview || !p.m_nview.IsValid());
            return _pickables.Where(p => Vector3.Distance(p.transform.position, at) <= radius).ToList();
        }

        // Grown crops on tilled ground; a crop standing wild is foraged instead.
        public static IEnumerable<Pickable> Ripe(Vector3 at, float radius)
        {
            return All(at, radius).Where(p => !p.GetPicked() &&
                CropBook.ByGrown(Utils.GetPrefabName(p.gameObject)) != null && Cultivated(p.transform.position)).ToList();
        }

        public static IEnumerable<Plant> TreeSaplings(Vector3 at, float radius)
        {
            var names = new HashSet<string>(TreeIndex.Saplings.Select(s => s.Name));
            return Plants(at, radius).Where(p => names.Contains(Utils.GetPrefabName(p.gameObject))).ToList();
        }

        public static bool Cultivated(Vector3 at)
        {
            Heightmap h = Heightmap.FindHeightmap(at);
            return h && h.GetCultivationMask(at) > 0.5f;
        }

        // No plant or pickable inside the crop's grow radius, counting the other's own body, which
        // the crop's growing check sees too. Dead entries are only skipped here, since this runs
        // for every cell of a field.
        public static bool HasSpace(Sapling s, Vector3 at)
        {
            float room = s.GrowRadius + PlantBody;
            return !_plants.Any(p => p && Vector3.Distance(p.transform.position, at) < room) &&
                   !_pickables.Any(p => p && Vector3.Distance(p.transform.position, at) < room);
        }

        // How far a planted crop reaches out from its middle.
        private const float PlantBody = 0.25f;

        public static bool Grows(Sapling s, Vector3 at) => WhyNot(s, at) == NoGrow.None;

        public static NoGrow WhyNot(Sapling s, Vector3 at)
        {
            var biome = Heightmap.FindBiome(at);
            // A crop with Biome None grows anywhere, as TreeIndex reads it.
            if (s.Biome != Heightmap.Biome.None && (s.Biome & biome) == Heightmap.Biome.None) return NoGrow.WrongBiome;
            if (!s.TolerateCold && (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != Heightmap.Biome.None)
                return NoGrow.TooCold;
            if (!s.TolerateHeat && (biome & Heightmap.Biome.AshLands) != Heightmap.Biome.None) return NoGrow.TooHot;
            // Crops need open sky: anything solid straight above the spot is a roof, a tree's
            // included.
            if (_roofMask == 0) _roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, 100f, _roofMask, QueryTriggerInteraction.Ignore))
                return NoGrow.Roof;
            return NoGrow.None;
        }

        // A short reason, the same words for every spot, so gs_soil can count them; null when
        // the crop can go there.
        public static string WhyNotHere(Sapling s, Vector3 at)
        {
            if (!Cultivated(at)) return "not tilled";
            if (!HasSpace(s, at)) return $"another plant within {s.GrowRadius:0.0} m";
            switch (WhyNot(s, at))
            {
                case NoGrow.Roof: return "under a roof or a tree";
                case NoGrow.WrongBiome: return "wrong biome";
                case NoGrow.TooCold: return "too cold";
                case NoGrow.TooHot: return "too hot";
                default: return null;
            }
        }

        public static bool CanPlant(Sapling s, Vector3 at) => WhyNotHere(s, at) == null;

        // Crops in the ground per family, saplings and grown crops alike; every family is listed,
        // at 0 when none grows.
        public static Dictionary<string, int> FamilyCounts(Vector3 at, float radius)
        {
            var counts = CropBook.Families.ToDictionary(f => f, f => 0);
            foreach (Plant p in Plants(at, radius))
            {
                string name = Utils.GetPrefabName(p.gameObject);
                Sapling s = CropBook.All.FirstOrDefault(x => x.Name == name);
                if (s != null) counts[s.Family]++;
            }
            foreach (Pickable p in Ripe(at, radius))
                counts[CropBook.ByGrown(Utils.GetPrefabName(p.gameObject)).Family]++;
            return counts;
        }
    }
}
