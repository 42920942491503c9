// Stand-in for the engine's Component: something attached to a GameObject; its searches are the
// GameObject's.
namespace UnityEngine;

public class Component : Object
{
    internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;

    // A component is named after its GameObject.
    public override string name
    {
        get => m_gameObject?.name;
        set { if (m_gameObject is not null) m_gameObject.name = value; }
    }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

    // The transform goes only with its GameObject.
    internal override void DestroyNow()
    {
        if (m_destroyed || this is Transform) return;
        if (m_gameObject is not null)
        {
            m_gameObject.m_components.Remove(this);
            Unregister(this);
        }
        m_destroyed = true;
    }
}
