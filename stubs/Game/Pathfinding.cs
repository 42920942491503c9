// Stand-in for the game's Pathfinding: a path is the straight line to a goal on walkable ground.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid, HumanoidNoSwim
    }

    public class AgentSettings
    {
        // Every area: a straight line crosses them all.
        public int m_areaMask = -1;
        public NavMeshBuildSettings m_build;
    }

    public static Pathfinding instance { get; set; }

    // How far a goal may lie from the walkable ground (above it, as up on a platform or over water
    // deeper than this) and still be walked to.
    public float m_goalReach = 5f;

    private void Awake()
    {
        instance = this;
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        if (!NavMesh.SamplePosition(to, out _, m_goalReach, GetSettings(agentType).m_areaMask)) return false;
        path.Add(from);
        path.Add(to);
        return true;
    }

    public AgentSettings GetSettings(AgentType agentType)
    {
        AgentSettings settings = new AgentSettings();
        settings.m_build.agentTypeID = (int)agentType;
        return settings;
    }

    // The game rebuilds its navmesh here; a straight line needs none.
    public void PokeArea(Vector3 point, AgentType agentType) { }
}
