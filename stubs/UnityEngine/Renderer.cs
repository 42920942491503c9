// Stand-in for the engine's Renderer: a plain holder of its materials and settings; draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] m_materials = new Material[0];

    public bool enabled { get; set; } = true;
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    // There are no per-renderer copies here: shared and own materials are the same.
    public Material[] sharedMaterials { get => m_materials; set => m_materials = value ?? new Material[0]; }
    public Material[] materials { get => m_materials; set => sharedMaterials = value; }

    public Material material
    {
        get => m_materials.Length > 0 ? m_materials[0] : null;
        set => m_materials = new[] { value };
    }
}
