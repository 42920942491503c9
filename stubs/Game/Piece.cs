// Stand-in scaffold (generated from shared/host-surface.md): signatures only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Object = UnityEngine.Object;

public partial class Piece : StaticTarget
{
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) { }
    public long GetCreator() { return default; }
    public bool IsPlacedByPlayer() { return default; }
    public long m_creator;
    public bool m_enabled;
    public string m_name;
    public EffectList m_placeEffect;
    public Piece.Requirement[] m_resources;

    public partial class Requirement
    {
        public int GetAmount(int qualityLevel) { return default; }
        public int m_amount;
        public ItemDrop m_resItem;
        public bool m_upgraderResource;
    }
}
