// Stand-in for the engine's Input: keys the host or a test presses or holds, read during the next
// FrameLoop step.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    // Asked for since the last step.
    private static readonly HashSet<KeyCode> s_toPress = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_toGoDown = new HashSet<KeyCode>();
    // The current step's.
    private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    // Stand-in-only: the key is down during the next step only.
    public static void Press(KeyCode key) => s_toPress.Add(key);

    // Stand-in-only: the key is held until released; it goes down on the next step.
    public static void Hold(KeyCode key)
    {
        if (s_held.Add(key)) s_toGoDown.Add(key);
    }

    public static void Release(KeyCode key) => s_held.Remove(key);

    public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_pressed.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

    internal static void BeginStep()
    {
        s_pressed.UnionWith(s_toPress);
        s_down.UnionWith(s_toPress);
        s_down.UnionWith(s_toGoDown);
        s_toPress.Clear();
        s_toGoDown.Clear();
    }

    internal static void EndStep()
    {
        s_pressed.Clear();
        s_down.Clear();
    }
}
