// Stand-in for BepInEx's BepInDependency: nothing reads it, as the host loads the one plug-in itself.
namespace BepInEx;

[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : System.Attribute
{
    public BepInDependency(string DependencyGUID)
    {
    }
}
