using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Mining;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        private Vector3? TreeSpot(SorterStation station, Sapling s)
        {
            if (Time.time >= _nextTreeSpotScan)
            {
                _treeSpots.Clear();
                var nestPos = station.transform.position;
                _groveMode = false;
                // Spots beside an existing grove come first; only when there
                // are none is the ground round the nest sampled.
                foreach (var p in GroveSpots(s, nestPos))
                {
                    // Grove spots are capped at 12, the same cap the random spots below
                    // use.
                    if (_treeSpots.Count >= 12) break;
                    Vector3 on;
                    if (Placement.FindValidPoint(out on, p, 1.5f, m_pathAgentType)
                        && Reachable(on, nestPos, 3f))
                        _treeSpots.Add(p);
                }
                if (_treeSpots.Count > 0)
                {
                    _groveMode = true;
                    _nextTreeSpotScan = Time.time + 30f;
                    Say($"tree spots for {s.Name}: {_treeSpots.Count} beside the grove");
                }
                else
                {
                    int waiting = 0, wrongArea = 0, unreachable = 0, noRoom = 0;
                    // At most 80 random samples per scan, and sampling stops once 40 candidates
                    // are held. Candidates carried over from earlier scans count toward the 40.
                    for (int i = 0; i < 80 && _treeCandidates.Count < 40; i++)
                    {
                        var r = UnityEngine.Random.insideUnitCircle * TreeRadius;
                        var p = new Vector3(nestPos.x + r.x, 0f, nestPos.z + r.y);
                        p.y = ZoneSystem.instance.GetGroundHeight(p);
                        if (NoRoomHere(p)) noRoom++;
                        else if (!TreeIndex.CanPlant(s, p)) wrongArea++;
                        else _treeCandidates.Add(new KeyValuePair<Vector3, int>(p, 0));
                    }
                    var kept = new List<KeyValuePair<Vector3, int>>();
                    foreach (var c in _treeCandidates)
                    {
                        var p = c.Key;
                        Vector3 on;
                        if (!Placement.FindValidPoint(out on, p, 1.5f, m_pathAgentType))
                        {
                            waiting++;
                            // A candidate whose walking map isn't ready is kept for at most three
                            // more scans (counts 0 to 3) and then dropped. This stops the list
                            // filling with spots that never load.
                            if (c.Value < 3) kept.Add(new KeyValuePair<Vector3, int>(p, c.Value + 1));
                        }
                        else if (!Reachable(on, nestPos, 3f)) unreachable++;
                        else if (NearTrapSpot(on)) unreachable++;
                        else if (_treeSpots.Count >= 12) kept.Add(c);
                        else _treeSpots.Add(p);
                    }
                    _treeCandidates.Clear();
                    _treeCandidates.AddRange(kept);
                    // A quick 8 s rescan happens only when nothing was found but some candidates
                    // are still waiting for the walking map. Otherwise the next scan is 30 s away.
                    _nextTreeSpotScan = Time.time + (_treeSpots.Count == 0 && kept.Count > 0 ? 8f : 30f);
                    Say($"tree spots for {s.Name}: {_treeSpots.Count} found "
                        + $"({waiting} waiting for the walking map, {wrongArea} too near buildings or no room or wrong biome, "
                        + $"{unreachable} can't walk there, {noRoom} had no room before, "
                        + $"{_treeCandidates.Count} kept to look at again)");
                }
            }
            _treeSpots.RemoveAll(p => !TreeIndex.CanPlant(s, p)); // another tree got nearer while this one walked
            if (_treeSpots.Count == 0) return null;
            // In grove mode the first spot is taken in the order GroveSpots gave. Random spots are
            // taken nearest to the crew first.
            return _groveMode
                ? _treeSpots[0]
                : _treeSpots.OrderBy(p => Vector3.Distance(p, transform.position)).First();
        }

        // Next in a line or round of spots, for when one carry in hand holds more than one tree.
        private void DoPlantTree(SorterStation station)
        {
            var s = _treeSapling;
            if (s == null) { DecideNext(); return; }
            int planted = 0;
            var spots = new List<Vector3> { _treeSpot };
            // One trip plants at most three saplings: the chosen spot plus up to two grove spots
            // within 6 m of it.
            while (spots.Count < TreesPerStop)
            {
                var more = GroveSpots(s, station.transform.position, spots, _treeSpot, 6f).FirstOrDefault();
                // GroveSpots gives back the zero vector when there is nothing more, so an actual
                // spot at the world origin would also end the search.
                if (more == default(Vector3)) break;
                spots.Add(more);
            }
            foreach (var at in spots)
            {
                // Each spot is checked again, because the carried wood can run out part way
                // through the loop. A skipped spot still leaves later ones to try.
                if (CountCarried(s.Resource) < s.Amount || NoRoomHere(at) || !TreeIndex.CanPlant(s, at)) continue;
                if (PlaceSapling(station, s, at))
                {
                    planted++;
                    if (Balancing) TreesOwed--;
                }
                // While balancing, planting stops once the owed count reaches zero, even if wood
                // and spots are left.
                if (Balancing && TreesOwed <= 0) break;
            }
            Say($"planted {planted} {s.Name}" + (Balancing ? $" ({TreesOwed} still owed)" : ""));
            // Spots within 6 m of this one are dropped, since the planting round has already
            // covered them.
            _treeSpots.RemoveAll(p => Vector3.Distance(p, _treeSpot) < 6f);
            _pauseUntil = Time.time + 0.6f;
            DecideNext();
        }

        // Put one sapling down: spend its wood, name it so people know who put
        // it there, and count it. The wood is those of them carried already,
        // not the nest's chest.
        private bool PlaceSapling(SorterStation station, Sapling s, Vector3 at)
        {
            var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var go = UnityEngine.Object.Instantiate(s.Prefab, at, rot);
            // Colliders must match the new transform before HaveGrowSpace runs its physics check.
            // Without this the check would test the old position.
            Physics.SyncTransforms();
            // No room to grow here: take the sapling back and leave the spot
            // alone for a while.
            var plant = go.GetComponent<Plant>();
            if (plant && !plant.HaveGrowSpace())
            {
                ZNetScene.instance.Destroy(go);
                // The spot is shunned for 900 s (15 min). No wood has been spent yet at this
                // point.
                _treeNoRoom.Add(new KeyValuePair<Vector3, float>(at, Time.time + 900f));
                return false;
            }
            int used = s.Amount;
            // ToList copies the matches first, so the inventory can be changed while looping. Wood
            // is taken across stacks until s.Amount is met. If the carry holds less, whatever is
            // there is taken.
            foreach (var d in _carry.Inventory.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == s.Resource).ToList())
            {
                int take = Mathf.Min(used, d.m_stack);
                _carry.Inventory.RemoveItem(d, take);
                used -= take;
                if (used <= 0) break;
            }
            _carry.Save();
            var piece = go.GetComponent<Piece>();
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            var stationPiece = station.GetComponent<Piece>();
            // 0 means no creator is known, and then the sapling is left with none.
            var creator = stationPiece ? stationPiece.GetCreator() : 0L;
            if (piece && zdo != null && creator != 0)
            {
                piece.m_creator = creator; // who counts as having put it there
                zdo.Set(ZDOVars.s_creator, creator);
            }
            // Placement effects.
            if (piece) piece.m_placeEffect.Create(at, rot, go.transform, 1f, -1, default(ZDOID));
            CountStat(station, SorterStation.Stat.Planted);
            return true;
        }

        // Forget the target. If a tree died on the way, pay out its
        // sapling — but only when the nest wants a chain of trees
        // replenished; with that off, nothing grows back and nothing
        // owes a sapling.
        private void ChopTargetGone()
        {
            // Only a tree that took at least one blow counts as felled by this crew. A tree that
            // vanished before the first hit owes nothing.
            if (_chopTree && _chopHits > 0 && Balancing)
            {
                TreesOwed += Num(SorterStation.Num.SaplingsPerTree);
                Say($"felled a tree; {TreesOwed} saplings owed");
            }
            _chopTree = false;
            _chopHits = 0;
        }

        // Work at the current target: walking is the caller's job; this is the
        // stance and the strike.
        private void DoChop()
        {
            var target = _chopTarget;
            if (!target) { ChopTargetGone(); DecideNext(); return; }
            // An enemy near the target or near the crew: leave it for now.
            if (Threats().Any(t => Vector3.Distance(t.transform.position, target.transform.position) <= DangerRange
                    || Vector3.Distance(t.transform.position, transform.position) <= DangerRange))
            {
                Say($"an enemy near {Utils.GetPrefabName(target.gameObject)}; leaving it for now");
                Ignore(target, 60f);
                DecideNext();
                return;
            }
            // The tree/not-tree choice is fixed on the first strike, so ChopTargetGone can tell
            // what was felled even after the target is destroyed.
            if (_chopHits == 0) _chopTree = target is TreeBase;
            bool oreRock = RockIndex.IsRock(target);
            ShowTool(oreRock || target is WearNTear ? "PickaxeIron" : "AxeIron");
            // A stack of ore already lying at the rock is taken back before
            // the next blow, when mining is one of the jobs.
            if (oreRock && _chopHits > 1 && TaskOn(WorkTask.Mining)
                && OreLyingAt(target.transform.position) >= OreBatch)
            { Say($"a stack of ore lying at {Utils.GetPrefabName(target.gameObject)}; taking it back first"); DecideNext(); return; }
            if (oreRock)
            {
                int broken = RockIndex.PiecesLeft(target);
                if (_openingFor != null)
                {
                    // Stops when the rock being opened is gone, has no pieces left, or lost a
                    // piece since last time. int.MaxValue means no count has been taken yet, and
                    // that state never counts as a loss.
                    if (!_openingFor || RockIndex.PiecesLeft(_openingFor) == 0 || (broken < _piecesLeft && _piecesLeft != int.MaxValue))
                    { Say((_openingFor ? "a piece of" : "done with") + $" {Utils.GetPrefabName(target.gameObject)} broken open; looking again"); _openingFor = null; _chopTarget = null; DecideNext(); return; }
                }
                // A piece breaking off resets the strike count to 1, so a big rock isn't dropped
                // by the hit limit while it is still yielding.
                if (broken < _piecesLeft) _chopHits = 1;
                _piecesLeft = broken;
            }
            // Rocks allow MaxMineHits strikes and anything else 60. After that the target is
            // ignored for 600 s.
            if (++_chopHits > (oreRock ? MaxMineHits : MaxChopHits)) { Say($"couldn't chop {Utils.GetPrefabName(target.gameObject)}; leaving it"); Ignore(target, 600f); DecideNext(); return; }
            var hit = new HitData { m_point = target.transform.position + Vector3.up };
            hit.m_dir = (target.transform.position - transform.position).normalized;
            hit.m_toolTier = 10;
            hit.SetAttacker(m_character);
            if (oreRock)
            {
                hit.m_damage.m_pickaxe = ChopDamage;
                bool bothSides;
                if (!RockIndex.Aim(target, (ClearingNow && _clearAt.HasValue ? _clearAt.Value : transform.position) + Vector3.up, hit, out bothSides))
                { Say($"nothing left to hit on {Utils.GetPrefabName(target.gameObject)}; leaving it"); Ignore(target, 3600f); _chopTarget = null; ChopTargetGone(); DecideNext(); return; }
                if (ClearingNow && _clearAt.HasValue)
                {
                    // Only swing into this rock if the face being hit is close
                    // to the spot being cleared.
                    if (bothSides || Utils.DistanceXZ(hit.m_point, _clearAt.Value) > 5f)
                    { Say($"the rest of {Utils.GetPrefabName(target.gameObject)} isn't in the way; leaving it");
                        Ignore(target, 3600f); _chopTarget = null; ChopTargetGone(); DecideNext(); return; }
                }
                if (bothSides && hit.m_hitCollider)
                {
                    // Both sides of the rock are showing: dig the ground out
                    // from under it, a layer a stroke, unless that would go too
                    // deep or next to a player's build.
                    int buried = _chopHits - 2;
                    var wb = hit.m_hitCollider.bounds;
                    Vector3 col = wb.center; col.y = Placement.Ground(col);
                    if (buried < DigTries && !Heightmap.AtMaxLevelDepth(col)
                        && TreeIndex.ClearOfPlayerBuilds(col, null, DigClearance))
                    {
                        if (m_animator) m_animator.SetTrigger("attack");
                        RockIndex.Dig(col, m_character);
                        if (buried == 0)
                            Say($"digging down to {Utils.GetPrefabName(target.gameObject)} at {col}");
                        _pauseUntil = Time.time + 0.9f;
                        return;
                    }
                }
            }
            else hit.m_damage.m_chop = ChopDamage;
            // Building pieces take 1000 of each damage type. Clearing overrides this with 1000000
            // so anything on the line goes in one blow.
            if (target is WearNTear) hit.m_damage.m_blunt = hit.m_damage.m_pickaxe = hit.m_damage.m_chop = 1000f;
            if (ClearingNow)
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = hit.m_damage.m_blunt = 1000000f;
            if (m_animator) m_animator.SetTrigger("attack");
            var finishAt = target.transform.position;
            if (target is TreeBase trunk) trunk.Damage(hit);
            else if (target is TreeLog log) log.Damage(hit);
            else if (oreRock) RockIndex.Hit(target, hit);
            else if (target is Destructible d && _station && _station.CurrentMode == SorterStation.Mode.Trenching)
            {
                // Clearing the trench line: whatever is in the way goes in one
                // blow, destroyed outright when this side owns it.
                hit.m_damage.m_blunt = hit.m_damage.m_pickaxe = hit.m_damage.m_chop = hit.m_damage.m_slash = 1000000f;
                // Only the owner may destroy it outright. Otherwise the damage goes through the
                // network owner.
                if (d.m_nview && d.m_nview.IsOwner()) d.Destroy(hit);
                else d.Damage(hit);
            }
            else if (target is Destructible des) des.Damage(hit);
            else if (target is WearNTear wntr)
            {
                // A piece a player placed takes the hit; anything else is
                // simply removed.
                if (wntr.m_piece && wntr.m_piece.IsPlacedByPlayer()) wntr.Damage(hit);
                else wntr.Remove(false);
            }
            // Remember where it stood, even if it is gone now.
            _fellSites.Add(new KeyValuePair<Vector3, float>(finishAt, Time.time + FellSiteSeconds));
            if (_chopHits == 1)
                Say($"{(oreRock ? "mining" : "chopping")} {Utils.GetPrefabName(target.gameObject)} at {finishAt}");
            _pauseUntil = Time.time + 0.9f;
        }

        private void UpdateIdleForestry(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            OfferTrees(station);
            OfferDelivery(station);
            if (!TakeBestJob()) SetState(State.Idle);
        }

        // Distance from the nest to the trench ring.
        private float TrenchOffset => _station ? _station.TrenchDistance : 24f;

        // Raise a wall around the nest instead of digging a trench.
        private bool Wall => _station && _station.TrenchWall;

        /// <summary>
        /// Reach covers at least Radius, so an empty or small ring never shrinks the work area.
        /// </summary>
        private float TrenchReach => Mathf.Max(Radius, _trenchExtent);

        private void ScanTrench(Vector3 home)
        {
            float far = TrenchOffset;
            if (far != _trenchPlannedAt)
            {
                // The distance was changed: replan from scratch.
                _nextTrenchScan = 0;
                _trenchTargets.Clear();
                _trenchPlannedAt = far;
            }
            bool wall = Wall;
            if (wall != _trenchPlannedWall)
            {
                // The wall was turned on or off: replan against the other rules.
                _nextTrenchScan = 0;
                _trenchTargets.Clear();
                _trenchPlannedWall = wall;
            }

            // The replan timer is reset to 0 above, so a changed setting replans at once here.
            if (Time.time < _nextTrenchScan) return;
            // Replan every couple of minutes so new buildings are taken in,
            // and give cells that were skipped last time another go.
            _nextTrenchScan = Time.time + TrenchScanSeconds;
            _trench.Clear();
            _trenchSkip.Clear();

            string reason;
            string trenchBase;
            var cells = TrenchPlanner.Plan(home, far, _station ? _station.TrenchBase : "",
                out _trenchPieces, out reason, out trenchBase);
            if (_station) _station.KeepTrenchBase(trenchBase);
            if (cells.Count == 0)
            {
                if (_trenchPieces > 0) Say("trench: " + reason);
                // A base bigger than the ring is what stops the job: say that
                // straight away instead of only in the status text.
                if (reason.StartsWith("the base is too big")) Report("Trench: " + reason);
                else if (_trenchPieces == 0 && TaskOn(WorkTask.Trench))
                    Report("Trench: no buildings near the nest to dig round");
                return;
            }
            foreach (var c in cells)
            {
                // Dig on the ring line and stand a little way toward the nest,
                // out of the pit's own lip.
                Vector3 dig = c.Dig, stand = c.Inside;
                Vector3 toward = stand - dig;
                // Vectors shorter than 0.1 m are not pushed, since they have no reliable
                // direction.
                if (toward.sqrMagnitude > 0.01f) stand += toward.normalized * TrenchStandBack;
                dig.y = Placement.Ground(dig);
                stand.y = Placement.Ground(stand);

                float ground = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(dig.x, dig.z) : stand.y;
                if (ground < ZoneSystem.instance.m_waterLevel)
                {
                    // Under water is as far down as the trench goes: once the
                    // bottom is there there's nothing to scoop.
                    if (dig.y < ZoneSystem.instance.m_waterLevel + 0.2f) continue;
                    ground = ZoneSystem.instance.m_waterLevel;
                }

                // Packs the floored x into the high 32 bits and the floored z into the low 32, so
                // each one-metre column on the ring gets one key. The z value is cast through uint
                // so a negative z doesn't sign-extend over the x half. For example, x 5.7, z -2.1
                // gives (5 << 32) ^ 0xFFFFFFFE.
                long key = ((long)Mathf.FloorToInt(dig.x) << 32) ^ (uint)Mathf.FloorToInt(dig.z);
                float target;
                // A column keeps the target it was first given, even across rescans. Once digging
                // or raising has moved the ground, recomputing from it would shift the goal every
                // time. The map is cleared only when the distance or the wall setting changes.
                if (!_trenchTargets.TryGetValue(key, out target))
                    _trenchTargets[key] = target = wall ? ground + TrenchDepth : ground - TrenchDepth;
                _trench.Add(new TrenchCell { Dig = dig, Stand = stand, Target = target });
            }
            // How far the ring reaches.
            _trenchExtent = _trench.Count > 0
                ? _trench.Max(c => Utils.DistanceXZ(c.Dig, home)) + 4f
                : 0f;
            Say($"trench: {_trenchPieces} pieces, {reason}, a ring of {_trench.Count} cells {TrenchOffset:0} m out");
        }

        // A tree, rock or other obstacle left standing on a trench cell.
        private Component TrenchObstacle(Vector3 at)
        {
            if (_obstacleMask == 0)
                _obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid");
            var hits = Physics.OverlapSphere(at + Vector3.up * 1.5f, 2f, _obstacleMask,
                QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                Component obj = h.GetComponentInParent<TreeBase>()
                    ?? h.GetComponentInParent<TreeLog>()
                    ?? h.GetComponentInParent<MineRock5>()
                    ?? (Component)h.GetComponentInParent<MineRock>();
                // A loose rock pile is Destructible, not a MineRock, so check
                // for that too; a building piece counts only when no player
                // placed it.
                if (!obj) obj = h.GetComponentInParent<Destructible>();
                if (!obj)
                {
                    var wnt = h.GetComponentInParent<WearNTear>();
                    var wp = wnt ? wnt.GetComponent<Piece>() : null;
                    if (wnt && (!wp || !wp.IsPlacedByPlayer())) obj = wnt;
                }
                // Don't take on what was already refused.
                if (!obj || Ignored(obj)) continue;
                var nv = obj.GetComponent<ZNetView>();
                if (nv && nv.IsValid()) return obj;
            }
            return null;
        }

        // A point inside a dug cell, well below where the crew stands.
        private bool InTrenchPit(Vector3 p)
        {
            return _trench.Any(c => Utils.DistanceXZ(c.Dig, p) <= 1.5f
                && p.y < c.Stand.y - 1.5f);
        }

        private void ScoopPit()
        {
            // Without a free slot nothing is claimed, so ownership isn't taken for drops that
            // can't be held.
            if (!_carry.Inventory.HaveEmptySlot()) return;
            var drops = DropScan.Live.Where(d => d && d.m_nview && d.m_nview.IsValid()
                    && Vector3.Distance(d.transform.position, transform.position) <= 6f
                    && InTrenchPit(d.transform.position))
                .ToList();
            foreach (var drop in drops)
            {
                // A drop owned elsewhere is claimed now and picked up on a later pass, once
                // ownership has arrived.
                if (!drop.m_nview.IsOwner()) { drop.m_nview.ClaimOwnership(); continue; }
                TakeDrop(drop);
                if (!_carry.Inventory.HaveEmptySlot()) return;
            }
        }

        // A cell counts as dug when it's been pushed down far enough, gone under water,
        // or can go no deeper.
        private bool TrenchDone(TrenchCell c)
        {
            float y = Placement.Ground(c.Dig);
            // A cell marked at its limit is done whatever height the ground reads.
            if (c.AtLimit) return true;
            if (Wall) return y >= c.Target - 0.3f;
            // A trench cell is done within 0.3 m of its target, at the deepest the terrain allows,
            // or once liquid stands more than 0.5 m over its floor.
            return y <= c.Target + 0.3f
                || Heightmap.AtMaxLevelDepth(c.Dig)
                || Floating.GetLiquidLevel(c.Dig, 1f, LiquidType.All) > y + 0.5f;
        }

        // Cells skipped for a while are left out until their time is up.
        private bool TrenchSkipped(TrenchCell c)
            => _trenchSkip.TryGetValue(c, out float until) && Time.time < until;

        private void OfferTrench(SorterStation station)
        {
            if (!TaskOn(WorkTask.Trench)) return;
            ScanTrench(station.transform.position);
            _offerTask = WorkTask.Trench;
            var todo = _trench.Where(c => !TrenchSkipped(c) && !TrenchDone(c)).ToList();
            if (Time.time >= _nextTrenchReport)
            {
                _nextTrenchReport = Time.time + 10f;
                station.ReportTrench(_trench.Count - todo.Count, _trench.Count);
            }
            if (Time.time >= _nextTrenchNote)
            {
                _nextTrenchNote = Time.time + 60f;
                Say($"{(Wall ? "wall" : "trench")}: {_trench.Count - todo.Count} "
                    + $"of {_trench.Count} cells {(Wall ? "raised" : "dug")} "
                    + $"({_trenchPieces} pieces in range)");
            }
            if (_carry.Inventory.HaveEmptySlot())
            {
                var soil = DropScan.Live.Where(d => d && d.m_nview && d.m_nview.IsValid()
                        && !Ignored(d)
                        && !Placement.InWater(d.transform.position)
                        && Vector3.Distance(d.transform.position, transform.position) <= 10f
                        && !InTrenchPit(d.transform.position)
                        && _trench.Any(c => Utils.DistanceXZ(c.Dig, d.transform.position) <= 4f))
                    .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
                if (soil)
                    Offer($"pick up {soil.m_itemData.m_stack} {Utils.GetPrefabName(soil.gameObject)} by the trench",
                        soil.transform.position, 0.4f + 0.1f * soil.m_itemData.m_stack, 0.5f,
                        () => { SetState(State.Collect); _drop = soil; });
            }
            // The next cell along the ring from where the crew just worked, so the
            // digging keeps sweeping round rather than jumping about.
            Vector3 from = _trenchLast ?? transform.position;
            var cell = todo.OrderBy(c => Utils.DistanceXZ(c.Dig, from)).FirstOrDefault();
            if (cell == null) return;

            var obstacle = TrenchObstacle(cell.Dig);
            if (obstacle)
                Offer("clear " + Utils.GetPrefabName(obstacle.gameObject) + " off the trench line", cell.Dig,
                    1.2f, 8f, () => { SetState(State.Chop); _chopTarget = obstacle; _chopHits = 0; _openingFor = null; _clearAt = cell.Dig; });
            else
                Offer($"{(Wall ? "raise the wall" : "dig the trench")} ({todo.Count} cells left)", cell.Stand,
                    1f, 8f, () =>
                    {
                        // A cell a long way off: go there straight away.
                        if (Vector3.Distance(transform.position, cell.Stand) > 8f) TeleportTo(cell.Stand, "along the ring");
                        SetState(State.Trench);
                        _trenchCell = cell;
                        _trenchStrokes = 0;
                    });
        }

        private void UpdateIdleTrenching(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            if (!tick || Time.time - _stateStart < IdleWait) return;
            OfferTrench(station);
            OfferFlatten(station);
            OfferDelivery(station);
            if (!TakeBestJob()) SetState(State.Idle);
        }

        private void UpdateTrenching(float dt, bool tick)
        {
            if (_trenchCell == null) { DecideNext(); return; }
            UpdateMove(dt, _trenchCell.Stand, tick, TrenchStroke);
        }
    }
}
