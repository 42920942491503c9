/*
 * Builds plain-language reasons why the worker's enabled tasks are stalled, and picks and starts
 * door crossings. Each Diagnose method checks one family of tasks around the nest's position
 * within Radius and appends a message to the shared found list for each blocker it sees.
 * NoteStarved tracks tasks held back by higher-priority work and logs about them at most every 30
 * seconds. TryStartDoorCrossing asks FindCrossing for a door, which falls back to
 * FindTwoDoorCrossing, and stores the chosen door and its two marks in the crossing fields;
 * DoorSides works out the two marks for a single door.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Upkeep;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
    private void DiagnoseSmelting(SorterStation station, List<string> found)
    {
        // Returns at once when none of the machine-related tasks is on, so the smelter index is
        // not queried for nothing.
        if (!AnyOn(WorkTask.SmelterFuel, WorkTask.OreAndScrap, WorkTask.EitrRefinery, WorkTask.Kilns,
                   WorkTask.CollectOutput, WorkTask.Windmills, WorkTask.SpinningWheels))
            return;
        var position = station.transform.position;

        var near = SmelterIndex.Near(position, Radius);
        // An empty neighbourhood is only reported while the nest is in Smelting mode; in any other
        // mode it returns silently.
        if (near.Count == 0)
        {
            if (station.CurrentMode == SorterStation.Mode.Smelting)
                found.Add($"Smelting: no furnace, kiln or refinery within {Radius:0} m of the nest");
            return;
        }

        // Everything below works on the machines not marked as ignored; the empty-range check
        // above still counts ignored ones.
        var live = near.Where(s => !Ignored(s)).ToList();

        if (TaskOn(WorkTask.SmelterFuel))
        {
            // A furnace is dry when it has queued ore but less than one unit of fuel.
            var dry = live.Where(f =>
                SmelterIndex.IsFurnace(f) && f.GetQueueSize() > 0 && f.GetFuel() < 1).ToList();
            var noCoal = dry.Count > 0 ? NoneOf(station, "Coal") : null;
            if (noCoal != null)
            {
                var kiln = live.Any(SmelterIndex.IsKiln);
                var logs = (bool)FindSource(station, "Wood");
                // why is "" when Kilns is off, a reason when no kiln or no wood is found, and null
                // when a kiln and wood both exist, because the kiln can make the coal and nothing
                // is reported then.
                var why = !TaskOn(WorkTask.Kilns) ? "" : !kiln ? ", and no charcoal kiln in range to make it" :
                    !logs ? ", and no wood for the kiln" : null;
                if (why != null)
                    found.Add($"Smelter fuel: ore waiting but no coal ({Names(dry)}): {noCoal}{why}");
            }
        }

        // Wood is near its reserve when stock minus the kiln reserve is under 5. With a reserve of
        // 20, 22 wood gives 2 and is reported, while 30 gives 10 and is not; with no wood at all
        // the line is skipped.
        if (TaskOn(WorkTask.Kilns) && live.Any(SmelterIndex.IsKiln) && CoalShort(station) &&
            CountStock(station, "Wood") > 0 && CountStock(station, "Wood") - Num(SorterStation.Num.KilnWoodReserve) < 5)
            found.Add($"Kilns: coal is under the nest's stock, but the wood is at its reserve of {Num(SorterStation.Num.KilnWoodReserve)} (K window: kiln wood reserve)");

        if (TaskOn(WorkTask.OreAndScrap))
        {
            var labelled = ChestIndex.Labelled(position, Radius);
            // Only idle furnaces with room for more ore are checked.
            foreach (var f in live.Where(f =>
                         SmelterIndex.IsFurnace(f) && f.GetQueueSize() == 0 && SmelterIndex.OreRoom(f) > 0))
            {
                // Picks the first input he neither carries nor can find at the nest or a chest of
                // its own label, yet which sits in some other labelled chest in range.
                var ore = SmelterIndex.Inputs(f).FirstOrDefault(i =>
                    CountCarried(i) == 0 && !FindSource(station, i) &&
                    labelled.Any(c => c.GetInventory().GetAllItems().Any(x => ItemClassifier.PrefabName(x) == i)));
                if (ore != null)
                {
                    var chest = labelled.First(c =>
                        c.GetInventory().GetAllItems().Any(x => ItemClassifier.PrefabName(x) == ore));
                    found.Add($"Ore and scrap: the {ItemName(ore)} is in {A(CategoryRegistry.DisplayName(ChestLabel.Get(chest)))} chest; he only takes it from the nest or {A(LabelFor(ore))} chest");
                    // One ore message is enough, so the loop stops at the first furnace that
                    // yields one.
                    break;
                }
            }
        }

        if (TaskOn(WorkTask.EitrRefinery))
            foreach (var f in live.Where(f =>
                         SmelterIndex.IsFueled(f) && !SmelterIndex.IsFurnace(f) && !SmelterIndex.IsHeater(f) &&
                         f.GetQueueSize() > 0 && f.GetFuel() < 1))
            {
                var why = NoneOf(station, SmelterIndex.FuelPrefab(f));
                if (why != null)
                    found.Add($"Eitr refinery: {Names(new[] { f })} has work but no fuel: {why}");
            }

        // Capped machines are grouped by m_name so each kind is reported once, through its first
        // member.
        foreach (var f in live.Where(station.MachineCapped).GroupBy(m => m.m_name).Select(g => g.First()))
            found.Add($"Machines: {Names(new[] { f })} left alone: what it makes is at the nest's limit (K window: Machines: stop at)");
    }

    private void DiagnoseUpkeep(SorterStation station, List<string> found)
    {
        var position = station.transform.position;

        if (AnyOn(WorkTask.Fires, WorkTask.Torches))
        {
            // Fires with room for fuel that are running low are grouped by fuel item, so each fuel
            // gets a single message with its count.
            var low = UpkeepIndex.Fires(position, Radius)
                .Where(f => !Ignored(f) && UpkeepIndex.FuelRoom(f) > 0 && UpkeepIndex.Low(f)).ToList();
            foreach (var group in low.GroupBy(UpkeepIndex.FuelPrefab))
            {
                var why = NoneOf(station, group.Key);
                if (why != null)
                    found.Add($"Fires: {group.Count()} low on {ItemName(group.Key)}: {why}");
            }
        }

        if (TaskOn(WorkTask.HotTubs))
        {
            // A heater counts as cold below half of its full fuel level.
            var cold = SmelterIndex.Near(position, Radius).Where(s =>
                SmelterIndex.IsHeater(s) && !Ignored(s) && s.GetFuel() < HeaterFull(s) * 0.5f).ToList();
            foreach (var group in cold.GroupBy(SmelterIndex.FuelPrefab))
            {
                var why = NoneOf(station, group.Key);
                // When fuel exists but is held back, he reports it only if the station keeps a
                // reserve of it and none is spare above that reserve.
                if (why != null)
                    found.Add($"Heaters out of fuel ({Names(group)}): {why}");
                else if (station.HeaterReserve(group.Key) > 0 && HeaterFuelSpare(group.Key) <= 0)
                    found.Add($"Heaters left cold ({Names(group)}): {ItemName(group.Key)} is at or under the {station.HeaterReserve(group.Key)} he keeps in stock");
            }
        }

        if (TaskOn(WorkTask.ShieldGenerators))
            foreach (var shield in Shields(position, Radius).Where(s => ShieldRoom(s) > 0))
            {
                var kinds = shield.m_fuelItems.Where(f => f != null).Select(f => f.gameObject.name).ToList();
                // Reported only when every accepted fuel is missing; the message names the label
                // chest of the first kind. The loop stops after the first shield reported.
                if (kinds.Count > 0 && kinds.All(f => NoneOf(station, f) != null))
                {
                    found.Add($"Shield generators: need fuel ({string.Join(" or ", kinds.Select(ItemName).ToArray())}): none in the nest or {A(LabelFor(kinds[0]))} chest in range");
                    break;
                }
            }

        // Only reported when the task was picked by hand and the nest is not in the Deep North.
        if (TaskOn(WorkTask.ShovelSnow) && station.ChosenByHand(WorkTask.ShovelSnow) &&
            !DeepNorthAt(position))
            found.Add("Shovel snow: only done by a nest in the Deep North");
    }

    private void DiagnoseFishing(SorterStation station, List<string> found)
    {
        if (!TaskOn(WorkTask.Fishing)) return;
        // Fish held are compared with the station's "Fish" limit; at or above it fishing has
        // stopped and bait is not checked.
        var fish = AllFishHeld(station);
        var limit = station.FishLimit("Fish");
        if (fish >= limit)
        {
            found.Add($"Fishing: stopped, {fish} fish stored and the limit is {limit} (K window: fish limit)");
            return;
        }
        // An empty exclusion list asks whether any bait at all is available.
        if (AnyBait(station, new string[0], out _) == null)
            found.Add("Fishing: no bait in the nest or a chest of its label in range");
    }

    /// <summary>
    /// Tasks offered at the winning tier clear their starvation entry and log as waiting again;
    /// offered tasks on other tiers record when starvation began and when it was last seen.
    /// </summary>
    private void NoteStarved(List<WorkTask> offered, Dictionary<WorkTask, int> prio, int tier)
    {
        var now = Time.time;
        foreach (var id in offered)
            if (prio[id] == tier)
            {
                // Remove is true only when the task was starved before, so the "waiting" note
                // appears once per recovery.
                if (_starvedSince.Remove(id))
                    LogFixed(WorkTasks.Of(id).Name + ": waiting");
            }
            else
            {
                if (!_starvedSince.ContainsKey(id)) _starvedSince[id] = now;
                _starvedLast[id] = now;
            }

        // The report runs at most every 30 seconds.
        if (now < _nextStarveNote) return;
        _nextStarveNote = now + 30f;
        // Iterates over a copy because entries are removed while looping.
        foreach (var entry in _starvedSince.ToList())
        {
            var id = entry.Key;
            var since = entry.Value;
            // An entry stays only if the task was starved within the last 60 seconds; it is
            // reported once it has been starved for StarvedSeconds. A task last seen 70 seconds
            // ago is dropped instead.
            if (_starvedLast.TryGetValue(id, out var last) && now - last < 60f)
            {
                if (now - since >= StarvedSeconds)
                    LogProblem(WorkTasks.Of(id).Name + ": waiting: there's work, but jobs of a higher priority keep coming first (K window: give it a lower number)");
            }
            else _starvedSince.Remove(id);
        }
    }

    private void DiagnoseFarming(SorterStation station, List<string> found)
    {
        var position = station.transform.position;

        // Foraging is only diagnosed while he has an empty carry slot.
        if (TaskOn(WorkTask.Foraging) && _carry.Inventory.HaveEmptySlot())
        {
            var wild = FarmIndex.All(position, Radius).Where(p =>
                !p.GetPicked() && !Ignored(p) && ForageItem(p) != null).ToList();
            // Wild pickables exist but none are allowed, so the nest's forage limits are blocking;
            // up to four distinct item names are listed.
            if (wild.Count > 0 && Forageable(station).Count == 0)
                found.Add("Foraging: wild food at the nest's limit (" +
                          string.Join(", ", wild.Select(ForageItem).Distinct().Select(ItemName).Take(4).ToArray()) + ") (K window: forage limits)");
        }

        if (AnyOn(WorkTask.Windmills, WorkTask.SpinningWheels))
            foreach (var f in Mills(station).Where(m => m.GetQueueSize() == 0 && SmelterIndex.OreRoom(m) > 0))
            {
                // Looks for a planting crop in stock with nothing spare above the seed reserve.
                var waiting = SmelterIndex.Inputs(f)
                    .FirstOrDefault(i => CropBook.IsPlantingStock(i) && CountStock(station, i) > 0 && SpareForMilling(station, i) <= 0);
                if (waiting == null) continue;
                // If any input of this mill can still be milled, the mill is not blocked by seeds
                // and is skipped.
                if (SmelterIndex.Inputs(f).Any(i => SpareForMilling(station, i) > 0)) continue;
                found.Add($"Windmills: {ItemName(waiting)} kept for planting: only what's above the seed reserve of {Num(SorterStation.Num.SeedReserve)} is milled (mod config)");
                break;
            }
    }

    private void DiagnoseOther(SorterStation station, List<string> found)
    {
        var home = station.transform.position;

        if (TaskOn(WorkTask.OvenFuel))
        {
            // Ovens wanting fuel are grouped by fuel item, one message per fuel.
            var hungry = UpkeepIndex.Cookers(home, Radius)
                .Where(o => UpkeepIndex.IsOven(o) && !Ignored(o) && UpkeepIndex.OvenUrgency(o) > 0).ToList();
            foreach (var group in hungry.GroupBy(UpkeepIndex.OvenFuelPrefab))
            {
                var why = NoneOf(station, group.Key);
                if (why != null)
                    found.Add($"Oven fuel: ovens need {ItemName(group.Key)} ({Names(group)}): {why}");
            }
        }

        // Loose drops are also checked when idle sorting is on and the nest has a mode.
        if (TaskOn(WorkTask.TidyUp) || (station.IdleSorting && station.CurrentMode != SorterStation.Mode.None))
        {
            // Drops must be valid, pickable, old enough, not in water and within Radius. The scan
            // keeps the first 60 before filtering out drops that already have a home chest.
            var loose = DropScan.Live
                .Where(d => d && d.m_nview && d.m_nview.IsValid() && !Ignored(d) && DropScan.Pickable(d) &&
                       Time.time - d.m_spawnTime >= TidyMinAge && !Placement.Wet(d.transform.position) &&
                       Vector3.Distance(d.transform.position, home) <= Radius)
                .Take(60)
                .Where(d => !HasHome(station, d))
                .ToList();
            // The set of labels on labelled chests in range.
            var labels = new HashSet<string>(ChestIndex.Labelled(home, Radius).Select(ChestLabel.Get));
            // A drop lacks a chest when its category has no labelled chest in range; the
            // remainder, including drops with no category, counts as having chests that are full.
            var noChest = loose.Where(d => { var c = DropCategory(d); return c != null && !labels.Contains(c.Id); }).ToList();
            var roomless = loose.Except(noChest).ToList();
            if (noChest.Count > 0)
                found.Add("Tidy up: things on the ground with no chest of their label (" +
                          DropNames(noChest) + "): label chests for them (" +
                          string.Join(", ", noChest.Select(DropCategory).Where(c => c != null).Select(c => c.Name).Distinct().OrderBy(n => n).Take(3).ToArray()) + ")");
            if (roomless.Count > 0)
                found.Add($"Tidy up: things on the ground whose chests are full ({DropNames(roomless)}): make room, or add another chest of that label");
        }

        // Up to three distinct localised item names, sorted.
        string DropNames(IEnumerable<ItemDrop> ds) => string.Join(", ",
            ds.Select(d => Localization.instance.Localize(d.m_itemData.m_shared.m_name)).Distinct().OrderBy(n => n).Take(3).ToArray());

        if (TaskOn(WorkTask.Resin) && !TaskOn(WorkTask.Trees))
            found.Add("Resin: only gathered where he fells trees, and Trees is off");

        // The two Butchering checks do not overlap: one needs the config switch on and no animal
        // kinds chosen, the other needs the switch off.
        if (station.ChosenByHand(WorkTask.Butchering) &&
            ModConfig.Butchering.Value && station.ButcherKinds.Count == 0)
            found.Add($"Butchering: no animal chosen (look at one and press Shift+{ModConfig.LabelKey.Value})");
        if (station.ChosenByHand(WorkTask.Butchering) &&
            !ModConfig.Butchering.Value)
            found.Add("Butchering: switched off in the mod's config");
    }

    // the house chores: doors are the elaborate part, they can open and be transited
    private bool Crossing => _door;

    private bool TryStartDoorCrossing(Vector3 goal)
    {
        // anyDoor is false, so doors still waiting out their retry time or marked as traps are
        // skipped.
        var door = FindCrossing(goal, false, out var near, out var far);
        if (!door) return false;
        _door = door;
        _doorNear = near;
        _doorFar = far;
        _crossPhase = CrossPhase.Approach;
        _crossStart = Time.time;
        _crossFrom = transform.position;
        _openedDoor = false;
        // Marks this door so FindCrossing skips it until DoorRetrySeconds have passed, stopping
        // him from picking the same door again right away.
        _doorTried[door.GetInstanceID()] = Time.time + DoorRetrySeconds;
        _lastCrossDoor = door;
        _lastCrossFrom = near;
        _lastCrossTime = Time.time;
        // The old path is dropped so movement follows the crossing phases from the Approach phase.
        ForgetPath();
        _mDoors++;
        Say($"going through {door.m_name} at {door.transform.position}");
        return true;
    }

    /// The door to go through to get from where he is to where he's going: one whose pivot line is
    /// in his way, with both a reachable doorway mark on his side and a clear path to where he's
    /// going on the far side (ray cast along the wall the door is set in).
    private Door FindCrossing(Vector3 goal, bool anyDoor, out Vector3 bestNear, out Vector3 bestFar)
    {
        // Keeps the door with the smallest walk to its near mark plus the walk from its far mark
        // to the goal.
        Door best = null;
        var bestDistance = float.MaxValue;
        bestNear = default;
        bestFar = default;
        // Only the 12 nearest doors within DoorSearchRadius are tried, closest first.
        foreach (var door in DoorIndex.Near(transform.position, DoorSearchRadius).OrderBy(
                     d => Vector3.Distance(d.transform.position, transform.position)).Take(12))
        {
            if (!anyDoor && _doorTried.TryGetValue(door.GetInstanceID(), out var retryAt) && Time.time < retryAt)
                continue;
            if (!anyDoor && _trapDoors.TryGetValue(door.GetInstanceID(), out var badUntil) && Time.time < badUntil)
                continue;
            var centre = DoorwayCentre(door);
            foreach (var axis in DoorAxes(door))
            {
                var along = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
                // The near mark is on the same side of the doorway as he stands. A sign of zero,
                // when he is exactly on the line, is treated as positive.
                var s = Mathf.Sign(Vector3.Dot(along, transform.position - centre));
                if (s == 0f) s = 1f;
                var near = centre + along * s * DoorSideOffset;
                var far = centre - along * s * DoorSideOffset;
                // the side he's standing on, and the path he'd be given the other way if steered
                // there: the connection has to be on the path itself, not just near both ends, or
                // two pens that share a near door find those doors' far marks connected while the
                // path between them never is (it goes through the pen instead)
                if (!PathReaches(transform.position, near, 1.5f) || !PathReaches(far, goal, ModConfig.ArriveDistance.Value + 1.5f))
                    continue;
                // For example, 3 m to the near mark and 10 m from the far mark to the goal give
                // 13.
                var distance = Vector3.Distance(transform.position, near) + Vector3.Distance(far, goal);
                // Only the first axis that passes the path checks is scored; a worse score ends
                // this door's axes, and a better one replaces the best.
                if (distance >= bestDistance) break;
                best = door;
                bestDistance = distance;
                bestNear = near;
                bestFar = far;
                break;
            }
        }

        // the pen: two doors, neither one alone the way to where he's going, going through one
        // is the second of the two on that side; the other has to stand alone
        return best ? best : FindTwoDoorCrossing(goal, anyDoor, out bestNear, out bestFar);
    }

    /// <summary>
    /// Used when no single door reaches the goal. It returns only the first door to go through,
    /// with its marks, and the second door is found again after crossing.
    /// </summary>
    private Door FindTwoDoorCrossing(Vector3 goal, bool anyDoor, out Vector3 bestNear, out Vector3 bestFar)
    {
        bestNear = default;
        bestFar = default;
        var near = DoorIndex.Near(transform.position, DoorSearchRadius)
            .Where(d => anyDoor || !_doorTried.TryGetValue(d.GetInstanceID(), out var retryAt) || Time.time >= retryAt)
            .Where(d => anyDoor || !_trapDoors.TryGetValue(d.GetInstanceID(), out var badUntil) || Time.time >= badUntil)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position))
            .Take(TwoDoorCandidates).ToList();
        // At least two candidate doors are needed to form a pair.
        if (near.Count < 2) return null;
        // for each door near the call: the side it puts him on (the far one, part way in), provided
        // a path runs from that side to where he's going, and the doorway mark on his side of it
        var entryPoints = new Dictionary<Door, Vector3>();
        var arrive = ModConfig.ArriveDistance.Value + 1.5f;
        foreach (var door in near)
        {
            var centre = DoorwayCentre(door);
            foreach (var axis in DoorAxes(door))
            {
                var along = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
                var nearMark = centre + along * DoorSideOffset;
                var farMark = centre - along * DoorSideOffset;
                // A door is a possible second door if one of its marks has a path to the goal; the
                // entry saved is the opposite mark, where he must stand to cross toward the goal.
                if (PathReaches(farMark, goal, arrive)) { entryPoints[door] = nearMark; break; }
                if (PathReaches(nearMark, goal, arrive)) { entryPoints[door] = farMark; break; }
            }
        }
        if (entryPoints.Count == 0) return null;
        // among those on the side where he's standing: the first is the one he'd reach, and what
        // that one opens onto is the door he goes through, if anything hangs on the same side as
        // his own way out; otherwise he walks up to that one first, and the call's own door is
        // for after it
        Door best = null;
        var bestDistance = float.MaxValue;
        foreach (var door in near)
        {
            // Doors whose near mark he cannot reach are skipped.
            if (!DoorSides(door, transform.position, out var firstNear, out var firstFar)) continue;
            foreach (var entry in entryPoints)
            {
                var second = entry.Key;
                var end = entry.Value;
                // The first door's far mark must have a path to the second door's entry mark, and
                // a door cannot be paired with itself.
                if (second == door || !PathReaches(firstFar, end, 1.5f)) continue;
                // Score is his walk to the first near mark, then from its far mark to the second
                // entry, then the straight distance from the second door to the goal.
                var distance = Vector3.Distance(transform.position, firstNear) +
                               Vector3.Distance(firstFar, end) + Vector3.Distance(second.transform.position, goal);
                if (distance < bestDistance)
                {
                    best = door;
                    bestDistance = distance;
                    bestNear = firstNear;
                    bestFar = firstFar;
                }
            }
        }
        if (best) Say($"two doors to get there; first {best.m_name} at {best.transform.position}");
        return best;
    }

    /// His way through a door he's standing on: the side he's on, and the other side only if a path
    /// runs there without going back through this door (the calling door's neighbour).
    private bool DoorSides(Door door, Vector3 from, out Vector3 near, out Vector3 far)
    {
        // Uses the first axis of the door whose near mark he can reach within 1.5 m. The far mark
        // mirrors it through the centre, and callers check its onward path themselves.
        var centre = DoorwayCentre(door);
        foreach (var axis in DoorAxes(door))
        {
            var along = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
            var side = Mathf.Sign(Vector3.Dot(along, from - centre));
            if (side == 0f) side = 1f;
            near = centre + along * side * DoorSideOffset;
            far = centre - along * side * DoorSideOffset;
            if (PathReaches(from, near, 1.5f)) return true;
        }
        // Both marks are reset when no axis gives a reachable near side.
        far = near = default;
        return false;
    }
}
