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

public partial class Player : Humanoid
{
    // Harmony target: void Player.OnDeath()
    // Harmony target: bool Player.TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    public static List<Player> GetAllPlayers() { return default; }
    public GameObject GetHoverObject() { return default; }
    public long GetPlayerID() { return default; }
    public string GetPlayerName() { return default; }
    public Ship GetStandingOnShip() { return default; }
    public bool IsAttachedToShip() { return default; }
    public bool TakeInput() { return default; }
    public static Player m_localPlayer;
    public GameObject m_snowShovelDefault;
    public EffectList m_snowShovelEffect;
}
