/*
 * Holds the state of a sorter's walking AI and one helper, StrollSpot, which picks where an idle
 * sorter strolls near its station. StrollSpot first tries up to six random spots beside
 * ground-level pieces that players placed. If none works, it tries one random spot around the
 * station itself. The remaining fields are per-instance caches, timers and small record classes
 * that the class's other parts read and write. The static dictionaries are shared by every sorter
 * instead of being kept per instance. The State enum names each activity the sorter can be in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Upkeep;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Walking AI for a Greydwarf sorter.
    /// </summary>
    public partial class SorterAI : BaseAI
    {
        /// <summary>Strolls stay in range of the station and go only to spots the pathfinder can walk to (Placement.FindValidPoint).</summary>
        private Vector3 StrollSpot(SorterStation station)
        {
            // The search is centred on the station, and both the piece scan and the fallback guess
            // are measured from this point.
            Vector3 center = station.transform.position;
            // The scan radius is Radius capped at 40 metres, so a Radius of 60 still scans only
            // 40.
            float radius = Mathf.Min(Radius, 40f);
            var near = new List<Piece>();
            // The game call fills the near list in place with every piece inside that radius.
            Piece.GetAllPiecesInRadius(center, radius, near);
            // Keeps only live pieces a player placed whose height is within 2 metres of the ground
            // height at their position. A piece on a platform 5 m up is dropped, while one sitting
            // 0.5 m above the terrain stays.
            var ground = near.Where(p => p && p.IsPlacedByPlayer()
                && Mathf.Abs(p.transform.position.y - Placement.Ground(p.transform.position)) < 2f).ToList();
            // somewhere near a piece a player placed on the ground
            for (int t = 0; t < 6 && ground.Count > 0; t++)
            {
                // Picks a random grounded piece and shifts it by up to 3 metres on x and z,
                // keeping its height. For example, a piece at (10, 0, 20) might give (12.1, 0,
                // 18.4).
                Vector3 candidate = ground[UnityEngine.Random.Range(0, ground.Count)].transform.position
                    + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                // The first candidate that FindValidPoint can snap to a point within 3 metres for
                // this agent type is returned. There are at most six tries, and none at all when
                // the filtered list is empty.
                if (Placement.FindValidPoint(out Vector3 p, candidate, 3f, m_pathAgentType)) return p;
            }
            // This fallback is reached only when no piece-based try succeeded. It picks a random
            // point in a square of half-width WanderRange around the station.
            Vector3 guess = center + new Vector3(UnityEngine.Random.Range(-WanderRange, WanderRange), 0f, UnityEngine.Random.Range(-WanderRange, WanderRange));
            // If even the fallback cannot be snapped, the unadjusted guess is returned, so the
            // method always yields a position.
            return Placement.FindValidPoint(out Vector3 q, guess, 3f, m_pathAgentType) ? q : guess;
        }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _doing = "";
        private readonly Dictionary<string, int> _orderGoods = new Dictionary<string, int>();
        private readonly Dictionary<string, float> _orderProblemLogged = new Dictionary<string, float>(); // one line per recipe per stretch of wrongness
        private bool _pickGoods = true;
        /// <summary>
        /// Starts from the PickRadius constant but is held per instance, so each sorter's value can
        /// change on its own.
        /// </summary>
        private float _pickRadius = PickRadius;
        private float _noPathSince = -1f;
        private float _waitStart = -1f;
        private readonly List<float> _giveUps = new List<float>();
        private float _hopUntil = -1f;
        private readonly Dictionary<string, float> _logSent = new Dictionary<string, float>();
        private readonly HashSet<string> _diagOpen = new HashSet<string>();
        private readonly Dictionary<WorkTask, float> _starvedSince = new Dictionary<WorkTask, float>();
        private readonly Dictionary<WorkTask, float> _starvedLast = new Dictionary<WorkTask, float>();
        private readonly Dictionary<int, float> _doorTried = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _trapDoors = new Dictionary<int, float>();
        private float _lastCrossTime = -1000f;
        private readonly List<Vector3> _probe = new List<Vector3>();
        private float _gateWaitStart = -1f;
        private readonly Dictionary<Sapling, int> _plan = new Dictionary<Sapling, int>();
        private readonly List<Sapling> _toFetch = new List<Sapling>();
        private readonly SoilScan _soil = new SoilScan();
        private readonly Dictionary<Vector3, float> _badCells = new Dictionary<Vector3, float>();
        private readonly Dictionary<Vector3, float> _noFit = new Dictionary<Vector3, float>();
        private readonly Dictionary<string, KeyValuePair<float, int>> _fetched = new Dictionary<string, KeyValuePair<float, int>>();
        private readonly Dictionary<string, float> _refetchBlockedUntil = new Dictionary<string, float>();
        private HashSet<string> _keepForJobs = new HashSet<string>();
        private class BringRequest
        {
            public long PlayerId;
            public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
            public HashSet<string> Short = new HashSet<string>();
            public float Since;
        }
        private float _castUntil = -1f;
        private string _standWhy = "";
        private string _blindWhy = "";
        private readonly Dictionary<TrenchCell, float> _trenchSkip = new Dictionary<TrenchCell, float>();
        private readonly Dictionary<long, float> _trenchTargets = new Dictionary<long, float>();
        private readonly Dictionary<string, Container> _routeTo = new Dictionary<string, Container>();
        private readonly Dictionary<int, int> _failures = new Dictionary<int, int>();

        /// <summary>
        /// These door caches are static, so every SorterAI instance in the process shares them, and
        /// entries are keyed by an int.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> _doorAxes = new Dictionary<int, Vector3[]>();
        private static readonly Dictionary<int, Vector3> _doorwayCentres = new Dictionary<int, Vector3>();

        private float _sidestepUntil = -1f;
        private class FishSpot
        {
            public Vector3 Stand;
            public Vector3 Water;
            public bool Pier;
        }

        private class FlattenCell
        {
            public Vector3 At;
            public bool AtLimit;
        }

        private readonly List<FishSpot> _spots = new List<FishSpot>();
        private readonly List<FlattenCell> _flatten = new List<FlattenCell>();

        /// <summary>
        /// Item names treated as raw fish; the set holds exactly two names.
        /// </summary>
        private static readonly HashSet<string> RawFish = new HashSet<string> { "FishRaw", "FishAnglerRaw" };
        private float _ownRun = -1f;
        private readonly Dictionary<int, float> _fedAt = new Dictionary<int, float>();
        private readonly List<KeyValuePair<Vector3, float>> _butcherSites = new List<KeyValuePair<Vector3, float>>();
        private readonly HashSet<string> _butcherDrops = new HashSet<string>();
        private readonly Dictionary<string, float> _foodUsedAt = new Dictionary<string, float>();
        private readonly HashSet<string> _herdDrops = new HashSet<string>();
        private readonly List<KeyValuePair<Vector3, float>> _foodSpots = new List<KeyValuePair<Vector3, float>>();
        private readonly List<Vector3> _herdAt = new List<Vector3>();
        private int _wakeNest = -1;
        private int _wakeLabels = -1;
        /// <summary>
        /// Maps nine biomes to the name of a bait item. Any biome not listed has no entry, so a
        /// plain indexer lookup for it would throw where TryGetValue would not.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string> BiomeBait = new Dictionary<Heightmap.Biome, string>
        {
            { Heightmap.Biome.Meadows, "FishingBait" }, { Heightmap.Biome.BlackForest, "FishingBaitForest" },
            { Heightmap.Biome.Swamp, "FishingBaitSwamp" }, { Heightmap.Biome.Mountain, "FishingBaitCave" },
            { Heightmap.Biome.Plains, "FishingBaitPlains" }, { Heightmap.Biome.Ocean, "FishingBaitOcean" },
            { Heightmap.Biome.Mistlands, "FishingBaitMistlands" },
            { Heightmap.Biome.AshLands, "FishingBaitAshlands" }, { Heightmap.Biome.DeepNorth, "FishingBaitDeepNorth" }
        };
        /// <summary>
        /// Static like the door caches, so these counts are shared across all sorters rather than
        /// kept per instance.
        /// </summary>
        private static readonly Dictionary<string, int> _blockers = new Dictionary<string, int>();
        /// <summary>
        /// Each key is the stable hash of a fixed "gs_" string, so the int comes out the same on
        /// every run and machine, which string.GetHashCode does not promise. HiddenKey and NameKey
        /// are public, and the rest are private to this class.
        /// </summary>
        private static readonly int FollowKey = "gs_follow".GetStableHashCode();
        private static readonly int FollowOnKey = "gs_follow_on".GetStableHashCode();
        private static readonly int NestPosKey = "gs_nest_pos".GetStableHashCode();
        private static readonly int HealOnKey = "gs_heal".GetStableHashCode();
        public static readonly int HiddenKey = "gs_hidden".GetStableHashCode();
        public static readonly int NameKey = "gs_peltedex_name".GetStableHashCode();
        private static readonly int WaitAwayKey = "gs_follow_wait_away".GetStableHashCode();
        /// <summary>
        /// Two search radii, 3 then 8 metres, in array order.
        /// </summary>
        private static readonly float[] TeleportSearch = new float[] { 3f, 8f };
        private static readonly int TreesOwedKey = "gs_trees_owed".GetStableHashCode();
        private readonly List<Job> _jobs = new List<Job>();
        private readonly List<Vector3> _jobPath = new List<Vector3>();
        private float _lastFlush = -1000f;
        private readonly HashSet<Smelter> _capped = new HashSet<Smelter>();
        private float _meterStart = -1f;
        private class FeedPlan
        {
            public Container From;
            public string Food;
            public int Want;
            public int Mouths;
            public Vector3 Animals;
        }
        private class Job
        {
            public string What;
            public Vector3 At;
            public Vector3? Then;
            public float Value;
            public float Work;
            public Action Start;
            public float Rough;
            public float Score;
            public float Metres;
            public bool Delivery;
            public WorkTask? Task;
            public bool Walkable;
        }

        /// <summary>
        /// Path results are cached by a string key. PathResult, Approach and ReachSpot each carry
        /// an Until time alongside their data.
        /// </summary>
        private readonly Dictionary<string, PathResult> _pathCache = new Dictionary<string, PathResult>();
        private readonly List<Vector3> _pathBuf = new List<Vector3>();
        /// <summary>
        /// A System.Diagnostics Stopwatch measures real elapsed time, independent of game time.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _pathClock = new System.Diagnostics.Stopwatch();
        private class PathResult { public bool Found; public Vector3 End; public float Length; public float Until; }
        private readonly Dictionary<string, Approach> _approaches = new Dictionary<string, Approach>();
        private readonly List<ReachSpot> _reachSpots = new List<ReachSpot>();
        private readonly Dictionary<int, float> _remoteUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _ignoreUntil = new Dictionary<int, float>();
        private class Approach { public Vector3 Spot; public float Until; }
        private class ReachSpot { public Vector3 Target; public Vector3 Stand; public float Until; }
        private class Move
        {
            public ItemDrop.ItemData Item;
            public Container To;
        }
        private class TrenchCell
        {
            public Vector3 Dig;
            public Vector3 Stand;
            public float Target;
            public bool AtLimit;
        }

        private readonly List<Vector3> _treeSpots = new List<Vector3>();
        private readonly List<Vector3> _snowGround = new List<Vector3>();
        private readonly List<KeyValuePair<Vector3, float>> _treeNoRoom = new List<KeyValuePair<Vector3, float>>();
        private readonly List<WearNTear> _snowPieces = new List<WearNTear>();
        private readonly List<SnowDestruction> _snowPiles = new List<SnowDestruction>();
        /// <summary>
        /// Static, so every sorter sees the same entries keyed by a long, each pairing a float with
        /// a list of WearNTear pieces.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<float, List<WearNTear>>> _damagedSoon = new Dictionary<long, KeyValuePair<float, List<WearNTear>>>();
        private readonly List<KeyValuePair<float, Vector3>> _rescues = new List<KeyValuePair<float, Vector3>>();
        private readonly List<KeyValuePair<Vector3, float>> _trapSpots = new List<KeyValuePair<Vector3, float>>();
        /// <summary>
        /// Starts at int.MaxValue so it is at least as large as any count before a real one is
        /// stored.
        /// </summary>
        private int _piecesLeft = int.MaxValue;
        private readonly Dictionary<string, KeyValuePair<bool, float>> _reachableCells = new Dictionary<string, KeyValuePair<bool, float>>();
        private readonly List<KeyValuePair<Vector3, int>> _treeCandidates = new List<KeyValuePair<Vector3, int>>();
        private readonly List<KeyValuePair<Vector3, float>> _fellSites = new List<KeyValuePair<Vector3, float>>();
        private float _plantOfferedAt = -1000f;
        private readonly List<TrenchCell> _trench = new List<TrenchCell>();
        /// <summary>
        /// GroundAt is a struct, so its values are copied on assignment, unlike the class-based
        /// records above.
        /// </summary>
        private struct GroundAt { public Vector3 P; public float G; }

        /// <summary>
        /// CrossPhase is private to the class, and its default value is Approach, the first member.
        /// </summary>
        private enum CrossPhase
        {
            Approach,
            Opening,
            Through
        }

        /// <summary>
        /// A public enum of the sorter's activities. Idle is declared first, so it is the value of
        /// any State field that is never set.
        /// </summary>
        public enum State
        {
            Idle,
            Load,
            Plan,
            Deliver,
            Return,
            Fetch,
            Feed,
            Collect,
            Empty,
            Refuel,
            Extract,
            Harvest,
            Plant,
            FeedAnimal,
            Butcher,
            TakeFood,
            FuelOven,
            Craft,
            CookIn,
            CookOut,
            BarrelIn,
            BarrelTap,
            PickOrder,
            Repair,
            FuelShield,
            Resort,
            Forage,
            Chop,
            PlantTree,
            Fish,
            Shovel,
            CookWait,
            Trench,
            Bring,
            Flatten
        }
    }
}
