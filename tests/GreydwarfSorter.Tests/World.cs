using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The tests share one world, so they run as one collection, in one order from run to run.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace GreydwarfSorter.Tests;

/// <summary>
/// The one world the tests share, started as the host starts it: the stand-in game with its base
/// content, the plug-in added to a GameObject as BepInEx adds it, Jotunn's vanilla-prefabs event
/// raised and the local player standing at the start. Tests run one at a time (xunit.runner.json)
/// and call <see cref="Clear"/> when done, so each finds the world as it was booted.
/// </summary>
public static partial class World
{
    public static readonly Player Player;
    private static readonly HashSet<GameObject> _booted;

    static World()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "peltedex-tests-" + Environment.ProcessId);
        GameWorld.Start();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        Player = GameWorld.SpawnLocalPlayer(GameWorld.PlayerStart);
        Player.m_noPlacementCost = true;
        // The base's workbench, so the pieces that need one can be built round the start.
        Build("piece_workbench", GameWorld.PlayerStart + new Vector3(-6, 0, -6));
        FrameLoop.Run(1f);
        _booted = new HashSet<GameObject>(Roots());
        Daybreak();
    }

    /// <summary>Makes sure the world is up (the static constructor does the work).</summary>
    public static void Boot() { }

    private static IEnumerable<GameObject> Roots() =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => !t.parent).Select(t => t.gameObject);

    /// <summary>
    /// Everything made since the boot goes, through ZNetScene where it is networked so its ZDO
    /// goes with it; the player is put back at the start, alive and well, with empty hands and nothing hovered.
    /// </summary>
    public static void Clear()
    {
        // A window left open is closed the player's way, so it gives the input back.
        Input.Press(KeyCode.Escape);
        FrameLoop.Step();
        foreach (var go in Roots().Where(g => !_booted.Contains(g)).ToList())
        {
            if (go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
            else Object.Destroy(go);
        }
        FrameLoop.Step();
        Player.transform.position = GameWorld.PlayerStart;
        Player.m_dead = false;
        Player.SetHealth(Player.GetMaxHealth());
        Player.GetSEMan().m_statusEffects.Clear();
        Player.m_hovering = null;
        Player.GetInventory().RemoveAll();
        Console.instance.m_lines.Clear();
        MessageHud.instance.m_messages.Clear();
        Daybreak();
    }

    // Each test starts as a new day begins, so the nest's counts of the day are its own.
    private static void Daybreak()
    {
        int Day() => EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        int day = Day();
        FrameLoop.RunUntil(() => Day() > day, 1800f, 5f);
    }

    /// <summary>Runs a console line as the player types it, and returns what it printed.</summary>
    public static List<string> Command(string line)
    {
        int from = Console.instance.m_lines.Count;
        Console.instance.TryRunCommand(line);
        FrameLoop.Step();
        return Console.instance.m_lines.Skip(from).ToList();
    }

    /// <summary>The player builds the named piece there, facing north.</summary>
    public static GameObject Build(string piece, Vector3 at)
    {
        var prefab = ZNetScene.instance.GetPrefab(piece);
        var built = Player.PlacePiece(prefab.GetComponent<Piece>(), at, Quaternion.identity);
        Assert.True(built, "could not build " + piece);
        FrameLoop.Step();
        return built;
    }

    /// <summary>A nest built by the player and switched to the mode, its worker not waited for.</summary>
    public static SorterStation BareNest(SorterStation.Mode mode, Vector3 at)
    {
        var nest = Build(StationRegistration.PrefabName, at).GetComponent<SorterStation>();
        nest.RequestSetMode(mode);
        return nest;
    }

    /// <summary>A nest built by the player, switched to the mode, once its worker has come out.</summary>
    public static SorterStation Nest(SorterStation.Mode mode, Vector3 at)
    {
        var nest = BareNest(mode, at);
        Assert.True(FrameLoop.RunUntil(() => Worker(nest), 120f), "no worker came out of the nest");
        return nest;
    }

    public static SorterAI Worker(SorterStation nest) =>
        Object.FindObjectsByType<SorterAI>(FindObjectsSortMode.None)
            .FirstOrDefault(w => w.GetComponent<ZNetView>().GetZDO().m_uid == nest.WorkerId);

    /// <summary>A chest the player built, holding the items given (prefab name, count).</summary>
    public static Container Chest(Vector3 at, params (string item, int count)[] items)
    {
        var chest = Build("piece_chest_wood", at).GetComponent<Container>();
        foreach (var (item, count) in items) Put(chest.GetInventory(), item, count);
        return chest;
    }

    public static void Put(Inventory inventory, string item, int count) =>
        Assert.True(inventory.AddItem(ObjectDB.instance.GetItemPrefab(item), count), "no room for " + item);

    public static int Count(Inventory inventory, string item) =>
        inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    /// <summary>How many of the item lie on the ground.</summary>
    public static int OnTheGround(string item) =>
        ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == item).Sum(d => d.m_itemData.m_stack);

    /// <summary>The player looks at the object and presses the key (with a modifier held, if any).</summary>
    public static void Press(GameObject at, KeyCode key, KeyCode held = KeyCode.None)
    {
        Player.m_hovering = at;
        if (held != KeyCode.None) Input.Hold(held);
        Input.Press(key);
        FrameLoop.Step();
        if (held != KeyCode.None) Input.Release(held);
        FrameLoop.Step();
    }

    /// <summary>Steps the frame loop until the condition holds, failing the test if it never does.</summary>
    public static void Until(Func<bool> done, float seconds, string what)
    {
        Assert.True(FrameLoop.RunUntil(done, seconds), what);
    }

    /// <summary>An empty chest built by the player and labelled through the mod's labelling path, then filled.</summary>
    public static Container Labelled(Vector3 at, string label, params (string item, int count)[] items)
    {
        var chest = Chest(at);
        ChestLabel.Request(chest, label);
        foreach (var (item, count) in items) Put(chest.GetInventory(), item, count);
        return chest;
    }

    /// <summary>What the player reads while looking at the object.</summary>
    public static string Hover(GameObject at)
    {
        Player.m_hovering = at;
        FrameLoop.Step();
        Player.m_hovering = null;
        return Hud.instance.m_hoverName.text;
    }

    /// <summary>The problems in the nest's log (the K window's Log page).</summary>
    public static List<string> Problems(SorterStation nest) => nest.Log().Select(e => e.Text).ToList();

    /// <summary>The player labels the chest through the picker (Ctrl+L, then the category's button).</summary>
    public static void Label(Container chest, string category)
    {
        Press(chest.gameObject, KeyCode.L, KeyCode.LeftControl);
        Button(category).onClick.Invoke();
        FrameLoop.Step();
    }

    /// <summary>The button of the open mod window that reads so.</summary>
    public static Button Button(string text) =>
        GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == text);
}
