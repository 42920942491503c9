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

public partial class ZDO
{
    public bool GetBool(int hash, bool defaultValue = false) { return default; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return default; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) { return default; }
    public float GetFloat(int hash, float defaultValue = 0) { return default; }
    public int GetInt(int hash, int defaultValue = 0) { return default; }
    public long GetLong(int hash, long defaultValue = 0) { return default; }
    public long GetOwner() { return default; }
    public Vector3 GetPosition() { return default; }
    public int GetPrefab() { return default; }
    public string GetString(int hash, string defaultValue = "") { return default; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return default; }
    public bool IsValid() { return default; }
    public void Set(int hash, Vector3 value) { }
    public void Set(int hash, bool value) { }
    public void Set(int hash, byte[] bytes) { }
    public void Set(int hash, float value) { }
    public void Set(int hash, int value, bool okForNotOwner = false) { }
    public void Set(int hash, long value) { }
    public void Set(int hash, string value) { }
    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid) { }
    public void SetOwner(long uid) { }
    public void SetPosition(Vector3 pos) { }
    public ZDOID m_uid;
}
