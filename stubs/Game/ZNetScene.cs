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

public partial class ZNetScene : MonoBehaviour
{
    public void Destroy(GameObject go) { }
    public GameObject FindInstance(ZDOID id) { return default; }
    public ZNetView FindInstance(ZDO zdo) { return default; }
    public GameObject GetPrefab(int hash) { return default; }
    public GameObject GetPrefab(string name) { return default; }
    public static ZNetScene instance { get; set; }
    public List<GameObject> m_prefabs;
}
