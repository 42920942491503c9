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

public static partial class ZDOVars
{
    public static readonly int s_creator;
    public static readonly int s_creatorIndex;
    public static readonly int s_fuel;
    public static readonly int s_health;
    public static readonly int s_lovePoints;
    public static readonly int s_piece;
    public static readonly int s_pregnant;
    public static readonly int s_state;
    public static readonly int s_tamed;
    public static readonly int s_tamedName;
}
