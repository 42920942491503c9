// Stand-in for BepInEx's ConfigDescription: a setting's help text, its acceptable values and
// tags for config managers.
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description;
        AcceptableValues = acceptableValues;
        Tags = tags;
    }
}
