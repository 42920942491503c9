using System.Linq;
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

    private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

    [Fact]
    public void LKeyLabelsFromContentsOrCycles()
    {
        var wood = World.Chest(new Vector3(3, 32, 0), ("Wood", 20), ("Stone", 5));
        var stone = World.Chest(new Vector3(-3, 32, 0), ("Stone", 30));
        var empty = World.Chest(new Vector3(0, 32, 3));

        World.Press(wood.gameObject, KeyCode.L);
        Assert.Equal("wood", ChestLabel.Get(wood));
        Assert.Equal("[TopLeft] Chest Wood: Wood (from its contents)", LastMessage);
        World.Press(stone.gameObject, KeyCode.L);
        Assert.Equal("stone_minerals", ChestLabel.Get(stone));
        // A labelled chest cycles on from its label.
        World.Press(stone.gameObject, KeyCode.L);
        Assert.Equal("ore_coal", ChestLabel.Get(stone));

        // An empty chest cycles from no label: Auto, the first category, and Shift+L back.
        World.Press(empty.gameObject, KeyCode.L);
        Assert.Equal("auto", ChestLabel.Get(empty));
        Assert.Equal("[TopLeft] Chest Wood: Auto", LastMessage);
        World.Press(empty.gameObject, KeyCode.L);
        Assert.Equal("valuables_boss", ChestLabel.Get(empty));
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
        Button("Ore and coal").onClick.Invoke();
        Assert.Equal("ore_coal", ChestLabel.Get(chest));
        Assert.Equal("[TopLeft] Chest Wood: Ore and coal", LastMessage);
        Assert.False(GUIManager.InputBlocked);

        var wood = World.Chest(new Vector3(-3, 32, 0), ("Wood", 20));
        var meat = World.Chest(new Vector3(0, 32, 5), ("RawMeat", 3));
        var far = World.Chest(new Vector3(-15, 32, -15), ("Stone", 3));
        World.Press(chest.gameObject, KeyCode.L, KeyCode.LeftControl);
        Button("Label unlabelled chests near me from what they hold").onClick.Invoke();
        Assert.Equal(("wood", "raw_food", ""), (ChestLabel.Get(wood), ChestLabel.Get(meat), ChestLabel.Get(far)));
        Assert.Equal("ore_coal", ChestLabel.Get(chest));
        Assert.Equal("[Center] Labelled 2 chests from what they hold", LastMessage);
    }

    [Fact]
    public void HoverShowsLabelAndTooltipShowsChest()
    {
        var chest = World.Chest(new Vector3(3, 32, 0), ("Wood", 20));
        World.Player.m_hovering = chest.gameObject;
        FrameLoop.Step();
        Assert.Contains("Peltedex won't touch this", Hud.instance.m_hoverName.text);
        World.Press(chest.gameObject, KeyCode.L);
        FrameLoop.Step();
        string hover = Hud.instance.m_hoverName.text;
        Assert.Contains("[Wood]", hover);
        Assert.Contains("Set label", hover);
        Assert.Contains("Pick from the list", hover);

        var item = chest.GetInventory().GetAllItems()[0];
        Assert.Contains("Peltedex's chest: Wood", ItemDrop.ItemData.GetTooltip(item, 1, false, 0f));
    }

    private static Button Button(string text) =>
        GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
            .Single(b => b.GetComponentInChildren<Text>().text == text);
}
