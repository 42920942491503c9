// Stand-in for the game's PickableItem: an item lying about in the world, taken up whole.
using UnityEngine;

public class PickableItem : MonoBehaviour, Hoverable, Interactable
{
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }

    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    /// <summary>
    /// Never read here, though the game can pick the item from these.
    /// </summary>
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user.GetInventory().AddItem(m_itemPrefab.gameObject, m_stack)) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[E] Pick up");
    public string GetHoverName() => m_itemPrefab.m_itemData.m_shared.m_name;
}
