using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class HoverNoteTests : System.IDisposable
{
    public HoverNoteTests() => World.Boot();
    public void Dispose() => World.Clear();

    [Fact]
    public void MachinesAndFiresShowWhyHeWontTendThem()
    {
        World.Labelled(new Vector3(3, 32, 9), "wood", ("Wood", 30));
        // A fire up on a platform with no way up: no path leads there.
        World.Build("wood_roof", new Vector3(6, 42, 0));
        var high = World.Build("fire_pit", new Vector3(6, 42.2f, 0));
        // With reaching on he would use it from where he stands; off, he gives up and says so.
        ModConfig.ReachWhenBlocked.Value = false;
        try
        {
            World.Nest(SorterStation.Mode.Upkeep, new Vector3(0, 32, 6));
            // The wood he fetched for it goes back, not fetched again for 5 min: then he tries once more.
            Assert.True(FrameLoop.RunUntil(() => World.Hover(high).Contains("Peltedex couldn't get to this 2× today: check the way to it is clear"),
                420f, 0.5f), "his failed walks to the fire left no note");
        }
        finally { ModConfig.ReachWhenBlocked.Value = true; }

        var fire = World.Build("fire_pit", new Vector3(-3, 32, 0));
        Assert.DoesNotContain("won't refuel", World.Hover(fire));
        World.Press(fire, KeyCode.E, KeyCode.LeftAlt);
        Assert.Contains("Peltedex won't refuel this: it's switched off", World.Hover(fire));
        var far = World.Build("fire_pit", new Vector3(0, 32, 62));
        Assert.Contains("Outside Peltedex's range: 56 m from the nest, its range is 50 m", World.Hover(far));
    }

    [Fact]
    public void NestItemsSavedInTheOldColumnsLoadIntoTheNewRows()
    {
        var nest = World.Build(StationRegistration.PrefabName, new Vector3(0, 32, 6)).GetComponent<SorterStation>().Container;
        // The nest as the old layout saved it: ten columns by five rows.
        var old = new Inventory(nest.m_name, null, 10, 5);
        foreach (var (item, x, y) in new[] { ("Wood", 3, 2), ("Stone", 8, 0), ("Flint", 9, 2), ("Resin", 9, 4) })
        {
            World.Put(old, item, 1);
            old.GetAllItems()[^1].m_gridPos = new Vector2i(x, y);
        }
        var saved = new ZPackage();
        old.Save(saved);
        nest.m_nview.GetZDO().Set("items".GetStableHashCode(), saved.GetBase64());

        nest.Load();
        var grid = nest.GetInventory();
        Assert.Equal((8, 7, 4), (grid.GetWidth(), grid.GetHeight(), grid.NrOfItems()));
        Assert.Equal("Wood", grid.GetItemAt(3, 2).m_dropPrefab.name);
        Assert.Equal("Stone", grid.GetItemAt(0, 5).m_dropPrefab.name);
        Assert.Equal("Flint", grid.GetItemAt(7, 5).m_dropPrefab.name);
        Assert.Equal("Resin", grid.GetItemAt(1, 6).m_dropPrefab.name);
    }

    [Fact]
    public void LevelEffectsOfACharacterAlreadyGoneDoNotThrow()
    {
        var greydwarf = GameWorld.Spawn("Greydwarf", new Vector3(0, 32, 10));
        var effects = greydwarf.GetComponentInChildren<LevelEffects>();
        Object.Destroy(greydwarf.GetComponent<Character>());

        Assert.Null(Record.Exception(() => effects.SetupLevelVisualization(2)));
    }
}
