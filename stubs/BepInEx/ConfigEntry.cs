// Stand-in for BepInEx's ConfigEntry: a typed setting; a change is clamped, saved to the file and
// announced.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

public class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    public event EventHandler SettingChanged;

    public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = Clamp(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            // Setting the value it already has is no change: nothing saved, nobody told.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    private T Clamp(T value) =>
        Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
}
