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

public partial class ZDOMan
{
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) { return default; }
    public static long GetSessionID() { return default; }
    public ZDO GetZDO(ZDOID id) { return default; }
    public static ZDOMan instance { get; set; }
}
