/*
 * Hooks the game through Harmony patches so the mod's indexes and its greydwarf workers keep up
 * with the world. When a chest, door, plant or pickable wakes, it is added to the index for its
 * kind, and each chest also gets its label and access RPCs. Chest hover text gets extra lines
 * about labels and nearby stations, worked out at most every half second. The local player's
 * death, logout and teleport are passed on to the greydwarfs following him. Damage to a greydwarf
 * is stopped entirely while he follows, and for three hit types otherwise.
 */
using HarmonyLib;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using UnityEngine;
using System.Linq;
using GreydwarfSorter.Worker;
using GreydwarfSorter.Farming;

namespace GreydwarfSorter.Patches
{
    [HarmonyPatch(typeof(Container), "Awake")]
    static class ContainerAwakePatch
    {
        static void Postfix(Container __instance)
        {
            ZNetView nview = __instance.m_nview;
            // A chest with no network view or no ZDO is given no RPCs and is not indexed.
            if (!nview || nview.GetZDO() == null) return;
            // his own bag is not a chest
            if (__instance.GetComponent<SorterAI>()) return;
            // Each lambda captures this chest, so the handler knows which container the RPC came
            // in on.
            nview.Register<string>("gs_SetLabel", (sender, label) => ChestLabel.RPC_SetLabel(__instance, sender, label));
            nview.Register("gs_RequestAccess", (sender) => ContainerAccess.RPC_Request(__instance, sender));
            nview.Register<bool>("gs_AccessResponse", (sender, granted) => ContainerAccess.RPC_Response(__instance, sender, granted));
            ChestIndex.Add(__instance);
            ChestLabel.MigrateStored(__instance);
        }
    }

    /// <summary>
    /// The extra text is added after the game builds its own hover text.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    static class ContainerHoverPatch
    {
        /// <summary>
        /// One cache slot is shared by all chests. Time.time is never negative, so Time.time minus
        /// -1 is always over 0.5, and the first hover always builds the text.
        /// </summary>
        static float _lastAt = -1f;
        static string _lastAdd = "";
        static int _lastVer = -1;
        static int _lastId;
        static void Postfix(Container __instance, ref string __result)
        {
            // The extra text is cached for half a second per chest, and worked out again
            // as soon as the chest index changes
            int id = __instance.GetInstanceID();
            // Example: hovering chest A and then chest B changes the id, so B's text is built at
            // once. It does not wait for the half second.
            if (id != _lastId || Time.time - _lastAt > 0.5f || ChestIndex.Version != _lastVer)
            {
                _lastVer = ChestIndex.Version;
                _lastId = id;
                _lastAt = Time.time;
                _lastAdd = Extra(__instance);
            }
            // The cached text is added on every call, even when it was not built again.
            __result += _lastAdd;
        }
        static string Extra(Container chest)
        {
            // The station's own line on its nest chest
            var station = chest.GetComponent<SorterStation>();
            // A station's nest chest shows only the station status, with no label lines.
            if (station) return "\n" + station.StatusText();
            string add = "";
            if (ChestLabel.InScope(chest))
                add += ChestLabel.HoverLine(chest);
            string l = ChestLabel.Get(chest);
            // An unlabelled chest shows at most its scope line; stations are not asked about it.
            if (l.Length == 0) return add;
            foreach (var st in SorterStation.All)
            {
                // Destroyed stations are skipped. Range is the full 3D distance from the station
                // to the chest, against that station's Radius.
                if (!st || Vector3.Distance(st.transform.position, chest.transform.position) > st.Radius) continue;
                // the first station in range that will not use this labelled chest says why
                string why = st.StrictWhyNot(chest, l);
                if (why.Length > 0)
                {
                    add += "\n<color=#ff8080>" + why + "</color>";
                    break;
                }
            }
            return add;
        }
    }

    [HarmonyPatch(typeof(Door), "Awake")]
    static class DoorAwakePatch
    {
        static void Postfix(Door __instance)
        {
            if (__instance.m_nview && __instance.m_nview.GetZDO() != null)
                DoorIndex.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Plant), "Awake")]
    static class PlantAwakePatch
    {
        static void Postfix(Plant __instance)
        {
            if (__instance.m_nview) FarmIndex.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    static class PickableAwakePatch
    {
        static void Postfix(Pickable __instance)
        {
            if (__instance.m_nview) FarmIndex.Add(__instance);
        }
    }

    // Follow: the greydwarfs following a player right now
    static class FollowPatches
    {
        /// <summary>
        /// Every character in the world is checked. Null entries become null and are filtered out,
        /// so only live greydwarfs with FollowingNow set and this player's ID remain.
        /// </summary>
        internal static SorterAI[] Followers(Player p) =>
            Character.GetAllCharacters()
                .Select(c => c ? c.GetComponent<SorterAI>() : null)
                .Where(ai => ai && ai.FollowingNow && ai.FollowId == p.GetPlayerID())
                .ToArray();
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class FollowDeathPatch
    {
        static void Postfix(Player __instance)
        {
            // Only the local player's death sends his followers to die with him.
            if (__instance != Player.m_localPlayer) return;
            foreach (var ai in FollowPatches.Followers(__instance)) ai.RequestDieWithPlayer();
        }
    }

    // On the way out of the game his followers are sent home
    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class FollowLogoutPatch
    {
        /// <summary>
        /// As a prefix, this runs before the game's own Shutdown, while Player.m_localPlayer can
        /// still be read.
        /// </summary>
        static void Prefix()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            foreach (var ai in FollowPatches.Followers(p)) ai.HomeOnLogout();
        }
    }

    // A teleport of the local player takes his followers along
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class FollowPortalPatch
    {
        static void Postfix(Player __instance, Vector3 pos, bool __result)
        {
            // A teleport that returned false did not happen, so followers stay where they are.
            if (!__result || __instance != Player.m_localPlayer) return;
            foreach (var ai in FollowPatches.Followers(__instance)) ai.FollowThrough(pos);
        }
    }

    // While following he takes no damage at all; otherwise cinder fire, the hot ocean
    // and falling trees do not hurt him
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class HeatPatch
    {
        /// <summary>
        /// Returning false skips the game's RPC_Damage, so the hit does nothing. A null hit makes
        /// ai null, and the original runs.
        /// </summary>
        static bool Prefix(Character __instance, HitData hit)
        {
            var ai = hit == null ? null : __instance.GetComponent<SorterAI>();
            if (!ai) return true;
            if (ai.Following) return false;
            return hit.m_hitType != HitData.HitType.CinderFire
                && hit.m_hitType != HitData.HitType.AshlandsOcean
                && hit.m_hitType != HitData.HitType.Tree;
        }
    }
}
