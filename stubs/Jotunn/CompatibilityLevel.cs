// Stand-in for Jotunn's CompatibilityLevel: who must have the mod for a client to join.
namespace Jotunn.Utils;

public enum CompatibilityLevel
{
    ClientMustHaveMod
}
