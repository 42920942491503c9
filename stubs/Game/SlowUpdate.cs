// Stand-in for the game's SlowUpdate: a component the game updates now and then, not every frame.
using UnityEngine;

public class SlowUpdate : MonoBehaviour
{
    public virtual void Awake() => InvokeRepeating(nameof(SUpdate), 1f, 1f);

    public virtual void SUpdate() { }
}
