// Stand-in for the game's Beehive: honey that builds up over time in the biomes bees live in,
// taken out all at once.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Grows honey via Buildup each frame while in one of m_biome's biomes; interacting without hold,
/// with honey, sends RPC_Extract to drop it.
/// </summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetHoneyLevel() => Buildup.GetLevel(m_nview);

    public void Update()
    {
        if ((Heightmap.FindBiome(transform.position) & m_biome) != 0) Buildup.Grow(m_nview, m_maxHoney, m_secPerUnit);
    }

    public void RPC_Extract(long sender) => Buildup.Extract(m_nview, m_honeyItem, m_spawnPoint);

    public bool Interact(Humanoid user, bool hold, bool alt) => Buildup.Interact(m_nview, hold);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Buildup.GetHoverText(m_nview, m_name, m_maxHoney);

    public string GetHoverName() => m_name;
}
