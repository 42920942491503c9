// Stand-in for the engine's UI Image: holds its sprite.
namespace UnityEngine.UI;

public class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
}
