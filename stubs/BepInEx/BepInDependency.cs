// Stand-in for BepInEx's BepInDependency: recorded only, as the host loads the one plug-in itself.
namespace BepInEx;

[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : System.Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
}
