/*
 * Runs Smelting nests against the smelter, the charcoal kiln and the eitr refinery, checking what
 * goes into each, where the output ends up, and what each nest reports when a machine stops.
 * Chests are labelled by category, and Home lies a few metres off the player start. World.Outpost,
 * declared at the end, builds a workbench and a Smelting nest at a point further along the x axis.
 * That lets one test run three nests far apart, each with its own chests and machine.
 */
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class SmeltingTests : System.IDisposable
{
    public SmeltingTests() => World.Boot();
    public void Dispose() => World.Clear();

    private static readonly Vector3 Home = GameWorld.PlayerStart + new Vector3(4, 0, 4);

    [Fact]
    public void FeedsCoalAndOreIntoTheSmelterAndPutsTheBarsAway()
    {
        var smelter = World.Build("smelter", Home + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        var ore = World.Labelled(Home + new Vector3(0, 0, 6), "ore_coal", ("CopperOre", 2), ("Coal", 4));
        var bars = World.Labelled(Home + new Vector3(-3, 0, 6), "metals_parts");
        var nest = World.Nest(SorterStation.Mode.Smelting, Home);

        // Both the ore queue and the fuel must fill before any bars can come out.
        World.Until(() => smelter.GetQueueSize() > 0 && smelter.GetFuel() > 0, 60f, "nothing fed into the smelter");
        World.Until(() => World.Count(bars.GetInventory(), "Copper") == 2, 200f, "the bars never reached their chest");
        Assert.Equal(0, ore.GetInventory().NrOfItems());
        // "6 fed" is the 2 ore plus the 4 coal, which also leaves the ore chest empty.
        Assert.Contains("6 fed", World.Hover(nest.gameObject));
    }

    [Fact]
    public void RunsWoodIntoTheKilnWhenCoalIsShortKeepingTheWoodReserve()
    {
        var kiln = World.Build("charcoal_kiln", Home + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        var wood = World.Labelled(Home + new Vector3(0, 0, 6), "wood", ("Wood", 150));
        World.Nest(SorterStation.Mode.Smelting, Home);

        World.Until(() => kiln.GetQueueSize() > 0, 60f, "no wood went into the kiln");
        // The extra 20 s gives him time to put more wood in, so the exact count below would catch
        // any overfilling.
        FrameLoop.Run(20f);
        // 25 fill the kiln; the nest's reserve of 100 stays in the chest.
        Assert.Equal(125, World.Count(wood.GetInventory(), "Wood"));
    }

    [Fact]
    public void CollectsTheCoalByTheKilnIntoItsChest()
    {
        var kiln = World.Build("charcoal_kiln", Home + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        var coal = World.Labelled(Home + new Vector3(0, 0, 6), "ore_coal");
        World.Nest(SorterStation.Mode.Smelting, Home);
        // The player runs the kiln himself: three logs in through its switch.
        World.Put(World.Player.GetInventory(), "Wood", 3);
        // Each press of the kiln's add switch moves one of the player's three logs into its queue.
        for (int i = 0; i < 3; i++) World.Press(kiln.m_addOreSwitch.gameObject, KeyCode.E);
        Assert.Equal(3, kiln.GetQueueSize());

        // The three logs must end as three coal in the ore_coal chest, picked up from beside the
        // kiln.
        World.Until(() => World.Count(coal.GetInventory(), "Coal") == 3, 120f, "the coal never reached its chest");
    }

    [Fact]
    public void ReportsWhatStopsTheMachines()
    {
        // Three bases far apart, each with its own nest: ore and no coal; a kiln with wood only at
        // its reserve; an eitr refinery whose eitr is at the nest's limit.
        var noCoal = World.Outpost(150);
        // There is ore but no coal and no kiln nearby, so the smelter gets ore queued but stays
        // without fuel.
        var smelter = World.Build("smelter", noCoal.transform.position + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        World.Labelled(noCoal.transform.position + new Vector3(0, 0, 6), "ore_coal", ("CopperOre", 5));

        var reserve = World.Outpost(300);
        var kiln = World.Build("charcoal_kiln", reserve.transform.position + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        // 50 Wood is below the reserve of 100, so none of it may go into the kiln.
        World.Labelled(reserve.transform.position + new Vector3(0, 0, 6), "wood", ("Wood", 50));

        var capped = World.Outpost(450);
        // The limit on Eitr is 3, and the nest already holds 3, so the refinery's output is at its
        // limit and the Softtissue must be left alone.
        capped.RequestSetMachineLimit("Eitr", 3);
        World.Put(capped.Container.GetInventory(), "Eitr", 3);
        var refinery = World.Build("eitrrefinery", capped.transform.position + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        World.Labelled(capped.transform.position + new Vector3(0, 0, 6), "creature_materials", ("Softtissue", 5));

        // The wait ends only when all three nests report at least one problem.
        World.Until(() => World.Problems(noCoal).Count > 0 && World.Problems(reserve).Count > 0 && World.Problems(capped).Count > 0,
            90f, "not every base reported its problem");
        Assert.Contains(World.Problems(noCoal), p => p.StartsWith("Smelter fuel: ore waiting but no coal") && p.EndsWith("no charcoal kiln in range to make it"));
        Assert.True(smelter.GetQueueSize() > 0 && smelter.GetFuel() == 0);
        Assert.Contains(World.Problems(reserve), p => p.StartsWith("Kilns: coal is under the nest's stock, but the wood is at its reserve of 100"));
        Assert.Equal(0, kiln.GetQueueSize());
        Assert.Contains(World.Problems(capped), p => p.StartsWith("Machines:") && p.Contains("left alone: what it makes is at the nest's limit"));
        Assert.Equal(0, refinery.GetQueueSize());
    }
}

public static partial class World
{
    /// <summary>A base of its own along the x axis: a workbench and a Smelting nest, its worker on his way.</summary>
    public static SorterStation Outpost(float x)
    {
        // Each outpost lies x metres along the x axis from the player start, with its workbench 6
        // m off on both horizontal axes.
        var at = GameWorld.PlayerStart + new Vector3(x, 0, 0);
        Build("piece_workbench", at + new Vector3(-6, 0, -6));
        return BareNest(SorterStation.Mode.Smelting, at);
    }
}
