// Stand-in for the engine's Transform: place, turn and scale relative to a parent, the hierarchy
// of children, and the world values worked out through it.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();

    // Changes are stamped from one clock, so what was worked out from a transform can tell
    // whether it or a parent has moved since.
    private static int s_clock;
    private int m_changed;

    internal static int Clock => s_clock;

    /// <summary>
    /// Unity has no such stamp; this takes the newest one on the path up to the root, so a move of
    /// any ancestor counts, and 0 means nothing on that path has changed yet.
    /// </summary>
    internal int LastChange()
    {
        var latest = 0;
        for (var t = this; t is not null; t = t.m_parent) latest = System.Math.Max(latest, t.m_changed);
        return latest;
    }

    private void Moved() => m_changed = ++s_clock;

    public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; Moved(); } }
    public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value; Moved(); } }
    public Vector3 localScale { get => m_localScale; set { m_localScale = value; Moved(); } }

    public Vector3 position
    {
        get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    // Ignores the skew a turned parent with uneven scale would give.
    public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

    public Vector3 TransformPoint(Vector3 position)
    {
        var inParent = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
        return m_parent is null ? inParent : m_parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        if (m_parent is not null) position = m_parent.InverseTransformPoint(position);
        var turned = Quaternion.Inverse(m_localRotation) * (position - m_localPosition);
        return new Vector3(Unscale(turned.x, m_localScale.x), Unscale(turned.y, m_localScale.y), Unscale(turned.z, m_localScale.z));
    }

    private static float Unscale(float value, float scale) => scale == 0f ? 0f : value / scale;

    public Transform parent { get => m_parent; set => SetParent(value, true); }

    public Transform root
    {
        get
        {
            var t = this;
            while (t.m_parent is not null) t = t.m_parent;
            return t;
        }
    }

    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);

    // Moving under an inactive parent or out of one sends OnDisable or wakes the object.
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, m_parent)) return;
        Vector3 worldPosition = position, worldScale = lossyScale;
        var worldRotation = rotation;
        var wasActive = m_gameObject.activeInHierarchy;
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        Moved();
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(Unscale(worldScale.x, parentScale.x), Unscale(worldScale.y, parentScale.y), Unscale(worldScale.z, parentScale.z));
        }
        var isActive = m_gameObject.activeInHierarchy;
        if (wasActive && !isActive) m_gameObject.Sleep();
        else if (!wasActive && isActive) m_gameObject.Wake();
    }

    // A child by name, or a path of names separated by '/'; inactive children are found too.
    public Transform Find(string n)
    {
        var found = this;
        foreach (var part in n.Split('/'))
        {
            found = found.m_children.Find(child => child.name == part);
            if (found is null) return null;
        }
        return found;
    }

    /// <summary>
    /// Enumerates a copy of the children, so reparenting inside a loop skips none, unlike Unity,
    /// which walks the live list by index.
    /// </summary>
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
}
