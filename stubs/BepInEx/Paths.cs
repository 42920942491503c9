// Stand-in for BepInEx's Paths: where config files live.
using System.IO;

namespace BepInEx;

public static class Paths
{
    /// <summary>
    /// BepInEx/config under the working directory; a test may point it elsewhere before the
    /// plug-in loads.
    /// </summary>
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}
