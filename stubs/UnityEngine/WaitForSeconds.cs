// Stand-in for the engine's WaitForSeconds: a coroutine yields it to wait that long.
namespace UnityEngine;

public class WaitForSeconds : YieldInstruction
{
    internal readonly float m_seconds;

    public WaitForSeconds(float seconds) => m_seconds = seconds;
}
