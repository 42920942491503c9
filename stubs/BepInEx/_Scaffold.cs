// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
namespace BepInEx.Configuration { public abstract class AcceptableValueBase { } public class ConfigDefinition { } public abstract class ConfigEntryBase { } }
namespace BepInEx.Logging { public interface ILogSource { } }
namespace BepInEx { public partial class BepInDependency { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } } }
