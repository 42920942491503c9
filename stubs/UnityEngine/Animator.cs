// Stand-in for the engine's Animator: a plain holder with no animation controller.
namespace UnityEngine;

public class Animator : Behaviour
{
    public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
}
