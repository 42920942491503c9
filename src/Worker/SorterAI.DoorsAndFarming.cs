using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Lifecycle;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        // the ways through a door: its forward and right while it stands open; once seen shut, the thinnest level
        // side of its largest solid box, which is remembered
        private static Vector3[] DoorAxes(Door door)
        {
            int id = door.GetInstanceID();
            // A door whose view is missing or invalid counts as shut, so it is measured from its
            // colliders like a closed one.
            bool shut = !door.m_nview || !door.m_nview.IsValid() || DoorState(door) == 0;
            // A cached single axis came from a shut measurement and stays valid even while the
            // door swings open; a cached pair is only reused while the door is open, so the first
            // time it is seen shut it gets measured.
            if (_doorAxes.TryGetValue(id, out var known) && (!shut || known.Length == 1))
                return known;

            // While open the leaf has swung, so its colliders no longer show the wall's thickness;
            // both horizontal axes are offered instead of one measured direction.
            var axes = new[] { door.transform.forward, door.transform.right };
            if (!shut) return axes;

            // The largest enabled solid box is taken as the door leaf, on the rule that it
            // dominates any handles or frames.
            var box = door.GetComponentsInChildren<BoxCollider>()
                .Where(b => b.enabled && !b.isTrigger)
                .OrderByDescending(b => b.size.x * b.size.y * b.size.z)
                .FirstOrDefault();
            var result = axes;
            if (box)
            {
                // Box size is local; lossyScale turns it into world units so the sides compare as
                // real lengths.
                var size = Vector3.Scale(box.size, box.transform.lossyScale);
                var sides = new[]
                {
                    new KeyValuePair<Vector3, float>(box.transform.right, Mathf.Abs(size.x)),
                    new KeyValuePair<Vector3, float>(box.transform.up, Mathf.Abs(size.y)),
                    new KeyValuePair<Vector3, float>(box.transform.forward, Mathf.Abs(size.z))
                }.Where(a => Mathf.Abs(Vector3.Dot(a.Key.normalized, Vector3.up)) < 0.5f)
                 .OrderBy(a => a.Value)
                 .ToList();
                if (sides.Count > 0)
                {
                    // Flattened onto the ground plane; a near-vertical side would shrink below 0.5
                    // squared length and fall back to the two open axes.
                    var through = Vector3.ProjectOnPlane(sides[0].Key, Vector3.up).normalized;
                    if (through.sqrMagnitude > 0.5f) result = new[] { through };
                }
            }

            // Stored even when it is still the two-axis fallback, so a later shut sighting can
            // replace it but an open one reuses it.
            _doorAxes[id] = result;
            if (result.Length == 1)
                Plugin.Log.LogInfo($"Peltedex: {door.m_name} at {door.transform.position}: through is {result[0].x:0.00}, {result[0].z:0.00}");
            return result;
        }

        // the middle of the doorway at the door's own height, from its solid colliders; remembered once seen shut
        private static Vector3 DoorwayCentre(Door door)
        {
            int id = door.GetInstanceID();
            bool shut = !door.m_nview || !door.m_nview.IsValid() || DoorState(door) == 0;
            // Only an open door reads the cache; a shut door is measured again each time and its
            // result overwrites the stored centre, since the open leaf's bounds would shift the
            // middle.
            if (!shut && _doorwayCentres.TryGetValue(id, out var known)) return known;

            var solids = door.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
            // With no solid colliders the door's own position stands in as the centre and nothing
            // is cached.
            if (solids.Count == 0) return door.transform.position;

            var bounds = solids[0].bounds;
            foreach (var c in solids.Skip(1)) bounds.Encapsulate(c.bounds);
            // Height comes from the door itself, not the bounds, so a tall frame does not lift the
            // centre above the floor.
            var centre = new Vector3(bounds.center.x, door.transform.position.y, bounds.center.z);
            if (shut) _doorwayCentres[id] = centre;
            return centre;
        }

        /// <summary>
        /// Backdating the last path search well past any refresh interval makes the next move
        /// search afresh.
        /// </summary>
        private void ForgetPath() => m_lastFindPathTime = -100f;

        // a path from one point ends within tolerance of the other
        private bool PathReaches(Vector3 from, Vector3 to, float tolerance)
        {
            if (!PathQuery(from, to, out var end, out _)) return false;
            return Vector3.Distance(end, to) <= tolerance;
        }

        // walk to just inside the door, open it unless an animal stands in the doorway, then walk on to just beyond
        // it; false once the crossing is over
        private bool UpdateCrossing(float dt)
        {
            if (!_door || !_door.m_nview || !_door.m_nview.IsValid())
            {
                EndCrossing(false);
                return false;
            }

            switch (_crossPhase)
            {
                case CrossPhase.Approach:
                    base.MoveTo(dt, _doorNear, 0.5f, ModConfig.Run.Value);
                    // Arrival counts on ground distance only, a bit wider than the 0.5 MoveTo
                    // tolerance, so uneven floors still end the approach.
                    if (Utils.DistanceXZ(_doorNear, transform.position) <= 1f)
                    {
                        base.StopMoving();
                        if (DoorState(_door) == 0 && AnimalAtGate(_door))
                        {
                            // The wait clock starts once and is cleared only after the wait ends,
                            // so the 10 s limit spans repeated calls.
                            if (_gateWaitStart < 0f) _gateWaitStart = Time.time;
                            if (Time.time - _gateWaitStart < GateWaitSeconds)
                            {
                                // The approach timeout is pushed forward while waiting so the wait
                                // cannot run into it.
                                _crossStart = Time.time;
                                return true;
                            }
                            Say("an animal is still at " + _door.m_name + "; going through anyway");
                        }
                        _gateWaitStart = -1f;
                        if (DoorState(_door) == 0)
                        {
                            var away = (transform.position - _door.transform.position).normalized;
                            // The bool tells the door which way to swing: true when the worker
                            // stands on the side its forward faces away from, so the leaf opens
                            // away from it.
                            _door.m_nview.InvokeRPC("UseDoor", Vector3.Dot(_door.transform.forward, away) < 0f);
                            // Set only when this worker opened it, so a door found already open is
                            // left open afterwards.
                            _openedDoor = true;
                        }
                        _crossPhase = CrossPhase.Opening;
                        _crossStart = Time.time;
                    }
                    else if (Time.time - _crossStart > DoorApproachTimeout + Vector3.Distance(_crossFrom, _doorNear) / 3f)
                    {
                        EndCrossing(false);
                        return false;
                    }
                    return true;

                case CrossPhase.Opening:
                    base.StopMoving();
                    // Gives the door 0.8 s to swing before checking; still shut after that means
                    // the use did not take, and the crossing is abandoned.
                    if (Time.time - _crossStart < DoorOpenWait) return true;
                    if (DoorState(_door) == 0)
                    {
                        EndCrossing(false);
                        return false;
                    }
                    _crossPhase = CrossPhase.Through;
                    _crossStart = Time.time;
                    return true;

                case CrossPhase.Through:
                {
                    var left = Vector3.ProjectOnPlane(_doorFar - transform.position, Vector3.up);
                    if (left.magnitude <= 0.4f)
                    {
                        base.StopMoving();
                        EndCrossing(true);
                        return false;
                    }
                    // Walks straight rather than by path search, since the doorway itself may not
                    // be on the navmesh.
                    base.MoveTowards(left.normalized, false);
                    if (Time.time - _crossStart > DoorThroughTimeout)
                    {
                        EndCrossing(false);
                        return false;
                    }
                    return true;
                }

                default:
                    return false;
            }
        }

        private void EndCrossing(bool through)
        {
            // Any crossing end invalidates stored paths, as the door's state or the worker's side
            // has changed.
            ForgetPaths();
            if (through)
            {
                Say("through the door");
                ForgetPath();
                _bestDist = float.MaxValue;
                _lastProgress = Time.time;
                // Only a successful crossing clears the door from the tried set, so a failed door
                // is not retried straight away.
                _doorTried.Remove(_door.GetInstanceID());
            }
            // Handed to the closing step even when the crossing failed, so a door opened and then
            // given up on still gets shut.
            if (_openedDoor && _door) _doorToClose = _door;
            _door = null;
            _openedDoor = false;
        }

        // a living tame animal other than the worker stands in the doorway
        private bool AnimalAtGate(Door door)
        {
            var centre = DoorwayCentre(door);
            foreach (var c in Character.GetAllCharacters())
            {
                // Players and wild or dead creatures never hold the door; only living tame ones
                // do.
                if (!c || c == m_character || c.IsPlayer() || !c.IsTamed() || c.IsDead()) continue;
                var pos = c.transform.position;
                // Counts within 2.2 m across and under 2 m height difference, so animals on
                // another floor do not block.
                if (Utils.DistanceXZ(pos, centre) <= 2.2f && Mathf.Abs(pos.y - centre.y) < 2f) return true;
            }
            return false;
        }

        // close the door we opened once clear of the doorway, retrying for a few seconds
        private void UpdateDoorClosing()
        {
            if (!_doorToClose) return;
            if (!_doorToClose.m_nview || !_doorToClose.m_nview.IsValid() || DoorState(_doorToClose) == 0)
            {
                _doorToClose = null;
                _closeGiveUp = 0f;
                return;
            }
            // Waits until the worker is 1.1 m clear of the doorway, so the swinging leaf does not
            // hit or trap it.
            if (Utils.DistanceXZ(DoorwayCentre(_doorToClose), transform.position) < 1.1f) return;

            // The 5 s give-up window starts on the first try after stepping clear, not when the
            // crossing ended.
            if (_closeGiveUp <= 0f) _closeGiveUp = Time.time + 5f;
            if (Time.time >= _closeNextTry)
            {
                // Retries every half second until the state reads shut or the window passes,
                // covering a lost or late RPC.
                _closeNextTry = Time.time + 0.5f;
                // Always passes false, unlike opening, since closing ignores the side.
                _doorToClose.m_nview.InvokeRPC("UseDoor", false);
            }
            if (Time.time > _closeGiveUp)
            {
                _doorToClose = null;
                _closeGiveUp = 0f;
            }
        }

        private static int DoorState(Door d) => d.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);

        // items not to deliver: what was just fetched, and on farming stations seed material up to a planting's worth
        private bool KeptInHand(SorterStation station, ItemDrop.ItemData item)
        {
            // A full flush delivers everything, including seeds and fresh fetches.
            if (_flushAll) return false;
            if (FreshlyFetched(ItemClassifier.PrefabName(item))) return true;
            if (!station || (station.CurrentMode != SorterStation.Mode.Farming &&
                             station.CurrentMode != SorterStation.Mode.Custom)) return false;
            string name = ItemClassifier.PrefabName(item);
            // Seeds are kept up to and including one batch; with PlantBatch 20, carrying 20 keeps
            // all, carrying 21 delivers all 21.
            return CropBook.IsSeedOnly(name) && CountCarried(name) <= PlantBatch;
        }

        private bool BadCell(Vector3 cell) =>
            _badCells.TryGetValue(cell, out var until) && Time.time < until;

        // the smallest spacing any crop here grows at
        private static float SmallestGrowRadius =>
            CropBook.All.Count > 0 ? CropBook.All.Min(x => x.GrowRadius) : 0f;

        // turn round from soil that needed more ground than any patch here had, for a while
        private void NoFit(Vector3 cell) => _noFit[cell] = Time.time + NoFitSeconds;

        // a cell the worker can take on now: not ground it turned away from moments ago either
        private bool Usable(Vector3 cell) =>
            !BadCell(cell) && (!_noFit.TryGetValue(cell, out var until) || Time.time >= until);

        // how much of a patch to take on at once: about a third of its ground, and at least one cell
        private static int RoomFor(int cells) => cells == 0 ? 0 : Mathf.Max(1, cells / 3);

        // the crop the worker is about to gather
        public Pickable CropTarget => _crop;

        private void StepSoilScan(SorterStation station) => _soil.Step(station.transform.position, Radius);

        // nothing to do: wander about the station and decide again once the idle wait is over
        private void UpdateIdleFarming(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            // Runs only on a tick after the idle wait has passed, not every frame.
            DecideFarming(station);    // a heartbeat, once every few seconds only, not every frame
        }

        private void DecideFarming(SorterStation station, bool eager = false)
        {
            // Scoring stations use their own loop and none of the fixed order below.
            if (station.UsesScoring) { DecideFarmingScored(station); return; }
            var home = station.transform.position;
            float radius = Radius;

            bool hasRoom = _carry.Inventory.HaveEmptySlot();
            // A planting trip under way is finished before anything else is weighed.
            if (ContinuePlantingTrip(station)) return;

            // carrying something no chest will take: plan the deliveries first
            if (_plan.Count == 0 && _carry.Inventory.GetAllItems().Any(
                    i => !KeptInHand(station, i) &&
                         ChestIndex.FindTarget(ItemClassifier.Classify(i), i, home, radius, transform.position, Strict) == null))
            {
                SetState(State.Plan);
                return;
            }

            // a loose item within reach first, then planting, then ripe crops, then loose items further off
            var drop = FindFarmDrop(home, radius);
            bool canCollect = drop != null && _carry.Inventory.CanAddItem(drop.m_itemData);
            // an item already within reach never waits behind fetching and planting from distant chests
            if (canCollect && Vector3.Distance(drop.transform.position, transform.position) <= NearDropRadius)
            {
                SetState(State.Collect);
                _drop = drop;
                return;
            }

            // Planting starts here only with at least 5 free cells; fewer wait until the fallback
            // below, after deliveries and mills.
            if (_soil.FreeCells.Count >= 5 && Time.time >= _replantBlockedUntil &&
                CropBook.All.Any(s => FindSource(station, s.Resource) != null))
            {
                // Needs up to 3 free slots (less if carrying holds fewer stacks) for seed and
                // harvest; short of that, deliver first.
                if (_carry.Inventory.GetEmptySlots() < Mathf.Min(3, ModConfig.CarryStacks.Value))
                {
                    SetState(State.Plan);
                    return;
                }
                if (TryStartPlanting(station, normal: true, seed: true)) return;
                // A failed start blocks this early planting for 30 s, so each heartbeat does not
                // retry the same failing trip.
                _replantBlockedUntil = Time.time + 30f;
            }

            if (hasRoom)
            {
                var ripe = FarmIndex.Ripe(home, radius).Where(c => !Ignored(c))
                    .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
                if (ripe != null) { SetState(State.Harvest); _crop = ripe; return; }
            }

            if (canCollect) { SetState(State.Collect); _drop = drop; return; }

            if (MillHands(station)) return;

            // room in hand: collect what waits at a mill
            if (hasRoom && MillOutput(station)) return;

            // Anything not kept in hand is delivered before the fallback planting and mill
            // fetching.
            if (_carry.Inventory.GetAllItems().Any(i => !KeptInHand(station, i))) { SetState(State.Plan); return; }

            if (TryStartPlanting(station, normal: true, seed: true)) return;

            // room in hand: fetch for a mill
            if (hasRoom && MillFetch(station)) return;

            if (_soil.FreeCells.Count > 0) ReportIdleSoil(station);
            SetState(State.Idle);
        }

        // the loop for scoring stations: every job is offered with a name and a cost, and the best one is taken
        private void DecideFarmingScored(SorterStation station)
        {
            if (ContinuePlantingTrip(station)) return;

            var inUse = new HashSet<string>();
            float notYet = OfferFarming(station, inUse);
            OfferDelivery(station, inUse, notYet);

            if (TakeBestJob()) return;
            if (_soil.FreeCells.Count > 0) ReportIdleSoil(station);
            SetState(State.Idle);
        }

        // offers pick-ups, harvests, planting, foraging and mill jobs; returns the planting time that waits for
        // free hands
        private float OfferFarming(SorterStation station, HashSet<string> inUse)
        {
            var home = station.transform.position;
            float radius = Radius;
            bool hasRoom = _carry.Inventory.HaveEmptySlot();

            if (hasRoom)
            {
                _offerTask = WorkTask.PickUpProduce;
                var drops = FarmDrops(home, radius);
                foreach (var d in drops)
                {
                    // Worth counts every stack within scooping reach of this drop, so one trip's
                    // haul is weighed, not one item.
                    int saved = drops.Where(o => Vector3.Distance(o.transform.position, d.transform.position) <= FarmScoopRadius)
                        .Sum(o => o.m_itemData.m_stack);
                    Offer($"pick up {saved} {DropScan.Name(d)}", d.transform.position,
                        Mathf.Min(saved, 40) * 0.7f + 0.5f, 0.5f, () =>
                    {
                        SetState(State.Collect); _drop = d;
                    });
                }

                _offerTask = WorkTask.Harvest;
                var ripe = FarmIndex.Ripe(home, radius).Where(c => !Ignored(c)).ToList();
                foreach (var c in ripe)
                {
                    Vector3 cpos = c.transform.position;
                    // Cluster capped at 8 so a large field does not outweigh every other job.
                    int nCluster = Mathf.Min(HarvestPerStop, ripe.Count(o => Vector3.Distance(o.transform.position, cpos) <= FarmReach));
                    Offer($"harvest {nCluster} crops", cpos, nCluster * 1f,
                        0.8f, () => { SetState(State.Harvest); _crop = c; });
                }
            }

            float notYet = 0f;
            if (_soil.FreeCells.Count > 0 && Time.time >= _replantBlockedUntil)
            {
                int prioNormal = station.Priority(WorkTask.Planting);
                int prioSeed = station.Priority(WorkTask.SeedPlants);
                // both kinds wanted at the same priority: offer them as one planting job
                bool preferCheap = prioNormal > 0 && prioNormal == prioSeed;

                if (preferCheap)
                {
                    notYet += OfferPlanting(station, WorkTask.Planting, normal: true, seed: true);
                }
                else
                {
                    if (prioNormal > 0) notYet += OfferPlanting(station, WorkTask.Planting, normal: true, seed: false);
                    if (prioSeed > 0) notYet += OfferPlanting(station, WorkTask.SeedPlants, normal: false, seed: true);
                }
            }

            OfferForage(station);
            OfferMillJobs(station, inUse, hasRoom);
            return notYet;
        }

        // offers a planting trip from the first chest holding a wanted plant to the free soil nearest it; with too
        // few free slots it offers nothing and returns the time the trip would take
        private float OfferPlanting(SorterStation station, WorkTask task, bool normal, bool seed)
        {
            // Takes the first crop in book order with a source chest, not the nearest or cheapest.
            var source = CropBook.All.Where(s => s.SeedPlant ? seed : normal)
                .Select(s => FindSource(station, s.Resource)).FirstOrDefault(c => c != null);
            if (source == null) return 0f;

            // prefer the patch the workers are already working at; only fall back to wherever free soil remains
            var free = FocusHasFreeSoil()
                ? _soil.FreeCells.Where(c => InFocus(c) && Usable(c)).ToList()
                : _soil.FreeCells.Where(Usable).ToList();
            if (free.Count == 0) return 0f;

            int batch = Mathf.Min(PlantBatch, RoomFor(free.Count));
            float tripTime = batch * 0.6f;
            var nearest = free.OrderBy(c => Vector3.Distance(c, source.transform.position)).First();

            // With too few slots nothing is offered; the trip time is returned so deliveries can
            // be weighed against the planting they would free hands for.
            if (_carry.Inventory.GetEmptySlots() < Mathf.Min(3, ModConfig.CarryStacks.Value))
            {
                _plantWaitsForHands = true;
                return tripTime;
            }

            _offerTask = task;
            Offer($"plant up to {batch}{(normal ? "" : " seed plants")}", source.transform.position,
                tripTime, batch * 0.4f, () =>
                {
                    if (TryStartPlanting(station, normal, seed)) return;
                    // Same 30 s block as the fixed loop, then a fresh decision instead of idling.
                    _replantBlockedUntil = Time.time + 30f;
                    DecideNext();
                }, nearest);
            return 0f;
        }
    }
}
