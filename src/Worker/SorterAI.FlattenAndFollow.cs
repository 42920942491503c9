/*
 * Runs the worker's flatten job, his follow mode with ship hiding, and the periodic heal he gives
 * while following. OfferFlatten picks the nearest unfinished flatten cell and offers either
 * clearing an obstacle or levelling it. Once the offer is taken, UpdateFlatten walks him to a
 * standing spot and FlattenStroke levels a batch of nearby cells each stroke, handing the station
 * the terrain deltas before each level point is spawned. UpdateFollow copies the station's follow
 * settings into his ZDO, then walks, teleports, hides or carries him relative to his player, and
 * calls UpdateHeal last. Speeds raised by KeepPace are put back by OwnPace, which EndFollow calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    // Flattening, follow, hide, and the automatic heal
    public partial class SorterAI
    {
        // The greydwarf shaman's heal item, looked up once
        private static ItemDrop HealItem()
        {
            // The flag is set before the search, so a failed lookup (no scene or no shaman prefab)
            // is never retried and later calls return null.
            if (_healLooked) return _healItem;
            _healLooked = true;
            var shaman = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Greydwarf_Shaman") : null;
            var items = shaman ? shaman.GetComponent<Humanoid>()?.m_defaultItems : null;
            // Null default items are skipped; the first whose prefab name, lower-cased, contains
            // "heal" is used.
            _healItem = items?.Select(g => g ? g.GetComponent<ItemDrop>() : null)
                              .FirstOrDefault(i => i && i.name.ToLower().Contains("heal"));
            var atk = _healItem ? _healItem.m_itemData.m_shared.m_attack : null;
            Plugin.Log.LogInfo(_healItem
                ? $"Heal from {_healItem.name}: animation '{atk?.m_attackAnimation}', burst {(atk != null && atk.m_spawnOnTrigger ? atk.m_spawnOnTrigger.name : "none")}"
                : "Heal: the greydwarf shaman's heal wasn't found; healing shows only the numbers");
            return _healItem;
        }

        // True when a player-built piece other than his own station stands in the column at this spot
        private static bool PieceWithin(Vector3 at, float ground, float height, float radius, SorterStation station)
        {
            // The capsule runs from 2 m below the ground to 0.5 m above the wanted height, so
            // pieces sunk into the ground or standing above it both count.
            var bottom = new Vector3(at.x, ground - 2f, at.z);
            var top = new Vector3(at.x, height + 0.5f, at.z);
            foreach (var col in Physics.OverlapCapsule(bottom, top, radius, -1, QueryTriggerInteraction.Ignore))
            {
                var piece = col.GetComponentInParent<Piece>();
                // Only player-placed pieces block, and his own station never does.
                if (!piece || !piece.IsPlacedByPlayer()) continue;
                if (station && piece.gameObject == station.gameObject) continue;
                string name = Utils.GetPrefabName(piece.gameObject);
                // Counts the blocker by prefab name; only the first matching collider is counted,
                // because the method returns at once.
                _blockers[name] = (_blockers.TryGetValue(name, out int count) ? count : 0) + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offers at most one job per call: the unfinished cell nearest to where he last flattened,
        /// or to the station if he hasn't flattened yet.
        /// </summary>
        private void OfferFlatten(SorterStation station)
        {
            if (!TaskOn(WorkTask.Flatten))
                return;
            if (!CanLevel())
            {
                Report("Flatten: his level tool wasn't set up, so he can't flatten (please report this)");
                return;
            }
            ScanFlatten(station);
            // Cells marked AtLimit, or already within FlattenDoneWithin of their target height,
            // are left out.
            var todo = _flatten.Where(c => !FlattenDone(c)).ToList();
            if (Time.time >= _nextFlattenReport)
            {
                // Progress goes to the station at most every 10 s; with 40 cells and 35 left it
                // reports 5 of 40, clamped at 0.
                _nextFlattenReport = Time.time + 10f;
                station.ReportFlatten(Mathf.Max(0, _flattenTotal - todo.Count), _flattenTotal);
            }
            _offerTask = WorkTask.Flatten;
            // Starting from the last worked spot keeps him moving along the work instead of going
            // back to the station each time.
            var from = _flattenLast ?? station.transform.position;
            var cell = todo.OrderBy(c => Utils.DistanceXZ(c.At, from)).FirstOrDefault();
            if (cell == null) return;                // nothing fits
            // A cell with something in its way gets a chop offer first, and no flatten offer this
            // call.
            var stuck = TrenchObstacle(cell.At);
            if (stuck)
            {
                Offer($"clear {Utils.GetPrefabName(stuck.gameObject)} off the ground to flatten", cell.At, 1.2f, 8f,
                    () =>
                    {
                        SetState(State.Chop);
                        _chopTarget = stuck;
                        _chopHits = 0;
                        _openingFor = null;
                        _clearAt = cell.At;   // what he is in the way of, if he can't move it
                    });
                return;
            }
            Offer($"flatten the ground ({todo.Count} points left)", cell.At, 1f, 6f, () =>
            {
                SetState(State.Flatten);
                _flattenCell = cell;
                _flattenStrokes = 0;
            });
        }
        private void UpdateFlatten(float dt, bool tick)
        {
            // Without a cell there is nothing to walk to, so he picks a new job.
            if (_flattenCell == null) { DecideNext(); return; }
            // FlattenStroke is the action given to UpdateMove for the stand spot.
            UpdateMove(dt, FlattenStand(_flattenCell), tick, FlattenStroke, 0.8f);
        }
        private Vector3 FlattenStand(FlattenCell c)
        {
            var station = _station;
            // He stands FlattenStandOff from the cell on the station's side, or on his own side
            // when there is no station, at ground height.
            var away = station ? station.transform.position - c.At : transform.position - c.At;
            away.y = 0f;
            // Directly above the cell the offset is zero and can't be normalised, so a fixed
            // forward direction is used.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            var stand = c.At + away.normalized * FlattenStandOff;
            stand.y = Placement.Ground(stand);
            return stand;
        }
        /// <summary>
        /// A cell counts as done once it is at its stroke limit or its ground is within
        /// FlattenDoneWithin of the wanted height.
        /// </summary>
        private bool FlattenDone(FlattenCell c) => c.AtLimit || Mathf.Abs(Placement.Ground(c.At) - c.At.y) <= FlattenDoneWithin;

        // True when the spot is far enough from where his feet are
        private bool ClearOfSpot(FlattenCell c) => Utils.DistanceXZ(c.At, transform.position) > 4.7f;
        /// <summary>
        /// One stroke per call: it may switch to another cell, give up a stuck cell, or level a
        /// batch around the current one.
        /// </summary>
        private void FlattenStroke()
        {
            var c = _flattenCell;
            if (c == null) { DecideNext(); return; }
            if (FlattenDone(c))
            {
                // The first choice is a cell he can work from where he stands (within 7.5 m, yet
                // more than 4.7 m off), nearest to the finished one. Failing that, any clear
                // unfinished cell within FlattenWalkOn of it.
                var next = _flatten.Where(n => n != c && !FlattenDone(n) && Utils.DistanceXZ(n.At, transform.position) <= 7.5f && ClearOfSpot(n)).OrderBy(n => Utils.DistanceXZ(n.At, c.At)).FirstOrDefault() ??
                           _flatten.Where(n => n != c && !FlattenDone(n) && Utils.DistanceXZ(n.At, c.At) <= FlattenWalkOn && !TrenchObstacle(n.At)).OrderBy(n => Utils.DistanceXZ(n.At, c.At)).FirstOrDefault();
                if (next == null) { DecideNext(); return; }
                // A cell he can't reach from here is only set as the target; no stroke is made, so
                // the next update walks him to its stand spot.
                if (!ClearOfSpot(next) || Utils.DistanceXZ(next.At, transform.position) > 7.5f) { _flattenCell = next; _flattenStrokes = 0; return; }
                c = _flattenCell = next;          // a point close enough to work side by side
                _flattenStrokes = 0;
            }
            // An obstacle or his own feet within 4.7 m of the cell ends this job; OfferFlatten
            // deals with it on a later offer.
            if (TrenchObstacle(c.At)) { DecideNext(); return; }
            if (!ClearOfSpot(c)) { DecideNext(); return; }

            // The count rises before the check, so FlattenCellStrokes strokes run and the next
            // call marks the cell AtLimit, which makes FlattenDone true so it is never offered
            // again.
            if (++_flattenStrokes > FlattenCellStrokes)
            {
                c.AtLimit = true;
                Say($"flatten point at {c.At:F0} won't go to {c.At.y:0.0} (ground {Placement.Ground(c.At):0.0}); left as it is");
                LogProblem($"Flatten: some ground won't go to the height wanted: the game only lets ground move about 8 m from where it began");
                DecideNext();
                return;
            }
            ShowTool("Hoe");                       // the hoe lifts and comes down, with a sound
            if (m_animator) m_animator.SetTrigger("attack");
            // Remembered so OfferFlatten orders the remaining cells from here.
            _flattenLast = c.At;
            // Each stroke levels up to 60 unfinished cells within FlattenBatch of this one; ToList
            // takes the set before any levelling changes the ground.
            foreach (var n in _flatten.Where(n => !FlattenDone(n) && Utils.DistanceXZ(n.At, c.At) <= FlattenBatch).Take(60).ToList())
                Level(n.At);
            // Announced only on the first stroke of a cell.
            if (_flattenStrokes == 1)
                Say($"flattening round {c.At:F0} to {c.At.y:0.0} (ground {Placement.Ground(c.At):0.0})");
            _pauseUntil = Time.time + FlattenStrokePause;
        }
        private void Level(Vector3 at)
        {
            // With no level prefab nothing happens, matching CanLevel being false.
            var point = LevelOp.PointPrefab;
            if (!point) return;
            // The ground is noted first, so the station gets the terrain deltas as they stood
            // before this level point changes them.
            NoteGround(at);
            Object.Instantiate(point, at, Quaternion.identity);
        }
        private void NoteGround(Vector3 at)
        {
            var station = _station;
            if (!station) return;
            var maps = new List<Heightmap>();
            // A point near a heightmap border can fall on more than one map, and each is recorded.
            Heightmap.FindHeightmap(at, 1f, maps);
            var points = new List<SorterStation.GroundPoint>();
            foreach (var hmap in maps)
            {
                var tcomp = hmap ? hmap.GetAndCreateTerrainCompiler() : null;
                // Maps whose terrain compiler isn't ready are skipped.
                if (!tcomp || !tcomp.m_initialized) continue;
                hmap.WorldToVertex(at, out int cx, out int cz);
                const int rng = 1;                 // the vertex and its neighbours
                // Vertices form a (width + 1) square stored row by row; with width 64, w is 65 and
                // vertex x 2, z 3 has index 3 * 65 + 2 = 197.
                int w = hmap.m_width + 1;
                // The rounded map origin tells the station which heightmap each index belongs to.
                int ox = Mathf.RoundToInt(hmap.transform.position.x), oz = Mathf.RoundToInt(hmap.transform.position.z);
                for (int z = cz - rng; z <= cz + rng; z++)
                    for (int x = cx - rng; x <= cx + rng; x++)
                    {
                        // Neighbours past the grid edge are skipped, so a corner vertex adds 4
                        // points, not 9.
                        if (z < 0 || x < 0 || z >= w || x >= w) continue;
                        int index = z * w + x;
                        points.Add(new SorterStation.GroundPoint {
                            Hx = ox, Hz = oz, Index = index,
                            Level = tcomp.m_levelDelta[index], Smooth = tcomp.m_smoothDelta[index],
                            Modified = tcomp.m_modifiedHeight[index] });
                    }
            }
            // The list can be empty when no ready map was found; it is still passed on.
            station.NoteFlatten(points);
        }
        /// <summary>
        /// Flattening is possible only when the level point prefab exists.
        /// </summary>
        private static bool CanLevel() => (bool)LevelOp.PointPrefab;

        public static int FollowKeyHash => FollowKey;
        /// <summary>
        /// Zero when the net view isn't valid or no player is set; FollowingNow also needs
        /// FollowOnKey, which is set once the player comes within JoinRange.
        /// </summary>
        public long FollowId => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(FollowKey) : 0L;
        public bool Following => FollowId != 0L;
        public bool FollowingNow => Following && m_nview.GetZDO().GetBool(FollowOnKey, false);

        // True while he sits out for his player's ship
        public bool Hidden => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(HiddenKey);

        // Water cells around a point that belong to a real pool: a patch reaching the edge, or a large one
        private static HashSet<long> RealWater(Vector3 home, float outer, float x0, float z0)
        {
            // Samples a 1 m grid from x0, z0, keeping only points inside the outer radius; a point
            // is water when the liquid is more than 0.3 m above the ground.
            var inWater = new HashSet<long>();
            for (float x = x0; x <= home.x + outer; x += 1f)
                for (float z = z0; z <= home.z + outer; z += 1f)
                {
                    var p = new Vector3(x, 0f, z);
                    if (Utils.DistanceXZ(p, home) > outer) continue;         // a corner outside is never asked
                    if (Floating.GetLiquidLevel(p, 1f, LiquidType.All) > Placement.Ground(p) + 0.3f)
                        inWater.Add(GridKey(x, z));
                }
            var pond = new HashSet<long>();
            var seen = new HashSet<long>();
            // A four-neighbour flood fill groups the water cells into patches.
            int[] dx = { 1, -1, 0, 0 }, dz = { 0, 0, 1, -1 };
            foreach (long start in inWater)
            {
                if (!seen.Add(start)) continue;
                var patch = new List<long> { start };
                bool reaches = false;
                for (int i = 0; i < patch.Count; i++)          // grown as it goes
                {
                    // Unpacks GridKey: x from the high 32 bits, z from the low 32, where the int
                    // cast brings back negative values.
                    int x = (int)(patch[i] >> 32), z = (int)(uint)patch[i];
                    // A patch reaches the edge if any of its cells lies within 1.5 m of the outer
                    // radius.
                    if (Utils.DistanceXZ(new Vector3(x, 0, z), home) > outer - 1.5f) reaches = true;
                    for (int n = 0; n < 4; n++)
                    {
                        long k = GridKey(x + dx[n], z + dz[n]);
                        if (inWater.Contains(k) && seen.Add(k)) patch.Add(k);
                    }
                }
                // Small closed puddles are dropped; a patch stays if it reaches the edge or has at
                // least SmallPool cells.
                if (reaches || patch.Count >= SmallPool) pond.UnionWith(patch);
            }
            return pond;
        }
        /// <summary>
        /// Rounded x goes in the high 32 bits and z, as uint, in the low 32; x 3, z -1 gives 3
        /// &lt;&lt; 32 with all low bits set.
        /// </summary>
        private static long GridKey(float x, float z) => ((long)Mathf.RoundToInt(x) << 32) ^ (uint)Mathf.RoundToInt(z);

        // Follows his player: ship rides, catching up, going home, and the heal
        private bool UpdateFollow(float dt, SorterStation station)
        {
            // Returns false when he isn't following or hasn't joined his player yet; true when
            // follow handled this update.
            var zdo = m_nview.GetZDO();
            if (station)
            {
                if (station.CurrentMode == SorterStation.Mode.Follow)
                {
                    // Station settings are copied into the ZDO, and only when changed, so follow
                    // keeps working with no station loaded.
                    if (zdo.GetLong(FollowKey) != station.FollowPlayer) zdo.Set(FollowKey, station.FollowPlayer);
                    // Keeps his nest's place, for going home without a station
                    if ((zdo.GetVec3(NestPosKey, Vector3.zero) - station.transform.position).sqrMagnitude > 1f)
                        zdo.Set(NestPosKey, station.transform.position);
                    zdo.Set(HealOnKey, station.Priority(WorkTask.Heal) > 0);
                    if (zdo.GetString(NameKey) != station.WorkerName) zdo.Set(NameKey, station.WorkerName);
                    var zs = ZoneSystem.instance;
                    // While the station is in Follow mode, any pending home call for the nest is
                    // cleared.
                    if (zs && zs.GetGlobalKey(SorterStation.HomeKey(station.NestId))) zs.RemoveGlobalKey(SorterStation.HomeKey(station.NestId));
                }
                else if (Following)
                {
                    EndFollow("his nest is on " + SorterStation.ModeName(station.CurrentMode));
                    return false;
                }
            }
            long playerId = FollowId;
            if (playerId == 0L) return false;

            long nestId = zdo.GetLong(Keys.NestId, 0L);                // always his nest, station or not
            // With no station, a set home key calls him home; the key is removed and follow ended
            // only if the teleport home succeeds.
            if (!station && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(SorterStation.HomeKey(nestId)) && GoHome("his nest left Follow"))
            { ZoneSystem.instance.RemoveGlobalKey(SorterStation.HomeKey(nestId)); EndFollow("called home"); return true; }
            // With a station, follow ends at once; without one, only after GoHome succeeds.
            if (!ModConfig.ModeAllowed(SorterStation.Mode.Follow))
            { if (station || GoHome("Follow is switched off on this server")) { EndFollow("Follow is switched off on this server"); return false; } }

            // The player is searched only among currently loaded players, by ID.
            var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == playerId);
            if (!player || player.IsDead())
            {
                StopMoving();
                if (Hidden) SetHidden(false);
                // After LostSeconds with no living player and no station he goes home, but only if
                // he had joined.
                _followLost += dt;                       
                if (_followLost > LostSeconds && !station && zdo.GetBool(FollowOnKey))
                { if (GoHome("his player is gone")) zdo.Set(FollowOnKey, false); _followLost = 0f; }
                return true;
            }

            _followLost = 0f;
            var dist = Vector3.Distance(transform.position, player.transform.position);
            // Until joined, the player must come within JoinRange; a set WaitAwayKey first needs
            // the player to leave that range.
            if (!zdo.GetBool(FollowOnKey))
            {
                if (zdo.GetBool(WaitAwayKey, false))
                {
                    if (dist > JoinRange) zdo.Set(WaitAwayKey, false);   // once the player is far away, the wait ends
                    return false;
                }
                if (dist > JoinRange) return false;                      // a player at the far end of the world doesn't drag him across it
                zdo.Set(FollowOnKey, true);
                Say("following " + player.GetPlayerName());
                _plan.Clear();
                SetState(State.Idle);
            }

            // On a ship he hides and rides at the player's position instead of walking.
            if (player.IsAttachedToShip() || player.GetStandingOnShip())
            { if (!Hidden) SetHidden(true); Carry(player.transform.position); return true; }
            if (Hidden)
            {
                // After the ship he keeps riding until the player is on the ground, then shows
                // again near the player.
                if (!player.IsOnGround()) { Carry(player.transform.position); return true; }   // still getting off the ship
                SetHidden(false);
                if (!TeleportNear(player.transform.position)) Carry(player.transform.position);   // no dry ground to stand on
                return true;
            }
            if (player.IsTeleporting()) { StopMoving(); return true; }
            if (BackpackOpen)                        // standing at the bench, bag open: no teleports, no following
            { StopMoving(); LookAt(player.GetHeadPoint()); return true; }

            KeepPace(player);
            // After a heal he stays still for a moment while the player is in range.
            if (Time.time < _healPauseUntil && dist <= CatchUpRange) { StopMoving(); LookAt(player.GetHeadPoint()); return true; }
            // Beyond CatchUpRange, or more than 10 m above or below, he teleports, unless the jump
            // is long and he carries items that won't portal; then he walks.
            if (dist > CatchUpRange || Mathf.Abs(transform.position.y - player.transform.position.y) > 10f)
            {
                if (dist > LongJump && BlockedCarry() != null)
                {
                    MoveTo(dt, player.transform.position, 3f, true);    // walks; what he carries won't portal
                    NoteBlocked("catching up with you");
                }
                else if (!TeleportNear(player.transform.position)) StopMoving();   // has to reach him some way
            }
            else if (dist > KeepRange) MoveTo(dt, player.transform.position, 3f, true);
            else { StopMoving(); LookAt(player.GetHeadPoint()); }

            // Heal runs only on updates that reach the end, not while hidden, waiting or
            // teleporting.
            UpdateHeal(player);
            return true;
        }
        // He keeps pace with his player: his own speed is never below the player's
        private void KeepPace(Player player)
        {
            // A negative _ownRun means his own speeds aren't saved yet; they are saved once. A
            // player run speed of 7 gives him at least 8.05.
            if (_ownRun < 0f) { _ownRun = m_character.m_runSpeed; _ownWalk = m_character.m_walkSpeed; }
            float run = Mathf.Max(_ownRun, player.m_runSpeed * 1.15f), walk = Mathf.Max(_ownWalk, player.m_walkSpeed * 1.15f);
            m_character.m_runSpeed = run;
            m_character.m_walkSpeed = walk;
        }
        private void OwnPace()
        {
            // Restores the saved speeds and resets the marker, so the next KeepPace saves them
            // again.
            if (_ownRun < 0f) return;
            m_character.m_runSpeed = _ownRun;
            m_character.m_walkSpeed = _ownWalk;
            _ownRun = -1f;
        }
        private void EndFollow(string why)
        {
            OwnPace();
            var zdo = m_nview.GetZDO();
            // Both keys are cleared, so he has to rejoin from scratch.
            zdo.Set(FollowKey, 0L); zdo.Set(FollowOnKey, false);
            if (Hidden) SetHidden(false);
            Say("stops following: " + why);
            _plan.Clear();
            SetState(State.Idle);
        }

        // What he carries that won't portal, read from his backpack so it's always current
        public string BlockedCarry()
        {
            // With the TeleportAll key set, every item may portal.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return null;   // every item may portal here
            // Lists up to 3 distinct localised item names.
            var blocked = _carry.Inventory.GetAllItems().Where(i => !i.m_shared.m_teleportable)
                .Select(i => Localization.instance.Localize(i.m_shared.m_name)).Distinct().Take(3).ToArray();
            return blocked.Length > 0 ? string.Join(", ", blocked) : null;
        }
        private void NoteBlocked(string what)
        {
            // At most one note every 60 s.
            if (Time.time < _nextBlockedNote) return;
            _nextBlockedNote = Time.time + 60f;
            string names = BlockedCarry();
            Say($"no long jump {what}: carrying {names}");
            LogProblem($"Follow: he can't jump far ({what}) carrying what a portal won't take ({names}): take it out of his backpack");
        }
        private bool GoHome(string why)
        {
            var station = Station;
            // Home is the station's spot, else the saved nest position, else where he stands.
            var home = station ? HomeSpot(station) : m_nview.GetZDO().GetVec3(NestPosKey, transform.position);
            // Refuses a long jump with items that won't portal and returns false, so callers keep
            // their follow state.
            if (Utils.DistanceXZ(home, transform.position) > LongJump && BlockedCarry() != null) { NoteBlocked("home"); return false; }
            if (Hidden) SetHidden(false);
            // With no station, he looks for a clear spot within 6 m of the nest.
            if (!station) home = Placement.ClearSpotNear(home, 6f, m_pathAgentType) ?? home;
            TeleportTo(home, "home: " + why);
            return true;
        }
        private void SetHidden(bool hidden)
        {
            // The flag lives in the ZDO, where Hidden reads it.
            m_nview.GetZDO().Set(HiddenKey, hidden);
            Say(hidden ? "out of sight while his player sails" : "back ashore");
            GetComponent<PeltedexHide>()?.Apply(hidden);
            StopMoving();
        }
        // Rides along at his player's position, moving the body with him
        private void Carry(Vector3 at)
        {
            // The transform, rigidbody and ZDO are all moved; velocity is zeroed so physics
            // doesn't carry him off.
            transform.position = at;
            if (m_body) { m_body.position = at; m_body.linearVelocity = Vector3.zero; }
            m_nview.GetZDO().SetPosition(at);
        }

        // -- Keeping his player healthy ---------------------------------------
        // Every few seconds: heals the hurt players in reach
        private void UpdateHeal(Player near)
        {
            // Needs heal enabled in config and on his station, and the timer run out.
            if (!ModConfig.FollowHeal.Value || !m_nview.GetZDO().GetBool(HealOnKey) || Time.time < _nextHeal) return;
            _nextHeal = Time.time + ModConfig.HealSeconds.Value;
            float rng = ModConfig.HealRange.Value;
            bool healed = false;
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > rng) continue;
                // The status effect goes to every living player in range, even one at full health.
                player.GetSEMan().AddStatusEffect(HealEffect.Hash, true);
                if (player.GetHealth() >= player.GetMaxHealth() - 0.5f) continue;   // already at full health
                // Heals at least 5; a 200 maximum at 10 percent heals 20, and a 30 maximum at 10
                // percent heals 5.
                float heal = Mathf.Max(5f, player.GetMaxHealth() * ModConfig.HealPercent.Value / 100f);
                player.Heal(heal);
                HealEffects()?.Create(player.GetCenterPoint(), Quaternion.identity);
                healed = true;
            }
            // The effects and the 1.2 s pause happen only when someone was actually healed.
            if (healed)
            {
                HealEffects()?.Create(GetComponent<Character>().GetCenterPoint(), transform.rotation);
                StopMoving();
                _healPauseUntil = Time.time + 1.2f;   // stays a moment, so it reads as casting
                PlayHealAnimation();
                ShowHealBurst();
            }
        }
    }
}
