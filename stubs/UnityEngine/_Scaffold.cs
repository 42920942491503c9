// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
namespace UnityEngine.EventSystems { public class UIBehaviour : UnityEngine.MonoBehaviour { } public class BaseEventData { } }
namespace UnityEngine.UI { public class MaskableGraphic : Graphic { } }
namespace UnityEngine.Events { public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0); public abstract class UnityEventBase { } }
namespace UnityEngine.UI { public partial class Button { public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { } } public partial class InputField { public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { } public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { } } }
namespace UnityEngine.EventSystems { public partial class EventTrigger { public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { } } }
