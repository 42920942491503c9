// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
namespace UnityEngine { public class Behaviour : Component { public bool enabled { get; set; } = true; } public class YieldInstruction { } public class Coroutine : YieldInstruction { } }
namespace UnityEngine.EventSystems { public class UIBehaviour : UnityEngine.MonoBehaviour { } public class BaseEventData { } }
namespace UnityEngine.UI { public class MaskableGraphic : Graphic { } }
namespace UnityEngine.Events { public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0); public abstract class UnityEventBase { } }
namespace UnityEngine.UI { public partial class Button { public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { } } public partial class InputField { public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { } public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { } } }
namespace UnityEngine.EventSystems { public partial class EventTrigger { public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { } } }
namespace UnityEngine { public static class FrameLoop { public static void Step(float dt = 0.05f) { } public static void Run(float seconds, float dt = 0.05f) { } } public partial class GameObject { public Component AddComponent(System.Type type) { return default; } } }
