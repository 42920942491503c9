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

public partial class Humanoid : Character
{
    public Inventory GetInventory() { return default; }
    public EffectList m_consumeItemEffects;
    public GameObject[] m_defaultItems;
    public GameObject[] m_randomArmor;
    public Humanoid.RandomItem[] m_randomItems;
    public Humanoid.ItemSet[] m_randomSets;
    public GameObject[] m_randomShield;
    public GameObject[] m_randomWeapon;

    public partial class ItemSet
    {
        public GameObject[] m_items;
    }

    public partial class RandomItem
    {
    }
}
