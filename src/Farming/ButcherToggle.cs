/*
 * Lets a player switch, per kind of animal, whether the husbandry station covering a tamed animal
 * butchers that kind, and shows the setting in the animal's hover text. CanToggle gates both
 * paths: the creature must be tamed, not a player and without a SorterAI, the Butchering option
 * must be on, and a station must be found at the creature's position. Toggle sends the change
 * through the station, and a Harmony postfix on Character.GetHoverText appends HoverLine's text.
 */
using HarmonyLib;
using GreydwarfSorter.Pieces;
using UnityEngine;

// Toggles whether the nest butchers a kind of tamed non-player animal.
namespace GreydwarfSorter.Farming
{
    public static class ButcherToggle
    {
        public static bool CanToggle(Character c)
        {
            return c && !c.IsPlayer() && c.IsTamed() && !c.GetComponent<Worker.SorterAI>() &&
                   ModConfig.Butchering.Value && Nest(c);
        }
        private static SorterStation Nest(Character c) { return SorterStation.HusbandryNestFor(c.transform.position); }

        public static void Toggle(Player player, Character animal)
        {
            SorterStation nest = Nest(animal);
            // Returns without a message when no station covers the animal or ward access at the
            // station is refused.
            if (!nest || !PrivateArea.CheckAccess(nest.transform.position, 0, true, false)) return;
            string kind = Herd.KindOf(animal);
            // The message shows the new state before the request has gone through.
            bool now = !nest.Butchers(kind);
            nest.RequestToggleKind(kind);
            player.Message(MessageHud.MessageType.Center,
                "Peltedex: " + (now ? "butchering" : "not butchering") + " " + SorterStation.KindName(kind));
        }

        public static string HoverLine(Character c)
        {
            if (!CanToggle(c)) return null;
            var nest = Nest(c);
            string key = ModConfig.LabelKey.Value.ToString();
            bool on = nest.Butchers(Herd.KindOf(c));
            string what = on ? "<color=#ff8080>Peltedex butchers these</color>" : "Peltedex leaves these alone";
            var tame = c.GetComponent<Tameable>();
            // The note appears when this kind is butchered and the animal has a non-empty tamed
            // name or a saddle.
            if (on && (c.m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "").Length > 0 ||
                       (tame && tame.HaveSaddle())))
                what += " (not this one: named or saddled)";
            return "\n" + what + "  [<color=yellow><b>Shift+" + key + "</b></color>] " + (on ? "Stop" : "Butcher");
        }
    }

    // Adds the butcher line to the animal's hover text.
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    static class ButcherHoverPatch
    {
        static void Postfix(Character __instance, ref string __result)
        {
            string line = ButcherToggle.HoverLine(__instance);
            if (line != null) __result += line;
        }
    }
}
