// Stand-in for the game's InventoryGui: the window a chest opens in. An open chest is in use until
// the window shows another.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; set; }

    public Container m_currentContainer;

    public void Awake()
    {
        instance = this;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer) m_currentContainer.m_inUse = false;
        m_currentContainer = container;
        if (container) container.m_inUse = true;
    }
}
