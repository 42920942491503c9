// Stand-in for the game's ZRoutedRpc: calls routed to a peer or to one object. One process is
// every peer, so a call runs here at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; set; }

    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T, U, V, B, K>(string name, RoutedMethod<T, U, V, B, K>.Method f) =>
        m_functions[name.GetStableHashCode()] = f;

    // Runs the handler registered under that name by the object whose ZDO is targetZDO, if it is
    // loaded.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetZDO) : null;
        if (target) target.GetComponent<ZNetView>().HandleRPC(methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate handler))
            Run(handler, parameters);
    }

    // Calls a handler as the receiving peer does: the sender first, then the arguments. A package
    // arrives as a fresh copy read from its start.
    public static void Run(Delegate handler, object[] parameters)
    {
        object[] arguments = parameters
            .Select(parameter => parameter is ZPackage package ? new ZPackage(package.GetArray()) : parameter)
            .Prepend(ZDOMan.GetSessionID())
            .ToArray();
        handler.GetType().GetMethod("Invoke").Invoke(handler, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }
}
