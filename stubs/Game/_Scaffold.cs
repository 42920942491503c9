// Stand-in scaffold: base types the catalogue names only as bases.
namespace UnityEngine { public class Behaviour : Component { public bool enabled { get; set; } = true; } public class YieldInstruction { } public class Coroutine : YieldInstruction { } }
namespace UnityEngine.EventSystems { public class UIBehaviour : UnityEngine.MonoBehaviour { } public class BaseEventData { } }
namespace UnityEngine.UI { public class MaskableGraphic : Graphic { } }
namespace UnityEngine.Events { public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0); public abstract class UnityEventBase { } }
public interface IDestructible { } public interface IWaterInteractable { } public class SlowUpdate : UnityEngine.MonoBehaviour { } public class StaticTarget : UnityEngine.MonoBehaviour { } public partial class Terminal : UnityEngine.MonoBehaviour { }
namespace BepInEx.Configuration { public abstract class AcceptableValueBase { } public class ConfigDefinition { } public abstract class ConfigEntryBase { } }
namespace BepInEx.Logging { public interface ILogSource { } }
namespace Jotunn.Managers { public interface IManager { } }
namespace Jotunn.Entities { public abstract class CustomEntity { } }
namespace UnityEngine.UI { public partial class Button { public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { } } public partial class InputField { public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { } public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { } } }
namespace UnityEngine.EventSystems { public partial class EventTrigger { public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { } } }
namespace BepInEx { public partial class BepInDependency { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } } }
public class RoutedMethod<T, U, V, B> { public delegate void Method(long sender, T t, U u, V v, B b); } public class RoutedMethod<T, U, V, B, K> { public delegate void Method(long sender, T t, U u, V v, B b, K k); }
namespace Jotunn.Managers { public partial class GUIManager { public UnityEngine.GameObject CreateText(string text, UnityEngine.Transform parent, UnityEngine.Vector2 anchorMin, UnityEngine.Vector2 anchorMax, UnityEngine.Vector2 position, UnityEngine.Font font, int fontSize, UnityEngine.Color color, bool outline, UnityEngine.Color outlineColor, float width, float height) { return default; } } }
namespace Jotunn.Extensions { internal static class ScaffoldMarker { } }
namespace UnityEngine { public static class FrameLoop { public static void Step(float dt = 0.05f) { } public static void Run(float seconds, float dt = 0.05f) { } } public partial class GameObject { public Component AddComponent(System.Type type) { return default; } } }
public static class GameWorld { public static UnityEngine.Vector3 PlayerStart; public static void Start() { } public static Player SpawnLocalPlayer(UnityEngine.Vector3 position) { return default; } public static UnityEngine.GameObject Spawn(string prefabName, UnityEngine.Vector3 position) { return default; } }
public partial class Terminal { public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false) { return default; } }
namespace Jotunn.Managers { public partial class PrefabManager { public void RaiseVanillaPrefabsAvailable() { } } }
