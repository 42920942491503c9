// Stand-in for the game's Projectile: only how a hit collider leads to the thing that takes the hit.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    // The damageable object the collider belongs to, or the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        return destructible is Component component ? component.gameObject : collider.gameObject;
    }
}
