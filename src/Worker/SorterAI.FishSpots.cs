using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Pieces;
using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// The idle fishing pass. Once the sorter has idled long enough it offers
        /// fishing, fish cleaning and delivery, and drops pending fishing jobs when
        /// it already carries a full load of fish.
        /// </summary>
        private void UpdateIdleFishing(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            var inUse = new HashSet<string>();
            OfferFishing(station, inUse);
            OfferCleanFish(station, inUse);
            // The fish count drives both the early drop of fishing jobs and the delivery hold-back
            // below, so it is taken once before either.
            int fish = SorterStation.FishKinds.Sum(CountCarried);
            // A few fish can wait for the next fishing trip to ride along; five
            // or more are delivered at once rather than going looking for more.
            bool fishingPending = _jobs.Any(j => j.Task == WorkTask.Fishing);
            if (fish >= FishBatch) _jobs.RemoveAll(j => j.Task == WorkTask.Fishing);
            // Delivery is held back only while a fishing job is pending, the load is one to four
            // fish, and a slot is free for the next catch; otherwise delivery is offered as usual.
            bool holdDelivery = fishingPending && fish > 0 && fish < FishBatch && _carry.Inventory.HaveEmptySlot();
            if (!holdDelivery) OfferDelivery(station, inUse);
            if (!TakeBestJob()) SetState(State.Idle);
        }

        // The rod is shown in the greydwarf's right hand while it fishes.
        private void ShowRod(bool on) => ShowTool(on ? "FishingRod" : null);

        private void ShowTool(string item)
        {
            // Nothing is rebuilt when the same tool is already shown, or when none is wanted and
            // none was shown; a destroyed rod reads as false, so it is recreated.
            if (item == _rodItem && (_rod || item == null)) return;
            if (_rod) Destroy(_rod);
            _rod = null;
            _rodItem = item;
            if (item == null) return;
            var hand = Hand();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            // The prefab's "attach" child is the in-hand model. The hand itself is
            // scaled with the body, so the model is divided by its scale.
            var tool = prefab ? prefab.transform.Find("attach") : null;
            // Without a hand bone or an in-hand model the tool is recorded but nothing is shown;
            // the next call with the same item tries again, since the rod is still null.
            if (!hand || !tool) return;
            _rod = Instantiate(tool.gameObject, hand, false);
            _rod.transform.localPosition = Vector3.zero;
            // Axes are turned around in the hand.
            _rod.transform.localRotation = item != null && item.StartsWith("Axe")
                ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
            // Dividing by the hand's world scale makes the rod keep the prefab's own size; the
            // 0.0001 floor keeps a zero-scaled axis from dividing by zero. With a hand scale of
            // 0.5 and a model scale of 1, the rod gets 2.
            var body = hand.lossyScale;
            var held = tool.localScale;
            _rod.transform.localScale = new Vector3(
                held.x / Mathf.Max(0.0001f, body.x),
                held.y / Mathf.Max(0.0001f, body.y),
                held.z / Mathf.Max(0.0001f, body.z));
            Plugin.Log.LogInfo($"Peltedex: {_rodItem} in {hand.name} " +
                $"(hand scale {body.x:0.##}, rod scale {_rod.transform.localScale.x:0.###})");
            // Colliders on the held model are removed so the tool cannot push against the body or
            // the world.
            foreach (var col in _rod.GetComponentsInChildren<Collider>(true)) Destroy(col);
        }

        /// <summary>
        /// Finds the greydwarf's right hand bone once and remembers it. When no
        /// bone matches, the hand and arm bones are logged instead.
        /// </summary>
        private Transform Hand()
        {
            // The found bone is cached; a failed search is not, so every call repeats the search
            // and the log until a bone matches.
            if (_hand) return _hand;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                var name = t.name.ToLowerInvariant();
                // Bone names are matched in lower case, and the first transform in hierarchy order
                // that matches wins.
                if (name.Contains("hand") && (name.Contains("right") || name.EndsWith("_r") ||
                        name.EndsWith(".r") || name.Contains("r_hand") || name.Contains("hand_r")))
                    return _hand = t;
            }
            Plugin.Log.LogInfo("Peltedex: no right hand found for the rod; bones: " +
                string.Join(", ", GetComponentsInChildren<Transform>(true).Select(t => t.name)
                    .Where(x => x.ToLowerInvariant().Contains("hand") || x.ToLowerInvariant().Contains("arm")).ToArray()));
            return null;
        }

        /// <summary>
        /// Finds open water near home. The scan is redone only every few minutes:
        /// it samples a grid out to the fishing range and keeps the nearest spot
        /// that is deep enough and has no building above it.
        /// </summary>
        private Vector3? FindWater(Vector3 home)
        {
            // Between scans the last result is returned as is, including null, so water that
            // appears later is found only after the three-minute wait.
            if (Time.time < _nextWaterSearch) return _waterSpot;
            _nextWaterSearch = Time.time + 180f;
            _waterSpot = null;
            float best = float.MaxValue;
            // A 6 m grid; corners outside the circle are skipped by the distance test below. With
            // a radius of 30 the loop visits 11 by 11 points.
            for (float x = -Radius; x <= Radius; x += WaterSearchStep)
                for (float z = -Radius; z <= Radius; z += WaterSearchStep)
                {
                    Vector3 p = home + new Vector3(x, 0f, z);
                    if (Utils.DistanceXZ(p, home) > Radius) continue;
                    float ground = ZoneSystem.instance.GetGroundHeight(p);
                    float surface = Floating.GetLiquidLevel(
                        new Vector3(p.x, ground, p.z), 1f, LiquidType.All);
                    // At least 1.5 m between the ground and the liquid surface counts as water
                    // deep enough to cast into.
                    if (surface - ground < MinWaterDepth) continue;
                    // The ray starts half a metre above the surface so a dock standing in the
                    // water still blocks the point.
                    if (Physics.Raycast(new Vector3(p.x, surface + 0.5f, p.z), Vector3.up, 40f,
                        LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore)) continue;
                    float d = Utils.DistanceXZ(p, home);
                    if (d < best) { best = d; _waterSpot = new Vector3(p.x, surface, p.z); }
                }
            return _waterSpot;
        }

        /// <summary>
        /// Idle with nothing biting: find open water near home, fish it for what
        /// lives there, and offer the job when the board is otherwise empty.
        /// </summary>
        private int OfferBlindFishing(SorterStation station, Vector3 home,
            Func<string, bool> wanted, HashSet<string> inUse)
        {
            // A measured fishing spot when there is one; otherwise any open water
            // near home, with a dry place to stand found beside it.
            var spot = BlindSpot(home);
            // A measured spot brings its own stand and skips the water scan; only without one is
            // the stand searched for beside the water.
            Vector3? water = spot != null ? spot.Water : FindWater(home);
            if (water == null)
            {
                _blindWhy = $"no open water {MinWaterDepth} m deep within {Radius:0} m";
                return 0;
            }
            Vector3? stand = spot != null ? spot.Stand : FishStand(water.Value);
            if (stand == null)
            {
                _blindWhy = $"water at {water.Value:F0}: no dry spot on the shore beside it{_standWhy}";
                return 0;
            }
            bool spotted = spot != null;
            // The biome picks the bait. Both the water's and the stand's biome
            // are tried in turn.
            var world = WorldGenerator.instance;
            // Distinct leaves one biome when water and stand agree; without a world generator both
            // fall back to Meadows.
            var biomes = new[] {
                world != null ? world.GetBiome(water.Value) : Heightmap.Biome.Meadows,
                world != null ? world.GetBiome(stand.Value) : Heightmap.Biome.Meadows,
            }.Distinct();
            string bait = null;
            var biome = default(Heightmap.Biome);
            List<KeyValuePair<string, float>> weights = null;
            Container src = null;
            // Why each biome falls through, kept for the report when blind fishing fails.
            var why = new List<string>();
            foreach (var b in biomes)
            {
                if (!BiomeBait.TryGetValue(b, out var candidate)) { why.Add($"{b}: no bait for it"); continue; }
                // Each fish's weight is the best chance any of its bait entries gives for this
                // biome's bait; fish without that bait, or not wanted, drop out.
                var pool = SorterStation.FishKinds.Select(n => new
                {
                    Name = n,
                    Fish = ObjectDB.instance.GetItemPrefab(n)?.GetComponent<Fish>(),
                }).Select(x => new KeyValuePair<string, float>(x.Name, x.Fish
                    ? x.Fish.m_baits.Where(s => s != null && s.m_bait &&
                            s.m_bait.gameObject.name == candidate)
                        .Select(s => s.m_chance).DefaultIfEmpty(0f).Max()
                    : 0f))
                    .Where(x => x.Value > 0f && wanted(x.Key)).ToList();
                if (pool.Count == 0) { why.Add($"{b}: every fish {candidate} catches is at its limit"); continue; }
                // The bait is chosen before the job is offered, so no walk is
                // wasted on water there is no bait for.
                var chosen = AnyBait(station, new[] { candidate }, out var from);
                if (chosen == null) { why.Add($"{b}: no bait at all in the chests"); continue; }
                // Bait already carried is used as is, so no fetch trip is offered even when a
                // chest also holds it.
                if (CountCarried(chosen) > 0) from = null;
                bait = chosen;
                biome = b;
                weights = pool;
                src = from;
                break;
            }
            if (bait == null)
            {
                _blindWhy = $"water at {water.Value:F0}: " + string.Join("; ", why);
                return 0;
            }
            // The bait is marked in use so other offers in this pass do not plan around the same
            // items.
            inUse?.Add(bait);
            Vector3 at = stand.Value;
            // With bait still in a chest, only the fetch is offered this pass; the fishing job
            // itself follows on a later pass once the bait is carried.
            if (src)
            {
                Offer($"fetch {bait} to fish the water", src.transform.position, 1.5f, work: 1f,
                    () => StartFetch(src, bait, 20), then: at);
                return 1;
            }
            // The species to catch is drawn by its bait chance, so common fish
            // are favoured without ruling the others out.
            float total = weights.Sum(x => x.Value);
            // A roulette pick: with weights 0.6 and 0.2 the roll lies in 0 to 0.8, and rolls up to
            // 0.6 pick the first fish. The first entry is the fallback if rounding leaves the roll
            // above zero.
            float roll = UnityEngine.Random.value * total;
            string pick = weights.First().Key;
            foreach (var w in weights) { roll -= w.Value; if (roll <= 0f) { pick = w.Key; break; } }
            float chance = weights.First(x => x.Key == pick).Value;
            Offer($"fish the water ({biome}, no fish in sight)", at, 1.5f, 24f, () =>
            {
                SetState(State.Fish);
                _fish = null;
                _blindFish = pick;
                _blindChance = chance;
                _blindWater = water.Value;
                _fishBait = bait;
                _fishStand = at;
                _castUntil = -1f;
                _edgeDone = false;
                // A measured spot already stands at the water's edge, so the walk toward the edge
                // is skipped there.
                _skipEdge = spotted;
            });
            return 1;
        }

        private void UpdateBlindFishing(float dt, bool tick)
        {
            // Running out of the chosen bait ends the attempt at any stage.
            if (CountCarried(_fishBait) == 0) { EndBlind(); return; }
            // While the edge walk runs, it takes over movement until it finishes.
            if (UpdateEdge()) return;
            if (_castUntil < 0f)
            {
                // Walk to the stand first, then cast.
                if (_edgeDone) { StartBlindCast(); return; }
                UpdateMove(dt, _fishStand, tick, () =>
                {
                    _edgeDone = true;
                    // Unless the stand is a measured spot, step out toward the
                    // water's edge before casting.
                    if (!_skipEdge && BeginEdge(_blindWater)) return;
                    StartBlindCast();
                }, arriveDist: 1.5f);
                return;
            }
            StopMoving();
            LookAt(_blindWater);
            if (Time.time < _castUntil) return;
            var item = _carry.Inventory.GetAllItems()
                .FirstOrDefault(i => ItemClassifier.PrefabName(i) == _fishBait);
            // One bait is used up per cast, whether or not anything bites.
            if (item != null) _carry.Inventory.RemoveItem(item, 1);
            var fishPrefab = ObjectDB.instance.GetItemPrefab(_blindFish);
            // The drawn species is caught with its bait chance, and only if the inventory has
            // room; a full inventory counts as nothing biting.
            if (fishPrefab && UnityEngine.Random.value <= _blindChance &&
                _carry.Inventory.CanAddItem(fishPrefab, 1))
            {
                _carry.Inventory.AddItem(fishPrefab, 1);
                CountStat(_station, SorterStation.Stat.Harvested);
                Say($"caught a {_blindFish} from the water");
            }
            else
                Say($"nothing bit ({_blindChance:P0} for {_blindFish} with {_fishBait})");
            _carry.Save();
            EndBlind();
        }

        private void StartBlindCast()
        {
            // With a CastMin of 8 the wait is 16 s up to twice CastMax.
            _castUntil = Time.time + UnityEngine.Random.Range(CastMin, CastMax) * BlindSlowdown;
            ShowRod(true);
            if (m_animator) m_animator.SetTrigger("attack");
            Say($"casting into the water with {_fishBait} (no fish in sight)");
        }

        private void EndBlind()
        {
            _blindFish = null;
            ShowRod(false);
            DecideNext();
        }

        /// <summary>
        /// A spot to stand before a water cast: the last dry ground on the way
        /// toward the water, a metre back from it. Null when the water is right
        /// beside the starting point or no dry ground lies on the way.
        /// </summary>
        private static Vector3? ShoreEdge(Vector3 from, Vector3 water)
        {
            // The level is kept at least 0.3 m above sea level so shallow or dry sampling does not
            // put the edge below the sea.
            float level = Mathf.Max(Floating.GetLiquidLevel(water, 1f, LiquidType.All),
                ZoneSystem.instance.m_waterLevel + 0.3f);
            var dir = water - from;
            dir.y = 0f;
            float distance = dir.magnitude;
            if (distance < 0.5f) return null;
            dir /= distance;
            // The last dry spot along the way towards the water, at most 15 m out.
            Vector3? last = null;
            // Walking out in 0.3 m steps, the first point lower than 0.15 m above the water stops
            // the search; the spot before it is the last dry one.
            for (float step = 0.3f; step <= Mathf.Min(distance, 15f); step += 0.3f)
            {
                var p = from + dir * step;
                // Solid height (piers and other pieces) where there is any, else the terrain.
                float ground = ZoneSystem.instance.GetSolidHeight(
                    new Vector3(p.x, level + 1f, p.z), out var solid, 3) ? solid
                    : ZoneSystem.instance.GetGroundHeight(p);
                if (ground < level + 0.15f) break;
                last = new Vector3(p.x, ground, p.z);
            }
            if (last == null) return null;
            // Stepping one metre back from the last dry point keeps the stand clear of the
            // waterline; an edge within a metre of the start is not worth the walk.
            var edge = last.Value - dir * 1f;
            return Vector3.Distance(edge, from) > 1f ? edge : null;
        }

        /// <summary>Starts a short walk toward the shore edge, for at most four seconds.</summary>
        private bool BeginEdge(Vector3 water)
        {
            _edge = ShoreEdge(transform.position, water);
            // The four-second cap ends the walk even when the edge cannot be reached.
            _edgeUntil = Time.time + 4f;
            return _edge != null;
        }

        private bool UpdateEdge()
        {
            if (_edge == null) return false;
            var d = _edge.Value - transform.position;
            d.y = 0f;
            // The walk also stops on reaching water, so the sorter never wades out.
            bool done = d.magnitude < 0.4f || Time.time > _edgeUntil ||
                (m_character && m_character.InWater());
            // Returning false once done lets the caller carry on in the same update.
            if (done) { StopMoving(); _edge = null; return false; }
            MoveTowards(d.normalized, false);
            return true;
        }

        /// <summary>
        /// The fishing spots around home, scanned on a grid every few minutes and
        /// kept in between. Spots on piers or docks come first, then the nearest.
        /// </summary>
        private List<FishSpot> FishSpots(Vector3 home)
        {
            if (Time.time < _nextSpotScan) return _spots;
            _nextSpotScan = Time.time + SpotsSeconds;
            _spots.Clear();
            int solidMask = LayerMask.GetMask("piece", "piece_nonsolid");
            // A finer 4 m grid than the open-water scan, since each point is checked for footing,
            // sight and a walkable stand.
            for (float x = -Radius; x <= Radius; x += SpotStep)
                for (float z = -Radius; z <= Radius; z += SpotStep)
                {
                    Vector3 p = home + new Vector3(x, 0f, z);
                    if (Utils.DistanceXZ(p, home) > Radius) continue;
                    float ground = ZoneSystem.instance.GetGroundHeight(p);
                    float level = Floating.GetLiquidLevel(
                        new Vector3(p.x, ground, p.z), 1f, LiquidType.All);
                    // High land by the water is ruled out from the ground
                    // height alone: the probes below cost more.
                    if (ground > level + 4f) continue;
                    var spot = SpotAt(p, level, solidMask);
                    if (spot != null) _spots.Add(spot);
                }
            // Pier spots sort before shore spots; within each group the nearest to home comes
            // first.
            _spots.Sort((a, b) => a.Pier != b.Pier ? (a.Pier ? -1 : 1)
                : Utils.DistanceXZ(a.Stand, home).CompareTo(Utils.DistanceXZ(b.Stand, home)));
            Say($"fishing spots: {_spots.Count} within {Radius:0} m " +
                $"({_spots.Count(s => s.Pier)} on piers or docks)");
            return _spots;
        }

        /// <summary>
        /// A fishing spot at this grid point: solid footing above the water, room
        /// overhead, open water in reach and in sight of it, and a walkable point
        /// to stand on. Null when any of these is missing.
        /// </summary>
        private FishSpot SpotAt(Vector3 p, float level, int solidMask)
        {
            float low = ZoneSystem.instance.GetGroundHeight(p);
            // The highest support here: a pier or dock where there is one, else the terrain.
            float bottom = ZoneSystem.instance.GetSolidHeight(
                new Vector3(p.x, level + 1f, p.z), out var solid, 3) ? solid : low;
            // Footing less than 0.2 m above the level counts as wet.
            if (bottom < level + 0.2f) return null;
            var hit = new Vector3(p.x, bottom, p.z);
            // No roof or balcony above the spot.
            if (Physics.Raycast(hit + Vector3.up * 2.5f, Vector3.up, 30f, solidMask,
                QueryTriggerInteraction.Ignore)) return null;
            if (!Placement.Fits(hit)) return null;
            // The water to cast into: eight directions, the nearest deep, open
            // water in sight of the spot.
            Vector3? edge = null;
            // Directions are tried in turn and the first hit distance in a direction ends the
            // whole search, so the nearest water in the first open direction wins.
            for (int s = 0; s < 8 && edge == null; s++)
                foreach (float r in new[] { 2f, 3.5f, 6f, 9f, 12f })
                {
                    float t = s * Mathf.PI / 4f;
                    var dir = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                    var e = p + dir * r;
                    float gr = ZoneSystem.instance.GetGroundHeight(e);
                    if (level - gr < MinWaterDepth) continue; // too shallow
                    // Solid height above the water level at the cast point means a piece sits over
                    // it.
                    if (ZoneSystem.instance.GetSolidHeight(new Vector3(e.x, level + 1f, e.z), out var sh, 3)
                        && sh > level) continue;     // something built over the water
                    var candidate = new Vector3(e.x, level, e.z);
                    // The line runs from head height at the footing to just above the water;
                    // anything solid between them rules that point out.
                    if (!Physics.Linecast(hit + Vector3.up * 1.5f,
                        candidate + Vector3.up * 0.3f,
                        LayerMask.GetMask("piece", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
                    {
                        edge = candidate;
                        break;
                    }
                }
            if (edge == null) return null;
            // A walkable point near the footing, dry and at about its height.
            if (!Placement.FindValidPoint(out Vector3 foot, hit, 1.5f, m_pathAgentType) ||
                foot.y < level + 0.2f || Mathf.Abs(foot.y - hit.y) > 1f)
                return null;
            return new FishSpot { Stand = foot, Water = edge.Value,
                Pier = low < level - 0.5f };
        }

        /// <summary>
        /// Takes an unreachable spot out of the list, ignores the fish it was for
        /// for a while, and puts the rod away.
        /// </summary>
        private void DropFishSpot(Vector3 stand, string why)
        {
            // Every spot within 2 m of the stand goes, so near-duplicates from the grid do not
            // lead back to the same place.
            _spots.RemoveAll(s => Utils.DistanceXZ(s.Stand, stand) < 2f);
            if (_fish) Ignore(_fish, 120f);
            _blindFish = null;
            ShowRod(false);
            Say($"{why} going to the fishing spot at {stand:F0}; trying another");
        }

        /// <summary>A spot the sorter is already at, else the nearest one that is not far from the fish.</summary>
        private FishSpot SpotFor(Vector3 home, Vector3 fish)
        {
            var spots = FishSpots(home);
            // A spot the sorter already stands at wins, so it does not walk away from a working
            // spot; otherwise piers first, then the nearest within 15 m of the fish.
            return spots.FirstOrDefault(s => Utils.DistanceXZ(s.Stand, transform.position) < 2f &&
                    Utils.DistanceXZ(s.Stand, fish) <= CastRange) ??
                spots.Where(s => Utils.DistanceXZ(s.Stand, fish) <= CastRange)
                    .OrderBy(s => s.Pier ? 0 : 1).ThenBy(s => Utils.DistanceXZ(s.Stand, fish)).FirstOrDefault();
        }

        /// <summary>A spot to fish blind — one the sorter is at, else the first in the list.</summary>
        private FishSpot BlindSpot(Vector3 home)
        {
            var spots = FishSpots(home);
            return spots.FirstOrDefault(s => Utils.DistanceXZ(s.Stand, transform.position) < 2f) ??
                spots.FirstOrDefault();
        }

        /// <summary>
        /// Plans the levelling around the station: every grid point within the
        /// flattening radius is to be brought to the station's target height, with
        /// a ramp ten metres beyond it. Points in water or by buildings are kept as
        /// they are, and the others are held to a slope of one metre per metre from
        /// them. The scan is redone every minute or when radius or height change.
        /// </summary>
        private void ScanFlatten(SorterStation station)
        {
            float radius = station.FlattenRadius;
            float height = station.FlattenHeight;
            if (Time.time < _nextFlattenScan &&
                Mathf.Approximately(radius, _flattenScannedRadius) &&
                Mathf.Approximately(height, _flattenScannedHeight)) return;
            _nextFlattenScan = Time.time + FlattenScanSeconds;
            _flattenScannedRadius = radius;
            _flattenScannedHeight = height;
            // A point that hit its limit stays marked on a rescan.
            var unreachable = _flatten.Where(c => c.AtLimit).Select(c => c.At).ToList();
            _flatten.Clear();
            _blockers.Clear();
            var centre = station.transform.position;
            float reach = radius + FlattenRampMax;
            var workable = new List<GroundAt>();
            var kept = new List<GroundAt>();
            int skippedByBuilding = 0;
            int skippedInWater = 0;
            // The grid is snapped to whole metres so rescans hit the same points and the water
            // keys line up.
            float x0 = Mathf.Round(centre.x - reach), z0 = Mathf.Round(centre.z - reach);
            var waterKeys = RealWater(centre, reach, x0, z0);
            for (float x = x0; x <= centre.x + reach; x++)
                for (float z = z0; z <= centre.z + reach; z++)
                {
                    var p = new Vector3(x, 0f, z);
                    if (Utils.DistanceXZ(p, centre) > reach) continue;
                    float ground = Placement.Ground(p);
                    var g = new GroundAt { P = p, G = ground };
                    if (waterKeys.Contains(GridKey(x, z)))
                    {
                        skippedInWater++;
                        kept.Add(g);
                        continue;
                    }
                    // Pieces are looked for from the ground up to the target height, so building
                    // under the future surface also keeps the point.
                    if (PieceWithin(p, ground, Mathf.Max(ground, height), FlattenPieceMargin, station))
                    {
                        skippedByBuilding++;
                        kept.Add(g);
                        continue;
                    }
                    workable.Add(g);
                }
            // Each point's goal: the target height inside the radius, a ramp back
            // toward the ground beyond it, and within one metre per metre of every
            // kept point up to 15 m away.
            int ramp = 0;
            foreach (var g in workable)
            {
                float d = Utils.DistanceXZ(g.P, centre);
                // Beyond the radius the goal may differ from the target by the distance past the
                // edge. With a target of 30 and the ground at 20, a point 4 m out aims for 26.
                float want = d <= radius ? height :
                    Mathf.Clamp(g.G, height - (d - radius), height + (d - radius));
                float lo = float.MinValue, hi = float.MaxValue;
                foreach (var k in kept)
                {
                    float dk = Utils.DistanceXZ(g.P, k.P);
                    if (dk > 15f) continue;
                    lo = Mathf.Max(lo, k.G - dk);
                    hi = Mathf.Min(hi, k.G + dk);
                }
                // When two kept points disagree so much that no height fits both slopes, the
                // ground is left where it is.
                float goal = lo <= hi ? Mathf.Clamp(want, lo, hi) : g.G;
                // Points already within FlattenDoneWithin of their goal are not listed.
                if (Mathf.Abs(goal - g.G) <= FlattenDoneWithin) continue;
                var at = new Vector3(g.P.x, goal, g.P.z);
                if (d > radius) ramp++;
                _flatten.Add(new FlattenCell { At = at,
                    AtLimit = unreachable.Any(k => Utils.DistanceXZ(k, at) < 0.5f) });
            }
            _flattenTotal = workable.Count;
            // What kept the ground where it is.
            if (_blockers.Count > 0)
                Say("flatten: points kept as they are by " + string.Join(", ",
                    _blockers.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} {kv.Value}")));
            Say($"flatten: {_flatten.Count} points to move within {reach:0} m " +
                $"({ramp} of them the ramp beyond {radius:0} m), to height {height:0.0}; {skippedByBuilding} points by buildings and {skippedInWater} in water stay as they are");
        }
    }
}
