// Stand-in for the game's Vagon (the cart): in use while its load is open (pulling it is not modelled).
using UnityEngine;

public class Vagon : MonoBehaviour
{
    public Container m_container;

    private void Awake()
    {
        m_container = GetComponentInChildren<Container>();
    }

    public bool InUse() => m_container && m_container.IsInUse();
}
