// Stand-in for the engine's FindObjectsSortMode.
namespace UnityEngine;

public enum FindObjectsSortMode
{
    None
}
