// Stand-in for BepInEx's ManualLogSource: log lines to standard output in BepInEx's console form.
namespace BepInEx.Logging;

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public void LogDebug(object data) => Write("Debug", data);
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    // The level is padded to seven, as BepInEx's console does: "[Info   :Peltedex] ...".
    private void Write(string level, object data)
    {
        System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
