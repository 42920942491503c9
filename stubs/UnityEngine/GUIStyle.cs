// Stand-in for the engine's GUIStyle: a plain holder of text settings.
namespace UnityEngine;

public class GUIStyle
{
    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        alignment = other.alignment;
        fontSize = other.fontSize;
        richText = other.richText;
    }

    public TextAnchor alignment { get; set; }
    public int fontSize { get; set; }
    public bool richText { get; set; }

    // Half the font size per character, one line height per line: enough to lay out a box.
    public Vector2 CalcSize(GUIContent content)
    {
        var size = fontSize > 0 ? fontSize : 13;
        var lines = content.text.Split('\n');
        var longest = 0;
        foreach (var line in lines) longest = System.Math.Max(longest, line.Length);
        return new Vector2(longest * size * 0.5f, lines.Length * size * 1.2f);
    }
}
