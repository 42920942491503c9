// Stand-in for the engine's Random: one seedable generator (tests seed it with InitState).
namespace UnityEngine;

public static class Random
{
    /// <summary>
    /// Seed 0 from the start, so runs repeat even without InitState, unlike Unity, which seeds
    /// differently on each start.
    /// </summary>
    private static System.Random s_random = new System.Random(0);

    public static void InitState(int seed) => s_random = new System.Random(seed);

    // 0 to 1, both ends included as the engine documents.
    public static float value => (float)s_random.NextDouble();

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);

    public static Vector2 insideUnitCircle
    {
        get
        {
            while (true)
            {
                var point = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                if (point.sqrMagnitude <= 1f) return point;
            }
        }
    }

    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var point = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (point.sqrMagnitude <= 1f) return point;
            }
        }
    }
}
