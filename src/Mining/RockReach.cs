using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using UnityEngine;

namespace GreydwarfSorter.Mining
{
    // Whether a rock and a standing point beside it are of use to a worker mining from home.
    public static class RockReach
    {
        // Beyond the widest mining range a nest can be given, and the slack his leash allows past
        // it, he would be called home.
        private static float Reach => SorterStation.Nums[SorterStation.Num.MineRadius].Max + 10f;

        // A point out of his reach from home, or one whose ground lies under water deeper than he
        // wades, is no place to stand and swing.
        public static bool TooFar(this Vector3 stand, Vector3 home) =>
            Utils.DistanceXZ(stand, home) > Reach || Placement.InWater(new Vector3(stand.x, Placement.Ground(stand), stand.z));

        // The ore a rock sheds lands round its foot: it can be gathered from the point when the
        // rock is within his reach of it. Whether he can stand by it is TooFar's question.
        public static bool ThrowZone(this Component rock, Vector3 at) =>
            rock && Utils.DistanceXZ(rock.transform.position, at) <= Reach;
    }
}
