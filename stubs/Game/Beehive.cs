// Stand-in for the game's Beehive: honey that builds up over time in the biomes bees live in,
// taken out all at once.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();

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

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(s_level);

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || GetHoneyLevel() >= m_maxHoney
            || (Heightmap.FindBiome(transform.position) & m_biome) == 0) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(s_product) + Time.deltaTime;
        if (product >= m_secPerUnit)
        {
            product -= m_secPerUnit;
            zdo.Set(s_level, GetHoneyLevel() + 1);
        }
        zdo.Set(s_product, product);
    }

    public void RPC_Extract(long sender)
    {
        if (!m_nview.IsOwner() || GetHoneyLevel() == 0) return;
        DropTable.Drop(m_honeyItem.gameObject, GetHoneyLevel(), m_spawnPoint ? m_spawnPoint.position : transform.position);
        m_nview.GetZDO().Set(s_level, 0);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetHoneyLevel() == 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ({GetHoneyLevel()}/{m_maxHoney})" + (GetHoneyLevel() > 0 ? "\n[E] Extract" : ""));

    public string GetHoverName() => m_name;
}
