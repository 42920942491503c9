/*
 * Works out and carries out a sorter worker's upkeep choices and some movement recovery: working
 * trench or wall cells stroke by stroke, sidestepping when blocked, per-target retry backoff,
 * spotting an idle worker trapped away from home, and picking the next upkeep job. DecideUpkeep
 * walks a fixed priority list and ends in SetState, leaving its target in a field such as _cooker,
 * _fire, _tap or _drop. TrenchStroke, the sidestep and the hop run on timers (_pauseUntil,
 * _sidestepUntil, _hopUntil) checked against Time.time, so each call does one step and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
    /// <summary>
    /// One stroke on the current cell per call, with _pauseUntil holding him between strokes. A
    /// cell is given up after TrenchCellStrokes strokes even below its target, so a cell that won't
    /// move cannot hold him forever.
    /// </summary>
    void TrenchStroke()
    {
        var c = _trenchCell;
        if (c == null) { DecideNext(); return; }
        if (TrenchDone(c))
        {
            // Move on to the undone cell within 4 m of him (measured flat) that lies closest to
            // the finished one; if none is in reach, he replans.
            var next = _trench.Where(n => n != c && !TrenchSkipped(n)
                && Utils.DistanceXZ(n.Dig, transform.position) <= 4f && !TrenchDone(n))
                .OrderBy(n => Vector3.Distance(n.Dig, c.Dig)).FirstOrDefault();
            if (next == null) { DecideNext(); return; }
            _trenchCell = next;
            // Restart the count so the new cell gets its full stroke allowance.
            _trenchStrokes = 0;
            c = next;
        }
        if (TrenchObstacle(c.Dig)) { DecideNext(); return; }
        // The pre-increment counts this stroke: with a limit of 5, strokes 1 to 5 dig and the 6th
        // call marks the cell.
        if (++_trenchStrokes > TrenchCellStrokes)
        {
            c.AtLimit = true;
            Say($"{(Wall ? "wall" : "trench")} cell at {c.Dig:F0} won't go {(Wall ? "higher" : "deeper")}" +
                $" ({Placement.Ground(c.Dig):0.0}, wanted {c.Target:0.0}); done as it is");
            DecideNext();
            return;
        }
        ShowTool(Wall ? "Hoe" : "PickaxeIron");
        if (m_animator) m_animator.SetTrigger("attack");
        var p = c.Dig;
        _trenchLast = c.Dig;
        // Work at the present ground height, not the cell's stored height, since earlier strokes
        // have moved the ground.
        p.y = Placement.Ground(p);
        if (Wall) Raise(p);
        else RockIndex.Dig(p, m_character);
        ScoopPit();
        // Only the first stroke on a cell announces it, so the log gets one line per cell.
        if (_trenchStrokes == 1) Say(Wall
            ? $"raising the wall at {p:F0}, up to {c.Target:0.0}"
            : $"digging the trench at {p:F0}, down to {c.Target:0.0}");
        _pauseUntil = Time.time + TrenchStrokePause;
    }
    // Blocked on the way: step to one side for a moment. The side is random each time.
    void StartSidestep(Vector3 goal)
    {
        _sidestepped = true;
        var away = goal - transform.position; away.y = 0;
        // Crossing up with the flat direction to the goal gives the sideways direction; when the
        // goal is under about 0.1 m away flat, his facing is used so the cross product isn't of a
        // zero vector.
        var perp = Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : transform.forward);
        _sidestepDir = UnityEngine.Random.value < 0.5f ? perp : -perp;
        _sidestepUntil = Time.time + SidestepSeconds;
        Say("blocked going to " + (TargetName() ?? _state.ToString()) + "; stepping aside");
    }

    /// <summary>
    /// Returns true while a sidestep runs, and false once its time is up.
    /// </summary>
    bool UpdateSidestep()
    {
        if (Time.time >= _sidestepUntil) return false;
        MoveTowards(_sidestepDir, false);
        // On the last frame of the sidestep, clear the old path and progress so the next walk
        // replans from the new spot instead of resuming the blocked route.
        if (Time.time + Time.deltaTime >= _sidestepUntil)
        {
            StopMoving();
            ForgetPath();
            ResetProgress();
        }
        return true;
    }

    // Backs off per target, doubling from a minute up to ten.
    float Backoff(UnityEngine.Object target)
    {
        // A missing target gets the base minute without recording a failure.
        if (!target) return 60f;
        int id = target.GetInstanceID();
        var n = _failures.TryGetValue(id, out var c) ? c + 1 : 1;
        _failures[id] = n;
        // Example: the first failure waits 60 s, the second 120 s, the third 240 s, the fourth 480
        // s; any result above BackoffMax is held at BackoffMax.
        return Mathf.Min(BackoffMax, 60f * Mathf.Pow(2f, n - 1));
    }

    /// <summary>
    /// Clears the count so the next failure on this target starts again at a minute.
    /// </summary>
    void Reached(UnityEngine.Object target) { if (target) _failures.Remove(target.GetInstanceID()); }

    void ReportTrouble(SorterStation station, string what, Vector3 at)
    {
        if (station && !string.IsNullOrEmpty(what)) station.RequestTrouble(what, at);
    }

    /// <summary>
    /// Returns true only when it has acted on a trap by teleporting or starting a hop.
    /// </summary>
    bool CheckIdleTrapped(SorterStation station)
    {
        if (_state != State.Idle || Time.time < _nextIdleTrapCheck) return false;
        // Coming back off the job is not a trap: give him time to walk home.
        if (_outside && Time.time - _stateStart < 15f) return false;
        // The path checks below run at most once per IdleTrapCheckSeconds.
        _nextIdleTrapCheck = Time.time + IdleTrapCheckSeconds;
        var spawn = station.SpawnPosition;
        // Being within 8 m of the spawn, the station or his home spot counts as home and clears
        // the no-way-home count.
        if (Vector3.Distance(transform.position, spawn) < 8f
            || Vector3.Distance(transform.position, station.transform.position) < 8f
            || Vector3.Distance(transform.position, HomeSpot(station)) < 8f)
        { _idleNoWayHome = 0; return false; }
        // A path to within 3 m of the spawn, or a crossing towards it, also clears the count.
        if (PathReaches(transform.position, spawn, 3f)) { _idleNoWayHome = 0; return false; }
        if (FindCrossing(spawn, true, out _, out _)) { _idleNoWayHome = 0; return false; }
        // Only the second check in a row with no way home counts.
        if (++_idleNoWayHome < 2) return false;
        _idleNoWayHome = 0;
        Say($"idle with no way home at {transform.position}");
        NoteStuck(station);
        NoteTrapSpot(transform.position);
        // The chest he last used is close by and out of reach too: use it from where he stands.
        if (_lastTarget && Vector3.Distance(_lastTarget.transform.position, transform.position) <= 20f)
            UseFromAfar(_lastTarget, "left there, he can't get out");
        if (ModConfig.TeleportWhenStuck.Value)
        {
            TeleportTo(HomeSpot(station), "out of a trap (idle)");
            DecideNext();
        }
        else
        {
            // Hop towards the spawn point for three seconds.
            _hopDir = spawn - transform.position; _hopDir.y = 0; _hopDir.Normalize();
            _hopUntil = Time.time + HopSeconds;
            _lastHop = -1000f;
        }
        return true;
    }
    /// <summary>
    /// Unity's bool test on _fire means a destroyed fire falls through to the tap.
    /// </summary>
    public Component UpkeepTarget => _fire ? _fire : _tap;

    // After standing idle long enough, look for upkeep work.
    void UpdateIdleUpkeep(float dt, SorterStation station, bool tick)
    {
        // Wandering runs on every call; the upkeep decision only on ticks after IdleWait seconds
        // in the current state.
        IdleWander(dt, station);
        if (!tick || Time.time - _stateStart < IdleWait) return;
        DecideUpkeep(station);
    }

    // Eager takes any fuel room or level, not only low ones.
    void DecideUpkeep(SorterStation station, bool eager = false)
    {
        if (station.UsesScoring) { DecideUpkeepScored(station); return; }
        var center = station.transform.position;
        var radius = Radius;
        var fires = Upkeep.UpkeepIndex.Fires(center, radius).Where(f => !Ignored(f)).ToList();
        var hives = Upkeep.UpkeepIndex.Hives(center, radius).Where(h => !Ignored(h)).ToList();
        var taps = Upkeep.UpkeepIndex.Taps(center, radius).Where(t => !Ignored(t)).ToList();
        var cooker = Upkeep.UpkeepIndex.Cookers(center, radius)
            .Where(c => !Ignored(c) && Upkeep.UpkeepIndex.Ready(c, true) > 0)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (cooker && station.Priority(WorkTask.Cooking) > 0)
        {
            SetState(State.TakeFood);
            _cooker = cooker;
            return;
        }
        var fire = fires
            .Where(f => Upkeep.UpkeepIndex.FuelRoom(f) > 0
                && CountCarried(Upkeep.UpkeepIndex.FuelPrefab(f)) > 0)
            .OrderBy(f => Vector3.Distance(f.transform.position, transform.position)).FirstOrDefault();
        if (fire) { SetState(State.Refuel); _fire = fire; return; }
        // Feed a smelter from what he already carries.
        var bellows = Heaters(center, radius)
            .Where(h => HeaterNeed(h) > 0 && CountCarried(SmelterIndex.FuelPrefab(h)) > 0)
            .OrderBy(h => Vector3.Distance(SmelterIndex.FuelPoint(h), transform.position)).FirstOrDefault();
        if (bellows) { StartFeed(bellows, SmelterIndex.FuelPrefab(bellows)); return; }
        // Ovens before tapping.
        var oven = station.Priority(WorkTask.OvenFuel) > 0 ? Upkeep.UpkeepIndex.Cookers(center, radius)
            .Where(o => Upkeep.UpkeepIndex.IsOven(o) && !Ignored(o)
                && Upkeep.UpkeepIndex.OvenFuelRoom(o) > 0
                && CountCarried(Upkeep.UpkeepIndex.OvenFuelPrefab(o)) > 0)
            .OrderBy(o => Vector3.Distance(o.transform.position, transform.position))
            .FirstOrDefault() : null;
        if (oven) { SetState(State.FuelOven); _cooker = oven; return; }
        // Still carrying stock: go back to planning.
        if (_carry.Inventory.NrOfItems() > 0) { SetState(State.Plan); return; }
        var collect = FindTapProduct(hives, taps)
            ?? CoopDrops(station, center, radius)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
        if (collect) { SetState(State.Collect); _drop = collect; return; }
        // Demand is summed per fuel prefab so pieces sharing a fuel make one fetch: two low fires
        // with room 3 and 5 give 8.
        var fuel = new Dictionary<string, int>();
        foreach (var f in fires.Where(f => eager ? Upkeep.UpkeepIndex.FuelRoom(f) > 0
            : Upkeep.UpkeepIndex.Low(f)))
        {
            var pf = Upkeep.UpkeepIndex.FuelPrefab(f);
            fuel[pf] = (fuel.TryGetValue(pf, out var n) ? n : 0) + Upkeep.UpkeepIndex.FuelRoom(f);
        }
        foreach (var h in Heaters(center, radius).Where(h => eager ? HeaterNeed(h) > 0
            : HeaterUrgency(h) > 0))
        {
            var pf = SmelterIndex.FuelPrefab(h);
            // A heater's need is capped by HeaterFuelSpare: need 10 with 4 spare adds 4.
            fuel[pf] = (fuel.TryGetValue(pf, out var n) ? n : 0) + Mathf.Min(HeaterNeed(h), HeaterFuelSpare(pf));
        }
        // Ovens are fuel demand too.
        if (station.Priority(WorkTask.OvenFuel) > 0)
            foreach (var o in Upkeep.UpkeepIndex.Cookers(center, radius).Where(o =>
                Upkeep.UpkeepIndex.IsOven(o) && !Ignored(o) && (eager
                ? Upkeep.UpkeepIndex.OvenFuelRoom(o) > 0
                : Upkeep.UpkeepIndex.OvenUrgency(o) > 0)))
            {
                var pf = Upkeep.UpkeepIndex.OvenFuelPrefab(o);
                fuel[pf] = (fuel.TryGetValue(pf, out var n) ? n : 0)
                    + Upkeep.UpkeepIndex.OvenFuelRoom(o);
            }
        // Largest total first; if no source holds that fuel, the next one is tried.
        foreach (var kv in fuel.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value))
        {
            var src = FindSource(station, kv.Key);
            if (src) { StartFetch(src, kv.Key, kv.Value); return; }
        }
        Component tap = null;
        var tapPoint = Vector3.zero;
        var best = float.MaxValue;
        foreach (var h in hives)
        {
            var lvl = Upkeep.UpkeepIndex.Level(h);
            // Normally only full hives and taps are tapped; eager takes any with something in
            // them.
            if (eager ? lvl <= 0 : lvl < h.m_maxHoney) continue;
            var d = Vector3.Distance(h.transform.position, transform.position);
            // The product is taken at the spawn point when the piece has one, else at its own
            // position.
            if (d < best) { best = d; tap = h; tapPoint = h.m_spawnPoint ? h.m_spawnPoint.position : h.transform.position; }
        }
        foreach (var t in taps)
        {
            var lvl = Upkeep.UpkeepIndex.Level(t);
            if (eager ? lvl <= 0 : lvl < t.m_maxLevel) continue;
            var d = Vector3.Distance(t.transform.position, transform.position);
            if (d < best) { best = d; tap = t; tapPoint = t.m_spawnPoint ? t.m_spawnPoint.position : t.transform.position; }
        }
        if (tap) { SetState(State.Extract); _tap = tap; _tapPoint = tapPoint; return; }
        // Nothing urgent: try again taking any room, then go idle.
        if (!eager) { DecideUpkeep(station, eager: true); return; }
        SetState(State.Idle);
    }

    void DecideUpkeepScored(SorterStation station)
    {
        // The same reserved set goes to both offer passes before TakeBestJob picks among what they
        // offered.
        var reserved = new HashSet<string>();
        OfferUpkeep(station, reserved);
        OfferDelivery(station, reserved, 0f);
        if (!TakeBestJob()) SetState(State.Idle);
    }
}
