// Stand-in for the game's ZNetView: gives a networked object its ZDO when it wakes, and runs the
// RPCs registered on it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0;
    // Set while instantiating something that must not become a networked object.
    public static bool m_forceDisableInit;

    public ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        // A copy of a live object would share its ZDO and handlers; each instance gets its own.
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.AddInstance(this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = f;

    // Every peer is this one, so the call runs here at once whoever it is for.
    public void InvokeRPC(long targetID, string method, params object[] parameters) => HandleRPC(method, parameters);
    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(method, parameters);

    // A name nothing registered is ignored, as the game ignores it.
    public void HandleRPC(string method, object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate handler))
            ZRoutedRpc.Run(handler, parameters);
    }
}
