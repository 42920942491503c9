// Stand-in for the engine's Object: instance ids, the destroyed-is-null rule, destruction,
// cloning and the scene-wide searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int s_nextInstanceId;

    // Every component attached to a GameObject, by exact type, for the scene-wide searches.
    private static readonly Dictionary<Type, List<Component>> s_componentsByType = new Dictionary<Type, List<Component>>();
    // For each searched type, the lists of the exact types that are assignable to it.
    private static readonly Dictionary<Type, List<List<Component>>> s_searchCache = new Dictionary<Type, List<List<Component>>>();
    // The fields Instantiate copies, per type.
    private static readonly Dictionary<Type, FieldInfo[]> s_copiedFields = new Dictionary<Type, FieldInfo[]>();

    private readonly int m_instanceId = ++s_nextInstanceId;
    private string m_name;
    internal bool m_destroyed;
    internal bool m_destroyPending;

    public virtual string name { get => m_name; set => m_name = value; }

    public int GetInstanceID() => m_instanceId;

    // Destroyed objects compare equal to null, as in the engine.
    private static bool Alive(Object obj) => (object)obj != null && !obj.m_destroyed;

    public static bool operator ==(Object x, Object y)
    {
        if ((object)x == null) return !Alive(y);
        if ((object)y == null) return !Alive(x);
        return x.m_instanceId == y.m_instanceId;
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public static implicit operator bool(Object exists) => Alive(exists);

    public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !Alive(this);
    public override int GetHashCode() => m_instanceId;
    public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

    // Inside a FrameLoop step the object dies at the end of the step; outside one, at once.
    public static void Destroy(Object obj)
    {
        if (!Alive(obj) || obj.m_destroyPending) return;
        if (FrameLoop.InStep)
        {
            obj.m_destroyPending = true;
            FrameLoop.s_pendingDestroy.Add(obj);
        }
        else obj.DestroyNow();
    }

    public static void Destroy(Object obj, float t)
    {
        if (t <= 0f) Destroy(obj);
        else if (Alive(obj)) FrameLoop.Schedule(new FrameLoop.Timer { destroy = obj, due = Time.s_time + t });
    }

    public static void DestroyImmediate(Object obj)
    {
        if (Alive(obj)) obj.DestroyNow();
    }

    internal virtual void DestroyNow() => m_destroyed = true;

    internal static void Register(Component component)
    {
        if (!s_componentsByType.TryGetValue(component.GetType(), out var list))
        {
            s_componentsByType[component.GetType()] = list = new List<Component>();
            s_searchCache.Clear();
        }
        list.Add(component);
        if (component is Collider collider) Physics.s_colliders.Add(collider);
    }

    internal static void Unregister(Component component)
    {
        s_componentsByType[component.GetType()].Remove(component);
        if (component is Collider collider) Physics.s_colliders.Remove(collider);
    }

    // The registered components of type, live or not; callers filter.
    internal static IEnumerable<Component> AllOfType(Type type)
    {
        if (!s_searchCache.TryGetValue(type, out var lists))
        {
            s_searchCache[type] = lists = s_componentsByType.Where(entry => type.IsAssignableFrom(entry.Key))
                .Select(entry => entry.Value).ToList();
        }
        foreach (var list in lists)
        foreach (var component in list)
            yield return component;
    }

    // Components on active GameObjects only: prefabs and inactive objects are left out.
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) =>
        AllOfType(typeof(T)).Where(c => c.gameObject.activeInHierarchy).Cast<T>().ToArray();

    /// <summary>
    /// Unsorted here, while the engine sorts this call's results by instance ID; FindObjectsByType
    /// above ignores its sortMode as well.
    /// </summary>
    public static T[] FindObjectsOfType<T>() => FindObjectsByType<T>(FindObjectsSortMode.None);

    public static Object[] FindObjectsOfType(Type type) =>
        AllOfType(type).Where(c => c.gameObject.activeInHierarchy).ToArray<Object>();

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) =>
        Instantiate(original, position, rotation, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent)
    {
        var copy = Clone((Object)(object)original, out var root);
        if (root != null)
        {
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.Wake();
        }
        return (T)(object)copy;
    }

    // With worldPositionStays the copy keeps the original's place in the world; without, its
    // local place under the new parent.
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays)
    {
        var copy = Clone((Object)(object)original, out var root);
        if (root != null)
        {
            if (worldPositionStays)
            {
                var from = GameObjectOf((Object)(object)original).transform;
                root.transform.SetParent(parent, false);
                root.transform.position = from.position;
                root.transform.rotation = from.rotation;
            }
            else root.transform.SetParent(parent, false);
            root.Wake();
        }
        return (T)(object)copy;
    }

    public static T Instantiate<T>(T original, Transform parent) => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original) => Instantiate(original, null, true);

    private static GameObject GameObjectOf(Object obj) => obj as GameObject ?? (obj as Component)?.gameObject;

    // Copies a GameObject's hierarchy (or a component's GameObject) without waking it; plain
    // objects are copied field by field. Returns the copy of what was given.
    private static Object Clone(Object original, out GameObject root)
    {
        var source = GameObjectOf(original);
        if (source == null)
        {
            root = null;
            // A null original fails here with a NullReferenceException from GetType, while the
            // engine throws an ArgumentException.
            var plain = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, plain, new Dictionary<Object, Object>(), typeof(Object));
            plain.name = original.name + "(Clone)";
            return plain;
        }

        var map = new Dictionary<Object, Object>();
        root = CloneTree(source, map);
        root.name = source.name + "(Clone)";
        foreach (var pair in map)
        {
            if (pair.Key is Component component) CopyFields(component, pair.Value, map, typeof(Component));
        }
        return map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = source.transform is RectTransform
            ? new GameObject(source.name, typeof(RectTransform)) { layer = source.layer }
            : new GameObject(source.name) { layer = source.layer };
        copy.m_activeSelf = source.m_activeSelf;
        var from = source.transform;
        var to = copy.transform;
        to.m_localPosition = from.m_localPosition;
        to.m_localRotation = from.m_localRotation;
        to.m_localScale = from.m_localScale;
        map[source] = copy;
        map[from] = to;
        foreach (var component in source.m_components)
        {
            if (component is Transform) continue;
            map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
        }
        foreach (var child in from.m_children)
        {
            var childCopy = CloneTree(child.gameObject, map);
            childCopy.transform.m_parent = to;
            to.m_children.Add(childCopy.transform);
        }
        return copy;
    }

    // Copies the fields declared below stopAt (the engine's own bookkeeping above it is not
    // copied), shallowly: references into the cloned hierarchy go to their copies, and
    // collections become new collections.
    private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map, Type stopAt)
    {
        var type = from.GetType();
        if (!s_copiedFields.TryGetValue(type, out var fields))
        {
            var list = new List<FieldInfo>();
            // Private fields are copied too, though the engine resets them unless they are marked
            // SerializeField. Dictionaries, hash sets and queues are copied as well, which the
            // engine does not serialize. Other plain reference values stay shared, where the
            // engine deep-copies serializable classes.
            for (var t = type; t != stopAt && t != typeof(Transform); t = t.BaseType)
            {
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute))));
            }
            s_copiedFields[type] = fields = list.ToArray();
        }
        foreach (var field in fields) field.SetValue(to, CopyValue(field.GetValue(from), map));
    }

    private static bool HasEmptyConstructor(object value) => value.GetType().GetConstructor(Type.EmptyTypes) != null;

    private static object CopyValue(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case null:
            case string:
            case ValueType:
                return value;
            case Object obj:
                return map.TryGetValue(obj, out var copy) ? copy : obj;
            case UnityEngine.Events.UnityEventBase:
                // Listeners added at run time stay with the original, as in the engine.
                return Activator.CreateInstance(value.GetType());
            case Array array:
                var arrayCopy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (var i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return arrayCopy;
            case IList list when HasEmptyConstructor(list):
                var listCopy = (IList)Activator.CreateInstance(list.GetType());
                foreach (var item in list) listCopy.Add(CopyValue(item, map));
                return listCopy;
            case IDictionary dictionary when HasEmptyConstructor(dictionary):
                var dictionaryCopy = (IDictionary)Activator.CreateInstance(dictionary.GetType());
                foreach (DictionaryEntry entry in dictionary) dictionaryCopy[CopyValue(entry.Key, map)] = CopyValue(entry.Value, map);
                return dictionaryCopy;
            case IEnumerable when value.GetType().IsGenericType &&
                                  value.GetType().GetGenericTypeDefinition() is var definition &&
                                  (definition == typeof(HashSet<>) || definition == typeof(Queue<>)):
                return Activator.CreateInstance(value.GetType(), value);
            default:
                return value;
        }
    }
}
