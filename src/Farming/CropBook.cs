/*
 * Catalogues every plant that must grow on cultivated ground, recording what planting it costs,
 * what it grows into and what it yields, then groups the crops into families. Every public member
 * calls Build first, which reads the scene's prefabs once and does nothing while no ZNetScene
 * exists. Build runs three passes in order: collect the crops, mark seed plants, then assign
 * families. The family pass reads other crops' SeedPlant flags, so all of them must be set first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Crops: every plantable crop in the game, read once from the prefabs.
namespace GreydwarfSorter.Farming
{
/// <summary>
/// One crop as read by Build; SeedPlant and Family are filled only after every crop has been
/// collected.
/// </summary>
public class Sapling {
    public GameObject Prefab;
    public string Name, Resource, Grown, Produce, Family;
    public int Amount;
    public bool SeedPlant;
    public float GrowRadius;
    public Heightmap.Biome Biome;
    public bool TolerateCold, TolerateHeat;
    public Piece Piece;
}

public static class CropBook
{
    static List<Sapling> _all;
    static Dictionary<string, Sapling> _byGrown;
    public static IReadOnlyList<Sapling> All { get { Build(); return _all; } }
    public static Sapling ByGrown(string pickablePrefab)
    { Build(); return pickablePrefab != null && _byGrown.TryGetValue(pickablePrefab, out var s) ? s : null; }
    public static System.Collections.Generic.IEnumerable<string> Families
    { get { Build(); return _all.Select(s => s.Family).Distinct(); } }

    public static bool IsPlantingStock(string prefab)
    { Build(); return _all.Any(s => s.Resource == prefab); }
    // Planting stock that no crop other than a seed plant yields.
    public static bool IsSeedOnly(string prefab)
    { Build(); return _all.Any(s => s.Resource == prefab) && !_all.Any(s => !s.SeedPlant && s.Produce == prefab); }
    public static bool IsFarmItem(string prefab)
    { Build(); return _all.Any(s => s.Produce == prefab || s.Resource == prefab); }


    static void Build()
    {
        if (_all != null || !ZNetScene.instance) return;
        _all = new List<Sapling>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab) continue;
            Plant plant = prefab.GetComponent<Plant>();
            Piece piece = prefab.GetComponent<Piece>();
            if (!plant || !piece || !plant.m_needCultivatedGround || plant.m_grownPrefabs.Length == 0) continue;
            GameObject grownPick = plant.m_grownPrefabs[0];
            Pickable pickable = grownPick ? grownPick.GetComponent<Pickable>() : null;
            // First resource that is an item with an amount.
            Piece.Requirement cost = piece.m_resources.FirstOrDefault(
                r => r.m_resItem && r.m_amount > 0);
            // A crop without a pickable yield or an item cost is dropped, so Resource, Produce and
            // Amount are always set.
            if (pickable && pickable.m_itemPrefab && cost != null)
                _all.Add(new Sapling {
                    Prefab = prefab, Name = prefab.name, Resource = cost.m_resItem.gameObject.name, Amount = cost.m_amount,
                    Grown = grownPick.name, Produce = pickable.m_itemPrefab.name,
                    GrowRadius = plant.m_growRadius, Biome = plant.m_biome,
                    TolerateCold = plant.m_tolerateCold, TolerateHeat = plant.m_tolerateHeat, Piece = piece });
        }
        // A seed plant is named for seeds, or yields Seeds that another crop is planted from.
        foreach (Sapling s in _all)
        {
            // && binds tighter than ||, so a name containing seed is enough; otherwise the yield
            // must end in Seeds and be another crop's planting stock.
            s.SeedPlant = s.Name.ToLowerInvariant().Contains("seed") ||
                s.Produce.EndsWith("Seeds") && _all.Any(o => o != s && o.Resource == s.Produce);
        }
        // A seed plant belongs to the family of the crop its seeds grow.
        foreach (Sapling s in _all)
        {
            if (!s.SeedPlant) { s.Family = s.Produce; continue; }
            Sapling grower = _all.FirstOrDefault(o => !o.SeedPlant && o.Resource == s.Produce);
            // Example: a seed plant yielding XSeeds, where a non-seed crop is planted from XSeeds
            // and yields X, gets family X; with no such crop it falls back to its own planting
            // stock.
            s.Family = grower != null ? grower.Produce : s.Resource;
        }
        _byGrown = new Dictionary<string, Sapling>();
        // When two crops grow into the same prefab, the first one found wins.
        foreach (Sapling s in _all) if (!_byGrown.ContainsKey(s.Grown)) _byGrown[s.Grown] = s;
        Plugin.Log.LogInfo("CropBook: " + string.Join(", ", _all.Select(s =>
            $"{s.Name} ({s.Amount} {s.Resource} -> {s.Produce}{(s.SeedPlant ? ", seed" : "")}, {s.Family})").ToArray()));
    }
}
}
