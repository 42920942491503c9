// Stand-in for the engine's Coroutine: the handle StartCoroutine returns.
namespace UnityEngine;

public class Coroutine : YieldInstruction
{
    internal Coroutine() { }
}
