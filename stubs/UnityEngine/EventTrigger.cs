// Stand-in for the engine's EventTrigger: callbacks by event type; Execute fires them (what the
// pointer would do).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems;

public class EventTrigger : MonoBehaviour
{
    public class TriggerEvent : UnityEvent<BaseEventData>
    {
    }

    public class Entry
    {
        public EventTriggerType eventID;
        public TriggerEvent callback = new TriggerEvent();
    }

    public List<Entry> triggers { get; set; } = new List<Entry>();

    public void Execute(EventTriggerType id, BaseEventData eventData)
    {
        foreach (var entry in triggers.ToArray())
        {
            if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }
    }
}
