// Stand-in for the engine's GameObject: a named, layered, activatable holder of components, with
// the component searches over itself, its children and its parents.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true;
    private Transform m_transform;

    public GameObject(string name)
    {
        this.name = name;
        m_transform = (Transform)Attach(new Transform());
    }

    public GameObject() : this("New Game Object") { }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var type in components) AddComponent(type);
    }

    public Transform transform => m_transform;
    public int layer { get; set; }
    public bool activeSelf => m_activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
            {
                if (!t.m_gameObject.m_activeSelf) return false;
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (value == m_activeSelf) return;
        var was = activeInHierarchy;
        m_activeSelf = value;
        if (was && !activeInHierarchy) Sleep();
        else if (!was) Wake();
    }

    // Awake runs here when the object is active in the hierarchy; otherwise when it first becomes so.
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform)) return MakeRectTransform();
        // UI graphics need a RectTransform.
        if (typeof(UI.Graphic).IsAssignableFrom(type)) MakeRectTransform();
        var component = Attach((Component)Activator.CreateInstance(type, true));
        if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
        return component;
    }

    public T AddComponent<T>() => (T)(object)AddComponent(typeof(T));

    internal Component Attach(Component component)
    {
        component.m_gameObject = this;
        m_components.Add(component);
        Register(component);
        return component;
    }

    // A UI object's transform is a RectTransform in place of the plain one, keeping its place.
    private RectTransform MakeRectTransform()
    {
        if (m_transform is RectTransform existing) return existing;
        var old = m_transform;
        var rect = new RectTransform
        {
            m_gameObject = this, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation,
            m_localScale = old.m_localScale, m_parent = old.m_parent
        };
        rect.m_children.AddRange(old.m_children);
        foreach (var child in rect.m_children) child.m_parent = rect;
        if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
        m_components[0] = rect;
        Unregister(old);
        Register(rect);
        old.m_destroyed = true;
        m_transform = rect;
        return rect;
    }

    // Awake and OnEnable through the active part of the hierarchy.
    internal void Wake()
    {
        if (!activeInHierarchy) return;
        foreach (var component in m_components.ToArray())
        {
            if (component is MonoBehaviour behaviour) behaviour.Wake();
        }
        foreach (var child in m_transform.m_children.ToArray())
        {
            if (child.m_gameObject.m_activeSelf) child.m_gameObject.Wake();
        }
    }

    // OnDisable (and the end of coroutines) through the part of the hierarchy that was active.
    internal void Sleep()
    {
        foreach (var component in m_components.ToArray())
        {
            if (component is MonoBehaviour behaviour) behaviour.Sleep();
        }
        foreach (var child in m_transform.m_children.ToArray())
        {
            if (child.m_gameObject.m_activeSelf) child.m_gameObject.Sleep();
        }
    }

    // OnDisable through the hierarchy first, then OnDestroy; children go with their parent.
    internal override void DestroyNow()
    {
        if (m_destroyed) return;
        if (activeInHierarchy) Sleep();
        foreach (var component in m_components.ToArray())
        {
            if (component is not Transform) component.DestroyNow();
        }
        foreach (var child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyNow();
        m_transform.m_parent?.m_children.Remove(m_transform);
        Unregister(m_transform);
        m_transform.m_destroyed = true;
        m_destroyed = true;
    }

    public T GetComponent<T>()
    {
        foreach (var component in m_components)
        {
            if (component is T found) return found;
        }
        return default;
    }

    public Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        Collect(found, false, true);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        Collect(found, true, includeInactive, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        Collect(found, true, includeInactive);
        return found.ToArray();
    }

    public T GetComponentInParent<T>()
    {
        for (var t = m_transform; t is not null; t = t.m_parent)
        {
            var found = t.m_gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    // Depth first from this object. Prefabs sit under an inactive root here where the engine keeps
    // them as assets, so only the active flags from this object down count, not its parents'.
    private bool Collect<T>(List<T> found, bool children, bool includeInactive, bool firstOnly = false)
    {
        if (!includeInactive && !m_activeSelf) return false;
        foreach (var component in m_components)
        {
            if (component is not T match) continue;
            found.Add(match);
            if (firstOnly) return true;
        }
        if (!children) return false;
        foreach (var child in m_transform.m_children)
        {
            if (child.m_gameObject.Collect(found, true, includeInactive, firstOnly) && firstOnly) return true;
        }
        return false;
    }
}
