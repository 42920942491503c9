// Stand-in for Jotunn's CraftingStations: the prefab names of the game's crafting stations.
namespace Jotunn.Configs;

public static class CraftingStations
{
    public static string Workbench => "piece_workbench";
}
