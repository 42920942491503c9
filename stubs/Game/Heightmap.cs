// Stand-in for the game's Heightmap: one 64 m square of ground, its height the world generator's
// plus what terrain ops changed there, its biome and its paint.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    // Deeper or higher than this the ground can't be changed.
    public const float MaxLevelDelta = 8f;

    // The side of a map's square in metres, a vertex a metre.
    public const int Size = 64;

    public int m_width = Size;
    public float m_scale = 1f;
    public TerrainComp m_terrainComp;

    // Every map made so far, by square. A square's map is made the first time it is asked for.
    private static readonly Dictionary<long, Heightmap> s_heightmaps = new Dictionary<long, Heightmap>();

    public void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        s_heightmaps[Key(Square(transform.position.x), Square(transform.position.z))] = this;
        // The first map carries the one collider for the whole ground: a height field has no
        // edges, and one surface keeps rays from hitting the ground once per map.
        if (s_heightmaps.Count == 1)
            gameObject.AddComponent<MeshCollider>().heightField = GroundHeight;
    }

    private static int Square(float world) => Mathf.FloorToInt((world + Size / 2) / Size);
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        int x = Square(point.x), z = Square(point.z);
        if (s_heightmaps.TryGetValue(Key(x, z), out var map) && map) return map;
        var go = new GameObject("Heightmap");
        go.transform.position = new Vector3(x * Size, 0f, z * Size);
        return go.AddComponent<Heightmap>();
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        for (int x = Square(point.x - radius); x <= Square(point.x + radius); x++)
            for (int z = Square(point.z - radius); z <= Square(point.z + radius); z++)
                heightmaps.Add(FindHeightmap(new Vector3(x * Size, 0f, z * Size)));
    }

    // The ground at a point: the heights of the four vertices round it, blended.
    public static float GroundHeight(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
        float fx = x - x0, fz = z - z0;
        return Mathf.Lerp(Mathf.Lerp(VertexHeight(x0, z0), VertexHeight(x0 + 1, z0), fx),
            Mathf.Lerp(VertexHeight(x0, z0 + 1), VertexHeight(x0 + 1, z0 + 1), fx), fz);
    }

    // Vertices sit on whole metres. One on the edge of two squares is changed in both, so either
    // square's terrain answers for it.
    private static float VertexHeight(int x, int z)
    {
        float height = WorldGenerator.instance.GetHeight(x, z);
        int sx = Square(x), sz = Square(z);
        if (!s_heightmaps.TryGetValue(Key(sx, sz), out var map) || !map || !map.m_terrainComp) return height;
        return height + map.m_terrainComp.HeightDelta((z - sz * Size + Size / 2) * (Size + 1) + x - sx * Size + Size / 2);
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = GroundHeight(worldPos.x, worldPos.z);
        return true;
    }

    public static bool AtMaxLevelDepth(Vector3 worldPos) =>
        GroundHeight(worldPos.x, worldPos.z) - WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z) <= 0.05f - MaxLevelDelta;

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    // Paint lies on the same grid as the heights here.
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y) => WorldToVertex(worldPos, out x, out y);

    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        int index = y * (m_width + 1) + x;
        return m_terrainComp && m_terrainComp.m_modifiedPaint[index] ? m_terrainComp.m_paintMask[index] : Color.clear;
    }

    public float GetCultivationMask(Vector3 worldPos) => GetPaintMask(worldPos).g;

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        // The compiler finds this map from its position and links itself to it.
        if (!m_terrainComp)
            Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), transform.position, Quaternion.identity);
        return m_terrainComp;
    }

    // The ground is read from the terrain arrays each time, so there is nothing to rebuild.
    public void Poke(int a, bool delayed) { }
}
