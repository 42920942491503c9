// Stand-in for the game's CircleProjector: a ring of markers drawn on the ground, which shows
// nothing here; its settings are kept.
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public float m_speed = 0.1f;
    public GameObject m_prefab;
    public LayerMask m_mask;
}
