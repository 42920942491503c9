/*
 * Puts a Fishing nest through its work and its refusals: catching with bait, going after a fish in
 * sight, stopping without bait or at the fish limit, and cleaning fish. Scene must run first in
 * each test, because it sets the nest and chest fields that Fish and Logged read. Results are read
 * from the chests' counts or from the nest's problem lines through World.Problems.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

/// <summary>
/// Fishing mode on the lake's south shore, 20 m from GameWorld.LakeCenter where the ground is dry
/// at 32: a workbench to build by, the nest, a chest of bait and a chest labelled for raw food,
/// where his fish go.
/// </summary>
public class FishingTests : System.IDisposable
{
    public FishingTests() => World.Boot();
    public void Dispose() => World.Clear();

    private static readonly Vector3 Shore = GameWorld.LakeCenter + new Vector3(0, 2, -20);
    private SorterStation _nest;
    private Container _bait, _fish;

    /// <summary>
    /// A bait or fish count of zero leaves that chest empty.
    /// </summary>
    private void Scene(int bait, int fish = 0)
    {
        World.Build("piece_workbench", Shore + new Vector3(-6, 0, -6));
        _nest = World.Nest(SorterStation.Mode.Fishing, Shore);
        _bait = World.Labelled(Shore + new Vector3(4, 0, -3), "weapons_ammo");
        if (bait > 0) World.Put(_bait.GetInventory(), "FishingBait", bait);
        _fish = World.Labelled(Shore + new Vector3(-4, 0, -3), "raw_food");
        if (fish > 0) World.Put(_fish.GetInventory(), "Fish1", fish);
    }

    private int Fish(string item) => World.Count(_fish.GetInventory(), item);

    /// <summary>
    /// Problem lines are matched by substring, so only the key wording is checked.
    /// </summary>
    private bool Logged(string problem) => World.Problems(_nest).Any(p => p.Contains(problem));

    [Fact]
    public void CatchesWithTheBiomesBaitAndDeliversTheFish()
    {
        // A fixed seed makes the random rolls repeat from run to run.
        Random.InitState(7);
        Scene(bait: 2);
        var worker = World.Worker(_nest);
        // A rod's attach point under the right hand bone shows that he cast.
        World.Until(() => worker.GetComponentsInChildren<Transform>().Any(t => t.name == "attach(Clone)" && t.parent.name == "Hand_R"),
            120f, "he never cast with the rod in his hand");
        World.Until(() => Fish("Fish1") == 2, 300f, "the fish never came in");
        // Two baits gave two fish, and no bait is left.
        Assert.Equal(0, World.Count(_bait.GetInventory(), "FishingBait"));
    }

    [Fact]
    public void FishesForAFishInSight()
    {
        Random.InitState(7);
        Scene(bait: 1);
        // A fish 1 m down and 6 m south of the lake centre, about 14 m out from the nest on the
        // shore.
        var fish = GameWorld.Spawn("Fish1", GameWorld.LakeCenter + new Vector3(0, -1, -6));
        World.Until(() => !fish, 120f, "the fish in sight was never caught");
        World.Until(() => Fish("Fish1") == 1, 60f, "the fish never came in");
    }

    [Fact]
    public void NoBaitIsReported()
    {
        Scene(bait: 0);
        World.Until(() => Logged("Fishing: no bait in the nest or a chest of its label in range"), 60f, "no word of the missing bait");
    }

    [Fact]
    public void StopsAtTheFishLimit()
    {
        Scene(bait: 3, fish: 2);
        // The two fish already stored meet the limit of 2 for all fish.
        _nest.RequestSetFishLimit(SorterStation.AllFish, 2);
        World.Until(() => Logged("Fishing: stopped, 2 fish stored and the limit is 2"), 60f, "no word of the limit");
        FrameLoop.Run(30f);
        // After 30 s more, no bait was used and no fish was added.
        Assert.Equal(3, World.Count(_bait.GetInventory(), "FishingBait"));
        Assert.Equal(2, Fish("Fish1"));
    }

    [Fact]
    public void CleaningTurnsAFishIntoRawFish()
    {
        Scene(bait: 0, fish: 1);
        // Priority 1 for cleaning fish in Fishing mode, with no bait to fish with.
        _nest.RequestSetPriority(SorterStation.Mode.Fishing, WorkTask.CleanFish, 1);
        // One Fish1 cleans into two FishRaw.
        World.Until(() => Fish("FishRaw") == 2, 120f, "the fish was never cleaned");
        Assert.Equal(0, Fish("Fish1"));
    }
}
