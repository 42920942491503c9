// Stand-in for BepInEx's ConfigEntryBase: one setting of a config file, untyped, and its text form
// in the file.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public string GetSerializedValue() => Serialize(BoxedValue);

    public void SetSerializedValue(string value)
    {
        BoxedValue = SettingType.IsEnum
            ? Enum.Parse(SettingType, value, true)
            : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant text, so a file written on one machine reads the same on another; booleans in
    /// lower case as BepInEx writes them.
    /// </summary>
    public static string Serialize(object value) =>
        value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
}
