using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using HarmonyLib;
using UnityEngine;

namespace GreydwarfSorter.Patches;

/// <summary>The chest label line on pieces that hold a container without being one.</summary>
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class StorageHoverPatch
{
    private static void Postfix(Hud __instance, Player player)
    {
        if (!player || !__instance.m_hoverName)
            return;
        var hoverObject = player.GetHoverObject();
        if (!hoverObject)
            return;
        var hoverable = hoverObject.GetComponentInParent<Hoverable>();
        // Containers already show their label themselves, so this only covers pieces that hold
        // one.
        if (hoverable == null || hoverable is Container)
            return;
        var component = hoverable as Component;
        // Looks up from the hovered object first, then down from the hoverable, for containers
        // nested either way.
        var container = hoverObject.GetComponentInParent<Container>()
                        ?? (component ? component.GetComponentInChildren<Container>() : null);
        // Peltedex's own carry and his station's storage are not chests to label.
        if (!container || container.GetComponent<SorterAI>() || container.GetComponent<SorterStation>()
            || !ChestLabel.InScope(container))
            return;
        // An empty hover name means nothing is shown, so a lone label line is not added.
        if (__instance.m_hoverName.text.Length == 0)
            return;
        __instance.m_hoverName.text += ChestLabel.HoverLine(container);
    }
}
