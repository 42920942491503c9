// Stand-in for the game's TerrainComp: what terrain ops changed on one heightmap, height deltas
// and paint on its vertex grid.
using System;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public bool m_initialized;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedHeight;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_hmap.m_terrainComp = this;
        int vertices = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_levelDelta = new float[vertices];
        m_smoothDelta = new float[vertices];
        m_modifiedHeight = new bool[vertices];
        m_modifiedPaint = new bool[vertices];
        m_paintMask = new Color[vertices];
        m_initialized = true;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos) => Heightmap.FindHeightmap(pos).m_terrainComp;

    // The arrays are the ground's state and are read as they are, so there is nothing to write.
    public void Save(bool force = false) { }

    public float HeightDelta(int index) =>
        Mathf.Clamp(m_levelDelta[index] + m_smoothDelta[index], -Heightmap.MaxLevelDelta, Heightmap.MaxLevelDelta);

    public void ApplyOperation(TerrainOp op)
    {
        var s = op.m_settings;
        Vector3 at = op.transform.position;
        if (s.m_level)
            ForVertices(at, s.m_levelRadius, s.m_square, (i, height, weight) => SetHeight(i, height, at.y));
        if (s.m_raise)
            ForVertices(at, s.m_raiseRadius, s.m_square, (i, height, weight) =>
            {
                // Raised or dug towards the op's height plus the delta, never past it.
                float step = s.m_raiseDelta * (s.m_raisePower > 0f ? Mathf.Pow(weight, s.m_raisePower) : 1f);
                float target = at.y + s.m_raiseDelta;
                SetHeight(i, height, s.m_raiseDelta > 0f
                    ? Mathf.Max(height, Mathf.Min(height + step, target))
                    : Mathf.Min(height, Mathf.Max(height + step, target)));
            });
        if (s.m_paintCleared)
            ForVertices(at, s.m_paintRadius, false, (i, height, weight) =>
            {
                m_modifiedPaint[i] = true;
                m_paintMask[i] = s.m_paintType == TerrainOp.PaintType.Dirt ? new Color(1f, 0f, 0f, 0f) : new Color(0f, 1f, 0f, 0f);
            });
    }

    // Each vertex of this map within the radius of the vertex nearest the point, with its height
    // now and a weight falling from 1 there to 0 at the radius.
    private void ForVertices(Vector3 at, float radius, bool square, Action<int, float, float> each)
    {
        int width = m_hmap.m_width;
        m_hmap.WorldToVertex(at, out int cx, out int cz);
        int reach = Mathf.CeilToInt(radius / m_hmap.m_scale);
        for (int z = cz - reach; z <= cz + reach; z++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                if (x < 0 || z < 0 || x > width || z > width) continue;
                float distance = (square ? Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz))
                    : new Vector2(x - cx, z - cz).magnitude) * m_hmap.m_scale;
                if (distance > radius) continue;
                int i = z * (width + 1) + x;
                Vector3 vertex = m_hmap.transform.position + new Vector3(x - width / 2, 0f, z - width / 2) * m_hmap.m_scale;
                float height = WorldGenerator.instance.GetHeight(vertex.x, vertex.z) + HeightDelta(i);
                each(i, height, radius > 0f ? 1f - distance / radius : 1f);
            }
    }

    private void SetHeight(int index, float height, float wanted)
    {
        float baseHeight = height - HeightDelta(index);
        m_levelDelta[index] = Mathf.Clamp(wanted - baseHeight, -Heightmap.MaxLevelDelta, Heightmap.MaxLevelDelta);
        m_smoothDelta[index] = 0f;
        m_modifiedHeight[index] = true;
    }
}
