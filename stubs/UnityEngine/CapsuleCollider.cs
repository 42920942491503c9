// Stand-in for the engine's CapsuleCollider: a capsule by centre, radius, height and axis
// (0 x, 1 y, 2 z) in local space.
namespace UnityEngine;

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set { field = value; Reshaped(); } }
    public float radius { get; set { field = value; Reshaped(); } } = 0.5f;
    public float height { get; set { field = value; Reshaped(); } } = 2f;
    public int direction { get; set { field = value; Reshaped(); } } = 1;

    // The ends of the capsule's axis and its radius, in world space: the radius scales with the
    // larger of the other two axes.
    private void World(out Vector3 a, out Vector3 b, out float worldRadius)
    {
        var scale = transform.lossyScale;
        float along, across;
        Vector3 axis;
        switch (direction)
        {
            case 0: along = scale.x; across = Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)); axis = Vector3.right; break;
            case 2: along = scale.z; across = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)); axis = Vector3.forward; break;
            default: along = scale.y; across = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)); axis = Vector3.up; break;
        }
        worldRadius = radius * across;
        var half = Mathf.Max(height * Mathf.Abs(along) * 0.5f - worldRadius, 0f);
        var middle = transform.TransformPoint(center);
        var turned = transform.rotation * axis;
        a = middle - turned * half;
        b = middle + turned * half;
    }

    internal override Vector3 Closest(Vector3 point)
    {
        World(out var a, out var b, out var worldRadius);
        return ClosestOnRound(a, b, worldRadius, point);
    }

    internal override Bounds WorldBounds()
    {
        World(out var a, out var b, out var worldRadius);
        return RoundBounds(a, b, worldRadius);
    }

    internal override float Reach(out Vector3 middle)
    {
        World(out var a, out var b, out var worldRadius);
        middle = (a + b) * 0.5f;
        return (b - a).magnitude * 0.5f + worldRadius;
    }
}
