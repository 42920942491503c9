/*
 * Declares every setting as a static BepInEx config entry and creates them all in one Bind call.
 * Bind has to run before any entry is read, because each field stays null until then. Most entries
 * carry a ConfigurationManagerAttributes with IsAdminOnly set, which marks them as
 * server-controlled. The log switch, the entries from TreeRadius to KilnWoodReserve, and the map,
 * label, sound and key entries are bound without it. The per-mode switches live in a dictionary
 * filled from the mode enum, and ModeAllowed answers from that dictionary.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter;

/// <summary>All settings, bound in Plugin.Awake.</summary>
internal static class ModConfig
{
    /// <summary>
    /// WorkRadius is bound with no acceptable range. MaxWorkRadius is held between 10 and 200.
    /// </summary>
    public static ConfigEntry<float> WorkRadius, MaxWorkRadius;
    /// <summary>Stacks the dwarf carries per trip.</summary>
    public static ConfigEntry<int> CarryStacks;
    /// <summary>
    /// Bound with a plain description and no admin attribute, unlike the entries around it.
    /// </summary>
    public static ConfigEntry<bool> DetailedLog;
    /// <summary>Seconds after death before the station spawns a new dwarf.</summary>
    public static ConfigEntry<float> RespawnSeconds;
    /// <summary>
    /// HealSeconds is held between 1 and 120, HealPercent between 1 and 100, and HealRange between
    /// 2 and 50.
    /// </summary>
    public static ConfigEntry<float> HealSeconds, HealPercent, HealRange;
    /// <summary>
    /// Both are multipliers held between 0.1 and 10, with a default of 1.
    /// </summary>
    public static ConfigEntry<float> ScavengeTime, ScavengeHaul;
    public static ConfigEntry<bool> ScavengeNeedsBosses;
    public static ConfigEntry<bool> StrictStacking;
    /// <summary>
    /// A count of different waiting tasks, held between 2 and 30 and defaulting to 6. It works
    /// together with BusyTeleport.
    /// </summary>
    public static ConfigEntry<int> BusyTasks;
    public static ConfigEntry<bool> ReachWhenBlocked;
    public static ConfigEntry<float> ReachDistance;
    public static ConfigEntry<bool> BusyTeleport;
    public static ConfigEntry<bool> IdleSorting;
    public static ConfigEntry<bool> AreaFallback;
    /// <summary>
    /// Bound under the Smelting section, not Worker.
    /// </summary>
    public static ConfigEntry<int> CollectBatch;
    /// <summary>Peltedex runs all the time: task trips and idle wandering alike.</summary>
    public static ConfigEntry<bool> Run;
    /// <summary>
    /// Both default to true and are bound under Worker.
    /// </summary>
    public static ConfigEntry<bool> SmartPriorities, TeleportWhenStuck;
    public static ConfigEntry<bool> Butchering;
    /// <summary>
    /// Breeders defaults to 2. ChickenFlock and ChickenCullAbove both default to 4, and nothing in
    /// Bind ties one to the other.
    /// </summary>
    public static ConfigEntry<int> Breeders;
    public static ConfigEntry<int> ChickenFlock;
    public static ConfigEntry<int> ChickenCullAbove;
    public static ConfigEntry<int> SeedReserve;
    public static ConfigEntry<float> TreeRadius;
    public static ConfigEntry<int> WoodLimit;
    public static ConfigEntry<float> MineRadius;
    public static ConfigEntry<int> MineLimit;
    public static ConfigEntry<int> FishLimit;
    public static ConfigEntry<int> CropLimit;
    public static ConfigEntry<int> CoalStock;
    public static ConfigEntry<int> TreeSeedReserve;
    public static ConfigEntry<int> SaplingsPerTree;
    public static ConfigEntry<int> ForageLimit;
    public static ConfigEntry<int> KilnWoodReserve;

    public static ConfigEntry<bool> Scavenging, BringMe, FollowBackpack, FollowHeal, Flatten;
    /// <summary>
    /// Bind fills this with one entry for every mode except Mode.None. Until Bind runs it is empty.
    /// </summary>
    public static readonly Dictionary<SorterStation.Mode, ConfigEntry<bool>> ModeEnabled = new();
    /// <summary>
    /// A mode with no entry counts as allowed. So Mode.None, and every mode before Bind has run,
    /// returns true. Otherwise the entry's current value is read on each call, so a changed setting
    /// shows on the very next call.
    /// </summary>
    public static bool ModeAllowed(SorterStation.Mode m) => !ModeEnabled.TryGetValue(m, out var e) || e.Value;

    public static ConfigEntry<float> ArriveDistance;
    /// <summary>
    /// All four are in seconds and server-controlled. The defaults are 0.5, 1, 1 and 8.
    /// </summary>
    public static ConfigEntry<float> AITickSeconds, IdleSeconds, DepositSeconds, StuckSeconds;
    public static ConfigEntry<KeyCode> LabelKey, PauseKey, TasksKey;
    public static ConfigEntry<bool> ShowOnMap, ShowLabelInTooltip;
    public static ConfigEntry<bool> NestSound;

    /// <summary>
    /// BepInEx identifies each entry by its section and key strings, not by the C# field. Renaming
    /// either string leaves any saved value unread and starts from the default. The order of the
    /// calls here does not matter, but all of them must finish before any field is used.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // This single flag feeds IsAdminOnly on every server-controlled entry below, so changing
        // it changes all of them at once.
        bool sync = true;
        WorkRadius = cfg.Bind("Worker", "WorkRadius", 50f,
            new ConfigDescription("How far from his nest Peltedex works, in metres, for nests whose range hasn't been set in the K window.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        MaxWorkRadius = cfg.Bind("Worker", "MaxWorkRadius", 100f,
            new ConfigDescription("The largest range a nest can be set to in the K window, in metres. A bigger range means longer walks and more for him to check.", new AcceptableValueRange<float>(10f, 200f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // The field is CarryStacks but the stored key is CarrySlots, so the config file shows
        // CarrySlots.
        CarryStacks = cfg.Bind("Worker", "CarrySlots", 10,
            new ConfigDescription("Stacks the dwarf carries per trip.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // Passing only a description string gives this entry no admin attribute.
        DetailedLog = cfg.Bind("Worker", "DetailedLog", false,
            "Write each step Peltedex takes to the BepInEx log (LogOutput.log), for reporting problems. Off keeps the log short; the nest log in the K window is kept either way.");
        RespawnSeconds = cfg.Bind("Worker", "RespawnSeconds", 30f,
            new ConfigDescription("Seconds after death before the station spawns a new dwarf.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        AITickSeconds = cfg.Bind("Worker", "AITickSeconds", 0.5f,
            new ConfigDescription("Seconds between AI decisions.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        IdleSeconds = cfg.Bind("Worker", "IdleSeconds", 1f,
            new ConfigDescription("Seconds the dwarf waits when there is nothing to do.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        DepositSeconds = cfg.Bind("Worker", "DepositSeconds", 1f,
            new ConfigDescription("Pause after each deposit.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        StuckSeconds = cfg.Bind("Worker", "StuckSeconds", 8f,
            new ConfigDescription("Seconds without progress before a target is given up.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ArriveDistance = cfg.Bind("Worker", "ArriveDistance", 2f,
            new ConfigDescription("Metres from a target that counts as arrived.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        AreaFallback = cfg.Bind("Worker", "UseAreaFallback", false,
            new ConfigDescription("When no chest of an item's category has room, use another chest in the same Area (Forge, Kitchen...). Off: the item waits in the nest and the nest says which chest is missing.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        Run = cfg.Bind("Worker", "Run", true,
            new ConfigDescription("Peltedex runs everywhere, idle wandering included, instead of walking.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        SmartPriorities = cfg.Bind("Worker", "SmartPriorities", true,
            new ConfigDescription("Peltedex picks the job worth most for the walk (big jobs and near jobs first, deliveries when his hands are full). Off: the fixed priority order from 0.2.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        TeleportWhenStuck = cfg.Bind("Worker", "TeleportWhenStuck", true,
            new ConfigDescription("When Peltedex can't get to something (no path, no door that leads there, too far to reach over), he teleports beside it in a puff, and home the same way if he's trapped. Off: he skips it and tries again later, and jumps to get out of traps.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        StrictStacking = cfg.Bind("Sorting", "StrictStacking", false,
            new ConfigDescription("Strict stacking: Peltedex only puts an item in a chest that already holds it, or else in an empty chest of its label; never in one holding other things. With none, it stays in the nest. The default for every nest; switch it per nest in the K window.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        IdleSorting = cfg.Bind("Worker", "IdleSorting", true,
            new ConfigDescription("When Peltedex has nothing to do in his job, he tidies up loose items, sorts the nest and re-sorts chests until there is work again. The default for every nest; switch it per nest in the K window.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // The range keeps the value between 0.1 and 10. Going by its description, a value of 2
        // makes a trip last about an hour.
        ScavengeTime = cfg.Bind("Scavenging", "ScavengeTime", 1f,
            new ConfigDescription("Scavenging trips: how long he's away, times this (1 = 30 minutes).", new AcceptableValueRange<float>(0.1f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ScavengeHaul = cfg.Bind("Scavenging", "ScavengeHaul", 1f,
            new ConfigDescription("Scavenging trips: how much he brings back, times this.", new AcceptableValueRange<float>(0.1f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ScavengeNeedsBosses = cfg.Bind("Scavenging", "ScavengeNeedsBosses", true,
            new ConfigDescription("Scavenging trips: a biome opens once its own boss is beaten (the Black Forest after the Elder, the Swamp after Bonemass, and so on; the Meadows from the start). Off: every biome from the start.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        BusyTeleport = cfg.Bind("Worker", "BusyTeleport", true,
            new ConfigDescription("When Peltedex is swamped (BusyTasks different tasks waiting at once, for a while), he teleports to jobs more than 15 m away instead of walking, until he catches up.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        BusyTasks = cfg.Bind("Worker", "BusyTasks", 6,
            new ConfigDescription("How many different tasks must be waiting at once for Peltedex to count as swamped and hurry (BusyTeleport).", new AcceptableValueRange<int>(2, 30), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ReachWhenBlocked = cfg.Bind("Worker", "ReachWhenBlocked", true,
            new ConfigDescription("The last resort when Peltedex can't get to something (after doors, gates and teleporting): if it's within ReachDistance, he does the job from where he stands.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ReachDistance = cfg.Bind("Worker", "ReachDistance", 8f,
            new ConfigDescription("Metres Peltedex can reach from where he stands when blocked (ReachWhenBlocked).", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // Defaults to 20 and has no acceptable range, unlike the farming and mining limits below.
        CollectBatch = cfg.Bind("Smelting", "CollectBatch", 20,
            new ConfigDescription("Smelting mode: wait for a pile of charcoal or bars this big before fetching it, unless the kiln or furnace has finished or a furnace is out of coal.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        Butchering = cfg.Bind("Animals", "Butchering", true,
            new ConfigDescription("Animal Husbandry mode: master switch for butchering. Each species also has to be chosen: look at one of your animals and press Shift+L (nothing is butchered until you do). Off: Peltedex only feeds animals. Named animals and saddled mounts are never butchered.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        Breeders = cfg.Bind("Animals", "Breeders", 2,
            new ConfigDescription("Animal Husbandry mode: adults of each kind kept as breeders (the highest-starred). Other adults are butchered. Not used for chickens.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ChickenFlock = cfg.Bind("Animals", "ChickenFlock", 4,
            new ConfigDescription("Hens + chicks to keep. Below this, Peltedex leaves all eggs alone so they can hatch (vanilla: by a fire, under a roof); at or above it, he collects them in Upkeep mode.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        ChickenCullAbove = cfg.Bind("Animals", "ChickenCullAbove", 4,
            new ConfigDescription("Animal Husbandry mode: when adult hens exceed this, Peltedex butchers down to ChickenFlock, keeping the highest-starred.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        SeedReserve = cfg.Bind("Animals", "SeedReserve", 20,
            new ConfigDescription("Of anything Peltedex plants with (seeds, barley, flax...), keep at least this many in the nest and chests for planting. Animals are only fed what's above it.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        HealSeconds = cfg.Bind("Follow", "HealSeconds", 8f,
            new ConfigDescription("Follow: seconds between his heals.", new AcceptableValueRange<float>(1f, 120f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        HealPercent = cfg.Bind("Follow", "HealPercent", 10f,
            new ConfigDescription("Follow: each heal gives a hurt player this share of their maximum health, in percent (at least 5 health).", new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        HealRange = cfg.Bind("Follow", "HealRange", 15f,
            new ConfigDescription("Follow: how near him, in metres, a player must be to be healed.", new AcceptableValueRange<float>(2f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // Each value of the mode enum gets a boolean under "Server: modes". The key is the mode's
        // display name with its spaces removed, so a name such as "Tree Farming" becomes the key
        // "TreeFarming". Changing a mode's display name therefore moves its switch to a new key,
        // which starts at true.
        foreach (SorterStation.Mode m in System.Enum.GetValues(typeof(SorterStation.Mode)))
        {
            // Skipping None means it never gets a switch, so ModeAllowed(None) always stays true.
            if (m == SorterStation.Mode.None) continue;
            ModeEnabled[m] = cfg.Bind("Server: modes", SorterStation.ModeName(m).Replace(" ", ""), true,
                new ConfigDescription($"Allow the {SorterStation.ModeName(m)} mode. Off: it's gone from the K window and the L key, and a nest on it works as Sorting until changed.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        }
        // From here to KilnWoodReserve the entries have a range but no
        // ConfigurationManagerAttributes, so they are not marked admin-only.
        TreeRadius = cfg.Bind("Farming", "TreeRadius", 100f,
            new ConfigDescription("Tree farming: how far from his nest Peltedex plants and fells trees, on ground 10 m clear of anything players built.", new AcceptableValueRange<float>(20f, 200f)));
        // WoodLimit, MineLimit, FishLimit, CropLimit, ForageLimit, CoalStock and KilnWoodReserve
        // all share the range 0 to 10000.
        WoodLimit = cfg.Bind("Farming", "WoodLimit", 500,
            new ConfigDescription("Tree farming: he stops felling trees that give a kind of wood once your chests and nest hold this much of it.", new AcceptableValueRange<int>(0, 10000)));
        MineRadius = cfg.Bind("Mining", "MineRadius", 100f,
            new ConfigDescription("Mining: how far from his nest Peltedex mines rocks and ore veins.", new AcceptableValueRange<float>(20f, 200f)));
        MineLimit = cfg.Bind("Mining", "MineLimit", 500,
            new ConfigDescription("Mining: he stops mining for a material (stone, an ore...) once your chests and nest hold this much of it. The default for every nest; set each material per nest in the K window (Mining).", new AcceptableValueRange<int>(0, 10000)));
        FishLimit = cfg.Bind("Fishing", "FishLimit", 200,
            new ConfigDescription("Fishing: he stops fishing once your chests and nest hold this many fish, of all kinds together. The default for every nest; set it per nest in the K window (Fishing).", new AcceptableValueRange<int>(0, 10000)));
        CropLimit = cfg.Bind("Farming", "CropLimit", 1000,
            new ConfigDescription("Farming: he stops planting a crop once your chests and nest hold this much of what it grows; the soil goes to the other crops. The default for every nest; set each crop per nest in the K window (Farming). He still harvests whatever is ripe.", new AcceptableValueRange<int>(0, 10000)));
        TreeSeedReserve = cfg.Bind("Farming", "TreeSeedReserve", 10,
            new ConfigDescription("Tree farming: seeds and cones kept back, never planted.", new AcceptableValueRange<int>(0, 1000)));
        // Zero is a special value here: by its description it lifts the per-tree limit.
        SaplingsPerTree = cfg.Bind("Farming", "SaplingsPerTree", 3,
            new ConfigDescription("Tree farming: saplings he plants for each tree he fells, while felling is on. 0 = he plants wherever there is room.", new AcceptableValueRange<int>(0, 20)));
        ForageLimit = cfg.Bind("Farming", "ForageLimit", 500,
            new ConfigDescription("Foraging: Peltedex stops picking a wild food (mushrooms, berries, smoke puffs, dandelions, thistles, fiddleheads) once your chests and nest hold this many of it. The default for every nest; set each food per nest in the K window (Farming).", new AcceptableValueRange<int>(0, 10000)));
        // Zero is a special value: by its description, coal is then made only when a furnace needs
        // it.
        CoalStock = cfg.Bind("Smelting", "CoalStock", 100,
            new ConfigDescription("Smelting: Peltedex keeps the charcoal kilns going until your chests and nest hold this much coal, whether a furnace needs it or not. 0 = coal only when a furnace needs it. The default for every nest; set it per nest in the K window (Smelting).", new AcceptableValueRange<int>(0, 10000)));
        KilnWoodReserve = cfg.Bind("Smelting", "KilnWoodReserve", 100,
            new ConfigDescription("Smelting: plain Wood kept back when making coal for the stockpile; only wood above this goes in the kilns. Coal a furnace needs uses any wood.", new AcceptableValueRange<int>(0, 10000)));
        // These five feature switches are server-controlled and all default to true.
        Scavenging = cfg.Bind("Server: features", "Scavenging", true, new ConfigDescription("Allow sending Peltedex scavenging (the K window's Scavenge button).", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        BringMe = cfg.Bind("Server: features", "BringMe", true, new ConfigDescription("Allow Bring me (the K window's button: he fetches items to you).", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        FollowBackpack = cfg.Bind("Server: features", "FollowBackpack", true, new ConfigDescription("Follow: allow opening a following Peltedex's backpack (E).", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        FollowHeal = cfg.Bind("Server: features", "FollowHeal", true, new ConfigDescription("Follow: allow the Heal switch. Off: he never heals. How much and how often are in [Follow].", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        Flatten = cfg.Bind("Server: features", "Flatten", true, new ConfigDescription("Landscaping: allow the Flatten task.", null, new ConfigurationManagerAttributes { IsAdminOnly = sync }));
        // The ModConfig prefix names the same static fields as the bare assignments above. These
        // display entries carry no admin attribute.
        ModConfig.ShowOnMap = cfg.Bind("Map", "ShowOnMap", true,
            "Show a pin for every Peltedex on the map and minimap, named after his job.");
        ModConfig.ShowLabelInTooltip = cfg.Bind("Labels", "ShowLabelInTooltip", true,
            "Item tooltips say which chest label Peltedex puts the item under.");
        ModConfig.NestSound = cfg.Bind("Nest", "NestSound", false,
            "Play the nest's ambient sound (the greydwarf nest loop). Takes effect immediately.");
        // The defaults are the Unity KeyCodes L, P and K.
        ModConfig.LabelKey = cfg.Bind("Input", "LabelKey", KeyCode.L,
            "Hover a chest and press to cycle its label. Hold Shift to cycle backwards.");
        ModConfig.PauseKey = cfg.Bind("Input", "PauseKey", KeyCode.P,
            "Look at a nest or its Peltedex and press this to pause him where he stands; again to carry on. His job and settings are kept.");
        ModConfig.TasksKey = cfg.Bind("Input", "TasksKey", KeyCode.K,
            "Look at a nest and press to set its Peltedex's task priorities.");
    }
}
