// Stand-in for the game's CraftingStation: a bench, whose level rises with the extensions set up
// beside it, and within whose range its pieces may be built.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    // Every station awake in the world.
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    public EffectList m_craftItemEffects = new EffectList();

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    // One level, plus one for each kind of extension of this station within its reach.
    public int GetLevel(bool checkExtensions = true) =>
        1 + (checkExtensions
            ? StationExtension.m_allExtensions.Where(e => e.m_craftingStation && e.m_craftingStation.m_name == m_name
                    && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance)
                .Select(e => Utils.GetPrefabName(e.gameObject)).Distinct().Count()
            : 0);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}
