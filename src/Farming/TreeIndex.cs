using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Farming;

// Indexes of standing trees, logs and stumps, what counts as a tree sapling, and what wood a tree gives.
public static class TreeIndex
{
    public const float ClearOfBuildings = 10f;
    public const float CampRadius = 6f;
    static readonly List<TreeBase> _trees = [];
    static readonly List<TreeLog> _logs = [];
    static readonly List<Destructible> _stumps = [];
    static readonly Collider[] _hits = new Collider[64];
    static readonly Dictionary<string, List<string>> _woodsOf = new();
    static List<Sapling> _saplings;
    static int _pieceMask;

    public static void Add(TreeBase t) => _trees.Add(t);
    public static void Add(TreeLog l) => _logs.Add(l);

	// A tree's m_stubPrefab is its stump.
	static HashSet<string> _stubNames;

	public static bool IsStump(string prefab)
	{
		// The set is built only once ZNetScene exists; before that every prefab reports as not a
		// stump, and the next call tries again.
		if (_stubNames == null && ZNetScene.instance)
		{
			_stubNames = new HashSet<string>();
			foreach (var p in ZNetScene.instance.m_prefabs)
			{
				var t = p ? p.GetComponent<TreeBase>() : null;
				if (t && t.m_stubPrefab) _stubNames.Add(t.m_stubPrefab.name);
			}
		}
		return _stubNames != null && _stubNames.Contains(prefab);
	}

	// Any Destructible whose prefab is a tree's stub is one of those stumps.
	public static void Add(Destructible d)
	{
		if (IsStump(Utils.GetPrefabName(d.gameObject))) _stumps.Add(d);
	}

	public static List<Destructible> Stumps(Vector3 at, float radius)
	{
		// Destroyed or unloaded entries are dropped on each query, so the index needs no removal
		// hook.
		_stumps.RemoveAll(d => !d || !d.m_nview || !d.m_nview.IsValid());
		return _stumps.Where(d => Vector3.Distance(d.transform.position, at) <= radius).ToList();
	}

	public static List<TreeBase> Trees(Vector3 at, float radius)
	{
		_trees.RemoveAll(t => !t || !t.m_nview || !t.m_nview.IsValid());
		return _trees.Where(t => Vector3.Distance(t.transform.position, at) <= radius).ToList();
	}

	public static List<TreeLog> Logs(Vector3 at, float radius)
	{
		_logs.RemoveAll(l => !l || !l.m_nview || !l.m_nview.IsValid());
		return _logs.Where(l => Vector3.Distance(l.transform.position, at) <= radius).ToList();
	}

	public static List<Sapling> Saplings
	{
		get
		{
			// The list is built once, after ZNetScene exists; before that an empty list is
			// returned and nothing is cached, so a later call still builds it.
			if (_saplings != null || !ZNetScene.instance) return _saplings ?? [];
			var list = new List<Sapling>();
			// A sapling is a Plant whose grown form is a tree and whose placement is a Piece, costing
			// the seed that grows it.
			foreach (var p in ZNetScene.instance.m_prefabs)
			{
				if (!p) continue;
				var plant = p.GetComponent<Plant>();
				var piece = p.GetComponent<Piece>();
				if (!plant || !piece || plant.m_needCultivatedGround || plant.m_grownPrefabs.Length == 0) continue;
				var grown = plant.m_grownPrefabs[0];
				if (!grown || !grown.GetComponent<TreeBase>()) continue;
				// The first resource with a positive amount is taken as the seed; a piece costing
				// several items is judged by that one alone.
				var seeds = piece.m_resources.FirstOrDefault(r => r.m_resItem && r.m_amount > 0);
				if (seeds == null) continue;
				var seed = seeds.m_resItem.gameObject.name;
				// Only seeds named this way count, so planted crops that also grow into a TreeBase
				// are left out.
				if (!seed.EndsWith("Seeds") && !seed.Contains("Cone") && seed != "Acorn") continue;
				list.Add(new Sapling
				{
					Prefab = p, Name = p.name, Grown = grown.name, Produce = grown.name,
					Resource = seeds.m_resItem.gameObject.name, Amount = seeds.m_amount,
					GrowRadius = plant.m_growRadius, Biome = plant.m_biome,
					TolerateCold = plant.m_tolerateCold, TolerateHeat = plant.m_tolerateHeat,
					Piece = piece, Family = grown.name
				});
			}
			_saplings = list;
            Plugin.Log.LogInfo("Tree saplings: " + string.Join(", ", list.Select(s => $"{s.Name} ({s.Amount} {s.Resource})").ToArray()));
            return _saplings;
		}
	}

