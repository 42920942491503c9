// Stand-in for Jotunn's RequirementConfig: an item a piece costs, by the item's prefab name.
using UnityEngine;

namespace Jotunn.Configs;

public class RequirementConfig
{
    public string Item { get; set; }
    public int Amount { get; set; }
    public int AmountPerLevel { get; set; }

    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
    }

    /// <summary>The game's requirement, with the item looked up in ObjectDB.</summary>
    public Piece.Requirement GetRequirement()
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(Item);
        if (!item) Logger.LogWarning($"Requirement {Item} is not an item");
        return new Piece.Requirement { m_resItem = item ? item.GetComponent<ItemDrop>() : null, m_amount = Amount, m_amountPerLevel = AmountPerLevel };
    }
}
