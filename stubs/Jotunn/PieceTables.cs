// Stand-in for Jotunn's PieceTables: piece table names, given by the tool that builds from them.
namespace Jotunn.Configs;

public static class PieceTables
{
    public static string Hammer => "Hammer";
}
