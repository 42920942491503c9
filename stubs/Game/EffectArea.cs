// Stand-in for the game's EffectArea: a space with an effect on what is in it, such as a fire's
// heat and flames.
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { Fire = 2, Burning = 8 }

    // Every area awake in the world.
    public static List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    public void OnDestroy() => s_allAreas.Remove(this);

    // The first active area of one of the types within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0) =>
        s_allAreas.Find(area => area.gameObject.activeInHierarchy && (area.m_type & type) != 0
            && Vector3.Distance(area.m_collider.ClosestPoint(p), p) <= radius);
}
