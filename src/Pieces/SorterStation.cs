/*
 * Gives a placed nest piece one worker and keeps all of that worker's per-nest settings in the
 * nest's ZDO. UI code calls the public Request* methods, which send an RPC through the nest's
 * ZNetView. The matching RPC_* handler runs only on the game that owns the ZDO; it checks or
 * clamps the value and writes it back, mostly as "key=value;..." strings. Getters read the ZDO on
 * any game, through a small per-instance cache that parses a string again only after it changes. A
 * once-a-second Tick on the owner keeps the worker linked and owned, and respawns him when the
 * timer, nearby enemies and any scavenging trip allow; the class also keeps daily statistics,
 * troubles, a problem log, flatten undo runs, work orders and this game's range, flatten and
 * trench markers.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using Jotunn.Managers;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Smelting;
using GreydwarfSorter.Tools;
using GreydwarfSorter.Worker;

namespace GreydwarfSorter.Pieces
{
    // The worker's nest. Its settings live in its ZDO; only the owner writes them, so every other game asks through RPCs.
    public class SorterStation : MonoBehaviour
    {
        /// <summary>
        /// Routed RPC name used two ways: with a positive amount it hands items to a player, and
        /// with amount 0 (see TellPlayer) it only shows the text carried in the last argument.
        /// </summary>
        public const string RpcBrought = "gs_Brought";

        // The ZRoutedRpc the handler is registered with, so it is registered once per game.
        private static ZRoutedRpc _broughtFor;

        /// <summary>
        /// Called from every nest's Awake. Comparing with the stored instance registers the handler
        /// once per ZRoutedRpc object, and again when a new session creates a new one.
        /// </summary>
        private static void RegisterBrought()
        {
            // With no routed RPC yet, nothing is stored, so the next nest's Awake tries again.
            if (ZRoutedRpc.instance == null || _broughtFor == ZRoutedRpc.instance) return;
            _broughtFor = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string, int, int, int, string>(RpcBrought, RPC_Brought);
        }

        // Runs on the player's game: into his inventory, the rest on the ground at his feet.
        // amount <= 0 carries only a message in `from`.
        private static void RPC_Brought(long sender, string prefab, int amount, int quality, int variant, string from)
        {
            // Nothing happens on a game without a local player.
            Player player = Player.m_localPlayer;
            if (!player) return;
            // TellPlayer sends amount 0 with an empty prefab, so this branch only shows the
            // message and never looks up an item.
            if (amount <= 0)
            {
                if (!string.IsNullOrEmpty(from)) player.Message(MessageHud.MessageType.Center, from);
                return;
            }
            // An unknown prefab name is dropped silently: nothing is given, dropped or reported.
            GameObject itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!itemPrefab) return;
            Inventory inv = player.GetInventory();
            // Counts down from the full amount to the largest number the inventory says it can
            // take. Example: amount 30 with room for 20 stops at 20 after ten refused checks.
            int free = amount;
            while (free > 0 && !inv.CanAddItem(itemPrefab, free)) free--;
            // Put may add fewer than asked, so free is replaced by the number that really went in.
            if (free > 0) free = Put(inv, itemPrefab, free, quality, variant);
            // Whatever did not fit is dropped as one item in front of the player, one metre up,
            // with the same quality and variant.
            if (amount > free)
            {
                // The prefab's item data is cloned, so the shared prefab data is not changed by
                // the stack and quality set below.
                ItemDrop.ItemData drop = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                drop.m_dropPrefab = itemPrefab;
                drop.m_stack = amount - free;
                drop.m_quality = quality;
                drop.m_variant = variant;
                ItemDrop.DropItem(drop, 0, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
            // The message names the full amount. The note about the ground is added only when part
            // of it was dropped.
            string name = Localization.instance.Localize(itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            player.Message(MessageHud.MessageType.Center,
                $"{from} brought you {amount} {name}" + (amount > free ? " (some at your feet: no room)" : ""));
        }

        // How many of each item are stocked nearby: the nest's own chest, the labelled chests in range and other nests in range.
        public Dictionary<string, int> StockedItems()
        {
            // Totals are keyed by the prefab name from ItemClassifier and summed over every
            // container counted. Example: 20 Wood in the nest and 30 in a labelled chest give
            // Wood=30+20=50.
            Dictionary<string, int> have = new Dictionary<string, int>();
            // Local helper that skips a missing container and adds each stack of the given one
            // into the running totals.
            void Add(Container g)
            {
                if (!g) return;
                foreach (ItemDrop.ItemData i in g.GetInventory().GetAllItems())
                {
                    string key = ItemClassifier.PrefabName(i);
                    have[key] = have.TryGetValue(key, out int n) ? n + i.m_stack : i.m_stack;
                }
            }
            Add(Container);
            // Other nests count when their own position is within this nest's radius, measured in
            // 3D, unlike the flat distance used for hover notes.
            foreach (Container g in ChestIndex.Labelled(transform.position, Radius)) Add(g);
            foreach (SorterStation s in All)
                if (s && s != this && Vector3.Distance(s.transform.position, transform.position) <= Radius) Add(s.Container);
            return have;
        }

        // Asks the worker's game to bring the named items (name=amount each, joined by ';').
        // False when the worker isn't in the world right now.
        public bool RequestBring(List<KeyValuePair<string, int>> items)
        {
            // Needs a local player and a linked worker whose ZDO this game knows. Otherwise it
            // returns false and sends nothing.
            Player player = Player.m_localPlayer;
            ZDOID link = WorkerId;
            if (!player || link.IsNone() || ZRoutedRpc.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(link);
            if (zdo == null) return false;
            // The request goes to the game that owns the worker's ZDO. It carries the packed list,
            // the number of entries and the asking player's id. Example: [(Wood,20),(Stone,5)] is
            // sent as "Wood=20;Stone=5" with count 2.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), link, "gs_Bring",
                string.Join(";", items.Select(i => i.Key + "=" + i.Value).ToArray()), items.Count, player.GetPlayerID());
            return true;
        }

        public const string RpcSetCoalStock = "gs_SetCoalStock";
        /// <summary>
        /// The per-nest coal amount is stored as an int under this hashed key.
        /// </summary>
        private static readonly int CoalStockKey = StringExtensionMethods.GetStableHashCode("gs_coal_stock");
        /// <summary>
        /// The only item names RPC_SetCoalStock accepts.
        /// </summary>
        public static readonly string[] Stockpiled = { "Coal" };

        // How much coal to keep stocked, per nest.
        public int CoalStock(string item = "Coal")
        {
            // With no valid view, or no value stored yet, this returns the configuration's coal
            // stock.
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(CoalStockKey, ModConfig.CoalStock.Value) : ModConfig.CoalStock.Value;
        }

        public void RequestSetCoalStock(string item, int amount)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Clamped to 0..NoMachineLimit (10000) before sending. The handler clamps again,
            // because it may receive a value from any sender.
            _nview.InvokeRPC(RpcSetCoalStock, item, Mathf.Clamp(amount, 0, NoMachineLimit));
        }

        private void RPC_SetCoalStock(long sender, string item, int amount)
        {
            // Owner only. An item missing from Stockpiled is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || !Stockpiled.Contains(item)) return;
            _nview.GetZDO().Set(CoalStockKey, Mathf.Clamp(amount, 0, NoMachineLimit));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: coal stockpile = {amount}");
        }

        public const string RpcSetCropLimit = "gs_SetCropLimit";
        /// <summary>
        /// Holds the crop limits as "produce=limit;...".
        /// </summary>
        private static readonly int CropLimitsKey = StringExtensionMethods.GetStableHashCode("gs_crop_limits");

        // What the crops give, not counting seed plants.
        public static string[] CropProduce => CropBook.All.Where(s => !s.SeedPlant && !string.IsNullOrEmpty(s.Produce))
                                                         .Select(s => s.Produce).Distinct().ToArray();

        /// <summary>
        /// Builds a new dictionary on every call, so the setter can edit it without touching the
        /// copy that LimitMap caches and hands out.
        /// </summary>
        private Dictionary<string, int> CropLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            // A part without exactly one '=' or with a non-integer value is skipped. The empty
            // string gives one empty part, which is skipped too. A later duplicate name overwrites
            // an earlier one.
            foreach (string p in _nview.GetZDO().GetString(CropLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Reads through the cached LimitMap. A produce with no stored entry uses the
        /// configuration's crop limit.
        /// </summary>
        public int CropLimit(string material) =>
            LimitMap(CropLimitsKey).TryGetValue(material, out int n) ? n : ModConfig.CropLimit.Value;

        public void RequestSetCropLimit(string material, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetCropLimit, material, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetCropLimit(long sender, string material, int limit)
        {
            // Only items listed in CropProduce are accepted. Seed-plant produce and unknown names
            // are dropped.
            if (!_nview.IsValid() || !_nview.IsOwner() || !CropProduce.Contains(material)) return;
            Dictionary<string, int> d = CropLimits();
            d[material] = Mathf.Clamp(limit, 0, NoMachineLimit);
            // The whole map is written back. Example: stored "A=50", then a set of B to 20, gives
            // "A=50;B=20".
            _nview.GetZDO().Set(CropLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: crop limit {material} = {d[material]}");
        }

        /// <summary>
        /// Taken from the same GameObject in Awake and read by the stock, haul and Tick code.
        /// </summary>
        public Container Container { get; private set; }

        // No spawn point child: a few metres in front of the nest
        public Vector3 SpawnPosition => _spawnPoint ? _spawnPoint.position : transform.position + transform.forward * 3f;

        /// <summary>
        /// Name of the optional child transform that Awake looks up for SpawnPosition.
        /// </summary>
        public const string SpawnPointName = "SpawnPoint";

        /// <summary>
        /// The nest's network view. Every setting is read from and written to its ZDO.
        /// </summary>
        private ZNetView _nview;
        private Transform _spawnPoint;
        /// <summary>
        /// Tick runs once a second, so a linked worker must stay unknown for ten ticks in a row,
        /// about ten seconds, before he is counted dead.
        /// </summary>
        private const int MissingTicksBeforeDead = 10;
        /// <summary>
        /// Counts consecutive ticks with the linked worker unknown. It is reset when he is seen or
        /// a new one spawns.
        /// </summary>
        private int _missingTicks;
        /// <summary>
        /// A worker's problem string appears in hover and alerts for 120 seconds after its
        /// ProblemAt time.
        /// </summary>
        private const long ProblemShowSeconds = 120;
        public const string RpcStat = "gs_Stat";
        public const string RpcTrouble = "gs_Trouble";
        /// <summary>
        /// At most eight trouble entries are kept for a day, those with the highest counts.
        /// </summary>
        private const int TroubleKept = 8;

        /// <summary>
        /// Played at the new worker's centre point when he spawns. It is a public field, so the
        /// prefab can set it up.
        /// </summary>
        public EffectList m_spawnEffects = new EffectList();

        /// <summary>
        /// Where the worker last dropped his things, set on death or a change of model.
        /// </summary>
        private static readonly int DroppedAtKey = StringExtensionMethods.GetStableHashCode("gs_dropped_at");
        /// <summary>
        /// ZNet time in ticks when DroppedAtKey was written. DroppedAt uses it to expire the
        /// position after 30 minutes.
        /// </summary>
        private static readonly int DroppedWhenKey = StringExtensionMethods.GetStableHashCode("gs_dropped_when");
        /// <summary>
        /// Every loaded nest that has a ZDO. Awake adds it and OnDestroy removes it; range lookups
        /// across nests read this list.
        /// </summary>
        public static readonly List<SorterStation> All = new List<SorterStation>();

        /// <summary>
        /// Components are found and the item RPC is registered first. A nest whose view has no ZDO
        /// then returns early: it registers no RPCs, joins no list, never ticks and gets no sound
        /// handling.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Container = GetComponent<Container>();
            _spawnPoint = transform.Find(SpawnPointName);
            RegisterBrought();
            // Everything below needs a networked nest.
            if (_nview == null || _nview.GetZDO() == null) return;
            _nview.Register<Vector3>("gs_WorkerDied", RPC_WorkerDied);
            _nview.Register<int>(RpcSetMode, RPC_SetMode);
            _nview.Register<int, int>(RpcScavenge, RPC_Scavenge);
            _nview.Register<int, int>(RpcStat, RPC_Stat);
            _nview.Register<string>(RpcToggleKind, RPC_ToggleKind);
            _nview.Register<string>(RpcSetName, RPC_SetName);
            _nview.Register<int, string, int>(RpcSetPriority, RPC_SetPriority);
            _nview.Register<int, int>(RpcSetAllPriorities, RPC_SetAllPriorities);
            _nview.Register<string, Vector3>(RpcTrouble, RPC_Trouble);
            RegisterLog();
            RegisterFollow();
            RegisterFlatten();
            RegisterOrders();
            _nview.Register<float>(RpcSetRadius, RPC_SetRadius);
            _nview.Register<float>(RpcSetTrenchDistance, RPC_SetTrenchDistance);
            _nview.Register<int, int>(RpcTrenchProgress, RPC_TrenchProgress);
            _nview.Register<string>(RpcTrenchBase, RPC_TrenchBase);
            _nview.Register<bool>(RpcSetTrenchWall, RPC_SetTrenchWall);
            _nview.Register<string, int>(RpcSetForageLimit, RPC_SetForageLimit);
            _nview.Register<string, int>(RpcSetMachineLimit, RPC_SetMachineLimit);
            _nview.Register<string, int>(RpcSetHeaterReserve, RPC_SetHeaterReserve);
            _nview.Register<string, int>(RpcSetHeaterFill, RPC_SetHeaterFill);
            _nview.Register<string, int>(RpcSetWoodLimit, RPC_SetWoodLimit);
            _nview.Register<string, int>(RpcSetMineLimit, RPC_SetMineLimit);
            _nview.Register<string, int>(RpcSetCropLimit, RPC_SetCropLimit);
            _nview.Register<string, string>(RpcSetLimits, RPC_SetLimits);
            _nview.Register<string, int>(RpcSetCoalStock, RPC_SetCoalStock);
            _nview.Register<bool>(RpcSetIdleSorting, RPC_SetIdleSorting);
            _nview.Register<string, int>(RpcSetNumber, RPC_SetNumber);
            _nview.Register<bool>(RpcSetPaused, RPC_SetPaused);
            _nview.Register<long, bool>(RpcSetLocked, RPC_SetLocked);
            _nview.Register<string>(RpcSetModel, RPC_SetModel);
            _nview.Register<bool>(RpcSetStrict, RPC_SetStrict);
            _nview.Register<string, int>(RpcSetFishLimit, RPC_SetFishLimit);
            // When the piece is destroyed, OnNestDestroyed tells the worker.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear) wear.m_onDestroyed += OnNestDestroyed;
            All.Add(this);
            // Tick starts after one second and repeats every second on every game. Only the owner
            // acts on it.
            InvokeRepeating(nameof(Tick), 1f, 1f);
            ApplySound();
            // OnDestroy removes this subscription again, so a destroyed nest does not stay tied to
            // the setting.
            ModConfig.NestSound.SettingChanged += OnSoundSetting;
        }

        // Tells the worker his nest is gone
        private void OnNestDestroyed()
        {
            // Sends "gs_NestGone" to the game that owns the worker's ZDO. Nothing is sent when the
            // nest has no link or that ZDO is unknown here.
            if (_nview == null || !_nview.IsValid()) return;
            ZDOID link = Keys.GetLink(_nview.GetZDO());
            if (link.IsNone()) return;
            ZDO zdo = ZDOMan.instance.GetZDO(link);
            if (zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), link, "gs_NestGone");
        }

        private void OnDestroy()
        {
            // Removing a nest that was never added does nothing.
            All.Remove(this);
            // The configuration entry may be missing during teardown, so it is checked before
            // unsubscribing.
            if (ModConfig.NestSound != null) ModConfig.NestSound.SettingChanged -= OnSoundSetting;
        }

        private void OnSoundSetting(object sender, EventArgs e) => ApplySound();

        private void ApplySound()
        {
            // The true argument includes inactive children, so a source that turns on later
            // already has the right mute state.
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
                source.mute = !ModConfig.NestSound.Value;
        }

        // Once a second on the nest's owner: keeps the worker alive, owned and spawned.
        private void Tick()
        {
            // Only the owner acts. The nest id, version stamp, trip note and stress check come
            // before the Follow and link checks, so they run on every owner tick.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            EnsureNestId(zdo);
            StampOwner(zdo);
            NoteTripOver(zdo);
            StressRun.Check(zdo.m_uid, Container.GetInventory());
            ZDOID link = Keys.GetLink(zdo);
            // In Follow mode FollowTick may handle the whole tick, and then the ownership and
            // respawn steps below are skipped.
            if (FollowTick(zdo)) return;
            // A link exists: either the worker's ZDO is known and kept owned, or it is missing and
            // counted toward death.
            if (!link.IsNone())
            {
                ZDO worker = ZDOMan.instance.GetZDO(link);
                if (worker != null)
                {
                    _missingTicks = 0;
                    long owner = worker.GetOwner();
                    // Takes the worker over when his ZDO has no owner, or its owner is another
                    // peer no longer connected. This happens only when his object is loaded in
                    // this game's scene.
                    if ((owner == 0 || owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) == null) &&
                        ZNetScene.instance && ZNetScene.instance.FindInstance(worker))
                    {
                        worker.SetOwner(ZDOMan.GetSessionID());
                        Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} had no owner; this game runs him now");
                    }
                    // A known worker ends the tick, so a linked nest never spawns a second one.
                    return;
                }
                // Pre-increment: on the tenth missing tick in a row the worker is marked dead.
                if (++_missingTicks < MissingTicksBeforeDead) return;
                Plugin.Log.LogInfo($"Station {zdo.m_uid}: worker {link} vanished, scheduling respawn");
                MarkDead(zdo);
                return;
            }
            // RespawnAt is in ticks and reads 0 when never set, so a new nest spawns at once.
            if (Now() < zdo.GetLong(Keys.RespawnAt, 0L)) return;
            // An enemy within 30 m holds the respawn back. This is checked every tick until the
            // enemy leaves.
            if (HostileNear()) return;
            // A running trip holds the respawn until its end time. QuestUntil is 0 when no trip is
            // set.
            if (QuestUntil(zdo) > 0 && Now() < QuestUntil(zdo)) return;
            // Delivers a finished trip's haul before the worker reappears. It does nothing when no
            // trip is recorded.
            ReturnFromQuest(zdo);
            Spawn(zdo);
        }

        private void RPC_WorkerDied(long sender, Vector3 at)
        {
            // Records where and when the worker died, for DroppedAt, then unlinks him and starts
            // the respawn timer.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {WorkerName} died at {at}, respawn in {ModConfig.RespawnSeconds.Value}s");
            _nview.GetZDO().Set(DroppedAtKey, at);
            _nview.GetZDO().Set(DroppedWhenKey, ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L);
            MarkDead(_nview.GetZDO());
        }

        // Where the worker last dropped his things, for half an hour
        public Vector3? DroppedAt
        {
            get
            {
                // Null with no valid view or no ZNet.
                if (_nview == null || !_nview.IsValid() || !ZNet.instance) return null;
                long when = _nview.GetZDO().GetLong(DroppedWhenKey, 0L);
                // Null when nothing was recorded (time 0) or the record is more than 30 minutes of
                // game time old.
                if (when == 0 || ZNet.instance.GetTime().Ticks - when > TimeSpan.FromMinutes(30).Ticks) return null;
                return _nview.GetZDO().GetVec3(DroppedAtKey, Vector3.zero);
            }
        }

        /// <summary>
        /// Unlinks the worker and sets RespawnAt to the later of now plus the respawn delay and the
        /// trip's end.
        /// </summary>
        private static void MarkDead(ZDO zdo)
        {
            Keys.SetLink(zdo, ZDOID.None);
            // The delay is turned into ticks at 1e7 per second. Example: 60 s gives now +
            // 600,000,000, unless a trip ends later, in which case the trip's end is used.
            zdo.Set(Keys.RespawnAt, Math.Max(Now() + (long)(ModConfig.RespawnSeconds.Value * 1e7f), QuestUntil(zdo)));
        }

        private void Spawn(ZDO zdo)
        {
            // An unset or unknown model gives the default worker prefab. If neither prefab exists,
            // nothing spawns and the next tick tries again.
            GameObject prefab = ZNetScene.instance.GetPrefab(Model) ?? ZNetScene.instance.GetPrefab("gs_worker");
            if (!prefab) return;
            Vector3 pos = SpawnPosition;
            // The spawn spot is dropped onto solid ground, searched from up to 1000 m.
            // ClearSpotNear may then move it within 6 m, and its position is used only when it
            // finds one.
            if (ZoneSystem.instance.GetSolidHeight(pos, out float height, 1000)) pos.y = height;
            pos = Placement.ClearSpotNear(pos, 6f, Pathfinding.AgentType.Humanoid, null).GetValueOrDefault(pos);
            GameObject go = Instantiate(prefab, pos, transform.rotation);
            ZNetView view = go.GetComponent<ZNetView>();
            // The new worker carries the nest id, so FindWorkerZdo can find him again if the link
            // is lost.
            view.GetZDO().Set(Keys.NestId, EnsureNestId(zdo));
            Character character = go.GetComponent<Character>();
            // Tamed is set on the character and in its ZDO, so the flag holds on other games and
            // after a reload.
            character.m_tamed = true;
            view.GetZDO().Set(ZDOVars.s_tamed, true);
            m_spawnEffects.Create(character.GetCenterPoint(), Quaternion.identity);
            // Linking here makes the next Tick see a known worker instead of spawning again.
            Keys.SetLink(zdo, view.GetZDO().m_uid);
            _missingTicks = 0;
            Plugin.Log.LogInfo($"Station {zdo.m_uid}: spawned Peltedex {view.GetZDO().m_uid}");
        }

        /// <summary>
        /// 0 when the view is not valid or no id has been made yet.
        /// </summary>
        public long NestId => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(Keys.NestId, 0L) : 0L;

        /// <summary>
        /// None when the view is not valid or no worker is linked.
        /// </summary>
        public ZDOID WorkerId => _nview != null && _nview.IsValid() ? Keys.GetLink(_nview.GetZDO()) : ZDOID.None;

        /// <summary>
        /// Returns the stored id, or makes one and stores it on first use.
        /// </summary>
        private static long EnsureNestId(ZDO zdo)
        {
            long id = zdo.GetLong(Keys.NestId, 0L);
            if (id != 0) return id;
            // The result is never 0. The first random value is at least 1 and, shifted by 31, sets
            // a bit at 31 or above. The second is below 2^31 and cannot clear that bit.
            id = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ UnityEngine.Random.Range(1, int.MaxValue);
            zdo.Set(Keys.NestId, id);
            return id;
        }

        // The nest's hover text
        public string StatusText()
        {
            // Builds the hover text in order: status, mode, mode extras, today's stats and
            // troubles, a recent worker problem, live log entries, then key hints.
            if (_nview == null || !_nview.IsValid()) return "";
            ZDO zdo = _nview.GetZDO();
            string name = WorkerName;
            string status;
            // Status priority: a scavenging trip, then a linked worker's activity, then the
            // respawn countdown, enemies or "on his way".
            if (OnQuest) status = QuestStatus;
            else if (!Keys.GetLink(zdo).IsNone()) status = name + ": " + VillageStatus;
            else
            {
                long left = zdo.GetLong(Keys.RespawnAt, 0L) - Now();
                // The countdown rounds up. Example: 25,000,001 ticks left is 2.5 s, shown as 3s.
                status = left > 0 ? $"{name} returns in {Mathf.CeilToInt(left / 1e7f)}s"
                    : HostileNear() ? name + " waits until the enemies near the nest are gone" : name + " is on his way";
            }
            string labelKey = ModConfig.LabelKey.Value.ToString();
            string text = status + "\n<color=orange>Mode: " + ModeName(CurrentMode) + "</color>";
            // The butchering line appears only in Husbandry and Custom. It names the chosen kinds
            // in order, or says the config switch is off or none are chosen.
            if (CurrentMode == Mode.Husbandry || CurrentMode == Mode.Custom)
                text += !ModConfig.Butchering.Value ? "\nButchering: off (disabled in config)"
                    : ButcherKinds.Count > 0 ? "\nButchering: " + string.Join(", ", ButcherKinds.Select(k => KindName(k)).OrderBy(n => n))
                    : "\nButchering: none  (look at an animal, [<color=yellow><b>Shift+" + labelKey + "</b></color>])";
            if (CurrentMode == Mode.Crafting || CurrentMode == Mode.Custom) text += OrdersHover();
            if (CurrentMode == Mode.Trenching && TrenchProgressText.Length > 0) text += "\n" + TrenchProgressText;
            if (Priority(WorkTask.Flatten) > 0 && FlattenProgressText.Length > 0) text += "\n" + FlattenProgressText;
            if (CurrentMode == Mode.Follow)
                text += "\nFollows " + FollowPlayerName + (Priority(WorkTask.Heal) > 0 ? ", and heals" : "");
            string stats = StatsText(zdo);
            if (stats.Length > 0) text += "\n" + stats;
            string trouble = TroubleText(zdo);
            if (trouble.Length > 0) text += "\n" + trouble;
            // The worker's problem is read from his own ZDO and shown only for 120 s after it was
            // set.
            ZDO worker = Keys.GetLink(zdo).IsNone() ? null : ZDOMan.instance.GetZDO(Keys.GetLink(zdo));
            bool problemShown = false;
            if (worker != null)
            {
                string problem = worker.GetString(Keys.Problem, "");
                long at = worker.GetLong(Keys.ProblemAt, 0L);
                if (problem.Length > 0 && Now() - at < ProblemShowSeconds * TimeSpan.TicksPerSecond)
                {
                    text += "\n<color=#ff8080>" + problem + "</color>";
                    problemShown = true;
                }
            }
            int live = Log().Count(LogLive);
            // When a problem line is already shown, one live log entry is taken to be the same
            // problem. Example: problem shown with 1 live entry adds nothing, and with 2 adds "2
            // problems".
            if (live > (problemShown ? 1 : 0))
                text += $"\n<color=#ff8080>{(live == 1 ? "1 problem" : $"{live} problems")} in the log ({ModConfig.TasksKey.Value} window, Log)</color>";
            return text + $"\n[<color=yellow><b>{ModConfig.TasksKey.Value}</b></color>] Job and tasks  [<color=yellow><b>{ModConfig.PauseKey.Value}</b></color>] {(Paused ? "Carry on" : "Pause")}";
        }

        /// <summary>
        /// Day number from game time. It is 0 when EnvMan is not loaded.
        /// </summary>
        private static int Today() => EnvMan.instance ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;

        // Runs on the nest's owner; the counters start over each day
        private void RPC_Stat(long sender, int stat, int amount)
        {
            // An index outside Keys.Stats is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || stat < 0 || stat >= Keys.Stats.Length) return;
            ZDO zdo = _nview.GetZDO();
            int today = Today();
            // The first stat of a new day zeroes every counter before adding. Yesterday's totals
            // are overwritten, not kept.
            if (zdo.GetInt(Keys.StatDay, -1) != today)
            {
                zdo.Set(Keys.StatDay, today);
                foreach (int key in Keys.Stats) zdo.Set(key, 0);
            }
            // Adds to the counter at the given index. Callers send amounts as counts.
            zdo.Set(Keys.Stats[stat], zdo.GetInt(Keys.Stats[stat], 0) + amount);
        }

        /// <summary>
        /// Today's troubles, stored as "what|x|z|count;...".
        /// </summary>
        private static readonly int TroubleKey = StringExtensionMethods.GetStableHashCode("gs_trouble2");
        /// <summary>
        /// The day the trouble list belongs to. A list from another day counts as empty.
        /// </summary>
        private static readonly int TroubleDayKey = StringExtensionMethods.GetStableHashCode("gs_trouble_day");

        // Something the worker couldn't reach today, and where
        public void RequestTrouble(string what, Vector3 at)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcTrouble, what, at);
        }

        // Each problem is one line, keyed on what and roughly where, counted up; the most frequent few are kept
        private void RPC_Trouble(long sender, string what, Vector3 at)
        {
            // Owner only, and an empty description is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || string.IsNullOrEmpty(what)) return;
            ZDO zdo = _nview.GetZDO();
            // A list stored on another day is dropped and today starts empty.
            List<Trouble> list = zdo.GetInt(TroubleDayKey, -1) == Today() ? ParseTrouble(zdo.GetString(TroubleKey, "")) : new List<Trouble>();
            // '|' and ';' are the stored separators, so they are removed from the description.
            string clean = what.Replace("|", "").Replace(";", "");
            int x = Mathf.RoundToInt(at.x);
            int z = Mathf.RoundToInt(at.z);
            // Same text within 2 m on both axes counts as the same spot. Example: an entry at
            // (100,50) and a report rounding to (102,49) share one line.
            Trouble found = list.FirstOrDefault(e => e.What == clean && Mathf.Abs(e.X - x) <= 2 && Mathf.Abs(e.Z - z) <= 2);
            if (found == null)
            {
                found = new Trouble { What = clean, X = x, Z = z };
                list.Add(found);
            }
            found.Count++;
            // The sort is stable, so equal counts keep their order. With eight entries already
            // stored, a new entry with count 1 sorts last and is cut.
            list = list.OrderByDescending(e => e.Count).Take(TroubleKept).ToList();
            zdo.Set(TroubleDayKey, Today());
            zdo.Set(TroubleKey, string.Join(";", list.Select(e => $"{e.What}|{e.X}|{e.Z}|{e.Count}").ToArray()));
        }

        /// <summary>
        /// Only parts with four fields and integer x, z and count are read. Others are skipped.
        /// </summary>
        private static List<Trouble> ParseTrouble(string s)
        {
            List<Trouble> list = new List<Trouble>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split(';'))
            {
                string[] f = part.Split('|');
                if (f.Length == 4 && int.TryParse(f[1], out int x) && int.TryParse(f[2], out int z) && int.TryParse(f[3], out int count))
                    list.Add(new Trouble { What = f[0], X = x, Z = z, Count = count });
            }
            return list;
        }

        // Today's repeated troubles, a few at most
        private static string TroubleText(ZDO zdo)
        {
            // Nothing is shown from another day's list.
            if (zdo.GetInt(TroubleDayKey, -1) != Today()) return "";
            // Only troubles seen at least twice are shown, at most three, in stored order, which
            // is highest count first.
            List<Trouble> list = ParseTrouble(zdo.GetString(TroubleKey, "")).Where(t => t.Count >= 2).Take(3).ToList();
            if (list.Count == 0) return "";
            return "<color=#ffb080>Can't reach today: " +
                   string.Join(" · ", list.Select(t => $"{t.What} at {t.X}, {t.Z} ({t.Count}×)").ToArray()) + "</color>";
        }

        private static string StatsText(ZDO zdo)
        {
            // Counters from an earlier day are not shown.
            if (zdo.GetInt(Keys.StatDay, -1) != Today())
                return "";
            // The words follow the order of the Stat enum and of Keys.Stats, index for index.
            string[] words = { "sorted", "fed", "harvested", "planted", "butchered" };
            List<string> bits = new List<string>();
            for (int i = 0; i < Keys.Stats.Length; i++)
            {
                int n = zdo.GetInt(Keys.Stats[i], 0);
                // Zero counters are left out. N0 adds group separators, so 1234 shows as "1,234"
                // in most cultures.
                if (n > 0) bits.Add($"{n:N0} {words[i]}");
            }
            return bits.Count == 0 ? "" : "Today: " + string.Join(" · ", bits);
        }

        /// <summary>
        /// The number of real Mode values, Sorting through Follow. The mode cycling wraps modulo
        /// this.
        /// </summary>
        public const int ModeCount = 12;
        public const string RpcSetMode = "gs_SetMode";
        public const string RpcSetPriority = "gs_SetTaskPriority";
        public const string RpcSetAllPriorities = "gs_SetAllPriorities";
        public const string RpcSetName = "gs_SetWorkerName";
        public const int MaxNameLength = 20;   // a name goes on a carved marker, not a page
        public const string RpcToggleKind = "gs_ToggleButcherKind";

        // A mode disabled in the configuration reads as Sorting
        public Mode CurrentMode
        {
            get
            {
                // Unset reads 0, which is Sorting.
                Mode m = (Mode)(_nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(Keys.Mode, 0) : 0);
                return ModConfig.ModeAllowed(m) ? m : Mode.Sorting;
            }
        }

        /// <summary>
        /// Trenching is shown as "Landscaping". Sorting and its alias None fall to the default.
        /// </summary>
        public static string ModeName(Mode m)
        {
            switch (m)
            {
                case Mode.Follow: return "Follow";
                case Mode.Trenching: return "Landscaping";
                case Mode.Fishing: return "Fishing";
                case Mode.Mining: return "Mining";
                case Mode.Forestry: return "Forestry";
                case Mode.Crafting: return "Crafting";
                case Mode.Custom: return "Custom";
                case Mode.Husbandry: return "Animal Husbandry";
                case Mode.Farming: return "Farming";
                case Mode.Upkeep: return "Upkeep";
                case Mode.Smelting: return "Smelting";
                default: return "Sorting";
            }
        }

        // Cycled on the workbench, skipping the modes disabled in the configuration
        public static Mode NextMode(Mode m)
        {
            // Steps forward through up to ModeCount candidates and returns the first allowed one.
            // Example: from Follow (11), +1 wraps to Sorting (0). The twelfth candidate is m
            // itself.
            for (int i = 1; i <= ModeCount; i++)
            {
                Mode candidate = (Mode)(((int)m + i) % ModeCount);
                if (ModConfig.ModeAllowed(candidate)) return candidate;
            }

            return Mode.Sorting;
        }

        public void RequestToggleMode() => RequestSetMode(NextMode(CurrentMode));

        public void RequestSetMode(Mode mode)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Choosing Follow first sends the local player's id to follow, then the mode.
            if (mode == Mode.Follow && Player.m_localPlayer)
                _nview.InvokeRPC(RpcSetFollow, Player.m_localPlayer.GetPlayerID());
            _nview.InvokeRPC(RpcSetMode, (int)mode);
        }

        public static Mode PreviousMode(Mode m)
        {
            for (int i = 1; i <= ModeCount; i++)
            {
                // Adds ModeCount before subtracting so the modulo stays non-negative. Example:
                // from Sorting (0) the first candidate is (0+12-1)%12 = 11, Follow.
                Mode candidate = (Mode)(((int)m + ModeCount - i) % ModeCount);
                if (ModConfig.ModeAllowed(candidate)) return candidate;
            }

            return Mode.Sorting;
        }

        /// <summary>
        /// Each mode keeps its own priority string, under "gs_prio_" followed by the mode's number.
        /// </summary>
        private static int PriorityKey(Mode m) => StringExtensionMethods.GetStableHashCode("gs_prio_" + ((int)m));

        public Dictionary<WorkTask, int> Priorities(Mode m)
        {
            // Parsed fresh on every call, so callers may change the returned dictionary.
            if (_nview == null || !_nview.IsValid()) return new Dictionary<WorkTask, int>();
            return WorkTasks.Parse(_nview.GetZDO().GetString(PriorityKey(m), ""));
        }

        // A task outside the mode is off, except in Custom; an unset task takes its default (Custom: off)
        public int Priority(Mode m, WorkTask t)
        {
            // Example: a Smelting task asked about in Farming is 0. In Custom, any task with no
            // stored value is 0.
            if (m != Mode.Custom && WorkTasks.Of(t).Mode != m) return 0;
            // A task not allowed by the configuration is off in every mode.
            if (!WorkTasks.Allowed(t)) return 0;
            // Reads through the parse cache. An unset task in a normal mode gets its default from
            // WorkTasks.
            if (!PrioritiesRead(m).TryGetValue(t, out int p)) return m != Mode.Custom ? WorkTasks.Of(t).Default : 0;
            return p;
        }

        public int Priority(WorkTask t) => Priority(CurrentMode, t);

        /// <summary>
        /// True once any pattern has been stored for that mode, even one written only by
        /// RPC_SetAllPriorities.
        /// </summary>
        public bool PrioritiesSet(Mode m) =>
            _nview != null && _nview.IsValid() && !string.IsNullOrEmpty(_nview.GetZDO().GetString(PriorityKey(m), ""));

        /// <summary>
        /// Scoring is used when the configuration asks for it, or when the current mode has a
        /// stored pattern.
        /// </summary>
        public bool UsesScoring => ModConfig.SmartPriorities.Value || PrioritiesSet(CurrentMode);

        public void RequestSetPriority(Mode m, WorkTask t, int p)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetPriority, (int)m, t.ToString(), p);
        }

        // Writes the mode's whole pattern and marks the task as chosen by hand
        private void RPC_SetPriority(long sender, int mode, string task, int p)
        {
            // A task name that does not parse as WorkTask is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || !Enum.TryParse(task, out WorkTask t)) return;
            Mode m = (Mode)mode;
            Dictionary<WorkTask, int> d = Priorities(m);
            // Every task of the mode is written with its current value before one is changed. The
            // stored pattern then lists all of them, not just the one set.
            foreach (WorkTasks.Info i in WorkTasks.ForMode(m))
                if (!d.ContainsKey(i.Task)) d[i.Task] = Priority(m, i.Task);
            // Clamped to 0 (off) through WorkTasks.Lowest.
            d[t] = Mathf.Clamp(p, 0, WorkTasks.Lowest);
            _nview.GetZDO().Set(PriorityKey(m), WorkTasks.Format(d));
            HashSet<WorkTask> manual = ManualTasks(m);
            // The manual list is written only when the task was not already in it.
            if (manual.Add(t))
                _nview.GetZDO().Set(ManualKey(m), string.Join(";", manual.Select(x => x.ToString()).ToArray()));
        }

        // A whole pattern in one move
        public void RequestSetAllPriorities(Mode m, int p)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetAllPriorities, (int)m, p);
        }

        private void RPC_SetAllPriorities(long sender, int mode, int p)
        {
            // A fresh pattern replaces the stored one, so tasks outside WorkTasks.ForMode are
            // dropped from it.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Mode m = (Mode)mode;
            Dictionary<WorkTask, int> d = new Dictionary<WorkTask, int>();
            foreach (WorkTasks.Info i in WorkTasks.ForMode(m))
                d[i.Task] = Mathf.Clamp(p, 0, WorkTasks.Lowest);
            _nview.GetZDO().Set(PriorityKey(m), WorkTasks.Format(d));
            // Clearing the manual list means no task of this mode counts as chosen by hand
            // afterwards.
            _nview.GetZDO().Set(ManualKey(m), "");
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: every {m} task set to {(p == 0 ? "off" : p.ToString())}");
        }

        /// <summary>
        /// Each mode keeps its own ';'-separated list of tasks set by hand, under "gs_prio_manual_"
        /// followed by the mode's number.
        /// </summary>
        private static int ManualKey(Mode m) => StringExtensionMethods.GetStableHashCode("gs_prio_manual_" + ((int)m));

        /// <summary>
        /// Parsed fresh each call for editing. ManualRead gives the cached copy for reading.
        /// </summary>
        private HashSet<WorkTask> ManualTasks(Mode m)
        {
            HashSet<WorkTask> s = new HashSet<WorkTask>();
            if (_nview == null || !_nview.IsValid()) return s;
            foreach (string part in _nview.GetZDO().GetString(ManualKey(m), "").Split(';'))
                if (Enum.TryParse(part, out WorkTask t)) s.Add(t);
            return s;
        }

        // On and chosen by hand in the current mode
        public bool ChosenByHand(WorkTask t) => Priority(t) > 0 && ManualRead(CurrentMode).Contains(t);

        // On its first use, Custom copies the tasks of the mode it left
        private void SeedCustom(Mode from)
        {
            // Runs only while Custom has no pattern. RPC_SetMode calls it before switching, so
            // "from" is the mode being left. Its tasks keep their current priorities and every
            // other task is set to 0.
            if (!string.IsNullOrEmpty(_nview.GetZDO().GetString(PriorityKey(Mode.Custom), "")))
                return;
            Dictionary<WorkTask, int> d = new Dictionary<WorkTask, int>();
            foreach (WorkTasks.Info i in WorkTasks.All)
                d[i.Task] = i.Mode == from ? Priority(from, i.Task) : 0;
            _nview.GetZDO().Set(PriorityKey(Mode.Custom), WorkTasks.Format(d));
        }

        // The worker's given name, "Peltedex" until one is set.
        public string WorkerName
        {
            get
            {
                // An empty or unset name falls back to the default name below.
                string n = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(Keys.WorkerName, "") : "";
                return string.IsNullOrEmpty(n) ? "Peltedex" : n;
            }
        }

        // Calls the worker back to the nest. Not loaded anywhere near a player: he is moved home directly;
        // otherwise the game that owns him is asked.
        public bool RequestCallHome()
        {
            // Finds the worker by link, or else by nest id. When neither this game nor any other
            // peer within 100 m has him loaded, this game takes his ZDO and moves it to the spawn
            // spot. Otherwise "gs_CallHome" goes to his owner. Returns false only when nothing
            // could be sent or found.
            if (ZRoutedRpc.instance == null) return false;
            ZDOID link = WorkerId;
            ZDO zdo = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
            if (zdo == null) zdo = FindWorkerZdo();
            Plugin.Log.LogInfo(
                $"Station {_nview.GetZDO().m_uid}: call home: link {link}, found {(zdo == null ? "no" : zdo.m_uid.ToString())}");

            if (zdo == null) return false;

            link = zdo.m_uid;
            bool loaded = ZNetScene.instance && ZNetScene.instance.FindInstance(zdo);
            long owner = zdo.GetOwner();
            // Peers count as near by their reference position, not their player. This game's own
            // peer entry is left out.
            bool near = ZNet.instance.GetPeers().Any(p =>
                p != null && p.m_uid != ZDOMan.GetSessionID() && Vector3.Distance(p.m_refPos, zdo.GetPosition()) < 100f);
            if (!loaded && !near)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(SpawnPosition);
                Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {WorkerName} called home from afar (not loaded); moved to the nest");
                return true;
            }
            // The same rule as in Tick: an unowned worker, or one whose owner has left, is taken
            // over before the RPC is routed.
            if (owner == 0 || owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) == null)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                owner = ZDOMan.GetSessionID();
            }

            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: call home sent to {owner} (loaded here {loaded}, another player near {near})");
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, link, "gs_CallHome");
            return true;
        }

        // The link is lost: look for a worker of any model that carries this nest's id
        private ZDO FindWorkerZdo()
        {
            // Collects the ZDOs of every registered worker model, or of the default id when no
            // models are registered.
            List<ZDO> found = new List<ZDO>();
            foreach (string id in WorkerRegistration.Models.Select(m => m.Id).DefaultIfEmpty("gs_worker"))
            {
                int index = 0;
                // The iterative call adds a batch each time and returns true once the scan is
                // complete, so the empty loop runs it to the end.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(id, found, ref index)) { }
            }
            // Returns the first valid ZDO whose stored nest id matches this nest's.
            return found.FirstOrDefault(z => z != null && z.IsValid() && z.GetLong(Keys.NestId, 0L) == NestId);
        }

        public void RequestSetName(string name)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // A null name is sent as empty, which clears the name.
            _nview.InvokeRPC(RpcSetName, name ?? "");
        }

        // Trimmed and cut to length where the nest's ZDO lives
        private void RPC_SetName(long sender, string name)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            // Trimmed, then cut to 20 characters. An empty result makes WorkerName show the
            // default again.
            name = (name ?? "").Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            _nview.GetZDO().Set(Keys.WorkerName, name);
        }

        // What the nest butchers
        public HashSet<string> ButcherKinds
        {
            get
            {
                // A comma-separated list of kinds; empty parts are dropped. Each read builds a new
                // set, so callers may change it freely.
                HashSet<string> s = new HashSet<string>();
                if (_nview == null || !_nview.IsValid()) return s;
                foreach (string k in _nview.GetZDO().GetString(Keys.ButcherKinds, "").Split(','))
                    if (k.Length > 0) s.Add(k);
                return s;
            }
        }

        // The master switch off means none
        public bool Butchers(string kind) => ModConfig.Butchering.Value && kind != null && ButcherKinds.Contains(kind);

        public void RequestToggleKind(string kind)
        {
            if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(kind)) return;
            _nview.InvokeRPC(RpcToggleKind, kind);
        }

        private void RPC_ToggleKind(long sender, string kind)
        {
            if (!_nview.IsValid() || !_nview.IsOwner() || string.IsNullOrEmpty(kind)) return;
            HashSet<string> s = ButcherKinds;
            // One RPC toggles: Remove returns false when the kind was absent, and then it is
            // added.
            if (!s.Remove(kind)) s.Add(kind);
            _nview.GetZDO().Set(Keys.ButcherKinds, string.Join(",", s.ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: butchering {(s.Contains(kind) ? "on" : "off")} for {kind}");
        }

        public static string KindName(string kind)
        {
            // Falls back to the raw kind when there is no scene, no prefab or no Character on it.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(kind) : null;
            Character c = prefab ? prefab.GetComponent<Character>() : null;
            return c ? Localization.instance.Localize(c.m_name) : kind;
        }

        // The nearest husbandry (or Custom) nest whose range covers the spot
        public static SorterStation HusbandryNestFor(Vector3 at)
        {
            // Each nest is checked against its own radius in 3D. The closest covering nest wins,
            // or null when none covers the spot.
            return All.Where(s => s && (s.CurrentMode == Mode.Husbandry || s.CurrentMode == Mode.Custom) &&
                                  Vector3.Distance(s.transform.position, at) <= s.Radius)
                      .OrderBy(s => Vector3.Distance(s.transform.position, at))
                      .FirstOrDefault();
        }

        private void RPC_SetMode(long sender, int mode)
        {
            // Owner only. A mode turned off in the configuration is refused.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            if (!ModConfig.ModeAllowed((Mode)mode)) return;   // off in the configuration
            // Custom copies the mode being left, and only the first time.
            if (mode == (int)Mode.Custom) SeedCustom(CurrentMode);
            // Leaving Follow sets the world's home key for this nest. Choosing Follow removes it.
            if (CurrentMode == Mode.Follow && mode != (int)Mode.Follow) LeaveFollow();
            if (mode == (int)Mode.Follow && ZoneSystem.instance) ZoneSystem.instance.RemoveGlobalKey(HomeKey(NestId));
            // The mode before Follow is kept only when switching into Follow, so picking Follow
            // again keeps the earlier mode.
            if (mode == (int)Mode.Follow && CurrentMode != Mode.Follow) _nview.GetZDO().Set(PrevModeKey, (int)CurrentMode);
            _nview.GetZDO().Set(Keys.Mode, mode);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: mode {ModeName((Mode)mode)}");
        }

        /// <summary>
        /// Game time in ticks, ten million per second. It needs ZNet to exist.
        /// </summary>
        private static long Now() => ZNet.instance.GetTime().Ticks;

        public const string RpcSetFishLimit = "gs_SetFishLimit";
        /// <summary>
        /// The single key fish limits are stored under. RPC_SetFishLimit accepts no other.
        /// </summary>
        public const string AllFish = "Fish";
        /// <summary>
        /// The rows a limit table shows for fish: the single shared entry.
        /// </summary>
        public static readonly string[] FishLimitRows = { "Fish" };
        /// <summary>
        /// Holds "Fish=limit". Other keys in it are not written by this class.
        /// </summary>
        private static readonly int FishLimitsKey = StringExtensionMethods.GetStableHashCode("gs_fish_limits");
        /// <summary>
        /// Cached list of fish item names, filled on the first read after ObjectDB exists.
        /// </summary>
        private static string[] _fishKinds;

        /// <summary>
        /// Adds the stock of every fish item plus two raw fish items, each counted by StockOf.
        /// </summary>
        public int AllFishStock() => FishKinds.Concat(new[] { "FishRaw", "FishAnglerRaw" }).Sum(f => StockOf(f));

        // The fish items this world has, shortest name first
        public static string[] FishKinds
        {
            get
            {
                // Before ObjectDB exists this returns an empty array without caching, so a later
                // read scans again.
                if (_fishKinds != null || !ObjectDB.instance) return _fishKinds ?? new string[0];
                // Items that carry a Fish component, sorted by name length, then by name.
                _fishKinds = ObjectDB.instance.m_items.Where(g => g && g.GetComponent<Fish>())
                    .Select(g => g.name).OrderBy(n => n.Length).ThenBy(n => n).ToArray();
                Plugin.Log.LogInfo("Fish: " + string.Join(", ", _fishKinds));
                return _fishKinds;
            }
        }

        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> FishLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(FishLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives the configuration's fish limit.
        /// </summary>
        public int FishLimit(string fish) => LimitMap(FishLimitsKey).TryGetValue(fish, out int n) ? n : ModConfig.FishLimit.Value;

        public void RequestSetFishLimit(string fish, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetFishLimit, fish, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetFishLimit(long sender, string fish, int limit)
        {
            // Only the shared AllFish key is accepted.
            if (!_nview.IsValid() || !_nview.IsOwner() || fish != AllFish) return;
            Dictionary<string, int> d = FishLimits();
            d[fish] = Mathf.Clamp(limit, 0, NoMachineLimit);
            _nview.GetZDO().Set(FishLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: fish limit {fish} = {d[fish]}");
        }

        /// <summary>
        /// The flatten radius ranges from 4 to 40 m, defaults to 10 and moves in 2 m steps.
        /// </summary>
        public const float MinFlattenRadius = 4f;
        public const float DefaultFlattenRadius = 10f;
        public const float MaxFlattenRadius = 40f;
        public const float FlattenStep = 2f;
        public const string RpcSetFlattenRadius = "gs_SetFlattenRadius";
        public const string RpcFlattenProgress = "gs_FlattenProgress";
        private GameObject _flattenMarker;
        private static readonly int FlattenRadiusKey = StringExtensionMethods.GetStableHashCode("gs_flatten_radius");

        /// <summary>
        /// This game's own copy. It is set only by the broadcast progress RPC and is not saved in
        /// the ZDO.
        /// </summary>
        public string FlattenProgressText { get; private set; } = "";

        public float FlattenRadius
        {
            get
            {
                float r = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(FlattenRadiusKey, 0f) : 0f;
                // Unset (0) gives the 10 m default, then the result is clamped to 4..40.
                return Mathf.Clamp(r > 0f ? r : DefaultFlattenRadius, MinFlattenRadius, MaxFlattenRadius);
            }
        }

        /// <summary>
        /// The height the ground is levelled to is the nest's own height.
        /// </summary>
        public float FlattenHeight => transform.position.y;

        public void RequestSetFlattenRadius(float r)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetFlattenRadius, Mathf.Clamp(r, MinFlattenRadius, MaxFlattenRadius));
        }

        // A new radius starts a new undo run
        private void RPC_SetFlattenRadius(long sender, float r)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            // Snapped to 2 m steps. Mathf.Round sends .5 to the even integer, so 9 gives 8 and 11
            // gives 12.
            r = Mathf.Clamp(Mathf.Round(r / FlattenStep) * FlattenStep, MinFlattenRadius, MaxFlattenRadius);
            _nview.GetZDO().Set(FlattenRadiusKey, r);
            // This flag lives only in this game's memory. The next flatten note on the owner opens
            // a new undo run.
            _newFlattenRun = true;
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: flatten radius {r:0} m");
        }

        public void ReportFlatten(int done, int total)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Sent to every game, so each can show the progress in its hover text.
            _nview.InvokeRPC(ZNetView.Everybody, RpcFlattenProgress, done, total);
        }

        private void RPC_FlattenProgress(long sender, int done, int total)
        {
            // Integer percentage. Example: 30 of 120 shows "30 of 120 spots (25%)". A total of 0
            // or less clears the text.
            FlattenProgressText = total <= 0 ? "" : done >= total ? $"Flattened: all {total} spots, {FlattenRadius:0} m round"
                : $"Flattening: {done} of {total} spots ({100 * done / total}%)";
        }

        public bool FlattenShown => _flattenMarker && _flattenMarker.activeSelf;

        // The flatten circle, drawn with the ward's circle projector
        public void ToggleFlattenCircle()
        {
            // The first call builds the marker. Later calls only toggle it.
            if (_flattenMarker) { _flattenMarker.SetActive(!_flattenMarker.activeSelf); return; }
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            CircleProjector projector = prefab ? prefab.GetComponent<PrivateArea>()?.m_areaMarker : null;
            // With no ward prefab or projector, nothing is built and the next call tries again.
            if (!projector) return;
            _flattenMarker = new GameObject("gs_flatten");
            _flattenMarker.transform.SetParent(transform, false);
            CircleProjector c = _flattenMarker.AddComponent<CircleProjector>();
            // Orange tint. The range circle keeps RangeTint's own colour.
            _flattenMarker.AddComponent<RangeTint>().m_color = new Color(1f, 0.7f, 0.2f, 1f);
            _flattenMarker.AddComponent<LiftSegments>();
            // Copies the ward circle's prefab, mask and speed, so the new circle draws like it.
            c.m_prefab = projector.m_prefab;
            c.m_mask = projector.m_mask;
            c.m_speed = projector.m_speed;
            RefreshFlattenCircle(FlattenRadius);
        }

        public void RefreshFlattenCircle(float radius)
        {
            CircleProjector c = _flattenMarker ? _flattenMarker.GetComponent<CircleProjector>() : null;
            if (!c) return;
            c.m_radius = radius;
            // About one segment per 1.5 m of circumference, kept to 20..400. Example: radius 10 m
            // gives ceil(41.9) = 42.
            c.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(2 * Mathf.PI * radius / 1.5f), 20, 400);
        }

        private void RegisterFlatten()
        {
            // Registered from Awake. The undo RPCs come last.
            _nview.Register<float>(RpcSetFlattenRadius, RPC_SetFlattenRadius);
            _nview.Register<int, int>(RpcFlattenProgress, RPC_FlattenProgress);
            RegisterFlattenUndo();
        }

        public const string RpcFlattenNote = "gs_FlattenNote";
        public const string RpcFlattenUndo = "gs_FlattenUndo";
        /// <summary>
        /// Only the newest three runs can be undone. Older ones are dropped when a fourth opens.
        /// </summary>
        public const int FlattenRunsKept = 3;
        private const long RunGapTicks = 3000000000L;   // five minutes
        /// <summary>
        /// Set by a radius change, and cleared once RPC_FlattenNote opens a new run.
        /// </summary>
        private bool _newFlattenRun;
        /// <summary>
        /// Byte array written by SaveRuns and read by LoadRuns. Its layout must match on both
        /// sides.
        /// </summary>
        private static readonly int FlattenUndoKey = StringExtensionMethods.GetStableHashCode("gs_flatten_undo");

        // The undo runs, kept in the nest's ZDO as bytes:
        //   run count, then per run: last time, point count, then hx, hz, index, level, smooth, modified per point
        private List<Run> LoadRuns()
        {
            // A missing or empty array means no runs.
            List<Run> runs = new List<Run>();
            byte[] data = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetByteArray(FlattenUndoKey, null) : null;
            if (data == null || data.Length == 0) return runs;
            ZPackage pkg = new ZPackage(data);
            int count = pkg.ReadInt();
            for (int r = 0; r < count; r++)
            {
                Run run = new Run { Last = pkg.ReadLong() };
                int points = pkg.ReadInt();
                for (int i = 0; i < points; i++)
                    run.Points.Add(new GroundPoint { Hx = pkg.ReadInt(), Hz = pkg.ReadInt(), Index = pkg.ReadInt(), Level = pkg.ReadSingle(),
                        Smooth = pkg.ReadSingle(), Modified = pkg.ReadBool() });
                runs.Add(run);
            }
            return runs;
        }

        private void SaveRuns(List<Run> runs)
        {
            // The whole list is written again on each save. The field order must match LoadRuns.
            ZPackage pkg = new ZPackage();
            pkg.Write(runs.Count);
            foreach (Run run in runs)
            {
                pkg.Write(run.Last);
                pkg.Write(run.Points.Count);
                foreach (GroundPoint p in run.Points) { pkg.Write(p.Hx); pkg.Write(p.Hz); pkg.Write(p.Index); pkg.Write(p.Level); pkg.Write(p.Smooth); pkg.Write(p.Modified); }
            }
            _nview.GetZDO().Set(FlattenUndoKey, pkg.GetArray());
        }

        // How many runs can be undone
        public int FlattenUndoCount
        {
            get
            {
                // Reads only the leading run count. An array shorter than the four bytes of one
                // int counts as none.
                byte[] data = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetByteArray(FlattenUndoKey, null) : null;
                return data != null && data.Length >= 4 ? new ZPackage(data).ReadInt() : 0;
            }
        }

        // The ground points as they were before the worker levelled them, sent to the nest's owner
        public void NoteFlatten(List<GroundPoint> points)
        {
            // Points go to the owner as a count followed by six fields each, the same order
            // RPC_FlattenNote reads. An empty list is not sent.
            if (_nview == null || !_nview.IsValid() || points.Count == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(points.Count);
            foreach (GroundPoint p in points) { pkg.Write(p.Hx); pkg.Write(p.Hz); pkg.Write(p.Index); pkg.Write(p.Level); pkg.Write(p.Smooth); pkg.Write(p.Modified); }
            _nview.InvokeRPC(RpcFlattenNote, pkg);
        }

        private void RPC_FlattenNote(long sender, ZPackage pkg)
        {
            // Owner only. The package is read in the order NoteFlatten wrote it.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            int n = pkg.ReadInt();
            List<GroundPoint> sent = new List<GroundPoint>();
            for (int i = 0; i < n; i++) sent.Add(new GroundPoint { Hx = pkg.ReadInt(), Hz = pkg.ReadInt(), Index = pkg.ReadInt(), Level = pkg.ReadSingle(),
                Smooth = pkg.ReadSingle(), Modified = pkg.ReadBool() });

            List<Run> runs = LoadRuns();
            long now = Now();
            Run run = runs.LastOrDefault();
            // A new run opens after a radius change or a long pause; only the last few are kept
            if (run == null || _newFlattenRun || now - run.Last > RunGapTicks) { run = new Run(); runs.Add(run); _newFlattenRun = false; while (runs.Count > FlattenRunsKept) runs.RemoveAt(0); }
            run.Last = now;
            // A point keeps the state it had before its first change in the run
            HashSet<long> seen = new HashSet<long>(run.Points.Select(Key));
            // A point noted again keeps the state saved first. Undo then gives the ground from
            // before the run, not from between two passes.
            foreach (GroundPoint p in sent) if (seen.Add(Key(p))) run.Points.Add(p);
            SaveRuns(runs);
        }

        /// <summary>
        /// Packs the low 20 bits of Hx from bit 44 up, the low 20 bits of Hz from bit 24 up, and
        /// XORs in the index. Example: Hx 64, Hz 0, index 5 gives (64&lt;&lt;44)^5.
        /// </summary>
        private static long Key(GroundPoint p) => ((long)(p.Hx & 0xFFFFF) << 44) ^ ((long)(p.Hz & 0xFFFFF) << 24) ^ p.Index;

        public void RequestFlattenUndo()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcFlattenUndo);
        }

        // Puts the last run's ground back and switches flattening off
        private void RPC_FlattenUndo(long sender)
        {
            // Owner only. With no stored run there is nothing to undo.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            List<Run> runs = LoadRuns();
            if (runs.Count == 0) return;
            Run last = runs[runs.Count - 1];
            // The run is removed and saved before any ground changes, so it is taken off the list
            // once, however many points are then restored.
            runs.RemoveAt(runs.Count - 1);
            SaveRuns(runs);

            // The handler is called directly, since this game is already the owner. It turns
            // flattening off in the current mode and marks it as set by hand.
            RPC_SetPriority(0, (int)CurrentMode, WorkTask.Flatten.ToString(), 0);

            int restored = 0, skipped = 0;
            // Points are grouped by the heightmap position they were saved with.
            foreach (var grp in last.Points.GroupBy(p => new Vector2Int(p.Hx, p.Hz)))
            {
                Heightmap hm = Heightmap.FindHeightmap(new Vector3(grp.Key.x, 0, grp.Key.y));
                // A group is skipped when the heightmap found is not at exactly that position or
                // its terrain data is not ready. Those points count as not loaded in the log.
                if (!hm || Mathf.RoundToInt(hm.transform.position.x) != grp.Key.x ||
                    Mathf.RoundToInt(hm.transform.position.z) != grp.Key.y) { skipped += grp.Count(); continue; }
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (!comp || !comp.m_initialized) { skipped += grp.Count(); continue; }
                // The terrain data is claimed first, so the changed deltas can be saved.
                if (!comp.m_nview.IsOwner()) comp.m_nview.ClaimOwnership();
                foreach (GroundPoint p in grp)
                {
                    // An index outside the delta arrays is skipped.
                    if (p.Index < 0 || p.Index >= comp.m_levelDelta.Length) continue;
                    comp.m_levelDelta[p.Index] = p.Level;
                    comp.m_smoothDelta[p.Index] = p.Smooth;
                    comp.m_modifiedHeight[p.Index] = p.Modified;
                    restored++;
                }
                // After writing, the terrain is saved, the heightmap rebuilt, and the grass over
                // its area reset.
                comp.Save(false);
                hm.Poke(1, false);
                if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(hm.transform.position, hm.m_width * hm.m_scale);
            }
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: flatten undone, {restored} ground points back as they were" +
                $"{(skipped > 0 ? $", {skipped} not loaded" : "")}; {runs.Count} more can be undone");
        }

        private void RegisterFlattenUndo()
        {
            _nview.Register<ZPackage>(RpcFlattenNote, RPC_FlattenNote);
            _nview.Register(RpcFlattenUndo, RPC_FlattenUndo);
        }

        public const string RpcSetFollow = "gs_SetFollow";
        /// <summary>
        /// Player id of the player a Follow worker goes with. 0 means unset.
        /// </summary>
        private static readonly int FollowPlayerKey = StringExtensionMethods.GetStableHashCode("gs_follow_player");
        /// <summary>
        /// The mode Follow was chosen from. FollowTick returns to it when the worker is sent home.
        /// </summary>
        private static readonly int PrevModeKey = StringExtensionMethods.GetStableHashCode("gs_prev_mode");

        /// <summary>
        /// 0 when unset or the view is not valid.
        /// </summary>
        public long FollowPlayer => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(FollowPlayerKey, 0L) : 0L;

        public string FollowPlayerName
        {
            get
            {
                // Only players loaded in this game are searched. Otherwise a placeholder is shown.
                long id = FollowPlayer;
                foreach (Player p in Player.GetAllPlayers())
                    if (p && p.GetPlayerID() == id) return p.GetPlayerName();
                return "his player";
            }
        }

        // Global keys between the nest and a following worker: home, died with his player, sent home
        public static string HomeKey(long nestId) => "peltedex_fhome_" + nestId;
        public static string DeadKey(long nestId) => "peltedex_fdead_" + nestId;
        public static string DismissKey(long nestId) => "peltedex_fdismiss_" + nestId;

        private void RegisterFollow()
        {
            _nview.Register<long>(RpcSetFollow, RPC_SetFollow);
        }

        private void RPC_SetFollow(long sender, long playerId)
        {
            // Owner only. Player id 0 is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || playerId == 0) return;
            _nview.GetZDO().Set(FollowPlayerKey, playerId);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {WorkerName} follows player {playerId}");
        }

        private void LeaveFollow()
        {
            // Sets this nest's home key in the world. RPC_SetMode removes it the next time Follow
            // is chosen.
            if (ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(HomeKey(NestId));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: Follow off, {WorkerName} called home");
        }

        // True when Follow handled the tick
        private bool FollowTick(ZDO zdo)
        {
            // Returns false outside Follow, so the normal tick goes on.
            if (CurrentMode != Mode.Follow) return false;
            ZoneSystem zones = ZoneSystem.instance;
            // A dismiss key ends Follow: it is removed and the earlier mode restored. Follow
            // itself, or a mode turned off, becomes Sorting.
            if (zones && zones.GetGlobalKey(DismissKey(NestId)))
            {
                zones.RemoveGlobalKey(DismissKey(NestId));
                Mode back = (Mode)zdo.GetInt(PrevModeKey, 0);
                if (back == Mode.Follow || !ModConfig.ModeAllowed(back)) back = Mode.Sorting;
                Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} sent home; back to {ModeName(back)}");
                // Called directly as owner. The mode change also sets the home key through
                // LeaveFollow.
                RPC_SetMode(0, (int)back);
                return true;
            }
            // An unlinked Follow worker is left to the normal respawn path in Tick.
            if (Keys.GetLink(zdo).IsNone()) return false;
            // A dead key means he died with his player. It is removed and the respawn timer
            // starts.
            if (zones && zones.GetGlobalKey(DeadKey(NestId)))
            {
                zones.RemoveGlobalKey(DeadKey(NestId));
                Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} died with his player, respawn in {ModConfig.RespawnSeconds.Value}s");
                MarkDead(zdo);
            }
            // Any other linked case ends the tick here, so the ownership check in Tick does not
            // run in Follow mode.
            return true;
        }

        public const string RpcSetForageLimit = "gs_SetForageLimit";
        /// <summary>
        /// Cached list of forage items, filled on the first read after the scene exists.
        /// </summary>
        private static string[] _forageFoods;
        private static readonly int ForageLimitsKey = StringExtensionMethods.GetStableHashCode("gs_forage_limits");
        /// <summary>
        /// These always come first, and they are what the list returns before the scene exists.
        /// </summary>
        private static readonly string[] BaseForageFoods = { "Mushroom", "MushroomYellow", "Raspberry", "Blueberries", "Cloudberry", "MushroomSmokePuff", "Dandelion", "Thistle", "Fiddleheadfern", "Flint" };
        /// <summary>
        /// Kept out of the items found by scanning.
        /// </summary>
        private static readonly HashSet<string> NotForaged = new HashSet<string> { "RoyalJelly", "GlowWorm", "VoltureEgg" };

        // The base list plus every wild pickable food on this world that isn't a crop
        public static string[] ForageFoods
        {
            get
            {
                // Once built, the list is kept for the session. Before the scene exists only the
                // base list is returned, without caching.
                if (_forageFoods != null || !ZNetScene.instance) return _forageFoods ?? BaseForageFoods;
                List<string> foods = BaseForageFoods.ToList();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Pickable pickable = prefab ? prefab.GetComponent<Pickable>() : null;
                    // Skips pickables with no item, prefabs whose name contains "Random", and
                    // grown crops known to CropBook.
                    if (!pickable || !pickable.m_itemPrefab || prefab.name.Contains("Random") || CropBook.ByGrown(prefab.name) != null) continue;
                    ItemDrop drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                    string item = pickable.m_itemPrefab.name;
                    // Adds items with a food value, not yet listed, not excluded and not the
                    // produce of any crop.
                    if (drop && drop.m_itemData.m_shared.m_food > 0f && !foods.Contains(item) && !NotForaged.Contains(item) &&
                        !CropBook.All.Any(s => s.Produce == item))
                        foods.Add(item);
                }
                _forageFoods = foods.ToArray();
                Plugin.Log.LogInfo("Foraging: " + string.Join(", ", _forageFoods));
                return _forageFoods;
            }
        }

        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> ForageLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(ForageLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives the configuration's forage limit.
        /// </summary>
        public int ForageLimit(string item) =>
            LimitMap(ForageLimitsKey).TryGetValue(item, out int n) ? n : ModConfig.ForageLimit.Value;

        public void RequestSetForageLimit(string item, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetForageLimit, item, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetForageLimit(long sender, string item, int limit)
        {
            // Only names in ForageFoods are accepted.
            if (!_nview.IsValid() || !_nview.IsOwner() || !ForageFoods.Contains(item)) return;
            Dictionary<string, int> d = ForageLimits();
            d[item] = Mathf.Clamp(limit, 0, NoMachineLimit);
            _nview.GetZDO().Set(ForageLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: forage limit {item} = {d[item]}");
        }

        // What the heaters in range burn
        public string[] HeaterFuels() =>
            SmelterIndex.Near(transform.position, Radius).Where(SmelterIndex.IsHeater).Select(SmelterIndex.FuelPrefab)
                .Where(f => f != null).Distinct().OrderBy(f => f).ToArray();

        public const string RpcSetHeaterReserve = "gs_SetHeaterReserve";
        /// <summary>
        /// Holds "fuel=reserve;...".
        /// </summary>
        private static readonly int HeaterReserveKey = StringExtensionMethods.GetStableHashCode("gs_heater_reserve");

        /// <summary>
        /// The default reserve for FrostFuel. Every other fuel defaults to 0.
        /// </summary>
        public const int IceReserve = 50;
        public const string FrostFuel = "Ice";
        /// <summary>
        /// Parsed fresh on every call. HeaterReserve reads through it too, not through the cache.
        /// </summary>
        private Dictionary<string, int> HeaterReserves()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(HeaterReserveKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives 50 for Ice and 0 for any other fuel.
        /// </summary>
        public int HeaterReserve(string fuel) => HeaterReserves().TryGetValue(fuel, out int n) ? n : DefaultReserve(fuel);
        private static int DefaultReserve(string fuel) => fuel == FrostFuel ? IceReserve : 0;

        public void RequestSetHeaterReserve(string fuel, int amount)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetHeaterReserve, fuel, Mathf.Clamp(amount, 0, NoMachineLimit));
        }

        private void RPC_SetHeaterReserve(long sender, string fuel, int amount)
        {
            // Any fuel name is accepted here, with no list check.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Dictionary<string, int> d = HeaterReserves();
            d[fuel] = Mathf.Clamp(amount, 0, NoMachineLimit);
            _nview.GetZDO().Set(HeaterReserveKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: heater reserve {fuel} = {d[fuel]}");
        }

        public const string RpcSetHeaterFill = "gs_SetHeaterFill";
        /// <summary>
        /// Holds "fuel=fill;...". HeaterFill falls back to the heaters' own size when a fuel has no
        /// entry.
        /// </summary>
        private static readonly int HeaterFillKey = StringExtensionMethods.GetStableHashCode("gs_heater_fill");
        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> HeaterFills()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(HeaterFillKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        public int HeaterFillSet(string fuel) =>
            LimitMap(HeaterFillKey).TryGetValue(fuel, out int n) ? n : -1;    // -1: never set

        // Unset: as full as the largest heater with that fuel takes
        public int HeaterFill(string fuel)
        {
            // Without a stored value, this uses the largest fuel capacity among heaters in range
            // burning that fuel. Example: two heaters holding 10 and 20 give 20, and none gives 0.
            int set = HeaterFillSet(fuel);
            if (set >= 0) return set;
            List<Smelter> have = SmelterIndex.Near(transform.position, Radius)
                .Where(s => SmelterIndex.IsHeater(s) && SmelterIndex.FuelPrefab(s) == fuel).ToList();
            return have.Count == 0 ? 0 : have.Max(s => s.m_maxFuel);
        }

        public void RequestSetHeaterFill(string fuel, int amount)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetHeaterFill, fuel, Mathf.Clamp(amount, 0, NoMachineLimit));
        }

        private void RPC_SetHeaterFill(long sender, string fuel, int amount)
        {
            // Any fuel name is accepted. The value is clamped to 0..NoMachineLimit.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Dictionary<string, int> d = HeaterFills();
            d[fuel] = Mathf.Clamp(amount, 0, NoMachineLimit);
            _nview.GetZDO().Set(HeaterFillKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: heaters with {fuel} filled to {d[fuel]}");
        }

        /// <summary>
        /// Distance in metres within which an enemy holds back the respawn.
        /// </summary>
        private const float HoldRange = 30f;
        /// <summary>
        /// Time.time before which no new hold note is logged.
        /// </summary>
        private float _nextHoldNote;

        // An enemy near the nest holds the respawn back; noted in the log every half minute
        private bool HostileNear()
        {
            // An enemy is any living, untamed, non-player character with MonsterAI within 30 m
            // (3D) that CanHurt accepts.
            Character enemy = Character.GetAllCharacters().FirstOrDefault(c =>
                c && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && c.GetBaseAI() is MonsterAI &&
                Vector3.Distance(c.transform.position, transform.position) <= HoldRange && CanHurt(c));
            if (!enemy) return false;
            // The log line is limited to once every 30 seconds of real time. The answer itself is
            // worked out every call.
            if (Time.time >= _nextHoldNote)
            {
                _nextHoldNote = Time.time + 30f;
                Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {WorkerName} waits to come back: {Utils.GetPrefabName(enemy.gameObject)} ({enemy.GetFaction()}) {Vector3.Distance(enemy.transform.position, transform.position):0} m from the nest");
            }
            return true;
        }

        // Whether a creature is a threat: not friendly factions, not a calm dverger, armed, and visible
        internal static bool CanHurt(Character c)
        {
            // One named prefab never counts. After it: friendly and training factions, calm
            // dverger, unarmed humanoids and creatures with nothing visible.
            if (Utils.GetPrefabName(c.gameObject) == "ShadowPerson") return false;
            Character.Faction faction = c.GetFaction();
            if (faction == Character.Faction.Players || faction == Character.Faction.AnimalsVeg ||
                faction == Character.Faction.PlayerSpawned || faction == Character.Faction.TrainingDummy) return false;
            if (faction == Character.Faction.Dverger && !c.GetBaseAI().IsAggravated()) return false;
            // A humanoid counts as unarmed when its default items, random weapons and random sets
            // hold no item.
            if (c is Humanoid h && !h.m_defaultItems.Any(i => i) && !h.m_randomWeapon.Any(i => i) &&
                !h.m_randomSets.Any(s => s != null && s.m_items.Any(i => i))) return false;
            // It needs at least one enabled renderer, active in the hierarchy and not a particle
            // renderer.
            return c.GetComponentsInChildren<Renderer>().Any(r => r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer));
        }

        /// <summary>
        /// A thing more than 25 m beyond the nearest nest's edge gets no range note.
        /// </summary>
        private const float RangeNoteMargin = 25f;
        /// <summary>
        /// One cache entry is shared by the whole game: the instance id of the thing last asked
        /// about.
        /// </summary>
        private static int _noteFor;
        /// <summary>
        /// Time.time until which the cached note is reused.
        /// </summary>
        private static float _noteUntil;
        /// <summary>
        /// The cached hover line.
        /// </summary>
        private static string _note = "";

        // A hover line for a thing the workers tend; computed at most twice a second per thing
        public static string HoverNote(Component thing, IList<WorkTask> tasks)
        {
            // The same thing within half a second gets the cached line. Looking at another thing
            // replaces the cache.
            if (!thing) return "";
            int id = thing.GetInstanceID();
            if (id == _noteFor && Time.time < _noteUntil) return _note;
            _noteFor = id;
            _noteUntil = Time.time + 0.5f;
            _note = Note(thing.transform.position, tasks);
            return _note;
        }

        private static string Note(Vector3 at, IList<WorkTask> tasks)
        {
            // Only nests with at least one of the given tasks switched on count.
            List<SorterStation> works = All.Where(s =>
                s && tasks.Any(t => s.Priority(t) > 0)).ToList();
            if (works.Count == 0) return "";
            // A covering nest with a trouble within 3 m of the thing reports it first.
            foreach (SorterStation s in works.Where(w => Flat(w.transform.position, at) <= w.Radius))
            {
                Trouble trouble = s.TroubleAt(at);
                if (trouble != null) return $"{s.WorkerName} couldn't get to this {trouble.Count}× today: check the way to it is clear";
            }
            // Covered with no trouble gives no note.
            if (works.Any(w => Flat(w.transform.position, at) <= w.Radius)) return "";
            // Picks the nest whose edge is nearest, by distance minus radius, not the nearest
            // centre.
            SorterStation near = works.OrderBy(w => Flat(w.transform.position, at) - w.Radius).First();
            float gap = Flat(near.transform.position, at);
            // Example: radius 40 m and the thing 55 m away leaves 15 m beyond the edge, within 25,
            // so the note shows. At 70 m it is 30 beyond, and nothing shows.
            return gap - near.Radius > RangeNoteMargin ? "" :
                $"Outside {near.WorkerName}'s range: {gap:0} m from the nest, its range is {near.Radius:0} m (K window, Range +)";
        }

        /// <summary>
        /// True when any nest with one of the tasks on covers the spot by flat distance.
        /// </summary>
        public static bool InRangeFor(Vector3 at, IList<WorkTask> tasks) =>
            All.Any(s => s && tasks.Any(t => s.Priority(t) > 0) && Flat(s.transform.position, at) <= s.Radius);

        // 2D distance - height doesn't stop a worker working the hill above
        private static float Flat(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Only today's list is searched. The first entry within 3 m on both axes is returned.
        /// </summary>
        private Trouble TroubleAt(Vector3 at)
        {
            if (_nview == null || !_nview.IsValid()) return null;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetInt(TroubleDayKey, -1) != Today()) return null;
            return ParseTrouble(zdo.GetString(TroubleKey, "")).FirstOrDefault(t =>
                Mathf.Abs(t.X - at.x) <= 3f && Mathf.Abs(t.Z - at.z) <= 3f);
        }

        public const string RpcSetIdleSorting = "gs_SetIdleSorting";
        /// <summary>
        /// The stored flag overrides the configuration's default for this nest.
        /// </summary>
        private static readonly int IdleSortingKey = StringExtensionMethods.GetStableHashCode("gs_idle_sort");

        public bool IdleSorting
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetBool(IdleSortingKey, ModConfig.IdleSorting.Value) : ModConfig.IdleSorting.Value; }
        }

        public void RequestSetIdleSorting(bool on)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetIdleSorting, on);
        }

        private void RPC_SetIdleSorting(long sender, bool on)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(IdleSortingKey, on);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: tidy and sort when idle {(on ? "on" : "off")}");
        }

        public const string RpcSetLimits = "gs_SetLimits";

        // Several limits in one RPC: the setter names the handler
        private Dictionary<string, Action<long, string, int>> _limitHandlers;

        /// <summary>
        /// Maps each limit setter's method name to its RPC. RequestSetLimits checks the delegate it
        /// gets against these names. Heater reserve and coal stock are not in it.
        /// </summary>
        private static readonly Dictionary<string, string> _rpcOfSetter = new Dictionary<string, string>
        {
            { nameof(RequestSetForageLimit), RpcSetForageLimit },
            { nameof(RequestSetMachineLimit), RpcSetMachineLimit },
            { nameof(RequestSetHeaterFill), RpcSetHeaterFill },
            { nameof(RequestSetWoodLimit), RpcSetWoodLimit },
            { nameof(RequestSetMineLimit), RpcSetMineLimit },
            { nameof(RequestSetCropLimit), RpcSetCropLimit },
            { nameof(RequestSetFishLimit), RpcSetFishLimit },
        };

        /// <summary>
        /// Built on first use, bound to this nest's own handlers.
        /// </summary>
        private Dictionary<string, Action<long, string, int>> LimitHandlers => _limitHandlers ??
            (_limitHandlers = new Dictionary<string, Action<long, string, int>>
            {
                { RpcSetForageLimit, RPC_SetForageLimit },
                { RpcSetMachineLimit, RPC_SetMachineLimit },
                { RpcSetHeaterFill, RPC_SetHeaterFill },
                { RpcSetWoodLimit, RPC_SetWoodLimit },
                { RpcSetMineLimit, RPC_SetMineLimit },
                { RpcSetCropLimit, RPC_SetCropLimit },
                { RpcSetFishLimit, RPC_SetFishLimit },
            });

        // False when the setter isn't one of this nest's limit setters
        public bool RequestSetLimits(Action<string, int> setter, IEnumerable<KeyValuePair<string, int>> values)
        {
            // The setter must be a delegate bound to this same nest, and its method must be listed
            // above. Otherwise nothing is sent and false is returned.
            if (_nview == null || !_nview.IsValid() || setter == null || setter.Target != this
                || !_rpcOfSetter.TryGetValue(setter.Method.Name, out string rpc)) return false;
            // Packed like the stored limits. Example: the wood setter with
            // (Wood,100),(FineWood,50) sends gs_SetWoodLimit and "Wood=100;FineWood=50".
            string packed = string.Join(";", values.Select(kv => $"{kv.Key}={kv.Value}").ToArray());
            _nview.InvokeRPC(RpcSetLimits, rpc, packed);
            return true;
        }

        private void RPC_SetLimits(long sender, string rpc, string packed)
        {
            // An unknown RPC name is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || !LimitHandlers.TryGetValue(rpc, out Action<long, string, int> h)) return;
            // Each pair goes through the single-limit handler, which checks, clamps and writes the
            // ZDO string again for each pair.
            foreach (KeyValuePair<string, int> kv in ParseLimits(packed)) h(sender, kv.Key, kv.Value);
        }

        public const string RpcSetLocked = "gs_SetLocked";
        private static readonly int LockedKey = StringExtensionMethods.GetStableHashCode("gs_locked");

        /// <summary>
        /// The piece's creator id. 0 when there is no Piece component or no creator.
        /// </summary>
        private long Builder
        {
            get
            {
                Piece p = GetComponent<Piece>();
                return p ? p.GetCreator() : 0;
            }
        }

        /// <summary>
        /// Off unless set.
        /// </summary>
        public bool LockedToBuilder => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(LockedKey, false);

        /// <summary>
        /// A nest without a builder id has no builder, even for a player whose id is 0.
        /// </summary>
        public bool IsBuilder(Player p) => p && Builder != 0 && Builder == p.GetPlayerID();

        // Locked: only the builder may change the settings; a nest without a builder stays open
        public bool CanEdit(Player p) => !LockedToBuilder || IsBuilder(p) || Builder == 0;

        public void RequestSetLocked(bool on)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Only the builder's own game sends the request.
            if (!IsBuilder(Player.m_localPlayer)) return;
            _nview.InvokeRPC(RpcSetLocked, Player.m_localPlayer.GetPlayerID(), on);
        }

        private void RPC_SetLocked(long sender, long playerId, bool on)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            if (playerId != Builder) return;                // only the builder decides his own nest's fate
            _nview.GetZDO().Set(LockedKey, on);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: locked to its builder {(on ? "on" : "off")}");
        }

        // The worker's problem log, kept in the nest's ZDO
        public const string RpcLog = "gs_Log";
        public const string RpcLogFixed = "gs_LogFixed";
        public const string RpcLogClear = "gs_LogClear";
        /// <summary>
        /// At most forty entries are kept, those seen most recently.
        /// </summary>
        private const int LogKept = 40;
        /// <summary>
        /// An entry is live for 180 seconds after it was last seen, unless it is marked fixed.
        /// </summary>
        public const long LogLiveSeconds = 180;
        /// <summary>
        /// Holds "first|last|count|fixed|text;..." with times in ticks.
        /// </summary>
        private static readonly int LogKey = StringExtensionMethods.GetStableHashCode("gs_log");

        private void RegisterLog()
        {
            _nview.Register<string>(RpcLog, RPC_Log);
            _nview.Register<string>(RpcLogFixed, RPC_LogFixed);
            _nview.Register(RpcLogClear, RPC_LogClear);
        }

        public void RequestLog(string text)
        {
            if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(text)) return;
            _nview.InvokeRPC(RpcLog, text);
        }

        /// <summary>
        /// start is matched as a prefix of each entry's key form, not as exact text.
        /// </summary>
        public void RequestLogFixed(string start)
        {
            if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(start)) return;
            _nview.InvokeRPC(RpcLogFixed, start);
        }

        public void RequestLogClear()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcLogClear);
        }

        // The same problem (numbers and brackets aside) updates one line instead of growing the log
        private void RPC_Log(long sender, string text)
        {
            // Owner only. Empty text is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || string.IsNullOrEmpty(text)) return;
            // '|' and ';' are the stored separators and newlines would split a line, so they are
            // replaced first.
            string clean = text.Replace("|", "/").Replace(";", ",").Replace("\n", " ");
            List<LogEntry> list = ParseLog(_nview.GetZDO().GetString(LogKey, ""));
            long now = Now();
            string key = Key(clean);
            // Entries match by key, numbers and bracket contents aside. Example: "No room for 12 X
            // (chest A)" and "No room for 7 X (chest B)" share one entry, which keeps the newer
            // text.
            LogEntry entry = list.FirstOrDefault(x => Key(x.Text) == key);
            if (entry != null) entry.Text = clean;
            if (entry == null)
            {
                entry = new LogEntry { First = now, Text = clean };
                list.Add(entry);
                // Only a new entry is written to the plugin log, so repeats do not flood it.
                Plugin.Log.LogInfo("[" + WorkerName + ", " + ModeName(CurrentMode) + "] " + clean);
            }
            else if (entry.Fixed)
            {
                // A fixed entry seen again is reopened, with its first time and count starting
                // over.
                entry.Fixed = false;
                entry.First = now;
                entry.Count = 0;
            }
            entry.Last = now;
            // Every report bumps the count and the last time, new or old.
            entry.Count++;
            SaveLog(list);
        }

        /// <summary>
        /// Bracketed text becomes "()" first, then each number, with sign and decimal part, becomes
        /// "#". Example: "-3.5 m (at 10,20)" becomes "# m ()".
        /// </summary>
        public static string Key(string text) =>
            Regex.Replace(Regex.Replace(text, @"\([^)]*\)", "()"), @"-?\d+([.,]\d+)?", "#");

        private void RPC_LogFixed(long sender, string start)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            List<LogEntry> list = ParseLog(_nview.GetZDO().GetString(LogKey, ""));
            bool changed = false;
            string key = Key(start);
            // Marks every open entry whose key starts with the key of start. Already fixed entries
            // are left alone.
            foreach (LogEntry e in list.Where(x => !x.Fixed && Key(x.Text).StartsWith(key)))
            {
                e.Fixed = true;
                changed = true;
            }
            // The ZDO is written only when something changed.
            if (changed) SaveLog(list);
        }

        private void RPC_LogClear(long sender)
        {
            // Empties the whole log.
            if (_nview.IsValid() && _nview.IsOwner()) _nview.GetZDO().Set(LogKey, "");
        }

        private void SaveLog(List<LogEntry> list)
        {
            // Keeps the forty newest by last time. Older entries are lost on this save.
            list = list.OrderByDescending(x => x.Last).Take(LogKept).ToList();
            _nview.GetZDO().Set(LogKey, string.Join(";", list.Select(x => $"{x.First}|{x.Last}|{x.Count}|{(x.Fixed ? 1 : 0)}|{x.Text}").ToArray()));
        }

        public List<LogEntry> Log()
        {
            if (_nview == null || !_nview.IsValid()) return new List<LogEntry>();
            // Cached per raw string and sorted newest first. Calls return the same list object
            // until the stored string changes.
            return Parsed(LogKey, raw =>
                ParseLog(raw).OrderByDescending(x => x.Last).ToList());
        }

        private static List<LogEntry> ParseLog(string s)
        {
            List<LogEntry> list = new List<LogEntry>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split(';'))
            {
                // Splits into at most five fields, so the text may hold anything after the fourth
                // '|'.
                string[] f = part.Split(new[] { '|' }, 5);
                if (f.Length == 5 && long.TryParse(f[0], out long first) && long.TryParse(f[1], out long last) && int.TryParse(f[2], out int count))
                    list.Add(new LogEntry { First = first, Last = last, Count = count, Fixed = f[3] == "1", Text = f[4] });
            }
            return list;
        }

        /// <summary>
        /// Live means not fixed and seen within the last 180 seconds.
        /// </summary>
        public bool LogLive(LogEntry e) => !e.Fixed && Now() - e.Last < LogLiveSeconds * TimeSpan.TicksPerSecond;

        public static string Ago(long ticks)
        {
            // Age in seconds from game time. Example: 5400 s is past an hour and under a day, so
            // it shows "1 h ago".
            double s = (Now() - ticks) / (double)TimeSpan.TicksPerSecond;
            if (s < 60) return "just now";
            if (s < 3600) return $"{(int)(s / 60)} min ago";
            if (s < 86400) return $"{(int)(s / 3600)} h ago";
            return $"{(int)(s / 86400)} d ago";
        }

        public const string RpcSetMachineLimit = "gs_SetMachineLimit";
        /// <summary>
        /// The upper clamp for every limit and reserve, and also the "no limit" value for machines.
        /// </summary>
        public const int NoMachineLimit = 10000;
        /// <summary>
        /// Holds "product=limit;...". A product with no entry is unlimited.
        /// </summary>
        private static readonly int MachineLimitsKey = StringExtensionMethods.GetStableHashCode("gs_machine_limits");

        // Mills and other machines: not furnaces, kilns or heaters, and making something
        public static bool Limitable(Smelter s) =>
            s && !SmelterIndex.IsFurnace(s) && !SmelterIndex.IsKiln(s) && !SmelterIndex.IsHeater(s) && Outputs(s).Any();

        /// <summary>
        /// Only conversions with both an input and an output count. Each output prefab name appears
        /// once.
        /// </summary>
        public static IEnumerable<string> Outputs(Smelter s) =>
            s.m_conversion.Where(c => c.m_from && c.m_to).Select(c => c.m_to.gameObject.name).Distinct();

        // What the machines in range make: mills in Farming, fuelled machines in Smelting
        public string[] MachineProducts(Mode mode) =>
            SmelterIndex.Near(transform.position, Radius)
                .Where(s => Limitable(s) && (mode == Mode.Farming ? SmelterIndex.IsMill(s) : mode == Mode.Smelting && SmelterIndex.IsFueled(s)))
                .SelectMany(s => Outputs(s)).Distinct().OrderBy(o => o).ToArray();

        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> MachineLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(MachineLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives NoMachineLimit, so a machine stops only when 10000 of its product are
        /// stocked.
        /// </summary>
        public int MachineLimit(string item) =>
            LimitMap(MachineLimitsKey).TryGetValue(item, out int n) ? n : NoMachineLimit;

        public void RequestSetMachineLimit(string item, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetMachineLimit, item, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetMachineLimit(long sender, string item, int limit)
        {
            // Any product name is accepted.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Dictionary<string, int> d = MachineLimits();
            d[item] = Mathf.Clamp(limit, 0, NoMachineLimit);
            _nview.GetZDO().Set(MachineLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: machine limit {item} = {d[item]}");
        }

        // Every product of the machine is stocked up to its limit
        public bool MachineCapped(Smelter s) =>
            Limitable(s) && Outputs(s).All(o => StockOf(o) >= MachineLimit(o));

        public const string RpcSetMineLimit = "gs_SetMineLimit";
        /// <summary>
        /// Holds "material=limit;...".
        /// </summary>
        private static readonly int MineLimitsKey = StringExtensionMethods.GetStableHashCode("gs_mine_limits");

        /// <summary>
        /// The material list comes from RockIndex. RPC_SetMineLimit accepts only names on it.
        /// </summary>
        public static string[] MineMaterials => RockIndex.MaterialList;

        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> MineLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(MineLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives the configuration's mine limit.
        /// </summary>
        public int MineLimit(string material) =>
            LimitMap(MineLimitsKey).TryGetValue(material, out int n) ? n : ModConfig.MineLimit.Value;

        public void RequestSetMineLimit(string material, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetMineLimit, material, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetMineLimit(long sender, string material, int limit)
        {
            // Only materials on RockIndex's list are accepted.
            if (!_nview.IsValid() || !_nview.IsOwner() || !RockIndex.MaterialList.Contains(material)) return;
            Dictionary<string, int> d = MineLimits();
            d[material] = Mathf.Clamp(limit, 0, NoMachineLimit);
            _nview.GetZDO().Set(MineLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: mine limit {material} = {d[material]}");
        }

        public const string RpcSetModel = "gs_SetModel";
        /// <summary>
        /// Holds the chosen worker model's id. Model falls back to the default when the id is not
        /// registered.
        /// </summary>
        private static readonly int ModelKey = StringExtensionMethods.GetStableHashCode("gs_model");

        // The worker's body, per nest; an unknown id falls back to the default worker
        public string Model
        {
            get
            {
                string m = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(ModelKey, "") : "";
                // An empty or unregistered id gives the default worker prefab.
                return WorkerRegistration.Models.Any(x => x.Id == m) ? m : "gs_worker";
            }
        }

        public void RequestSetModel(string id)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetModel, id);
        }

        // The worker is unlinked and respawns at once in his new body; his things are marked where he stood
        private void RPC_SetModel(long sender, string id)
        {
            // Owner only. An id that is not registered is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || !WorkerRegistration.Models.Any(m => m.Id == id)) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set(ModelKey, id);
            Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} now looks like a {WorkerRegistration.Label(id)}");
            ZDOID link = Keys.GetLink(zdo);
            ZDO worker = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
            // When the linked worker is known here, his position is recorded as the drop site,
            // with the time.
            if (worker != null)
            {
                zdo.Set(DroppedAtKey, worker.GetPosition());
                zdo.Set(DroppedWhenKey, ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L);
            }
            // Unlinking and zeroing RespawnAt lets the next Tick spawn the new body, if no enemy
            // is near and no trip is running.
            Keys.SetLink(zdo, ZDOID.None);
            zdo.Set(Keys.RespawnAt, 0L);
        }

        public const string RpcSetNumber = "gs_SetNumber";
        private static readonly int NumbersKey = StringExtensionMethods.GetStableHashCode("gs_numbers");

        /// <summary>
        /// Which numbers each mode's settings show. Other modes show none.
        /// </summary>
        public static Num[] NumsFor(Mode m)
        {
            switch (m)
            {
                case Mode.Forestry: return new[] { Num.TreeRadius, Num.SaplingsPerTree, Num.TreeSeedReserve };
                case Mode.Mining: return new[] { Num.MineRadius };
                case Mode.Husbandry: return new[] { Num.Breeders, Num.ChickenFlock, Num.SeedReserve };
                case Mode.Farming: return new[] { Num.SeedReserve };
                case Mode.Smelting: return new[] { Num.KilnWoodReserve };
                default: return new Num[0];
            }
        }

        // Per nest, else the configuration's value
        public int Number(Num n)
        {
            // The per-nest value is stored under the enum's name. Without one, the value comes
            // from NumInfo.Default, which reads the configuration.
            if (_nview == null || !_nview.IsValid() || !LimitMap(NumbersKey).TryGetValue(n.ToString(), out int v)) return Nums[n].Default();
            return v;
        }

        public void RequestSetNumber(Num n, int value)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Sent unclamped. The handler clamps it to the NumInfo range.
            _nview.InvokeRPC(RpcSetNumber, n.ToString(), value);
        }

        private void RPC_SetNumber(long sender, string name, int value)
        {
            // A name that is not a Num, or a Num without NumInfo, is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || !Enum.TryParse(name, out Num n) || !Nums.ContainsKey(n)) return;
            Dictionary<string, int> map = ParseLimits(_nview.GetZDO().GetString(NumbersKey, ""));
            // Clamped per number. Example: 30 breeders becomes 20, and a chicken flock of 0
            // becomes 1.
            map[name] = Mathf.Clamp(value, Nums[n].Min, Nums[n].Max);
            _nview.GetZDO().Set(NumbersKey, string.Join(";", map.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {name} = {map[name]}");
        }

        /// <summary>
        /// Label, tooltip, range, step and configuration default for each Num shown in the
        /// settings.
        /// </summary>
        public static readonly Dictionary<Num, NumInfo> Nums = new Dictionary<Num, NumInfo>
        {
            { Num.TreeRadius, new NumInfo { Label = "Forest range", Min = 20, Max = 200, Step = 10,
                Default = () => Mathf.RoundToInt(ModConfig.TreeRadius.Value),
                Tip = "How far from the nest he plants and fells trees, in metres (never less than the nest's range)." } },
            { Num.MineRadius, new NumInfo { Label = "Mining range", Min = 20, Max = 200, Step = 10,
                Default = () => Mathf.RoundToInt(ModConfig.MineRadius.Value),
                Tip = "How far from the nest he mines, in metres (never less than the nest's range)." } },
            { Num.Breeders, new NumInfo { Label = "Breeders kept", Min = 1, Max = 20, Step = 1,
                Default = () => ModConfig.Breeders.Value,
                Tip = "Adults of each kind kept for breeding, the best-starred; the rest of the chosen kinds are butchered. Not chickens." } },
            { Num.ChickenFlock, new NumInfo { Label = "Chicken flock", Min = 1, Max = 50, Step = 1,
                Default = () => ModConfig.ChickenFlock.Value,
                Tip = "Hens and chicks to keep. Below it he leaves eggs to hatch; at or above it he collects them." } },
            { Num.SeedReserve, new NumInfo { Label = "Seed reserve", Min = 0, Max = 1000, Step = 5,
                Default = () => ModConfig.SeedReserve.Value,
                Tip = "Of anything he plants with, at least this many kept for planting: not fed to animals or milled." } },
            { Num.KilnWoodReserve, new NumInfo { Label = "Kiln wood reserve", Min = 0, Max = 10000, Step = 50,
                Default = () => ModConfig.KilnWoodReserve.Value,
                Tip = "Wood kept back when making coal for the stock; only wood above this goes in the kilns." } },
            { Num.TreeSeedReserve, new NumInfo { Label = "Tree seed reserve", Min = 0, Max = 1000, Step = 5,
                Default = () => ModConfig.TreeSeedReserve.Value,
                Tip = "Seeds and cones kept back, never planted." } },
            { Num.SaplingsPerTree, new NumInfo { Label = "Saplings per tree", Min = 0, Max = 20, Step = 1,
                Default = () => ModConfig.SaplingsPerTree.Value,
                Tip = "Saplings he plants for each tree he fells. 0: he plants wherever there is room." } },
        };

        /// <summary>
        /// The number of work order slots. Orders always returns an array of this length.
        /// </summary>
        public const int OrderSlots = 5;
        public const string RpcSetOrder = "gs_SetOrder";
        public const string RpcOrderMade = "gs_OrderMade";
        /// <summary>
        /// Holds one row per slot, "prefab|count|made", with "|keep" for a standing order.
        /// </summary>
        private static readonly int OrdersKey = StringExtensionMethods.GetStableHashCode("gs_orders");

        private void RegisterOrders()
        {
            // Registered from Awake, with the slot, prefab, count and standing flag.
            _nview.Register<int, string, int, bool>(RpcSetOrder, RPC_SetOrder);
            _nview.Register<string, int>(RpcOrderMade, RPC_OrderMade);
        }

        // The work order slots: prefab|count|made, with |keep for a standing order
        public Order[] Orders()
        {
            // Slots that are empty or malformed stay null. Example: "A|20|5;;B|10|0|keep" gives A
            // 20 with 5 made, an empty slot, and B kept at 10.
            Order[] orders = new Order[OrderSlots];
            if (_nview == null || !_nview.IsValid()) return orders;
            string[] rows = _nview.GetZDO().GetString(OrdersKey, "").Split(';');
            for (int i = 0; i < OrderSlots && i < rows.Length; i++)
            {
                string[] f = rows[i].Split('|');
                if (f.Length >= 3 && f[0].Length > 0 && int.TryParse(f[1], out int count) && int.TryParse(f[2], out int made))
                    orders[i] = new Order { Prefab = f[0], Count = count, Made = made, Standing = f.Length > 3 && f[3] == "keep" };
            }
            return orders;
        }

        private void SaveOrders(Order[] orders)
        {
            // A null slot is written as an empty row, so the later slots keep their positions.
            _nview.GetZDO().Set(OrdersKey, string.Join(";", orders.Select(o =>
                o != null ? $"{o.Prefab}|{o.Count}|{o.Made}{(o.Standing ? "|keep" : "")}" : "").ToArray()));
        }

        // A build kit is never a standing order
        public void RequestSetOrder(int slot, string prefab, int count, bool standing = false)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // A build kit is always sent as a one-off order, whatever the caller asked.
            _nview.InvokeRPC(RpcSetOrder, slot, prefab ?? "", count, standing && !OrderBook.IsKit(prefab ?? ""));
        }

        private void RPC_SetOrder(long sender, int slot, string prefab, int count, bool standing)
        {
            // Owner only. A slot outside 0..4 is ignored.
            if (!_nview.IsValid() || !_nview.IsOwner() || slot < 0 || slot >= OrderSlots) return;
            Order[] orders = Orders();
            // An empty prefab or a count of 0 or less clears the slot. A new order starts with
            // nothing made, and separators are removed from the prefab.
            orders[slot] = !string.IsNullOrEmpty(prefab) && count > 0
                ? new Order { Prefab = prefab.Replace("|", "").Replace(";", ""), Count = count, Standing = standing }
                : null;
            // The slot's kit deliveries are reset, so a new order never inherits old materials.
            _nview.GetZDO().Set(KitKey(slot), "");
            SaveOrders(orders);
            Plugin.Log.LogInfo(orders[slot] == null
                ? $"Station {_nview.GetZDO().m_uid}: work order {slot + 1} cleared"
                : $"Station {_nview.GetZDO().m_uid}: work order {slot + 1}: {(standing ? "keep " : "")}{count} {prefab}");
        }

        public void RequestOrderMade(string prefab, int amount)
        {
            // Nothing is sent for an amount of 0 or less.
            if (_nview == null || !_nview.IsValid() || amount <= 0) return;
            _nview.InvokeRPC(RpcOrderMade, prefab, amount);
        }

        // Counts what was made against the open orders first, then against the build kits' materials
        private void RPC_OrderMade(long sender, string prefab, int amount)
        {
            // Owner only. Orders are read, changed and saved in one go.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            Order[] orders = Orders();
            // Finished and standing orders take nothing. Slots are filled in order. Example:
            // orders of 20 with 15 made, then 10 with 0, and 12 made: the first takes 5 and is
            // done, the second takes 7.
            foreach (Order o in orders)
            {
                if (o == null || o.Prefab != prefab || o.Done || o.Standing || amount <= 0) continue;
                int take = Mathf.Min(amount, o.Left);
                o.Made += take;
                amount -= take;
                if (o.Done) Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: work order done: {o.Count} {o.Prefab}");
            }
            // What is left counts toward unfinished build kits in slot order, against each kit's
            // needs times its count.
            for (int slot = 0; slot < orders.Length && amount > 0; slot++)
            {
                Order kit = orders[slot];
                if (kit == null || kit.Done || !OrderBook.IsKit(kit.Prefab)) continue;
                List<KeyValuePair<string, int>> needs = OrderBook.KitMaterials(kit.Prefab);
                Dictionary<string, int> got = KitDelivered(slot);
                foreach (KeyValuePair<string, int> need in needs.Where(m => m.Key == prefab))
                {
                    int have = got.TryGetValue(need.Key, out int n) ? n : 0;
                    // Example: a kit of 2 that needs 10 X, with 12 X already delivered, takes at
                    // most 10*2-12 = 8 more.
                    int take = Mathf.Min(amount, need.Value * kit.Count - have);
                    if (take > 0)
                    {
                        got[need.Key] = have + take;
                        amount -= take;
                    }
                }
                _nview.GetZDO().Set(KitKey(slot), string.Join(";", got.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
                // Kits made is the smallest number any material covers. Example: a kit of 2
                // needing 10 X and 4 Y, with 20 X and 6 Y delivered, gives min(2,1) = 1.
                kit.Made = needs.Count == 0 ? 0 : needs.Min(m => (got.TryGetValue(m.Key, out int h) ? h : 0) / m.Value);
                if (kit.Done) Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: build kit done: {kit.Count} {kit.Prefab}");
            }
            SaveOrders(orders);
        }

        // Stock for a standing order: the usual stock plus the work order chests in range
        public int OrderStock(string prefab)
        {
            // StockOf, plus every chest in range labelled "work_orders" holding that prefab.
            return StockOf(prefab) + ChestIndex.Labelled(transform.position, Radius)
                .Where(c => ChestLabel.Get(c) == "work_orders")
                .Sum(c => c.GetInventory().GetAllItems().Where(i => ItemClassifier.PrefabName(i) == prefab).Sum(i => i.m_stack));
        }

        private string OrdersHover()
        {
            // Shown in Crafting, or in Custom when work orders are switched on.
            if (CurrentMode != Mode.Crafting && (CurrentMode != Mode.Custom || Priority(WorkTask.WorkOrders) <= 0)) return "";
            List<Order> orders = Orders().Where(o => o != null).ToList();
            // With no orders, only Crafting shows the hint to add one.
            if (orders.Count == 0)
                return CurrentMode != Mode.Crafting ? "" : $"\nWork orders: none  ([<color=yellow><b>{ModConfig.TasksKey.Value}</b></color>] to add)";
            return "\nWork orders: " + string.Join(" · ", orders.Select(o =>
                o.Standing ? $"{OrderBook.DisplayName(o.Prefab)} keep {o.Count} (have {OrderStock(o.Prefab)})"
                : o.Done ? $"{OrderBook.DisplayName(o.Prefab)} done ({o.Count})"
                : $"{OrderBook.DisplayName(o.Prefab)} {o.Made}/{o.Count}").ToArray());
        }

        /// <summary>
        /// Each slot keeps its kit deliveries under its own hashed key.
        /// </summary>
        private static int KitKey(int slot) => StringExtensionMethods.GetStableHashCode("gs_kit_" + slot);

        // What has been delivered towards a build kit so far
        public Dictionary<string, int> KitDelivered(int slot)
        {
            // Parsed fresh, so callers may change the result.
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(KitKey(slot), "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        // A ZDO string parsed once and kept until it changes
        private sealed class ParsedEntry { public string Raw; public object Value; }
        /// <summary>
        /// One cache entry per ZDO key. Each belongs to this nest instance and lives only in this
        /// game's memory.
        /// </summary>
        private readonly Dictionary<int, ParsedEntry> _parsed = new Dictionary<int, ParsedEntry>();

        /// <summary>
        /// Returns the cached value while the stored string is the same reference or equal to the
        /// cached one. Otherwise it parses again. Callers share the returned object, so the setters
        /// edit their own freshly parsed copies instead.
        /// </summary>
        private T Parsed<T>(int key, Func<string, T> parse) where T : class
        {
            // With no valid view the string counts as empty, and that result is cached as well.
            string raw = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(key, "") : "";
            if (_parsed.TryGetValue(key, out ParsedEntry entry) && (ReferenceEquals(entry.Raw, raw) || entry.Raw == raw))
                return (T)entry.Value;
            T value = parse(raw);
            _parsed[key] = new ParsedEntry { Raw = raw, Value = value };
            return value;
        }

        /// <summary>
        /// The same "key=value;..." rules as the per-kind parsers: malformed parts are skipped and
        /// later duplicates win.
        /// </summary>
        private static Dictionary<string, int> ParseLimits(string raw)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            foreach (string p in raw.Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Cached read of any limit string, shared by all callers.
        /// </summary>
        private Dictionary<string, int> LimitMap(int key) => Parsed(key, ParseLimits);

        /// <summary>
        /// Cached read of a mode's priority pattern, for Priority.
        /// </summary>
        private Dictionary<WorkTask, int> PrioritiesRead(Mode m) => Parsed<Dictionary<WorkTask, int>>(PriorityKey(m), WorkTasks.Parse);

        /// <summary>
        /// Cached read of a mode's hand-set task list, for ChosenByHand.
        /// </summary>
        private HashSet<WorkTask> ManualRead(Mode m) => Parsed(ManualKey(m), raw =>
        {
            HashSet<WorkTask> s = new HashSet<WorkTask>();
            foreach (string part in raw.Split(';'))
                if (Enum.TryParse(part, out WorkTask t)) s.Add(t);
            return s;
        });

        public const string RpcSetPaused = "gs_SetPaused";
        private static readonly int PausedKey = StringExtensionMethods.GetStableHashCode("gs_paused");

        /// <summary>
        /// Off unless set. With no valid view it reads as not paused.
        /// </summary>
        public bool Paused => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(PausedKey, false);

        public void RequestSetPaused(bool on)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetPaused, on);
        }

        private void RPC_SetPaused(long sender, bool on)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(PausedKey, on);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: {(on ? "paused" : "unpaused")}");
        }

        /// <summary>
        /// Range limits: at least 10 m, moved in 5 m steps.
        /// </summary>
        public const float MinRadius = 10f;
        public const float RadiusStep = 5f;
        public const string RpcSetRadius = "gs_SetRadius";
        private GameObject _rangeMarker;
        private static readonly int RadiusKey = StringExtensionMethods.GetStableHashCode("gs_radius");

        /// <summary>
        /// Never below 10 m, even when the configured maximum is lower.
        /// </summary>
        public static float MaxRadius => Mathf.Max(MinRadius, ModConfig.MaxWorkRadius.Value);

        // The nest's work range, per nest, else the configuration's
        public float Radius
        {
            get
            {
                // Unset gives the configured work radius. The result is clamped to 10..MaxRadius.
                float r = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(RadiusKey, 0f) : 0f;
                return Mathf.Clamp(r > 0f ? r : ModConfig.WorkRadius.Value, MinRadius, MaxRadius);
            }
        }

        public void RequestSetRadius(float r)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetRadius, Mathf.Clamp(r, MinRadius, MaxRadius));
        }

        private void RPC_SetRadius(long sender, float r)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            // Snapped to 5 m steps. Example: 12 gives Round(2.4)*5 = 10, and 13 gives Round(2.6)*5
            // = 15.
            r = Mathf.Clamp(Mathf.Round(r / RadiusStep) * RadiusStep, MinRadius, MaxRadius);
            _nview.GetZDO().Set(RadiusKey, r);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: range {r:0} m");
        }

        /// <summary>
        /// True only when the marker exists and is active.
        /// </summary>
        public bool RangeShown => _rangeMarker && _rangeMarker.activeSelf;

        // The range circle, drawn with the ward's circle projector
        public void ToggleRange()
        {
            // The first call builds the marker. Later calls only toggle it.
            if (_rangeMarker) { _rangeMarker.SetActive(!_rangeMarker.activeSelf); return; }
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            CircleProjector projector = prefab ? prefab.GetComponent<PrivateArea>()?.m_areaMarker : null;
            if (!projector)
            {
                Plugin.Log.LogWarning("Can't show the nest's range: no ward circle to copy");
                return;
            }
            _rangeMarker = new GameObject("gs_range");
            _rangeMarker.transform.SetParent(transform, false);
            _rangeMarker.transform.localPosition = Vector3.zero;
            CircleProjector c = _rangeMarker.AddComponent<CircleProjector>();
            _rangeMarker.AddComponent<RangeTint>();
            float radius = Radius;
            c.m_radius = radius;
            c.m_prefab = projector.m_prefab;
            c.m_mask = projector.m_mask;
            c.m_speed = projector.m_speed;
            // About one segment per 1.5 m of circumference, kept to 20..400.
            c.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(2 * Mathf.PI * radius / 1.5f), 20, 400);
        }

        public void RefreshRangeCircle(float radius)
        {
            // Nothing to update before the marker has been built.
            if (!_rangeMarker) return;
            CircleProjector c = _rangeMarker.GetComponent<CircleProjector>();
            if (!c) return;
            c.m_radius = radius;
            c.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(2 * Mathf.PI * radius / 1.5f), 20, 400);
        }

        public const string RpcScavenge = "gs_Scavenge";
        /// <summary>
        /// Time.time before which NoteTripOver logs nothing again.
        /// </summary>
        private float _nextTripNote;
        // The biome stored one up, so 0 means home
        private static readonly int QuestBiomeKey = StringExtensionMethods.GetStableHashCode("gs_quest_biome");
        /// <summary>
        /// The chosen Scavenging.Focus, stored as an int.
        /// </summary>
        private static readonly int QuestFocusKey = StringExtensionMethods.GetStableHashCode("gs_quest_focus");
        /// <summary>
        /// ZNet time in ticks when the trip ends.
        /// </summary>
        private static readonly int QuestUntilKey = StringExtensionMethods.GetStableHashCode("gs_quest_until");

        public int QuestBiome
        {
            // The stored value minus one. Stored 0 gives -1 (home), and stored 3 gives biome 2.
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(QuestBiomeKey, 0) - 1 : -1; }
        }

        /// <summary>
        /// On a trip while a biome is stored.
        /// </summary>
        public bool OnQuest => QuestBiome >= 0;

        public int QuestMinutesLeft
        {
            get
            {
                // Ticks left divided by 6e8 (ten million ticks a second times 60), rounded up,
                // never below 0. Example: 90 s left gives 1.5, shown as 2.
                if (!OnQuest) return 0;
                long ticks = _nview.GetZDO().GetLong(QuestUntilKey, 0) - Now();
                return Mathf.Max(0, Mathf.CeilToInt(ticks / 6e8f));
            }
        }

        public string QuestStatus
        {
            get
            {
                // Empty when no trip is stored.
                if (!OnQuest) return "";
                return QuestMinutesLeft <= 0
                    ? WorkerName + " is back from the " + Scavenging.Biomes[QuestBiome].Name + " any moment"
                    : $"{WorkerName} is scavenging the {Scavenging.Biomes[QuestBiome].Name}, back in {QuestMinutesLeft} min";
            }
        }

        // The nest's owner sends him; a nest whose owner doesn't run this version is claimed first
        public void RequestScavenge(int biome, Scavenging.Focus focus)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // The stamp is "version@session". The owner counts as current only when the version
            // matches this code's and the session is the ZDO's present owner.
            string[] stamp = _nview.GetZDO().GetString(OwnerVersionKey, "").Split('@');
            bool ownerCurrent = stamp.Length == 2 && stamp[0] == "1.0.1" && long.TryParse(stamp[1], out long peer) &&
                                peer == _nview.GetZDO().GetOwner();
            // Without a current stamp, this game claims the nest first, so its own handler will
            // take the request.
            if (!_nview.IsOwner() && !ownerCurrent) _nview.ClaimOwnership();
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: asking the nest's owner (peer {_nview.GetZDO().GetOwner()}) to send {WorkerName} scavenging the {Scavenging.Biomes[biome].Name}");
            _nview.InvokeRPC(RpcScavenge, biome, (int)focus);
        }

        private void RPC_Scavenge(long sender, int biome, int focus)
        {
            // Owner only, and only with scavenging turned on in the configuration.
            if (!_nview.IsValid() || !_nview.IsOwner() || !ModConfig.Scavenging.Value) return;
            // A second trip while one is running, or a biome Scavenging says is closed, is refused
            // and logged.
            if (OnQuest || !Scavenging.Open(biome))
            {
                Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: not sending {WorkerName}: {(OnQuest ? "already away" : "that biome isn't open")}");
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // The trip length in minutes, in ticks at 6e8 per minute. Example: 2.5 minutes adds
            // 1,500,000,000 ticks.
            long until = Now() + (long)(Scavenging.Minutes(biome) * 6e8f);
            // Stored one up, so biome 0 is kept apart from "home".
            zdo.Set(QuestBiomeKey, biome + 1);
            zdo.Set(QuestFocusKey, focus);
            zdo.Set(QuestUntilKey, until);
            Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} sent scavenging the {Scavenging.Biomes[biome].Name} ({Scavenging.FocusNames[focus]}), {Scavenging.Minutes(biome):0.#} min");
            ZDOID link = Keys.GetLink(zdo);
            ZDO worker = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
            // A linked worker known here is told to depart by the game that owns him.
            if (worker != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(worker.GetOwner(), link, "gs_Depart");
                return;
            }
            // With no worker present, the respawn is held until the trip ends.
            zdo.Set(Keys.RespawnAt, Math.Max(zdo.GetLong(Keys.RespawnAt, 0L), until));
        }

        /// <summary>
        /// 0 when no trip is stored.
        /// </summary>
        private static long QuestUntil(ZDO zdo) => zdo.GetInt(QuestBiomeKey, 0) <= 0 ? 0L : zdo.GetLong(QuestUntilKey, 0L);

        // The haul goes into the Scavenged chests in range, then the nest, then the ground by the nest
        private void ReturnFromQuest(ZDO zdo)
        {
            // Runs when the nest respawns its worker, and returns at once when no trip is stored.
            int biome = zdo.GetInt(QuestBiomeKey, 0) - 1;
            if (biome < 0) return;
            Scavenging.Focus focus = (Scavenging.Focus)zdo.GetInt(QuestFocusKey, 0);
            // The trip is cleared before the haul is rolled. A biome index outside the table then
            // ends it with no haul.
            zdo.Set(QuestBiomeKey, 0);
            if (biome >= Scavenging.Biomes.Length) return;
            Dictionary<string, int> haul = Scavenging.Roll(biome, focus);
            // Unused chests labelled "scavenged" in range, nearest first. Each is claimed so items
            // can be added from this game.
            List<Container> chests = ChestIndex.Labelled(transform.position, Radius)
                .Where(c => ChestLabel.Get(c) == "scavenged" && !c.IsInUse())
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).ToList();
            foreach (Container chest in chests)
            {
                ZNetView view = chest.GetComponent<ZNetView>();
                if (view && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            }
            Inventory nest = Container.GetInventory();
            // Items go into the chests first, then the nest. What neither takes is dropped by the
            // spawn spot.
            List<Inventory> targets = chests.Select(c => c.GetInventory()).Concat(new[] { nest }).ToList();
            int total = 0;
            foreach (KeyValuePair<string, int> item in haul)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item.Key);
                if (!prefab) continue;
                int left = item.Value;
                List<string> where = new List<string>();
                foreach (Inventory inv in targets)
                {
                    // Scavenged items are always quality 1, variant 0.
                    int put = Put(inv, prefab, left, 1, 0);
                    if (put > 0) where.Add($"{put} in {(inv == nest ? "the nest" : "a Scavenged chest")}");
                    left -= put;
                    if (left <= 0) break;
                }
                if (left > 0)
                {
                    ItemDrop.ItemData drop = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    drop.m_dropPrefab = prefab;
                    drop.m_stack = left;
                    ItemDrop.DropItem(drop, 0, SpawnPosition + Vector3.up, Quaternion.identity);
                    where.Add($"{left} on the ground by the nest");
                }
                Plugin.Log.LogInfo($"Station {zdo.m_uid}: haul {item.Value} {item.Key}: {string.Join(", ", where.ToArray())}");
                total += item.Value;
            }
            string summary = string.Join(", ", haul.OrderByDescending(kv => kv.Value)
                .Select(kv => $"{kv.Value} {OrderBook.DisplayName(kv.Key)}").ToArray());
            Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} back from the {Scavenging.Biomes[biome].Name}: {summary}");
            // Every player within 100 m of the nest gets a message on their own game, with the
            // total count of things.
            foreach (Player player in Player.GetAllPlayers().Where(p => p && Vector3.Distance(p.transform.position, transform.position) <= 100f))
                TellPlayer(player, $"{WorkerName} is back from the {Scavenging.Biomes[biome].Name} with {total} things");
        }

        // Adds as many as fit, in full stacks; returns how many went in
        private static int Put(Inventory inv, GameObject go, int amount, int quality = 1, int variant = 0)
        {
            // Adds full stacks until the amount is in or a stack is refused. Example: 120 with a
            // stack size of 50 tries 50, 50 and 20. The stack size is at least 1.
            int added = 0;
            int maxStack = Mathf.Max(1, go.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (added < amount)
            {
                ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_stack = Mathf.Min(maxStack, amount - added);
                item.m_quality = quality;
                item.m_variant = variant;
                if (!inv.CanAddItem(item, item.m_stack) || !inv.AddItem(item)) break;
                added += item.m_stack;
            }
            return added;
        }

        // A centre-screen message on that player's game
        public static void TellPlayer(Player p, string text)
        {
            // Sends amount 0, so RPC_Brought on the player's game only shows the text.
            ZNetView view = p ? p.GetComponent<ZNetView>() : null;
            if (view && view.IsValid() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), RpcBrought, "", 0, 0, 0, text);
        }

        // A trip that is over but hasn't ended: say why once a minute, and call it off if he never left
        private void NoteTripOver(ZDO zdo)
        {
            // Acts only on a trip whose end time has passed, at most once a minute of real time.
            if (!OnQuest || Now() < zdo.GetLong(QuestUntilKey, 0L) || Time.time < _nextTripNote) return;
            _nextTripNote = Time.time + 60f;
            ZDOID link = Keys.GetLink(zdo);
            // The reason follows the order Tick checks things in: still linked, old self not yet
            // counted gone, respawn timer, enemies near.
            string why = !link.IsNone()
                ? ZDOMan.instance.GetZDO(link) != null ? "still linked to a Peltedex in the world" : "his old self not yet counted gone"
                : Now() < zdo.GetLong(Keys.RespawnAt, 0L) ? $"respawn timer, {(zdo.GetLong(Keys.RespawnAt, 0L) - Now()) / TimeSpan.TicksPerSecond}s"
                : HostileNear() ? "enemies near the nest" : "about to come back";
            Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName}'s trip is over; {why}");
            // A worker still linked and present never left, so the trip is cleared without a haul.
            if (!link.IsNone() && ZDOMan.instance.GetZDO(link) != null)
            {
                zdo.Set(QuestBiomeKey, 0);
                Plugin.Log.LogInfo($"Station {zdo.m_uid}: {WorkerName} never left; trip called off");
            }
        }

        // The nest's own chest plus the chests in range labelled with the item's category
        public int StockOf(string prefab)
        {
            // Counts only stacks whose prefab name matches.
            int CountIn(Container c) =>
                c ? c.GetInventory().GetAllItems().Where(i => ItemClassifier.PrefabName(i) == prefab).Sum(i => i.m_stack) : 0;
            int have = CountIn(Container);
            string category = ItemClassifier.CategoryIdOf(prefab);
            // An item with no category is counted only in the nest's own chest.
            if (category == null) return have;
            // Adds the chests in range labelled with the item's category.
            foreach (Container c in ChestIndex.LabelledAs(transform.position, Radius, category)) have += CountIn(c);
            return have;
        }

        public const string RpcSetStrict = "gs_SetStrict";
        /// <summary>
        /// A refusal counts for five minutes after it was noted.
        /// </summary>
        private const float StrictBlockSeconds = 300f;
        private static readonly int StrictKey = StringExtensionMethods.GetStableHashCode("gs_strict");

        /// <summary>
        /// The latest refusal per chest label. It lives only in this game's memory, not in the ZDO.
        /// </summary>
        private readonly Dictionary<string, StrictBlock> _strictBlocks = new Dictionary<string, StrictBlock>();

        public bool StrictStacking
        {
            // The stored flag overrides the configuration's default for this nest.
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetBool(StrictKey, ModConfig.StrictStacking.Value) : ModConfig.StrictStacking.Value; }
        }

        public void RequestSetStrict(bool on)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetStrict, on);
        }

        private void RPC_SetStrict(long sender, bool on)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(StrictKey, on);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: strict stacking {(on ? "on" : "off")}");
        }

        // Items a labelled chest refused under strict stacking
        public void NoteStrictBlock(string label, IEnumerable<string> prefabs)
        {
            // Replaces any earlier block for the same label. Each prefab is listed once.
            _strictBlocks[label] = new StrictBlock { Label = label, Items = prefabs.Distinct().ToList(), At = Time.time };
        }

        public void ClearStrictBlocks() => _strictBlocks.Clear();

        public bool StrictBlocking
        {
            get
            {
                // Off whenever strict stacking is off, whatever blocks are stored.
                if (!StrictStacking) return false;
                return _strictBlocks.Values.Any(b => Time.time - b.At < StrictBlockSeconds);
            }
        }

        // Why a chest with that label is refusing items, for its hover text
        public string StrictWhyNot(Container c, string label)
        {
            // Empty when strict stacking is off, the label has no block, or the block is older
            // than five minutes.
            if (!StrictStacking || !_strictBlocks.TryGetValue(label, out StrictBlock b) ||
                Time.time - b.At >= StrictBlockSeconds) return "";
            Inventory inv = c.GetInventory();
            // Lists the blocked items the chest does not already hold, naming at most three.
            List<string> missing =
                b.Items.Where(p => !inv.GetAllItems().Any(i => ItemClassifier.PrefabName(i) == p)).ToList();
            if (missing.Count == 0) return "";
            string names = string.Join(", ",
                missing.Take(3).Select(p => OrderBook.DisplayName(p)).ToArray());
            // A chest holding anything is said to hold other things. An empty one is said to have
            // no room.
            string why = inv.NrOfItems() > 0 ? "it holds other things" : "no room";
            return $"Strict stacking: won't take {names} ({why})";
        }

        /// <summary>
        /// The trench runs 10 to 120 m out, defaults to 24 and moves in 2 m steps.
        /// </summary>
        public const float MinTrenchDistance = 10f;
        public const float DefaultTrenchDistance = 24f;
        public const float MaxTrenchDistance = 120f;
        public const float TrenchStep = 2f;
        public const string RpcSetTrenchDistance = "gs_SetTrenchDistance";
        public const string RpcTrenchProgress = "gs_TrenchProgress";
        public const string RpcTrenchBase = "gs_TrenchBase";
        public const string RpcSetTrenchWall = "gs_SetTrenchWall";
        /// <summary>
        /// One post per 3 m grid square, 3 m tall and 0.25 m wide.
        /// </summary>
        private const float PostSpacing = 3f;
        private const float PostHeight = 3f;
        private const float PostWidth = 0.25f;
        /// <summary>
        /// One material shared by all nests, made on first use.
        /// </summary>
        private static Material _postMaterial;
        /// <summary>
        /// Parent of this game's marker posts. Only this game draws them.
        /// </summary>
        private GameObject _trenchMarker;
        private static readonly int TrenchDistanceKey = StringExtensionMethods.GetStableHashCode("gs_trench_dist");
        private static readonly int TrenchDugKey = StringExtensionMethods.GetStableHashCode("gs_trench_dug");
        private static readonly int TrenchTotalKey = StringExtensionMethods.GetStableHashCode("gs_trench_total");
        /// <summary>
        /// Holds the base outline string the trench was planned around.
        /// </summary>
        private static readonly int TrenchBaseKey = StringExtensionMethods.GetStableHashCode("gs_trench_base");
        /// <summary>
        /// True for an earth wall instead of a trench.
        /// </summary>
        private static readonly int TrenchWallKey = StringExtensionMethods.GetStableHashCode("gs_trench_wall");
        private static readonly Color TrenchOrange = new Color(1f, 0.45f, 0.05f, 1f);
        private static readonly Color SeaBlue = new Color(0.45f, 0.75f, 1f, 0.6f);

        // How far out from the base the trench (or wall) runs
        public float TrenchDistance
        {
            get
            {
                // Unset gives 24 m, clamped to 10..120.
                float d = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(TrenchDistanceKey, 0f) : 0f;
                return Mathf.Clamp(d > 0f ? d : DefaultTrenchDistance, MinTrenchDistance, MaxTrenchDistance);
            }
        }

        public void RequestSetTrenchDistance(float d)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetTrenchDistance, Mathf.Clamp(d, MinTrenchDistance, MaxTrenchDistance));
        }

        private void RPC_SetTrenchDistance(long sender, float d)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            // Snapped to 2 m steps, then clamped.
            d = Mathf.Clamp(Mathf.Round(d / TrenchStep) * TrenchStep, MinTrenchDistance, MaxTrenchDistance);
            _nview.GetZDO().Set(TrenchDistanceKey, d);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: trench {d:0} m out");
        }

        // Sent only when the numbers change
        public void ReportTrench(int dug, int total)
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            // Compared with the values stored here, so an unchanged report sends nothing.
            if (zdo.GetInt(TrenchDugKey, 0) == dug && zdo.GetInt(TrenchTotalKey, 0) == total) return;
            _nview.InvokeRPC(RpcTrenchProgress, dug, total);
        }

        private void RPC_TrenchProgress(long sender, int dug, int total)
        {
            // Owner only. Stores both numbers for every game's hover text.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(TrenchDugKey, dug);
            _nview.GetZDO().Set(TrenchTotalKey, total);
        }

        public string TrenchProgressText
        {
            get
            {
                if (_nview == null || !_nview.IsValid()) return "";
                // Floors the percentage. Example: 37 of 150 cells gives 24%.
                int dug = _nview.GetZDO().GetInt(TrenchDugKey, 0);
                int total = _nview.GetZDO().GetInt(TrenchTotalKey, 0);
                if (total <= 0) return "";
                return TrenchWall
                    ? $"Wall: {Mathf.FloorToInt(100f * dug / total)}% raised ({dug} of {total} cells)"
                    : $"Trench: {Mathf.FloorToInt(100f * dug / total)}% dug ({dug} of {total} cells)";
            }
        }

        // The base outline the trench was planned around
        public string TrenchBase => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(TrenchBaseKey, "") : "";

        public void KeepTrenchBase(string rects)
        {
            // Sent only when the outline differs from the stored one. A null outline is sent as
            // empty.
            if (_nview == null || !_nview.IsValid() || rects == TrenchBase) return;
            _nview.InvokeRPC(RpcTrenchBase, rects ?? "");
        }

        private void RPC_TrenchBase(long sender, string rects)
        {
            // Owner only. A null outline is stored as empty.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(TrenchBaseKey, rects ?? "");
        }

        // An earth wall instead of a trench
        public bool TrenchWall => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(TrenchWallKey, false);

        public void RequestSetTrenchWall(bool wall)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetTrenchWall, wall);
        }

        private void RPC_SetTrenchWall(long sender, bool wall)
        {
            if (!_nview.IsValid() || !_nview.IsOwner()) return;
            // Switching between trench and wall sets the dug count back to 0. The total stays
            // until the next report.
            _nview.GetZDO().Set(TrenchWallKey, wall);
            _nview.GetZDO().Set(TrenchDugKey, 0);
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: ring is now {(wall ? "an earth wall" : "a trench")}");
        }

        public bool TrenchShown => _trenchMarker && _trenchMarker.activeSelf;

        public void ToggleTrench()
        {
            // Hides the posts when they are shown. Otherwise it builds them again from the current
            // plan.
            if (TrenchShown) { _trenchMarker.SetActive(false); return; }
            ShowTrenchPosts(TrenchDistance);
        }

        public void RefreshTrenchPosts(float distance)
        {
            // Rebuilds only while the posts are visible.
            if (TrenchShown) ShowTrenchPosts(distance);
        }

        // Marker posts along the planned trench, one per few metres; blue where it runs over the sea
        private void ShowTrenchPosts(float distance)
        {
            // Any old marker is destroyed, and the posts are planned again from the nest's
            // position, distance and stored base.
            if (_trenchMarker) Destroy(_trenchMarker);
            _trenchMarker = new GameObject("gs_trench");
            _trenchMarker.transform.SetParent(transform, false);
            List<TrenchPlanner.Cell> cells = TrenchPlanner.Plan(transform.position, distance, TrenchBase, out int pieces, out string why, out _);
            if (!_postMaterial)
            {
                // Falls back to a second shader. With neither, the lines keep their default
                // material.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                _postMaterial = shader ? new Material(shader) : null;
            }
            HashSet<long> seen = new HashSet<long>();
            int posts = 0, overSea = 0;
            foreach (TrenchPlanner.Cell cell in cells)
            {
                // Cells are grouped into 3 m squares. The x index fills the high 32 bits and the z
                // index, as unsigned, the low ones. The first cell in a square gets its post.
                long key = ((long)Mathf.FloorToInt(cell.Dig.x / PostSpacing) << 32) ^ (uint)Mathf.FloorToInt(cell.Dig.z / PostSpacing);
                if (!seen.Add(key)) continue;
                Vector3 at = cell.Dig;
                // A post stands on the ground or on the liquid surface, whichever is higher.
                at.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), Floating.GetLiquidLevel(at, 1f, LiquidType.All));
                GameObject post = new GameObject("post");
                post.transform.SetParent(_trenchMarker.transform, false);
                LineRenderer line = post.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.SetPosition(0, at);
                line.SetPosition(1, at + Vector3.up * PostHeight);
                line.startWidth = line.endWidth = PostWidth;
                if (_postMaterial) line.material = _postMaterial;
                // Blue where the generated ground lies below water level and the actual ground is
                // less than 0.2 m above it.
                bool sea = WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel &&
                           ZoneSystem.instance.GetGroundHeight(at) < ZoneSystem.instance.m_waterLevel + 0.2f;
                Color color = sea ? SeaBlue : TrenchOrange;
                line.startColor = color;
                line.endColor = new Color(color.r, color.g, color.b, 0.35f);
                if (sea) overSea++;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                posts++;
            }
            Plugin.Log.LogInfo($"Trench shown: {posts} posts ({overSea} over the sea), {distance:0} m out ({pieces} pieces, {why})");
            // With no posts, the local player is told why.
            if (posts == 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No trench to show (" + why + ")");
        }

        // "version@peer" of the game that runs the ZDO
        public static readonly int OwnerVersionKey = StringExtensionMethods.GetStableHashCode("gs_owner_ver");

        /// <summary>
        /// Tick calls this every second. The ZDO is written only when the stamp differs.
        /// </summary>
        public static void StampOwner(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null) return;
            string stamp = $"1.0.1@{ZDOMan.GetSessionID()}";
            if (zdo.GetString(OwnerVersionKey, "") != stamp) zdo.Set(OwnerVersionKey, stamp);
        }

        // A warning when another player's game runs the nest or the worker on a different version
        public string RunsElsewhereOld(bool nest = true)
        {
            // No warning for an unowned ZDO, one owned here or by the server, or one whose owner
            // stamped it with this code's version.
            string Check(ZDO zdo, string what)
            {
                if (zdo == null) return "";
                long owner = zdo.GetOwner();
                if (owner == 0 || owner == ZDOMan.GetSessionID()) return "";
                ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
                if (server != null && owner == server.m_uid) return "";
                string[] stamp = zdo.GetString(OwnerVersionKey, "").Split('@');
                bool stamped = stamp.Length == 2 && long.TryParse(stamp[1], out long peer) && peer == owner;
                if (stamped && stamp[0] == "1.0.1") return "";
                // With a stamp from the current owner, its version is named. Otherwise the owner
                // is taken to run an older build.
                return "Another player's game runs " + what + " on " + (stamped ? "Peltedex " + stamp[0] : "an older Peltedex") + ": they need Peltedex 1.0.1 for this";
            }
            // The nest is checked first when asked. Its warning wins over the worker's.
            if (_nview == null || !_nview.IsValid()) return "";
            string warning = nest ? Check(_nview.GetZDO(), "this nest") : "";
            if (warning.Length > 0) return warning;
            ZDOID link = Keys.GetLink(_nview.GetZDO());
            return link.IsNone() ? "" : Check(ZDOMan.instance.GetZDO(link), WorkerName);
        }

        // What the worker is doing, for the village overview
        public string VillageStatus
        {
            get
            {
                // Priority: a trip, then pause, then the respawn countdown, then the worker's own
                // activity string.
                if (_nview == null || !_nview.IsValid()) return "";
                ZDO zdo = _nview.GetZDO();
                if (OnQuest) return QuestStatus;
                if (Paused) return $"<color=yellow>paused</color> (press {ModConfig.PauseKey.Value} on the nest to carry on)";
                ZDOID link = Keys.GetLink(zdo);
                if (link.IsNone())
                {
                    long left = zdo.GetLong(Keys.RespawnAt, 0L) - Now();
                    return left <= 0 ? "on his way" : $"returns in {Mathf.CeilToInt(left / 1e7f)}s";
                }
                ZDO worker = ZDOMan.instance.GetZDO(link);
                string doing = worker != null ? worker.GetString(Keys.Doing, "") : "";
                // A worker with no activity string is simply at work.
                if (doing.Length == 0) return "at work";
                return Localization.instance == null ? doing : Localization.instance.Localize(doing);
            }
        }

        // The worker's current problem, else today's troubles without markup
        public string VillageAlert
        {
            get
            {
                // A problem under 120 seconds old wins. Otherwise today's troubles are shown with
                // markup stripped by a lazy tag match.
                if (_nview == null || !_nview.IsValid()) return "";
                ZDO zdo = _nview.GetZDO();
                ZDOID link = Keys.GetLink(zdo);
                ZDO worker = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
                if (worker != null)
                {
                    string problem = worker.GetString(Keys.Problem, "");
                    if (problem.Length > 0 && Now() - worker.GetLong(Keys.ProblemAt, 0L) < ProblemShowSeconds * TimeSpan.TicksPerSecond)
                        return problem;
                }
                string trouble = TroubleText(zdo);
                return trouble.Length == 0 ? "" : Regex.Replace(trouble, "<.*?>", "");
            }
        }

        public const string RpcSetWoodLimit = "gs_SetWoodLimit";
        /// <summary>
        /// Cached list of wood item names, filled on the first read after the scene exists.
        /// </summary>
        private static string[] _woods;
        /// <summary>
        /// Holds "wood=limit;...".
        /// </summary>
        private static readonly int WoodLimitsKey = StringExtensionMethods.GetStableHashCode("gs_wood_limits");

        // The woods the trees of this world give: the common three first, then the rest by name
        public static string[] Woods
        {
            get
            {
                // Before the scene exists the three common woods are returned, without caching.
                if (_woods != null || !ZNetScene.instance) return _woods ?? new[] { "Wood", "FineWood", "RoundLog" };
                HashSet<string> found = new HashSet<string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    TreeBase tree = prefab ? prefab.GetComponent<TreeBase>() : null;
                    if (!tree) continue;
                    foreach (string wood in TreeIndex.WoodsOf(tree)) found.Add(wood);
                }
                string[] first = { "Wood", "FineWood", "RoundLog" };
                // Of the three common woods, those actually found come first in that order. The
                // rest follow alphabetically.
                _woods = first.Where(found.Contains).Concat(found.Except(first).OrderBy(w => w)).ToArray();
                Plugin.Log.LogInfo("Felling woods: " + string.Join(", ", _woods));
                return _woods;
            }
        }

        /// <summary>
        /// Parsed fresh for the setter to edit.
        /// </summary>
        private Dictionary<string, int> WoodLimits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (_nview == null || !_nview.IsValid()) return d;
            foreach (string p in _nview.GetZDO().GetString(WoodLimitsKey, "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) d[kv[0]] = n;
            }
            return d;
        }

        /// <summary>
        /// Unset gives the configuration's wood limit.
        /// </summary>
        public int WoodLimit(string wood) =>
            LimitMap(WoodLimitsKey).TryGetValue(wood, out int n) ? n : ModConfig.WoodLimit.Value;

        public void RequestSetWoodLimit(string wood, int limit)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetWoodLimit, wood, Mathf.Clamp(limit, 0, NoMachineLimit));
        }

        private void RPC_SetWoodLimit(long sender, string wood, int limit)
        {
            // Only woods in Woods are accepted.
            if (!_nview.IsValid() || !_nview.IsOwner() || !Woods.Contains(wood)) return;
            Dictionary<string, int> d = WoodLimits();
            d[wood] = Mathf.Clamp(limit, 0, NoMachineLimit);
            _nview.GetZDO().Set(WoodLimitsKey, string.Join(";", d.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Plugin.Log.LogInfo($"Station {_nview.GetZDO().m_uid}: wood limit {wood} = {d[wood]}");
        }

        /// <summary>
        /// One trouble line: the cleaned text, its rounded x and z, and today's count.
        /// </summary>
        private class Trouble
        {
            public string What;
            public int X;
            public int Z;
            public int Count;
        }

        /// <summary>
        /// One undo run. Last is the tick time of its newest note, used to decide when a new run
        /// opens.
        /// </summary>
        private class Run
        {
            public long Last;
            public List<GroundPoint> Points = new List<GroundPoint>();
        }

        /// <summary>
        /// One log line. First is when it opened or reopened, Last the latest report, and Count the
        /// reports since First.
        /// </summary>
        public class LogEntry
        {
            public long First;
            public long Last;
            public int Count;
            public bool Fixed;
            public string Text;
        }

        /// <summary>
        /// Settings row for a Num. Default reads the configuration when the nest has no value.
        /// </summary>
        public class NumInfo
        {
            public string Label;
            public string Tip;
            public int Min;
            public int Max;
            public int Step;
            public Func<int> Default;
        }

        /// <summary>
        /// A work order slot. Made counts what was delivered against it, or for a kit the number of
        /// complete kits.
        /// </summary>
        public class Order
        {
            public string Prefab;
            public int Count;
            public int Made;
            public bool Standing;   // kept in stock rather than made once

            /// <summary>
            /// A standing order is never done. Left never drops below 0.
            /// </summary>
            public bool Done => !Standing && Made >= Count;
            public int Left => Mathf.Max(0, Count - Made);
        }

        /// <summary>
        /// Time.time of the refusal and the distinct prefabs refused.
        /// </summary>
        private class StrictBlock
        {
            public string Label;
            public float At;
            public List<string> Items = new List<string>();
        }

        /// <summary>
        /// The ground state before a change: heightmap position, vertex index, and the level,
        /// smooth and modified values written back by undo.
        /// </summary>
        public struct GroundPoint
        {
            public int Hx;
            public int Hz;
            public int Index;
            public float Level;
            public float Smooth;
            public bool Modified;
        }

        /// <summary>
        /// Stored in ZDOs by number, and stepped modulo ModeCount, so the order of members decides
        /// both the saved values and the cycling.
        /// </summary>
        public enum Mode
        {
            Sorting, Smelting, Upkeep, Farming, Husbandry, Custom, Crafting, Forestry, Mining, Fishing, Trenching, Follow,
            // Sorting under the name the code uses where no particular job is meant: it has no switch of its
            // own (a disabled mode falls back to it), no idle tidy and no piggybacking.
            None = Sorting,
        }

        /// <summary>
        /// Stored in the ZDO by name, so renaming a member loses the values saved under it.
        /// </summary>
        public enum Num
        {
            TreeRadius, MineRadius, Breeders, ChickenFlock, SeedReserve, KilnWoodReserve, TreeSeedReserve, SaplingsPerTree,
        }

        /// <summary>
        /// Index into Keys.Stats and into the words in StatsText, in the same order.
        /// </summary>
        public enum Stat
        {
            Sorted, Fed, Harvested, Planted, Butchered,
        }
    }
}
