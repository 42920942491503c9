// Stand-in for BepInEx's ConfigDefinition: a setting's section and key, equal when both are.
namespace BepInEx.Configuration;

public record ConfigDefinition(string Section, string Key);
