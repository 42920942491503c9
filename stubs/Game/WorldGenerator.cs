// Stand-in for the game's WorldGenerator: the stand-in world's base ground and biomes.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }

    // Flat ground at 32, but for the lake at GameWorld.LakeCenter: 26 within 10 m of its centre, rising to 32 at 14 m.
    public float GetHeight(float wx, float wy) =>
        Mathf.Lerp(26f, 32f, (new Vector2(wx - GameWorld.LakeCenter.x, wy - GameWorld.LakeCenter.z).magnitude - 10f) / 4f);

    public Heightmap.Biome GetBiome(Vector3 point) =>
        IsDeepnorth(point.x, point.z) ? Heightmap.Biome.DeepNorth
        : point.x < -1200f ? Heightmap.Biome.BlackForest
        : point.x > 1200f ? Heightmap.Biome.Plains
        : Heightmap.Biome.Meadows;

    public static bool IsDeepnorth(float x, float y) => y > 5000f;

    // There are no Ashlands in this world, so no point lies in their ocean.
    public static float GetAshlandsOceanGradient(Vector3 pos) => -1f;
}
