// Stand-in for Jotunn's NetworkCompatibility attribute: nothing reads it, as server and client are
// one process here.
namespace Jotunn.Utils;

[System.AttributeUsage(System.AttributeTargets.Class)]
public class NetworkCompatibilityAttribute : System.Attribute
{
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
    {
    }
}