	// Any player-built piece other than a plant within the radius blocks the spot, unless it lies
	// within CampRadius of the given camp.
	public static bool ClearOfPlayerBuilds(Vector3 p, Vector3? camp = null, float radius = ClearOfBuildings)
	{
		// GetMask never changes, so it is looked up once.
		if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
		// At most 64 colliders are seen; past that, further pieces in range are not checked.
		int n = Physics.OverlapSphereNonAlloc(p, radius, _hits, _pieceMask, QueryTriggerInteraction.Collide);
		for (int i = 0; i < n; i++)
		{
			var piece = _hits[i] ? _hits[i].GetComponentInParent<Piece>() : null;
			// Plants are skipped so saplings already placed do not block their neighbours.
			if (!piece || !piece.IsPlacedByPlayer() || piece.GetComponent<Plant>()) continue;
			// A single blocking piece outside the camp circle is enough to reject the spot.
			if (camp == null || Vector3.Distance(piece.transform.position, camp.Value) > CampRadius) return false;
		}
		return true;
	}

	public static bool CanPlant(Sapling s, Vector3 pos)
	{
		if (FarmIndex.Cultivated(pos)) return false;
		// Spots less than 0.2 above the water level count as under water.
		if (pos.y < ZoneSystem.instance.m_waterLevel + 0.2f) return false;
		var biome = Heightmap.FindBiome(pos);
		// A sapling with Biome None grows anywhere; otherwise it must share at least one biome
		// flag with the spot.
		if (s.Biome != Heightmap.Biome.None && (s.Biome & biome) == Heightmap.Biome.None) return false;
		if (!FarmIndex.HasSpace(s, pos)) return false;
		return ClearOfPlayerBuilds(pos);
	}

	static bool IsWood(string item)
	{
		return item.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0 || item == "RoundLog" || item == "ElderBark";
	}

	// The wood items a tree gives, from its own drops and those of its logs and sub-logs.
	public static List<string> WoodsOf(TreeBase t)
	{
		if (!t) return [];
		string prefabName = Utils.GetPrefabName(t.gameObject);
		// Results are cached by prefab name, so every instance of one tree kind shares the same
		// list; callers must not change it.
		if (_woodsOf.TryGetValue(prefabName, out var cached)) return cached;
		List<string> woods = [];

		void Collect(DropTable table)
		{
			if (table?.m_drops != null)
				foreach (var d in table.m_drops)
					if (d.m_item && IsWood(d.m_item.name) && !woods.Contains(d.m_item.name)) woods.Add(d.m_item.name);
		}
		Collect(t.m_dropWhenDestroyed);
		int lv = 0;
		// The walk stops after five levels, the log itself plus four sub-logs, so a sub-log chain
		// that loops back on itself cannot spin forever.
		for (var log = t.m_logPrefab ? t.m_logPrefab.GetComponent<TreeLog>() : null; log && lv < 5;
			 lv++, log = log.m_subLogPrefab ? log.m_subLogPrefab.GetComponent<TreeLog>() : null)
		{
			Collect(log.m_dropWhenDestroyed);
		}
		_woodsOf[prefabName] = woods;
		Plugin.Log.LogInfo("Tree " + prefabName + " gives " + string.Join(", ", woods.ToArray()));
		return woods;
	}

	public static string WoodOf(TreeBase t)
	{
		if (!t || !t.m_logPrefab) return null;
		return WoodOf(t.m_logPrefab.GetComponent<TreeLog>(), 0);
	}

	// A log's first drop names its wood; without one, its sub-logs are searched.
	public static string WoodOf(TreeLog l, int depth = 0)
	{
		// Depth 0 to 4 matches the five levels WoodsOf walks; a looping sub-log chain ends here
		// with null.
		if (!l || depth > 4) return null;
		if (l.m_dropWhenDestroyed?.m_drops != null)
			foreach (var d in l.m_dropWhenDestroyed.m_drops)
				if (d.m_item) return d.m_item.name;
		return l.m_subLogPrefab ? WoodOf(l.m_subLogPrefab.GetComponent<TreeLog>(), depth + 1) : null;
	}
}
