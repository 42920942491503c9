namespace GreydwarfSorter.Crafting
{
    public enum StepKind
    {
        Craft = 0,
        /// <summary>
        /// Values after Craft are implicit, so inserting one renumbers the rest.
        /// </summary>
        Cook,        // a cooking station accepting the recipe
        Ferment,     // the fermenter accepting the recipe
    }
}
