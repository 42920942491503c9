// Stand-in for BepInEx's ILogSource: something that logs under a name.
namespace BepInEx.Logging;

public interface ILogSource
{
    string SourceName { get; }
}
