/*
 * Runs a worker's per-frame behaviour. UpdateAI resolves the worker's nest and decides whether to
 * follow, despawn, rescue, fight or pause. It then dispatches on the current State, either to a
 * mode-specific idle routine or to UpdateMove toward that state's target. UpdateMove walks toward
 * a goal every frame, but it calls the state's arrival action only on AI ticks, or it uses the
 * target from where the worker stands once _longReach is set. The fields for targets, _pauseUntil,
 * _longReach and progress tracking are shared across frames, so actions such as DoBarrelTap and
 * StartPick hand work on to later frames by setting them.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Picks the worker's next task from its nest's mode and priorities and walks it through to the end.
    /// </summary>
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// Finds the nest in up to three steps: the stored nest ID (with _stationHit as a one-entry
        /// cache), then a station whose WorkerId is this worker's ZDO id, then the ZDO link
        /// resolved through ZNetScene. It gives null when this worker's own view is missing or
        /// invalid.
        /// </summary>
        public SorterStation? Station
        {
            get
            {
                if (!m_nview || !m_nview.IsValid()) return null;
                var zdo = m_nview.GetZDO();
                // The nest ID is the real link; without one the worker ID or the ZDO connection is used,
                // and the owner then writes the nest ID so the next lookup takes the direct route.
                var nest = zdo.GetLong(Keys.NestId, 0L);
                if (nest != 0)
                {
                    // Station is read several times per frame, so the last hit is reused while its
                    // NestId still matches, avoiding a scan of SorterStation.All.
                    if (_stationHit && _stationHit.NestId == nest) return _stationHit;
                    // The result is cached even when it is null; the Unity null check above then
                    // fails on the next read and the scan runs again.
                    return _stationHit = SorterStation.All.FirstOrDefault(s => s && s.NestId == nest);
                }
                // Fallback for a worker with no nest ID stored: the nest that names this worker as
                // its own.
                var found = SorterStation.All.FirstOrDefault(s => s && s.WorkerId == zdo.m_uid);
                if (!found)
                {
                    // Last resort: the ZDO link is resolved to a live instance, and the
                    // SorterStation on it is used if there is one.
                    var nestGo = ZNetScene.instance.FindInstance(Keys.GetLink(zdo));
                    found = nestGo ? nestGo.GetComponent<SorterStation>() : null;
                }
                // Only the owner may write the ZDO, and a NestId of 0 is skipped because 0 is what
                // the read above treats as "no nest".
                if (found && found.NestId != 0 && m_nview.IsOwner())
                {
                    zdo.Set(Keys.NestId, found.NestId);
                    // The link is cleared once the nest ID is stored, so later reads take the nest
                    // ID route at the top instead.
                    zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                }
                return found;
            }
        }

        /// <summary>
        /// Gives ZDOID.None when there is no nest or the nest's view is missing or invalid.
        /// </summary>
        public ZDOID StationId
        {
            get
            {
                var station = Station;
                var nview = station ? station.GetComponent<ZNetView>() : null;
                if (!nview || !nview.IsValid()) return ZDOID.None;
                return nview.GetZDO().m_uid;
            }
        }

        public State CurrentState => _state;
        public Container? Target => _target;

        /// <summary>
        /// _station is set in UpdateAI only once a nest has been found, so the configured radius is
        /// used until then.
        /// </summary>
        private float Radius => _station ? _station.Radius : ModConfig.WorkRadius.Value;

        /// <summary>
        /// A negative configured reach is clamped to zero.
        /// </summary>
        private static float ExtendedReach => Mathf.Max(0f, ModConfig.ReachDistance.Value);

        public override void Awake()
        {
            base.Awake();
            // Start and UpdateAI use _carry without a null check, so a WorkerCarry is expected on
            // the same object.
            _carry = GetComponent<WorkerCarry>();

            // Each registration is guarded separately, so without a view none of these RPCs are
            // registered.
            if (m_nview) m_nview.Register(RpcCallHome, RPC_CallHome);
            if (m_nview) m_nview.Register(RpcNestGone, RPC_NestGone);
            if (m_nview) m_nview.Register(RpcDepart, RPC_Depart);
            if (m_nview) m_nview.Register<string, int, long>(RpcBring, RPC_Bring);
            if (m_nview) m_nview.Register(RpcFollowDie, RPC_FollowDie);
            if (m_nview) m_nview.Register<long>(RpcSendHome, RPC_SendHome);

            HookFight();
        }

        private void Start()
        {
            // A worker that loads in still holding items goes straight to planning where to put
            // them; otherwise it starts idle.
            SetState(_carry.Inventory.NrOfItems() > 0 ? State.Plan : State.Idle);
            // Clean up any problem state from the previous session
            if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
                m_nview.GetZDO().Set(Keys.Problem, "");
        }


        /// <summary>
        /// Returns false when the base AI declines the frame or the worker has just been destroyed,
        /// and true otherwise. The order of checks matters: following, then orphan handling, the
        /// no-nest stop, rescues, fighting, pause, leash, the pause timer, and finally the state
        /// switch.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            if (!base.UpdateAI(dt)) return false;
            var station = Station;
            // The nest has taken on another worker: this one has been replaced
            var replaced = station && !station.WorkerId.IsNone() && station.WorkerId != m_nview.GetZDO().m_uid;
            // The built-in follow command: its own job mode, unaffected by whether any smelter is registered
            if (!replaced && (Following || (station && station.CurrentMode == SorterStation.Mode.Follow)))
            {
                // A true result from UpdateFollow consumes the frame; otherwise, with a nest, the
                // normal logic below runs.
                if (UpdateFollow(dt, station)) return true;
                // no station: nothing to wait for
                if (!station) { StopMoving(); return true; }
            }

            // The orphan check runs once per OrphanCheckSeconds, not every frame.
            _orphanTimer -= dt;
            // A worker replaced at its nest, or without a nest for 30s, drops its load and leaves
            if (_orphanTimer <= 0f && (!Following || replaced))
            {
                _orphanTimer = OrphanCheckSeconds;
                // The missing count grows by one per check, not by elapsed time, and resets to
                // zero whenever the nest is found. With a grace of 3, for example, the fourth
                // consecutive missing check despawns the worker.
                _stationMissingFor = station ? 0f : _stationMissingFor + 1f;
                if (replaced || _stationMissingFor > StationMissingGrace)
                {
                    Plugin.Log.LogInfo($"Peltedex {m_nview.GetZDO().m_uid} has no station ({(replaced ? "replaced" : "nest gone")}); dropping carry and despawning");
                    _carry.DropAll();
                    ZNetScene.instance.Destroy(gameObject);
                    // Returning false after Destroy stops the rest of the frame from touching the
                    // destroyed object.
                    return false;
                }
            }
            if (!station)
            {
                StopMoving();
                return true;
            }
            // Remembered so that Radius can use the nest's own radius.
            _station = station;
            UpdateHeatShield();

            // The rescue checks run only just after the orphan timer has been reset: on that frame
            // and, because the next frame subtracts its own dt before comparing, usually on the
            // one after. When the timer is not being reset (following and not replaced), they do
            // not run.
            if (_orphanTimer >= OrphanCheckSeconds - dt &&
                (RescueIfUnderground(station) || RescueIfEmbedded(station) || RescueIfSwimming(station))) return true;
            if (CheckIdleTrapped(station)) return true;

            UpdateMeter();
            if (UpdateHop()) return true;
            if (UpdateFight(dt)) return true;

            // While paused, the worker still closes the lid and any open door, and reports what it
            // is doing.
            if (station.Paused)
            {
                StopMoving();
                CloseLid();
                UpdateDoorClosing();
                NoteDoing("paused");
                return true;
            }

            // A task that strays beyond the leash sends the worker home; idling, returning and bringing
            // are exempt.
            if (_state != State.Return && _state != State.Idle && _state != State.Bring &&
                Vector3.Distance(transform.position, station.transform.position) > LeashRadius + LeashSlack)
                SetState(State.Return);

            // The soil scan advances every frame while any farming task is enabled, whatever the
            // current state.
            if (TaskOn(WorkTask.Planting) || TaskOn(WorkTask.Harvest) || TaskOn(WorkTask.SeedPlants)) StepSoilScan(station);

            // _pauseUntil is set by actions, such as the one-second pause after filling a
            // fermenter or the tap delay in StartPick. It freezes only what follows, so the leash
            // and soil scan above still run.
            if (Time.time < _pauseUntil) { StopMoving(); return true; }

            UpdateDoorClosing();
            CloseLid();

            // A tick comes once per AITickSeconds. Movement runs every frame, but planning and
            // arrival actions wait for ticks, so a worker can stand at a target for up to one tick
            // interval.
            _tickTimer -= dt;
            var tick = _tickTimer <= 0f;
            if (tick) _tickTimer = ModConfig.AITickSeconds.Value;
            ApplyMachineCaps(station);
            // The owner stamps its ZDO once per AI tick
            if (tick && m_nview && m_nview.IsValid() && m_nview.IsOwner())
                SorterStation.StampOwner(m_nview.GetZDO());
            // A quest can start while this worker is mid-task, so the Departing check is every frame
            if (!_departing && station.OnQuest) RPC_Depart(0);

            switch (_state)
            {
                case State.Idle:
                    if (UpdateDeparture(station)) break; // heading to the playground, or just announced
                    if (tick) CheckWake(station);
                    if (tick && Time.time - _stateStart >= ModConfig.IdleSeconds.Value) Diagnose(station);
                    // Through short-circuiting, BringNext is tried only on a tick after the worker
                    // has been idle for IdleSeconds. The mode's idle routine runs when it is not
                    // that moment or when BringNext returns false.
                    if (!tick || Time.time - _stateStart < ModConfig.IdleSeconds.Value || !BringNext())
                        switch (station.CurrentMode)
                        {
                            case SorterStation.Mode.Smelting:
                                UpdateIdleSmelting(dt, station, tick);
                                break;
                            case SorterStation.Mode.Upkeep:
                                UpdateIdleUpkeep(dt, station, tick);
                                break;
                            case SorterStation.Mode.Farming:
                                UpdateIdleFarming(dt, station, tick);
                                break;
                            case SorterStation.Mode.Husbandry:
                                UpdateIdleHusbandry(dt, station, tick);
                                break;
                            case SorterStation.Mode.Custom:
                                UpdateIdleCustom(dt, station, tick);
                                break;
                            case SorterStation.Mode.Crafting:
                                UpdateIdleCrafting(dt, station, tick);
                                break;
                            case SorterStation.Mode.Forestry:
                                UpdateIdleForestry(dt, station, tick);
                                break;
                            case SorterStation.Mode.Mining:
                                UpdateIdleMining(dt, station, tick);
                                break;
                            case SorterStation.Mode.Fishing:
                                UpdateIdleFishing(dt, station, tick);
                                break;
                            case SorterStation.Mode.Trenching:
                                UpdateIdleTrenching(dt, station, tick);
                                break;
                            case SorterStation.Mode.Follow:
                                IdleWander(dt, station); // following, but not this player's - just mill about
                                break;
                            default:
                                UpdateIdle(dt, station, tick);
                                break;
                        }
                    break;
                case State.Plan:
                    // Between ticks the worker stands still instead of drifting while it waits to
                    // plan.
                    if (tick) DoPlan(station);
                    else StopMoving();
                    break;
                case State.Load:
                    // Load and Return pass the nest as near, so they leave _lastTarget unchanged
                    // (see UpdateMove).
                    UpdateMove(dt, station.SpawnPosition, tick, () => DoLoad(station), near: station);
                    break;
                case State.Return:
                    UpdateMove(dt, station.SpawnPosition, tick, () => DoReturn(station), near: station);
                    break;
                case State.Deliver:
                    // A delivery that has lost its container goes back to planning rather than
                    // DecideNext, because the load is still being carried.
                    if (!_target) { SetState(State.Plan); break; }
                    UpdateMove(dt, _target.transform.position, tick, () => DoDeliver(station), near: _target);
                    break;
                case State.Fetch:
                    if (!_target) { DecideNext(); break; }
                    UpdateMove(dt, _target.transform.position, tick, DoFetch, near: _target);
                    break;
                case State.Feed:
                    if (!_smelter) { DecideNext(); break; }
                    // The arrival distance here is SmelterArrive rather than a fixed value.
                    UpdateMove(dt, FeedGoal, tick, DoFeed, SmelterArrive, near: _smelter);
                    break;
                case State.Empty:
                    if (!_smelter) { DecideNext(); break; }
                    UpdateMove(dt, SmelterIndex.OutputPoint(_smelter), tick, DoEmpty, SmelterArrive, near: _smelter);
                    break;
                case State.Collect:
                    if (!_drop) { DecideNext(); break; }
                    // No near component is passed, so neither the outline check nor remote use
                    // applies to drops.
                    UpdateMove(dt, _drop.transform.position, tick, DoCollect, CollectArrive);
                    break;
                case State.Refuel:
                    if (!_fire) { DecideNext(); break; }
                    // Fixed arrival distances: 2.5 for machines and animals, 1.5 for crops,
                    // planting spots and forage.
                    UpdateMove(dt, _fire.transform.position, tick, DoRefuel, 2.5f, near: _fire);
                    break;
                case State.Extract:
                    if (!_tap) { DecideNext(); break; }
                    UpdateMove(dt, _tapPoint, tick, DoExtract, 2.5f, near: _tap);
                    break;
                case State.Harvest:
                    if (!_crop) { DecideNext(); break; }
                    UpdateMove(dt, _crop.transform.position, tick, DoHarvest, 1.5f, near: _crop);
                    break;
                case State.Plant:
                    UpdateMove(dt, _plantSpot, tick, () => DoPlant(station), 1.5f);
                    break;
                case State.FeedAnimal:
                    if (!_animal) { DecideNext(); break; }
                    UpdateMove(dt, _animal.transform.position, tick, DoFeedAnimal, 2.5f, near: _animal);
                    break;
                case State.Butcher:
                    if (!_animal) { DecideNext(); break; }
                    UpdateMove(dt, _animal.transform.position, tick, DoButcher, 2.5f, near: _animal);
                    break;
                case State.TakeFood:
                    if (!_cooker) { DecideNext(); break; }
                    UpdateMove(dt, _cooker.transform.position, tick, DoTakeFood, 2.5f, near: _cooker);
                    break;
                case State.FuelOven:
                    if (!_cooker) { DecideNext(); break; }
                    // Walks to the oven's fuel switch when it has one, otherwise to the oven
                    // itself.
                    UpdateMove(dt, _cooker.m_addFuelSwitch ? _cooker.m_addFuelSwitch.transform.position : _cooker.transform.position, tick, DoFuelOven, 2.5f, near: _cooker);
                    break;
                case State.Craft:
                    if (_craftStep == null)
                    {
                        DecideNext();
                        break;
                    }
                    // Crafting without a bench happens at the nest; -1 selects the configured
                    // arrival distance.
                    if (_bench) UpdateMove(dt, _bench.transform.position, tick, DoCraft, 2.5f, _bench);
                    else UpdateMove(dt, station.SpawnPosition, tick, DoCraft, -1f, station);
                    break;
                case State.CookIn:
                    if (!_cooker) { DecideNext(); break; }
                    UpdateMove(dt, _cooker.transform.position, tick, DoCookIn, 2.5f, near: _cooker);
                    break;
                case State.CookOut:
                    if (!_cooker) { DecideNext(); break; }
                    UpdateMove(dt, _cooker.transform.position, tick, DoCookOut, 2.5f, near: _cooker);
                    break;
                case State.BarrelIn:
                    if (!_barrel) { DecideNext(); break; }
                    UpdateMove(dt, _barrel.transform.position, tick, DoBarrelIn, 2.5f, near: _barrel);
                    break;
                case State.BarrelTap:
                    if (!_barrel) { DecideNext(); break; }
                    UpdateMove(dt, _barrel.transform.position, tick, DoBarrelTap, 2.5f, near: _barrel);
                    break;
                case State.PickOrder:
                    UpdatePickOrder(dt, tick);
                    break;
                case State.FuelShield:
                    if (!_shield) { DecideNext(); break; }
                    UpdateMove(dt, _shield.transform.position, tick, DoFuelShield, 2.5f, near: _shield);
                    break;
                case State.Resort:
                    if (!_resortFrom) { DecideNext(); break; }
                    UpdateMove(dt, _resortFrom.transform.position, tick, () => DoResort(station), near: _resortFrom);
                    break;
                case State.Forage:
                    if (!_forage) { DecideNext(); break; }
                    UpdateMove(dt, _forage.transform.position, tick, DoForage, 1.5f, _forage);
                    break;
                case State.Chop:
                    // The chop bookkeeping is released before another task is chosen.
                    if (!_chopTarget) { ChopTargetGone(); DecideNext(); break; }
                    // While clearing with a clear-at spot set, the worker walks to that spot
                    // instead of the tree.
                    UpdateMove(dt, ClearingNow && _clearAt.HasValue ? _clearAt.Value : _chopTarget.transform.position,
                        tick, DoChop, ChopArrive, _chopTarget);
                    break;
                case State.PlantTree:
                    UpdateMove(dt, _treeSpot, tick, () => DoPlantTree(station), 1.5f);
                    break;
                case State.Fish:
                    UpdateFishing(dt, station, tick);
                    break;
                case State.Bring:
                    UpdateBring(dt, tick);
                    break;
                case State.Flatten:
                    UpdateFlatten(dt, tick);
                    break;
                case State.Trench:
                    UpdateTrenching(dt, tick);
                    break;
                case State.Shovel:
                    UpdateShovelling(dt, tick);
                    break;
                case State.CookWait:
                    UpdateCookWait(dt, tick);
                    break;
                case State.Repair:
                    if (!_repair) { DecideNext(); break; }
                    UpdateMove(dt, _repair.transform.position, tick, DoRepair, 2.5f, near: _repair);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Default-mode idle: wanders every frame, but decides only on ticks after IdleWait seconds
        /// in the state. Stations that use scoring hand the whole decision to DecideSorting.
        /// </summary>
        private void UpdateIdle(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            if (station.UsesScoring) { DecideSorting(station); return; }
            // Anything carried gets sorted first
            if (_carry.Inventory.NrOfItems() > 0)
            {
                SetState(State.Plan);
                return;
            }
            // Load from the nest only when something in it has a place to go
            if (station.Priority(WorkTask.SortNest) > 0 && _carry.Inventory.HaveEmptySlot() &&
                station.Container.GetInventory().GetAllItems().Any(i => Placeable(station, i)))
            {
                SetState(State.Load);
                return;
            }
            SetState(State.Idle);
        }

        /// <summary>
        /// Each call first tries door crossing and sidestepping, then remote use, then the
        /// trap-spot check and reach spot, and only then walks. Arrival runs the callback only on a
        /// tick, so the caller's action fires at most once per AI tick.
        /// </summary>
        private void UpdateMove(float dt, Vector3 goal, bool tick, Action arrive, float arriveDist = -1f,
            Component? near = null)
        {
            if (Crossing && UpdateCrossing(dt)) return;
            if (UpdateSidestep()) return;
            _moveGoal = goal;
            _moveNear = near;
            // The nest is never recorded as the last target.
            if (near != Station) _lastTarget = near;
            // Once set, _longReach is not cleared here and stays on until other code resets it.
            if (!_longReach && UsedRemotely(near)) _longReach = true;
            // Used where it stands: the order is carried out as if the worker were standing there.
            if (_longReach)
            {
                // The goal is nothing to walk to any more, so clear whatever direction was left over
                StopMoving();
                // The reach is recorded before the action so the action runs as though from the
                // goal.
                if (tick)
                {
                    RememberReach(goal, transform.position);
                    arrive();
                }
                return;
            }
            if (NearTrapSpot(goal))
            {
                base.StopMoving();
                // The way passes where the worker got trapped: use the target from afar where allowed
                if (_state != State.Chop && _state != State.PlantTree && _state != State.Plant &&
                    _state != State.Load && _state != State.Return && ModConfig.ReachWhenBlocked.Value)
                {
                    if (near && near != Station) UseFromAfar(near, "the way there passes where he got trapped");
                    // Set even when there is no usable target, so the next frame goes through the
                    // long-reach branch above and runs the action there.
                    _longReach = true;
                    return;
                }
                // A declined tree spot is dropped so the same spot isn't chosen again
                if (_state == State.PlantTree)
                    _treeSpots.RemoveAll(p => Utils.DistanceXZ(p, _treeSpot) < 1f);
                // Backoff supplies how long the target is ignored before it can be chosen again.
                if (near && near != Station) Ignore(near, Backoff(near));
                Say($"not walking on to {TargetName() ?? _state.ToString()}: the way passes where he got trapped");
                DecideNext();
                return;
            }
            if (UpdateReachSpot(dt, goal)) return;
            // A negative argument means the configured default.
            if (arriveDist < 0f) arriveDist = ModConfig.ArriveDistance.Value;

            // Where to aim: a spot near but not inside the thing being used
            var approach = ApproachFor(near, goal);
            var moving = MoveTo(dt, approach, arriveDist, ModConfig.Run.Value);
            // The interaction is done once the worker is close enough to what it wants to touch -
            // which may be the goal or the approach itself
            var dist = Mathf.Min(Utils.DistanceXZ(goal, transform.position),
                Utils.DistanceXZ(approach, transform.position));
            // Arrival needs MoveTo to have returned true and the worker to be within arriveDist +
            // 0.75 of the goal or approach point, or within ArriveDistance of the target's
            // collider outline. For example, with 2.5 the worker counts as arrived at 3.25.
            if (moving && (dist <= arriveDist + 0.75f ||
                           (near && DistanceToOutline(near) <= ModConfig.ArriveDistance.Value)))
            {
                StopMoving();
                Reached(near);
                if (tick) arrive();
                return;
            }
            // Progress is judged by how close the worker actually gets
            if (dist < _bestDist - ProgressStep)
            {
                _bestDist = dist;
                _lastProgress = Time.time;
            }
            var noPath = moving;
            // The no-path timer starts at the first true result from MoveTo and is reset by any
            // false one.
            if (!moving) _noPathSince = -1f;
            else if (_noPathSince < 0f) _noPathSince = Time.time;
            var blocked = noPath && Time.time - _noPathSince > NoPathGraceSeconds;
            // Escalation order: one sidestep (only when stuck rather than blocked), then door
            // crossings up to MaxDoorTries when farther than CloseEnoughToReach, then GiveUp with
            // the reason.
            if (blocked || Time.time - _lastProgress > ModConfig.StuckSeconds.Value)
            {
                if (!blocked && !_sidestepped && !Crossing)
                {
                    StartSidestep(goal);
                    return;
                }
                if (Vector3.Distance(goal, transform.position) > CloseEnoughToReach && !Crossing && _doorTries < MaxDoorTries && TryStartDoorCrossing(goal))
                {
                    _doorTries++;
                    return;
                }
                GiveUp(blocked ? "no path" : "stuck");
            }
        }

        /// <summary>
        /// Clears all movement progress tracking. Call before starting to move
        /// to a new destination.
        /// </summary>
        private void ResetProgress()
        {
            // float.MaxValue makes the first measured distance count as progress, and -1 means no
            // no-path timer is running.
            _bestDist = float.MaxValue;
            _lastProgress = Time.time;
            _noPathSince = -1f;
        }

        /// <summary>
        /// The distance from the worker to the nearest part of the component's colliders, falling back
        /// to its centre when it has none.
        /// </summary>
        private float DistanceToOutline(Component target)
        {
            // Disabled and trigger colliders are skipped. The bounds are axis-aligned boxes
            // measured in XZ, so height is ignored. For example, a worker 3 m from a 4 m wide
            // box's centre is given 1 m.
            var nearest = float.MaxValue;
            foreach (var c in target.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                var p = c.bounds.ClosestPoint(transform.position);
                nearest = Mathf.Min(nearest, Utils.DistanceXZ(p, transform.position));
            }
            return nearest != float.MaxValue ? nearest : Utils.DistanceXZ(target.transform.position, transform.position);
        }

        /// <summary>
        /// Acts only while the fermenter is still empty. One carried item whose prefab name equals
        /// _cookFrom is removed and sent to the fermenter as the name's stable hash.
        /// </summary>
        private void DoBarrelIn()
        {
            if (!_barrel || !_barrel.m_nview.IsValid() || _barrel.GetStatus() != Fermenter.Status.Empty)
            {
                DecideNext();
                return;
            }
            var item = _carry.Inventory.GetAllItems().FirstOrDefault(i => ItemClassifier.PrefabName(i) == _cookFrom);
            if (item == null || !_carry.Inventory.RemoveItem(item, 1))
            {
                DecideNext();
                return;
            }
            // Saved right after removal, so the stored carry already lacks the item when the
            // fermenter receives it.
            _carry.Save();
            _barrel.m_nview.InvokeRPC("RPC_AddItem", _cookFrom.GetStableHashCode(), false);
            Say("filled the fermenter with " + _cookFrom);
            _pauseUntil = Time.time + 1f;
            DecideNext();
        }

        /// <summary>
        /// Acts only when the fermenter reports Ready. After tapping, the worker waits the tap
        /// delay plus 0.8 s and then collects what drops near the output point.
        /// </summary>
        private void DoBarrelTap()
        {
            if (!_barrel || !_barrel.m_nview.IsValid() || _barrel.GetStatus() != Fermenter.Status.Ready)
            {
                DecideNext();
                return;
            }
            _barrel.m_nview.InvokeRPC("RPC_Tap");
            Say("tapped the fermenter for " + _cookFrom);
            StartPick(_cookFrom,
                _barrel.m_outputPoint ? _barrel.m_outputPoint.position : _barrel.transform.position,
                _barrel.m_tapDelay + 0.8f, true, PickRadius);
        }

        /// <summary>
        /// The worker is frozen for wait seconds, and the pick window closes 4 s after that. For
        /// example, with wait 2.8 nothing found by 6.8 s ends the order.
        /// </summary>
        private void StartPick(string prefab, Vector3 center, float wait, bool goods = true, float radius = PickRadius)
        {
            _pickGoods = goods;
            _pickRadius = radius;
            SetState(State.PickOrder);
            _pickPrefab = prefab;
            _pickCenter = center;
            _pauseUntil = Time.time + wait;
            _pickUntil = Time.time + wait + 4f;
        }

        /// <summary>
        /// Each frame picks the nearest live, unplaced drop with the wanted name within _pickRadius
        /// of _pickCenter. With none, it waits until the window closes. A far drop is walked to,
        /// and a near one is taken on a tick.
        /// </summary>
        private void UpdatePickOrder(float dt, bool tick)
        {
            var drop = DropScan.Live
                .Where(d => d && d.m_nview && d.m_nview.IsValid() && !Placed(d) && DropScan.Name(d) == _pickPrefab &&
                            Vector3.Distance(d.transform.position, _pickCenter) <= _pickRadius)
                .OrderBy(d => Vector3.Distance(d.transform.position, transform.position))
                .FirstOrDefault();
            if (!drop)
            {
                if (Time.time > _pickUntil)
                {
                    DecideNext();
                    return;
                }
                StopMoving();
                return;
            }
            if (Utils.DistanceXZ(drop.transform.position, transform.position) > 1.5f && !_longReach)
            {
                MoveTo(dt, drop.transform.position, 1.2f, ModConfig.Run.Value);
                // Taking too long to get there: pick it up from where he stands
                if (Time.time > _pickUntil + 10f) _longReach = true;
                return;
            }
            StopMoving();
            if (!tick) return;
            if (!drop.CanPickup(false))
            {
                // A drop that cannot be picked up yet gets an ownership request, and the pickup is
                // retried on the next tick.
                drop.RequestOwn();
                return;
            }
            var taken = TakeDrop(drop);
            if (_pickGoods) AddGoods(_pickPrefab, taken);
            // Each successful take pushes the window 1 s ahead, so successive drops from the same
            // output are gathered. The order ends once none has appeared for that second.
            if (taken > 0) _pickUntil = Time.time + 1f;
        }

        // RPC methods
        private void RPC_NestGone(long sender)
        {
            // Only the owner acts; the load is dropped before the worker is destroyed, so the
            // items stay in the world.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            Say("his nest was destroyed; dropping his load and leaving");
            _carry.DropAll();
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
