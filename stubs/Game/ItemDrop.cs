// Stand-in scaffold (generated from shared/host-surface.md): signatures only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Object = UnityEngine.Object;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public bool CanPickup(bool autoPickupDelay = true) { return default; }
    public static ItemDrop DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation) { return default; }
    public void Load() { }
    public void RequestOwn() { }
    public void Save() { }
    public bool m_autoPickup;
    public ItemDrop.ItemData m_itemData;
    public ZNetView m_nview;
    public float m_spawnTime;
    public static List<ItemDrop> s_instances;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }

    public partial class ItemData
    {
        // Harmony target: static string ItemDrop.ItemData.GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool unknown6th = false)
        public ItemDrop.ItemData Clone() { return default; }
        public float GetMaxDurability() { return default; }
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName;
        public GameObject m_dropPrefab;
        public float m_durability;
        public Vector2i m_gridPos;
        public int m_quality;
        public ItemDrop.ItemData.SharedData m_shared;
        public int m_stack;
        public int m_variant;
        public int m_worldLevel;

        public enum ItemType
        {
            Ammo, AmmoNonEquipable, Attach_Atgeir, Bow, Chest, Consumable, Customization, Fish, Hands, Helmet, Legs, Material, Misc, None, OneHandedWeapon, Shield, Shoulder, Tool, Torch, Trinket, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft, Utility
        }

        public partial class SharedData
        {
            public Attack m_attack;
            public StatusEffect m_attackStatusEffect;
            public PieceTable m_buildPieces;
            public StatusEffect m_consumeStatusEffect;
            public HitData.DamageTypes m_damages;
            public float m_food;
            public float m_foodEitr;
            public float m_foodStamina;
            public Sprite[] m_icons;
            public ItemDrop.ItemData.ItemType m_itemType;
            public int m_maxStackSize;
            public string m_name;
            public Skills.SkillType m_skillType;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_startEffect;
            public bool m_teleportable;
            public EffectList m_triggerEffect;
            public int m_value;
        }
    }
}
