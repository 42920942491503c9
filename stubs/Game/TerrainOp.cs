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

public partial class TerrainOp : MonoBehaviour
{
    public EffectList m_onPlacedEffect;
    public TerrainOp.Settings m_settings;

    public partial class Settings
    {
        public Settings() { }
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseDelta;
        public bool m_square;
    }
}
