// Stand-in for Jotunn's Logger: Jotunn's own log lines, under the source name "Jotunn".
using BepInEx.Logging;

namespace Jotunn;

public static class Logger
{
    private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

    public static void LogWarning(object data) => Source.LogWarning(data);
}
