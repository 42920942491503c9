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

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    // Harmony target: void Container.Awake()
    // Harmony target: string Container.GetHoverText()
    public Inventory GetInventory() { return default; }
    public bool IsInUse() { return default; }
    public void UpdateUseVisual() { }
    public Sprite m_bkg;
    public EffectList m_closeEffects;
    public DropTable m_defaultItems;
    public int m_height;
    public bool m_inUse;
    public Inventory m_inventory;
    public string m_name;
    public ZNetView m_nview;
    public EffectList m_openEffects;
    public Container.PrivacySetting m_privacy;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public int m_width;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }

    public enum PrivacySetting
    {
        Group, Public
    }
}
