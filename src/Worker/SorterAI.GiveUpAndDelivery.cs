/*
 * Handles a sorting greydwarf that cannot reach its goal, and runs its chest round trip. GiveUp is
 * the failure path. It drops cached paths, sets back-offs on drops and chop targets, and checks
 * for a trap. Then it tries, in order, a teleport beside the goal, extended reach, remote use, and
 * a per-state back-off. UnstickIfTrapped escalates through a short jumping spell, which UpdateHop
 * plays out each tick, and then a reset to the nest. Loading goes DoLoad, DoPlan, DoDeliver and
 * back to DoPlan until nothing can be placed, then DoReturn. Every chest step waits on TryAccess,
 * and OpenLid keeps one lid open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>Drives a sorting greydwarf.</summary>
    public partial class SorterAI : BaseAI
    {
        /// <summary>Gets a greydwarf out when it keeps giving up far from home with no way back.</summary>
        private bool UnstickIfTrapped()
        {
            // Records this give-up and drops any older than TrappedWindow, so the count below is a
            // sliding window of recent give-ups.
            _giveUps.Add(Time.time);
            _giveUps.RemoveAll(t => Time.time - t > TrappedWindow);
            var station = Station;
            // Below TrappedGiveUps recent give-ups, or with no station, it is not treated as
            // trapped, and GiveUp carries on with its own fallbacks.
            if (_giveUps.Count < TrappedGiveUps || station == null) return false;
            // Trenching digs at the ditch ahead, so a job apart from its station is normal and keeps the give-ups.
            if (InWorkedField()) return false;
            // Being within 8 m of any of the three home points counts as not far from home.
            // Resetting _hoppedSinceHome lets the next trap start with a jump again rather than a
            // reset.
            var home = station.SpawnPosition;
            if (Vector3.Distance(transform.position, home) < 8f
                || Vector3.Distance(transform.position, station.transform.position) < 8f
                || Vector3.Distance(transform.position, HomeSpot(station)) < 8f)
            { _hoppedSinceHome = false; return false; }
            // A path that ends within 3 m of home means there is still a way back.
            if (PathReaches(transform.position, home, 3f))
            { _hoppedSinceHome = false; return false; }
            // A door crossing towards home also counts as a way back, but only while _doorTries is
            // below MaxDoorTries.
            if (_doorTries < MaxDoorTries && FindCrossing(home, true, out _, out _) != null)
            { _hoppedSinceHome = false; return false; }
            // Clearing the window means any further escalation needs TrappedGiveUps fresh
            // give-ups.
            _giveUps.Clear();
            // A door crossed in the last 120 s means it is probably inside a building, so that
            // door is the suspect.
            bool inBuilding = _lastCrossDoor != null && Time.time - _lastCrossTime < 120f;
            // The ban is only set when the door has no entry yet, so repeated traps do not push an
            // existing expiry further out.
            if (inBuilding && !_trapDoors.ContainsKey(_lastCrossDoor.GetInstanceID()))
            {
                _trapDoors[_lastCrossDoor.GetInstanceID()] = Time.time + TrapDoorSeconds;
                Say($"{_lastCrossDoor.m_name} at {_lastCrossDoor.transform.position} led into a trap; not using it for 30 min");
            }
            if (ModConfig.TeleportWhenStuck.Value)
            {
                NoteTrapSpot(transform.position);
                NoteStuck(station);
                // Chop, PlantTree, Plant, Load and Return count as not carrying anything for a
                // target.
                bool carrying = _state != State.Chop && _state != State.PlantTree && _state != State.Plant
                    && _state != State.Load && _state != State.Return;
                // Not carrying, it simply leaves the target for a back-off. Carrying, it switches
                // the target to use from afar and tries to teleport beside the goal. If that
                // teleport fails, it falls through to the home teleport.
                if (_moveNear != null && _moveNear != station && !carrying)
                {
                    float back = Backoff(_moveNear);
                    Ignore(_moveNear, back);
                    Say($"leaving {TargetName() ?? _moveNear.name} for {back / 60f:0.#} min; the way there traps him");
                }
                else if (_moveNear != null && _moveNear != station)
                {
                    UseFromAfar(_moveNear, "the way there traps him");
                    if (TeleportNear(_moveGoal)) { Say($"trapped going to {TargetName() ?? _moveNear.name}; teleported beside it instead"); return true; }
                }
                // Teleporting home and deciding afresh replaces the trapped job.
                TeleportTo(HomeSpot(station), "out of a trap");
                DecideNext();
                return true;
            }
            // First trap without teleporting sets a timed jumping spell. The direction is
            // flattened to a horizontal unit vector towards the door's entry side or home. Setting
            // _lastHop to -1000 lets UpdateHop jump on its very first grounded tick.
            if (!_hoppedSinceHome)
            {
                _hoppedSinceHome = true;
                _hopDir = (inBuilding ? _lastCrossFrom : home) - transform.position;
                _hopDir.y = 0; _hopDir.Normalize();
                _hopUntil = Time.time + HopSeconds;
                _lastHop = -1000f;
                Say($"trapped at {transform.position}; jumping towards {(inBuilding ? "the way he came in" : "home")}");
                return true;
            }
            // A second trap while the jump flag is still set skips jumping and moves it straight
            // to the nest spot.
            _hoppedSinceHome = false;
            Say($"still trapped at {transform.position}; back to the nest");
            NoteStuck(station);
            var spot = HomeSpot(station);
            transform.position = spot;
            // The rigidbody gets the new position too, and its velocity is zeroed, so physics does
            // not carry the old motion into the new spot.
            if (m_body)
            {
                m_body.position = spot;
                m_body.linearVelocity = Vector3.zero;
            }
            // The old path started from the trapped position, so it is dropped before replanning.
            ForgetPath();
            DecideNext();
            return true;
        }

        /// <summary>Hops in the chosen direction until the hop time runs out.</summary>
        private bool UpdateHop()
        {
            // Returns false once the spell is over, so the caller runs its normal logic. True
            // means this tick was spent jumping.
            if (Time.time >= _hopUntil) return false;
            MoveTowards(_hopDir, true);
            // Jumps only on the ground and at most once per HopEvery seconds. The impulse is 4
            // along the direction plus 7 upwards.
            if (m_character.IsOnGround() && Time.time - _lastHop > HopEvery)
            {
                m_character.ForceJump(_hopDir * 4f + Vector3.up * 7f, true);
                _lastHop = Time.time;
            }
            // On the last frame before the spell would end, it stops and replans, so no stale path
            // is resumed afterwards.
            if (Time.time + Time.deltaTime >= _hopUntil)
            {
                StopMoving();
                ForgetPath();
                DecideNext();
            }
            return true;
        }

        /// <summary>Can't reach the target: tries again later, then goes back to the station.</summary>
        private void GiveUp(string why)
        {
            StopMoving();
            _mGiveUps++;
            ForgetPaths();
            ForgetApproaches(_moveNear);
            // These two back-offs are set before the trap check. They therefore hold even when
            // unsticking returns early. Outside, a drop waits 600 s instead of 120 s, and a chop
            // target waits 60 s for a rock or 600 s for anything else.
            if (_state == State.Collect && _drop != null)
                Ignore(_drop, _outside ? 600f : 120f);
            if (_outside && _state == State.Chop && _chopTarget != null)
                Ignore(_chopTarget, RockIndex.IsRock(_chopTarget) ? 60f : 600f);
            // While MiningTarget() is true, UnstickIfTrapped is never called, so those give-ups
            // never enter the trap window.
            if (!MiningTarget() && UnstickIfTrapped()) return;
            // Setting _longReach makes the teleport a one-time attempt for this goal. Later
            // give-ups then skip both the teleport and the reach fallback. Plant and Return are
            // excluded here. The target is also marked remote for RemoteSeconds.
            if (ModConfig.TeleportWhenStuck.Value && !_longReach && _state != State.Plant && _state != State.Return
                && TeleportNear(_moveGoal))
            {
                Say($"{why} going to {TargetName() ?? _state.ToString()}; teleported beside it");
                _longReach = true;
                if (_moveNear != null && _moveNear != Station)
                    _remoteUntil[_moveNear.GetInstanceID()] = Time.time + RemoteSeconds;
                return;
            }
            // Close to the target but the ground in between is unwalkable (a building floor, a wall):
            // stand back and use it from there rather than quarantining it.
            // Touching one of its own pieces counts the same: it is close, but not by land it can walk.
            float gap = _moveNear != null ? Mathf.Min(Utils.DistanceXZ(_moveGoal, transform.position), DistanceToOutline(_moveNear)) : Utils.DistanceXZ(_moveGoal, transform.position);
            if (ModConfig.ReachWhenBlocked.Value && !_longReach && gap <= ExtendedReach)
            {
                Say($"{why} going to {TargetName() ?? _state.ToString()}; reaching {gap:0.0} m from here");
                _mReaches++;
                _longReach = true;
                return;
            }
            // UseRemotely is tried only before long reach has been granted. After that, the
            // back-offs below apply.
            if (!_longReach && UseRemotely(why)) return;
            if (_state == State.Plant) { PlantUnreachable(why); return; }
            var what = TargetName();
            // Trouble reaches the station only on the first failure for a goal. Report still shows
            // the message each time.
            if (!_longReach) ReportTrouble(Station, what, _moveGoal);
            if (what != null) Report($"Can't reach {what}");
            // A failed delivery blacklists the chest in ChestIndex, not just for this worker. It
            // then goes back to Plan, which can pick a different chest for the same load.
            if (_state == State.Deliver && _target != null)
            {
                var wait = Backoff(_target);
                Say($"{why} going to {_target.m_name} at {_target.transform.position}; skipping it for {wait:0}s");
                ChestIndex.Blacklist(_target, wait);
                SetState(State.Plan);
            }
            else if ((_state == State.Feed || _state == State.Empty) && _smelter != null)
            {
                var wait = Backoff(_smelter);
                Say($"{why} going to {_smelter.m_name}; skipping it for {wait:0}s");
                Ignore(_smelter, wait);
                DecideNext();
            }
            else if (_state == State.Refuel && _fire != null)
            {
                Ignore(_fire, Backoff(_fire));
                DecideNext();
            }
            else if (_state == State.Extract && _tap != null)
            {
                Ignore(_tap, Backoff(_tap));
                DecideNext();
            }
            else if (_state == State.Harvest && _crop != null)
            {
                Ignore(_crop, Backoff(_crop));
                DecideNext();
            }
            else if (_state == State.Chop && _chopTarget != null)
            {
                Ignore(_chopTarget, Backoff(_chopTarget));
                DecideNext();
            }
            else if (_state == State.PlantTree)
            {
                // It got as close as it reasonably can, so there is no walking nearer: drop the spots around it
                // instead of trying the same place again.
                _treeSpots.RemoveAll(p => Vector3.Distance(p, _treeSpot) < 6f);
                DecideNext();
            }
            else if (_state == State.Fish)
            {
                // It could not reach the spot, so that is the spot out of reach and only that one.
                DropFishSpot(_fishStand, why);
                DecideNext();
            }
            else if ((_state == State.FeedAnimal || _state == State.Butcher) && _animal != null)
            {
                Ignore(_animal, Backoff(_animal));
                DecideNext();
            }
            else if ((_state == State.TakeFood || _state == State.FuelOven || _state == State.CookIn || _state == State.CookOut) && _cooker != null)
            {
                Ignore(_cooker, Backoff(_cooker));
                DecideNext();
            }
            else if ((_state == State.BarrelIn || _state == State.BarrelTap) && _barrel != null)
            {
                Ignore(_barrel, Backoff(_barrel));
                DecideNext();
            }
            else if (_state == State.Craft && _bench != null)
            {
                Ignore(_bench, Backoff(_bench));
                DecideNext();
            }
            else if (_state == State.Collect && _drop != null)
            {
                Ignore(_drop, Backoff(_drop));
                DecideNext();
            }
            else if (_state == State.Fetch && _target != null)
            {
                ChestIndex.Blacklist(_target, Backoff(_target));
                DecideNext();
            }
            else
            {
                // Any state without a matching branch abandons the job and idles at the station.
                Say($"{why} going back to the station");
                SetState(State.Idle);
            }
        }

        private bool Placeable(SorterStation station, ItemDrop.ItemData item)
        {
            // True when the station has some delivery chest for this item.
            return DeliveryTarget(station, item) != null;
        }

        private void DoLoad(SorterStation station)
        {
            var fromChest = station.Container;
            // Returning while access is pending leaves the state unchanged, so DoLoad runs again
            // on the next tick.
            if (!TryAccess(fromChest)) return;
            OpenLid(fromChest);
            var src = fromChest.GetInventory();
            int moved = 0;
            // Items earlier stacks already reserved this pass are not free space yet, so they count against it.
            var promised = new Dictionary<string, int>();
            // Iterates over a snapshot because Move changes the source inventory while looping.
            foreach (var item in src.GetAllItems().ToList())
            {
                // Stops at the first moment the carry bag has no empty slot. Moving into existing
                // stacks is not considered.
                if (!_carry.Inventory.HaveEmptySlot()) break;
                var dest = DeliveryTarget(station, item);
                if (dest == null) continue;
                // Promises are kept per destination chest and per prefab. Two chests, or two items
                // bound for one chest, do not share a budget.
                var key = dest.GetInstanceID() + "|" + ItemClassifier.PrefabName(item);
                // For example, with room for 50 wood and 30 already promised this pass, left is
                // 20, so at most 20 more are taken.
                int left = ContainerAccess.SpaceFor(dest.GetInventory(), item) - (promised.TryGetValue(key, out int p) ? p : 0);
                if (left <= 0) continue;
                int n = ContainerAccess.Move(src, _carry.Inventory, item, transform.position, left);
                // moved counts stacks taken, not items.
                if (n > 0) { promised[key] = (promised.TryGetValue(key, out int q) ? q : 0) + n; moved++; }
            }
            _carry.Save();
            Say($"loaded {moved} stacks");
            SetState(State.Plan);
        }

        private void DoPlan(SorterStation station)
        {
            StopMoving();
            // Items held for a job stay in the bag and play no part in planning.
            var carried = _carry.Inventory.GetAllItems().Where(i => !HeldForJob(station, i)).ToList();
            if (carried.Count == 0) { SetState(State.Idle); return; }
            Container bestTarget = null;
            float bestDist = float.MaxValue;
            // Picks the nearest chest among every carried item's destination. DoDeliver then
            // unloads only the items bound for that chest and comes back here for the rest.
            foreach (var item in carried)
            {
                var dest = DeliveryTarget(station, item);
                if (dest == null) continue;
                float d = Vector3.Distance(dest.transform.position, transform.position);
                if (d < bestDist) { bestTarget = dest; bestDist = d; }
            }
            if (bestTarget != null)
            {
                _target = bestTarget;
                SetState(State.Deliver);
                return;
            }
            else
            {
                    // Nothing can be placed, so this builds one reason per category from the
                    // carried items. Checks run in order: loot with no category, work orders, no
                    // labelled chest, blacklisted chest, strict stacking, then full or out of
                    // reach.
                    var chests = ChestIndex.Labelled(station.transform.position, Radius);
                var reasons = carried.Select(i => ItemClassifier.Classify(i)).GroupBy(c => c.Id).Select(g =>
                {
                    var here = chests.Where(c => ChestLabel.Get(c) == g.Key).ToList();
                    if (g.Key == "incoming_loot")
                    {
                        var kept = carried.Where(i => ItemClassifier.Classify(i).Id == g.Key).Select(i => Localization.instance.Localize(i.m_shared.m_name)).Distinct().Take(4);
                        return "In no category, kept in the nest: " + string.Join(", ", kept.ToArray());
                    }
                    if (g.Key == "work_orders" ||
                        carried.Any(i => IsOrderGood(i) && ItemClassifier.Classify(i).Id == g.Key && OrderChest(station, i) == null))
                        return "Work Orders chest is full or missing";
                    if (here.Count == 0) return $"Nothing to sort into ({g.First().Name}): label chests for them";
                    if (here.Any(ChestIndex.IsBlacklisted)) return $"{g.First().Name} chest: out of reach or open, trying again soon";
                    if (Strict)
                    {
                        station.NoteStrictBlock(g.Key, carried.Where(i => ItemClassifier.Classify(i).Id == g.Key).Select(ItemClassifier.PrefabName));
                        return "Strict stacking (" + string.Join(", ", carried.Where(i => ItemClassifier.Classify(i).Id == g.Key).Select(i => Localization.instance.Localize(i.m_shared.m_name)).Distinct().Take(3).ToArray()) + $"): no {g.First().Name} chest already holds them with room, and none is completely empty (turn Strict stacking off to use any of them)";
                    }
                    return $"Chests full or out of reach ({g.First().Name})";
                });
                // reasons is lazy, so the Select body runs only when Report enumerates it here.
                // That includes NoteStrictBlock. In Trenching mode, only a full nest is reported.
                if (station.CurrentMode != SorterStation.Mode.Trenching)
                    Report(string.Join(" · ", reasons.Distinct()));
                else if (station.Container != null && carried.Any(i => ContainerAccess.SpaceFor(station.Container.GetInventory(), i) < i.m_stack))
                    Report("Nest is full: empty it, or label chests for what he digs up");
            }
            // Reached only when no carried item has a destination, so everything goes back to the
            // nest.
            SetState(State.Return);
        }

        private bool BelongsHere(SorterStation station, ItemDrop.ItemData item)
        {
            // Matches an item to the chest currently chosen in _target. The destination is
            // recomputed on each call.
            return !HeldForJob(station, item) && DeliveryTarget(station, item) == _target;
        }

        private void DoDeliver(SorterStation station)
        {
            // Nothing left for this chest, so Plan picks the next chest or decides to return.
            if (!_carry.Inventory.GetAllItems().Any(i => BelongsHere(station, i)))
            {
                SetState(State.Plan);
                return;
            }
            if (!TryAccess(_target)) return;
            OpenLid(_target);
            NoteReturned(_carry.Inventory.GetAllItems().Where(i => BelongsHere(station, i)).ToList());
            var dst = _target.GetInventory();
            int moved = 0;
            List<string> items = new List<string>();
            // Snapshot, since Move removes items from the bag during the loop.
            foreach (var item in _carry.Inventory.GetAllItems().ToList())
            {
                if (BelongsHere(station, item))
                {
                    items.Add(ItemClassifier.PrefabName(item));
                    // Auto names no category, so the first item to land in it decides what it is for.
                    if (ChestLabel.Get(_target) == "auto")
                    {
                        var cat = ItemClassifier.Classify(item);
                        ChestLabel.SetOwned(_target, cat.Id);
                        Say($"claimed an Auto chest for {cat.Name}");
                    }
                    bool order = IsOrderGood(item);
                    string name = ItemClassifier.PrefabName(item);
                    // int.MaxValue means as much as the chest takes. Anything that does not fit
                    // stays in the bag for the next plan.
                    int n = ContainerAccess.Move(_carry.Inventory, dst, item, transform.position, int.MaxValue);
                    moved += n;
                    // Order goods are credited only when they land in a chest labelled
                    // work_orders.
                    if (order && ChestLabel.Get(_target) == "work_orders") NoteOrderDelivered(station, name, n);
                    // A routing entry is dropped once its item has actually been moved into the
                    // routed chest.
                    if (_routeTo.TryGetValue(name, out var routed) && routed == _target && n > 0) _routeTo.Remove(name);
                }
            }
            _carry.Save();
            Say($"put {moved} items ({string.Join(", ", items.Distinct())}) in {_target.m_name} at {_target.transform.position} [{ChestLabel.Get(_target)}]");
            CountStat(station, SorterStation.Stat.Sorted, moved);
            // A piggyback job can take over from here. Otherwise it plans the next delivery.
            if (TryPiggyback(station)) return;
            SetState(State.Plan);
        }

        /// <summary>Opens this container's lid and starts counting the open time.</summary>
        private void OpenLid(Container c)
        {
            // Only one lid is tracked, so opening a different chest closes the previous one first.
            if (_openChest != null && _openChest != c) CloseLid();
            ContainerAccess.Open(c);
            _openChest = c;
            // The worker pauses for DepositSeconds at the chest.
            _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
        }

        private void CloseLid()
        {
            if (_openChest != null) ContainerAccess.Close(_openChest);
            _openChest = null;
        }

        public override void OnDisable()
        {
            // Closes the open lid first. Doors get the close RPC only if their view is still valid
            // and DoorState is not 0.
            CloseLid();
            // Shut any door it opened, so it does not walk off leaving it standing open.
            if (_openedDoor && _door != null && _door.m_nview.IsValid() && DoorState(_door) != 0)
                _door.m_nview.InvokeRPC("UseDoor", false);
            if (_doorToClose != null && _doorToClose.m_nview.IsValid() && DoorState(_doorToClose) != 0)
                _doorToClose.m_nview.InvokeRPC("UseDoor", false);
            base.OnDisable();
        }

        private void DoReturn(SorterStation station)
        {
            // An empty bag needs no trip to the nest.
            if (_carry.Inventory.NrOfItems() == 0) { SetState(State.Idle); return; }
            var toChest = station.Container;
            if (!TryAccess(toChest)) return;
            OpenLid(toChest);
            var dst = toChest.GetInventory();
            // Items kept in hand stay in the bag and are not noted as returned.
            NoteReturned(_carry.Inventory.GetAllItems().Where(i => !KeptInHand(station, i)).ToList());
            foreach (var item in _carry.Inventory.GetAllItems().ToList())
            {
                if (KeptInHand(station, item)) continue;
                var what = $"{item.m_stack} {ItemClassifier.PrefabName(item)}";
                // Returning an order good drops its name from _orderGoods.
                _orderGoods.Remove(ItemClassifier.PrefabName(item));
                int n = ContainerAccess.Move(_carry.Inventory, dst, item, transform.position, int.MaxValue);
                Say($"returned {n} of {what} to the nest");
            }
            _carry.Save();
            // Ends idle even if some stacks did not fit into the nest.
            SetState(State.Idle);
        }

        /// <summary>Asks for the container; if it stays busy too long, leaves it for a while.</summary>
        private bool TryAccess(Container c)
        {
            // A grant resets the wait timer, so each new refusal starts a fresh wait.
            if (ContainerAccess.Request(c) == ContainerAccess.State.Granted)
            {
                _waitStart = -1f;
                return true;
            }
            // The first refusal starts the timer. Later refusals only compare against it.
            if (_waitStart < 0f) _waitStart = Time.time;
            // After AccessWaitSeconds, a Deliver or Fetch leaves the chest blacklisted for
            // BusyChestSeconds. Deliver goes back to Plan and Fetch decides a new job. Any other
            // state goes idle. Every path that is not granted returns false, so the caller retries
            // or moves on.
            if (Time.time - _waitStart > AccessWaitSeconds)
            {
                _waitStart = -1f;
                if (_state == State.Deliver || _state == State.Fetch)
                {
                    string what = Localization.instance.Localize(c.m_name);
                    Report($"Chest in use: {what}");
                    Say($"{c.m_name} at {c.transform.position} in use for 5 s (owner here: {c.m_nview.IsOwner()}, open here: {c.m_inUse}, his open chest: {(_openChest != null ? _openChest.transform.position.ToString() : "none")}); leaving it a while");
                    ChestIndex.Blacklist(c, BusyChestSeconds);
                    if (_state == State.Deliver) SetState(State.Plan);
                    else DecideNext();
                }
                else
                {
                    SetState(State.Idle);
                }
            }
            return false;
        }

        /// <summary>Shows a problem on the greydwarf and sends it to the station's log.</summary>
        private void Report(string problem)
        {
            // Only the owner writes the problem to the ZDO and logs it. Other clients do nothing
            // here.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(Keys.Problem, problem);
            // The time is stored as network-time ticks.
            m_nview.GetZDO().Set(Keys.ProblemAt, ZNet.instance.GetTime().Ticks);
            LogProblem(problem);
        }

        /// <summary>Logs a problem at the station, at most once a minute for the same text.</summary>
        private void LogProblem(string problem)
        {
            var station = Station;
            if (station == null || string.IsNullOrEmpty(problem)) return;
            // The same text within 60 s is skipped.
            if (_logSent.TryGetValue(problem, out float sent) && Time.time - sent < 60f) return;
            // Once over 100 texts are tracked, the map is cleared, so a recently sent text can be
            // logged again early.
            if (_logSent.Count > 100) _logSent.Clear();
            _logSent[problem] = Time.time;
            station.RequestLog(problem);
        }

        /// <summary>Marks logged problems starting with this text as fixed.</summary>
        private void LogFixed(string start)
        {
            // Matches by prefix on SorterStation.Key of both texts. The station is asked only when
            // an unfixed matching entry exists.
            if (_station != null && _station.Log().Any(e => !e.Fixed && SorterStation.Key(e.Text).StartsWith(SorterStation.Key(start))))
                _station.RequestLogFixed(start);
            // Clearing the throttle lets the problem be logged at once if it comes back.
            foreach (var key in _logSent.Keys.Where(k => k.StartsWith(start)).ToList())
                _logSent.Remove(key);
        }

        /// <summary>Clears the shown problem if it starts with this text.</summary>
        private void ClearReport(string start)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            // Only clears the shown text if it starts with start. LogFixed runs either way.
            if (m_nview.GetZDO().GetString(Keys.Problem, "").StartsWith(start))
                m_nview.GetZDO().Set(Keys.Problem, "");
            LogFixed(start);
        }

        private void CountStat(SorterStation station, SorterStation.Stat stat, int amount = 1)
        {
            // Amounts of zero or less, or a missing station, are ignored.
            if (amount <= 0 || station == null) return;
            MeterItems(amount);
            var nview = station.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.InvokeRPC("gs_Stat", (int)stat, amount);
        }

        /// <summary>A readable name for whatever it is currently heading to.</summary>
        private string TargetName()
        {
            // The first non-null field wins, in this fixed order. A leftover earlier field
            // therefore names the target instead of a later one. Returns null when nothing
            // matches, and callers fall back to the state or object name.
            if (_target != null) return Localization.instance.Localize(_target.m_name);
            if (_smelter != null) return Localization.instance.Localize(_smelter.m_name);
            if (_fire != null) return Localization.instance.Localize(_fire.m_name);
            if (_tap != null) return Utils.GetPrefabName(_tap.gameObject);
            if (_crop != null) return Utils.GetPrefabName(_crop.gameObject);
            if (_animal != null) return Utils.GetPrefabName(_animal.gameObject);
            if (_drop != null) return Utils.GetPrefabName(_drop.gameObject);
            if (_cooker != null) return Localization.instance.Localize(_cooker.m_name);
            if (_barrel != null) return Localization.instance.Localize(_barrel.m_name);
            if (_bench != null) return Localization.instance.Localize(_bench.m_name);
            if (_resortFrom != null) return Localization.instance.Localize(_resortFrom.m_name);
            if (_shield != null) return "Shield generator";
            if (_forage != null) return Utils.GetPrefabName(_forage.gameObject);
            if (_repair != null && _repair.m_piece != null) return Localization.instance.Localize(_repair.m_piece.m_name);
            if (_state == State.Plant) return "a spot to plant";
            return null;
        }
    }
}
