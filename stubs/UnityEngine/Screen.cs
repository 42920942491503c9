// Stand-in for the engine's Screen: a fixed 1920 by 1080 window.
namespace UnityEngine;

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}
