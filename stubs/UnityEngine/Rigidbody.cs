// Stand-in for the engine's Rigidbody: a plain holder (there is no simulation); its position and
// rotation are its transform's.
namespace UnityEngine;

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public Vector3 linearVelocity { get; set; }

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
}
