/*
 * Acts as the BepInEx entry point. Awake stores the logger, binds the settings, loads the category
 * registry, registers the console commands, attaches the mod's components to the plugin's own
 * GameObject, and applies every Harmony patch in the assembly. Station, worker, heal and level
 * registration waits for Jotunn's vanilla-prefabs event and runs only the first time that event
 * fires.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;

namespace GreydwarfSorter;

/// <summary>
/// Declaring the Jotunn dependency makes BepInEx load Jotunn first. The network attribute requires
/// clients to have the mod, with matching major and minor versions.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.quavivo.greydwarfsorter";
    public const string ModName = "Peltedex";
    public const string ModVersion = "1.0.1";

    /// <summary>
    /// Set at the start of Awake, so it is null before the plugin wakes.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// The Harmony instance is identified by the plugin GUID.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(ModGuid);

    private void Awake()
    {
        // Set first so that every later step can write to the log.
        Log = Logger;
        // Settings are bound before the AddComponent calls below, because Unity runs a component's
        // Awake as soon as it is added.
        ModConfig.Bind(Config);
        Categories.CategoryRegistry.Load();
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        CommandManager.Instance.AddConsoleCommand(new Tools.DumpItemsCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.BreedCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.DropsCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.FillCarryCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.KillPeltedexCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.ClassifyCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.ClassifyAllCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.DebugCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.StressCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.FiresCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.UnusedItemsCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.SoilCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.RocksCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.RecipeCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.TidyCommand());
        CommandManager.Instance.AddConsoleCommand(new Tools.GroundCommand());
        gameObject.AddComponent<Chests.LabelInput>();
        gameObject.AddComponent<Chests.LabelPicker>();
        gameObject.AddComponent<Tools.DebugOverlay>();
        gameObject.AddComponent<Worker.MapPins>();
        gameObject.AddComponent<Pieces.TaskWindow>();
        // Patching comes last, after the settings, registry and components are all in place.
        _harmony.PatchAll();
        Log.LogInfo($"{ModName} {ModVersion} loaded");
    }

    private void OnVanillaPrefabsAvailable()
    {
        // The handler unsubscribes before it registers anything, so the registrations run only
        // once even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        Pieces.StationRegistration.Register();
        Worker.WorkerRegistration.Register();
        Worker.HealEffect.Register();
        Worker.LevelOp.Register();
    }
}
