// Stand-in for the game's PrivateArea: a ward. Inside its radius only its builder may open and
// change things.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    // Every ward awake in the world.
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public CircleProjector m_areaMarker;

    public void Awake()
    {
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool HaveAccess(long playerID)
    {
        Piece piece = GetComponent<Piece>();
        return piece && piece.GetCreator() == playerID;
    }

    // Whether the local player may act at the point: true unless a ward covering it shuts him out.
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false)
    {
        if (!Player.m_localPlayer) return true;
        long playerID = Player.m_localPlayer.GetPlayerID();
        foreach (PrivateArea area in m_allAreas)
            if (Vector3.Distance(point, area.transform.position) < area.m_radius + radius && !area.HaveAccess(playerID))
                return false;
        return true;
    }
}
