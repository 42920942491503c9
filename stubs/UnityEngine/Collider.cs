// Stand-in for the engine's Collider: a shape in the world that Physics queries answer from. Each
// shape gives its closest point to a point (the point itself when inside) and its world bounds.
namespace UnityEngine;

public class Collider : Component
{
    [System.NonSerialized] private int m_reachStamp = -1;
    [System.NonSerialized] private Vector3 m_middle;
    [System.NonSerialized] private float m_reach;

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    public Bounds bounds => WorldBounds();

    public Vector3 ClosestPoint(Vector3 position) => Closest(position);

    internal virtual Vector3 Closest(Vector3 point) => transform.position;
    internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

    // A ball around the shape (its centre, returns its radius): queries skip what it keeps clear of.
    // Kept until the transform moves or the shape changes.
    internal float CachedReach(out Vector3 middle)
    {
        if (m_reachStamp < 0 || transform.LastChange() > m_reachStamp)
        {
            m_reach = Reach(out m_middle);
            m_reachStamp = Transform.Clock;
        }
        middle = m_middle;
        return m_reach;
    }

    internal void Reshaped() => m_reachStamp = -1;

    internal virtual float Reach(out Vector3 middle)
    {
        middle = transform.position;
        return 0f;
    }

    // A box in this object's space, turned and scaled with it.
    internal Vector3 ClosestOnBox(Vector3 center, Vector3 size, Vector3 point)
    {
        var local = transform.InverseTransformPoint(point);
        var half = size * 0.5f;
        var clamped = Vector3.Min(Vector3.Max(local, center - half), center + half);
        return clamped.Equals(local) ? point : transform.TransformPoint(clamped);
    }

    internal Bounds BoxBounds(Vector3 center, Vector3 size)
    {
        var bounds = new Bounds(transform.TransformPoint(center), Vector3.zero);
        var half = size * 0.5f;
        for (var corner = 0; corner < 8; corner++)
        {
            var offset = new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z);
            bounds.Encapsulate(transform.TransformPoint(center + offset));
        }
        return bounds;
    }

    internal float BoxReach(Vector3 center, Vector3 size, out Vector3 middle)
    {
        middle = transform.TransformPoint(center);
        return Vector3.Scale(size * 0.5f, transform.lossyScale).magnitude;
    }

    // A sphere swept from a to b, in world space.
    internal static Vector3 ClosestOnRound(Vector3 a, Vector3 b, float radius, Vector3 point)
    {
        var onAxis = Physics.ClosestOnSegment(a, b, point);
        var away = point - onAxis;
        return away.sqrMagnitude <= radius * radius ? point : onAxis + away.normalized * radius;
    }

    internal static Bounds RoundBounds(Vector3 a, Vector3 b, float radius)
    {
        var bounds = new Bounds();
        bounds.SetMinMax(Vector3.Min(a, b) - Vector3.one * radius, Vector3.Max(a, b) + Vector3.one * radius);
        return bounds;
    }

    internal float LargestScale()
    {
        var scale = transform.lossyScale;
        return Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
    }
}
