// Stand-in for the engine's UIBehaviour: the base of the UI components.
namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour
{
}
