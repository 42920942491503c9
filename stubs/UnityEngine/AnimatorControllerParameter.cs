// Stand-in for the engine's AnimatorControllerParameter: a named animator parameter.
namespace UnityEngine;

public class AnimatorControllerParameter
{
    public string name { get; set; }
    public AnimatorControllerParameterType type { get; set; }
}
