// Stand-in for the engine's BoxCollider: a box by centre and size in local space.
namespace UnityEngine;

public class BoxCollider : Collider
{
    public Vector3 center { get; set { field = value; Reshaped(); } }
    public Vector3 size { get; set { field = value; Reshaped(); } } = Vector3.one;

    internal override Vector3 Closest(Vector3 point) => ClosestOnBox(center, size, point);
    internal override Bounds WorldBounds() => BoxBounds(center, size);
    internal override float Reach(out Vector3 middle) => BoxReach(center, size, out middle);
}
