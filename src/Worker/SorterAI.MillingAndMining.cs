/*
 * Milling and mining jobs for the sorter worker, built on the shared carry inventory, station
 * limits and the mill, rock and drop indexes. The Offer paths post candidate jobs, each with a
 * position, two numbers that grow with the job's size, a start callback and sometimes a follow-on
 * point, and each is tagged through _offerTask so TakeBestJob can pick one. The Mill* paths skip
 * the offer round: they start the first job that fits, set the state and return true, or return
 * false. Mining passes also keep time-based state, expiring fell sites and a one-minute note
 * clock, and UpdateIdleMining runs them only on ticks after the idle wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Upkeep;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// Runs in three phases: feeding carried items into mills, collecting mill output (only
        /// when room is true), then fetching inputs from chests. Every prefab offered for feeding
        /// goes into inUse, so the fetch phase never offers to fetch it as well.
        /// </summary>
        private void OfferMillJobs(SorterStation station, HashSet<string> inUse, bool room)
        {
            var mills = Mills(station);
            if (mills.Count == 0) return;
            float td = ModConfig.DepositSeconds.Value;

            // Stacks are folded into distinct prefab names, so a kind split over several stacks is
            // weighed once against its full carried count.
            foreach (string prefab in _carry.Inventory.GetAllItems().Select(ItemClassifier.PrefabName).Distinct().ToList())
            {
                int held = CountCarried(prefab);
                if (!AllSpare(station, prefab, held)) continue;
                foreach (Smelter mill in mills.Where(m => SmelterIndex.Accepts(m, prefab) && SmelterIndex.OreRoom(m) > 0))
                {
                    inUse.Add(prefab);
                    _offerTask = MillTask(mill);
                    // One offer per accepting mill with room. The first number is capped by that
                    // mill's room: 10 held and room 4 give 4 * 0.3 + 0.5 = 1.7.
                    Offer($"{prefab} into {mill.m_name}", SmelterIndex.OrePoint(mill),
                        Mathf.Min(held, SmelterIndex.OreRoom(mill)) * 0.3f + 0.5f, td, () => StartFeed(mill, prefab));
                }
            }

            if (!room) return;
            foreach (Smelter mill in mills)
            {
                var drops = OutputDropsNear(mill);
                int piled = drops.Sum(d => d.m_itemData.m_stack);
                // A ground pile is offered once it reaches MillBatch, or at any size when the
                // mill's queue is empty, so leftovers are not stranded.
                if (drops.Count > 0 && (piled >= MillBatch || mill.GetQueueSize() == 0))
                {
                    var first = drops.OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).First();
                    _offerTask = MillTask(mill);
                    // The first number is capped at 40 items: 60 piled gives 40 * 0.5 + 0.3 =
                    // 20.3. The second rises by 0.1 per separate drop, starting from 0.5.
                    Offer($"pick up {piled} {Utils.GetPrefabName(first.gameObject)}", first.transform.position, Mathf.Min(piled, 40) * 0.5f + 0.3f, 0.5f + drops.Count * 0.1f,
                        () => { SetState(State.Collect); _drop = first; });
                }

                // Output still held inside the mill is offered separately from output already
                // dropped on the ground.
                int held = SmelterIndex.HeldOutput(mill);
                if (held > 0)
                {
                    _offerTask = MillTask(mill);
                    Offer($"empty {mill.m_name}", SmelterIndex.OutputPoint(mill), held * 0.5f + 0.5f, 1.5f,
                        () => { SetState(State.Empty); _smelter = mill; });
                }
            }

            // Free ore room is summed per input across every mill with room: one input accepted by
            // two mills with room 5 and 8 gets 13.
            var inputRoom = new Dictionary<string, int>();
            foreach (var mill in mills.Where(m => SmelterIndex.OreRoom(m) > 0))
                foreach (var input in SmelterIndex.Inputs(mill))
                    inputRoom[input] = inputRoom.TryGetValue(input, out int n) ? n + SmelterIndex.OreRoom(mill) : SmelterIndex.OreRoom(mill);
            foreach (var kv in inputRoom)
                if (!inUse.Contains(kv.Key))
                {
                    int amount = Mathf.Min(kv.Value, SpareForMilling(station, kv.Key));
                    if (amount <= 0) continue;
                    bool idle = mills.Any(m => SmelterIndex.Accepts(m, kv.Key) && m.GetQueueSize() == 0);
                    // A fetch smaller than MillBatch is only offered when some mill that accepts
                    // the input has an empty queue.
                    if (amount < MillBatch && !idle) continue;
                    var src = FindSource(station, kv.Key);
                    if (!src) continue;
                    string input = kv.Key;
                    // The offer aims at the mill closest to the source chest; then is that
                    // mill's ore point, where the fetched items end up.
                    Smelter mill = mills.Where(m => SmelterIndex.Accepts(m, input) && SmelterIndex.OreRoom(m) > 0)
                        .OrderBy(m => Vector3.Distance(SmelterIndex.OrePoint(m), src.transform.position)).First();
                    _offerTask = MillTask(mill);
                    // The offer stands at the source chest, and then sends the worker on to the
                    // chosen mill's ore point.
                    Offer($"fetch {amount} {input} for {mill.m_name}", src.transform.position,
                        Mathf.Min(amount, 40) * 0.1f + 0.3f, td * 2f,
                        () => StartFetch(src, input, amount),
                        then: SmelterIndex.OrePoint(mill));
                }
        }

        /// <summary>
        /// Takes the first carried item that can be spared and has an accepting mill with room, and
        /// starts feeding the nearest such mill by ore point. It stops after one item.
        /// </summary>
        private bool MillHands(SorterStation station)
        {
            var mills = Mills(station);
            foreach (ItemDrop.ItemData item in _carry.Inventory.GetAllItems())
            {
                string prefab = ItemClassifier.PrefabName(item);
                if (!AllSpare(station, prefab, CountCarried(prefab))) continue;

                Smelter mill = Nearest(mills.Where(m => SmelterIndex.Accepts(m, prefab) && SmelterIndex.OreRoom(m) > 0), SmelterIndex.OrePoint);
                if (!mill) continue;

                StartFeed(mill, prefab);
                return true;
            }
            return false;
        }

        private bool MillOutput(SorterStation station)
        {
            var mills = Mills(station);
            // Ground output of at least MillBatch comes first; only without such a drop is output
            // still held in a mill emptied.
            ItemDrop drop = FindOutputDrop(mills, MillBatch);
            if (drop)
            {
                SetState(State.Collect);
                _drop = drop;
                return true;
            }
            Smelter mill = Nearest(mills.Where(m => SmelterIndex.HeldOutput(m) > 0), SmelterIndex.OutputPoint);
            if (!mill) return false;

            SetState(State.Empty);
            _smelter = mill;
            return true;
        }

        private bool MillFetch(SorterStation station)
        {
            foreach (Smelter mill in Mills(station).Where(m => SmelterIndex.OreRoom(m) > 0))
                foreach (string input in SmelterIndex.Inputs(mill))
                {
                    int amount = Mathf.Min(SmelterIndex.OreRoom(mill), SpareForMilling(station, input));
                    // The && binds tighter than ||. A mill is skipped when nothing can be spared,
                    // or when the amount is under MillBatch while that mill still has a queue.
                    // Unlike the offer phase, room here is counted per mill, not summed.
                    if (amount <= 0 || amount < MillBatch && mill.GetQueueSize() > 0) continue;
                    Container src = FindSource(station, input);
                    if (!src) continue;
                    StartFetch(src, input, amount);
                    return true;
                }
            return false;
        }

        // ------------------------------------------------------------------
        // Mining
        // ------------------------------------------------------------------
        private float MineRadius => Mathf.Max(Radius, Num(SorterStation.Num.MineRadius));

        private void OfferMining(SorterStation station)
        {
            // With mining switched off, no mining offers are made at all.
            if (!TaskOn(WorkTask.Mining)) return;
            Vector3 home = station.transform.position;
            float radius = MineRadius;
            var inRange = RockIndex.Rocks(home, radius);
            _offerTask = WorkTask.Mining;

            // Stacks lying around on the ground: ore someone left, or the lump
            // that just fell off a rock. One per pass.
            _fellSites.RemoveAll(s => Time.time > s.Value);
            // A loose mineral is offered only with a free slot and before a full trip of ore is
            // carried. Only the best-ranked drop is offered.
            if (_carry.Inventory.HaveEmptySlot() && OreBonus() <= 0)
            {
                var want = new Dictionary<string, bool>();
                ItemDrop first = DropScan.Live.Where(d => NeededMineral(d, station, home, radius, RockIndex.Materials, want))
                    .OrderBy(d => FetchRank(d, home)).FirstOrDefault();
                if (first) { Offer($"pick up {DropScan.Name(first)}", first.transform.position, 3f, 0.5f, () => FetchMineral(first, home)); }
            }
            // At most the three nearest ground pickables are offered. A plant is skipped once the
            // station's stock for its group, summed over all members, reaches that group's mine
            // limit.
            foreach (Pickable plant in FarmIndex.All(home, radius).Where(OnTheGround).OrderBy(p => Vector3.Distance(p.transform.position, home)).Take(3))
            {
                string prefab = plant.m_itemPrefab.name;
                if (RockIndex.Members(RockIndex.GroupOf(prefab)).Sum(m => CountStock(station, m)) >= station.MineLimit(RockIndex.GroupOf(prefab))) continue;
                if (!_carry.Inventory.HaveEmptySlot()) break;
                _offerTask = WorkTask.Mining;
                Offer($"pick up {prefab} off the ground", plant.transform.position, 1.2f, 0.5f, () => FetchPlant(plant, home));
            }

            if (!_carry.Inventory.HaveEmptySlot()) return;
            if (OreBonus() > 0) return;
            var wanted = new Dictionary<string, bool>();    // ore -> still wanted (false: at its limit)
            // Each material counts as wanted while stock plus carried, summed over its group,
            // stays under the limit: with limit 50, 30 in stock and 25 carried give 55, so it is
            // at its limit.
            foreach (string m in inRange.SelectMany(RockIndex.MaterialsOf).Distinct())
                wanted[m] = RockIndex.Members(m).Sum(x => CountStock(station, x) + CountCarried(x)) < station.MineLimit(m);
            int frozenNear = inRange.Count(r => r.ThrowZone(home));
            var giving = inRange.Where(r => r.ThrowZone(home)).ToList();
            // Only rocks in the throw zone that give something still wanted and have less than a
            // full trip of ore lying beside them count; stone-only rocks sort last, then nearest
            // first, capped at eight to bound the reachability checks below.
            var inside = inRange.Where(r => r.ThrowZone(home) && RockIndex.MaterialsOf(r).Any(m => wanted[m])).Where(r => OreLyingAt(r.transform.position) < OreTrip)
                .OrderBy(r => GivesOnlyStone(r) ? 1 : 0).ThenBy(r => Vector3.Distance(r.transform.position, home)).Take(8).ToList();
            int cantReach = 0;
            string cantReachOne = "";
            Component rockTarget = null;
            foreach (Component rock in inside)
            {
                // Candidate standing points are the approach point and the rock itself. When Aim
                // succeeds, the aimed hit point goes between them. The rock is taken if any of
                // them is not TooFar from home.
                var stood = new List<Vector3> { RockIndex.Approach(rock, home), rock.transform.position };
                var aimed = new HitData();
                if (RockIndex.Aim(rock, home, aimed)) stood.Insert(1, aimed.m_point);
                if (stood.Any(p => !p.TooFar(home)))
                {
                    rockTarget = rock;
                    break;
                }
                cantReach++;
                // The sample text is built only when a note is due, and the last unreachable rock
                // checked is the one kept.
                if (Time.time >= _nextMineNote) cantReachOne = Utils.GetPrefabName(rock.gameObject) + " (tried " + string.Join(" ", stood.Select(s => s.ToString("F0")).ToArray()) + ")";
            }
            // Otherwise an empty mining pass is indistinguishable from "not
            // asked twice": one line, every minute, however long it lasts and
            // whatever the knobs say.
            if (!rockTarget && Time.time >= _nextMineNote)
            {
                // This rate-limits the note to once a minute. Only the first cause that matches is
                // reported, but Say always gives the full tally.
                _nextMineNote = Time.time + 60;
                var atLimit = wanted.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
                if (inRange.Count == 0) Report($"Mining: no rocks or ore within {radius:0} m of the nest");
                else if (inside.Count == 0 && frozenNear > 0 && wanted.Any(kv => kv.Value)) Report($"Mining: {frozenNear} rocks left alone for a while after he couldn't get at them");
                else if (inside.Count == 0 && atLimit.Count > 0) Report($"Mining: everything the rocks here give is at its limit ({string.Join(", ", atLimit.Select(ItemName).ToArray())}) (K window: mining limits)");
                else if (cantReach > 0) Report($"Mining: {cantReach} rocks he can't get to (no way to stand beside them)");
                Say($"nothing to mine: {inRange.Count} rocks in {radius:0} m, {inside.Count} give something wanted ({string.Join(", ", wanted.Select(kv => kv.Key + (kv.Value ? " wanted" : " at limit")).ToArray())}), {cantReach} can't reach {cantReachOne}, {frozenNear} left alone for now (gave up lately)");
            }
            if (!rockTarget) return;

            Component stepTarget = giving.Contains(rockTarget) ? null : giving.FirstOrDefault(r => r.ThrowZone(rockTarget.transform.position));
            // The approach point is worked out from the worker's own position, not from home.
            Offer($"mine {Utils.GetPrefabName(rockTarget.gameObject)}", RockIndex.Approach(rockTarget, transform.position), 2f, 8f,
                () => SwingAt(rockTarget, stepTarget));
        }
        
        // One lump a trip is not a job worth walking back to the base for: fetching
        // ore is only worth it once there is enough to work with.
        private int OreTrip => OreBatch * Mathf.Clamp(ModConfig.CarryStacks.Value - 1, 1, 3);
        
        // A rock that only ever gives stone is last in line.
        private static bool GivesOnlyStone(Component r) => RockIndex.MaterialsOf(r).All(m => m == "Stone");
        
        // Whether a point lies by a rock, or by a place a rock was knocked down lately.
        private bool NearMining(Vector3 p, List<Component> rocks)
        {
            // A point counts if it is within 15 m of a recent fell site or within 20 m of any of
            // the given rocks.
            return _fellSites.Any(s => Vector3.Distance(s.Key, p) <= 15f) ||
                   rocks.Any(r => Vector3.Distance(r.transform.position, p) <= 20f);
        }

        // What is lying by the rock, per ore, biggest pile wins. Only rock
        // materials other than stone count, and only those with a mining limit.
        private int OreLyingAt(Vector3 at)
        {
            // Without a station there are no limits to check, so the result is 0. Drops must be
            // live, within 15 m, not ignored and not in water.
            SorterStation station = Station;
            if (!station) return 0;
            // Stacks are summed per ore group and the largest group wins. With tiers of one group
            // at 10 and 5 and another ore at 8, the result is 15. DefaultIfEmpty gives 0 when
            // nothing matches.
            return DropScan.Live
                .Where(d => d && d.m_nview && d.m_nview.IsValid() && Vector3.Distance(d.transform.position, at) <= 15f
                            && !Ignored(d) && !Placement.InWater(d.transform.position))
                .Select(d => new { Item = DropScan.Name(d), d.m_itemData.m_stack })
                .Where(x => RockIndex.Materials.Contains(x.Item) && x.Item != "Stone"
                            && station.MineLimit(RockIndex.GroupOf(x.Item)) > 0)
                // The tiers of one ore are one class of thing, not two.
                .GroupBy(x => RockIndex.GroupOf(x.Item))
                .Select(g => g.Sum(x => x.m_stack))
                .DefaultIfEmpty(0).Max();
        }

        // A bonus for heading back once he carries a full trip of any one ore.
        private float OreBonus()
        {
            // Stone is left out. The bonus is 3 as soon as the carried total of any one ore group
            // reaches OreTrip. OreTrip is OreBatch times CarryStacks − 1, clamped to the range 1
            // to 3. So 4 carry stacks give three batches, and 1 carry stack gives one batch.
            bool some = RockIndex.Materials.Where(m => m != "Stone").Select(RockIndex.GroupOf).Distinct()
                .Any(g => RockIndex.Members(g).Sum(CountCarried) >= OreTrip);
            return some ? 3f : 0f;
        }

        private void UpdateIdleMining(float dt, SorterStation station, bool tick)
        {
            // Wandering runs on every call. Offers are built only on a tick, and only once
            // IdleWait has passed since the state began.
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;

            OfferMining(station);
            OfferDelivery(station, null, OreBonus());
            // When no offered job is taken, the worker falls back to plain Idle.
            if (!TakeBestJob()) SetState(State.Idle);
        }

        // A station setting, or its default when there is no station.
        private int Num(SorterStation.Num n) => _station ? _station.Number(n) : SorterStation.Nums[n].Default();

        // A chest he is standing at that holds the item: the station's own, or
        // one with the given label.
        private Container SourceAtHand(SorterStation station, string prefab, string catId)
        {
            // The station's own chest needs no label. Other chests must be at hand, not
            // blacklisted, hold the item and carry exactly the given label, never "work_orders".
            // The nearest one to the worker wins.
            if (Near(station.Container) && Holds(station.Container, prefab)) return station.Container;
            return ChestIndex.Labelled(station.transform.position, Radius).Where(c => Near(c) && !ChestIndex.IsBlacklisted(c)
                && Holds(c, prefab) && ChestLabel.Get(c) == catId && catId != "work_orders").OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                .FirstOrDefault();
        }

        /// <summary>
        /// At hand is measured to the chest's outline, not its centre, so large chests count from
        /// any side.
        /// </summary>
        private bool Near(Container c) => c && DistanceToOutline(c) <= AtHandDistance;

        // Whether an item in his hands is meant for a job he has on.
        private bool MeantForAJob(SorterStation station, ItemDrop.ItemData item)
        {
            string prefab = ItemClassifier.PrefabName(item);
            // These are unconditional keeps. While feeding, every carried item counts as meant for
            // a job.
            if (prefab == _fetchPrefab || KeptInHand(station, item) || _feeding || _keepForJobs.Contains(prefab)) return true;
            if (_plan.Keys.Any(s => s.Resource == prefab)) return true;           // a sapling's resource
            Vector3 p = station.transform.position; float r = Radius;
            SorterStation.Mode mode = station.CurrentMode;
            // Custom mode turns on every mode's check below.
            bool any = mode == SorterStation.Mode.Custom;
            // In smelting mode, this looks at smelters that are neither mills nor heaters,
            // matching the item as an input or as fuel.
            if ((mode == SorterStation.Mode.Smelting || any) && SmelterIndex.Near(p, r).Any(s => !SmelterIndex.IsMill(s) && !SmelterIndex.IsHeater(s) && (SmelterIndex.Accepts(s, prefab) || SmelterIndex.FuelPrefab(s) == prefab))) return true;
            // In farming mode, only mills are checked, and only for their inputs.
            if ((mode == SorterStation.Mode.Farming || any) && SmelterIndex.Near(p, r).Any(s => SmelterIndex.IsMill(s) && SmelterIndex.Accepts(s, prefab))) return true;
            // In upkeep mode, the item counts if it fuels a fire, a heater or an oven, or if it is
            // fuel for a shield that still has room.
            if (mode == SorterStation.Mode.Upkeep || any)
                if (UpkeepIndex.Fires(p, r).Any(f => UpkeepIndex.FuelPrefab(f) == prefab) ||
                    SmelterIndex.Near(p, r).Any(s => SmelterIndex.IsHeater(s) && SmelterIndex.FuelPrefab(s) == prefab) ||
                    UpkeepIndex.Cookers(p, r).Any(o => UpkeepIndex.IsOven(o) && UpkeepIndex.OvenFuelPrefab(o) == prefab) ||
                    Shields(p, r).Any(s => ShieldRoom(s) > 0 && s.m_fuelItems.Any(f => f && f.gameObject.name == prefab))) return true;
            return false;
        }
    }
}
