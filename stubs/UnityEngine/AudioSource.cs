// Stand-in for the engine's AudioSource: a plain holder; nothing plays.
namespace UnityEngine;

public class AudioSource : Behaviour
{
    public bool mute { get; set; }
}
