// Stand-in for the engine's MeshCollider. There are no meshes here: its shape is the box
// meshBounds (local space), or, with a heightField, a ground surface without x/z limits.
using System;

namespace UnityEngine;

public class MeshCollider : Collider
{
    public bool convex { get; set; }

    // Stand-in-only: the box the mesh would fill, in local space.
    public Bounds meshBounds { get; set { field = value; Reshaped(); } } = new Bounds(Vector3.zero, Vector3.one);

    // Stand-in-only: the ground height at world x, z; makes this a ground surface.
    public Func<float, float, float> heightField { get; set; }

    // Under the ground counts as inside.
    internal override Vector3 Closest(Vector3 point)
    {
        if (heightField == null) return ClosestOnBox(meshBounds.center, meshBounds.size, point);
        var ground = heightField(point.x, point.z);
        return point.y <= ground ? point : new Vector3(point.x, ground, point.z);
    }

    internal override Bounds WorldBounds() => BoxBounds(meshBounds.center, meshBounds.size);
    internal override float Reach(out Vector3 middle) => BoxReach(meshBounds.center, meshBounds.size, out middle);
}
