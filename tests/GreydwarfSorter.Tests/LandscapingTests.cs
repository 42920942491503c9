/*
 * Checks the landscaping tasks of a Trenching nest by sampling terrain heights and reading the
 * nest's hover text. Ground returns the heightmap height at a point, or NaN where there is none.
 * Round samples it on a half-metre grid of 81 by 81 points, 40 m across and centred on a position,
 * so the ground before and after a task can be compared point by point. On switches one task on at
 * priority 1 under Trenching.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class LandscapingTests : System.IDisposable
{
    private readonly SorterStation _nest;

    // A Landscaping nest on the flat ground at 32.
    public LandscapingTests()
    {
        World.Boot();
        _nest = World.Nest(SorterStation.Mode.Trenching, new Vector3(0, 32, 6));
    }

    public void Dispose() => World.Clear();

    private static float Ground(float x, float z) => Heightmap.GetHeight(new Vector3(x, 0, z), out float h) ? h : float.NaN;

    // Every half metre round the nest, out to 20 m.
    private static Vector3[] Round(Vector3 at) =>
        Enumerable.Range(-40, 81).SelectMany(x => Enumerable.Range(-40, 81).Select(z => at + new Vector3(x / 2f, 0, z / 2f)))
            .Select(p => new Vector3(p.x, Ground(p.x, p.z), p.z)).ToArray();

    private void On(WorkTask task) => _nest.RequestSetPriority(SorterStation.Mode.Trenching, task, 1);

    [Fact]
    public void TrenchIsDugRoundTheBaseAtTheSetDistance()
    {
        var wall = World.Build("wood_wall", new Vector3(4, 32, 6)).GetComponent<Collider>();
        _nest.RequestSetTrenchDistance(10f);
        On(WorkTask.Trench);
        // The nest's text says how many cells are done whenever he looks for his next job.
        int Dug()
        {
            // The first group is the number of cells dug. Before the first report the match fails
            // and 0 is returned, so the wait just keeps going.
            var said = Regex.Match(World.Hover(_nest.gameObject), @"Trench: \d+% dug \((\d+) of \d+ cells\)");
            return said.Success ? int.Parse(said.Groups[1].Value) : 0;
        }
        Assert.True(FrameLoop.RunUntil(() => Dug() >= 10, 600f, 0.25f), "no progress on the nest: " + World.Hover(_nest.gameObject));
        // Down to 4 m below, or until the water (at 30) stands half a metre over the floor.
        var dug = Round(wall.transform.position).Where(p => p.y < 29.5f).ToList();
        Assert.True(dug.Count > 20, "hardly anything dug");
        foreach (var p in dug)
        {
            // Only points below 29.5 count as dug. Each must stay above 27.5, which allows half a
            // metre of slack under the 4 m limit (32 - 4 = 28).
            Assert.True(p.y > 27.5f, "dug deeper than 4 m at " + p);
            var off = Utils.DistanceXZ(wall.bounds.ClosestPoint(p), p);
            // The distance is taken in the horizontal plane from the closest point of the wall's
            // collider bounds. With the trench distance at 10 m, the 7.5 to 13.5 band allows for
            // the trench's width plus some slack.
            Assert.True(off > 7.5f && off < 13.5f, $"dug {off:0.0} m from the base, at {p}");
        }
    }

    [Fact]
    public void GroundIsFlattenedToTheNestAndPutBackByUndo()
    {
        // A mound the player raised with the hoe, 6 m from the nest.
        var raise = ZNetScene.instance.GetPrefab("raise").GetComponent<Piece>();
        // Three raise pieces stacked half a metre apart build the mound. The check after it makes
        // sure the ground rose above 33.2, so flat ground cannot pass the test by itself.
        for (int i = 0; i < 3; i++) World.Player.PlacePiece(raise, new Vector3(4, 32 + i * 0.5f, 1), Quaternion.identity);
        var before = Round(_nest.transform.position);
        Assert.True(before.Max(p => p.y) > 33.2f);
        On(WorkTask.Flatten);
        // Levelled means every sampled point lies within 0.2 m of the nest's ground height of 32.
        World.Until(() => Round(_nest.transform.position).All(p => Mathf.Abs(p.y - 32f) <= 0.2f), 120f, "the mound was not levelled");
        World.Until(() => World.Hover(_nest.gameObject).Contains("Flattened: all"), 30f, "no word of the flattening on the nest");
        Assert.Equal(1, _nest.FlattenUndoCount);

        World.Press(_nest.gameObject, ModConfig.TasksKey.Value);
        World.Button("Undo last (1)").onClick.Invoke();
        World.Press(_nest.gameObject, KeyCode.Escape);
        // Undo must restore every sampled height exactly and in the same grid order, and it also
        // turns the Flatten task off.
        Assert.Equal(before.Select(p => p.y), Round(_nest.transform.position).Select(p => p.y));
        Assert.Equal(0, _nest.Priority(WorkTask.Flatten));
    }

    [Fact]
    public void NoBuildingsNearTheNestIsReported()
    {
        On(WorkTask.Trench);
        World.Until(() => World.Hover(_nest.gameObject).Contains("Trench: no buildings near the nest to dig round"), 30f, "no report of no buildings");
    }
}
