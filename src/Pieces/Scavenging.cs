/*
 * Runs pet scavenging trips: a fixed table of zones, each with a loot pool, a check for whether a
 * zone can be chosen, a trip length, and a weighted random haul. Open and Roll take a zone by its
 * index into Biomes. The first Roll made once the item database exists also prunes every zone's
 * pool of items that database lacks, so later rolls draw from the trimmed pools. Roll then spreads
 * a configurable number of draws over the pool, weighting each entry by rarity and by the
 * requested focus.
 */
using GreydwarfSorter.Patches;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Pieces
{
    // Pets ship out for loot. Each zone opens once its boss has been beaten, and the haul is drawn from that
    // zone's table, leaning toward the loot the player asked for.
    public static class Scavenging
    {
        public enum Focus { Any, Wood, Stone, Food, Creature }
        public enum Rarity { Common, Uncommon, Rare }

        /// <summary>
        /// Five labels, one for each Focus value in declaration order.
        /// </summary>
        public static readonly string[] FocusNames =
        {
            "Anything", "Wood", "Stone & ore", "Food", "Creature parts"
        };
        /// <summary>
        /// Indexed by (int)Rarity, so the order must match the Rarity enum: Common 10, Uncommon 4,
        /// Rare 1.
        /// </summary>
        private static readonly float[] RarityWeight = { 10f, 4f, 1f };

        public class Biome
        {
            public string Name;
            // The global key that opens this zone for trips; null when it is always open.
            public string Needs;
            /// <summary>
            /// Readable name of what unlocks the zone; Open tests Needs, not this text.
            /// </summary>
            public string NeedsBoss;
            /// <summary>
            /// Check swaps this for a filtered copy, so a pool can shrink, even to empty, at
            /// runtime.
            /// </summary>
            public Loot[] Loot;
        }

        public struct Loot
        {
            public string Item;
            public Focus Tag;
            public Rarity Rarity;
            /// <summary>
            /// Min and Max are both inclusive, because Roll passes Max + 1 to an exclusive-upper
            /// Random.Range.
            /// </summary>
            public int Min;
            public int Max;
        }

        /// <summary>
        /// Base length of a trip, multiplied by the ScavengeTime setting in Minutes.
        /// </summary>
        public const float TripMinutes = 30f;
        /// <summary>
        /// Base number of draws per trip, multiplied by the ScavengeHaul setting in Roll.
        /// </summary>
        private const int TripDraws = 10;

        // Items missing from the build get left out of their zone, once, with a note in the log.
        private static bool _checked;

        /// <summary>
        /// C, U and R build common, uncommon and rare entries with default amounts of 15–30, 5–12
        /// and 1–3; callers pass a range to override it.
        /// </summary>
        private static Loot C(string item, Focus tag, int min = 15, int max = 30)
        {
            return new Loot { Item = item, Tag = tag, Rarity = Rarity.Common, Min = min, Max = max };
        }

        private static Loot U(string item, Focus tag, int min = 5, int max = 12)
        {
            return new Loot { Item = item, Tag = tag, Rarity = Rarity.Uncommon, Min = min, Max = max };
        }

        private static Loot R(string item, Focus tag, int min = 1, int max = 3)
        {
            return new Loot { Item = item, Tag = tag, Rarity = Rarity.Rare, Min = min, Max = max };
        }

        // A trophy: a rare creature part, one or two at a time.
        private static Loot T(string trophy)
        {
            return new Loot { Item = trophy, Tag = Focus.Creature, Rarity = Rarity.Rare, Min = 1, Max = 2 };
        }

        /// <summary>
        /// Runs only after ObjectDB exists. It logs the missing names of each zone and rebuilds its
        /// pool from the entries whose prefab is found.
        /// </summary>
        private static void Check()
        {
            // The flag is not set while ObjectDB is missing, so a later Roll tries again; until
            // then rolls use the unfiltered pools.
            if (_checked || !ObjectDB.instance) return;
            _checked = true;
            foreach (Biome biome in Biomes)
            {
                // Collected only for the log line; the pruning itself happens on the next
                // assignment.
                List<string> left = biome.Loot.Where(l => !ObjectDB.instance.GetItemPrefab(l.Item)).Select(l => l.Item).ToList();
                if (left.Count > 0)
                    Plugin.Log.LogInfo("Scavenging " + biome.Name + ": no such item, left out: " + string.Join(", ", left.ToArray()));
                biome.Loot = biome.Loot.Where(l => ObjectDB.instance.GetItemPrefab(l.Item)).ToArray();
            }
        }

        /// <summary>
        /// An index outside Biomes counts as closed rather than throwing.
        /// </summary>
        public static bool Open(int biome)
        {
            if (biome < 0 || biome >= Biomes.Length) return false;
            // The gate applies only when the boss setting is on and the zone has a key. A missing
            // ZoneSystem is treated the same as an absent key.
            if (ModConfig.ScavengeNeedsBosses.Value && Biomes[biome].Needs != null
                && !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(Biomes[biome].Needs)))
                return Biomes[biome].Needs == "peltedex_jotun_invasion" && JotunRaidPatch.Possible();
            return true;
        }

        public static float Minutes(int biome)
        {
            // The zone index plays no part, so every zone takes the same time; for example a
            // ScavengeTime of 0.5 gives 15 minutes.
            return TripMinutes * ModConfig.ScavengeTime.Value;
        }

        // Ten draws decide the haul. Focus leans the odds toward its own loot; rares keep their weight either way.
        public static Dictionary<string, int> Roll(int biome, Focus focus)
        {
            // Pruning must come before the pool is read, or missing items could be drawn.
            Check();
            Dictionary<string, int> haul = new Dictionary<string, int>();
            Loot[] loot = Biomes[biome].Loot;
            if (loot.Length == 0) return haul; // nothing to bring home
            // For example ScavengeHaul 1.5 gives 15 draws. A tiny multiplier that rounds to 0 is
            // raised to 1, so a trip with a non-empty pool always brings something.
            int draws = Mathf.Max(1, Mathf.RoundToInt(TripDraws * ModConfig.ScavengeHaul.Value));
            // The sum depends on focus, so it has to match the per-entry weights used in the loop
            // below.
            float total = loot.Sum(l => Weight(l, focus));
            for (int d = 0; d < draws; d++)
            {
                // Picks a point in [0, total]; the loop walks the cumulative weights until that
                // point is used up.
                float roll = UnityEngine.Random.value * total;
                // Fallback for when float rounding leaves roll just above zero after every weight
                // has been subtracted.
                Loot pick = loot[loot.Length - 1];
                foreach (Loot l in loot) { roll -= Weight(l, focus); if (roll <= 0f) { pick = l; break; } }
                // An entry drawn in this step yields between Min and Max of its item.
                int n = UnityEngine.Random.Range(pick.Min, pick.Max + 1);
                // Repeated draws of the same item add to one count, and Coins listed under several
                // rarities share a key.
                haul[pick.Item] = haul.TryGetValue(pick.Item, out int have) ? have + n : n;
            }
            return haul;
        }

        // Weight for one pool entry under the chosen focus.
        private static float Weight(Loot l, Focus focus)
        {
            // Any focus, or a rare entry, keeps the plain rarity weight. Otherwise a matching tag
            // multiplies it by 6 and any other tag halves it. In Meadows with Focus.Wood, common
            // Wood weighs 60, common Stone 5, uncommon Resin 24, and rare HardAntler stays at 1.
            return RarityWeight[(int)l.Rarity] * (focus == Focus.Any || l.Rarity == Rarity.Rare ? 1f : l.Tag == focus ? 6f : 0.5f);
        }

        /// <summary>
        /// The array position is the zone number that Open, Minutes and Roll take, so reordering
        /// entries changes which zone a stored index means.
        /// </summary>
        public static readonly Biome[] Biomes = new[]
        {
            new Biome {
                // No Needs key, so Open always reports this zone, index 0, as available.
                Name = "Meadows",
                Loot = new[] {
                    C("Wood", Focus.Wood, 20, 40), C("Stone", Focus.Stone, 15, 30),
                    C("Raspberry", Focus.Food, 10, 20), C("Mushroom", Focus.Food, 10, 20),
                    U("Resin", Focus.Wood), U("BeechSeeds", Focus.Wood),
                    U("Flint", Focus.Stone), U("Dandelion", Focus.Food),
                    U("RawMeat", Focus.Food), U("NeckTail", Focus.Food),
                    U("LeatherScraps", Focus.Creature), U("DeerHide", Focus.Creature, 3, 8), U("Feathers", Focus.Creature),
                    R("HardAntler", Focus.Creature),
                    R("Coins", Focus.Stone, 10, 40),
                    T("TrophyDeer"), T("TrophyBoar"), T("TrophyNeck"),
                }},
            new Biome {
                Name = "Black Forest", Needs = "defeated_gdking", NeedsBoss = "The Elder",
                Loot = new[] {
                    C("Wood", Focus.Wood), C("RoundLog", Focus.Wood, 15, 30), C("Stone", Focus.Stone),
                    C("CopperOre", Focus.Stone, 10, 25), C("Blueberries", Focus.Food, 10, 20),
                    U("TinOre", Focus.Stone), U("Resin", Focus.Wood),
                    U("PineCone", Focus.Wood), U("MushroomYellow", Focus.Food),
                    U("Thistle", Focus.Food), U("CarrotSeeds", Focus.Food),
                    U("GreydwarfEye", Focus.Creature), U("BoneFragments", Focus.Creature),
                    R("SurtlingCore", Focus.Stone),
                    R("TrollHide", Focus.Creature), R("Ruby", Focus.Stone),
                    R("Coins", Focus.Stone, 20, 60),
                    T("TrophyGreydwarf"), T("TrophyGreydwarfBrute"), T("TrophyGreydwarfShaman"),
                    T("TrophySkeleton"), T("TrophyFrostTroll"),
                }},
            new Biome {
                Name = "Swamp", Needs = "defeated_bonemass", NeedsBoss = "Bonemass",
                Loot = new[] {
                    C("ElderBark", Focus.Wood), C("Wood", Focus.Wood, 15, 30),
                    C("IronScrap", Focus.Stone, 10, 25), C("Entrails", Focus.Food, 10, 20),
                    U("TurnipSeeds", Focus.Food), U("Thistle", Focus.Food), U("Bloodbag", Focus.Food),
                    U("Guck", Focus.Creature), U("WitheredBone", Focus.Creature, 3, 8), U("Ooze", Focus.Creature),
                    R("Chain", Focus.Stone), R("Amber", Focus.Stone),
                    R("AmberPearl", Focus.Stone), R("Root", Focus.Creature),
                    R("Coins", Focus.Stone, 30, 80),
                    T("TrophyBlob"), T("TrophyDraugr"), T("TrophyLeech"), T("TrophySurtling"),
                    T("TrophyWraith"), T("TrophyAbomination"),
                }},
            new Biome {
                Name = "Mountains", Needs = "defeated_dragon", NeedsBoss = "Moder",
                Loot = new[] {
                    C("Wood", Focus.Wood), C("Stone", Focus.Stone),
                    C("SilverOre", Focus.Stone, 10, 25), C("Obsidian", Focus.Stone, 10, 25),
                    U("OnionSeeds", Focus.Food), U("WolfMeat", Focus.Food),
                    U("WolfPelt", Focus.Creature, 3, 8), U("WolfFang", Focus.Creature), U("FreezeGland", Focus.Creature),
                    R("Crystal", Focus.Stone, 2, 6), R("DragonTear", Focus.Creature, 1, 2),
                    R("Coins", Focus.Stone, 30, 90),
                    T("TrophyWolf"), T("TrophyFenring"), T("TrophyHatchling"), T("TrophySGolem"), T("TrophyCultist"),
                }},
            new Biome {
                Name = "Plains", Needs = "defeated_goblinking", NeedsBoss = "Yagluth",
                Loot = new[] {
                    C("FineWood", Focus.Wood), C("Barley", Focus.Food), C("Flax", Focus.Food),
                    C("BlackMetalScrap", Focus.Stone, 10, 25),
                    U("Wood", Focus.Wood), U("Tar", Focus.Stone),
                    U("Cloudberry", Focus.Food), U("LoxMeat", Focus.Food),
                    U("Needle", Focus.Creature),
                    R("LoxPelt", Focus.Creature), R("GoblinTotem", Focus.Creature), R("SilverNecklace", Focus.Stone),
                    R("Coins", Focus.Stone, 40, 120),
                    T("TrophyDeathsquito"), T("TrophyGoblin"), T("TrophyGoblinBrute"), T("TrophyGoblinShaman"),
                    T("TrophyLox"), T("TrophyGrowth"),
                }},
            new Biome {
                Name = "Mistlands", Needs = "defeated_queen", NeedsBoss = "The Queen",
                Loot = new[] {
                    C("YggdrasilWood", Focus.Wood), C("BlackMarble", Focus.Stone),
                    C("MushroomJotunPuffs", Focus.Food, 8, 16), C("Softtissue", Focus.Creature, 8, 16),
                    U("MushroomMagecap", Focus.Food), U("RoyalJelly", Focus.Food), U("BugMeat", Focus.Food),
                    U("Carapace", Focus.Creature), U("Bilebag", Focus.Creature, 2, 6), U("GiantBloodSack", Focus.Creature, 2, 6),
                    R("BlackCore", Focus.Stone), R("Wisp", Focus.Creature), R("DvergrKeyFragment", Focus.Stone),
                    R("Coins", Focus.Stone, 50, 150),
                    T("TrophySeeker"), T("TrophySeekerBrute"), T("TrophyTick"), T("TrophyGjall"),
                    T("TrophyDvergr"), T("TrophyHare"),
                }},
            new Biome {
                Name = "Ashlands", Needs = "defeated_fader", NeedsBoss = "Fader",
                Loot = new[] {
                    C("Blackwood", Focus.Wood), C("Grausten", Focus.Stone),
                    C("CharredBone", Focus.Creature, 10, 20), C("Vineberry", Focus.Food, 10, 20),
                    U("FlametalOreNew", Focus.Stone), U("SulfurStone", Focus.Stone),
                    U("Fiddleheadfern", Focus.Food), U("MushroomSmokePuff", Focus.Food), U("AsksvinMeat", Focus.Food),
                    U("AskHide", Focus.Creature, 3, 8),
                    R("ProustitePowder", Focus.Stone, 2, 6), R("CelestialFeather", Focus.Creature),
                    R("MoltenCore", Focus.Stone),
                    R("Coins", Focus.Stone, 60, 180),
                    T("TrophyAsksvin"), T("TrophyVolture"), T("TrophyCharredMelee"), T("TrophyCharredArcher"), T("TrophyCharredMage"), T("TrophyMorgen"), T("TrophyFallenValkyrie"), T("TrophyBonemawSerpent"),
                }},
            new Biome {
                Name = "Deep North", Needs = "peltedex_jotun_invasion", NeedsBoss = "the first Jotun invasion",
                Loot = new[] {
                    C("Frostwood", Focus.Wood), C("Ice", Focus.Stone),
                    C("Kale", Focus.Food, 10, 20), C("Oat", Focus.Food, 10, 20), C("Poteitr", Focus.Food, 10, 20),
                    U("Wood", Focus.Wood), U("FirConeFrost", Focus.Wood), U("Stone", Focus.Stone), U("Lingonberry", Focus.Food),
                    R("Coins", Focus.Stone, 60, 180),
                    T("TrophyMoose"), T("TrophyKvastur"),
                }},
        };
    }
}
