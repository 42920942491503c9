using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
    /// <summary>Whether to walk by way of a door: one of the doors near him, nearest the goal first,
    /// has a side he can reach and a side from which the goal can be reached.</summary>
    private bool ThroughADoor(Vector3 from, Vector3 to)
    {
        // Only the ten doors nearest the goal are tested, to bound the number of path queries.
        var doors = DoorIndex.Near(from, TreeRadius).OrderBy(d => Vector3.Distance(d.transform.position, to)).Take(10);
        foreach (var door in doors)
        {
            var mid = DoorwayCentre(door);
            foreach (var axis in DoorAxes(door))
            {
                // The axis is flattened and scaled to 1.4 m, so the two test points lie level, one
                // on each side of the doorway.
                var across = Vector3.ProjectOnPlane(axis, Vector3.up).normalized * DoorSideOffset;
                var u = mid + across;
                var v = mid - across;
                // Both orders are tried because which side of the door is his side is unknown. The
                // reach tolerances differ: 1.5 m for his own approach and 2.5 m for the goal side.
                if (PathReaches(from, u, 1.5f) && PathReaches(v, to, 2.5f) ||
                    PathReaches(from, v, 1.5f) && PathReaches(u, to, 2.5f))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Whether a planting here failed to leave a column within the last while.</summary>
    private bool NoRoomHere(Vector3 p)
    {
        // Expired entries are pruned on every call, so the list holds only spots still within
        // their time-out.
        _treeNoRoom.RemoveAll(k => Time.time > k.Value);
        return _treeNoRoom.Any(k => Vector3.Distance(k.Key, p) < 3f);
    }

    /// <summary>Whether he plants in step with his felling: saplings per tree is set and felling is on.</summary>
    private bool Balancing => Num(SorterStation.Num.SaplingsPerTree) > 0 && TaskOn(WorkTask.Trees);

    /// <summary>Saplings still owed for trees felled, kept on the saved object.</summary>
    private int TreesOwed
    {
        get => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(TreesOwedKey, 0) : 0;
        // Only the owner writes the count, which is clamped at zero. Other clients' writes are
        // dropped, and reads fall back to 0 while the view is not valid.
        set { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
                m_nview.GetZDO().Set(TreesOwedKey, Mathf.Max(0, value)); }
    }

    /// <summary>How far a tree may be for him to plant and to fell it: the station's tree radius,
    /// but never less than his own radius.</summary>
    private float TreeRadius => Mathf.Max(Radius, Num(SorterStation.Num.TreeRadius));

    /// <summary>How far he will walk for tasks, the widest any of his tasks needs: the tree radius
    /// for trees or tree planting, a wall's length for mining, the trench's sweep for the trench.</summary>
    private float LeashRadius =>
        _station
            ? Mathf.Max(
                (_station.Priority(WorkTask.Trees) > 0 || _station.Priority(WorkTask.TreePlanting) > 0)
                    ? TreeRadius : Radius,
                _station.Priority(WorkTask.Mining) > 0 ? MineRadius : Radius,
                _station.Priority(WorkTask.Trench) > 0 ? TrenchReach : Radius)
            : Radius;

    /// <summary>The resource names of every tree seed, built once.</summary>
    private HashSet<string> TreeSeeds =>
        _treeSeeds ??= new HashSet<string>(TreeIndex.Saplings.Select(s => s.Resource));

    /// <summary>The wood names of every tree, built once.</summary>
    private HashSet<string> Woods =>
        _woods ??= new HashSet<string>(TreeIndex.Saplings
            .Select(s => ZNetScene.instance.GetPrefab(s.Grown))
            .Where(g => g).Select(g => TreeIndex.WoodOf(g.GetComponent<TreeBase>())).Where(w => w != null))
        { "Wood", "FineWood", "RoundLog" };

    /// <summary>
    /// Logs and stumps wherever his tree radius reaches, what lies on the ground near where he felled,
    /// and the nearest tree giving a wood the station still wants.
    /// </summary>
    private void OfferTrees(SorterStation station)
    {
        if (TaskOn(WorkTask.TreePlanting))
        {
            _offerTask = WorkTask.TreePlanting;
            OfferTreePlanting(station);
        }
        if (!TaskOn(WorkTask.Trees)) return;

        var home = station.transform.position;
        var radius = TreeRadius;
        _offerTask = WorkTask.Trees;

        // The nearest log to split.
        _fellSites.RemoveAll(s => Time.time > s.Value);
        foreach (var log in TreeIndex.Logs(home, radius).Where(l => !Ignored(l) &&
                     TreeIndex.ClearOfPlayerBuilds(l.transform.position) &&
                     !Placement.Wet(l.transform.position)) // he'll not stand a chop out in the sea
                 .OrderBy(l => Vector3.Distance(l.transform.position, transform.position)).Take(1))
        {
            Offer("split a log", log.transform.position, 2.5f, 3f,
                () => { SetState(State.Chop); _chopTarget = log; });
        }

        // The nearest stump, left alone a while if he can't get to it.
        foreach (var stump in TreeIndex.Stumps(home, radius).Where(d => !Ignored(d) &&
                     TreeIndex.ClearOfPlayerBuilds(d.transform.position))
                 .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).Take(1))
        {
            // An unreachable stump is ignored for 600 s, so it is not path-checked again on every
            // scan.
            if (!Reachable(stump.transform.position, home, 3f)) { Ignore(stump, 600f); continue; }
            Offer("remove a stump", stump.transform.position, 1.5f, 3f,
                () => { SetState(State.Chop); _chopTarget = stump; });
        }

        // A resin drop too, while resin work is up at all.
        var resin = TaskOn(WorkTask.Resin);

        // Wood, seeds and resin lying near where he felled trees.
        if (_carry.Inventory.HaveEmptySlot())
        {
            var drop = DropScan.Live
                .Where(d => d && d.m_nview && d.m_nview.IsValid() && !Ignored(d) &&
                            !Placement.Wet(d.transform.position) &&
                            (Woods.Contains(DropScan.Name(d)) || TreeSeeds.Contains(DropScan.Name(d))
                                || resin && DropScan.Name(d) == "Resin") &&
                            _fellSites.Any(s => Vector3.Distance(s.Key, d.transform.position) <= 15f))
                .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
            if (drop)
            {
                // The task is switched to Resin only around this one Offer, so the offer is
                // credited to resin work. It is then set back for the felling offers that follow.
                if (Utils.GetPrefabName(drop.gameObject) == "Resin") _offerTask = WorkTask.Resin;
                Offer("pick up " + Utils.GetPrefabName(drop.gameObject), drop.transform.position, 3f, 0.5f,
                    () => { SetState(State.Collect); _drop = drop; });
                _offerTask = WorkTask.Trees;
            }
        }

        // While planting was offered within the last minute and he owes two rounds of saplings
        // or more, felling waits.
        var recentPlant = Time.time - _plantOfferedAt < 60f;
        // With ten saplings per tree, felling waits once twenty or more are owed. It waits only
        // while planting was offered in the last 60 s, so he does not stall for good when no spot
        // or seed lets him plant.
        var behind = Balancing && recentPlant && TreesOwed >= Num(SorterStation.Num.SaplingsPerTree) * 2;
        if (behind && Time.time >= _nextBehindNote)
        {
            _nextBehindNote = Time.time + 120f;
            Say($"not felling: {TreesOwed} saplings still to plant");
            Report($"Felling waits: {TreesOwed} saplings to plant first");
        }
        if (_carry.Inventory.HaveEmptySlot() && !behind)
        {
            // Each wood is checked against the station once per scan.
            Dictionary<string, bool> wanted = null;
            var tree = TreeIndex.Trees(home, radius)
                .Where(t => !Ignored(t))
                .Where(t =>
                {
                    // The cache is made lazily inside the filter, so each scan gets a fresh one
                    // and a wood's want is counted at most once per scan however many trees give
                    // it.
                    if (wanted == null) wanted = new Dictionary<string, bool>();
                    var woods = TreeIndex.WoodsOf(t);
                    // Woods a standing tree gives are added to the set that drop pickup matches
                    // against, so wood from trees that no sapling names is still picked up.
                    foreach (var w in woods) Woods.Add(w);
                    return woods.Any(w =>
                    {
                        if (!wanted.TryGetValue(w, out var v))
                            wanted[w] = v = CountStock(station, w) + CountCarried(w) < WoodLimit(station, w);
                        return v;
                    });
                })
                .OrderBy(t => Vector3.Distance(t.transform.position, transform.position))
                .FirstOrDefault(t => TreeIndex.ClearOfPlayerBuilds(t.transform.position, home) &&
                    Reachable(t.transform.position, home, 3f));
            // Notes are rate-limited to one per 120 s, through the timer that NoteNoTree itself
            // pushes forward.
            if (!tree && Time.time >= _nextFellNote) NoteNoTree(station, home, radius);
            if (tree)
            {
                Offer("fell " + Utils.GetPrefabName(tree.gameObject), tree.transform.position, 2f, 6f,
                    () => { SetState(State.Chop); _chopTarget = tree; });
            }
        }
    }

    /// <summary>How much of a wood the station wants kept.</summary>
    private static int WoodLimit(SorterStation station, string wood) => station.WoodLimit(wood);

    /// <summary>Says and reports why there is no tree to fell: how far down the checks the trees
    /// in range got.</summary>
    private void NoteNoTree(SorterStation station, Vector3 home, float radius)
    {
        _nextFellNote = Time.time + 120f;
        var grown = TreeIndex.Trees(home, radius).Where(t => !Ignored(t)).ToList();
        var wanted = grown.Where(t => TreeIndex.WoodsOf(t).Any(w => CountStock(station, w) + CountCarried(w) < WoodLimit(station, w))).ToList();
        var clear = wanted.Where(t => TreeIndex.ClearOfPlayerBuilds(t.transform.position, home)).ToList();
        // Only the first 20 clear trees are path-checked, to bound the cost. A zero here
        // means none of those could be reached, not none of all.
        var reached = clear.Take(20).Count(t => Reachable(t.transform.position, home, 3f));
        var held = TreeIndex.Trees(home, radius).Count(t => Ignored(t));
        var note = grown.Count == 0 && held > 0
            ? $"{held} trees left alone for a while after he couldn't fell them"
            : grown.Count == 0 ? "no trees in range"
            : wanted.Count == 0 ? $"{grown.Count} trees in range, but you have the limit of every wood they give"
            : clear.Count == 0 ? $"{wanted.Count} trees for wood you want, none 10 m clear of buildings"
            : reached == 0 ? $"{clear.Count} trees for wood you want, none he can get to"
            : "";
        // An empty note means trees pass every check, so felling is being held for some other
        // reason and nothing is said.
        if (note.Length == 0) return;
        Say("no tree to fell: " + note);
        Report("Felling: " + note);
    }

    /// <summary>
    /// One sapling to plant with the seeds in hand, or the seeds to fetch from a chest for it. The
    /// kind he holds most of goes first, then the kind with the most stock above the reserve.
    /// </summary>
    private void OfferTreePlanting(SorterStation station)
    {
        var reserve = Num(SorterStation.Num.TreeSeedReserve);
        var best = TreeIndex.Saplings
            .Select(a => new { S = a, Hand = CountCarried(a.Resource), Stock = CountStock(station, a.Resource) })
            .Where(x => x.Hand >= x.S.Amount || x.Stock - reserve >= x.S.Amount)
            .OrderByDescending(x => x.Hand).ThenByDescending(x => x.Stock).FirstOrDefault();
        if (best == null)
        {
            if (Time.time >= _nextSeedNote)
            {
                _nextSeedNote = Time.time + 120f;
                Say("no tree seeds above the reserve (" + reserve + "): " +
                    string.Join(", ", TreeIndex.Saplings.Select(x => x.Resource)
                        .Distinct().Select(r => r + " " + CountStock(station, r))));
                if (TaskOn(WorkTask.TreePlanting))
                    Report($"Tree planting: no tree seeds beyond the {reserve} kept in reserve ({string.Join(", ", TreeIndex.Saplings.Select(x => x.Resource).Distinct().Select(ItemName))})");
            }
            return;
        }
        var owed = TreesOwed;
        // While balancing, planting stops at zero owed, even with seeds to hand.
        if (Balancing && owed <= 0)
        {
            // Nothing owed: he plants only for the trees he has felled.
            if (Time.time >= _nextSeedNote)
            {
                _nextSeedNote = Time.time + 120f;
                Say($"no saplings owed: he plants {Num(SorterStation.Num.SaplingsPerTree)} for each tree he fells");
            }
            return;
        }
        var spot = TreeSpot(station, best.S);
        if (!spot.HasValue) return;
        var s = best.S;

        if (best.Hand >= s.Amount)
        {
            var at = spot.Value;
            // The stamp is what lets felling pause in OfferTrees; only a plant offer sets it, not
            // a fetch.
            _plantOfferedAt = Time.time;
            Offer("plant " + s.Name, at, 1.5f, 1f, () =>
            {
                SetState(State.PlantTree);
                _treeSpot = at;
                _treeSapling = s;
            });
            return;
        }

        if (!_carry.Inventory.HaveEmptySlot()) return;
        var src = FindSource(station, s.Resource);
        if (!src) return;
        // With an amount of 2, the fetch is at most 12 seeds, and no more than the stock above the
        // reserve. While balancing, it is also capped at amount × owed, so 3 owed would cap it at
        // 6.
        var want = Mathf.Min(best.Stock - reserve, s.Amount * TreesPerStop * 2);
        // While balancing, no more than the saplings owed.
        if (Balancing) want = Mathf.Min(want, s.Amount * owed);
        Offer($"fetch {want} {s.Resource} to plant trees", src.transform.position, 1.2f, 1f,
            () => StartFetch(src, s.Resource, want),
            spot.Value);
    }

    /// <summary>How far apart a kind's trees stand.</summary>
    private static float TreeSpacing(Sapling s) => s.GrowRadius + 1f;

    /// <summary>The horizontal (X/Z) part of a point, for distances.</summary>
    private static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

    /// <summary>The spots a tree of this kind could stand at: around every sapling standing or
    /// queued, at the kind's spacing from all of them, inside his tree radius of home. Ordered by
    /// how many of the trees stand near, then by distance from the worker.</summary>
    private List<Vector3> GroveSpots(Sapling s, Vector3 home, IList<Vector3> also = null, Vector3? near = null, float within = 0f)
    {
        var spacing = TreeSpacing(s);
        // Saplings within reach of the grove, and any spots already chosen.
        var trees = FarmIndex.TreeSaplings(home, TreeRadius + spacing)
            .Select(p => p.transform.position).ToList();
        if (also != null) trees.AddRange(also);

        var spots = new List<Vector3>();
        foreach (var t in trees)
        {
            // Trees farther than within + spacing from the near point cannot produce a spot inside
            // within, so they are skipped before their six candidates are made.
            if (near.HasValue && Vector3.Distance(Flat(t), Flat(near.Value)) > within + spacing) continue;
            for (var i = 0; i < 6; i++)
            {
                // Six steps of 60° put the candidate spots on a hexagonal grid around each tree,
                // so a grove filled from these spots keeps every tree one spacing from its
                // neighbours.
                var ang = i * Mathf.PI / 3;
                var p = new Vector3(t.x + Mathf.Cos(ang) * spacing, 0, t.z + Mathf.Sin(ang) * spacing);
                if (Vector3.Distance(Flat(p), Flat(home)) > TreeRadius) continue;
                if (near.HasValue && Vector3.Distance(Flat(p), Flat(near.Value)) > within) continue;
                // Too close to a tree, with a little tolerance under the spacing.
                if (trees.Any(o => Vector3.Distance(Flat(o), p) < spacing - 0.1f)) continue;
                // Already found from another tree.
                if (spots.Any(o => Vector3.Distance(Flat(o), p) < 0.5f)) continue;
                // The spot's height is set from the ground only after the flat checks, so the
                // ground lookup runs just for candidates that survived them.
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (NoRoomHere(p)) continue;
                if (!TreeIndex.CanPlant(s, p)) continue;
                spots.Add(p);
            }
        }
        // Spots with the most trees within 1.5 spacings go first, so the grove fills in inward
        // before it spreads outward. The worker's distance decides only among equals.
        return spots.OrderByDescending(p => trees.Count(t => Vector3.Distance(Flat(t), Flat(p)) < spacing * 1.5f))
            .ThenBy(p => Vector3.Distance(p, transform.position)).ToList();
    }
}
