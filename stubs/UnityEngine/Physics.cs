// Stand-in for the engine's Physics queries, answered from the enabled colliders of active
// GameObjects (layer mask and trigger rule honoured) and from ground surfaces (MeshCollider with a
// heightField). Nothing moves by itself: there is no simulation.
using System.Collections.Generic;

namespace UnityEngine;

public static class Physics
{
    public const int AllLayers = -1;
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

    // Ground is searched this far along a ray at most, in steps of this much across the ground.
    private const float GroundReach = 5000f;
    private const float GroundStep = 0.5f;

    private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();

    // Every collider attached to a GameObject, active or not.
    internal static readonly List<Collider> s_colliders = new List<Collider>();

    // Enabled colliders of active objects in the mask; triggers unless asked to ignore them
    // (UseGlobal counts as Collide). A list, as a callback may add or remove colliders.
    private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var found = new List<Collider>();
        foreach (var collider in s_colliders)
        {
            if ((layerMask & (1 << collider.m_gameObject.layer)) == 0 || !collider.enabled) continue;
            if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
            if (collider.m_gameObject.activeInHierarchy) found.Add(collider);
        }
        return found;
    }

    internal static float? Ground(Collider collider, Vector3 at) =>
        collider is MeshCollider { heightField: { } height } ? height(at.x, at.z) : null;

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);

    // Fills results as far as it has room; returns how many.
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var count = 0;
        foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (count == results.Length) break;
            if (Touches(collider, position, position, radius)) results[count++] = collider;
        }
        return count;
    }

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (Touches(collider, point0, point1, radius)) found.Add(collider);
        }
        return found.ToArray();
    }

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (Touches(collider, start, end, radius)) return true;
        }
        return false;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    // Recorded only: nothing collides here.
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        var pair = Pair(collider1, collider2);
        if (ignore) s_ignoredPairs.Add(pair);
        else s_ignoredPairs.Remove(pair);
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignoredPairs.Contains(Pair(collider1, collider2));

    private static (int, int) Pair(Collider a, Collider b) =>
        a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

    // Transforms are always in step with the colliders here.
    public static void SyncTransforms() { }

    internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
    {
        var along = b - a;
        var length = along.sqrMagnitude;
        if (length < 1e-12f) return a;
        return a + along * Mathf.Clamp01(Vector3.Dot(point - a, along) / length);
    }

    // Does a sphere swept from a to b touch the collider? The ground is touched when either end's
    // sphere reaches down to it.
    private static bool Touches(Collider collider, Vector3 a, Vector3 b, float radius)
    {
        if (Ground(collider, a) is { } groundA)
        {
            return a.y - radius <= groundA || b.y - radius <= Ground(collider, b);
        }
        var reach = collider.CachedReach(out var middle) + radius;
        if ((ClosestOnSegment(a, b, middle) - middle).sqrMagnitude > reach * reach) return false;

        // Closest points of the segment and the shape, by projecting back and forth.
        var onSegment = (a + b) * 0.5f;
        for (var i = 0; i < 32; i++)
        {
            var next = ClosestOnSegment(a, b, collider.Closest(onSegment));
            var moved = (next - onSegment).sqrMagnitude;
            onSegment = next;
            if (moved < 1e-12f) break;
        }
        return (collider.Closest(onSegment) - onSegment).sqrMagnitude <= radius * radius + 1e-6f;
    }

    // The nearest collider a ray meets from origin along direction.
    // A collider it starts inside is not hit, as in the engine.
    private static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        var heading = direction.normalized;
        if (heading == Vector3.zero) return false;
        var found = false;
        foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
        {
            var reached = Ground(collider, origin) != null
                ? CastOnGround(collider, origin, heading, maxDistance, out var hit)
                : CastOnShape(collider, origin, heading, maxDistance, out hit);
            if (!reached) continue;
            maxDistance = hit.distance;
            hitInfo = hit;
            found = true;
        }
        return found;
    }

    // Walks along the path and narrows down where it first goes from above the ground to below.
    private static bool CastOnGround(Collider collider, Vector3 origin, Vector3 heading, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var length = Mathf.Min(maxDistance, GroundReach);
        var across = new Vector2(heading.x, heading.z).magnitude * length;
        var steps = Mathf.Max(1, Mathf.CeilToInt(across / GroundStep));
        float Above(float t) => origin.y + heading.y * t - Ground(collider, origin + heading * t).Value;

        float before = 0f, aboveBefore = Above(0f);
        for (var i = 1; i <= steps; i++)
        {
            var after = length * i / steps;
            var aboveAfter = Above(after);
            if (aboveBefore >= 0f && aboveAfter <= 0f && (aboveBefore > 0f || aboveAfter < 0f))
            {
                for (var j = 0; j < 30; j++)
                {
                    var middle = (before + after) * 0.5f;
                    if (Above(middle) > 0f) before = middle;
                    else after = middle;
                }
                var at = origin + heading * after;
                var ground = Ground(collider, at).Value;
                const float e = 0.1f;
                var slope = new Vector3(Ground(collider, at - Vector3.right * e).Value - Ground(collider, at + Vector3.right * e).Value, 2f * e,
                    Ground(collider, at - Vector3.forward * e).Value - Ground(collider, at + Vector3.forward * e).Value);
                hit = new RaycastHit { point = new Vector3(at.x, ground, at.z), normal = slope.normalized, distance = after, collider = collider };
                return true;
            }
            before = after;
            aboveBefore = aboveAfter;
        }
        return false;
    }

    // Sphere tracing: steps forward by the gap to the shape until the gap closes.
    private static bool CastOnShape(Collider collider, Vector3 origin, Vector3 heading, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        // Where the path enters and leaves the ball around the shape.
        var reach = collider.CachedReach(out var middle);
        var along = Vector3.Dot(middle - origin, heading);
        var square = reach * reach - ((origin + heading * along) - middle).sqrMagnitude;
        if (square < 0f) return false;
        float enter = along - Mathf.Sqrt(square), exit = along + Mathf.Sqrt(square);
        if (exit < 0f || enter > maxDistance) return false;
        if ((collider.Closest(origin) - origin).magnitude <= 1e-4f) return false;
        var last = Mathf.Min(maxDistance, exit);
        var t = Mathf.Max(0f, enter);
        for (var i = 0; i < 100 && t <= last; i++)
        {
            var at = origin + heading * t;
            var surface = collider.Closest(at);
            var gap = (at - surface).magnitude;
            if (gap <= 1e-4f)
            {
                var normal = (at - surface).normalized;
                hit = new RaycastHit { point = surface, normal = normal == Vector3.zero ? -heading : normal, distance = t, collider = collider };
                return true;
            }
            t += gap;
        }
        return false;
    }
}
