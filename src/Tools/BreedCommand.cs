/*
 * Explains, for each Procreation animal within 20 m of the local player, why it is or isn't
 * breeding, nearest first, printing one line per animal to the console and the plugin log. Each
 * animal's pregnancy timestamp and love points come from its networked ZDO. SpawnSystem counts the
 * adults, offspring and partners around it. An ordered chain of checks then picks the verdict, and
 * the first check that applies wins. Animals without a ZDO are skipped without output.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// Explains, for each breedable animal near the player, why it's
    /// (not) expecting offspring, as text instead of making you guess. Run gs_breed in the pen.
    internal class BreedCommand : ConsoleCommand
    {
        public override string Name => "gs_breed";
        public override string Help => "Why the tames around you aren't breeding";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (!player || !ZNetScene.instance) return;

            // FindObjectsOfType scans every loaded Procreation; the `p &&` test drops destroyed
            // objects before the 20 m filter and the nearest-first sort.
            var nearby = UnityEngine.Object.FindObjectsOfType<Procreation>()
                .Where(p => p && Vector3.Distance(p.transform.position, player.transform.position) <= 20f)
                .OrderBy(p => Vector3.Distance(p.transform.position, player.transform.position))
                .ToList();

            if (nearby.Count == 0) { Say("gs_breed: no animals that breed within 20 m"); return; }

            foreach (var p in nearby)
            {
                ZNetView nview = p.GetComponent<ZNetView>();
                ZDO zdo = nview ? nview.GetZDO() : null;
                // Every count and stored value below comes from the ZDO, so an animal without one
                // produces no line at all.
                if (zdo == null) continue;

                Tameable tame = p.GetComponent<Tameable>();
                BaseAI ai = p.GetComponent<BaseAI>();
                Character ch = p.GetComponent<Character>();
                // The adult count looks the species up through the ZDO's prefab hash rather than
                // the scene instance.
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // The offspring is looked up by prefab name; with no offspring set, the young
                // count below stays 0.
                GameObject baby = p.m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.m_offspring)) : null;
                Vector3 pos = p.transform.position;
                int adults = prefab ? SpawnSystem.GetNrOfInstances(prefab, pos, p.m_totalCheckRange, false, false) : 0;
                int young = baby ? SpawnSystem.GetNrOfInstances(baby, pos, p.m_totalCheckRange, false, false) : 0;
                // With a separate partner prefab the partner count is of that prefab, otherwise of
                // the animal's own prefab; it uses the partner range, not the total range.
                GameObject partner = p.m_seperatePartner ? p.m_seperatePartner : prefab;
                int partners = partner ? SpawnSystem.GetNrOfInstances(partner, pos, p.m_partnerCheckRange, false, true) : 0;
                // Same-species animals need a partner count of at least 2, a separate partner
                // prefab only 1.
                bool sameSpecies = !p.m_seperatePartner;

                // Pregnancy is stored as DateTime ticks of when it began; 0 means not pregnant.
                long pregnantTicks = zdo.GetLong(ZDOVars.s_pregnant, 0);
                int love = zdo.GetInt(ZDOVars.s_lovePoints, 0);
                string what = ch ? ch.GetHoverName() : p.name;

                // Checks run in a fixed order and the first match wins: an untamed or hungry
                // verdict hides crowding, for example. Crowding counts adults plus young against
                // m_maxCreatures, so with max 4, 3 adults and 1 young gives 4 ≥ 4 and reports too
                // crowded. The final line shows 1 − m_pregnancyChance, so a chance of 0.3 prints
                // as 70%.
                string verdict;
                // Animals without a Tameable skip both the tamed and the hungry checks.
                if (tame && !tame.IsTamed())
                    verdict = "not tamed";
                else if (pregnantTicks != 0)
                {
                    // Remaining time is duration minus seconds elapsed since the stored ticks: a
                    // 60 s duration that began 45 s ago gives 15 s; after 70 s it goes negative
                    // and reports due now.
                    double dueIn = p.m_pregnancyDuration - (ZNet.instance.GetTime() - new System.DateTime(pregnantTicks)).TotalSeconds;
                    verdict = dueIn > 0 ? $"pregnant: due in {dueIn:0} s" : "pregnant: due now";
                }
                else if (tame && tame.IsHungry())
                    verdict = "hungry (fed animals only)";
                else if (ai && ai.IsAlerted())
                    verdict = "alerted (something scared it)";
                else if (adults + young >= p.m_maxCreatures)
                    verdict = $"too crowded: {adults} adults + {young} young within {p.m_totalCheckRange:0} m, max {p.m_maxCreatures}";
                else if (!p.m_noPartnerOffspring && partners < (sameSpecies ? 2 : 1))
                    verdict = $"no partner within {p.m_partnerCheckRange:0} m";
                else
                    verdict = $"all good: love {love}/{p.m_requiredLovePoints}, a {1f - p.m_pregnancyChance:P0} chance of a point every {p.m_updateInterval:0} s";

                // The distance is rounded to whole metres, and the level falls back to 1 when
                // there is no Character.
                Say($"gs_breed: {what} at {Vector3.Distance(pos, player.transform.position):0} m (level {(ch ? ch.GetLevel() : 1)}): {verdict}");
            }
        }

        /// <summary>
        /// Each message goes both to the in-game console and to the BepInEx log.
        /// </summary>
        private static void Say(string line) { Console.instance.Print(line); Plugin.Log.LogInfo(line); }
    }
}
