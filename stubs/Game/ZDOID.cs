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

public partial struct ZDOID : System.IEquatable<ZDOID>
{
    public bool IsNone() { return default; }
    public static ZDOID None;
    public static bool operator ==(ZDOID a, ZDOID b) { return default; }
    public static bool operator !=(ZDOID a, ZDOID b) { return default; }
    public bool Equals(ZDOID other) { return default; }
}
