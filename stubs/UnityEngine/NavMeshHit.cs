// Stand-in for the engine's NavMeshHit: the point NavMesh.SamplePosition found.
namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public float distance { get; set; }
    public bool hit { get; set; }
}
