/*
 * Builds and registers the nest station piece through Jotunn by cloning the greydwarf nest prefab
 * and saving its spawn radius and effects. It then strips the nest's spawning, drop, destructible
 * and hover components, shrinks and recolours it, and adds a spawn point, a container, wear
 * handling and a SorterStation. Container and wear settings are copied from the wooden chest
 * prefab, and Register stops with an error if either source prefab is not found.
 */
using System.Linq;
using GreydwarfSorter.Components;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfSorter.Pieces;

/// <summary>
/// The Peltedex's Nest building piece. The prefab is a scaled, tinted clone of the base game's
/// greydwarf nest with the spawning machinery removed, and stores input items in a chest
/// component.
/// </summary>
internal static class StationRegistration
{
  public const string PrefabName = "piece_gs_station";
  public const int NestWidth = 8;
  public const int NestHeight = 7;
  public const int OldWidth = 10;
  public const int OldHeight = 5;
  public const string DisplayName = "Peltedex's Nest";
  private const string SourcePrefab = "Spawner_GreydwarfNest";
  private const string ChestPrefab = "piece_chest_wood";
  private const float Scale = 0.6f;

  public static void Register()
  {
    GameObject chest = PrefabManager.Instance.GetPrefab(ChestPrefab);
    GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
    if (!prefab || !chest)
    {
      // If the clone exists, the chest lookup failed; when both lookups fail, only the nest name
      // is reported.
      Plugin.Log.LogError("Station not registered: missing " + (prefab ? ChestPrefab : SourcePrefab));
      return;
    }

    SpawnArea sourceSpawn = prefab.GetComponent<SpawnArea>();
    // Falls back to a radius of 2 when the clone has no SpawnArea.
    float radius = sourceSpawn ? sourceSpawn.m_spawnRadius : 2f;
    EffectList effects = sourceSpawn ? sourceSpawn.m_spawnEffects : new EffectList();
    // Must follow the reads above, because it destroys the SpawnArea they come from.
    // DestroyImmediate removes the components at once, so later lookups and the Describe log no
    // longer see them.
    StripNest(prefab);
    prefab.transform.localScale = Vector3.one * Scale;
    TintRenderers(prefab);

    Transform spawnPoint = new GameObject("SpawnPoint").transform;
    spawnPoint.SetParent(prefab.transform, false);
    // The offset is divided by Scale so the world distance is radius plus one. For example, radius
    // 2 gives local z 5, which the 0.6 scale turns into 3.
    spawnPoint.localPosition = new Vector3(0f, 0f, (radius + 1f) / Scale);

    Container source = chest.GetComponent<Container>();
    Container container = prefab.AddComponent<Container>();
    container.m_name = DisplayName;
    container.m_width = StationRegistration.NestWidth;
    // 8 by 7 gives 56 slots.
    container.m_height = StationRegistration.NestHeight;
    container.m_bkg = source.m_bkg;
    container.m_openEffects = source.m_openEffects;
    container.m_closeEffects = source.m_closeEffects;

    WearNTear sourceWear = chest.GetComponent<WearNTear>();
    WearNTear wear = prefab.AddComponent<WearNTear>();
    wear.m_materialType = WearNTear.MaterialType.Wood;
    wear.m_health = 1000f;
    wear.m_noRoofWear = true;
    wear.m_noSupportWear = true;
    // The piece needs no support and takes no roof or support wear.
    wear.m_supports = false;
    wear.m_autoCreateFragments = false;
    wear.m_damages = sourceWear.m_damages;
    wear.m_hitEffect = sourceWear.m_hitEffect;
    wear.m_destroyedEffect = sourceWear.m_destroyedEffect;

    SorterStation station = prefab.AddComponent<SorterStation>();
    // Hands the nest's spawn effects, saved before stripping, to the station.
    station.m_spawnEffects = effects;

    PieceConfig config = new PieceConfig
    {
      Name = DisplayName,
      Description = "Home of Peltedex, a friendly greydwarf. Put items in; he carries them to labelled chests.",
      PieceTable = PieceTables.Hammer,
      Category = PieceCategories.Misc,
      CraftingStation = CraftingStations.Workbench,
      Icon = RenderManager.Instance.Render(prefab)
    };
    // Costs three AncientSeed, which are recovered when the piece is removed.
    config.AddRequirement(new RequirementConfig("AncientSeed", 3, 0, true));

    Piece piece = prefab.GetComponent<Piece>();
    // The clone may have no Piece, so one is added before the chest's place effect is copied onto
    // it.
    if (piece == null)
    {
      piece = prefab.AddComponent<Piece>();
    }

    Piece sourcePiece = chest.GetComponent<Piece>();
    piece.m_placeEffect = sourcePiece.m_placeEffect;
    PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
    Plugin.Log.LogInfo("Registered " + StationRegistration.PrefabName + ": " + StationRegistration.Describe(prefab));
  }

  private static void StripNest(GameObject prefab)
  {
    foreach (SpawnArea sa in prefab.GetComponentsInChildren<SpawnArea>(true))
    {
      Object.DestroyImmediate(sa);
    }
    foreach (DropOnDestroyed drop in prefab.GetComponentsInChildren<DropOnDestroyed>(true))
    {
      Object.DestroyImmediate(drop);
    }
    foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
    {
      Object.DestroyImmediate(drop);
    }
    foreach (Destructible d in prefab.GetComponentsInChildren<Destructible>(true))
    {
      Object.DestroyImmediate(d);
    }
    foreach (HoverText hover in prefab.GetComponentsInChildren<HoverText>(true))
    {
      Object.DestroyImmediate(hover);
    }
  }

  private static readonly Color Tint = new Color(0.62f, 0.85f, 0.7f);
  private static readonly Color Glow = new Color(0.1f, 0.35f, 0.18f);

  private static void TintRenderers(GameObject prefab)
  {
    foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
    {
      if (renderer is ParticleSystemRenderer)
      {
        continue;
      }
      // Each material is replaced by a renamed copy, so the tint leaves the base nest's materials
      // unchanged. Null slots are kept to preserve slot order, and particle renderers are skipped.
      renderer.sharedMaterials = renderer.sharedMaterials.Select(m =>
      {
        if (!m)
        {
          return m;
        }
        Material copy = new Material(m) { name = m.name + "_gs" };
        if (copy.HasProperty("_Color"))
        {
          // Multiplies each channel separately, so a white base becomes (0.62, 0.85, 0.7).
          copy.color *= Tint;
        }
        if (copy.HasProperty("_EmissionColor"))
        {
          copy.EnableKeyword("_EMISSION");
          copy.SetColor("_EmissionColor", Glow);
        }
        return copy;
      }).ToArray();
    }
  }

  private static string Describe(GameObject prefab)
  {
    // Lists component type names, with repeats written as name x count, such as MeshRendererx3;
    // Transforms and null entries are left out.
    return string.Join(", ", prefab.GetComponentsInChildren<Component>(true)
      .Where(c => c && !(c is Transform))
      .Select(c => c.GetType().Name)
      .GroupBy(n => n)
      .Select(g => g.Count() > 1 ? $"{g.Key}x{g.Count()}" : g.Key));
  }
}
