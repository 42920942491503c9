// Stand-in for the game's Humanoid: a character that carries an inventory and items to fight with.
using UnityEngine;

/// <summary>
/// A Character that, on Awake, gets an empty eight-by-four Inventory, returned by GetInventory.
/// </summary>
public class Humanoid : Character
{
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public class RandomItem
    {
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}
