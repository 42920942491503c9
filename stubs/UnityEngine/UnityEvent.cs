// Stand-in for the engine's UnityEvent: Invoke calls each listener in the order added.
namespace UnityEngine.Events;

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => m_listeners.Add(call);
    public void RemoveListener(UnityAction call) => m_listeners.Remove(call);

    public void Invoke()
    {
        foreach (UnityAction call in m_listeners.ToArray()) call();
    }
}
