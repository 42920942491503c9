using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Upkeep;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// Offers the upkeep jobs around the station: taking food off cooking stations,
        /// fuelling ovens, fires and heaters from what he carries, picking up nest and tap
        /// drops, fetching fuel from stock, and emptying beehives and sap collectors.
        /// </summary>
        private void OfferUpkeep(SorterStation station, HashSet<string> inUse)
        {
            // Any fuel put into inUse by the carried-fuel offers below makes the matching stock
            // fetch further down skip that fuel, so the set has to be filled before those fetch
            // loops run.
            Vector3 home = station.transform.position;
            float radius = Radius;
            OfferRepairs(station);
            OfferShovelling(station);
            OfferShields(station, inUse);
            List<Fireplace> fires = UpkeepIndex.Fires(home, radius).Where(f => !Ignored(f)).ToList();
            List<Beehive> hives = UpkeepIndex.Hives(home, radius).Where(h => !Ignored(h)).ToList();
            List<SapCollector> taps = UpkeepIndex.Taps(home, radius).Where(t => !Ignored(t)).ToList();

            bool spareHands = _carry.Inventory.HaveEmptySlot();
            float breather = ModConfig.DepositSeconds.Value;
            // Each batch of offers is preceded by setting _offerTask to its task kind.
            _offerTask = WorkTask.Cooking;
            foreach (CookingStation cooker in UpkeepIndex.Cookers(home, radius).Where(c => !Ignored(c)))
            {
                int done = UpkeepIndex.Ready(cooker, false);
                int any = UpkeepIndex.Ready(cooker, true);
                if (any != 0)
                {
                    // Finished food outweighs items still cooking, and any finished food adds a
                    // flat 6. Example: with 2 done and 3 on the station, the score is 2 * 1.5 + 6
                    // + 1 * 0.3 = 9.3.
                    Offer($"take {any} off {cooker.m_name}", cooker.transform.position,
                        done * 1.5f + (done > 0 ? 6f : 0f) + (any - done) * 0.3f, 1.5f,
                        () => { SetState(State.TakeFood); _cooker = cooker; }, null);
                }
            }

            // Ovens he can fuel from what he already carries.
            List<CookingStation> ovens = UpkeepIndex.Cookers(home, radius)
                .Where(c => UpkeepIndex.IsOven(c) && !Ignored(c)).ToList();
            _offerTask = WorkTask.OvenFuel;
            foreach (CookingStation oven in ovens)
            {
                string prefab = UpkeepIndex.OvenFuelPrefab(oven);
                int room = UpkeepIndex.OvenFuelRoom(oven);
                int have = CountCarried(prefab);
                if (room > 0 && have > 0)
                {
                    // Marks this fuel as spoken for by what he carries, so the stock fetch loops
                    // skip it and he does not go for more of a fuel he already holds.
                    inUse.Add(prefab);
                    Offer($"fuel {oven.m_name}", oven.transform.position,
                        Mathf.Min(room, have) * 0.4f + UpkeepIndex.OvenUrgency(oven), breather,
                        () => { SetState(State.FuelOven); _cooker = oven; }, null);
                }
            }

            foreach (Fireplace fire in fires)
            {
                string prefab = UpkeepIndex.FuelPrefab(fire);
                int room = UpkeepIndex.FuelRoom(fire);
                int have = CountCarried(prefab);
                if (room > 0 && have > 0)
                {
                    inUse.Add(prefab);
                    _offerTask = IsTorch(fire) ? WorkTask.Torches : WorkTask.Fires;
                    Offer($"refuel {fire.m_name}", fire.transform.position,
                        Mathf.Min(room, have) * 0.4f + FireUrgency(fire),
                        breather, () => { SetState(State.Refuel); _fire = fire; }, null);
                }
            }

            // Heaters fed from what he carries.
            List<Smelter> heaters = Heaters(home, radius);
            _offerTask = WorkTask.HotTubs;
            foreach (Smelter heater in heaters)
            {
                string prefab = SmelterIndex.FuelPrefab(heater);
                int room = HeaterNeed(heater);
                int have = CountCarried(prefab);
                if (room > 0 && have > 0)
                {
                    inUse.Add(prefab);
                    Offer($"fuel {heater.m_name}", SmelterIndex.FuelPoint(heater),
                        Mathf.Min(room, have) * 0.4f + HeaterUrgency(heater),
                        breather, () => StartFeed(heater, prefab), null);
                }
            }

            // Drops and stock fetches need a free slot, while fuelling from carried items does
            // not. spareHands is read once at the top, so this check uses the inventory as it
            // stood before any offer was made.
            if (!spareHands) return;

            List<ItemDrop> drops = new List<ItemDrop>(CoopDrops(station, home, radius));
            ItemDrop tapProduct = FindTapProduct(hives, taps);
            if (tapProduct) drops.Add(tapProduct);
            foreach (ItemDrop drop in drops)
            {
                // Drops of the same kind lying close together count as one trip.
                string prefab = DropScan.Name(drop);
                // The covey is the total stack count of same-prefab drops within FarmScoopRadius
                // of this one, the drop itself included. Every drop still gets its own offer, and
                // each one is scored by the size of its cluster.
                int covey = drops.Where(o => Vector3.Distance(o.transform.position, drop.transform.position) <= FarmScoopRadius
                    && Utils.GetPrefabName(o.gameObject) == prefab).Sum(o => o.m_itemData.m_stack);
                // A drop that is not an egg, not feathers and not a hive's honey item is counted
                // as sap.
                _offerTask = prefab == "ChickenEgg" ? WorkTask.Eggs
                    : prefab == "Feathers" ? WorkTask.Feathers
                    : hives.Any(h => h.m_honeyItem && h.m_honeyItem.gameObject.name == prefab) ? WorkTask.Beehives : WorkTask.SapCollectors;
                Offer($"pick up {covey} {prefab}", drop.transform.position,
                    Mathf.Min(covey, 40) * 0.7f + 0.5f, 0.5f,
                    () => { SetState(State.Collect); _drop = drop; }, null);
            }

            // Fires grouped by fuel, torches apart, so one fetch covers every fire of a group.
            foreach (IGrouping<string, Fireplace> group in fires.Where(f => UpkeepIndex.FuelRoom(f) > 0).GroupBy(f => UpkeepIndex.FuelPrefab(f) + (IsTorch(f) ? "|torch" : "")))
            {
                string fuel = UpkeepIndex.FuelPrefab(group.First());
                // A fuel already offered from the carry is not fetched again from stock this
                // round.
                if (inUse.Contains(fuel)) continue;
                Container src = FindSource(station, fuel);
                if (!src) continue;
                // need covers the room in every fire of the group, so one trip can top them all
                // up.
                int need = group.Sum(UpkeepIndex.FuelRoom);
                // The delivery point is the fire nearest the source chest, so the trip begins at
                // the shortest leg.
                Fireplace fire = group.OrderBy(f => Vector3.Distance(f.transform.position, src.transform.position)).First();
                bool torch = IsTorch(fire);
                _offerTask = torch ? WorkTask.Torches : WorkTask.Fires;
                Offer($"fetch {need} {fuel} for {(torch ? "torches" : "fires")}", src.transform.position,
                    Mathf.Min(need, 40) * 0.2f + group.Max(FireUrgency), breather * 2,
                    () => StartFetch(src, fuel, need), fire.transform.position);
            }

            // Heaters fuelled from stock; those with nothing above the reserve are already left out.
            _offerTask = WorkTask.HotTubs;
            foreach (IGrouping<string, Smelter> group in heaters.Where(h => HeaterNeed(h) > 0).GroupBy(SmelterIndex.FuelPrefab))
            {
                if (inUse.Contains(group.Key)) continue;
                Container src = FindSource(station, group.Key);
                if (!src) continue;
                int need = group.Sum(HeaterNeed);
                Smelter heater = group.OrderBy(h => Vector3.Distance(SmelterIndex.FuelPoint(h), src.transform.position)).First();
                string fuel = group.Key;
                Offer($"fetch {need} {fuel} for {heater.m_name}", src.transform.position,
                    Mathf.Min(need, 40) * 0.2f + group.Max(HeaterUrgency),
                    breather * 2, () => StartFetch(src, fuel, need),
                    SmelterIndex.FuelPoint(heater));
            }

            // Ovens fuelled from stock the same way, one fetch per fuel.
            _offerTask = WorkTask.OvenFuel;
            // Unlike the carried-fuel offers, a stock fetch for an oven also needs OvenUrgency
            // above zero, so ovens with only a little room are left until they need more.
            foreach (IGrouping<string, CookingStation> group in ovens.Where(o => UpkeepIndex.OvenFuelRoom(o) > 0 && UpkeepIndex.OvenUrgency(o) > 0f)
                .GroupBy(UpkeepIndex.OvenFuelPrefab))
            {
                if (inUse.Contains(group.Key)) continue;
                Container src = FindSource(station, group.Key);
                if (!src) continue;
                int need = group.Sum(UpkeepIndex.OvenFuelRoom);
                CookingStation o = group.OrderBy(g => Vector3.Distance(g.transform.position, src.transform.position)).First();
                string fuel = group.Key;
                Offer($"fetch {need} {fuel} for {o.m_name}", src.transform.position,
                    Mathf.Min(need, 40) * 0.2f + group.Max(UpkeepIndex.OvenUrgency),
                    breather * 2, () => StartFetch(src, fuel, need), o.transform.position);
            }

            _offerTask = WorkTask.Beehives;
            foreach (Beehive hive in hives)
            {
                int level = UpkeepIndex.Level(hive);
                if (level > 0)
                {
                    Vector3 point = hive.m_spawnPoint ? hive.m_spawnPoint.position : hive.transform.position;
                    // The level sets the score, plus 1 once the hive is full. Example: level 4
                    // with m_maxHoney 4 scores 4 * 0.5 + 1 = 3.
                    Offer($"empty {hive.m_name}", point, level * 0.5f + (level >= hive.m_maxHoney ? 1f : 0f),
                        1.5f, () => { SetState(State.Extract); _tap = hive; _tapPoint = point; }, null);
                }
            }

            _offerTask = WorkTask.SapCollectors;
            foreach (SapCollector tap in taps)
            {
                int level = UpkeepIndex.Level(tap);
                if (level > 0)
                {
                    Vector3 point = tap.m_spawnPoint ? tap.m_spawnPoint.position : tap.transform.position;
                    Offer($"empty {tap.m_name}", point, level * 0.5f + (level >= tap.m_maxLevel ? 1f : 0f),
                        1.5f, () => { SetState(State.Extract); _tap = tap; _tapPoint = point; }, null);
                }
            }
        }

        /// <summary>
        /// Torches and sconces, told apart from other fires by their prefab name.
        /// </summary>
        private static bool IsTorch(Fireplace f)
        {
            // The name is matched in lower case, so "Torch" and "torch" in a prefab name are
            // treated the same.
            string prefab = Utils.GetPrefabName(f.gameObject).ToLowerInvariant();
            return prefab.Contains("torch") || prefab.Contains("sconce");
        }

        /// <summary>
        /// Heaters in range, leaving out those whose fuel has nothing above the station's
        /// reserve, and saying so now and then.
        /// </summary>
        private List<Smelter> Heaters(Vector3 home, float radius)
        {
            List<Smelter> heaters = SmelterIndex.Near(home, radius).Where(s => SmelterIndex.IsHeater(s) && !Ignored(s)).ToList();
            // Carried fuel counts toward the spare, so a heater is fenced off only when stock plus
            // carry is at or below the station's reserve.
            List<Smelter> fenced = heaters.Where(s => HeaterFuelSpare(SmelterIndex.FuelPrefab(s)) <= 0).ToList();
            if (fenced.Count > 0 && Time.time >= _nextReserveNote)
            {
                // The note is throttled to once every 180 s, because this list is rebuilt
                // each time offers are made.
                _nextReserveNote = Time.time + 180f;
                Say($"leaving {string.Join(", ", fenced.Select(h => h.m_name).Distinct().ToArray())} alone: no {string.Join(", ", fenced.Select(SmelterIndex.FuelPrefab).Distinct().ToArray())} above the nest's reserve");
            }
            return heaters.Except(fenced).ToList();
        }

        /// <summary>
        /// Headroom above the station's reserve for a fuel, carried counted in. MaxValue where
        /// there is no station or no fuel.
        /// </summary>
        private int HeaterFuelSpare(string fuel)
        {
            // With no station or no fuel name, MaxValue means the reserve never fences a heater
            // off.
            return _station && fuel != null
                ? _station.StockOf(fuel) + CountCarried(fuel) - _station.HeaterReserve(fuel)
                : int.MaxValue;
        }

        /// <summary>
        /// 4 for a heater nearly out, 2 when at least half its fill is wanted, else 0.
        /// </summary>
        private float HeaterUrgency(Smelter s)
        {
            return HeaterNeed(s) <= 0 ? 0f
                : s.GetFuel() < 1f ? 4f
                : HeaterNeed(s) >= HeaterFull(s) * 0.5f ? 2f : 0f;
        }

        /// <summary>
        /// The level a heater is kept at: the station's fill setting for ice, capped at the
        /// hopper, otherwise the hopper's full amount.
        /// </summary>
        private float HeaterFull(Smelter s)
        {
            string fuel = SmelterIndex.FuelPrefab(s);
            // Only Ice uses the station's fill setting. Any other fuel gets -1, which means the
            // hopper's full amount.
            int set = _station && fuel == "Ice" ? _station.HeaterFillSet(fuel) : -1;
            return set >= 0 ? Mathf.Min(set, s.m_maxFuel) : s.m_maxFuel;
        }

        /// <summary>
        /// How much fuel a heater wants to reach its kept level, never more than it takes.
        /// </summary>
        private int HeaterNeed(Smelter s)
        {
            // Example: HeaterFull 10 and GetFuel 6.5 gives floor(3.5) = 3, then the smaller of
            // that and FuelNeed. The result is never below 0, even when fuel sits above the kept
            // level.
            return Mathf.Min(SmelterIndex.FuelNeed(s), Mathf.Max(0, Mathf.FloorToInt(HeaterFull(s) - s.GetFuel())));
        }

        /// <summary>
        /// 4 for an empty fire, 2 for a low one, else 0.
        /// </summary>
        private static float FireUrgency(Fireplace f)
        {
            // Room equal to or above m_maxFuel means the fire holds no fuel at all.
            return UpkeepIndex.FuelRoom(f) >= f.m_maxFuel ? 4f : UpkeepIndex.Low(f) ? 2f : 0f;
        }

        /// <summary>
        /// The nearest live drop lying at a hive's or tap's spawn point and matching what it gives.
        /// </summary>
        private ItemDrop FindTapProduct(List<Beehive> hives, List<SapCollector> taps)
        {
            List<KeyValuePair<Vector3, string>> spawns = new List<KeyValuePair<Vector3, string>>();
            foreach (Beehive h in hives)
                spawns.Add(new KeyValuePair<Vector3, string>(
                    h.m_spawnPoint ? h.m_spawnPoint.position : h.transform.position,
                    h.m_honeyItem.gameObject.name));
            foreach (SapCollector t in taps)
                spawns.Add(new KeyValuePair<Vector3, string>(
                    t.m_spawnPoint ? t.m_spawnPoint.position : t.transform.position,
                    t.m_spawnItem.gameObject.name));
            if (spawns.Count == 0) return null;

            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (ItemDrop drop in DropScan.Live)
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid() || Ignored(drop)) continue;
                string prefab = DropScan.Name(drop);
                // Only a drop of the matching product lying within 2.5 of a spawn point counts as
                // a hive's or tap's output. Anything else on the ground is ignored.
                if (!spawns.Any(s => s.Value == prefab && Vector3.Distance(drop.transform.position, s.Key) <= ProductRadius)) continue;
                // Among matching drops, the one nearest the worker wins, not the one nearest the
                // spawn point.
                float d = Vector3.Distance(drop.transform.position, transform.position);
                if (d < bestDist) { best = drop; bestDist = d; }
            }
            return best;
        }

        /// <summary>
        /// Puts carried fuel of the fire's kind into it, up to the room it has.
        /// </summary>
        private void DoRefuel()
        {
            if (!_fire || !_fire.m_nview.IsValid())
            {
                DecideNext();
                return;
            }

            string fuel = UpkeepIndex.FuelPrefab(_fire);
            int need = UpkeepIndex.FuelRoom(_fire);
            int added = 0;

            // ToList takes a snapshot because RemoveItem changes the inventory while the loop
            // runs.
            foreach (ItemDrop.ItemData item in _carry.Inventory.GetAllItems()
                         .Where(i => ItemClassifier.PrefabName(i) == fuel).ToList())
            {
                while (added < need && item.m_stack > 0)
                {
                    // A failed removal ends this stack's loop, so it cannot spin forever on an
                    // item that will not leave the inventory.
                    if (!_carry.Inventory.RemoveItem(item, 1)) break;
                    // One fuel item is sent per call, so the number of calls equals the number of
                    // items removed.
                    _fire.m_nview.InvokeRPC("RPC_AddFuel");
                    added++;
                }
                if (added >= need) break;
            }

            // The carry is saved once, after all removals, including when nothing was added.
            _carry.Save();
            Say($"added {added} {fuel} to {_fire.m_name}");
            CountStat(_station, SorterStation.Stat.Fed, added);
            _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
            DecideNext();
        }

        /// <summary>
        /// Puts carried fuel of the oven's kind into it, up to the room it has.
        /// </summary>
        private void DoFuelOven()
        {
            if (!_cooker || !_cooker.m_nview.IsValid() || !UpkeepIndex.IsOven(_cooker))
            {
                DecideNext();
                return;
            }

            string fuel = UpkeepIndex.OvenFuelPrefab(_cooker);
            int need = UpkeepIndex.OvenFuelRoom(_cooker);
            int added = 0;

            foreach (ItemDrop.ItemData item in _carry.Inventory.GetAllItems()
                         .Where(i => ItemClassifier.PrefabName(i) == fuel).ToList())
            {
                while (added < need && item.m_stack > 0)
                {
                    // A failed removal ends this stack's loop, so it cannot spin forever.
                    if (!_carry.Inventory.RemoveItem(item, 1)) break;
                    _cooker.m_nview.InvokeRPC("RPC_AddFuel");
                    added++;
                }
                if (added >= need) break;
            }

            _carry.Save();
            Say($"added {added} {fuel} to {_cooker.m_name}");
            CountStat(_station, SorterStation.Stat.Fed, added);
            _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
            DecideNext();
        }

        private void DoTakeFood()
        {
            if (!_cooker || !_cooker.m_nview.IsValid())
            {
                DecideNext();
                return;
            }
            // Counted before pulling, one item removed per call.
            int n = UpkeepIndex.Ready(_cooker, true);
            for (int i = 0; i < n; i++)
                _cooker.m_nview.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
            if (n > 0)
            {
                Say($"took {n} off {_cooker.m_name}");
                CountStat(_station, SorterStation.Stat.Fed, n);
            }
            _pauseUntil = Time.time + 1.5f;
            DecideNext();
        }

        private void DoExtract()
        {
            ZNetView nv = _tap ? _tap.GetComponent<ZNetView>() : null;
            if (nv && nv.IsValid())
            {
                nv.InvokeRPC("RPC_Extract");
                // _tap holds either a Beehive or a SapCollector, so the non-Beehive branch casts
                // to SapCollector.
                Say($"emptied {(_tap is Beehive ? (_tap as Beehive).m_name : (_tap as SapCollector).m_name)}");
            }
            _pauseUntil = Time.time + 1.5f;
            DecideNext();
        }

        /// <summary>
        /// One stroke of the hoe's raise-ground piece, placed at the given point. The piece is
        /// looked up once; missing, nothing is raised.
        /// </summary>
        private void Raise(Vector3 at)
        {
            // The flag is set even when no piece is found, so the lookup is never retried. It
            // waits only until ObjectDB exists.
            if (!_raiseLooked && ObjectDB.instance)
            {
                _raiseLooked = true;
                ItemDrop hoe = ObjectDB.instance.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>();
                // The first hoe piece whose TerrainOp raises by a positive delta is taken as the
                // raise-ground piece.
                _raisePrefab = hoe?.m_itemData.m_shared.m_buildPieces?.m_pieces
                    .FirstOrDefault(p => p && p.GetComponent<TerrainOp>() is TerrainOp op
                        && op.m_settings.m_raise && op.m_settings.m_raiseDelta > 0f);
                Plugin.Log.LogInfo(_raisePrefab
                    ? "Earth wall: raising with " + _raisePrefab.name
                    : "Earth wall: no raise-ground piece on the hoe found");
            }
            if (_raisePrefab) Instantiate(_raisePrefab, at, Quaternion.identity);
        }

        /// <summary>
        /// Strolls to a spot about the base, held for up to 25 seconds, then lingers there
        /// 5 to 15 seconds before picking the next.
        /// </summary>
        private void IdleWander(float dt, SorterStation station)
        {
            if (Time.time < _lingerUntil)
            {
                StopMoving();
                NoteDoing("taking a stroll, looking about");
                return;
            }
            // A new spot is chosen when there is none or when 25 seconds have passed without
            // reaching it, so an unreachable spot does not hold him forever.
            if (_strollTo == null || Time.time > _strollUntil)
            {
                _strollTo = StrollSpot(station);
                _strollUntil = Time.time + 25f;
            }
            NoteDoing("taking a stroll round the base");
            if (MoveTo(dt, _strollTo.Value, 1.5f, false))
            {
                // Clearing the spot makes the next call after lingering pick a fresh one.
                _strollTo = null;
                _lingerUntil = Time.time + UnityEngine.Random.Range(5f, 15f);
                StopMoving();
            }
        }
    }
}
