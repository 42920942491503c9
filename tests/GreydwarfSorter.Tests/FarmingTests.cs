/*
 * Checks the Farming nest's work: harvesting ripe crops and loose produce, planting seeds then
 * vegetables, giving a hover reason for bare soil, feeding mills above a seed reserve, and
 * foraging up to a limit. Each test starts from a booted world with a Farming nest at NestAt, sets
 * up field, chests or mills, then runs frames with World.Until until the expected count or hover
 * text appears, or fails with the given message. The World part below adds Hoe to till ground as
 * the player, Drop to leave items on the ground, and Planted to count saplings by prefab name.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Tests;

public class FarmingTests : System.IDisposable
{
    private static readonly Vector3 NestAt = new Vector3(5, 32, 5);
    /// <summary>
    /// The plot the tests till, about 9.5 m from the nest.
    /// </summary>
    private static readonly Vector3 Field = new Vector3(8, 32, -4);
    private readonly SorterStation _nest;

    public FarmingTests()
    {
        World.Boot();
        _nest = World.Nest(SorterStation.Mode.Farming, NestAt);
    }

    public void Dispose() => World.Clear();

    /// <summary>
    /// The nest's own container, where seeds are put and mill output is collected.
    /// </summary>
    private Inventory Nest => _nest.Container.GetInventory();

    [Fact]
    public void RipeCropsAndLooseProduceOnTheFieldArePutAway()
    {
        // A chest labelled farming, 3 m west of the nest, where the harvest should end up.
        var crops = World.Labelled(NestAt + new Vector3(-3, 0, 0), "farming");
        World.Hoe(Field);
        // Three ripe carrots 1 m apart on the tilled plot, plus two loose ones: 3 + 2 = 5, the
        // count awaited below.
        for (int i = 0; i < 3; i++) GameWorld.Spawn("Pickable_Carrot", Field + new Vector3(i - 1, 0, 0));
        World.Drop("Carrot", 2, Field + new Vector3(0, 0.2f, 1));
        // A crop standing on untilled ground is no harvest of his.
        var wild = GameWorld.Spawn("Pickable_Carrot", Field + new Vector3(0, 0, 8));
        World.Until(() => World.Count(crops.GetInventory(), "Carrot") == 5, 120f, "carrots not put away");
        // Ten more seconds give him the chance to pick the wild carrot. Unity's bool test on it is
        // true only while it is not destroyed.
        FrameLoop.Run(10f);
        Assert.True(wild, "the crop off the field was picked");
    }

    [Fact]
    public void SeedsArePlantedAndThenVegetablesForSeed()
    {
        World.Hoe(Field);
        // Three seeds should give three carrot saplings, and two carrots two seed-carrot saplings.
        World.Put(Nest, "CarrotSeeds", 3);
        World.Put(Nest, "Carrot", 2);
        World.Until(() => World.Planted("sapling_carrot") == 3 && World.Planted("sapling_seedcarrot") == 2, 120f,
            "not planted");
        // Everything put in the nest for planting was used.
        Assert.Equal(0, World.Count(Nest, "CarrotSeeds") + World.Count(Nest, "Carrot"));
        // Planted with room to grow: no sapling is crowded by its neighbours.
        FrameLoop.Run(5f);
        Assert.All(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None), p => Assert.Equal(Plant.Status.Healthy, p.GetStatus()));
    }

    [Fact]
    public void BareSoilIsReportedWithItsReason()
    {
        World.Hoe(Field);
        // Each stage waits on the nest's hover text. First, no seeds are stored at all.
        World.Until(() => World.Hover(_nest.gameObject).Contains("no seeds or vegetables to plant"), 60f,
            "no report of missing seeds");
        World.Put(Nest, "Barley", 5);
        // Barley gives him something to plant, but the reason then becomes the biome.
        World.Until(() => World.Hover(_nest.gameObject).Contains("doesn't grow in this biome"), 60f,
            "no report of the wrong biome");
        // A 3 by 3 grid of roofs, 2 m apart and 3 m above the field, covers the plot, so the
        // carrot seeds added next meet the roof.
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                World.Build("wood_roof", Field + new Vector3(x * 2, 3, z * 2));
        World.Put(Nest, "CarrotSeeds", 5);
        World.Until(() => World.Hover(_nest.gameObject).Contains("is under a roof or a tree"), 60f,
            "no report of the roof");
        // With both crops limited to zero, the only reason left is the crop limit.
        _nest.RequestSetCropLimit("Carrot", 0);
        _nest.RequestSetCropLimit("Barley", 0);
        World.Until(() => World.Hover(_nest.gameObject).Contains("every crop he has seed for is at its limit"), 60f,
            "no report of the crop limit");
        // Through all four stages, no carrot was planted.
        Assert.Equal(0, World.Planted("sapling_carrot"));
    }

    [Fact]
    public void MillsGetGrainAboveTheSeedReserveAndTheirOutputIsCollected()
    {
        World.Build("windmill", NestAt + new Vector3(-4, 0, -6));
        World.Build("piece_spinningwheel", NestAt + new Vector3(0, 0, -6));
        // 23 Barley with 3 milled leaves 20, the reserve kept back for seed. The one Flax becomes
        // one thread.
        World.Put(Nest, "Barley", 23);
        World.Put(Nest, "Flax", 1);
        World.Until(() => World.Count(Nest, "BarleyFlour") == 3 && World.Count(Nest, "LinenThread") == 1, 120f,
            "flour and thread not collected");
        Assert.Equal(20, World.Count(Nest, "Barley"));
    }

    [Fact]
    public void WildFoodIsForagedUpToTheLimit()
    {
        // A limit of 2 Raspberry against three bushes 5 m apart.
        _nest.RequestSetForageLimit("Raspberry", 2);
        for (int i = 0; i < 3; i++) GameWorld.Spawn("RaspberryBush", NestAt + new Vector3(8, 0, i * 5));
        World.Until(() => World.Count(Nest, "Raspberry") == 2, 120f, "raspberries not foraged");
        // Twenty more seconds show that he stops at the limit rather than picking the third bush.
        FrameLoop.Run(20f);
        Assert.Equal(2, World.Count(Nest, "Raspberry"));
        // Exactly one pickable is still unpicked: the bush left at the limit.
        Assert.Single(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => !p.GetPicked());
    }
}

public static partial class World
{
    /// <summary>The player tills the ground round the point with the Cultivator.</summary>
    public static void Hoe(Vector3 at)
    {
        // The cultivate piece is what the Cultivator places; placing it as the player tills the
        // ground round the point.
        var cultivate = ZNetScene.instance.GetPrefab("cultivate").GetComponent<Piece>();
        Player.PlacePiece(cultivate, at, Quaternion.identity);
        FrameLoop.Step();
    }

    /// <summary>Items lying on the ground there.</summary>
    public static void Drop(string item, int count, Vector3 at)
    {
        // The prefab's item data is cloned before dropping, so the stack has its own data.
        var data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        ItemDrop.DropItem(data, count, at, Quaternion.identity);
    }

    /// <summary>
    /// Utils.GetPrefabName strips the instance suffix, so spawned saplings match the prefab name
    /// given.
    /// </summary>
    public static int Planted(string sapling) =>
        Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Count(p => Utils.GetPrefabName(p.gameObject) == sapling);
}
