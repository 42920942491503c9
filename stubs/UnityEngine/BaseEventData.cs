// Stand-in for the engine's BaseEventData: what an EventTrigger passes to its callbacks.
namespace UnityEngine.EventSystems;

public class BaseEventData
{
}
