// Stand-in for the engine's GUIContent: text to draw.
namespace UnityEngine;

public class GUIContent
{
    public string text;

    public GUIContent(string text) => this.text = text ?? "";
}
