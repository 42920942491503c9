/*
 * Adds a line to an item's tooltip naming the chest category ItemClassifier gives it, when the
 * tooltip option is on.
 */
using GreydwarfSorter.Categories;
using HarmonyLib;

namespace GreydwarfSorter.Patches;

/// <summary>Names the chest an item is sorted into in its tooltip.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class TooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        // Items without a drop prefab are skipped.
        if (item == null || !item.m_dropPrefab || !ModConfig.ShowLabelInTooltip.Value)
            return;
        var category = ItemClassifier.Classify(item);
        // Items the classifier can't place get no line.
        if (category == null)
            return;
        __result += "\n<color=#ffb080>Peltedex's chest: " + category.Name + "</color>";
    }
}
