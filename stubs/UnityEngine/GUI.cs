// Stand-in for the engine's immediate-mode GUI: draws nothing, records the text it was asked to
// draw in Drawn (cleared at the start of each OnGUI pass).
using System.Collections.Generic;

namespace UnityEngine;

public class GUI
{
    // Stand-in-only.
    public static readonly List<string> Drawn = new List<string>();

    public static GUISkin skin { get; set; } = new GUISkin();

    public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    public static void Box(Rect position, string text) => Drawn.Add(text);
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    public static void Label(Rect position, string text) => Drawn.Add(text);

    // Never clicked.
    public static bool Button(Rect position, string text)
    {
        Drawn.Add(text);
        return false;
    }
}
