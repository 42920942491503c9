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

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    // Harmony target: void Fermenter.Awake()
    // Harmony target: string Fermenter.GetHoverText()
    public int GetContent() { return default; }
    public Fermenter.Status GetStatus() { return default; }
    public List<Fermenter.ItemConversion> m_conversion;
    public string m_name;
    public ZNetView m_nview;
    public Transform m_outputPoint;
    public float m_tapDelay;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public int m_producedItems;
        public ItemDrop m_to;
    }

    public enum Status
    {
        Empty, Exposed, Ready
    }
}
