// Stand-in for the engine's HorizontalWrapMode.
namespace UnityEngine;

public enum HorizontalWrapMode
{
    Wrap, Overflow
}
