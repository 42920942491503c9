// Stand-in for the engine's Camera: renders nothing; projects world points as a 60 degree
// perspective camera at its transform would.
using System.Linq;

namespace UnityEngine;

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;

    // The first enabled camera on an active object.
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(camera => camera.enabled);

    // Pixels from the bottom left, z the distance in front (negative behind).
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var local = transform.InverseTransformPoint(position);
        var scale = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) / local.z;
        return new Vector3(Screen.width * 0.5f + local.x * scale, Screen.height * 0.5f + local.y * scale, local.z);
    }
}
