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

public partial class ZNetView : MonoBehaviour
{
    public void ClaimOwnership() { }
    public static long Everybody;
    public ZDO GetZDO() { return default; }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { }
    public void InvokeRPC(string method, params object[] parameters) { }
    public bool IsOwner() { return default; }
    public bool IsValid() { return default; }
    public void Register(string name, Action<long> f) { }
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) { }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { }
    public void Register<T, U>(string name, Action<long, T, U> f) { }
    public void Register<T>(string name, Action<long, T> f) { }
    public static bool m_forceDisableInit;
}
