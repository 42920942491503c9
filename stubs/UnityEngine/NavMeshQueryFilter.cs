// Stand-in for the engine's NavMeshQueryFilter: the agent type and areas a query is for.
namespace UnityEngine.AI;

public struct NavMeshQueryFilter
{
    public int agentTypeID { get; set; }
    public int areaMask { get; set; }
}
