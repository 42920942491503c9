// Stand-in for the engine's Coroutine: the handle StartCoroutine returns.
namespace UnityEngine;

public class Coroutine : YieldInstruction
{
    internal readonly FrameLoop.Timer m_timer;

    internal Coroutine(FrameLoop.Timer timer) => m_timer = timer;
}
