// Stand-in for the engine's SphereCollider: a ball by centre and radius in local space.
namespace UnityEngine;

public class SphereCollider : Collider
{
    public Vector3 center { get; set { field = value; Reshaped(); } }
    public float radius { get; set { field = value; Reshaped(); } } = 0.5f;

    private Vector3 WorldCenter => transform.TransformPoint(center);

    internal override Vector3 Closest(Vector3 point) => ClosestOnRound(WorldCenter, WorldCenter, radius * LargestScale(), point);
    internal override Bounds WorldBounds() => RoundBounds(WorldCenter, WorldCenter, radius * LargestScale());

    internal override float Reach(out Vector3 middle)
    {
        middle = WorldCenter;
        return radius * LargestScale();
    }
}
