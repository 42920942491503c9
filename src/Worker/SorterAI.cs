/*
 * Handles part of a worker's behaviour: players opening its backpack, player requests to bring
 * items, short-lived spot claims shared with other workers, waiting by a busy cooker, idle
 * crafting, and work-order bookkeeping. A bring request is parsed by RPC_Bring into _bring.
 * BringNext then starts one fetch per call until every wanted item is either carried or marked
 * short, and then switches to the Bring state. UpdateBring walks the worker to the player, and
 * HandOver sends the items with routed RPCs and clears the request. Claims, the current activity
 * text and problems live in the worker's ZDO, so other workers and peers can read them. Those
 * writes are made only while this peer owns the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Worker;

public partial class SorterAI : BaseAI
{
    /// <summary>
    /// Cached lazily by the Backpack property rather than looked up on every access.
    /// </summary>
    private Container _backpack;

    public const string RpcBring = "gs_Bring";
    /// <summary>
    /// A bring request older than this many seconds, counted from its Since time, is dropped by
    /// BringNext.
    /// </summary>
    private const float BringSeconds = 300f;
    /// <summary>
    /// Arrival distance passed to UpdateMove when walking to the requesting player; HandOver runs
    /// once the worker is this close.
    /// </summary>
    private const float BringReach = 2.5f;
    /// <summary>
    /// The player must be within the station's Radius plus this many metres (horizontal distance)
    /// for the worker to set out with the items.
    /// </summary>
    private const float BringBeyondRange = 40f;
    private BringRequest _bring;
    /// <summary>
    /// Claims expire this many seconds after Claim, measured on the Now clock.
    /// </summary>
    private const float ClaimSeconds = 90f;
    /// <summary>
    /// Another worker's live claim within this many metres of a spot makes ClaimedByOther true for
    /// that spot.
    /// </summary>
    private const float ClaimNear = 1.5f;
    /// <summary>
    /// While watching a cooker, candidate jobs farther than this from it are discarded.
    /// </summary>
    private const float CookWatchRange = 8f;
    private CookingStation _cookWatch;
    /// <summary>
    /// Time after which ApplyCookWatch stops watching, even if the cooker is still busy.
    /// </summary>
    private float _cookWatchUntil;
    private const int MaxCraftsPerTrip = 10;
    private const float PickRadius = 3.5f;
    private CraftingStation _bench;
    private Step _craftStep;
    private int _craftTimes;
    private Fermenter _barrel;
    private string _cookFrom;
    private string _pickPrefab;
    private Vector3 _pickCenter;
    private float _pickUntil;
    /// <summary>
    /// Last problem text that was spoken, so OrderProblem does not repeat the same text back to
    /// back.
    /// </summary>
    private string _lastOrderProblem;
    private float _nextOrderStatus;
    private bool _orderProblemNow;
    private bool _craftFinal;
    private Dictionary<string, int> _alsoForCraft;
    public const string RpcWorkerDied = "gs_WorkerDied";
    public const string RpcNestGone = "gs_NestGone";
    private const float WanderRange = 4f;
    private const float OrphanCheckSeconds = 1f;
    private const float AccessWaitSeconds = 5f;
    private const float BlacklistSeconds = 60f;
    private const float BusyChestSeconds = 10f;
    private const float LeashSlack = 10f;
    private const float ProgressStep = 0.5f;
    private WorkerCarry _carry;
    private SorterStation _station;
    private float _orphanTimer;
    private float _tickTimer;
    private State _state;
    private float _stateStart;
    private float _pauseUntil;
    private Container _target;
    private float _bestDist;
    private float _lastProgress;
    private const float NoPathGraceSeconds = 3f;
    private const float TeleportLandingMax = 8f;
    private int _doorTries;
    private const int MaxDoorTries = 2;
    private const float CloseEnoughToReach = 4f;
    private bool _longReach;
    private Vector3 _moveGoal;
    private Component _moveNear;
    private Container _openChest;
    private SorterStation _stationHit;
    private float _stationMissingFor;
    private const float StationMissingGrace = 30f;
    private const int TrappedGiveUps = 1;
    private const float TrappedWindow = 45f;
    private const float TrapNeighbours = 20f;
    private const float HopSeconds = 3f;
    private const float HopEvery = 0.5f;
    private Vector3 _hopDir;
    private float _lastHop;
    private bool _hoppedSinceHome;
    private float _nextNestNote;
    private bool _idleSorting;
    private const float DangerRange = 15f;
    private const float DangerLook = 80f;
    private float _nextDangerNote;
    private Vector3? _clearAt;
    private const float DiagnoseSeconds = 30f;
    private float _nextDiagnose;
    private float _nextStarveNote;
    private const float StarvedSeconds = 600f;
    private const float DoorSearchRadius = 20f;
    private const float DoorSideOffset = 1.4f;
    private const float DoorOpenWait = 0.8f;
    private const float DoorThroughTimeout = 4f;
    private const float DoorApproachTimeout = 10f;
    private const float DoorRetrySeconds = 15f;
    private Door _door;
    private CrossPhase _crossPhase;
    private Vector3 _doorNear;
    private Vector3 _doorFar;
    private float _crossStart;
    private Vector3 _crossFrom;
    private bool _openedDoor;
    private const float TrapDoorSeconds = 1800f;
    private Door _lastCrossDoor;
    private Vector3 _lastCrossFrom;
    private const int TwoDoorCandidates = 8;
    private Door _doorToClose;
    private float _closeNextTry;
    private float _closeGiveUp;
    private const float GateWaitSeconds = 10f;
    private const int PlantBatch = 20;
    private const float HarvestPause = 0.8f;
    private Pickable _crop;
    private Vector3 _plantSpot;
    private Sapling _planting;
    private float _replantBlockedUntil;
    private const float BadCellSeconds = 300f;
    private const float BadPatchRadius = 2f;
    private const float NearDropRadius = 8f;
    private const float NoFitSeconds = 120f;
    private float _nextPlantNote;
    private float _nextIdleSoilCheck;
    private const int IdleSoilSample = 200;
    private const int MinIdleCells = 3;
    private const float FarmReach = 3f;
    private const int HarvestPerStop = 8;
    private const int PlantPerStop = 5;
    private const float FreshFetchSeconds = 60f;
    private const float UnusedWindowSeconds = 300f;
    private const float RefetchBlockSeconds = 300f;
    private Vector3? _focus;
    private bool _plantWaitsForHands;
    private const float FightRange = 2.6f;
    private const float FightCooldown = 1.4f;
    private const float FightLeash = 30f;
    private const float FightForget = 20f;
    private Character _foe;
    private float _foeUntil;
    private float _nextBlow;
    public HitData.DamageTypes m_blow;
    private static List<Step> _fishSteps;
    private float _nextCleanNote;
    private const int FishBatch = 5;
    private const float CastMin = 8f;
    private const float CastMax = 16f;
    private const float FishStandRange = 20f;
    private const float BaitFetch = 20f;
    private Fish _fish;
    private string _fishBait;
    private Vector3 _fishStand;
    private static string[] _allBait;
    private bool _edgeDone;
    private bool _skipEdge;
    private int _mFishMissed;
    private float _nextFishNote;
    private GameObject _rod;
    private string _rodItem;
    private Transform _hand;
    private const float BlindSlowdown = 2f;
    private const float WaterSearchStep = 6f;
    private const float MinWaterDepth = 1.5f;
    private string _blindFish;
    private Vector3 _blindWater;
    private Vector3? _waterSpot;
    private float _nextWaterSearch;
    private float _blindChance;
    private Vector3? _edge;
    private float _edgeUntil;
    private const float CastRange = 15f;
    private const float SpotStep = 4f;
    private const float SpotsSeconds = 180f;
    private float _nextSpotScan;
    private const float FlattenSlope = 1f;
    private const float FlattenRampMax = 10f;
    private const float FlattenPieceMargin = 2.5f;
    private const float FlattenDoneWithin = 0.2f;
    private const int FlattenCellStrokes = 30;
    private const float FlattenScanSeconds = 60f;
    private const float FlattenBatch = 3.5f;
    private const float FlattenStandOff = 5.5f;
    private const float FlattenStrokePause = 0.4f;
    private const float FlattenWalkOn = 12f;
    private float _nextFlattenScan;
    private float _flattenScannedRadius;
    private float _flattenScannedHeight;
    private float _nextFlattenReport;
    private FlattenCell _flattenCell;
    private int _flattenStrokes;
    private Vector3? _flattenLast;
    private int _flattenTotal;
    private const int SmallPool = 60;
    private const float JoinRange = 40f;
    private const float CatchUpRange = 30f;
    private const float KeepRange = 4f;
    private const float LostSeconds = 60f;
    private float _followLost;
    private float _nextHeal;
    private float _healPauseUntil;
    private float _ownWalk;
    private const float LongJump = 64f;
    private float _nextBlockedNote;
    private static EffectList _healEffects;
    private static ItemDrop _healItem;
    private static bool _healLooked;
    private string _healAnim;
    public const string RpcFollowDie = "gs_FollowDie";
    public const string RpcSendHome = "gs_SendHome";
    private static HashSet<string> _forageSet;
    private const int ForagePerStop = 8;
    private Pickable _forage;
    private static StatusEffect _shieldEffect;
    private static bool _shieldLooked;
    private float _nextHeatCheck;
    private const float FedCooldown = 60f;
    private const float FeedGroupRadius = 6f;
    private const float ButcherSiteSeconds = 600f;
    private const float ButcherSiteRadius = 6f;
    private Character _animal;
    private bool _feeding;
    private bool _cullingHens;
    private string _lastNoFood;
    private float _nextHerdStatus;
    private bool _eggsWanted;
    private const float PenRadius = 10f;
    private const float FoodSpotSeconds = 600f;
    private int _idleStreak;
    private WorkTask? _offerTask;
    private const float JobOverhead = 1.5f;
    private const int JobsToPath = 12;
    private const float NoPathPenaltyMetres = 15f;
    private float _nextNowhereNote;
    private SorterStation.Mode? _lastGroup;
    private bool _flushAll;
    private const float FlushRetrySeconds = 30f;
    private bool _fetchForKit;
    private float _nextCapCheck;
    private static bool _iceMachinesLogged;
    private const float MeterSeconds = 300f;
    private float _meterWalked;
    private int _meterJobs;
    private int _meterItems;
    private Vector3 _meterLast;
    private bool _meterHasLast;
    private const int MillBatch = 5;
    private const int MaxMineHits = 400;
    private float _nextMineNote;
    private const int OreBatch = 30;
    private Component _openingFor;
    private const float AtHandDistance = 3f;
    private Container _piggyback;
    private const float PathCacheSeconds = 30f;
    private int _mPathQueries;
    private int _mPathCached;
    private int _mGiveUps;
    private int _mReaches;
    private int _mTeleports;
    private int _mDoors;
    private double _mPathMs;
    private const float ApproachSeconds = 300f;
    private const float ApproachSearch = 2.5f;
    private const float ReachSpotSeconds = 1800f;
    private const float ReachSpotMatch = 2f;
    private const int ReachSpotMax = 300;
    private Vector3? _reachStand;
    private bool _reachLooked;
    private const float RemoteSeconds = 1800f;
    private const float RepairBelow = 0.98f;
    private const float RepairReach = 4f;
    private WearNTear _repair;
    private const int BusyToStart = 3;
    private const int CalmToStop = 5;
    private const float RushMetres = 15f;
    private int _busyStreak;
    private int _calmStreak;
    private bool _rushing;
    private int _lastTasks;
    public const string RpcDepart = "gs_Depart";
    private bool _departing;
    private ShieldGenerator _shield;
    private const float SmelterArrive = 2.5f;
    private const float CollectArrive = 1.5f;
    private const float CollectRadius = 3f;
    private const float EmptyPause = 1.5f;
    private const int UrgentBatch = 5;
    private Smelter _smelter;
    private ItemDrop _drop;
    private string _fetchPrefab;
    private string _feedPrefab;
    private int _fetchAmount;
    private const int ProductBatch = 5;
    private Dictionary<string, int> _fetchAlso;
    private const float ScoopRadius = 2.5f;
    private const float FarmScoopRadius = 4.5f;
    private const float SnowNear = 2f;
    private const float SnowPieceMin = 0.3f;
    private const float SnowGroundMin = 0.3f;
    private const float ShovelStrength = 0.5f;
    private const float SnowScanSeconds = 10f;
    private const float ShovelReach = 3f;
    private float _nextSnowScan;
    private int _pilesInRange;
    private float _nextSnowNote;
    private Vector3 _shovelAt;
    private int _shovelStrokes;
    private static Player _playerPrefab;
    private KeyValuePair<float, float> _snowBefore;
    private Component _lastTarget;
    private int _swimming;
    private int _embedded;
    public const string RpcCallHome = "gs_CallHome";
    private const float TidyMinAge = 20f;
    private const float CookerKeepClear = 3f;
    private Container _resortFrom;
    private float _nextResortScan;
    private Container _resortCandidate;
    private int _resortStacks;
    private const float TrapSpotRadius = 4f;
    private const float TrapSpotSeconds = 1800f;
    private const float ChopArrive = 2.8f;
    private const float ChopDamage = 60f;
    private const int MaxChopHits = 60;
    private const int DigTries = 10;
    private const float DigClearance = 5f;
    private const int TreesPerStop = 3;
    private const float FellSiteSeconds = 300f;
    private Component _chopTarget;
    private int _chopHits;
    private Vector3 _treeSpot;
    private Sapling _treeSapling;
    private bool _outside;
    private float _nextTreeSpotScan;
    private bool _groveMode;
    private float _nextSeedNote;
    private float _nextBehindNote;
    private bool _chopTree;
    private HashSet<string> _treeSeeds;
    private HashSet<string> _woods;
    private float _nextFellNote;
    private const float TrenchDepth = 4f;
    private float _trenchPlannedAt;
    private bool _trenchPlannedWall;
    private float _trenchExtent;
    private const float TrenchScanSeconds = 120f;
    private const float TrenchStrokePause = 0.6f;
    private const int TrenchCellStrokes = 40;
    private const float TrenchStandBack = 2.5f;
    private Vector3? _trenchLast;
    private float _nextTrenchScan;
    private float _nextTrenchNote;
    private float _nextTrenchReport;
    private TrenchCell _trenchCell;
    private int _trenchStrokes;
    private int _trenchPieces;
    private static int _obstacleMask;
    private const float SidestepSeconds = 1.2f;
    private bool _sidestepped;
    private Vector3 _sidestepDir;
    private const float BackoffMax = 600f;
    private const float IdleTrapCheckSeconds = 10f;
    private float _nextIdleTrapCheck;
    private int _idleNoWayHome;
    private const float ProductRadius = 2.5f;
    private Fireplace _fire;
    private CookingStation _cooker;
    private Component _tap;
    private Vector3 _tapPoint;
    private float _nextReserveNote;
    private static GameObject _raisePrefab;
    private static bool _raiseLooked;
    private Vector3? _strollTo;
    private float _strollUntil;
    private float _lingerUntil;

    /// <summary>
    /// Unity's overloaded bool treats a destroyed component as false, so a stale cached reference
    /// is fetched again.
    /// </summary>
    private Container Backpack => _backpack ? _backpack : _backpack = GetComponent<Container>();

    public bool BackpackOpen => Backpack && Backpack.IsInUse();

    /// <summary>
    /// Only the local player can open the backpack. The method returns false when there is no
    /// Container, no inventory GUI, or a different user. The container is pointed at the carry
    /// inventory, so the GUI shows and edits what the worker is carrying.
    /// </summary>
    public bool OpenBackpack(Humanoid user)
    {
        Container back = Backpack;

        if (!back || !InventoryGui.instance || user != Player.m_localPlayer) return false;

        // The owner-only paths in this class, such as RPC handling, claims and NoteDoing, return
        // early on non-owners, so ownership is taken before the player starts editing.
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();

        back.m_inventory = _carry.Inventory;
        InventoryGui.instance.Show(back, 1);
        // Stops the worker so it does not walk away from the open inventory.
        StopMoving();

        return true;
    }

    // A list arrives as "prefab=count;prefab=count".
    private void RPC_Bring(long sender, string list, int count, long playerId)
    {
        // Only the owning peer acts on a request, and only when the BringMe setting is on.
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ModConfig.BringMe.Value) return;

        BringRequest request = new BringRequest { PlayerId = playerId, Since = Time.time };
        // A null list is treated as empty. Entries without exactly one '=', with an empty name, or
        // with a count that is not a positive integer are skipped. For example,
        // "Wood=20;Stone=x;=5" yields only Wood 20.
        foreach (string entry in (list ?? "").Split(';'))
        {
            string[] parts = entry.Split('=');
            if (parts.Length == 2 && parts[0].Length > 0 && int.TryParse(parts[1], out int amount) && amount > 0)
                request.Items.Add(new KeyValuePair<string, int>(parts[0], amount));
        }
        // A request with no usable entries leaves any earlier request in place.
        if (request.Items.Count == 0) return;

        // A valid request replaces any request already in progress.
        _bring = request;
        Say("asked to bring " + string.Join(", ", request.Items.Select(i => $"{i.Value} {i.Key}").ToArray()));
        DecideNext();
    }

    /// <summary>
    /// True for any carried item whose prefab is on the request, whatever the amount still wanted.
    /// </summary>
    private bool HeldForBring(ItemDrop.ItemData item) =>
        _bring != null && _bring.Items.Any(i => i.Key == ItemClassifier.PrefabName(item));

    /// <summary>
    /// Finds the requester among the players returned by GetAllPlayers; returns null when there is
    /// no request or the player is not in that list.
    /// </summary>
    private Player BringTo() =>
        _bring == null ? null : Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == _bring.PlayerId);

    private void EndBring(string why)
    {
        if (_bring == null) return;
        Say("bring: " + why);
        _bring = null;
    }

    /// <summary>
    /// Reuses the gs_Brought RPC with an empty prefab and zero counts, so only the text reaches the
    /// player's owning peer.
    /// </summary>
    private static void Tell(Player p, string text)
    {
        ZNetView nv = p ? p.GetComponent<ZNetView>() : null;
        if (nv && nv.IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), "gs_Brought", "", 0, 0, 0, text);
    }

    /// <summary>
    /// Returns true when it has started a fetch or entered the Bring state. It handles at most one
    /// fetch per call, so it can be called again after each trip until nothing more can be
    /// gathered.
    /// </summary>
    private bool BringNext()
    {
        if (_bring == null || !_station) return false;
        // The timeout covers the whole request, including time spent fetching and time the player
        // is out of range.
        if (Time.time - _bring.Since > BringSeconds)
        {
            EndBring("given up, no one to hand it to");
            return false;
        }

        foreach (KeyValuePair<string, int> want in _bring.Items)
        {
            int have = CountCarried(want.Key);
            // Items already carried in full, or marked short on an earlier pass, are skipped.
            if (have >= want.Value || _bring.Short.Contains(want.Key)) continue;

            // FindSource is tried first. Otherwise the nearest labelled, non-blacklisted chest
            // near the station that holds the item is used.
            Container source = FindSource(_station, want.Key) ?? ChestIndex.Labelled(_station.transform.position, Radius)
                .Where(c => !ChestIndex.IsBlacklisted(c) && Holds(c, want.Key))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                .FirstOrDefault();
            // A fetch starts only if there is an empty slot or some of the item is already
            // carried, so it has something to stack onto.
            if (source && (_carry.Inventory.HaveEmptySlot() || have > 0))
            {
                StartFetch(source, want.Key, want.Value - have);
                return true;
            }
            // Marked short so later calls do not keep searching for it; HandOver reports the
            // smaller amount.
            _bring.Short.Add(want.Key);
        }

        // Each item counts only up to the amount asked for. For example, wanting 20 Wood while
        // carrying 25 counts as 20.
        int carried = _bring.Items.Sum(i => Mathf.Min(CountCarried(i.Key), i.Value));
        Player to = BringTo();
        if (carried == 0)
        {
            if (to) Tell(to, _station.WorkerName + " found none of it in the chests");
            EndBring("none in the chests");
            return false;
        }
        // If the player is missing or too far from the station, the request stays open and returns
        // false. It is retried on a later call or dropped at the timeout.
        if (!to || Utils.DistanceXZ(to.transform.position, _station.transform.position) > Radius + BringBeyondRange) return false;

        SetState(State.Bring);
        NoteDoing("bringing things to " + to.GetPlayerName());
        Say($"bringing {carried} things to {to.GetPlayerName()}");
        return true;
    }

    /// <summary>
    /// The player's position is looked up again every frame, so the worker follows a moving player.
    /// </summary>
    private void UpdateBring(float dt, bool tick)
    {
        Player to = BringTo();
        if (_bring == null || !to)
        {
            DecideNext();
            return;
        }
        UpdateMove(dt, to.transform.position, tick, HandOver, BringReach, null);
    }

    /// <summary>
    /// For each requested prefab, up to the wanted amount is taken from matching carried stacks.
    /// Each stack sends one gs_Brought RPC with that stack's quality and variant.
    /// </summary>
    private void HandOver()
    {
        Player to = BringTo();
        if (_bring == null || !to)
        {
            DecideNext();
            return;
        }

        ZNetView nv = to.GetComponent<ZNetView>();
        // The owner falls back to 0 when the player's view is missing or invalid.
        long owner = (object)nv != null && nv.IsValid() ? nv.GetZDO().GetOwner() : 0L;
        string name = _station ? _station.WorkerName : "Peltedex";
        List<string> given = new List<string>();

        foreach (KeyValuePair<string, int> want in _bring.Items)
        {
            int left = want.Value;
            int moved = 0;
            // ToList copies the matches, so removing items inside the loop does not disturb the
            // enumeration.
            foreach (ItemDrop.ItemData item in _carry.Inventory.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == want.Key).ToList())
            {
                if (left <= 0) break;
                // Example: wanting 30 with stacks of 20 and 20 sends 20 and removes the first
                // stack whole, then sends 10 and removes 10 from the second, leaving 10 carried.
                int n = Mathf.Min(item.m_stack, left);
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, "gs_Brought", want.Key, n, item.m_quality, item.m_variant, name);
                if (n >= item.m_stack) _carry.Inventory.RemoveItem(item);
                else _carry.Inventory.RemoveItem(item, n);
                moved += n;
                left -= n;
            }
            if (moved > 0)
                given.Add($"{moved} {want.Key}" + (moved < want.Value ? $" (of {want.Value}; all there was)" : ""));
        }

        // Saves the carry inventory after the removals.
        _carry.Save();
        if (m_animator) m_animator.SetTrigger("interact");
        Say("brought " + string.Join(", ", given.ToArray()) + " to " + to.GetPlayerName());
        _bring = null;
        DecideNext();
    }

    /// <summary>
    /// Uses ZNet time when a ZNet instance exists, falling back to Time.time. Claim expiry times
    /// are written to ZDOs with this clock and compared against it.
    /// </summary>
    private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Checks every other SorterAI with a valid view. A spot is taken if that worker's claim has
    /// not expired and its claimed position is within ClaimNear. The worker's own claim is never
    /// counted.
    /// </summary>
    private bool ClaimedByOther(Vector3 at)
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            SorterAI other = ai as SorterAI;
            if (!other || other == this || !other.m_nview || !other.m_nview.IsValid()) continue;
            ZDO zdo = other.m_nview.GetZDO();
            if (Now < zdo.GetFloat(Keys.ClaimUntil, 0f) &&
                Vector3.Distance(zdo.GetVec3(Keys.ClaimAt, Vector3.zero), at) <= ClaimNear) return true;
        }
        return false;
    }

    /// <summary>
    /// A worker holds a single claim: a new one overwrites the previous position and resets the
    /// expiry to ClaimSeconds from now.
    /// </summary>
    private void Claim(Vector3 at)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(Keys.ClaimAt, at);
        zdo.Set(Keys.ClaimUntil, (float)(Now + ClaimSeconds));
    }

    /// <summary>
    /// Only the expiry is reset, which is enough for ClaimedByOther to ignore the claim. It is
    /// written only when set, so an already-clear claim causes no ZDO write.
    /// </summary>
    private void ReleaseClaim()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_nview.GetZDO().GetFloat(Keys.ClaimUntil, 0f) > 0f) m_nview.GetZDO().Set(Keys.ClaimUntil, 0f);
    }

    /// <summary>
    /// The local text is updated on every peer. The ZDO copy is written only by the owner and only
    /// when it changed, and null becomes an empty string.
    /// </summary>
    private void NoteDoing(string what)
    {
        _doing = what ?? "";
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_nview.GetZDO().GetString(Keys.Doing, "") != _doing) m_nview.GetZDO().Set(Keys.Doing, _doing);
    }

    /// <summary>
    /// A cooker counts as busy if any slot holds a non-empty item name. A missing or invalid
    /// station counts as idle.
    /// </summary>
    private static bool Busy(CookingStation c)
    {
        if (!c || !c.m_nview || !c.m_nview.IsValid()) return false;
        for (int i = 0; i < c.m_slots.Length; i++)
        {
            c.GetSlot(i, out string item, out _, out _, out _);
            if (item != "") return true;
        }
        return false;
    }

    /// <summary>
    /// Walks to within 2.5 m of the watched cooker, then pauses for 2 seconds before choosing
    /// again. If the cooker is gone, it chooses again at once.
    /// </summary>
    private void UpdateCookWait(float dt, bool tick)
    {
        if (!_cookWatch)
        {
            DecideNext();
            return;
        }
        UpdateMove(dt, _cookWatch.transform.position, tick, () =>
        {
            _pauseUntil = Time.time + 2f;
            DecideNext();
        }, 2.5f, null);
    }

    // Only when nothing else is near the cooker is waiting by it offered as a job.
    private bool ApplyCookWatch()
    {
        if (!_cookWatch) return false;
        if (Time.time > _cookWatchUntil || !Busy(_cookWatch))
        {
            _cookWatch = null;
            return false;
        }

        Vector3 at = _cookWatch.transform.position;
        // This filters the shared job list in place, so while a watch is active only jobs near the
        // cooker remain for selection.
        _jobs.RemoveAll(j => Vector3.Distance(j.At, at) > CookWatchRange);
        // If any nearby job remains it is left to win normally, and no waiting job is offered.
        if (_jobs.Count > 0) return false;

        _offerTask = null;
        Offer("wait by " + _cookWatch.m_name + " while it cooks", at, 0.1f, 2f, () => SetState(State.CookWait), null);
        // The method returns false on every path; its effect is the filtering and the offer.
        return false;
    }

    /// <summary>
    /// Wandering runs every frame. A new decision is made only on a tick, and only once IdleWait
    /// seconds have passed since the state began.
    /// </summary>
    private void UpdateIdleCrafting(float dt, SorterStation station, bool tick)
    {
        IdleWander(dt, station);
        if (!tick || Time.time - _stateStart < IdleWait) return;
        DecideCrafting(station);
    }

    /// <summary>
    /// The same taken set is passed to both offer passes. With no job taken, the worker drops back
    /// to Idle.
    /// </summary>
    private void DecideCrafting(SorterStation station)
    {
        HashSet<string> taken = new HashSet<string>();
        OfferCrafting(station, taken);
        OfferDelivery(station, taken, 0f);
        if (!TakeBestJob()) SetState(State.Idle);
    }

    /// <summary>
    /// True only while the prefab still has a positive count owed for work orders.
    /// </summary>
    private bool IsOrderGood(ItemDrop.ItemData item) =>
        _orderGoods.TryGetValue(ItemClassifier.PrefabName(item), out int left) && left > 0;

    /// <summary>
    /// Adds to the owed count; counts of zero or less are ignored. Two calls of 3 for one prefab
    /// leave 6 owed.
    /// </summary>
    private void AddGoods(string prefab, int n)
    {
        if (n <= 0) return;
        _orderGoods[prefab] = (_orderGoods.TryGetValue(prefab, out int have) ? have : 0) + n;
    }

    /// <summary>
    /// Picks the non-blacklisted chest labelled "work_orders" that is nearest the station. When an
    /// item is given, the chest must have space for it; a null item skips the space check.
    /// </summary>
    private Container OrderChest(SorterStation station, ItemDrop.ItemData item) =>
        ChestIndex.Labelled(station.transform.position, Radius)
            .Where(c => ChestLabel.Get(c) == "work_orders" && !ChestIndex.IsBlacklisted(c) &&
                        (item == null || ContainerAccess.SpaceFor(c.GetInventory(), item) > 0))
            .OrderBy(c => Vector3.Distance(c.transform.position, station.transform.position))
            .FirstOrDefault();

    private Container DeliveryTarget(SorterStation station, ItemDrop.ItemData item)
    {
        // Goods owed to a work order go only to an order chest; if there is none, the result is
        // null and there is no fallback.
        if (IsOrderGood(item)) return OrderChest(station, item);
        // Otherwise a routed target is tried, then a chest found from the item's category within
        // Radius of the station.
        return RoutedTarget(item) ?? ChestIndex.FindTarget(ItemClassifier.Classify(item), item,
            station.transform.position, Radius, transform.position, Strict);
    }

    /// <summary>
    /// Example: with 5 owed, delivering 8 reports 5 to the station and removes the entry.
    /// Delivering 3 reports 3 and leaves 2 owed.
    /// </summary>
    private void NoteOrderDelivered(SorterStation station, string prefab, int moved)
    {
        if (moved <= 0 || !_orderGoods.TryGetValue(prefab, out int owed)) return;

        int done = Mathf.Min(owed, moved);
        if (owed - done <= 0) _orderGoods.Remove(prefab);
        else _orderGoods[prefab] = owed - done;

        station.RequestOrderMade(prefab, done);
        // Any delivery clears the current work-order problem text.
        ClearOrderProblem();
        Say($"work order: delivered {done} {prefab}");
    }

    /// <summary>
    /// The problem is always reported and marked as current. It is spoken only if it differs from
    /// the last spoken text and was not spoken within the last 60 seconds. For example, A then B
    /// then A inside 60 seconds speaks A and B once each.
    /// </summary>
    private void OrderProblem(string text)
    {
        _orderProblemNow = true;
        Report(text);
        if (text == _lastOrderProblem ||
            (_orderProblemLogged.TryGetValue(text, out float last) && Time.time - last < 60f)) return;

        _lastOrderProblem = text;
        _orderProblemLogged[text] = Time.time;
        Say(text ?? "");
    }

    /// <summary>
    /// Resetting the last text lets the next problem be spoken again, subject to the 60-second log.
    /// </summary>
    private void ClearOrderProblem()
    {
        _lastOrderProblem = null;
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;

        string problem = m_nview.GetZDO().GetString(Keys.Problem, "");
        // Only problems starting with "Work order" or "Build kit" are cleared from the ZDO, so
        // other problems stay visible.
        if (problem.StartsWith("Work order") || problem.StartsWith("Build kit")) m_nview.GetZDO().Set(Keys.Problem, "");
        LogFixed("Work order");
        LogFixed("Build kit");
    }
}
