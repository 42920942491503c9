// Stand-in for the game's Piece: something a player builds, what it costs and who built it.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    // Every piece awake in the world.
    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    // The id of the player who built it; 0 for pieces the world made.
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        s_allPieces.Add(this);
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0;

    public enum PieceCategory
    {
        Misc
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        // Needed only to upgrade, not to craft.
        public bool m_upgraderResource;

        // Crafting (level 1) takes m_amount; each upgrade takes m_amountPerLevel per level.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
