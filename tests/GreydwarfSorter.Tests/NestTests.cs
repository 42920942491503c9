using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class NestTests : System.IDisposable
{
    public NestTests() => World.Boot();
    public void Dispose() => World.Clear();

    [Fact]
    public void BuiltNestSendsOutItsWorker()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, new Vector3(5, 32, 5));
        var worker = World.Worker(nest);
        Assert.NotNull(worker);
        Assert.True(worker.GetComponent<Character>().IsTamed());
    }
}
