// Stand-in for the game's ClutterSystem: the grass. There is none here, so nothing makes one.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; set; }

    public void ResetGrass(Vector3 center, float radius) { }
}
