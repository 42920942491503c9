// Stand-in for the engine's Selectable: a UI element the player can use, unless not interactable.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
}
