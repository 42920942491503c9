// Stand-in for Jotunn's VersionStrictness: how closely client and server versions must match.
namespace Jotunn.Utils;

public enum VersionStrictness
{
    Minor
}
