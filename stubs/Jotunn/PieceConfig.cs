// Stand-in for Jotunn's PieceConfig: what a piece is called, where it is built from and what it
// costs, put on the piece once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs;

public class PieceConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string PieceTable { get; set; }
    public string Category { get; set; }
    public string CraftingStation { get; set; }
    public Sprite Icon { get; set; }
    public List<RequirementConfig> Requirements { get; } = new();

    public void AddRequirement(RequirementConfig requirementConfig) => Requirements.Add(requirementConfig);

    /// <summary>
    /// Sets the prefab's Piece from the config: its name, build menu category, the crafting
    /// station it needs nearby and the items it costs.
    /// </summary>
    public void Apply(GameObject prefab)
    {
        Piece piece = prefab.GetComponent<Piece>();
        if (Name != null) piece.m_name = Name;
        if (Category != null) piece.m_category = Enum.Parse<Piece.PieceCategory>(Category);
        if (!string.IsNullOrEmpty(CraftingStation))
        {
            GameObject station = PrefabManager.Instance.GetPrefab(CraftingStation);
            if (!station) Logger.LogWarning($"Crafting station {CraftingStation} not found for {prefab.name}");
            piece.m_craftingStation = station ? station.GetComponent<global::CraftingStation>() : null;
        }
        piece.m_resources = Requirements.Select(r => r.GetRequirement()).ToArray();
    }
}
