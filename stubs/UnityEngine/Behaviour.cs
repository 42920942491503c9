// Stand-in for the engine's Behaviour: a component that can be switched off.
namespace UnityEngine;

public class Behaviour : Component
{
    private bool m_enabled = true;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            (this as MonoBehaviour)?.EnabledChanged();
        }
    }
}
