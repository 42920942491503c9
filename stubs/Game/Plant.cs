// Stand-in for the game's Plant: a sapling that grows into its grown form after its growing time,
// while it is healthy: in its biome, on tilled ground where it needs it, with room round it.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// On the owner, each slow update checks biome, tilled ground, free space and cold, and when
/// healthy past its growing time the plant replaces itself with a grown prefab; this stub always
/// takes the first prefab and never reads m_tolerateHeat, whereas the game picks one at random.
/// </summary>
public class Plant : SlowUpdate, Hoverable
{
    public enum Status { Healthy, NotEnoughSpace, WrongBiome, NotCultivated, TooCold }

    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public string m_name = "Plant";
    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_growRadius = 1f;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public ZNetView m_nview;
    public Status m_status;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(s_plantTime) == 0f)
            m_nview.GetZDO().Set(s_plantTime, (float)ZNet.instance.GetTimeSeconds());
    }

    public override void SUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_status = GetStatus();
        if (m_status == Status.Healthy && ZNet.instance.GetTimeSeconds() >= m_nview.GetZDO().GetFloat(s_plantTime) + m_growTime)
            Grow();
    }

    public Status GetStatus()
    {
        Vector3 at = transform.position;
        Heightmap.Biome biome = Heightmap.FindBiome(at);
        if ((biome & m_biome) == 0) return Status.WrongBiome;
        if (m_needCultivatedGround && Heightmap.FindHeightmap(at).GetCultivationMask(at) < 0.5f) return Status.NotCultivated;
        if (!HaveGrowSpace()) return Status.NotEnoughSpace;
        if (!m_tolerateCold && (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0) return Status.TooCold;
        return Status.Healthy;
    }

    // Nothing solid but itself within its grow radius: another plant, a crop or a piece.
    public bool HaveGrowSpace()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_growRadius,
                     LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore))
            if (collider.GetComponentInParent<Plant>() != this) return false;
        return true;
    }

    private void Grow()
    {
        Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize($"{m_name} ({m_status})");
    public string GetHoverName() => m_name;
}
