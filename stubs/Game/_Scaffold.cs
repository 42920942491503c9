// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
public interface IDestructible { } public class SlowUpdate : UnityEngine.MonoBehaviour { } public class StaticTarget : UnityEngine.MonoBehaviour { } public partial class Terminal : UnityEngine.MonoBehaviour { }
public class RoutedMethod<T, U, V, B> { public delegate void Method(long sender, T t, U u, V v, B b); } public class RoutedMethod<T, U, V, B, K> { public delegate void Method(long sender, T t, U u, V v, B b, K k); }
public static class GameWorld { public static UnityEngine.Vector3 PlayerStart; public static void Start() { } public static Player SpawnLocalPlayer(UnityEngine.Vector3 position) { return default; } public static UnityEngine.GameObject Spawn(string prefabName, UnityEngine.Vector3 position) { return default; } }
public partial class Terminal { public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false) { return default; } }
