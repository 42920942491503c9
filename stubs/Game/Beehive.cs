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

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    // Harmony target: void Beehive.Awake()
    // Harmony target: string Beehive.GetHoverText()
    public int GetHoneyLevel() { return default; }
    public ItemDrop m_honeyItem;
    public int m_maxHoney;
    public string m_name;
    public ZNetView m_nview;
    public Transform m_spawnPoint;
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }
}
