using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class MiningTests : System.IDisposable
{
    private readonly SorterStation _nest;
    private readonly Container _ore, _stone;

    // A Mining nest with a chest labelled for ore and one for stone, each holding one to go by.
    public MiningTests()
    {
        World.Boot();
        _nest = World.Nest(SorterStation.Mode.Mining, new Vector3(0, 32, 6));
        _ore = World.Labelled(new Vector3(-3, 32, 9), "ore_coal", ("CopperOre", 1));
        _stone = World.Labelled(new Vector3(3, 32, 9), "stone_minerals", ("Stone", 1));
    }

    public void Dispose() => World.Clear();

    [Fact]
    public void RockEndsAsOreAndStoneInTheirChests()
    {
        var rock = GameWorld.Spawn("rock4_copper", new Vector3(16, 32, 6));
        World.Until(() => !rock && World.Count(_ore.GetInventory(), "CopperOre") >= 5 && World.Count(_stone.GetInventory(), "Stone") >= 5,
            120f, "the rock did not end as ore and stone in their chests");
    }

    [Fact]
    public void MaterialsAtTheirLimitAreLeft()
    {
        _nest.RequestSetMineLimit("CopperOre", 1);
        _nest.RequestSetMineLimit("Stone", 1);
        var rock = GameWorld.Spawn("rock4_copper", new Vector3(16, 32, 6));
        // The notes come a minute apart.
        Assert.True(FrameLoop.RunUntil(() => World.Hover(_nest.gameObject).Contains("Mining: everything the rocks here give is at its limit"), 90f, 0.25f),
            "no report of the limits");
        Assert.True(rock, "a rock giving nothing wanted was mined");

        // With stone wanted again he mines it for its stone, and leaves its ore lying (with no
        // sorting when idle, which would tidy it away).
        _nest.RequestSetIdleSorting(false);
        _nest.RequestSetMineLimit("Stone", 500);
        World.Until(() => !rock && World.Count(_stone.GetInventory(), "Stone") >= 5, 120f, "the rock was not mined for its stone");
        FrameLoop.Run(20f, 0.2f);
        Assert.Equal(1, World.Count(_ore.GetInventory(), "CopperOre"));
        Assert.True(World.OnTheGround("CopperOre") >= 4, "the ore at its limit was taken");
    }

    [Fact]
    public void ReportsNoRocksThenOneOutOfReach()
    {
        World.Until(() => World.Hover(_nest.gameObject).Contains("Mining: no rocks or ore within 100 m of the nest"), 30f, "no report of no rocks");
        GameWorld.Spawn("MineRock_Tin", GameWorld.LakeCenter + new Vector3(0, -4, 0));
        Assert.True(FrameLoop.RunUntil(() => World.Hover(_nest.gameObject).Contains("Mining: 1 rocks he can't get to"), 90f, 0.25f),
            "no report of a rock out of reach");
    }
}
