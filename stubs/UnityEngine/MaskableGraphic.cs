// Stand-in for the engine's MaskableGraphic: a Graphic a mask can clip.
namespace UnityEngine.UI;

public class MaskableGraphic : Graphic
{
}
