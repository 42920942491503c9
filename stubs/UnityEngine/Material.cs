// Stand-in for the engine's Material: a plain holder of named colours and keywords; a property
// exists once it has been set.
using System.Collections.Generic;

namespace UnityEngine;

public class Material : Object
{
    private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
    private readonly HashSet<string> m_keywords = new HashSet<string>();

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
        m_keywords = new HashSet<string>(source.m_keywords);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public bool HasProperty(string name) => m_colors.ContainsKey(name);
    public Color GetColor(string name) => m_colors.TryGetValue(name, out var color) ? color : default;
    public void SetColor(string name, Color value) => m_colors[name] = value;
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
}
