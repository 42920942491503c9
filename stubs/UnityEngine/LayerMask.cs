// Stand-in for the engine's LayerMask, with the game's layer names.
namespace UnityEngine;

public struct LayerMask
{
    /// <summary>
    /// Layer names come from this fixed table; Unity reads them from the project's layer settings.
    /// </summary>
    private static readonly string[] s_names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item", "ghost",
        "character_trigger", "static_solid", "piece_nonsolid", "character_net", "vehicle", "viewblock", "character_ghost",
        "hitbox", "character_noenv", "Default_small", "smoke", "WaterVolume", "", "", "", "", "", ""
    };

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };

    // -1 for an unknown name.
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(s_names, layerName);

    // Unknown names add nothing.
    public static int GetMask(params string[] layerNames)
    {
        var mask = 0;
        foreach (var layerName in layerNames)
        {
            var layer = NameToLayer(layerName);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}
