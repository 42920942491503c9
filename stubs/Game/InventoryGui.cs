// Stand-in for the game's InventoryGui: the window a chest opens in. An open chest is in use until
// the window is hidden.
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
        Hide();
        m_currentContainer = container;
        if (container) container.m_inUse = true;
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.m_inUse = false;
        m_currentContainer = null;
    }
}
