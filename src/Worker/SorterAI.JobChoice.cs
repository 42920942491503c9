/*
 * Builds and picks the worker's next job. Offer methods such as OfferDelivery and OfferKits add
 * priced offers to the shared _jobs list. TakeBestJob then filters that list by the station mode's
 * priority tier, by claims and by danger, prices what is left as value per estimated second, and
 * starts the winner. The list is cleared after each decision. StartFlush empties his hands when
 * there is nothing to do or the shift changes. ApplyMachineCaps shares its capped-machine set with
 * SmelterIndex, and UpdateMeter logs walking statistics once every MeterSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using BepInEx.Configuration;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        private void OfferDelivery(SorterStation station, ICollection<string> inUse = null, float bonus = 0f)
        {
            // _keepForJobs is replaced on every call: it becomes a copy of inUse, or an empty set
            // when inUse is null.
            _keepForJobs = inUse == null ? new HashSet<string>() : new HashSet<string>(inUse);
            var items = Deliverable(station, inUse);
            if (items.Count == 0)
            {
                return;
            }
            // Value climbs with the square of Fullness, so a fuller carry outbids other work. For
            // example, Fullness 0.5 gives 0.5 + 8 × 0.25 = 2.5 plus the bonus, and a carry with no
            // empty slot adds 20, for 22.5.
            var value = 0.5f + 8f * Fullness * Fullness + bonus;
            if (!_carry.Inventory.HaveEmptySlot())
            {
                value += 20f;
            }

            var sp = station.transform.position;
            var radius = Radius;
            Container target = null;
            var best = float.MaxValue;
            // Each item is matched to a chest within Radius of the station, and the target is
            // whichever of those chests lies nearest the worker.
            foreach (var item in items)
            {
                var c = ChestIndex.FindTarget(ItemClassifier.Classify(item), item,
                    sp, radius, transform.position, Strict);
                if (c)
                {
                    var d = Vector3.Distance(c.transform.position, transform.position);
                    if (d < best) { target = c; best = d; }
                }
            }
            // no chest takes any of it: the nest keeps it, if it has room
            if (!target)
            {
                var nest = station.Container ? station.Container.GetInventory() : null;
                // Giving up needs both conditions: no chest takes anything, and the nest is either
                // missing or has no room for even one unit of any item.
                if (nest == null || !items.Any(i => nest.CanAddItem(i, 1)))
                {
                    if (Time.time >= _nextNowhereNote)
                    {
                        // The warning is rate-limited to once every 60 seconds. It names at most
                        // three distinct localized item names.
                        _nextNowhereNote = Time.time + 60f;
                        var names = string.Join(", ", items.Select(i => Localization.instance.Localize(i.m_shared.m_name))
                            .Distinct().Take(3).ToArray());
                        Say($"nowhere to put {names}: no chest with room, and the nest is full");
                        Report($"Nowhere to put {names}: its chests and the nest are full");
                    }
                    return;
                }
            }
            // to the nearest chest that takes something, else back to the nest
            var goal = target ? target.transform.position : station.SpawnPosition;
            var print = $"deliver {items.Sum(i => i.m_stack)} items";
            Offer(print, goal, value, ModConfig.DepositSeconds.Value, () => SetState(State.Plan));
            // The entry at the end of _jobs is flagged as a delivery. Delivery entries escape the
            // priority-tier and claim filters in TakeBestJob, and the piggyback filter drops them.
            if (_jobs.Count > 0)
            {
                _jobs[_jobs.Count - 1].Delivery = true;
            }
        }

        /// <summary>
        /// Returns true when he now has something to do, either a started job or a flush, and false
        /// otherwise. Every path that reaches a decision clears _jobs, so offers never carry over
        /// to the next call.
        /// </summary>
        private bool TakeBestJob()
        {
            if (_departing)
            {
                _jobs.Clear();
                return false;
            }

            if (BringNext())
            {
                _jobs.Clear();
                return true;
            }

            OfferRecover();

            // piggyback: a stop that turned up more to deliver - same stop, within 4 m of it
            if (_piggyback)
            {
                var here = _piggyback.transform.position;
                // On a piggyback stop, deliveries are dropped and so is any job whose site lies
                // more than 4 m from that stop.
                _jobs.RemoveAll(j => j.Delivery || Vector3.Distance(j.At, here) > 4f);
            }

            // what the mode asks his task list to weigh - a job the rule prices at zero can never be the pick
            var station = _station;
            if (station)
            {
                var mode = station.CurrentMode;
                var prio = WorkTasks.All.ToDictionary(i => i.Task, i => station.Priority(mode, i.Task));
                // Deliveries and jobs with no Task are never filtered by priority.
                _jobs.RemoveAll(j => !j.Delivery && j.Task.HasValue && prio[j.Task.Value] <= 0);

                // only the jobs of the top priority tier stay
                var kinds = _jobs
                    .Where(j => !j.Delivery && j.Task.HasValue)
                    .Select(j => prio[j.Task.Value]).ToList();
                if (kinds.Count > 0)
                {
                    // The smallest number is the top tier. With task priorities 1, 2 and 2, only
                    // the priority-1 jobs stay, along with deliveries and taskless jobs.
                    var tier = kinds.Min();
                    NoteStarved(_jobs.Where(j => !j.Delivery && j.Task.HasValue).Select(j => j.Task.Value).Distinct()
                        .ToList(), prio, tier);
                    _jobs.RemoveAll(j => !j.Delivery && j.Task.HasValue && prio[j.Task.Value] != tier);
                }
            }

            // somebody else's shelf already has a hand on it
            _jobs.RemoveAll(j => !j.Delivery && ClaimedByOther(j.Then ?? j.At));
            DropDangerousJobs();
            ApplyFieldFocus();
            OfferIdleSorting();
            ApplyCookWatch();
            _offerTask = null;
            if (_jobs.Count == 0)
            {
                // carrying gear with nothing to do he hangs it in the nest
                return !_piggyback &&
                    StartFlush("nothing to do");
            }

            var speed = Speed;

            // first pass: distance around, roughly - decides who is worth a path
            foreach (var j in _jobs)
            {
                // Straight-line distance is padded by 1.2 on each leg. A site 10 m away with a
                // drop-off 5 m beyond it counts as 12 + 6 = 18 m, and speed turns that into
                // seconds.
                j.Metres = Vector3.Distance(transform.position, j.At) * 1.2f
                    + (j.Then.HasValue ? Vector3.Distance(j.At, j.Then.Value) * 1.2f : 0f);
                j.Rough = j.Value / (JobOverhead + j.Metres / speed + j.Work);
            }

            // second pass: a path to everything that could plausibly win
            var candidates = _jobs.OrderByDescending(j => j.Rough).Take(JobsToPath).ToList();
            foreach (var j in candidates)
            {
                // a known walkable spot beside the shelf, if there is one
                var known = KnownReachSpot(j.At);
                var spot = known ?? j.At;
                // Arrival is judged tighter at a known reach spot (1 m) than at the raw site
                // (ArriveDistance + 0.5 m).
                var spotSlack = known.HasValue ? 1f : ModConfig.ArriveDistance.Value + 0.5f;
                float metres;
                if (PathQuery(transform.position, spot, out var pc, out var walked))
                {
                    // reachable, whether the path ends on the shelf or beside it
                    if (Vector3.Distance(pc, spot) <= spotSlack)
                    {
                        metres = walked;
                        j.Walkable = true;
                    }
                    else
                    {
                        // the shelf is off the walkable part of the map - the path exists only if he can go around, which is too long a walk to trust
                        metres = Vector3.Distance(transform.position, j.At) * 1.5f + NoPathPenaltyMetres;
                    }
                }
                else
                {
                    // no path: priced as a long walk
                    metres = Vector3.Distance(transform.position, j.At) * 1.5f + NoPathPenaltyMetres;
                }
                // The second leg is priced at 1.2 × straight-line in both passes, so only the
                // first leg is refined by the path query.
                metres += j.Then.HasValue ? Vector3.Distance(j.At, j.Then.Value) * 1.2f : 0f;
                j.Metres = metres;
                j.Score = j.Value / (JobOverhead + metres / speed + j.Work);
            }
            if (!_piggyback)
            {
                NoteLoad(_jobs);
            }
            // The winner is chosen by pathed Score, not by the rough estimate.
            var pick = candidates.OrderByDescending(j => j.Score).First();
            if (!pick.Delivery)
            {
                Claim(pick.Then ?? pick.At);
            }

            NoteDoing(pick.What);
            // The runner-up is looked up only for the log line.
            var run = candidates.Where(j => j != pick).OrderByDescending(j => j.Score).FirstOrDefault();
            Say($"job{(_piggyback ? " (same stop)" : "")}: {pick.What}, {pick.Metres:0} m ({pick.Score:0.00})" +
                (run != null ? $"; next best: {run.What}, {run.Metres:0} m ({run.Score:0.00})" : "") +
                $" [{_jobs.Count} offers, {_lastTasks} tasks]" + (_rushing ? " (hurrying)" : ""));
            _jobs.Clear();

            // a different shift needs him with his hands free - empty them first
            var group = pick.Task.HasValue ? WorkTasks.Of(pick.Task.Value).Mode : (SorterStation.Mode?)null;
            // The shift changes only when both the new and the last job carry a task group and the
            // two differ. Only items not held for a job are put away here.
            if (group.HasValue && _lastGroup.HasValue && group != _lastGroup)
            {
                if (StartFlush("switching to " + Pieces.SorterStation.ModeName(group.Value), false))
                {
                    // The pick is not started and _lastGroup is not updated. The claim on its spot
                    // was already made above.
                    return true; // the put-away took him
                }
            }
            if (group.HasValue)
            {
                _lastGroup = group;
            }

            NoteFieldFocus(pick);
            TeleportForJob(pick);
            pick.Start();
            return true;
        }

        /// <summary>
        /// Returns true only when a put-away actually starts, which switches the state to Plan.
        /// _flushAll tells the planner whether to put away everything or only the items not held
        /// for jobs.
        /// </summary>
        private bool StartFlush(string why, bool all = true)
        {
            // Empty hands do nothing, and a retry within FlushRetrySeconds of the last flush does
            // nothing either.
            if (_carry.Inventory.NrOfItems() == 0 || Time.time - _lastFlush < FlushRetrySeconds)
            {
                return false;
            }
            if (!all)
            {
                // the partial put-away runs only when something he carries is not held for a job
                if (!_station || _carry.Inventory.GetAllItems().All(i => HeldForJob(_station, i)))
                {
                    return false;
                }
            }
            // nothing he carries has a chest or room in the nest: emptying his hands would be a walk for nothing
            if (_station &&
                _carry.Inventory.GetAllItems().All(i => DeliveryTarget(_station, i) == null &&
                    (!_station.Container || !_station.Container.GetInventory().CanAddItem(i, 1))))
            {
                return false;
            }
            _lastFlush = Time.time;
            _flushAll = all;
            Say($"emptying his hands ({why})");
            SetState(State.Plan);
            return true;
        }

        private void OfferKits(SorterStation station)
        {
            // Each open kit order needs, for each material, the per-kit amount × the order count,
            // minus what was already delivered to that order slot.
            var orders = station.Orders();
            var shortages = new List<string>();
            // goods already held for orders count once, across all the kits
            var pool = new Dictionary<string, int>(_orderGoods);
            for (var i = 0; i < orders.Length; i++)
            {
                var order = orders[i];
                if (order == null || order.Done || !OrderBook.IsKit(order.Prefab))
                {
                    continue;
                }
                var already = station.KitDelivered(i);
                foreach (var mat in OrderBook.KitMaterials(order.Prefab))
                {
                    var wanted = mat.Value * order.Count;
                    var have = already.TryGetValue(mat.Key, out var h) ? h : 0;
                    var need = Mathf.Max(0, wanted - have);
                    var take = Mathf.Min(need, pool.TryGetValue(mat.Key, out var p) ? p : 0);
                    if (take > 0)
                    {
                        pool[mat.Key] -= take;
                    }
                    need -= take;
                    if (need > 0)
                    {
                        var src = FindSource(station, mat.Key);
                        if (!src)
                        {
                            shortages.Add($"{OrderBook.DisplayName(mat.Key)} ({need})");
                            continue;
                        }
                        // Each fetch is offered at a fixed value of 3.5 with 1 s of work. When the
                        // fetch starts, it is marked as being for a kit.
                        Offer($"fetch {need} {mat.Key} for a build kit", src.transform.position, 3.5f, 1f, () =>
                        {
                            StartFetch(src, mat.Key, need);
                            _fetchForKit = true;
                        });
                    }
                }
            }
            if (shortages.Count > 0)
            {
                // All shortages from this pass are reported together, with repeats removed.
                OrderProblem("Build kit: no " + string.Join(", ", shortages.Distinct().ToArray()) + " in the chests");
            }
        }

        private static void LogIceMachines()
        {
            // The static flag limits this to one scan per session, and the scan waits until
            // ZNetScene exists.
            if (_iceMachinesLogged || !ZNetScene.instance)
            {
                return;
            }
            _iceMachinesLogged = true;
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (!p)
                {
                    continue;
                }
                var s = p.GetComponent<Smelter>();
                // A prefab is logged when a Smelter, CookingStation or Fermenter on it takes an
                // item named "Ice" as input, or as fuel where the component has a fuel item.
                if (s && (s.m_conversion.Any(c => c.m_from && c.m_from.name == "Ice") ||
                    s.m_fuelItem && s.m_fuelItem.name == "Ice"))
                {
                    Plugin.Log.LogInfo($"Ice machine: {p.name} (Smelter; makes " +
                        string.Join(", ", s.m_conversion.Where(c => c.m_from && c.m_to)
                            .Select(c => $"{c.m_from.name} -> {c.m_to.name}").ToArray()) +
                        $"; fuel {(s.m_fuelItem ? s.m_fuelItem.name : "none")})");
                }
                var cooker = p.GetComponent<CookingStation>();
                if (cooker && ((cooker.m_fuelItem && cooker.m_fuelItem.name == "Ice") || cooker.m_conversion.Any(c => c.m_from && c.m_from.name == "Ice")))
                {
                    Plugin.Log.LogInfo($"Ice machine: {p.name} (CookingStation; fuel {(cooker.m_fuelItem ? cooker.m_fuelItem.name : "none")})");
                }
                var f = p.GetComponent<Fermenter>();
                if (f && f.m_conversion.Any(c => c.m_from && c.m_from.name == "Ice"))
                {
                    Plugin.Log.LogInfo($"Ice machine: {p.name} (Fermenter)");
                }
            }
        }

        private void ApplyMachineCaps(SorterStation station)
        {
            LogIceMachines();
            // a machine at or over its limit is passed over
            if (Time.time >= _nextCapCheck)
            {
                // The recheck runs at most every 5 seconds. Between rechecks, the last reading is
                // reused.
                _nextCapCheck = Time.time + 5f;
                // re-read the capped machines every 5 s and announce the ones newly over the limit
                var now = new HashSet<Smelter>(
                    GreydwarfSorter.Smelting.SmelterIndex.Near(station.transform.position, Radius)
                        .Where(station.MachineCapped));
                // Only machines that were not capped at the previous reading are announced, so
                // each one is announced once until it drops back under its limit.
                foreach (var m in now.Where(m => !_capped.Contains(m)))
                {
                    Say($"{m.m_name} left alone: you have the limit of " +
                        string.Join(", ", SorterStation.Outputs(m)));
                }
                _capped.Clear();
                _capped.UnionWith(now);
            }
            // The shared SmelterIndex.Capped set is overwritten on every call with this worker's
            // last reading.
            GreydwarfSorter.Smelting.SmelterIndex.Capped.Clear();
            GreydwarfSorter.Smelting.SmelterIndex.Capped.UnionWith(_capped);
        }

        private void UpdateMeter()
        {
            var here = transform.position;
            // A negative _meterStart means the meter has not begun. The first call only records
            // the start time and position.
            if (_meterStart < 0f)
            {
                _meterStart = Time.time;
                _meterLast = here;
                _meterHasLast = true;
                return;
            }
            // metres walked while busy; a jump of 5 m or more is not a walk
            if (_meterHasLast && _state != State.Idle)
            {
                var step = Vector3.Distance(here, _meterLast);
                // Steps of 5 m or more are skipped, so teleports do not count as walking. Time
                // spent in Idle adds nothing.
                if (step < 5f)
                {
                    _meterWalked += step;
                }
            }
            _meterLast = here;
            _meterHasLast = true;
            if (Time.time - _meterStart < MeterSeconds)
            {
                return;
            }
            var mode = _station ? Pieces.SorterStation.ModeName(_station.CurrentMode) : "?";
            // For example, 1200 m walked for 300 items logs 4.0 m per item. With no items, the
            // figure is 0.
            var per = _meterItems > 0 ? _meterWalked / _meterItems : 0f;
            Plugin.Log.LogInfo($"Peltedex meter ({mode}, smart priorities {(ModConfig.SmartPriorities.Value ? "on" : "off")}, {MeterSeconds / 60f:0} min): " +
                $"walked {_meterWalked:0} m, {_meterJobs} jobs, {_meterItems} items, {per:0.0} m per item; " +
                $"paths: {_mPathQueries} queried ({_mPathMs:0} ms), {_mPathCached} from cache; " +
                $"{_mGiveUps} give-ups, {_mDoors} doors, {_mReaches} reaches, {_mTeleports} teleports");
            // After logging, every counter restarts for the next window.
            _meterStart = Time.time;
            _meterWalked = 0f;
            _meterJobs = 0;
            _meterItems = 0;
            _mPathQueries = _mPathCached = _mGiveUps = _mDoors = _mReaches = _mTeleports = 0;
            _mPathMs = 0;
        }

        private void CountJob()
        {
            _meterJobs++;
        }

        private void MeterItems(int n)
        {
            _meterItems += n;
        }

        // spinning wheels and windmills are separate tasks
        private static WorkTask MillTask(Smelter m)
        {
            // The name test ignores case. Any mill whose prefab name does not contain "spinning"
            // counts as a windmill.
            return Utils.GetPrefabName(m.gameObject).ToLowerInvariant().Contains("spinning")
                ? WorkTask.SpinningWheels : WorkTask.Windmills;
        }

        // the mills in reach that he does not ignore
        private List<Smelter> Mills(SorterStation station)
        {
            // Only smelters within Radius of the station are considered.
            return GreydwarfSorter.Smelting.SmelterIndex.Near(station.transform.position, Radius)
                .Where(s => GreydwarfSorter.Smelting.SmelterIndex.IsMill(s) && !Ignored(s)).ToList();
        }

        private int SpareForMilling(SorterStation station, string prefab)
        {
            var have = CountStock(station, prefab);
            if (!GreydwarfSorter.Farming.CropBook.IsPlantingStock(prefab))
            {
                return have;
            }
            // The reserve is floored at 0. With 30 in stock and a reserve of 20, 10 are spare, and
            // with 15 in stock none are.
            return Mathf.Max(0, have - Mathf.Max(0, Num(SorterStation.Num.SeedReserve)));
        }

        // planting stock is spare only while the chests still keep the seed reserve
        private bool AllSpare(SorterStation station, string prefab, int have)
        {
            // The have terms cancel, so for planting stock this holds exactly when the chests
            // alone hold at least the seed reserve. With 15 in the chests and a reserve of 20, the
            // result is false.
            return !GreydwarfSorter.Farming.CropBook.IsPlantingStock(prefab) ||
                CountStock(station, prefab) + have - Mathf.Max(0, Num(SorterStation.Num.SeedReserve)) >= have;
        }
    }
}
