// Stand-in for the game's ZoneSystem: the water level, ground and solid heights, and the
// world's global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; set; }

    public float m_waterLevel = 30f;
    // Kept in lower case, as the game keeps them.
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => Heightmap.GroundHeight(p.x, p.z);

    // The top of whatever is solid under a point, looking down from heightMargin above it.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = p.y - 1000f;
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (!Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, 2000f, mask,
                QueryTriggerInteraction.Ignore))
            return false;
        height = hit.point.y;
        return true;
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}
