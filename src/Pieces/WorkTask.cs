/*
 * Enumerates the work tasks staff can do, one value per technique. Values are implicit and
 * numbered from zero in declaration order, so inserting or reordering names shifts every later
 * value.
 */
namespace GreydwarfSorter.Pieces
{
    /// <summary>The work tasks staff can do, one value per technique.</summary>
    public enum WorkTask
    {
        SortNest, SmelterFuel, OreAndScrap, EitrRefinery, Kilns, CollectOutput, Fires, Torches,
        HotTubs, Beehives, SapCollectors, Eggs, Feathers, Harvest, PickUpProduce, Planting, SeedPlants,
        Windmills, SpinningWheels, Feeding, Butchering, PeltsAndMeat, Cooking, OvenFuel, Repairs,
        ShieldGenerators, TidyUp, ResortChests,
        Foraging, Trees, TreePlanting, Resin, Mining, Fishing, CleanFish, ShovelSnow,
        WorkOrders,
        Trench,
        Heal,
        Flatten,
    }
}
