// Stand-in for Jotunn's own plug-in: only its GUID, which mods name as their dependency.
using BepInEx;

namespace Jotunn;

[BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";
}
