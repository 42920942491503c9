// Stand-in for the game's ObjectDB: every item prefab, recipe and status effect.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Item prefabs are found by stable name hash through m_itemByHash, status effects by their
/// NameHash.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    public void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.GetValueOrDefault(hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
}
