// Stand-in for the game's TerrainOp: levels, raises, smooths or paints the ground round itself
// when it comes into the world, then goes.
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate }

    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_paintCleared;
        public PaintType m_paintType;
        public float m_paintRadius = 2f;

        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }

    public Settings m_settings = new Settings();
    /// <summary>
    /// The game's TerrainOp plays this effect when placed, but this stub never plays it.
    /// </summary>
    public EffectList m_onPlacedEffect = new EffectList();

    public void Awake()
    {
        var nview = GetComponent<ZNetView>();
        if (nview && !nview.IsOwner()) return;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius() + 1f, maps);
        foreach (var map in maps) map.GetAndCreateTerrainCompiler().ApplyOperation(this);
        if (nview) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
