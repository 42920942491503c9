// Namespaces the files import that hold no type of their own.
namespace GreydwarfSorter.Components { }
namespace GreydwarfSorter.Containers { }
namespace GreydwarfSorter.Sorting { }
namespace GreydwarfSorter.Lifecycle { }
