// Stand-in for the engine's GUISkin: the styles GUI draws with.
namespace UnityEngine;

public class GUISkin : ScriptableObject
{
    public GUIStyle box { get; set; } = new GUIStyle();
    public GUIStyle label { get; set; } = new GUIStyle();
    public GUIStyle button { get; set; } = new GUIStyle();
}
