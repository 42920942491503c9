/*
 * Exercises chest labelling through simulated key presses, the label picker on Jotunn's GUI layer,
 * hover text and item tooltips. Results are read back with ChestLabel.Get and with the last HUD
 * message. Every test boots a fresh world and clears it in Dispose, so chests and messages never
 * carry over from one test to the next.
 */
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GreydwarfSorter.Tests;

public class LabelTests : System.IDisposable
{
    public LabelTests() => World.Boot();
    public void Dispose() => World.Clear();

    /// <summary>
    /// Gives the newest HUD message, or null when there are none. Assertions compare it whole, so
    /// the screen-position prefix such as [TopLeft] is part of the expected text.
    /// </summary>
    private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

    [Fact]
    public void LKeyLabelsFromContentsOrCycles()
    {
        var wood = World.Chest(new Vector3(3, 32, 0), ("Wood", 20), ("Stone", 5));
        var stone = World.Chest(new Vector3(-3, 32, 0), ("Stone", 30));
        var empty = World.Chest(new Vector3(0, 32, 3));

        // This chest holds 20 Wood and 5 Stone and no label, so L takes the label from its
        // contents, and the message says "(from its contents)".
        World.Press(wood.gameObject, KeyCode.L);
        Assert.Equal("wood", ChestLabel.Get(wood));
        Assert.Equal("[TopLeft] Chest Wood: Wood (from its contents)", LastMessage);
        World.Press(stone.gameObject, KeyCode.L);
        Assert.Equal("stone_minerals", ChestLabel.Get(stone));
        // A labelled chest cycles on from its label.
        World.Press(stone.gameObject, KeyCode.L);
        // A second L on a chest that already has a label steps to the next category, here from
        // stone_minerals to ore_coal, and does not read the contents again.
        Assert.Equal("ore_coal", ChestLabel.Get(stone));

        // An empty chest cycles from no label: Auto, the first category, and Shift+L back.
        World.Press(empty.gameObject, KeyCode.L);
        Assert.Equal("auto", ChestLabel.Get(empty));
        Assert.Equal("[TopLeft] Chest Wood: Auto", LastMessage);
        World.Press(empty.gameObject, KeyCode.L);
        Assert.Equal("valuables_boss", ChestLabel.Get(empty));
        // Two Shift+L presses step back from valuables_boss through auto to no label, which
        // confirms the order no label, auto, then the categories.
        World.Press(empty.gameObject, KeyCode.L, KeyCode.LeftShift);
        World.Press(empty.gameObject, KeyCode.L, KeyCode.LeftShift);
        Assert.Equal("", ChestLabel.Get(empty));
        Assert.Equal("[TopLeft] Chest Wood: No label", LastMessage);

        // L on the nest tells his job instead.
        var nest = World.Build(StationRegistration.PrefabName, new Vector3(0, 32, -4));
        World.Press(nest, KeyCode.L);
        Assert.Equal("[TopLeft] Peltedex's job: Sorting. Press K to change it.", LastMessage);
    }

    [Fact]
    public void PickerSetsLabelAndLabelsChestsNearby()
    {
        var chest = World.Chest(new Vector3(3, 32, 0));
        World.Press(chest.gameObject, KeyCode.L, KeyCode.LeftControl);
        // No label, Auto, one per category, then the nearby and Close buttons.
        Assert.Equal(CategoryRegistry.All.Count + 4, GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Length);
        // The open picker blocks game input. Choosing a category closes the picker and lifts the
        // block again.
        Assert.True(GUIManager.InputBlocked);
        World.Button("Ore and coal").onClick.Invoke();
        Assert.Equal("ore_coal", ChestLabel.Get(chest));
        Assert.Equal("[TopLeft] Chest Wood: Ore and coal", LastMessage);
        Assert.False(GUIManager.InputBlocked);

        var wood = World.Chest(new Vector3(-3, 32, 0), ("Wood", 20));
        var meat = World.Chest(new Vector3(0, 32, 5), ("RawMeat", 3));
        // This chest is placed far from the others and must stay unlabelled. The picked chest
        // keeps ore_coal because the button labels only unlabelled chests.
        var far = World.Chest(new Vector3(-15, 32, -15), ("Stone", 3));
        World.Press(chest.gameObject, KeyCode.L, KeyCode.LeftControl);
        World.Button("Label unlabelled chests near me from what they hold").onClick.Invoke();
        Assert.Equal(("wood", "raw_food", ""), (ChestLabel.Get(wood), ChestLabel.Get(meat), ChestLabel.Get(far)));
        Assert.Equal("ore_coal", ChestLabel.Get(chest));
        Assert.Equal("[Center] Labelled 2 chests from what they hold", LastMessage);
    }

