using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using UnityEngine;

namespace GreydwarfSorter.Mining
{
    // Whether a rock and a standing point beside it are of use to a worker mining from home.
    public static class RockReach
    {
        // A point beyond the widest mining range a nest can be given, and the slack his leash
        // allows past it, is one he would be called home from.
        public static bool TooFar(this Vector3 stand, Vector3 home) =>
            Utils.DistanceXZ(stand, home) > SorterStation.Nums[SorterStation.Num.MineRadius].Max + 10f;

        // The ore a rock sheds lands round its foot: it can be gathered from the point when the
        // rock is within reach of it and its foot is out of the water.
        public static bool ThrowZone(this Component rock, Vector3 at) =>
            rock && !rock.transform.position.TooFar(at) && !Placement.Wet(rock.transform.position);
    }
}
