using System;
using HarmonyLib;

namespace GreydwarfSorter.Patches;

/// <summary>Swallows the null reference thrown when level effects are set up for a
/// character that is already gone.</summary>
[HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
internal static class LevelEffectsPatch
{
    /// <summary>
    /// Only a null reference on an instance whose character is gone is swallowed; every other
    /// exception is rethrown unchanged.
    /// </summary>
    private static Exception Finalizer(LevelEffects __instance, Exception __exception)
    {
        if (__exception is NullReferenceException && __instance && !__instance.m_character)
            return null;
        return __exception;
    }
}
