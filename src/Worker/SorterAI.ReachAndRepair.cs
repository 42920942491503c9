/*
 * This part of the worker AI does several jobs. It decides when a backlog of different task kinds
 * is large enough to teleport near far-away jobs. It packs up and despawns the worker for a
 * scavenging trip. It offers and carries out shield-generator refuelling and piece repairs. It
 * also caches path queries, approach spots, reach spots and per-target "use from afar" timers.
 * Offer methods score a job and register a callback that sets the state and target; Do methods run
 * at the target and finish through DecideNext. Every cache is keyed by grid cells, instance IDs or
 * positions, and entries expire against Time.time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// One Peltedex. Spawned by a SorterStation.
    /// </summary>
    public partial class SorterAI : BaseAI
    {
        // --- Rushing to a nearer spot when swamped ---
        // If many tasks of different kinds are waiting at once, the worker jumps to a
        // spot outside near a far-away job instead of walking all the way there.

        /// <summary>True while hurrying to far-away jobs.</summary>
        public bool Rushing => _rushing;

        /// <summary>
        /// Counts the distinct task kinds among non-delivery jobs, then applies hysteresis: rushing
        /// starts after BusyToStart busy calls in a row and stops after CalmToStop calm calls in a
        /// row. For example, two Repairs jobs, one ShieldGenerators job and a delivery give kinds =
        /// 2. When BusyTeleport is off, every call counts as calm.
        /// </summary>
        private void NoteLoad(List<Job> jobs)
        {
            var kinds = jobs.Where(j => !j.Delivery && j.Task.HasValue).Select(j => j.Task.Value).Distinct().Count();
            _lastTasks = kinds;
            // Each outcome zeroes the other streak, so both streaks count consecutive calls only.
            if (ModConfig.BusyTeleport.Value && kinds >= ModConfig.BusyTasks.Value) { _busyStreak++; _calmStreak = 0; }
            else { _calmStreak++; _busyStreak = 0; }
            if (!_rushing && _busyStreak >= BusyToStart) { _rushing = true; Say($"swamped ({kinds} tasks waiting); hurrying"); }
            else if (_rushing && _calmStreak >= CalmToStop) { _rushing = false; Say($"caught up ({kinds} tasks waiting); walking again"); }
        }

        /// <summary>
        /// Returns true only when it has teleported; false tells the caller to walk. All checks
        /// must pass: rushing is on, the job is at least RushMetres away, there is an outside spot,
        /// and a path from that spot gets within ArriveDistance + 1 m of the job.
        /// </summary>
        private bool RushTo(Job job)
        {
            if (!_rushing || Vector3.Distance(transform.position, job.At) < RushMetres) return false;
            var near = OutsideSpot(job.At);
            // Rejects a spot whose height differs from the job's by more than 2.5 m.
            if (!near.HasValue || Mathf.Abs(near.Value.y - job.At.y) > 2.5f) return false;
            if (!PathReaches(near.Value, job.At, ModConfig.ArriveDistance.Value + 1f)) return false;
            TeleportTo(near.Value, $"in a hurry to {job.What}");
            return true;
        }

        /// <summary>
        /// Logs only when DetailedLog is on, prefixed with the worker name and current mode, or
        /// with "Peltedex" when no station is found.
        /// </summary>
        private void Say(string message)
        {
            if (!ModConfig.DetailedLog.Value) return;
            // Unity's bool conversion treats a destroyed station as missing, so it falls back to
            // the Station property.
            var station = _station ? _station : Station;
            var who = station ? station.WorkerName + " (" + SorterStation.ModeName(station.CurrentMode) + ")" : "Peltedex";
            Plugin.Log.LogInfo(who + ": " + message);
        }

        /// <summary>Sent when the worker leaves on a scavenging trip: it goes home first to put things down.</summary>
        private void RPC_Depart(long sender)
        {
            // Only the owning peer of the network view acts on the departure; other peers ignore
            // it.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            var station = Station;
            if (!station) return;
            // The departure is finished by UpdateDeparture, which waits for the Idle state.
            _departing = true;
            _bring = null;
            Say("off scavenging: home to put things down first");
            // Teleports home only when more than 10 m from the station.
            if (Vector3.Distance(transform.position, station.transform.position) > 10f)
                TeleportTo(HomeSpot(station), "home to pack for a trip");
            // With items in hand the worker delivers first and reaches Idle afterwards; otherwise
            // it is already ready to leave.
            SetState(_carry.Inventory.NrOfItems() > 0 ? State.Deliver : State.Idle);
        }

        /// <summary>
        /// Returns true once the worker object has been destroyed, so the caller must stop using
        /// it. Anything still carried at that point is dropped just above the station's spawn
        /// position.
        /// </summary>
        private bool UpdateDeparture(SorterStation station)
        {
            if (!_departing || _state != State.Idle) return false;
            // Hand back whatever is still being carried: a trip starts empty-handed.
            foreach (var item in _carry.Inventory.GetAllItems().ToList())
            {
                // Iterates a copy (ToList) because items are removed from the inventory inside the
                // loop.
                ItemDrop.DropItem(item, item.m_stack, station.SpawnPosition + Vector3.up, Quaternion.identity);
                _carry.Inventory.RemoveItem(item);
            }
            // Saves the emptied carry inventory before the object is destroyed.
            _carry.Save();
            station.m_spawnEffects.Create(transform.position + Vector3.up, Quaternion.identity);
            Say("left on a scavenging trip");
            _departing = false;
            ZNetScene.instance.Destroy(gameObject);
            return true;
        }

        // --- Shield generator resupply ---
        // Shield generators within range are topped up with fuel, carried or fetched from a chest.

        private List<ShieldGenerator> Shields(Vector3 home, float radius) =>
            ShieldGenerator.m_instances.Where(s => s && s.m_nview && s.m_nview.IsValid() && !Ignored(s) && Vector3.Distance(s.transform.position, home) <= radius && s.GetComponent<Piece>() && s.GetComponent<Piece>().IsPlacedByPlayer()).ToList();

        /// <summary>
        /// Free fuel in whole units; current fuel is rounded up, so a partly used unit counts as
        /// occupied. Example: max 10 and fuel 7.3 give 10 − 8 = 2; a negative result is clamped to
        /// 0.
        /// </summary>
        private static int ShieldRoom(ShieldGenerator s) => Mathf.Max(0, s.m_maxFuel - Mathf.CeilToInt(s.GetFuel()));

        /// <summary>
        /// For each shield with room, makes one offer. If the worker carries a fuel for it, the
        /// offer is to fuel it now; otherwise it is a fetch from the first fuel type that has a
        /// source. Urgency is 4 below one unit of fuel, else 1.5. Example: fuel 0.5, room 9,
        /// carrying 5 → 4 + 5 × 0.3 = 5.5.
        /// </summary>
        private void OfferShields(SorterStation station, HashSet<string> inUse)
        {
            if (!TaskOn(WorkTask.ShieldGenerators)) return;
            _offerTask = WorkTask.ShieldGenerators;
            foreach (var s in Shields(station.transform.position, Radius))
            {
                var room = ShieldRoom(s);
                if (room <= 0) continue;
                var urgency = s.GetFuel() < 1f ? 4f : 1.5f;
                var fuels = s.m_fuelItems.Where(f => f).Select(f => f.gameObject.name).ToList();
                // Every fuel name goes into inUse whether or not an offer is made.
                foreach (var n in fuels) inUse.Add(n);
                // Only the first carried fuel type feeds the score; DoFuelShield later spends
                // every carried type the shield accepts.
                var carried = fuels.FirstOrDefault(f => CountCarried(f) > 0);
                if (carried != null)
                    Offer("fuel the shield generator", s.transform.position,
                          urgency + Mathf.Min(room, CountCarried(carried)) * 0.3f, 1f,
                          () => { SetState(State.FuelShield); _shield = s; });
                else foreach (var fuel in fuels)
                {
                    // Fuel types with no source are skipped, and the break after the first offer
                    // limits each shield to one fetch offer.
                    var src = FindSource(station, fuel); if (!src) continue;
                    Offer($"fetch {room} {fuel} for the shield generator", src.transform.position,
                          urgency + room * 0.2f, 1f,
                          () => StartFetch(src, fuel, room), s.transform.position);
                    break;
                }
            }
        }

        /// <summary>
        /// Feeds carried fuel one unit at a time, sending one RPC_AddFuel per unit, until room is
        /// filled or the matching items run out.
        /// </summary>
        private void DoFuelShield()
        {
            var s = _shield;
            // A shield that has gone away or lost its network view ends the job without fuelling.
            if (!s || !s.m_nview.IsValid()) { DecideNext(); return; }
            var fuels = new HashSet<string>(s.m_fuelItems.Where(f => f).Select(f => f.gameObject.name));
            var room = ShieldRoom(s);
            var added = 0;
            foreach (var item in _carry.Inventory.GetAllItems().Where(i => fuels.Contains(ItemClassifier.PrefabName(i))).ToList())
            {
                while (added < room && item.m_stack > 0)
                {
                    // If the inventory refuses the removal, that item is abandoned and the loop
                    // moves on to the next item.
                    if (!_carry.Inventory.RemoveItem(item, 1)) break;
                    s.m_nview.InvokeRPC("RPC_AddFuel");
                    added++;
                }
                if (added >= room) break;
            }
            _carry.Save();
            Say($"added {added} fuel to the shield generator at {s.transform.position}");
            // Holds the worker in place for DepositSeconds before it acts again.
            _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
            DecideNext();
        }

        /// <summary>
        /// Returns false when the setting is off or the state is one of the listed kinds (planting,
        /// returning, loading, idle, fishing, chopping, tree planting). Otherwise it marks the
        /// current move target, unless that is the station, to be used from afar for RemoteSeconds,
        /// counts the event, and sets the long-reach flag.
        /// </summary>
        private bool UseRemotely(string why)
        {
            if (!ModConfig.ReachWhenBlocked.Value) return false;
            if (_state == State.Plant || _state == State.Return || _state == State.Load || _state == State.Idle
                || _state == State.Fish || _state == State.Chop || _state == State.PlantTree) return false;
            if (_moveNear && _moveNear != Station) _remoteUntil[_moveNear.GetInstanceID()] = Time.time + RemoteSeconds;
            Say($"{why} going to {TargetName() ?? _state.ToString()}; using it from here ({Vector3.Distance(_moveGoal, transform.position):0} m), and from afar for {RemoteSeconds / 60f:0} min");
            _mReaches++;
            _longReach = true;
            return true;
        }

        /// <summary>
        /// Used while fetching from _target. Carried items that no job needs and that belong in
        /// this container are moved into it on the spot.
        /// </summary>
        private void DropOffHere(SorterStation station)
        {
            var moved = 0;
            var names = new List<string>();
            var inv = _target.GetInventory();
            // It is already standing next to this container, so these items go straight
            // in — no second trip needed.
            NoteReturned(_carry.Inventory.GetAllItems().Where(i => !MeantForAJob(station, i) && BelongsHere(station, i)).ToList());
            foreach (var item in _carry.Inventory.GetAllItems().ToList())
            {
                if (MeantForAJob(station, item) || !BelongsHere(station, item)) continue;
                names.Add(ItemClassifier.PrefabName(item));
                // int.MaxValue asks Move for as much of the stack as it will take; its return
                // value is summed as the item count.
                moved += ContainerAccess.Move(_carry.Inventory, inv, item, transform.position, int.MaxValue);
            }
            // If nothing was moved, there is no save, log or stat.
            if (moved <= 0) return;
            _carry.Save();
            Say($"dropped off {moved} items ({string.Join(", ", names.Distinct())}) in {_target.m_name} while fetching");
            CountStat(station, SorterStation.Stat.Sorted, moved);
        }

        /// <summary>
        /// Runs the current mode's decision with _piggyback set to the container being fetched
        /// from. Returns whether that decision picked a working state, meaning anything other than
        /// Idle or Plan. It needs SmartPriorities on, a target, and a free carry slot.
        /// </summary>
        private bool TryPiggyback(SorterStation station)
        {
            if (!ModConfig.SmartPriorities.Value || !_target || !_carry.Inventory.HaveEmptySlot()) return false;
            var mode = station.CurrentMode;
            if (mode == SorterStation.Mode.None) return false;
            _piggyback = _target;
            try
            {
                switch (mode)
                {
                    case SorterStation.Mode.Smelting: DecideSmeltingScored(station); break;
                    case SorterStation.Mode.Upkeep: DecideUpkeepScored(station); break;
                    case SorterStation.Mode.Farming: DecideFarmingScored(station); break;
                    case SorterStation.Mode.Husbandry: DecideHusbandry(station); break;
                    case SorterStation.Mode.Custom: DecideCustom(station); break;
                    // Modes not listed give false; the finally block still clears _piggyback, as
                    // it does if a decision throws.
                    default: return false;
                }
            }
            finally { _piggyback = null; }
            return _state != State.Idle && _state != State.Plan;
        }

        /// <summary>
        /// Snaps x and z to cells of the given size and y to 2 m bands. Example: (5.3, 3.9, −0.4)
        /// with size 2 gives "2,1,-1".
        /// </summary>
        private static string CellKey(Vector3 p, float size) =>
            Mathf.FloorToInt(p.x / size) + "," + Mathf.FloorToInt(p.y / 2f) + "," + Mathf.FloorToInt(p.z / size);

        private bool PathQuery(Vector3 from, Vector3 to, out Vector3 end, out float length)
        {
            // Keys the cache by a 2 m start cell and a 1 m goal cell, so nearby queries share one
            // result.
            var key = CellKey(from, 2f) + ">" + CellKey(to, 1f);
            PathResult hit;
            if (_pathCache.TryGetValue(key, out hit) && Time.time < hit.Until)
            {
                _mPathCached++;
                end = hit.End; length = hit.Length; return hit.Found;
            }
            _mPathQueries++;
            _pathClock.Restart();
            _pathBuf.Clear();
            // A path that comes back empty counts as not found.
            var found = Pathfinding.instance.GetPath(from, to, _pathBuf, m_pathAgentType, false) && _pathBuf.Count > 0;
            // On failure the end is the start point and the length is 0; failures are cached too.
            end = found ? _pathBuf[_pathBuf.Count - 1] : from;
            length = 0f;
            // Length is the sum of segments starting from the query origin, not from the first
            // path node.
            if (found) { var p = from; foreach (var c in _pathBuf) { length += Vector3.Distance(p, c); p = c; } }
            _pathClock.Stop();
            _mPathMs += _pathClock.Elapsed.TotalMilliseconds;
            // When the cache grows past 2000 entries, it is emptied all at once.
            if (_pathCache.Count > 2000) _pathCache.Clear();
            _pathCache[key] = new PathResult { Found = found, End = end, Length = length, Until = Time.time + PathCacheSeconds };
            return found;
        }

        private void ForgetPaths() { _pathCache.Clear(); }

        /// <summary>
        /// Types that never move, so an approach spot worked out for them stays valid.
        /// </summary>
        private static bool Stationary(Component c) =>
            c is Container || c is Smelter || c is Fireplace || c is CookingStation || c is Beehive || c is SapCollector;

        /// <summary>
        /// For a stationary target, finds a clear standing spot near the goal. The spot is used
        /// only if it is within ArriveDistance of the target's collider outline; otherwise the goal
        /// itself is used. Either answer is cached for ApproachSeconds per target and 0.5 m goal
        /// cell.
        /// </summary>
        private Vector3 ApproachFor(Component near, Vector3 goal)
        {
            if (!near || !Stationary(near)) return goal;
            var key = near.GetInstanceID() + "@" + CellKey(goal, 0.5f);
            Approach hit;
            if (_approaches.TryGetValue(key, out hit) && Time.time < hit.Until) return hit.Spot;
            var spot = goal;
            if (Placement.ClearSpotNear(goal, ApproachSearch, m_pathAgentType, goal) is Vector3 v && OutlineDistance(near, v) <= ModConfig.ArriveDistance.Value)
                spot = v;
            _approaches[key] = new Approach { Spot = spot, Until = Time.time + ApproachSeconds };
            return spot;
        }

        private void ForgetApproaches(Component near)
        {
            if (!near) return;
            var prefix = near.GetInstanceID() + "@";
            var gone = new List<string>();
            // Matching keys are collected first because a dictionary can't be changed while it is
            // being enumerated.
            foreach (var k in _approaches.Keys) if (k.StartsWith(prefix)) gone.Add(k);
            foreach (var k in gone) _approaches.Remove(k);
        }

        /// <summary>
        /// Horizontal distance to the nearest point on any enabled, solid collider's axis-aligned
        /// bounds. With no such collider, it uses the distance to the target's origin.
        /// </summary>
        private static float OutlineDistance(Component target, Vector3 from)
        {
            var best = float.MaxValue;
            foreach (var c in target.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger) best = Mathf.Min(best, Utils.DistanceXZ(c.bounds.ClosestPoint(from), from));
            return best == float.MaxValue ? Utils.DistanceXZ(target.transform.position, from) : best;
        }

        private void RememberReach(Vector3 target, Vector3 stand)
        {
            // A target within 1 m of a remembered one updates that entry and refreshes its expiry.
            var known = _reachSpots.FirstOrDefault(s => Vector3.Distance(s.Target, target) <= 1f);
            if (known != null) { known.Stand = stand; known.Until = Time.time + ReachSpotSeconds; return; }
            // When the list is full, the entry at index 0, the oldest added, is evicted.
            if (_reachSpots.Count >= ReachSpotMax) _reachSpots.RemoveAt(0);
            _reachSpots.Add(new ReachSpot { Target = target, Stand = stand, Until = Time.time + ReachSpotSeconds });
        }

        private Vector3? KnownReachSpot(Vector3 target)
        {
            // Expired entries are pruned on every lookup.
            _reachSpots.RemoveAll(s => Time.time > s.Until);
            // The nearest remembered spot for this target that is still within extended reach of it.
            return _reachSpots.Where(s => Vector3.Distance(s.Target, target) <= ReachSpotMatch && Vector3.Distance(s.Stand, target) <= ExtendedReach)
                .OrderBy(s => Vector3.Distance(s.Target, target)).FirstOrDefault()?.Stand;
        }

        private void ForgetReachSpots(Vector3 target) { _reachSpots.RemoveAll(s => Vector3.Distance(s.Target, target) <= ReachSpotMatch); }

        /// <summary>
        /// Walk to a remembered spot the goal was used from before and use it from there;
        /// forget the spot if it can no longer be reached.
        /// </summary>
        private bool UpdateReachSpot(float dt, Vector3 goal)
        {
            if (!ModConfig.ReachWhenBlocked.Value) return false;
            // The lookup runs once until _reachLooked is cleared again.
            if (!_reachLooked)
            {
                _reachLooked = true;
                var known = KnownReachSpot(goal);
                // Only a spot more than ArriveDistance + 0.5 m from the goal is used; nearer ones
                // are left to ordinary movement.
                _reachStand = known.HasValue && Vector3.Distance(known.Value, goal) > ModConfig.ArriveDistance.Value + 0.5f ? known : null;
            }
            if (!_reachStand.HasValue) return false;
            var stand = _reachStand.Value;
            var stuck = MoveTo(dt, stand, 0.5f, ModConfig.Run.Value);
            // Arrival is within 1 m horizontally; the goal is then used from there with long
            // reach.
            if (Utils.DistanceXZ(stand, transform.position) <= 1f)
            {
                StopMoving();
                _longReach = true;
                return true;
            }
            // Gives up on a stuck report or after twice StuckSeconds in this state, drops every
            // remembered spot for the goal, and returns false so normal movement takes over.
            if (stuck || Time.time - _stateStart > ModConfig.StuckSeconds.Value * 2f)
            {
                Say($"reach spot at {stand} no longer works; forgetting it");
                ForgetReachSpots(goal);
                _reachStand = null;
                ResetProgress();
                return false;
            }
            return true;
        }

        /// <summary>Has this particular target been worked out to be better used from a distance?</summary>
        private bool UsedRemotely(Component near) => near && _remoteUntil.TryGetValue(near.GetInstanceID(), out var t) && Time.time < t;

        /// <summary>
        /// Marks the target, and every scene object of exactly the same type within 20 m, as used
        /// from afar until the same expiry. The station is never marked.
        /// </summary>
        private void UseFromAfar(Component target, string why)
        {
            if (!target || target == Station) return;
            var until = Time.time + RemoteSeconds;
            _remoteUntil[target.GetInstanceID()] = until;
            // And every other one of its kind within 20 m.
            var n = 0;
            var at = target.transform.position;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(target.GetType()))
            {
                var c = o as Component;
                if (c != null && c != target && Vector3.Distance(c.transform.position, at) <= 20f)
                { _remoteUntil[c.GetInstanceID()] = until; n++; }
            }
            Say($"using {Utils.GetPrefabName(target.gameObject)}{(n > 0 ? $" and {n} like it nearby" : "")} from afar for {RemoteSeconds / 60f:0} min; {why}");
        }

        // --- Repairs: "Patch up the damage" ---
        // Pieces damaged in combat, in a raid, or just by time, within range of the
        // station — repaired in place.

        private static float HealthFraction(WearNTear w)
        {
            // A full health of zero or less is reported as undamaged, which also avoids dividing
            // by zero.
            if (w.m_health <= 0f) return 1f;
            // Current health lives in the ZDO; m_health is the full value.
            return w.m_nview.GetZDO().GetFloat(ZDOVars.s_health, w.m_health) / w.m_health;
        }

        /// <summary>
        /// Player-placed pieces within radius whose health fraction is below RepairBelow.
        /// </summary>
        private static List<WearNTear> Damaged(Vector3 home, float radius) =>
            WearNTear.s_allInstances.Where(w => w && w.m_nview && w.m_nview.IsValid()
                   && Vector3.Distance(w.transform.position, home) <= radius
                   && HealthFraction(w) < RepairBelow
                   && w.m_piece && w.m_piece.IsPlacedByPlayer()).ToList();

        private static List<WearNTear> DamagedSoon(Vector3 home, float radius)
        {
            // Packs the rounded home x, z and radius into one long key, shifting x left by 40 bits
            // and z by 16.
            var key = ((long)Mathf.RoundToInt(home.x) << 40) ^ ((long)Mathf.RoundToInt(home.z) << 16) ^ Mathf.RoundToInt(radius);
            // The cache is static, so all workers share it, and a result is reused for up to 4 s.
            // Destroyed pieces are filtered out of a reused list.
            if (_damagedSoon.TryGetValue(key, out var hit) && Time.time - hit.Key < 4f)
                return hit.Value.Where(w => w).ToList();
            var fresh = Damaged(home, radius);
            _damagedSoon[key] = new KeyValuePair<float, List<WearNTear>>(Time.time, fresh);
            return fresh;
        }

        /// <summary>
        /// Targets the damaged piece nearest the worker and scores it by how many damaged pieces
        /// lie within RepairReach of it. Example: 4 such pieces give 0.5 + 4 × 0.3 = 1.7.
        /// </summary>
        private void OfferRepairs(SorterStation station)
        {
            if (!TaskOn(WorkTask.Repairs)) return;
            var damaged = DamagedSoon(station.transform.position, Radius).Where(w => !Ignored(w)).ToList();
            if (damaged.Count == 0) return;
            _offerTask = WorkTask.Repairs;
            var first = damaged.OrderBy(w => Vector3.Distance(w.transform.position, transform.position)).First();
            var near = damaged.Count(w => Vector3.Distance(w.transform.position, first.transform.position) <= RepairReach);
            Offer($"repair {near} damaged piece{(near == 1 ? "" : "s")}", first.transform.position, 0.5f + near * 0.3f, 1f, () => { SetState(State.Repair); _repair = first; });
        }

        private void DoRepair()
        {
            var station = _station;
            if (!_repair || !station) { DecideNext(); return; }
            // Everything of this cluster within reach.
            var n = 0;
            // Uses a fresh Damaged scan rather than the 4 s cache, so pieces repaired since the
            // offer are not counted.
            foreach (var w in Damaged(station.transform.position, Radius).Where(w => Vector3.Distance(w.transform.position, _repair.transform.position) <= RepairReach))
                if (w.Repair())
                {
                    n++;
                    if (w.m_piece) w.m_piece.m_placeEffect.Create(w.transform.position, w.transform.rotation);
                }
            Say($"repaired {n} piece{(n == 1 ? "" : "s")} by {_repair.transform.position}");
            // If nothing could be repaired, the piece is ignored for 60 s so it is not offered
            // again right away.
            if (n == 0) Ignore(_repair, 60f);
            _pauseUntil = Time.time + 1.2f;
            DecideNext();
        }

        private void DecideNext()
        {
            SetState(State.Idle);
            // Setting the state start far in the past makes elapsed-time checks such as IdleWait
            // pass at once, so the next decision is not delayed.
            _stateStart = -1000f;
        }

        public Smelter SmelterTarget => _smelter;

        /// <summary>
        /// Wanders while idle and re-plans smelting only on a tick and once IdleWait has passed
        /// since the state began.
        /// </summary>
        private void UpdateIdleSmelting(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            DecideSmelting(station, false);
        }
    }
}
