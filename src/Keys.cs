/*
 * Holds the fixed integer keys under which the mod stores its own values on networked objects,
 * plus two helpers for the link between two such objects. Each key is the stable hash of a "gs_"
 * string, computed once when the class loads, so every client and every session gets the same
 * number from the same text.
 */
namespace GreydwarfSorter;

/// <summary>ZDO keys (stable hashes of "gs_*").</summary>
internal static class Keys
{
    /// <summary>
    /// The link is stored as the Spawned connection, and SetLink writes that same slot. A null
    /// object gives ZDOID.None.
    /// </summary>
    public static ZDOID GetLink(ZDO zdo) =>
        zdo != null ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) : ZDOID.None;

    public static void SetLink(ZDO zdo, ZDOID target) =>
        zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, target);

    public static readonly int RespawnAt = "gs_respawn_at".GetStableHashCode();
    public static readonly int Carry = "gs_carry".GetStableHashCode();
    public static readonly int State = "gs_state".GetStableHashCode();
    public static readonly int Label = "gs_label".GetStableHashCode();
    public static readonly int Mode = "gs_mode".GetStableHashCode();
    public static readonly int Butcher = "gs_butcher".GetStableHashCode();
    public static readonly int ButcherKinds = "gs_butcher_kinds".GetStableHashCode();
    public static readonly int WorkerName = "gs_worker_name".GetStableHashCode();
    public static readonly int Problem = "gs_problem".GetStableHashCode();
    public static readonly int ProblemAt = "gs_problem_at".GetStableHashCode();
    public static readonly int Doing = "gs_doing".GetStableHashCode();
    public static readonly int ClaimAt = "gs_claim_at".GetStableHashCode();
    public static readonly int ClaimUntil = "gs_claim_until".GetStableHashCode();
    public static readonly int StatDay = "gs_stat_day".GetStableHashCode();
    /// <summary>
    /// The stat keys sit in a fixed order: sorted, fed, harvested, planted, butchered. An index
    /// into this array names the same stat only while that order is kept.
    /// </summary>
    public static readonly int[] Stats = new[]
    {
        "gs_stat_sorted".GetStableHashCode(),
        "gs_stat_fed".GetStableHashCode(),
        "gs_stat_harvested".GetStableHashCode(),
        "gs_stat_planted".GetStableHashCode(),
        "gs_stat_butchered".GetStableHashCode(),
    };

    public static readonly int NestId = "gs_nest_id".GetStableHashCode();
}
