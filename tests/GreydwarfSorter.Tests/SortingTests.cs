/*
 * Checks the nest's Sorting mode end to end. Each test builds labelled chests and a Sorting nest
 * at NestAt, loads the nest or drops items on the ground, then waits on a condition before
 * asserting chest and nest counts. xUnit makes a new instance for every test, so the constructor's
 * Boot and Dispose's Clear bracket each one and no world state carries between tests.
 */
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class SortingTests : System.IDisposable
{
    public SortingTests() => World.Boot();
    public void Dispose() => World.Clear();

    /// <summary>
    /// Chests are built at the same height of 32, at x ±4 and z -3 or 1, a few metres from the
    /// nest.
    /// </summary>
    private static readonly Vector3 NestAt = new Vector3(0, 32, 6);

    /// <summary>A chest built beside the nest with what it holds, then labelled by the player.</summary>
    private static Container Labelled(string label, float x, float z, params (string item, int count)[] items)
    {
        // The items go in when the chest is built, before the label is set. A chest can therefore
        // start out holding things that don't match its label, which the misplaced-stack test
        // depends on.
        var chest = World.Chest(new Vector3(x, 32, z), items);
        World.Label(chest, label);
        return chest;
    }

    private static Inventory NestHolding(SorterStation nest, params (string item, int count)[] items)
    {
        // Items go straight into the nest's own container. That inventory is returned so the test
        // can read what is still there after sorting.
        var held = nest.Container.GetInventory();
        foreach (var (item, count) in items) World.Put(held, item, count);
        return held;
    }

    [Fact]
    public void NestIsSortedIntoLabelledChests()
    {
        var wood = Labelled("Wood", 4, -3).GetInventory();
        var stone = Labelled("Stone and minerals", -4, -3).GetInventory();
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        // Wood matches the Wood chest, and Stone and Flint match Stone and minerals. No chest is
        // labelled for CopperOre, so all 7 are expected to stay in the nest.
        var held = NestHolding(nest, ("Wood", 30), ("Stone", 20), ("Flint", 5), ("CopperOre", 7));

        World.Until(() => World.Count(wood, "Wood") == 30 && World.Count(stone, "Flint") == 5, 60f, "the nest was not sorted");
        Assert.Equal(20, World.Count(stone, "Stone"));
        // Seven copper ore remain and the nest holds exactly one item entry, so the wood, stone
        // and flint have all left.
        Assert.Equal((7, 1), (World.Count(held, "CopperOre"), held.NrOfItems()));
    }

    [Fact]
    public void AutoChestTakesTheFirstCategoryAndOtherItemsTakeTheRest()
    {
        var auto = Labelled("Auto", 4, -3);
        var loot = Labelled("Other items", -4, -3).GetInventory();
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        var held = NestHolding(nest, ("RawMeat", 4), ("Sap", 3));

        World.Until(() => World.Count(auto.GetInventory(), "RawMeat") == 4 && World.Count(loot, "Sap") == 3, 60f,
            "the nest was not sorted");
        // RawMeat is the first thing the Auto chest receives, and its label afterwards reads
        // raw_food. Sap goes to Other items, so the nest ends empty.
        Assert.Equal((0, "raw_food"), (held.NrOfItems(), ChestLabel.Get(auto)));
    }

    [Fact]
    public void StrictStackingKeepsToChestsAlreadyHoldingTheItem()
    {
        var stone = Labelled("Stone and minerals", 4, -3, ("Stone", 5));
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        // Strict stacking is switched on before the nest holds anything, so the first sorting pass
        // already follows it.
        nest.RequestSetStrict(true);
        var held = NestHolding(nest, ("Stone", 10), ("Flint", 5));

        World.Until(() => World.Count(stone.GetInventory(), "Stone") == 15, 60f, "the stone was not sorted");
        // Five more seconds after the stone has moved show that the flint is refused, not merely
        // still waiting its turn.
        FrameLoop.Run(5f);
        Assert.Equal((5, 0), (World.Count(held, "Flint"), World.Count(stone.GetInventory(), "Flint")));
        Assert.Contains("Strict stacking (Flint)", World.Hover(nest.gameObject));
        Assert.Contains("Strict stacking: won't take Flint (it holds other things)", World.Hover(stone.gameObject));
    }

    [Fact]
    public void LooseItemsNearTheNestAreTidiedAway()
    {
        var wood = Labelled("Wood", 4, -3).GetInventory();
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        // The wood spawned at (-7, 32, 7) lies next to this cooking station and must still be
        // there at the end.
        World.Build("piece_cookingstation", new Vector3(-8, 32, 6));
        var loose = GameWorld.Spawn("Wood", NestAt + new Vector3(3, 0, 2));
        var byCooker = GameWorld.Spawn("Wood", new Vector3(-7, 32, 7));

        // After 15 s the loose wood must still exist; a destroyed Unity object converts to false
        // in the check below.
        FrameLoop.Run(15f);
        Assert.True(loose, "picked up before it had lain long enough");
        World.Until(() => World.Count(wood, "Wood") > 0, 60f, "the loose wood was not tidied away");
        FrameLoop.Run(10f);
        // Exactly 1 Wood after 10 more seconds means only the loose piece was taken.
        Assert.Equal(1, World.Count(wood, "Wood"));
        Assert.True(byCooker, "the wood by the cooking station was taken");
    }

    [Fact]
    public void MisplacedStacksAreResortedAndPartStacksMerged()
    {
        var wrong = Labelled("Wood", 4, -3, ("Stone", 10), ("Wood", 5));
        // The 5 Wood in the wrong chest should merge into this chest's 20 to make 25, and its 10
        // Stone should go to the Stone chest, leaving it with nothing.
        var fuller = Labelled("Wood", 4, 1, ("Wood", 20));
        var stone = Labelled("Stone and minerals", -4, -3);
        World.Nest(SorterStation.Mode.Sorting, NestAt);

        World.Until(() => World.Count(stone.GetInventory(), "Stone") == 10 && World.Count(fuller.GetInventory(), "Wood") == 25,
            90f, "the chests were not re-sorted");
        Assert.Equal(0, wrong.GetInventory().NrOfItems());
    }
}
