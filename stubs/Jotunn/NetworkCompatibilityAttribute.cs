// Stand-in for Jotunn's NetworkCompatibility attribute: recorded only, as server and client are
// one process here.
namespace Jotunn.Utils;

[System.AttributeUsage(System.AttributeTargets.Class)]
public class NetworkCompatibilityAttribute : System.Attribute
{
    public CompatibilityLevel EnforceModOnClients { get; }
    public VersionStrictness EnforceVersion { get; }

    public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
    {
        EnforceModOnClients = enforceMod;
        EnforceVersion = enforceVersion;
    }
}
