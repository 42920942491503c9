// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
namespace Jotunn.Managers { public interface IManager { } }
namespace Jotunn.Entities { public abstract class CustomEntity { } }
namespace Jotunn.Managers { public partial class GUIManager { public UnityEngine.GameObject CreateText(string text, UnityEngine.Transform parent, UnityEngine.Vector2 anchorMin, UnityEngine.Vector2 anchorMax, UnityEngine.Vector2 position, UnityEngine.Font font, int fontSize, UnityEngine.Color color, bool outline, UnityEngine.Color outlineColor, float width, float height) { return default; } } }
namespace Jotunn.Extensions { internal static class ScaffoldMarker { } }
namespace Jotunn.Managers { public partial class PrefabManager { public void RaiseVanillaPrefabsAvailable() { } } }
