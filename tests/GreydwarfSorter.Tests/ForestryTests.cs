/*
 * Drives a Forestry nest through whole felling jobs in a booted test world and checks the results
 * through chest contents, the plants standing in the scene and the nest's hover text. The
 * constructor builds a fresh world with the nest and a labelled wood chest, and Dispose clears it,
 * so no two tests share either. Each test starts a job by spawning a tree and then waits for the
 * world to show the outcome.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class ForestryTests : System.IDisposable
{
    private readonly SorterStation _nest;
    private readonly Container _wood;

    // A Forestry nest with a chest labelled for wood, holding one to go by.
    public ForestryTests()
    {
        World.Boot();
        _nest = World.Nest(SorterStation.Mode.Forestry, new Vector3(0, 32, 6));
        // The one Wood gives the chest something to go by besides its label; later counts include
        // it, so waiting for 11 means at least ten came from the tree.
        _wood = World.Labelled(new Vector3(-3, 32, 9), "wood", ("Wood", 1));
    }

    public void Dispose() => World.Clear();

    [Fact]
    public void TreeIsFelledAndItsWoodAndResinPutAway()
    {
        // Resin is given priority 2 under Forestry before the tree appears. The wait below needs
        // three things: the tree destroyed (a destroyed Unity object tests false), the wood in the
        // chest and some resin there too.
        _nest.RequestSetPriority(SorterStation.Mode.Forestry, WorkTask.Resin, 2);
        var tree = GameWorld.Spawn("Beech1", new Vector3(20, 32, 20));
        World.Until(() => !tree && World.Count(_wood.GetInventory(), "Wood") >= 11 && World.Count(_wood.GetInventory(), "Resin") > 0,
            120f, "the tree's wood and resin were not put away");
    }

    [Fact]
    public void SaplingsOwedForAFelledTreeArePlantedOnTheGroveGrid()
    {
        var seeds = World.Labelled(new Vector3(3, 32, 9), "farming", ("BeechSeeds", 15));
        World.Build("Beech_Sapling", new Vector3(20, 32, -10));
        GameWorld.Spawn("Beech1", new Vector3(20, 32, 20));
        World.Until(() => World.Hover(_nest.gameObject).Contains("3 planted"), 180f, "the saplings owed were not planted");
        // Every Plant in the scene is gathered here, so the four counted are the player's sapling
        // plus the three planted.
        var grove = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Select(p => p.transform.position).ToList();
        Assert.Equal(4, grove.Count);
        // Beside the player's sapling, each a spacing (grow radius 2, plus 1) from a neighbour
        // and none nearer.
        foreach (var p in grove)
        {
            var gaps = grove.Where(o => o != p).Select(o => Utils.DistanceXZ(o, p)).ToList();
            Assert.True(gaps.Min() > 2.9f && gaps.Min() < 3.1f, "off the grove grid: " + string.Join(", ", gaps));
        }
        // The chest started with 15 seeds, so at least 10 left means planting drew no more than 5.
        Assert.True(World.Count(seeds.GetInventory(), "BeechSeeds") >= 10, "the reserve of seeds was planted");
    }

    [Fact]
    public void TreesAreLeftByABuildingAndAtTheWoodLimit()
    {
        GameWorld.Spawn("Beech1", new Vector3(8, 32, -10));
        World.Build("wood_wall", new Vector3(8, 32, -7));
        // The notes come two minutes apart.
        Assert.True(FrameLoop.RunUntil(() => World.Hover(_nest.gameObject).Contains("Felling: 1 trees for wood you want, none 10 m clear of buildings"), 150f, 0.5f),
            "no report of the tree by the wall");

        GameWorld.Spawn("Beech1", new Vector3(20, 32, 20));
        // The chest already holds one Wood, so with the limit at 1 neither tree gives wood that is
        // wanted, and both trees must still be standing at the end.
        _nest.RequestSetWoodLimit("Wood", 1);
        Assert.True(FrameLoop.RunUntil(() => World.Hover(_nest.gameObject).Contains("Felling: 2 trees in range, but you have the limit of every wood they give"), 150f, 0.5f),
            "no report of the wood limit");
        Assert.Equal(2, Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Length);
    }
}
