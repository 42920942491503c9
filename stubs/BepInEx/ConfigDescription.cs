// Stand-in for BepInEx's ConfigDescription: a setting's help text and its acceptable values (the tags
// for config managers are not kept, as nothing here reads them).
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }
}
