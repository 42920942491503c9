using GreydwarfSorter.Worker;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>Player-built damaging pieces don't hit Peltedex.</summary>
[HarmonyPatch(typeof(Aoe), "ShouldHit")]
internal static class SpikePatch
{
    private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
    {
        // Only hits on Peltedex are changed; anything else falls through to the game's own check.
        var hit = Projectile.FindHitObject(collider);
        if (!hit || !hit.GetComponent<SorterAI>())
            return true;
        var piece = __instance.GetComponentInParent<Piece>();
        if (!piece || !piece.IsPlacedByPlayer())
            return true;
        // Skips the original and reports no hit, so player-placed spikes and traps leave him
        // unharmed.
        __result = false;
        return false;
    }
}
