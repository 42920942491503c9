// Stand-in for the engine's ParticleSystem: a plain holder; no particles. The main module is a
// view onto the system, as in the engine.
namespace UnityEngine;

public class ParticleSystem : Component
{
    public struct MinMaxGradient
    {
        public Color color;

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
    }

    public struct MainModule
    {
        internal ParticleSystem m_system;

        public MinMaxGradient startColor
        {
            get => m_system.m_startColor;
            set => m_system.m_startColor = value;
        }
    }

    private MinMaxGradient m_startColor = Color.white;

    public MainModule main => new MainModule { m_system = this };
}
