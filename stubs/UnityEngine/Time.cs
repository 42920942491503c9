// Stand-in for the engine's Time: the clock that FrameLoop.Step advances.
namespace UnityEngine;

public static class Time
{
    // Kept in double so thousands of steps add up without drift.
    internal static double s_time;

    public static float time => (float)s_time;
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; internal set; } = 0.02f;
    public static int frameCount { get; internal set; }
}
