/*
 * Keeps the worker out of trouble and runs the tidy and re-sort jobs. The swimming and wall checks
 * count calls in a row, and the underground check acts at once; each then moves him with
 * TeleportTo. TeleportTo also clears movement, path and progress and resets _outside. TeleportNear
 * tries wider and wider landing searches, and each one must pass Land, which refuses fire and
 * spots with no walking route home. OfferTidy and OfferResort post jobs through Offer, with
 * callbacks that set the state. DoResort then pulls misplaced stacks into the carry inventory and
 * records their destinations in _routeTo, which RoutedTarget reads later.
 */
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Upkeep;
using UnityEngine;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
  private void NoteStuck(SorterStation station)
  {
    var here = transform.position;
    // Entries older than 600 s are pruned before adding. This keeps the count below to the last
    // ten minutes. Key is the time and Value is the position.
    _rescues.RemoveAll(r => Time.time - r.Key > 600f);
    _rescues.Add(new(Time.time, here));
    // The report fires once three or more rescues in the last 10 minutes were within 8 m of here,
    // and only when teleporting is off, since otherwise he gets himself out.
    if (_rescues.Count(r => Vector3.Distance(r.Value, here) <= 8f) >= 3 && station
        && !ModConfig.TeleportWhenStuck.Value)
      Report($"{station.WorkerName} keeps getting stuck near {here.x:0}, {here.z:0}");
  }

  /// <summary>
  /// Puts him down somewhere he can get back from.
  /// </summary>
  private bool TeleportNear(Vector3 target)
  {
    // Tries each radius in TeleportSearch in order. It takes the first surfaced point that is
    // within TeleportLandingMax of the target, passes SafeLanding, fits him and is out of water. A
    // rejected candidate is logged and the next radius is tried.
    foreach (var search in TeleportSearch)
    {
      if (!Placement.FindValidPoint(out var spot, target, search, m_pathAgentType)) continue;
      spot = Placement.Surface(spot);
      if (Vector3.Distance(spot, target) > TeleportLandingMax || !SafeLanding(spot, target)
          || !Placement.Fits(spot) || Placement.InWater(spot))
      {
        Say($"landing {spot} for {target} rejected: {Vector3.Distance(spot, target):0.0} m away, " +
            $"ground at {Placement.Ground(spot):0.0}, fits {Placement.Fits(spot)}");
        continue;
      }
      // Land can still refuse a spot, for fire or for having no way home; the loop then moves on
      // to the next radius.
      if (Land(spot, "beside its target")) return true;
    }

    // Fallback is a clear spot within TeleportLandingMax, still held to SafeLanding and Land.
    var beside = Placement.ClearSpotNear(target, TeleportLandingMax, m_pathAgentType, target);
    if (beside != null && SafeLanding(beside.Value, target) && Land(beside.Value, "beside its target")) return true;

    // Only with ReachWhenBlocked on are spots out to ExtendedReach accepted. These skip
    // SafeLanding's 2.5 m height check and instead must be no more than 0.5 m below the zone
    // ground height.
    if (ModConfig.ReachWhenBlocked.Value)
    {
      if (Placement.FindValidPoint(out var reach, target, ExtendedReach, m_pathAgentType))
      {
        reach = Placement.Surface(reach);
        if (Vector3.Distance(reach, target) <= ExtendedReach
            && reach.y >= ZoneSystem.instance.GetGroundHeight(reach) - 0.5f && !Placement.InWater(reach)
            && Placement.Fits(reach) && Land(reach, "within reach of its target"))
          return true;
      }

      // Last resort: any clear spot around the target, checked only against the ExtendedReach
      // distance before Land.
      var anywhere = Placement.ClearSpotNear(target, ExtendedReach, m_pathAgentType);
      if (anywhere != null && Vector3.Distance(anywhere.Value, target) <= ExtendedReach
          && Land(anywhere.Value, "within reach of its target")) return true;
    }

    Say($"nowhere to land near {target} that he can walk home from");
    return false;
  }

  /// <summary>
  /// Puts him down somewhere, unless that would leave him with no way back.
  /// </summary>
  private bool Land(Vector3 spot, string why)
  {
    var station = Station;
    // The fire test samples half a metre above the spot with a 0.6 m radius, covering both fire
    // and burning areas.
    var fire = EffectArea.IsPointInsideArea(spot + Vector3.up * 0.5f, EffectArea.Type.Fire | EffectArea.Type.Burning, 0.6f);
    if (fire != null) { Say($"not landing at {spot}: in a fire"); return false; }

    // Mining and fishing happen away from the base, so the walk-home check is skipped for them, as
    // it is while following.
    var inTheWild = MiningTarget() || _state == State.Fish;
    if (station && !inTheWild && !Following && !WayHomeFrom(spot, station.SpawnPosition))
    {
      Say($"not landing at {spot}: no way home from there");
      return false;
    }

    TeleportTo(spot, why);
    // Set after TeleportTo, which clears _outside, so the flag survives the move; TeleportForJob
    // reads it to bring him home later.
    if (inTheWild) _outside = true;
    return true;
  }

  /// <summary>
  /// True for fishing, for chopping something RockIndex calls a rock, and for collecting a drop
  /// whose prefab name is in RockIndex.Materials.
  /// </summary>
  private bool MiningTarget()
  {
    if (_state == State.Fish) return true;
    if (_state == State.Chop && _chopTarget && RockIndex.IsRock(_chopTarget)) return true;
    return _state == State.Collect && _drop && RockIndex.Materials.Contains(Utils.GetPrefabName(_drop.gameObject));
  }

  /// <summary>
  /// Whether he could get home from land at <paramref name="spot"/> by walking.
  /// </summary>
  private bool WayHomeFrom(Vector3 spot, Vector3 home)
  {
    // A direct path that ends within 3 m of home is enough; otherwise each door within 12 m is
    // tried as a passage.
    if (PathReaches(spot, home, 3f)) return true;
    foreach (var door in DoorIndex.Near(spot, 12f))
    {
      var centre = DoorwayCentre(door);
      foreach (var axis in DoorAxes(door))
      {
        // Each door axis is flattened to horizontal, and the sign of the dot product tells which
        // side the spot is on, with 0 taken as +1. The spot must reach the point DoorSideOffset
        // out on its own side, and the point on the far side must reach home. Example: a spot 2 m
        // in front along the axis gives +1.
        var dir = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
        var sideway = Mathf.Sign(Vector3.Dot(dir, spot - centre));
        if (sideway == 0) sideway = 1f;
        if (PathReaches(spot, centre + dir * sideway * DoorSideOffset, 1.5f)
            && PathReaches(centre - dir * sideway * DoorSideOffset, home, 3f))
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The landing used by the rescues below when no nearby clear spot is found.
  /// </summary>
  private Vector3 HomeSpot(SorterStation station) => Placement.HomeSpot(station, m_pathAgentType);

  private bool RescueIfSwimming(SorterStation station)
  {
    // _swimming counts swimming calls in a row and resets on land, so he is moved only on the
    // fifth call in a row.
    if (!m_character || !m_character.IsSwimming()) { _swimming = 0; return false; }
    if (++_swimming < 5) return false;
    _swimming = 0;

    var here = base.transform.position;
    var clear = Placement.ClearSpotNear(here, 8f, m_pathAgentType);
    var spot = clear ?? HomeSpot(station);
    // The job he was heading for, or else his last target, is blamed for the swim; the station
    // itself never is.
    Component target = _moveNear && _moveNear != station ? _moveNear : _lastTarget;
    if (target && target != station)
    {
      // That target and every other labelled chest within 8 m of it are used from afar until
      // RemoteSeconds from now.
      _remoteUntil[target.GetInstanceID()] = Time.time + RemoteSeconds;
      var chests = ChestIndex.Labelled(station.transform.position, Radius)
          .Where(c => c != target && Vector3.Distance(c.transform.position, target.transform.position) <= 8f).ToList();
      foreach (var c in chests) _remoteUntil[c.GetInstanceID()] = Time.time + RemoteSeconds;
      Say($"the way to {target.name} at {target.transform.position} went through water; " +
          $"using it and {chests.Count} chests by it from afar for 30 min");
    }

    if (_planting != null)
    {
      // While planting, every free soil cell within BadPatchRadius of the plant spot, plus the
      // spot itself, is marked bad until BadCellSeconds from now.
      foreach (var c in _soil.FreeCells)
        if (Vector3.Distance(c, _plantSpot) <= BadPatchRadius) _badCells[c] = Time.time + BadCellSeconds;
      _badCells[_plantSpot] = Time.time + BadCellSeconds;
      Say($"the way to plant at {_plantSpot} went through water; skipping that patch for 5 min");
    }

    // A door crossed within the last 120 s is taken to have led into the water and is avoided for
    // TrapDoorSeconds.
    if (_lastCrossDoor && Time.time - _lastCrossTime < 120f)
    {
      _trapDoors[_lastCrossDoor.GetInstanceID()] = Time.time + TrapDoorSeconds;
      Say($"{_lastCrossDoor.m_name} at {_lastCrossDoor.transform.position} led into the water; " +
          $"not using it for 30 min");
    }

    TeleportTo(spot, "out of the water");
    DecideNext();
    return true;
  }

  private bool RescueIfEmbedded(SorterStation station)
  {
    // _embedded counts calls in a row where he does not fit where he stands. On the third he goes
    // to a clear spot within 4 m, or home.
    if (Placement.Fits(transform.position)) { _embedded = 0; return false; }
    if (++_embedded < 3) return false;
    _embedded = 0;
    var clear = Placement.ClearSpotNear(transform.position, 4f, m_pathAgentType);
    var spot = clear ?? HomeSpot(station);
    TeleportTo(spot, "out of a wall");
    DecideNext();
    return true;
  }

  private static bool SafeLanding(Vector3 spot, Vector3 target)
  {
    // Rejects a landing more than 2.5 m above or below the target, or more than 0.5 m below the
    // ground there. Example: with a target at y 10, a spot at y 12 passes and one at y 13 fails.
    if (Mathf.Abs(spot.y - target.y) > 2.5f) return false;
    if (spot.y < Placement.Ground(spot) - 0.5f) return false;
    return true;
  }

  private bool RescueIfUnderground(SorterStation station)
  {
    var me = transform.position;
    // A 1.5 m tolerance ignores small dips; there is no counter, so one reading this deep sends
    // him home with a report.
    if (me.y >= Placement.Ground(me) - 1.5f) return false;
    Report($"{station.WorkerName} got lost and went back to his nest");
    TeleportTo(HomeSpot(station), "out from under the ground");
    DecideNext();
    return true;
  }

  private void RPC_CallHome(long sender)
  {
    // Only the owner of the network view moves him, so on other peers the call does nothing.
    if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
    var station = Station;
    if (!station) return;
    TeleportTo(HomeSpot(station), "home, called by a player");
    // Clearing _plan drops queued work, so DecideNext starts afresh from home.
    _plan.Clear();
    DecideNext();
  }

  /// <summary>
  /// Puts him down in a new spot, with the usual effect at both ends so he does not just pop into place.
  /// </summary>
  private void TeleportTo(Vector3 to, string why)
  {
    var station = Station;
    var from = transform.position;
    // The station's spawn effect plays at both ends; with no station he moves without it.
    if (station) station.m_spawnEffects.Create(from, transform.rotation);
    transform.position = to;
    // The rigidbody is moved too and its velocity zeroed, so he carries no momentum from before
    // the jump.
    if (m_body)
    {
      m_body.position = to;
      m_body.linearVelocity = Vector3.zero;
    }
    if (station) station.m_spawnEffects.Create(to, transform.rotation);

    // Every teleport clears _outside, movement, path and progress; callers that leave him in the
    // wild set _outside again afterwards.
    _outside = false;
    StopMoving();
    ForgetPath();
    ResetProgress();
    _mTeleports++;
    Say($"teleported {why}, {Vector3.Distance(from, to):0} m from {from} to {to}");
  }

  private void DecideSorting(SorterStation station)
  {
    OfferSorting(station);
    OfferTidy(station);
    OfferResort(station);
    OfferDelivery(station);
    // Each Offer call may post a job; TakeBestJob chooses among them, and when it takes none he
    // goes idle.
    if (!TakeBestJob()) SetState(State.Idle);
  }

  private void OfferTidy(SorterStation station)
  {
    if (!TaskOn(WorkTask.TidyUp) || !_carry.Inventory.HaveEmptySlot()) return;

    var home = station.transform.position;
    var radius = Radius;
    var cookers = UpkeepIndex.Cookers(home, radius);
    // A drop qualifies if it is networked, not ignored, pickable and at least TidyMinAge old. It
    // must also be dry, within Radius of the nest, clear of every cooker by CookerKeepClear, and
    // have a home.
    var loose = DropScan.Live.Where(d => d && d.m_nview && d.m_nview.IsValid() && !Ignored(d) && DropScan.Pickable(d)
        && Time.time - d.m_spawnTime >= TidyMinAge
        && !Placement.Wet(d.transform.position)
        && Vector3.Distance(d.transform.position, home) <= radius
        && !cookers.Any(c => Vector3.Distance(c.transform.position, d.transform.position) <= CookerKeepClear)
        && HasHome(station, d)).ToList();
    if (loose.Count == 0) return;

    _offerTask = WorkTask.TidyUp;
    // The nearest drop is the target. depth counts the drops within FarmScoopRadius of it, and the
    // third Offer argument grows by 0.4 per drop, so three drops give 0.4 + 1.2 = 1.6.
    var first = loose.OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).First();
    var depth = loose.Count(d => Vector3.Distance(d.transform.position, first.transform.position) <= FarmScoopRadius);
    Offer($"tidy up {depth} loose item{(depth == 1 ? "" : "s")}",
        first.transform.position, 0.4f + depth * 0.4f, 0.5f,
        () => { SetState(State.Collect); _drop = first; });
  }

  /// <summary>
  /// Whether the nest has anywhere to put this item — a container with room for it already, or his own chest.
  /// </summary>
  private bool HasHome(SorterStation station, ItemDrop d)
  {
    // Classifies a clone with its drop prefab set, leaving the drop's own data untouched; a drop
    // with no prefab for its name is never tidied.
    var prefab = ObjectDB.instance.GetItemPrefab(DropScan.Name(d));
    if (!prefab) return false;
    var data = d.m_itemData.Clone();
    data.m_dropPrefab = prefab;
    var c = ItemClassifier.Classify(data);
    if (ChestIndex.FindTarget(c, data, station.transform.position, Radius, transform.position, Strict)) return true;
    // When no chest matches, his station's own container counts if it has room for one.
    return station.Container && station.Container.GetInventory().CanAddItem(data, 1);
  }

  /// <summary>
  /// The stacks of a labelled box that their own label no longer fits, and where each of them goes now.
  /// </summary>
  private List<Move> Misplaced(SorterStation station, Container c, List<Container> chests)
  {
    var moves = new List<Move>();
    var label = ChestLabel.Get(c);
    // Unlabelled boxes and those labelled auto, work_orders or scavenged are never re-sorted.
    if (label.Length == 0 || label == "auto" || label == "work_orders" || label == "scavenged") return moves;
    foreach (var item in c.GetInventory().GetAllItems())
    {
      var now = ItemClassifier.Classify(item);
      // A stack whose class no longer matches the label goes to the chest FindTarget picks for its
      // new class, unless that is none or the same box.
      if (now.Id != label)
      {
        var to = ChestIndex.FindTarget(now, item, station.transform.position, Radius, c.transform.position, Strict);
        if (to && to != c) moves.Add(new Move { Item = item, To = to });
        continue;
      }

      // A matching part stack is merged into a same-label, non-blacklisted chest within 8 m that
      // holds more of that prefab and has room for the whole stack. On a tie it goes to the lower
      // instance id, so with 5 and 5 only the higher-id box's stack moves.
      if (item.m_stack >= item.m_shared.m_maxStackSize) continue;
      var prefab = ItemClassifier.PrefabName(item);
      var count = Count(c, prefab);
      var spill = chests
          .Where(o => o != c && ChestLabel.Get(o) == label && !ChestIndex.IsBlacklisted(o)
              && Vector3.Distance(o.transform.position, c.transform.position) <= 8f)
          .Select(o => new { Chest = o, Have = Count(o, prefab) })
          .Where(o => o.Have > count || (o.Have == count && o.Chest.GetInstanceID() < c.GetInstanceID()))
          .Where(o => o.Have > 0 && ContainerAccess.SpaceFor(o.Chest.GetInventory(), item) >= item.m_stack)
          .OrderByDescending(o => o.Have)
          .Select(o => o.Chest)
          .FirstOrDefault();
      if (spill) moves.Add(new Move { Item = item, To = spill });
    }
    return moves;
  }

  private void OfferResort(SorterStation station)
  {
    if (!TaskOn(WorkTask.ResortChests) || !_carry.Inventory.HaveEmptySlot()) return;
    // The chest scan runs at most every 10 s; between scans the cached candidate and stack count
    // are reused.
    if (Time.time >= _nextResortScan)
    {
      _nextResortScan = Time.time + 10f;
      var chests = ChestIndex.Labelled(station.transform.position, Radius);
      _resortCandidate = null;
      _resortStacks = 0;
      // The candidate is the nearest eligible labelled chest with any misplaced stack.
      foreach (var c in chests.Where(c => !ChestIndex.IsBlacklisted(c) && !Ignored(c)).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)))
      {
        var stacks = Misplaced(station, c, chests).Count;
        if (stacks == 0) continue;
        _resortCandidate = c;
        _resortStacks = stacks;
        break;
      }
    }
    if (!_resortCandidate) return;

    _offerTask = WorkTask.ResortChests;
    var from = _resortCandidate;
    // The third argument grows 0.3 per stack, capped at 10 stacks, so 4 stacks give 1.5 and 20
    // give 3.3.
    Offer($"re-sort {_resortStacks} stack{(_resortStacks == 1 ? "" : "s")} in {from.m_name}", from.transform.position,
        0.3f + Mathf.Min(_resortStacks, 10) * 0.3f, ModConfig.DepositSeconds.Value,
        () => { SetState(State.Resort); _resortFrom = from; });
  }

  private void DoResort(SorterStation station)
  {
    var box = _resortFrom;
    if (!box) { DecideNext(); return; }
    if (!TryAccess(box)) return;

    OpenLid(box);
    // Moves are worked out again on arrival, since the box may have changed since the offer.
    var moves = Misplaced(station, box, ChestIndex.Labelled(station.transform.position, Radius));
    var taken = 0;
    var prefabs = new List<string>();
    foreach (var m in moves)
    {
      // Stops once the carry has no free slot, and skips moves that transfer nothing. Routes are
      // keyed by prefab name, so a later stack of the same prefab overwrites the earlier route.
      if (!_carry.Inventory.HaveEmptySlot()) break;
      var prefab = ItemClassifier.PrefabName(m.Item);
      if (ContainerAccess.Move(box.GetInventory(), _carry.Inventory, m.Item, transform.position) <= 0) continue;
      _routeTo[prefab] = m.To;
      prefabs.Add(prefab);
      taken++;
    }
    _carry.Save();
    // Zeroing the timer makes the next OfferResort scan again at once.
    _nextResortScan = 0;
    Say($"re-sorting {taken} stacks ({string.Join(", ", prefabs.Distinct().ToArray())}) out of {box.m_name} at " +
        $"{box.transform.position} [{ChestLabel.Get(box)}]");
    SetState(State.Plan);
  }

  private Container RoutedTarget(ItemDrop.ItemData item)
  {
    var prefab = ItemClassifier.PrefabName(item);
    if (!_routeTo.TryGetValue(prefab, out var to)) return null;
    // A route holds only while the chest exists and has space for the item; otherwise it is
    // dropped and null is returned.
    if (to && ContainerAccess.SpaceFor(to.GetInventory(), item) > 0) return to;
    _routeTo.Remove(prefab);
    return null;
  }

  /// <summary>
  /// Why tidying would let go of a drop, in a line.
  /// </summary>
  public string TidyWhyNot(ItemDrop d)
  {
    // Lists each tidy condition in one line rather than stopping at the first failure; only a
    // missing nest, network view or item prefab ends it early.
    var station = Station;
    if (!station) return "no nest";
    if (!d || !d.m_nview || !d.m_nview.IsValid()) return "not networked";
    var home = station.transform.position;
    var diag = $"state {_state}, idle wait {IdleWait:0.#} s, tidy task {(station.Priority(WorkTask.TidyUp) > 0 ? "on" : "off")}, " +
        $"idle tidy {station.IdleSorting}, empty slot {_carry.Inventory.HaveEmptySlot()}";
    diag += $" | autopickup {d.m_autoPickup} (pickable {DropScan.Pickable(d)}), ignored {Ignored(d)}, age {Time.time - d.m_spawnTime:0} s, " +
        $"wet {Placement.Wet(d.transform.position)}, {Vector3.Distance(d.transform.position, home):0} m from nest (range {Radius:0})";
    diag += $", by a cooker {UpkeepIndex.Cookers(home, Radius).Any(c => Vector3.Distance(c.transform.position, d.transform.position) <= CookerKeepClear)}";

    var prefab = ObjectDB.instance.GetItemPrefab(DropScan.Name(d));
    if (!prefab) return diag + ", no item prefab for '" + DropScan.Name(d) + "'";
    var data = d.m_itemData.Clone();
    data.m_dropPrefab = prefab;
    var category = ItemClassifier.Classify(data);
    var labelled = ChestIndex.LabelledAs(home, Radius, category.Id);
    var target = ChestIndex.FindTarget(category, data, home, Radius, transform.position, Strict);
    diag += $", label {category.Id}, chests of it {labelled.Count} ({string.Join("; ", labelled.Select(c => $"{c.m_name} {Vector3.Distance(c.transform.position, home):0} m{(ChestIndex.IsBlacklisted(c) ? " blacklisted" : "")}{(c.GetInventory().CanAddItem(data) ? "" : " full")}").ToArray())}), strict {Strict}, target {(target ? target.m_name : "none")}";
    return diag;
  }

  private void NoteTrapSpot(Vector3 at)
  {
    // Adding a spot drops expired ones and any within TrapSpotRadius of the new one, so nearby
    // reports merge into one entry with a fresh expiry.
    _trapSpots.RemoveAll(s => Time.time > s.Value || Vector3.Distance(s.Key, at) < TrapSpotRadius);
    _trapSpots.Add(new(at, Time.time + TrapSpotSeconds));
  }

  private bool NearTrapSpot(Vector3 goal)
  {
    // True while he stands within TrapSpotRadius of a live trap spot and the goal lies more than 8
    // m from it.
    foreach (var s in _trapSpots)
      if (Time.time < s.Value && Vector3.Distance(transform.position, s.Key) <= TrapSpotRadius && Vector3.Distance(goal, s.Key) > 8f)
        return true;
    return false;
  }

  private bool Reachable(Vector3 p, Vector3 home, float near = 3f)
  {
    // Results are cached per 4 m grid cell, with an "r" prefix for wider near values; for example
    // x 9, z -7 gives the key "2,-2".
    var key = (near > 3f ? "r" : "") + Mathf.RoundToInt(p.x / 4f) + "," + Mathf.RoundToInt(p.z / 4f);
    if (_reachableCells.TryGetValue(key, out var hit) && Time.time < hit.Value) return hit.Key;

    var found = Placement.FindValidPoint(out var at, p, near, m_pathAgentType);
    if (!found) at = p;
    var from = _station ? _station.SpawnPosition : home;
    // Reachable if a path from the spawn position gets within 2.5 m, or if a valid point exists
    // and teleporting is on. Hits or found points are cached for 600 s, and a miss with no valid
    // point for only 20 s.
    var ok = PathReaches(from, at, 2.5f) || found && ModConfig.TeleportWhenStuck.Value;
    _reachableCells[key] = new(ok, Time.time + (ok | found ? 600f : 20f));
    return ok;
  }

  private void TeleportForJob(Job job)
  {
    // Teleporting is considered only when RushTo declines, teleporting is enabled, the job is not
    // walkable and a station exists.
    if (RushTo(job)) return;
    var station = Station;
    if (!ModConfig.TeleportWhenStuck.Value || job.Walkable || !station) return;
    if (job.Task is WorkTask.Trees or WorkTask.TreePlanting or WorkTask.Resin or WorkTask.Mining)
    {
      // Mining always qualifies, while tree jobs qualify only when TreeIndex finds the spot clear
      // of player builds; no jump is made if a path already gets within 3.8 m.
      if (job.Task is WorkTask.Mining || TreeIndex.ClearOfPlayerBuilds(job.At))
      {
        if (PathReaches(transform.position, job.At, 3.8f)) return;
        var outside = OutsideSpot(job.At);
        if (outside == null)
        {
          Say($"nowhere to land by {job.What} at {job.At}; walking");
          return;
        }
        TeleportTo(outside.Value, $"out to {job.What}");
        _outside = true;
        return;
      }
    }
    // Any other job, or an outdoor one near player builds, first brings him home if he was left
    // outside.
    if (_outside) TeleportTo(HomeSpot(station), "home from the forest");
  }

  private Vector3? OutsideSpot(Vector3 at)
  {
    // Tries 2.5, 5 and 8 m searches. Each accepts a surfaced point within the search plus 0.5 m
    // that fits, is out of water and is no more than 1 m below ground; after that it falls back to
    // a clear spot within 5 m.
    foreach (var search in new[] { 2.5f, 5f, 8f })
    {
      if (!Placement.FindValidPoint(out var spot, at, search, m_pathAgentType)) continue;
      spot = Placement.Surface(spot);
      if (Vector3.Distance(spot, at) <= search + 0.5f && Placement.Fits(spot) && !Placement.InWater(spot)
          && spot.y >= Placement.Ground(spot) - 1f)
        return spot;
    }
    var any = Placement.ClearSpotNear(at, 5f, m_pathAgentType, at);
    if (any != null && any.Value.y >= Placement.Ground(any.Value) - 1f) return any;
    return null;
  }
}
