// Stand-in for Jotunn's CustomPiece: a mod's piece prefab and its config, given to PieceManager.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomPiece
{
    public GameObject PiecePrefab { get; }
    public PieceConfig PieceConfig { get; }

    // fixReference asks Jotunn to swap placeholder references for the game's; no placeholders
    // are made here, so there is nothing to fix.
    public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
    {
        PiecePrefab = piecePrefab;
        PieceConfig = pieceConfig;
    }
}
