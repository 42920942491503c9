using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using UnityEngine;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
    public Vector3 FeedGoal => SmelterIndex.FeedPoint(_smelter, _feedPrefab);

    // How far a stack is carried in one trip: the chest's own stack, whatever its size.
    private static int CoalFetch(int need)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Coal") : null;
        var stack = prefab && prefab.GetComponent<ItemDrop>()
            ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize
            : 50;
        // Never less than the need; when the need is under a full stack, a whole stack is fetched.
        // Without the prefab the stack is taken as 50.
        return Mathf.Max(need, stack);
    }

    // Five or more product in his hands this haul adds his carry over: the same ore after a smaller
    // one. Counts stacks, not piles, so the forged can ride on top of the loaded.
    private float ProductBonus(ICollection<string> inUse) =>
        _carry.Inventory.GetAllItems()
            .Where(i => !inUse.Contains(ItemClassifier.PrefabName(i)) && IsProduct(ItemClassifier.PrefabName(i)))
            .Sum(i => i.m_stack) >= ProductBatch
            ? 3f
            : 0f;

    // Whether an item's forge is among the known smelters.
    private bool IsProduct(string prefab) => SmelterIndex.Near(_station ? _station.transform.position : transform.position, Radius)
        .Any(s => s.m_conversion.Any(c => c.m_to && c.m_to.gameObject.name == prefab));

    private void StartFetch(Container from, string prefab, int wanted)
    {
        SetState(State.Fetch);
        _target = from;
        _fetchPrefab = prefab;
        _fetchAmount = wanted;
        _fetchAlso = null;
    }

    // Full stacks of whatever else the same shelf carries, wanted for bars that do not fit in what he has.
    private void TakeAlso(Inventory from)
    {
        var also = _fetchAlso;
        _fetchAlso = null;
        if (also == null || !_station) return;
        // The station's own container takes any extra item; another chest only gives items of the
        // category on its label.
        var home = _target == _station.Container;
        var label = ChestLabel.Get(_target);
        foreach (var kv in also)
        {
            if (!home && ItemClassifier.CategoryIdOf(kv.Key) != label) continue; // only his box answers his labels
            var left = kv.Value;
            foreach (var it in from.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == kv.Key).ToList())
            {
                if (left <= 0) break;
                left -= ContainerAccess.Move(from, _carry.Inventory, it, transform.position, left);
            }
            if (left < kv.Value)
            {
                NoteFetched(kv.Key);
                Say($"also took {kv.Value - left} {kv.Key} for the same craft");
            }
        }
    }

    private void StartFeed(Smelter s, string prefab)
    {
        if (!s) { SetState(State.Idle); return; }
        SetState(State.Feed);
        _smelter = s;
        _feedPrefab = prefab;
    }

    private void DoFetch()
    {
        if (!TryAccess(_target)) return;
        OpenLid(_target);
        // Drop-off comes first so his hands have room before taking from the chest.
        if (_station) DropOffHere(_station);
        var inv = _target.GetInventory();
        var left = _fetchAmount;
        foreach (var it in inv.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == _fetchPrefab).ToList())
        {
            if (left <= 0) break;
            left -= ContainerAccess.Move(inv, _carry.Inventory, it, transform.position, left);
        }
        if (left < _fetchAmount) NoteFetched(_fetchPrefab);
        TakeAlso(inv);
        // Nothing moved at all: the report tells full hands from an empty chest, and the chest is
        // skipped for 60 seconds.
        if (left == _fetchAmount)
        {
            var items = _carry.Inventory.GetAllItems().Select(i => $"{i.m_stack} {ItemClassifier.PrefabName(i)}").ToArray();
            Say($"took no {_fetchPrefab}: " + (inv.GetAllItems().Any(i => ItemClassifier.PrefabName(i) == _fetchPrefab)
                    ? "no room in his hands" : "none left in it")
                + $"; carrying {(items.Length == 0 ? "nothing" : string.Join(", ", items))}");
            ChestIndex.Blacklist(_target, BlacklistSeconds);
        }
        // Only the amount actually moved is credited toward the kit.
        if (_fetchForKit) AddGoods(_fetchPrefab, _fetchAmount - left);
        _fetchForKit = false;
        _carry.Save();
        Say($"fetched {_fetchAmount - left} {_fetchPrefab} from {_target.m_name}");
        // A piggyback job started from the station replaces the usual next decision.
        if (_station && TryPiggyback(_station)) return;
        DecideNext();
    }

    private void DoFeed()
    {
        if (!_smelter || !_smelter.m_nview.IsValid()) { DecideNext(); return; }
        var prefab = _feedPrefab;
        // Fuel only when this smelter burns fuel and the carried prefab is that fuel; anything
        // else goes in as ore and is capped by the ore room.
        var fuel = SmelterIndex.IsFueled(_smelter) && prefab == SmelterIndex.FuelPrefab(_smelter);
        var need = fuel ? SmelterIndex.FuelNeed(_smelter) : SmelterIndex.OreRoom(_smelter);
        var fed = 0;
        foreach (var it in _carry.Inventory.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == prefab).ToList())
        {
            // One unit per RPC, and the server's answer given room: a stack larger than the room left
            // must not be spent whole, nor batched past what was counted as taken.
            for (; fed < need && it.m_stack > 0; fed++)
            {
                // The clone RemoveItem may make means m_cheated is read here, before the unit
                // leaves the stack, and passed with each ore RPC.
                var cheated = it.m_cheated; // RemoveItem clones the item: the marker has to be read first
                if (!_carry.Inventory.RemoveItem(it, 1)) break;
                if (fuel) _smelter.m_nview.InvokeRPC("RPC_AddFuel");
                else _smelter.m_nview.InvokeRPC("RPC_AddOre", prefab, cheated);
            }
            if (fed >= need) break;
        }
        _carry.Save();
        Say($"fed {fed} {prefab} into {_smelter.m_name}");
        CountStat(_station, SorterStation.Stat.Fed, fed);
        _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
        DecideNext();
    }

    private void DoEmpty()
    {
        if (_smelter && _smelter.m_nview.IsValid()) _smelter.m_nview.InvokeRPC("RPC_EmptyProcessed");
        _pauseUntil = Time.time + EmptyPause;
        DecideNext();
    }

    // Picks up as much of the drop as his inventory allows; returns how much was taken.
    private int TakeDrop(ItemDrop drop)
    {
        drop.Load();
        var item = ObjectDB.instance.GetItemPrefab(DropScan.Name(drop));
        if (!item) return 0;
        var data = drop.m_itemData.Clone();
        data.m_dropPrefab = item; // Add needs it; otherwise the placement step loses them
        // Never more than the drop holds, nor more than fits in his inventory.
        var space = Mathf.Min(ContainerAccess.SpaceFor(_carry.Inventory, data), data.m_stack);
        if (space <= 0) return 0;
        // The drop is destroyed only when all of it fits; otherwise its stack is reduced and
        // saved.
        if (space >= drop.m_itemData.m_stack) ZNetScene.instance.Destroy(drop.gameObject);
        else
        {
            drop.m_itemData.m_stack -= space;
            drop.Save();
        }
        data.m_stack = space;
        // If the add still fails, the taken part is dropped at his feet, so it is not lost.
        if (!_carry.Inventory.AddItem(data)) ItemDrop.DropItem(data, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        _carry.Save();
        Say($"picked up {space} {item.name}");
        return space;
    }

    // --- Collect ---

    private void DoCollect()
    {
        if (!_drop || !_drop.m_nview || !_drop.m_nview.IsValid()) { DecideNext(); return; }
        if (Placed(_drop)) { DecideNext(); return; } // captured by another category's scan: placing
        if (!_drop.CanPickup(false))
        {
            _drop.RequestOwn();
            if (_waitStart < 0f) _waitStart = Time.time;
            // Ownership is requested each tick; after 5 seconds without it the drop is ignored for
            // 60 seconds.
            if (Time.time - _waitStart > 5f) { Ignore(_drop, 60f); DecideNext(); }
            return;
        }
        var prefab = Utils.GetPrefabName(_drop.gameObject);
        // The sweep centres on the drop when he reached it from afar, and on himself otherwise.
        var fromAfar = _longReach; // walked to by his selecting, not standing where he works
        var from = fromAfar ? _drop.transform.position : transform.position;
        if (TakeDrop(_drop) <= 0) { DecideNext(); return; }
        var mode = _station ? _station.CurrentMode : SorterStation.Mode.None;
        var wildCrop = mode != SorterStation.Mode.None && mode != SorterStation.Mode.Smelting;
        var custom = mode == SorterStation.Mode.Custom;
        foreach (var other in DropScan.Live.ToList())
        {
            if (!other || other == _drop || !other.m_nview || !other.m_nview.IsValid() || Ignored(other)) continue;
            // In farming, husbandry, upkeep or custom modes the sweep uses FarmScoopRadius;
            // otherwise only drops within 2.5 are taken.
            if (Vector3.Distance(other.transform.position, from) > (wildCrop ? FarmScoopRadius : ScoopRadius)) continue;
            var kind = DropScan.Name(other);
            // Drops of the same kind are always swept; others only when the mode and task allow
            // them.
            if (kind != prefab && !((mode == SorterStation.Mode.Farming || custom) && TaskOn(WorkTask.PickUpProduce) && CropBook.IsFarmItem(kind))
                && !((mode == SorterStation.Mode.Husbandry || custom) && TaskOn(WorkTask.PeltsAndMeat) && IsButcherDrop(other, kind))
                && !((mode == SorterStation.Mode.Upkeep || custom)
                    && ((kind == "Feathers" && TaskOn(WorkTask.Feathers)) || (kind == "ChickenEgg" && _eggsWanted && TaskOn(WorkTask.Eggs)))))
                continue;
            // An unowned drop only gets an ownership request here and is left for a later pass.
            if (!other.CanPickup(false)) other.RequestOwn();
            else TakeDrop(other);
        }
        var itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        var data = itemPrefab.GetComponent<ItemDrop>().m_itemData;
        var nearby = NextPieceNear(from, Utils.GetPrefabName(itemPrefab));
        // The next piece of the same kind continues the collect only while at least one more fits
        // in his hands.
        if (nearby && ContainerAccess.SpaceFor(_carry.Inventory, data) > 0)
        {
            SetState(State.Collect);
            _drop = nearby;
            // His own reach was wide enough for the drop he walked to: the pieces around it are reachable
            // from there too, and walking beside each one first is what made it look lost.
            if (fromAfar && Vector3.Distance(nearby.transform.position, transform.position) <= ExtendedReach)
                _longReach = true;
        }
        else DecideNext();
    }

    // The player's own prefab: FindObjectsOfType would build a Player to be allowed to look at one.
    private static Player PlayerPrefab =>
        _playerPrefab ? _playerPrefab : _playerPrefab = ZNetScene.instance
            ? (ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>()) : null;

    private static bool DeepNorthAt(Vector3 p) => WorldGenerator.IsDeepnorth(p.x, p.z);

    // The cultivation mask where the ground lies in the deep north, nothing elsewhere.
    private static float GroundSnow(Vector3 p)
    {
        var h = Heightmap.FindHeightmap(p);
        return h && DeepNorthAt(p) ? h.GetCultivationMask(p) : 0f;
    }

    private void ScanSnow(Vector3 home)
    {
        // The full scan runs at most once every 10 seconds; between scans the lists are only
        // pruned by the caller.
        if (Time.time < _nextSnowScan) return;
        _nextSnowScan = Time.time + SnowScanSeconds;
        _snowPieces.Clear();
        _snowGround.Clear();
        _snowPiles.Clear();
        var layers = LayerMask.GetMask("piece", "piece_nonsolid");
        var total = 0;
        // Every snow pile in range is counted for the report; only one with a player-placed piece
        // within 2 of it is kept as a target.
        foreach (var s in Object.FindObjectsOfType<SnowDestruction>())
            if (s && Vector3.Distance(s.transform.position, home) <= Radius)
            {
                total++;
                foreach (var c in Physics.OverlapSphere(s.transform.position, SnowNear, layers, QueryTriggerInteraction.Ignore))
                {
                    var p = c.GetComponentInParent<Piece>();
                    if (p && p.IsPlacedByPlayer()) { _snowPiles.Add(s); break; }
                }
            }
        var all = WearNTear.s_allInstances
            .Where(w => w && w.m_nview && w.m_nview.IsValid() && w.m_piece && w.m_piece.IsPlacedByPlayer()
                     && Vector3.Distance(w.transform.position, home) <= Radius
                     && DeepNorthAt(w.transform.position)).ToList();
        // All pieces in range are kept for ground probing; only those at 0.3 buildup or more
        // become shovel targets.
        _snowPieces.AddRange(all.Where(w => w.m_snowBuildup >= SnowPieceMin));
        _pilesInRange = total;
        var seen = new HashSet<long>();
        // Only the 400 pieces nearest home get ground probes: eight directions at 1 and 2
        // out, sixteen points each at most.
        foreach (var piece in all.OrderBy(w => Vector3.Distance(w.transform.position, home)).Take(400))
        {
            var ground = ZoneSystem.instance.GetGroundHeight(piece.transform.position);
            // A piece more than 3 above the ground has no ground cells around it worth probing, so
            // it is skipped.
            if (piece.transform.position.y - ground > 3f) continue; // out of reach all around
            for (var a = 0; a < 8; a++)
                foreach (var r in new[] { 1f, 2f })
                {
                    var p = piece.transform.position + new Vector3(Mathf.Cos(a * Mathf.PI / 4) * r,
                        0f, Mathf.Sin(a * Mathf.PI / 4) * r);
                    // Rounds the probe to a whole-metre cell and packs x into the high 32 bits and
                    // z into the low, so rings around neighbouring pieces test each cell once.
                    var key = ((long)Mathf.RoundToInt(p.x) << 32) ^ (uint)Mathf.RoundToInt(p.z);
                    if (!seen.Add(key) || GroundSnow(p) < SnowGroundMin) continue;
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    _snowGround.Add(p);
                }
        }
    }

    // --- Shovelling -------------------------------------------------------------------------

    // Offers a shovel job at the nearest snowed-in piece, else at a snow pile by a building, else at deep ground snow.
    private void OfferShovelling(SorterStation station)
    {
        if (!TaskOn(WorkTask.ShovelSnow) || !DeepNorthAt(station.transform.position)) return;
        ScanSnow(station.transform.position);
        _snowPieces.RemoveAll(w => !w || w.m_snowBuildup < SnowPieceMin);
        _snowGround.RemoveAll(p => GroundSnow(p) < SnowGroundMin);
        _snowPiles.RemoveAll(s => !s);
        _offerTask = WorkTask.ShovelSnow;
        Vector3? goal = null;
        var spots = 0;
        var byPiece = _snowPieces.Where(w => !Ignored(w)).Select(w => w.transform.position).ToList();
        var byPile = _snowPiles.Where(s => s && !Ignored(s)).Select(s => s.transform.position).ToList();
        // Snowed-in pieces come first, then piles by buildings, and ground snow only when both are
        // empty; the nearest of the chosen pool is the goal.
        var pool = byPiece.Count > 0 ? byPiece : byPile.Count > 0 ? byPile : _snowGround;
        var near = pool.OrderBy(p => Vector3.Distance(p, transform.position)).Take(1).ToList();
        foreach (var p in near)
        {
            goal = p;
            // spots counts every target of all three kinds within 3 of the goal, the same radius a
            // stroke works over.
            spots = _snowPieces.Count(w => Vector3.Distance(w.transform.position, p) <= ShovelReach)
                 + _snowGround.Count(g => Vector3.Distance(g, p) <= ShovelReach)
                 + _snowPiles.Count(s => s && Vector3.Distance(s.transform.position, p) <= ShovelReach);
        }
        if (Time.time >= _nextSnowNote)
        {
            _nextSnowNote = Time.time + 60f;
            Say($"snow: {_snowPieces.Count} snowed-in pieces, {_snowGround.Count} deep-snow spots, {_snowPiles.Count} snow piles by buildings (of {_pilesInRange} piles in range)");
        }
        if (goal == null) return;
        var at = goal.Value;
        // Piece jobs start from 1.2, others from 0.4, and both cost and
        // value grow with spots: 5 spots gives a value of 5.
        Offer($"shovel snow ({spots} spots)", at, (ReferenceEquals(pool, byPiece) ? 1.2f : 0.4f) + spots * 0.15f, 1f + spots * 0.8f, () =>
        {
            SetState(State.Shovel);
            _shovelAt = at;
            _shovelStrokes = 0;
        });
    }

    /// <summary>
    /// Key sums piece buildup within 3 of the shovel spot; Value sums ground mask there plus one
    /// for each live pile.
    /// </summary>
    private KeyValuePair<float, float> SnowHere() => new KeyValuePair<float, float>(
        _snowPieces.Where(w => w && Vector3.Distance(w.transform.position, _shovelAt) <= ShovelReach).Sum(w => w.m_snowBuildup),
        _snowGround.Where(g => Vector3.Distance(g, _shovelAt) <= ShovelReach).Sum(GroundSnow) + _snowPiles.Count(s => s != null && Vector3.Distance(s.transform.position, _shovelAt) <= ShovelReach));

    private void UpdateShovelling(float dt, bool tick) => UpdateMove(dt, _shovelAt, tick, ShovelStroke, 2.5f);

    private void ShovelStroke()
    {
        var player = PlayerPrefab;
        if (m_animator) m_animator.SetTrigger("attack");
        var did = 0;
        // The measure is taken before the first stroke's changes, so the report counts its work.
        if (_shovelStrokes == 0) _snowBefore = SnowHere();
        foreach (var w in _snowPieces.Where(w => w && w.m_snowBuildup > 0f && Vector3.Distance(w.transform.position, _shovelAt) <= ShovelReach).ToList())
        {
            w.ChangeSnow(-ShovelStrength);
            if (player) player.m_snowShovelEffect.Create(w.transform.position, w.transform.rotation);
            // A piece counts as work done only while snow is left on it, so a cleared piece lets
            // the job end.
            if (w.m_snowBuildup > 0f) did++;
        }
        foreach (var g in _snowGround.Where(g => Vector3.Distance(g, _shovelAt) <= ShovelReach).ToList())
        {
            if (GroundSnow(g) < 0.05f) continue;
            if (player && player.m_snowShovelDefault) Object.Instantiate(player.m_snowShovelDefault, g + Vector3.up * 0.5f, Quaternion.identity);
            if (player) player.m_snowShovelEffect.Create(g, Quaternion.identity);
            did++;
        }
        foreach (var s in _snowPiles.Where(s => s != null && Vector3.Distance(s.transform.position, _shovelAt) <= ShovelReach).ToList())
        {
            if (player) player.m_snowShovelEffect.Create(s.transform.position, s.transform.rotation);
            var zv = s.GetComponent<ZNetView>();
            // Ownership is claimed before damage so the pile takes the hit on this swing.
            if (zv && zv.IsValid() && !zv.IsOwner()) zv.ClaimOwnership(); // ReceiveDamage is the owner's RPC
            s.Damage(2f); // the build pile, on the same swing
            // A pile that survives the hit counts as work left; a destroyed one does not.
            if (s) did++;
        }
        if (_shovelStrokes == 0) Say($"shovelling snow at {_shovelAt:F0}");
        _shovelStrokes++;
        _pauseUntil = Time.time + 0.4f;
        // The job ends when a stroke finds nothing left, or after 12 strokes; pieces and
        // piles worked on are then left alone for 120 seconds.
        if (did == 0 || _shovelStrokes >= 12)
        {
            // The same scan's measure, before and after: a stroke that moved nothing reads 20.00 -> 20.00
            var after = SnowHere();
            Say($"shovelled {_shovelStrokes} times at {_shovelAt:F0}: pieces {_snowBefore.Key:0.00} -> {after.Key:0.00}, ground {_snowBefore.Value:0.00} -> {after.Value:0.00} (total snow within reach)");
            if (did > 0) foreach (var w in _snowPieces.Where(w => w && Vector3.Distance(w.transform.position, _shovelAt) <= ShovelReach)) Ignore(w, 120f);
            if (did > 0) foreach (var s in _snowPiles.Where(s => s && Vector3.Distance(s.transform.position, _shovelAt) <= ShovelReach)) Ignore(s, 120f);
            DecideNext();
        }
    }
}
