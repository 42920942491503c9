// Stand-in only: the world under the base content: its generator, zones and water level, the
// day, and the ground, whose first heightmap carries the collider for all of it.
using UnityEngine;

public static partial class BaseContent
{
    static partial void CreateWorld()
    {
        WorldGenerator.instance = new WorldGenerator();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        Prefab("_TerrainCompiler").AddComponent<TerrainComp>();
        Heightmap.FindHeightmap(Vector3.zero);
    }
}
