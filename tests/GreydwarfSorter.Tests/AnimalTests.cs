/*
 * Checks the Husbandry mode of a SorterStation end to end: each test spawns tamed animals near the
 * nest, puts in items or presses keys, then runs the world until the expected state appears or the
 * wait fails with the given message. xUnit builds a new AnimalTests for every test, so the
 * constructor boots a fresh world and places the nest each time, and Dispose clears it afterwards.
 * The tests cover feeding above a seed reserve, marking a kind with Shift+L, butchering or culling
 * a marked kind down to its keepers, and putting dropped pelts and meat into the nest. The partial
 * World class adds the spawning and hunger helpers the tests use.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class AnimalTests : System.IDisposable
{
    private static readonly Vector3 NestAt = new Vector3(5, 32, 5);
    /// <summary>
    /// The pen lies 7 units off on both x and z, about 9.9 units from the nest, where the tests
    /// expect the nest to reach; the stray in the marking test is placed 80 units out instead.
    /// </summary>
    private static readonly Vector3 Pen = new Vector3(12, 32, 12);
    private readonly SorterStation _nest;

    public AnimalTests()
    {
        World.Boot();
        _nest = World.Nest(SorterStation.Mode.Husbandry, NestAt);
    }

    public void Dispose() => World.Clear();

    private Inventory Nest => _nest.Container.GetInventory();

    [Fact]
    public void HungryTamesAreFedAboveTheSeedReserve()
    {
        var boars = World.Tames("Boar", 2, Pen);
        var hens = World.Tames("Hen", 2, Pen + new Vector3(0, 0, 6));
        World.Put(Nest, "Raspberry", 10);
        World.Put(Nest, "CarrotSeeds", 21);
        World.Until(() => boars.All(b => !World.Hungry(b)) && hens.Count(h => !World.Hungry(h)) == 1, 120f,
            "tames not fed");
        World.Until(() => World.Hover(_nest.gameObject).Contains("Hungry Hen: no food above the seed reserve"), 60f,
            "no report of the hungry hen");
        Assert.Equal(20, World.Count(Nest, "CarrotSeeds"));
    }

    [Fact]
    public void ShiftLOnATameMarksItsKindAndMarksAgainToUnmark()
    {
        var boar = World.Tames("Boar", 1, Pen)[0];
        World.Press(boar.gameObject, KeyCode.L, KeyCode.LeftShift);
        Assert.Contains("[Center] Peltedex: butchering Boar", MessageHud.instance.m_messages);
        Assert.Contains("Peltedex butchers these", World.Hover(boar.gameObject));
        Assert.True(_nest.Butchers("Boar"));
        // The young count as their parents' kind.
        var piggy = World.Tames("Boar_piggy", 1, Pen + new Vector3(0, 0, 3))[0];
        World.Press(piggy.gameObject, KeyCode.L, KeyCode.LeftShift);
        // A second Shift+L on the same kind, here given through its young, clears the mark; the
        // hover is read from the adult boar to show that the mark belongs to the kind.
        Assert.Contains("[Center] Peltedex: not butchering Boar", MessageHud.instance.m_messages);
        Assert.Contains("Peltedex leaves these alone", World.Hover(boar.gameObject));
        // Out of the nest's range no mark is made.
        var stray = World.Tames("Boar", 1, NestAt + new Vector3(80, 0, 0))[0];
        // Count taken before the press, so an unchanged count shows no message was sent for the
        // stray.
        int said = MessageHud.instance.m_messages.Count;
        World.Press(stray.gameObject, KeyCode.L, KeyCode.LeftShift);
        // False only holds if the stray press did nothing, since the piggy press above had already
        // left Boar unmarked.
        Assert.False(_nest.Butchers("Boar"));
        Assert.Equal(said, MessageHud.instance.m_messages.Count);
    }

    [Fact]
    public void MarkedKindIsButcheredDownToItsBestBreedersAndTheMeatPutAway()
    {
        var boars = World.Tames("Boar", 5, Pen);
        // Levels come out 1, 1, 2, 3, 4, so boars[4] is the best-starred and boars[0] is kept only
        // for its name.
        for (int i = 0; i < boars.Count; i++) boars[i].SetLevel(System.Math.Max(1, i));
        boars[0].GetComponent<Tameable>().SetText("Bob");
        var piggy = World.Tames("Boar_piggy", 1, Pen + new Vector3(0, 0, 3))[0];
        var wolves = World.Tames("Wolf", 3, Pen + new Vector3(-8, 0, 0));
        World.Press(boars[0].gameObject, KeyCode.L, KeyCode.LeftShift);
        // Of the two breeders kept, named Bob is one and the best-starred the other; the piggy is young.
        World.Until(() => !boars[1] && !boars[2] && !boars[3], 120f, "spare boars not butchered");
        // Three boars were butchered, so at least 3 RawMeat is awaited in the nest.
        World.Until(() => World.Count(Nest, "RawMeat") >= 3, 60f, "meat not put away");
        // Running on after the goal shows the butchering stops at the keepers instead of only
        // passing through that state.
        FrameLoop.Run(20f);
        Assert.True(boars[0] && boars[4] && piggy);
        // The wolves are an unmarked kind and must all still exist.
        Assert.All(wolves, w => Assert.True(w));
    }

    [Fact]
    public void MarkedHensAreCulledDownToTheFlock()
    {
        var hens = World.Tames("Hen", 6, Pen);
        World.Press(hens[0].gameObject, KeyCode.L, KeyCode.LeftShift);
        World.Until(() => hens.Count(h => h) == 4, 120f, "hens not culled");
        // As with the boars, running on checks that culling stops at four rather than continuing.
        FrameLoop.Run(20f);
        Assert.Equal(4, hens.Count(h => h));
    }

    [Fact]
    public void PeltsAndMeatTheHerdDropsArePutAway()
    {
        World.Tames("Wolf", 1, Pen);
        // Dropped a little above the pen floor near the wolf; no kind is marked here, so the nest
        // collects these drops on its own.
        World.Drop("WolfPelt", 1, Pen + new Vector3(2, 0.2f, 0));
        World.Drop("WolfMeat", 2, Pen + new Vector3(-2, 0.2f, 1));
        World.Until(() => World.Count(Nest, "WolfPelt") == 1 && World.Count(Nest, "WolfMeat") == 2, 120f,
            "drops not put away");
    }
}

public static partial class World
{
    /// <summary>Tamed animals of the kind standing in a row from the point.</summary>
    public static System.Collections.Generic.List<Character> Tames(string kind, int count, Vector3 at) =>
        Enumerable.Range(0, count).Select(i =>
        {
            // Each animal stands 1.5 units further along x, so five placed at the pen sit at x 12,
            // 13.5, 15, 16.5 and 18; the ToList below spawns them at once, so reading the list
            // again does not spawn more.
            var animal = GameWorld.Spawn(kind, at + new Vector3(i * 1.5f, 0, 0)).GetComponent<Character>();
            animal.SetTamed(true);
            return animal;
        }).ToList();

    public static bool Hungry(Character animal) => animal.GetComponent<Tameable>().IsHungry();
}