    [Fact]
    public void HoverShowsLabelAndTooltipShowsChest()
    {
        var chest = World.Chest(new Vector3(3, 32, 0), ("Wood", 20));
        // Before labelling, the hover says the worker leaves the chest alone. After L, it shows
        // the label in brackets and the two key hints.
        Assert.Contains("Peltedex won't touch this", World.Hover(chest.gameObject));
        World.Press(chest.gameObject, KeyCode.L);
        string hover = World.Hover(chest.gameObject);
        Assert.Contains("[Wood]", hover);
        Assert.Contains("[<color=yellow><b>L</b></color>] Set label  [<color=yellow><b>Ctrl+L</b></color>] Pick from the list", hover);

        // A piece holding a chest shows the same line under its own hover text, and L labels it.
        var dresser = World.Build("piece_dresser", new Vector3(-3, 32, 0));
        var drawer = dresser.transform.Find("drawer").gameObject;
        // The drawer is empty, so L gives it Auto, as it does for an empty chest.
        World.Press(drawer, KeyCode.L);
        hover = World.Hover(drawer);
        Assert.StartsWith("Dresser Drawer", hover);
        Assert.Contains("[Auto]", hover);

        var item = chest.GetInventory().GetAllItems()[0];
        Assert.Contains("Peltedex's chest: Wood", ItemDrop.ItemData.GetTooltip(item, 1, false, 0f));
        // The tooltip line depends on ShowLabelInTooltip. The finally sets it back to true even if
        // the assertion fails, so later tests start with the line shown.
        ModConfig.ShowLabelInTooltip.Value = false;
        try { Assert.DoesNotContain("Peltedex's chest", ItemDrop.ItemData.GetTooltip(item, 1, false, 0f)); }
        finally { ModConfig.ShowLabelInTooltip.Value = true; }
    }

    [Fact]
    public void OnlyChestsThePlayerBuiltAndMayUseAreLabelled()
    {
        // This chest is spawned straight into the world and not built by the player. L leaves it
        // unlabelled, and its hover offers no Set label hint.
        var wild = GameWorld.Spawn("piece_chest_wood", new Vector3(3, 32, 0)).GetComponent<Container>();
        World.Press(wild.gameObject, KeyCode.L);
        Assert.Equal("", ChestLabel.Get(wild));
        Assert.DoesNotContain("Set label", World.Hover(wild.gameObject));

        // Inside another player's ward neither L nor Ctrl+L does anything.
        var chest = World.Chest(new Vector3(-3, 32, 0), ("Wood", 20));
        World.Build("guard_stone", new Vector3(-5, 32, 2)).GetComponent<Piece>().SetCreator(2002);
        World.Press(chest.gameObject, KeyCode.L);
        World.Press(chest.gameObject, KeyCode.L, KeyCode.LeftControl);
        Assert.Equal("", ChestLabel.Get(chest));
        // No picker buttons means Ctrl+L opened nothing inside the ward.
        Assert.Empty(GUIManager.CustomGUIFront.GetComponentsInChildren<Button>());
    }
}
