// Stand-in for the engine's UnityEvent<T0>: Invoke calls each listener with the argument.
namespace UnityEngine.Events;

public abstract class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
    public void RemoveListener(UnityAction<T0> call) => m_listeners.Remove(call);

    public void Invoke(T0 arg0)
    {
        foreach (UnityAction<T0> call in m_listeners.ToArray()) call(arg0);
    }
}
