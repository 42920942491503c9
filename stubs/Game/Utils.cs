// Stand-in for the game's Utils: prefab names and flat distances.
using UnityEngine;

public static class Utils
{
    // "Wood(Clone)" and "Wood(Clone) (1)" are both instances of the prefab "Wood".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return System.MathF.Sqrt(x * x + z * z);
    }
}
