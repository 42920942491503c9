// Stand-in for the game's DropOnDestroyed: what something gives when it is destroyed.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed() => m_dropWhenDestroyed.DropAround(transform.position, 0.5f);
}
