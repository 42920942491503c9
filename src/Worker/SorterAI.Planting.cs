using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Upkeep;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Planting and harvesting.
    ///
    /// A trip: he shares a batch of plants between the crop families still under their limit, fewest
    /// growing first, fetches the seed for it one kind at a time, then walks to the nearest free hoed soil
    /// and sets in as many as he can reach from there.
    /// </summary>
    public partial class SorterAI
    {
        /// <summary>Plans a planting trip and starts it. False when there is nothing to plant.</summary>
        private bool TryStartPlanting(SorterStation station, bool normal = true, bool seed = true)
        {
            Vector3 home = station.transform.position;
            float radius = Radius;
            if (_soil.FreeCells.Count == 0)
                return false;

            // Each family below its limit is offered the first kind of it he has stock of and free soil
            // for, the plant itself before its seed.
            Dictionary<string, KeyValuePair<Sapling, Container>> ready = new Dictionary<string, KeyValuePair<Sapling, Container>>();
            List<string> reasons = new List<string>();
            foreach (string family in CropBook.Families)
            {
                string produce = CropBook.All.FirstOrDefault(s => s.Family == family && !s.SeedPlant)?.Produce;
                int stock = produce == null ? 0 : CountStock(station, produce) + CountCarried(produce);
                int limit = produce == null ? 0 : station.CropLimit(produce);
                // A family with no non-seed kind has no produce to count, so it is never held back
                // by a limit.
                if (produce != null && stock >= limit)
                {
                    reasons.Add(string.Format("{0} at limit ({1}/{2})", family, stock, limit));
                    continue;
                }
                bool anythingToPlant = false;
                List<Sapling> kinds = CropBook.All.Where(x => x.Family == family)
                                                  .OrderBy(x => x.SeedPlant)
                                                  .ToList();
                foreach (Sapling s in kinds)
                {
                    // The seed flag allows seed plants and the normal flag allows the rest. A kind
                    // whose flag is off is passed over.
                    if (s.SeedPlant ? !seed : !normal)
                        continue;
                    // While any of the family's plant is in a chest, its seed is left where it is.
                    if (s.SeedPlant && kinds.Any(o => !o.SeedPlant && FindSource(station, o.Resource) != null))
                        continue;
                    Container source = FindSource(station, s.Resource);
                    if (!source)
                        continue;
                    anythingToPlant = true;
                    // Having stock but no spot still marks the family as having something to
                    // plant, so the note blames the soil and not the seed.
                    if (BestSpot(s).HasValue)
                    {
                        ready[family] = new KeyValuePair<Sapling, Container>(s, source);
                        break;
                    }
                }
                reasons.Add(ready.ContainsKey(family)
                    ? string.Format("{0} plantable ({1}/{2})", family, stock, limit)
                    : string.Format("{0} {1} ({2}/{3})", family, !anythingToPlant ? "nothing to plant it with" : "no free soil where it grows", stock, limit));
            }
            // The note is said at most once a minute, however often a trip is planned.
            if (Time.time >= _nextPlantNote)
            {
                _nextPlantNote = Time.time + 60f;
                Say("planting: " + string.Join(", ", reasons.ToArray()));
            }
            if (ready.Count == 0)
                return false;
            Dictionary<string, int> counts = FarmIndex.FamilyCounts(home, radius);
            // As many as there is usable soil and room for, counting only the soil in focus while any of it is free.
            int batchMax = Mathf.Min(PlantBatch, RoomFor(FocusHasFreeSoil()
                ? _soil.FreeCells.Count(c => InFocus(c) && Usable(c))
                : _soil.FreeCells.Count(Usable)));
            // No more kinds on one trip than he has free slots for.
            int maxKinds = Mathf.Max(1, _carry.Inventory.GetEmptySlots());
            _plan.Clear();
            _toFetch.Clear();
            // One plant at a time goes to the family with the fewest growing, so the batch is shared out.
            for (int n = 0; n < batchMax; n++)
            {
                // A family can take the next plant only if its kind is already in the plan or the
                // plan still has room for another kind. Among those, the one with the fewest
                // growing wins, and ties go by name so the choice is stable. Example: carrot has 2
                // growing, turnip 0, and the batch is 3. The plan goes turnip, turnip, then
                // carrot, which wins the 2–2 tie by name.
                string family = ready.Keys
                    .Where(f => _plan.ContainsKey(ready[f].Key) || _plan.Count < maxKinds)
                    .OrderBy(x => counts[x])
                    .ThenBy(x => x)
                    .FirstOrDefault();
                if (family == null)
                    break;
                // Counting the planned plant as growing makes the next pass see it, which is what
                // shares the batch out instead of giving it all to one family.
                counts[family]++;
                Sapling kind = ready[family].Key;
                int had;
                _plan[kind] = (_plan.TryGetValue(kind, out had) ? had : 0) + 1;
            }
            _toFetch.AddRange(_plan.Keys);
            Say("planting trip: " + string.Join(", ", _plan.Select(kv => string.Format("{0} {1}", kv.Value, kv.Key.Name))));
            return ContinuePlantingTrip(station);
        }

        /// <summary>
        /// Fetches what the plan still lacks, one kind at a time. Then sends him to the nearest free soil for
        /// the least-grown kind he carries enough of. False when the trip is over.
        /// </summary>
        private bool ContinuePlantingTrip(SorterStation station)
        {
            if (_plan.Count == 0)
                return false;
            // Kinds are taken in plan order and each is removed before its fetch starts, so every
            // call starts at most one fetch and returns. The next call goes on with the following
            // kind.
            while (_toFetch.Count > 0)
            {
                Sapling kind = _toFetch[0];
                _toFetch.RemoveAt(0);
                // Plants planned times seeds per plant, less what he already carries. Example: 4
                // planned, 2 each, 3 carried, so he fetches 5. Zero or less means nothing is
                // fetched for that kind.
                int want = _plan[kind] * kind.Amount - CountCarried(kind.Resource);
                if (want > 0)
                {
                    Container source = FindSource(station, kind.Resource);
                    if (source)
                    {
                        StartFetch(source, kind.Resource, want);
                        return true;
                    }
                }
            }
            Dictionary<string, int> counts = FarmIndex.FamilyCounts(station.transform.position, Radius);
            foreach (Sapling kind in _plan.Where(kv => kv.Value > 0)
                .Select(kv => kv.Key).OrderBy(x => { int n; return counts.TryGetValue(x.Family, out n) ? n : 0; }).ToList())
            {
                if (CountCarried(kind.Resource) < kind.Amount)
                {
                    // Setting the count to zero drops the kind for the rest of this trip without
                    // removing it from the plan while it is being enumerated.
                    _plan[kind] = 0;
                    continue;
                }
                Vector3? spot = BestSpot(kind);
                if (!spot.HasValue)
                {
                    _plan[kind] = 0;
                    continue;
                }
                SetState(State.Plant);
                _planting = kind;
                _plantSpot = spot.Value;
                return true;
            }
            // Nothing left he can plant, so the trip ends and no kind stays selected.
            _plan.Clear();
            _planting = null;
            return false;
        }

        /// <summary>True if the family of this kind already has as much of its crop as the station allows.</summary>
        private bool AtCropLimit(SorterStation station, Sapling s)
        {
            // The same limit test as the one used when a trip is planned: stored plus carried
            // produce against the station's limit.
            string produce = CropBook.All.FirstOrDefault(x => x.Family == s.Family && !x.SeedPlant)?.Produce;
            return produce != null && CountStock(station, produce) + CountCarried(produce) >= station.CropLimit(produce);
        }

        /// <summary>
        /// Every half minute, reports why free soil is lying bare: every crop is at its limit, there is
        /// nothing to plant, or nothing he has will grow there.
        /// </summary>
        private void ReportIdleSoil(SorterStation station)
        {
            if (_piggyback)
                return;
            if (Time.time < _nextIdleSoilCheck)
                return;
            _nextIdleSoilCheck = Time.time + 30f;
            List<Vector3> free = _soil.FreeCells.Where(c => !BadCell(c)).ToList();
            // A sample of the soil is looked at, not every cell.
            int step = Mathf.Max(1, free.Count / IdleSoilSample);
            List<Vector3> cells = free.Where((c, i) => i % step == 0).ToList();
            List<Sapling> stocked = CropBook.All.Where(s => FindSource(station, s.Resource) != null).ToList();
            List<Sapling> open = stocked.Where(s => !AtCropLimit(station, s)).ToList();
            if (open.Count == 0 && stocked.Count > 0)
            {
                // At least three sampled cells with room are needed before the bare soil is
                // reported, so one or two odd cells do not cause a report.
                if (stocked.Any(s => cells.Count(c => FarmIndex.HasSpace(s, c)) >= MinIdleCells))
                    Report("Empty soil, but every crop he has seed for is at its limit (K window: crop limits)");
                return;
            }
            if (open.Count == 0)
            {
                if (CropBook.All.Any(s => cells.Count(c => FarmIndex.HasSpace(s, c)) >= MinIdleCells))
                    Report("Empty soil, but no seeds or vegetables to plant");
                return;
            }
            // If any open kind both fits and grows on some sampled cell, nothing is wrong and
            // nothing is said.
            if (open.Any(s => cells.Any(c => FarmIndex.HasSpace(s, c) && FarmIndex.Grows(s, c))))
                return;
            FarmIndex.NoGrow why = FarmIndex.NoGrow.None;
            Sapling crop = null;
            Vector3 spot = default(Vector3);
            int failing = 0;
            // Kinds with room on the most cells go first, and the first failing cell sets the
            // reason and spot reported. Failures are still counted over every kind.
            foreach (Sapling s in open.OrderByDescending(x => cells.Count(c => FarmIndex.HasSpace(x, c))))
            {
                foreach (Vector3 c in cells)
                {
                    if (!FarmIndex.HasSpace(s, c))
                        continue;
                    FarmIndex.NoGrow reason = FarmIndex.WhyNot(s, c);
                    if (reason == FarmIndex.NoGrow.None)
                        continue;
                    failing++;
                    if (crop == null)
                    {
                        why = reason;
                        crop = s;
                        spot = c;
                    }
                }
            }
            // Fewer than three failing cells across all kinds is not worth reporting.
            if (failing < MinIdleCells || crop == null)
                return;
            string at = string.Format("near {0:0}, {1:0}", spot.x, spot.z);
            string name = Localization.instance.Localize(crop.Piece ? crop.Piece.m_name : crop.Name);
            switch (why)
            {
                case FarmIndex.NoGrow.Roof:
                    Report("Empty soil " + at + " is under a roof or a tree: crops need open sky");
                    return;
                case FarmIndex.NoGrow.NoSupport:
                    Report("Empty soil " + at + ": " + name + " is only planted by a wall or fence, for it to climb");
                    return;
                case FarmIndex.NoGrow.WrongBiome:
                    Report("Empty soil " + at + ": " + name + " doesn't grow in this biome");
                    return;
                case FarmIndex.NoGrow.TooCold:
                    Report("Empty soil " + at + " is too cold for " + name + " (a shield generator over it helps)");
                    return;
                case FarmIndex.NoGrow.TooHot:
                    Report("Empty soil " + at + " is too hot for " + name + " (a shield generator over it helps)");
                    return;
                default:
                    Report("Empty soil " + at + ", but nothing he has will grow there");
                    return;
            }
        }

        /// <summary>The free soil nearest him where the kind grows and has room, in focus first.</summary>
        private Vector3? BestSpot(Sapling s)
        {
            // Soil in focus is preferred. Only when none of it suits the kind is the rest
            // searched.
            Vector3? spot = BestSpot(s, true);
            if (!spot.HasValue)
                return BestSpot(s, false);
            return spot;
        }

        private Vector3? BestSpot(Sapling s, bool focusOnly)
        {
            Vector3? spot = null;
            float best = float.MaxValue;
            foreach (Vector3 c in _soil.FreeCells)
            {
                if (focusOnly && !InFocus(c))
                    continue;
                float dist = Vector3.Distance(c, transform.position);
                if (dist < best && Usable(c) && FarmIndex.Grows(s, c))
                {
                    if (!FarmIndex.HasSpace(s, c))
                    {
                        // Only a kind of the smallest grow radius marks a cell as unfit. A bigger
                        // kind lacking room says nothing about smaller ones.
                        if (s.GrowRadius <= SmallestGrowRadius)
                            NoFit(c);
                        continue;
                    }
                    spot = c;
                    best = dist;
                }
            }
            return spot;
        }

        /// <summary>One stroke: takes seeds out of his hands and sets them into the hoed soil at that spot.</summary>
        private void DoPlant(SorterStation station)
        {
            int planted = 0;
            if (PlantOne(station, _planting, _plantSpot))
                planted++;
            // While he stands there, up to four more go into free soil within his reach, the least-grown
            // kind he still carries enough of first.
            Dictionary<string, int> counts = FarmIndex.FamilyCounts(station.transform.position, Radius);
            // Extra plants follow only if the first one went in, and a stroke sets five at most.
            while (planted > 0 && planted < PlantPerStop)
            {
                Sapling s = _plan.Where(kv => kv.Value > 0 && CountCarried(kv.Key.Resource) >= kv.Key.Amount)
                    .Select(kv => kv.Key)
                    .OrderBy(x => { int n; return counts.TryGetValue(x.Family, out n) ? n : 0; })
                    .FirstOrDefault();
                if (s == null)
                    break;
                Vector3? spot = null;
                float best = float.MaxValue;
                foreach (Vector3 c in _soil.FreeCells)
                {
                    float dist = Vector3.Distance(c, transform.position);
                    // Only soil within 3 m of where he stands counts, so no extra walking is
                    // needed.
                    if (dist <= FarmReach && dist < best && Usable(c) && FarmIndex.Grows(s, c))
                    {
                        if (!FarmIndex.HasSpace(s, c))
                        {
                            if (s.GrowRadius <= SmallestGrowRadius)
                                NoFit(c);
                            continue;
                        }
                        spot = c;
                        best = dist;
                    }
                }
                if (spot.HasValue && PlantOne(station, s, spot.Value))
                {
                    // The family count is raised so the next pick in this stroke sees the plant
                    // just set.
                    if (counts.ContainsKey(s.Family))
                        counts[s.Family]++;
                    planted++;
                    continue;
                }
                break;
            }
            // The pause follows only a stroke that planted something.
            if (planted > 0)
                _pauseUntil = Time.time + 0.4f;
            DecideNext();
        }

        /// <summary>He could not get to the spot. Close enough, he plants from where he stands; otherwise the
        /// spot and the free soil within 2 m of it are skipped for five minutes and the trip goes on.</summary>
        private void PlantUnreachable(string why)
        {
            SorterStation station = Station;
            // Within the same 3 m reach DoPlant uses, he can plant without getting any closer.
            if (station && _planting != null && Vector3.Distance(_plantSpot, transform.position) <= FarmReach)
            {
                DoPlant(station);
                return;
            }
            int skipped = 0;
            foreach (Vector3 c in _soil.FreeCells)
                if (Vector3.Distance(c, _plantSpot) <= BadPatchRadius)
                {
                    // Every free cell within 2 m of the spot is skipped for 300 s, not just the
                    // spot itself.
                    _badCells[c] = Time.time + BadCellSeconds;
                    skipped++;
                }
            // The spot is marked even if it is not in the free list.
            _badCells[_plantSpot] = Time.time + BadCellSeconds;
            // The spot itself always counts as one skipped, even when no free cell lay near it.
            Say(string.Format("{0} going to plant at {1}; skipping {2} spots around it for {3}s", why, _plantSpot, Mathf.Max(1, skipped), BadCellSeconds));
            _planting = null;
            if (!station || !ContinuePlantingTrip(station))
                DecideNext();
        }

        /// <summary>Takes one plant's worth of the kind out of his carry and sets it at the spot. False if he can't.</summary>
        private bool PlantOne(SorterStation station, Sapling s, Vector3 spot)
        {
            if (s == null || CountCarried(s.Resource) < s.Amount || !FarmIndex.CanPlant(s, spot))
                return false;
            _plantSpot = spot;
            int want = s.Amount;
            // The items are copied to a list first because removing stacks while enumerating the
            // inventory would change it underneath the loop.
            foreach (ItemDrop.ItemData item in _carry.Inventory.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == s.Resource).ToList())
            {
                // Seeds can be split across stacks. Each one gives up no more than is still
                // wanted.
                int take = Mathf.Min(want, item.m_stack);
                _carry.Inventory.RemoveItem(item, take);
                want -= take;
                if (want <= 0)
                    break;
            }
            // The carry is saved once, after all the removals.
            _carry.Save();
            // The crop goes in under his hands, credited to whoever built the station.
            Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            GameObject plant = Object.Instantiate(s.Prefab, _plantSpot, rot);
            Piece piece = plant.GetComponent<Piece>();
            Piece stationPiece = station.GetComponent<Piece>();
            ZDO zdo = plant.GetComponent<ZNetView>().GetZDO();
            long creator = stationPiece ? stationPiece.GetCreator() : 0L;
            // The creator is only copied when the station has one. A value of 0 leaves the plant
            // with whatever the prefab gives it.
            if (piece && zdo != null && creator != 0L)
            {
                piece.m_creator = creator;
                zdo.Set(ZDOVars.s_creator, creator);
                zdo.Set(ZDOVars.s_creatorIndex, station.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_creatorIndex, 0));
            }
            if (piece)
                piece.m_placeEffect.Create(_plantSpot, rot, plant.transform);
            Say("planted " + s.Name);
            CountStat(station, SorterStation.Stat.Planted, 1);
            int left;
            // The plan is only counted down for kinds it holds, because a plant can also go in
            // outside a planned trip.
            if (_plan.TryGetValue(s, out left))
                _plan[s] = left - 1;
            return true;
        }

        /// <summary>Farm items lying on cultivated ground within the radius, other than those he ignores.</summary>
        private List<ItemDrop> FarmDrops(Vector3 home, float radius)
        {
            List<ItemDrop> all = new List<ItemDrop>();
            foreach (ItemDrop drop in DropScan.Live)
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid())
                    continue;
                if (Ignored(drop))
                    continue;
                if (Vector3.Distance(drop.transform.position, home) > radius)
                    continue;
                if (!CropBook.IsFarmItem(DropScan.Name(drop)))
                    continue;
                if (!FarmIndex.Cultivated(drop.transform.position))
                    continue;
                all.Add(drop);
            }
            return all;
        }

        /// <summary>The nearest of those to him.</summary>
        private ItemDrop FindFarmDrop(Vector3 home, float radius)
        {
            List<ItemDrop> all = FarmDrops(home, radius);
            return all.OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
        }

        /// <summary>Picks the crop he came for and the ripe ones within reach of it, eight at most.</summary>
        private void DoHarvest()
        {
            int picked = 0;
            IEnumerable<Pickable> works = Enumerable.Empty<Pickable>();
            if (_crop)
                works = works.Concat(new[] { _crop });
            // With long reach the extra crops are measured from the target crop rather than from
            // him.
            Vector3 from = _longReach && _crop ? _crop.transform.position : transform.position;
            if (_station)
                works = works.Concat(FarmIndex.Ripe(_station.transform.position, Radius)
                    .Where(c => c != _crop && !Ignored(c) && Vector3.Distance(c.transform.position, from) <= FarmReach)
                    .OrderBy(c => Vector3.Distance(c.transform.position, from)));
            // The target crop comes first, so it always counts toward the eight.
            foreach (Pickable crop in works.Take(HarvestPerStop))
            {
                // Picked through the same path the game uses when you pick one by hand, so the drops and
                // the effects are the game's.
                if (crop && crop.m_nview.IsValid() && !crop.GetPicked())
                {
                    crop.m_nview.InvokeRPC("RPC_Pick", new object[] { 0 });
                    // The soil is marked free again so it can be replanted.
                    _soil.MarkFree(crop.transform.position);
                    picked++;
                }
            }
            if (picked > 0)
            {
                Say($"harvested {picked} crops");
                CountStat(_station, SorterStation.Stat.Harvested, picked);
            }
            // The pause applies whether or not anything was picked.
            _pauseUntil = Time.time + HarvestPause;
            DecideNext();
        }

        /// <summary>True if the item stays in his carry for a job instead of being put away.</summary>
        private bool HeldForJob(SorterStation station, ItemDrop.ItemData item)
        {
            // Flushing everything overrides the job holds, but not items kept in hand or held to
            // bring.
            return KeptInHand(station, item) || HeldForBring(item)
                || (!_flushAll && (_keepForJobs.Contains(ItemClassifier.PrefabName(item))
                    || ShieldFuelWanted(station, item)
                    || FireFuelWanted(station, item)
                    || FeedWanted(station, item)));
        }

        /// <summary>True if a shield generator in reach has room for this item as fuel.</summary>
        private bool ShieldFuelWanted(SorterStation station, ItemDrop.ItemData item)
        {
            // Fuel is only kept while the shield-generator task is on.
            if (!station || !TaskOn(WorkTask.ShieldGenerators))
                return false;
            string prefab = ItemClassifier.PrefabName(item);
            return Shields(station.transform.position, Radius)
                .Any(s => !Ignored(s) && ShieldRoom(s) > 0 && s.m_fuelItems.Any(f => f && f.gameObject.name == prefab));
        }

        /// <summary>True if a fire or torch in reach has room for this item as fuel.</summary>
        private bool FireFuelWanted(SorterStation station, ItemDrop.ItemData item)
        {
            // Either the fires task or the torches task is enough to keep fire fuel.
            if (!station || (!TaskOn(WorkTask.Fires) && !TaskOn(WorkTask.Torches)))
                return false;
            string prefab = ItemClassifier.PrefabName(item);
            return UpkeepIndex.Fires(station.transform.position, Radius)
                .Any(f => !Ignored(f) && UpkeepIndex.FuelRoom(f) > 0 && UpkeepIndex.FuelPrefab(f) == prefab);
        }
    }
}
