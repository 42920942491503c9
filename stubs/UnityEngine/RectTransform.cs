// Stand-in for the engine's RectTransform: a UI object's transform, holding its layout values.
namespace UnityEngine;

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
}
