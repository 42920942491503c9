using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Crafting;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_recipe fish soup` prints how an item is made: the work orders' way, the recipes that make it
/// and the machines whose lists name it.
/// </summary>
internal class RecipeCommand : ConsoleCommand
{
    public override string Name => "gs_recipe";
    public override string Help => "How an item is made, and why work orders can't make it: gs_recipe fish soup";

    public override void Run(string[] args)
    {
        if (!ObjectDB.instance || !ZNetScene.instance)
        {
            Say("Load a world first.");
            return;
        }

        // Lowercased to match the lowercased names below, so the search ignores case.
        var words = args.Select(a => a.ToLowerInvariant()).ToArray();
        if (words.Length == 0)
        {
            Say("gs_recipe <words of the item's name>");
            return;
        }

        // An item matches when every word occurs somewhere in its prefab name or its localised
        // name, as substrings and in any order. At most 8 items are shown.
        var hits = ObjectDB.instance.m_items
            .Where(go => go && go.GetComponent<ItemDrop>())
            .Where(go =>
            {
                var name = (go.name + " " + Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name))
                    .ToLowerInvariant();
                return words.All(name.Contains);
            })
            .Take(8).ToList();
        if (hits.Count == 0)
        {
            Say("No item named like '" + string.Join(" ", args) + "'.");
            return;
        }

        foreach (var go in hits)
        {
            var key = go.name;
            Say("== " + key + " (" + OrderBook.DisplayName(key) + ")");
            var step = OrderBook.HowToMake(key);
            // An empty Station means the step is crafted by hand.
            Say(step is null
                ? "  work orders: no way to make it known"
                : step.Kind == StepKind.Craft
                    ? $"  work orders: craft at '{(step.Station == "" ? "hand" : step.Station)}' level {step.StationLevel} from {string.Join(", ", step.Inputs.Select(i => $"{i.Value} {i.Key}").ToArray())}"
                    : $"  work orders: {step.Kind} from {step.From}");

            // Every recipe that names this item as its result, with the level it is gated by.
            foreach (var recipe in ObjectDB.instance.m_recipes
                         .Where(r => r && r.m_item && r.m_item.gameObject == go))
                Say($"  recipe {recipe.name}: enabled {recipe.m_enabled}, station " +
                    $"{(recipe.m_craftingStation ? recipe.m_craftingStation.m_name : "none")} lvl {recipe.m_minStationLevel}, " +
                    $"only-upgrade {recipe.m_noCraftOnlyUpgrade}, one-of-ingredients {recipe.m_requireOnlyOneIngredient}, " +
                    "needs " + string.Join(", ", recipe.m_resources.Select(q =>
                        $"{q.GetAmount(1)} {(q.m_resItem ? q.m_resItem.gameObject.name : "?")}" +
                        (q.m_upgraderResource ? " (upgrade)" : "")).ToArray()));

            // Every prefab with a component whose list elements name this item.
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                // Passing true includes components on inactive children.
                foreach (var comp in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!comp) continue;
                    foreach (var field in Produces(comp, go))
                        Say("  machine " + prefab.name + " (" + comp.GetType().Name + "." + field + ")");
                }
            }
        }
    }

    // A list field whose elements hold the item in one of their fields is a way to make it; the
    // element's other item fields are named beside it. What the field is called says nothing, so
    // match the element rather than guess a name.
    private static IEnumerable<string> Produces(MonoBehaviour c, GameObject item)
    {
        // Private fields are searched as well as public ones, since the field's name and
        // visibility say nothing about its role.
        foreach (var field in c.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
        {
            // The type test skips reading fields that can never hold a list. The next line also
            // skips lists that are null.
            if (!typeof(IList).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(c) is not IList list) continue;
            foreach (var element in list)
            {
                // Elements that are Unity objects are skipped. Only plain data elements whose
                // fields point at prefabs are looked into.
                if (element is null or Object) continue;
                var fields = element.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                foreach (var match in fields)
                {
                    var v = match.GetValue(element);
                    // A field may hold a component or a GameObject. A destroyed component fails
                    // the test and leaves null.
                    var go = v is Component cmp && cmp ? cmp.gameObject : v as GameObject;
                    // If several fields of one element hold the item, each one yields its own
                    // line.
                    if (go != item) continue;
                    var names = "";
                    foreach (var other in fields)
                    {
                        var ov = other.GetValue(element);
                        var otherGo = ov is Component otherCmp && otherCmp ? otherCmp.gameObject : ov as GameObject;
                        // The element's other prefab fields, such as the input beside the output,
                        // are listed as name=prefab pairs.
                        if (otherGo && otherGo != item) names += " " + other.Name + "=" + otherGo.name;
                    }
                    yield return field.Name + "." + match.Name + names;
                }
            }
        }
    }

    private static void Say(string line)
    {
        Plugin.Log.LogInfo("gs_recipe: " + line);
        Console.instance?.Print(line);
    }
}
