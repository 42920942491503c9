// Stand-in for BepInEx's BepInPlugin: the plug-in's identity, read by BaseUnityPlugin.
namespace BepInEx;

[System.AttributeUsage(System.AttributeTargets.Class)]
public class BepInPlugin : System.Attribute
{
    public string GUID { get; }
    public string Name { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }
}
