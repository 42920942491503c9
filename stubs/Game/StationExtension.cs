// Stand-in for the game's StationExtension: a piece that raises a nearby crafting station's level.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    // Every extension awake in the world.
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    // The station prefab it extends.
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public void Awake() => m_allExtensions.Add(this);
    public void OnDestroy() => m_allExtensions.Remove(this);
}
