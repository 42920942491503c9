// Stand-in for the engine's NavMeshBuildSettings: the agent type a nav mesh is built for.
namespace UnityEngine.AI;

public struct NavMeshBuildSettings
{
    public int agentTypeID { get; set; }
}
