// Stand-in for the engine's EventTriggerType: the pointer events an EventTrigger answers.
namespace UnityEngine.EventSystems;

public enum EventTriggerType
{
    PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick
}
