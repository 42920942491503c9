// Stand-in for BepInEx's ConfigFile: settings bound by section and key, written to a .cfg file with
// their descriptions and read back from it on the next start.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    // Values read from the file for settings not bound yet; each is applied when its setting is
    // bound, and written back meanwhile so an early save doesn't lose it.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath)) Load();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        // Binding the same setting again hands back the entry already bound.
        if (_entries.TryGetValue(configDefinition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(""));
        _entries[configDefinition] = entry;
        if (_orphans.Remove(configDefinition, out string saved)) entry.SetSerializedValue(saved);
        // Every new binding writes the whole file at once. BepInEx does the same only while
        // SaveOnConfigSet is on, which is its default; this stub has no such switch.
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s))
        {
            text.AppendLine($"[{section}]").AppendLine();
            foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
            {
                if (!string.IsNullOrEmpty(entry.Description.Description))
                    text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null)
                    text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    private void Load()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            _orphans[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }
}
