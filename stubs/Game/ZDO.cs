// Stand-in for the game's ZDO: an object's networked state, typed values by int key, owner,
// position, prefab and one link to another ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    // One link at a time, as in the game: setting a link of another type replaces it.
    public ZDOExtraData.ConnectionType m_connectionType;
    public ZDOID m_connection;
    // Each type has its own values, so an int and a float under one key do not clash.
    public Dictionary<(int, Type), object> m_values = new Dictionary<(int, Type), object>();

    // Valid while ZDOMan still holds it; ZNetScene.Destroy removes it.
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public int GetPrefab() => m_prefab;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        type == m_connectionType ? m_connection : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        m_connectionType = connectionType;
        m_connection = zid;
    }

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, byte[] bytes) => Put(hash, bytes);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    private void Put<T>(int hash, T value) => m_values[(hash, typeof(T))] = value;

    private T Get<T>(int hash, T defaultValue) =>
        m_values.TryGetValue((hash, typeof(T)), out object value) ? (T)value : defaultValue;
}
