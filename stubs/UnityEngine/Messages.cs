// Stand-in-only: the message methods of a script type, found once per type by name (most derived
// type first, any visibility, no parameters) and compiled to delegates.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine;

internal sealed class Messages
{
    private static readonly Dictionary<Type, Messages> s_byType = new Dictionary<Type, Messages>();
    private static readonly Dictionary<(Type, string), Action<MonoBehaviour>> s_byName = new Dictionary<(Type, string), Action<MonoBehaviour>>();

    public Action<MonoBehaviour> Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;

    public static Messages For(Type type)
    {
        if (s_byType.TryGetValue(type, out var messages)) return messages;
        return s_byType[type] = new Messages
        {
            Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
            FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
            OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy")
        };
    }

    // Null when the type has no such method. The call is virtual, so an override runs once.
    public static Action<MonoBehaviour> Find(Type type, string name)
    {
        if (s_byName.TryGetValue((type, name), out var found)) return found;
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            var method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (method == null) continue;
            var target = Expression.Parameter(typeof(MonoBehaviour));
            found = Expression.Lambda<Action<MonoBehaviour>>(Expression.Call(Expression.Convert(target, t), method), target).Compile();
            break;
        }
        return s_byName[(type, name)] = found;
    }
}
