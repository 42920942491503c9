using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// gs_drops <creature>: a creature's loot, with the chance at the first few star
    /// levels - x2 per star where the drop scales with level, capped at 100%. Read next to rare_drop_chance.yaml.
    internal class DropsCommand : ConsoleCommand
    {
        public override string Name => "gs_drops";
        public override string Help => "gs_drops <creature>: its drops, chances by stars, and this game's rare-drop countdown";

        public override void Run(string[] args)
        {
            if (args.Length == 0 || !ZNetScene.instance) { Say("gs_drops: name a creature, e.g. gs_drops Moose"); return; }

            // CharacterDrops are only wired up on creature prefabs, so this is your creature list for free.
            string want = string.Join(" ", args);
            // Lookup order is exact prefab name, then a case-insensitive name, then the first
            // prefab whose name contains the text. A short query can therefore hit an unintended
            // creature.
            GameObject prefab = ZNetScene.instance.GetPrefab(want)
                ?? ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.GetComponent<CharacterDrop>()
                    && string.Equals(p.name, want, StringComparison.OrdinalIgnoreCase))
                ?? ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.GetComponent<CharacterDrop>()
                    && p.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
            CharacterDrop drops = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            if (!drops) { Say("gs_drops: no creature called " + want); return; }

            // With this global key set the world has no rare-drop countdown.
            bool countdownOff = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NormalDrops);
            Say($"gs_drops: {prefab.name}" + (countdownOff ? " (this world has rare-drop countdowns off)" : ""));

            foreach (CharacterDrop.Drop d in drops.m_drops.Where(d => d != null && d.m_prefab))
            {
                var line = new string[3];
                for (int star = 0; star < 3; star++)
                {
                    // With level scaling the chance doubles per star, e.g. 10% gives 10%, 20%,
                    // 40%. The shown value is capped at 100%.
                    float c = d.m_chance * (d.m_levelMultiplier ? Mathf.Pow(2f, star) : 1f);
                    bool capped = c > 0f && c <= 0.3f && !countdownOff;
                    // Kills-to-sure is (int)(2 / chance) + 1, e.g. 0.1 gives 21 kills.
                    line[star] = $"{star}* {Mathf.Min(1f, c):P0}{(capped ? $" (countdown, sure within {(int)(2f / c) + 1} kills)" : "")}";
                }
                Say($"  {d.m_prefab.name} x{d.m_amountMin}-{d.m_amountMax}: {string.Join(", ", line)}");
            }
        }

        private static void Say(string line) { Console.instance.Print(line); Plugin.Log.LogInfo(line); }
    }
}
