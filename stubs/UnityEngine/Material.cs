// Stand-in for the engine's Material: a plain holder of named colours; a property
// exists once it has been set.
using System.Collections.Generic;

namespace UnityEngine;

public class Material : Object
{
    private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

    private Material() { }

    public Material(Shader shader)
    {
        this.shader = shader;
        name = shader ? shader.name : "";
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        m_colors = new Dictionary<string, Color>(source.m_colors);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public bool HasProperty(string name) => m_colors.ContainsKey(name);
    public Color GetColor(string name) => m_colors.TryGetValue(name, out var color) ? color : default;
    public void SetColor(string name, Color value) => m_colors[name] = value;

    // Keywords change nothing here.
    public void EnableKeyword(string keyword) { }
}
