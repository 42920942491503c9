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

public partial class EffectList
{
    public EffectList() { }
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1, int variant = -1, ZDOID spawnerId = default(ZDOID)) { return default; }
    public EffectList.EffectData[] m_effectPrefabs;

    public partial class EffectData
    {
        public EffectData() { }
        public bool m_enabled;
        public GameObject m_prefab;
    }
}
