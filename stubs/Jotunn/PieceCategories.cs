// Stand-in for Jotunn's PieceCategories: the names of the game's build menu tabs.
namespace Jotunn.Configs;

public static class PieceCategories
{
    public static string Misc => "Misc";
}
