// Stand-in for the engine's TextAnchor: where text sits in its box.
namespace UnityEngine;

public enum TextAnchor
{
    UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
}
