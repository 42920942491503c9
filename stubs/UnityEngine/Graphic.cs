// Stand-in for the engine's Graphic: a UI element with a colour.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract class Graphic : UIBehaviour
{
    public Color color { get; set; } = Color.white;
}
