// Stand-in for Jotunn's PieceManager: makes a mod's pieces buildable from their piece table and
// spawnable by name.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public class PieceManager
{
    public static PieceManager Instance { get; } = new PieceManager();

    private readonly List<CustomPiece> _pieces = new();

    public bool AddPiece(CustomPiece customPiece)
    {
        _pieces.Add(customPiece);
        return true;
    }

    /// <summary>
    /// Stand-in-only, called by PrefabManager.RaiseVanillaPrefabsAvailable: the pieces' configs
    /// are resolved against the game's content only now, when it is sure to exist.
    /// </summary>
    public void RegisterPieces()
    {
        foreach (CustomPiece custom in _pieces)
        {
            GameObject prefab = custom.PiecePrefab;
            custom.PieceConfig.Apply(prefab);
            PrefabManager.AddToZNetScene(prefab);
            PieceTable table = FindPieceTable(custom.PieceConfig.PieceTable);
            if (!table) Logger.LogWarning($"Piece table {custom.PieceConfig.PieceTable} not found for {prefab.name}");
            else if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
    }

    // A piece table is named by the tool that builds from it ("Hammer") or by its own name.
    private static PieceTable FindPieceTable(string name)
    {
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            PieceTable table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table && (item.name == name || table.name == name)) return table;
        }
        return null;
    }
}
