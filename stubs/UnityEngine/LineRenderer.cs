// Stand-in for the engine's LineRenderer: a plain holder of its points and looks.
namespace UnityEngine;

public class LineRenderer : Renderer
{
    /// <summary>
    /// A new line starts with no points here; a new Unity LineRenderer has two.
    /// </summary>
    private Vector3[] m_positions = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;

    public int positionCount
    {
        get => m_positions.Length;
        set => System.Array.Resize(ref m_positions, value);
    }

    public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    public Vector3 GetPosition(int index) => m_positions[index];
}
