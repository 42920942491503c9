// Stand-in for the engine's RaycastHit: what a ray or sphere cast met, and where.
namespace UnityEngine;

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider?.transform;
}
