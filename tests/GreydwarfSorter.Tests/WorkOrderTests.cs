using GreydwarfSorter.Categories;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

/// <summary>
/// Crafting mode round the start's workbench at (-6, 32, -6): the nest east of the start, the
/// stock chests north of it and the Work Orders chest beside them.
/// </summary>
public class WorkOrderTests : System.IDisposable
{
    public WorkOrderTests() => World.Boot();
    public void Dispose() => World.Clear();

    private static readonly Vector3 Base = GameWorld.PlayerStart;
    private SorterStation _nest;
    private Container _orders;

    /// <summary>The nest and its worker, for each item a chest of it labelled with its category, and the Work Orders chest.</summary>
    private void Scene(params (string item, int count)[] stock)
    {
        _nest = World.Nest(SorterStation.Mode.Crafting, Base + new Vector3(4, 0, 0));
        for (int i = 0; i < stock.Length; i++)
            World.Labelled(Base + new Vector3(3 * i, 0, 4), ItemClassifier.CategoryIdOf(stock[i].item), stock[i]);
        _orders = World.Labelled(Base + new Vector3(-3, 0, 4), "work_orders");
    }

    private int Made(string item) => World.Count(_orders.GetInventory(), item);

    private string NestHover() => World.Hover(_nest.gameObject);

    [Fact]
    public void CraftsAnOrderAtTheBenchIntoTheWorkOrdersChest()
    {
        Scene(("Wood", 20), ("Stone", 10));
        _nest.RequestSetOrder(0, "Hoe", 2);
        World.Until(() => _nest.Orders()[0].Done, 120f, "the order was never done");
        Assert.Equal(2, Made("Hoe"));
        Assert.Contains("done (2)", NestHover());
    }

    [Fact]
    public void KeepStockedMakesOnlyWhatIsMissing()
    {
        Scene(("Wood", 30), ("Stone", 10));
        World.Put(_orders.GetInventory(), "Hoe", 1);
        _nest.RequestSetOrder(0, "Hoe", 2, true);
        World.Until(() => Made("Hoe") == 2, 120f, "the stock was never filled up");
        FrameLoop.Run(30f);
        Assert.Equal(2, Made("Hoe"));
        Assert.Contains("keep 2 (have 2)", NestHover());
    }

    [Fact]
    public void CookedOrderGoesOnTheStationAndComesOffDone()
    {
        Scene(("RawMeat", 5));
        var spit = World.Build("piece_cookingstation", Base + new Vector3(0, 0, -4)).GetComponent<CookingStation>();
        _nest.RequestSetOrder(0, "CookedMeat", 2);
        World.Until(() => spit.GetFreeSlot() < 0, 60f, "the raw meat never went on the station");
        World.Until(() => _nest.Orders()[0].Done, 120f, "the cooked meat never came in");
        Assert.Equal(2, Made("CookedMeat"));
        Assert.Equal(0, spit.GetFreeSlot());
    }

    /// <summary>Cooked fish is cooked from raw fish, which is cleaned here from a caught fish first.</summary>
    [Fact]
    public void AnInputThatIsNotInTheChestsIsMadeHereFirst()
    {
        Scene(("Fish1", 1));
        World.Build("piece_cookingstation", Base + new Vector3(0, 0, -4));
        _nest.RequestSetOrder(0, "FishCooked", 2);
        World.Until(() => _nest.Orders()[0].Done, 180f, "the cooked fish never came in");
        Assert.Equal(2, Made("FishCooked"));
    }

    [Fact]
    public void BrewedOrderFillsAndTapsTheFermenter()
    {
        Scene(("MeadBaseTasty", 1));
        var barrelAt = Base + new Vector3(0, 0, -4);
        var barrel = World.Build("fermenter", barrelAt).GetComponent<Fermenter>();
        World.Build("wood_roof", barrelAt + new Vector3(0, 3, 0));
        _nest.RequestSetOrder(0, "MeadTasty", 6);
        World.Until(() => barrel.GetStatus() == Fermenter.Status.Fermenting, 60f, "the fermenter was never filled");
        FrameLoop.Run(barrel.m_fermentationDuration, 10f);
        World.Until(() => _nest.Orders()[0].Done, 120f, "the mead never came in");
        Assert.Equal(6, Made("MeadTasty"));
        Assert.Equal(Fermenter.Status.Empty, barrel.GetStatus());
    }

    [Fact]
    public void BuildKitCollectsThePiecesMaterials()
    {
        Scene(("Wood", 30));
        _nest.RequestSetOrder(0, OrderBook.KitPrefix + "piece_workbench", 2);
        World.Until(() => _nest.Orders()[0].Done, 120f, "the kit was never done");
        Assert.Equal(20, Made("Wood"));
        Assert.DoesNotContain("unused", NestHover());
    }

    /// <summary>
    /// Each problem shows on the nest while it holds. The nest stands 18 m from the start's
    /// workbench, its range cut to 10 m, so the bench is out of its reach until the range grows.
    /// </summary>
    [Fact]
    public void ProblemsShowOnTheNestWhileTheyHold()
    {
        _nest = World.Nest(SorterStation.Mode.Crafting, new Vector3(-6, 32, 12));
        _nest.RequestSetRadius(10f);
        _nest.RequestSetOrder(0, "Hoe", 1);
        Shows("Work orders: label a chest Work Orders");

        _orders = World.Labelled(new Vector3(-6, 32, 6), "work_orders");
        Shows($"Hoe needs a {Localization.instance.Localize("$piece_workbench")} of level 1");

        _nest.RequestSetRadius(50f);
        Shows("Hoe needs 5 Wood, and there are 0");

        _nest.RequestSetOrder(0, "Coins", 1);
        Shows("no way to make Coins");
    }

    private void Shows(string problem) =>
        World.Until(() => NestHover().Contains(problem), 30f, "the nest never showed: " + problem);
}
