// Stand-in for BepInEx's AcceptableValueBase: what values a setting may take.
namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    /// <summary>The nearest acceptable value to the one given.</summary>
    public abstract object Clamp(object value);

    /// <summary>The comment line the config file shows above the setting.</summary>
    public abstract string ToDescriptionString();
}
