using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Worker;

/// <summary>
///     Whether a worker standing somewhere would fit inside the walls, and
///     where near a point there is a clear, walkable spot for it.
/// </summary>
public static class Placement
{
    /// <summary>Read from the worker prefab the first time it is asked for,
    /// once the game's objects exist — a worker taller and fatter than a
    /// Peltedex, or carrying more of a scale, needs a roomier pocket.</summary>
    private static float _radius = 0.5f, _height = 1.8f;

    private static int _solid;
    private static bool _measured;

    private static void Measure()
    {
        if (_measured || !ZNetScene.instance) return;

        var prefab = ZNetScene.instance.GetPrefab(WorkerRegistration.PrefabName);
        var capsule = prefab ? prefab.GetComponent<CapsuleCollider>() : null;
        if (capsule)
        {
            // The wider of the x and z scales is used so the radius is never smaller than the body
            // on either axis.
            var scale = Mathf.Max(prefab.transform.localScale.x, prefab.transform.localScale.z);
            _radius = capsule.radius * scale;
            // The height is kept at least the diameter plus 0.1, so the capsule's two ends never
            // cross. With radius 0.5 that means at least 1.1.
            _height = Mathf.Max(capsule.height * prefab.transform.localScale.y, _radius * 2 + 0.1f);
        }

        // This is set even when ZNetScene has no prefab or capsule, so the 0.5 by 1.8 defaults
        // stay in use from then on.
        _measured = true;
    }

    /// <summary>Are the feet point and everything above it clear of walls and
    /// the ground - a capsule the worker's own, swept the length of its body.</summary>
    public static bool Fits(Vector3 feet)
    {
        Measure();
        if (_solid == 0)
        {
            _solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        }

        // A radius 10% narrower keeps a worker that only brushes a wall counted as fitting. With
        // the default radius of 0.5 it is 0.45.
        var shrunk = _radius * 0.9f;
        // The bottom sphere is lifted 0.2 above its resting height so the floor the worker stands
        // on is not counted as a hit.
        var bottom = feet + Vector3.up * (shrunk + 0.2f);
        // The top end never goes below the bottom end, even when _height is short.
        var top = feet + Vector3.up * Mathf.Max(shrunk + 0.2f, _height - shrunk);
        return !Physics.CheckCapsule(bottom, top, shrunk, _solid,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>A walkable point at <paramref name="center" />, or the center
    /// itself when there is none — same as the game looks up a home.</summary>
    public static bool FindValidPoint(out Vector3 point, Vector3 center, float range,
        Pathfinding.AgentType agent)
    {
        var pathfinding = Pathfinding.instance;
        pathfinding.PokeArea(center, agent);
        var settings = pathfinding.GetSettings(agent);
        // The locomotion's own query: the agent type and the area mask it
        // builds with.
        var filter = new NavMeshQueryFilter
            {agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask};
        if (NavMesh.SamplePosition(center, out var hit, range, filter))
        {
            point = hit.position;
            return true;
        }

        point = center;
        return false;
    }

    /// <summary>The clear spot nearest <paramref name="center" /> — walkable,
    /// kept to <paramref name="level" />'s storey when it has one, above water
    /// not under it, on the ground it stands on, and with room to stand in.
    /// Nothing near at all when there is none — the caller keeps its own spot.</summary>
    public static Vector3? ClearSpotNear(Vector3 center, float range, Pathfinding.AgentType agent,
        Vector3? level = null)
    {
        if (Try(center, agent, level, out var clear)) return clear;

        foreach (var ring in Rings)
        {
            // Rings are in increasing order, so the first ring past range ends the search.
            if (ring > range) break;
            for (var turn = 0; turn < 8; turn++)
            {
                // Each ring is tried at eight points, 45 degrees apart, so the nearest clear ring
                // wins before a farther one.
                var angle = turn * Mathf.PI / 4f;
                var candidate = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * ring;
                if (Try(candidate, agent, level, out clear)) return clear;
            }
        }

        return null;
    }

    /// <summary>One spot on the nav mesh, on the level the worker is on, off
    /// the water and above the ground under it, with room to stand -
    /// <paramref name="level" /> is the height it might be asked back at.</summary>
    private static bool Try(Vector3 candidate, Pathfinding.AgentType agent, Vector3? level,
        out Vector3 spot)
    {
        spot = Vector3.zero;
        if (!FindValidPoint(out spot, candidate, 1.5f, agent)) return false;
        // Any spot more than 2.5 above or below the given level is rejected, which keeps the
        // worker on the same storey.
        if (level is { } storey && Mathf.Abs(spot.y - storey.y) > 2.5f) return false;

        // The nav mesh point is snapped down to the solid surface under it before the water,
        // ground and room checks.
        spot = Surface(spot);
        if (InWater(spot)) return false;
        // No water, but dirt: a spot under the terrain puts the worker into
        // the ground.
        if (spot.y < Ground(spot) - 0.5f) return false;
        return Fits(spot);
    }

    /// <summary>The ground under a point - the heightmap of the place, which
    /// carries anything that has been dug into it as well as the hill.</summary>
    public static float Ground(Vector3 p)
    {
        return Heightmap.GetHeight(p, out var height)
            ? height
            : ZoneSystem.instance.GetGroundHeight(p);
    }

    /// <summary>Is this spot under the water.</summary>
    public static bool InWater(Vector3 feet)
    {
        // A spot counts as under water only when the water is more than 1 above the feet, so
        // shallow water still counts as dry.
        return Floating.GetLiquidLevel(feet, 1f, LiquidType.All) > feet.y + 1f;
    }

    /// <summary>Is this item's spot under the water, with the ground below it
    /// under the surface as well.</summary>
    public static bool Wet(Vector3 item)
    {
        var water = Floating.GetLiquidLevel(item, 1f, LiquidType.All);
        // An item is wet only when the water is above its spot and the ground under it is also
        // more than 0.3 below the water, so an item on a dry bank near the edge does not count.
        return water > item.y - 0.3f && ZoneSystem.instance &&
               ZoneSystem.instance.GetGroundHeight(item) < water - 0.3f;
    }

    /// <summary>The solid surface under a spot on the nav mesh - the spawn
    /// point sits somewhere near the foundation, which the Peltedex stands on,
    /// not through it.</summary>
    public static Vector3 Surface(Vector3 spot)
    {
        if (_solid == 0)
        {
            _solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        }

        // The ray starts 0.6 above the spot and reaches 1.5 down, so it finds a floor from 0.6
        // above the spot down to 0.9 below it.
        return Physics.Raycast(spot + Vector3.up * 0.6f, Vector3.down, out var hit, 1.5f, _solid,
            QueryTriggerInteraction.Ignore)
            ? hit.point
            : spot;
    }

    /// <summary>Where a Nest's worker waits: the nearest clear spot around the
    /// Nest's spawn position, or the spawn position itself when there is none.</summary>
    public static Vector3 HomeSpot(SorterStation station, Pathfinding.AgentType agent)
    {
        return ClearSpotNear(station.SpawnPosition, 6f, agent) ?? station.SpawnPosition;
    }

    /// <summary>Rings swept for a clear patch around a point.</summary>
    private static readonly float[] Rings = [0.75f, 1.5f, 2.5f, 3.5f, 5f, 8f];
}
