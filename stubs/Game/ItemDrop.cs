// Stand-in for the game's ItemDrop: an item lying in the world (its data saved in its ZDO), and
// the item data every inventory holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps each awake drop listed in s_instances, gives it its own copy of the prefab's item data and
/// reads the stack's saved fields back from its ZDO, falling back to the copied values. DropItem
/// spawns a clone of a stack and writes it out with Save. Interact adds a copy of the stack to the
/// user's inventory, destroying the drop when all of it fits and otherwise saving the smaller count
/// left behind.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    // Every drop awake in the world.
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    private static readonly int s_stack = "stack".GetStableHashCode();
    private static readonly int s_durability = "durability".GetStableHashCode();
    private static readonly int s_quality = "quality".GetStableHashCode();
    private static readonly int s_variant = "variant".GetStableHashCode();
    private static readonly int s_crafterID = "crafterID".GetStableHashCode();
    private static readonly int s_crafterName = "crafterName".GetStableHashCode();
    private static readonly int s_worldLevel = "worldLevel".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The prefab's data is shared by every copy; each drop gets its own.
        m_itemData = m_itemData.Clone();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        Load();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Spawns the item in the world; amount 0 drops the whole stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // Only the owner may take it.
    public bool CanPickup(bool autoPickupDelay) => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();

    public void RequestOwn() => m_nview.ClaimOwnership();

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stack, m_itemData.m_stack);
        zdo.Set(s_durability, m_itemData.m_durability);
        zdo.Set(s_quality, m_itemData.m_quality);
        zdo.Set(s_variant, m_itemData.m_variant);
        zdo.Set(s_crafterID, m_itemData.m_crafterID);
        zdo.Set(s_crafterName, m_itemData.m_crafterName);
        zdo.Set(s_worldLevel, m_itemData.m_worldLevel);
    }

    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(s_stack, m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt(s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(s_crafterName, m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt(s_worldLevel, m_itemData.m_worldLevel);
    }

    public string GetHoverText() =>
        GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    // Picked up into the user's inventory; what does not fit stays on the ground.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !CanPickup(false)) return false;
        ItemData item = m_itemData.Clone();
        if (user.GetInventory().AddItem(item))
        {
            ZNetScene.instance.Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack = item.m_stack;
        Save();
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_cheated;

        // A copy of this stack; the shared data stays shared, as every stack of an item has it.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => m_shared.m_maxDurability;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool unknown6th = false)
        {
            SharedData shared = item.m_shared;
            string text = Localization.instance.Localize(shared.m_name) + "\nWeight: " + shared.m_weight;
            if (shared.m_food > 0f)
                text += "\nHealth: " + shared.m_food + "\nStamina: " + shared.m_foodStamina + "\nEitr: " + shared.m_foodEitr;
            return text;
        }

        public enum ItemType
        {
            Ammo, AmmoNonEquipable, Attach_Atgeir, Bow, Chest, Consumable, Customization, Fish, Hands, Helmet,
            Legs, Material, Misc, None, OneHandedWeapon, Shield, Shoulder, Tool, Torch, Trinket, Trophy,
            TwoHandedWeapon, TwoHandedWeaponLeft, Utility
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.None;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}
