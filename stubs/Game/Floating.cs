// Stand-in for the game's Floating: only the water surface, the world's flat water level.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1, LiquidType type = LiquidType.All) => ZoneSystem.instance.m_waterLevel;
}
