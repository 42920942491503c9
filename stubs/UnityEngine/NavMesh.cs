// Stand-in for the engine's NavMesh: the walkable surface is the ground (MeshColliders with a
// heightField); areas and agent types make no difference.
namespace UnityEngine.AI;

public static class NavMesh
{
    // The ground point under or over sourcePosition, when one is within maxDistance.
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        foreach (var collider in Physics.s_colliders)
        {
            if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            if (Physics.Ground(collider, sourcePosition) is not { } ground) continue;
            var distance = Mathf.Abs(sourcePosition.y - ground);
            if (distance > maxDistance || (hit.hit && distance >= hit.distance)) continue;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, ground, sourcePosition.z), distance = distance, hit = true };
        }
        return hit.hit;
    }

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
        SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
}
