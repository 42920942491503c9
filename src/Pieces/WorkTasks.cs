/*
 * Lists every task a nest can hand out, each with its display name, hint, the mode it belongs to
 * and its default priority. Menus find a task's entry through Of, and get a tab's list from
 * ForMode. ForMode keeps only tasks that Allowed passes under the config. Per-task priorities are
 * stored as a string such as "Repairs=1;OreAndScrap=0", which Parse reads into a map and Format
 * writes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Pieces
{
    // The tasks a nest hands him, the mode each one is listed under, and how urgent each one
    // is by default: priority 0 - 4, 0 most urgent, 4 least
    public static class WorkTasks
    {
        /// <summary>
        /// One row of the task table, read by the menus.
        /// </summary>
        public class Info
        {
            public WorkTask Task;
            public string Name;
            public string Hint;
            /// <summary>
            /// This decides which tab lists the task, and Allowed checks it against the config.
            /// </summary>
            public SorterStation.Mode Mode;
            /// <summary>
            /// Every entry in All sets this through T, so this initial value only applies to an Info
            /// made elsewhere.
            /// </summary>
            public int Default = DefaultPriority;
        }

        // the default: 2, in the middle, so a task with no setting is like any other.
        // Lowest: 4, so a task can be put at the back as well as at the front
        public const int DefaultPriority = 2;
        /// <summary>
        /// Parse clamps every priority read into 0 to Lowest.
        /// </summary>
        public const int Lowest = 4;

        /// <summary>
        /// Within a mode, ForMode yields tasks in this order. Entries without pri get
        /// DefaultPriority from T: SortNest is 1, while SmelterFuel, given nothing, is 2.
        /// </summary>
        public static readonly Info[] All = new[] {
            T(WorkTask.SortNest, "Sort the nest", "Carry what's in the nest to labelled chests",
                SorterStation.Mode.Sorting, pri: 1),
            T(WorkTask.TidyUp, "Tidy up", "Pick up loose items lying around and put them away", SorterStation.Mode.Sorting, pri: 3),
            T(WorkTask.ResortChests, "Re-sort chests", "Move things in the wrong chest, merge part-stacks", SorterStation.Mode.Sorting, pri: 4),

            T(WorkTask.SmelterFuel, "Smelter fuel", "Coal for smelters and blast furnaces", SorterStation.Mode.Smelting),
            T(WorkTask.OreAndScrap, "Ore and scrap", "Into smelters and blast furnaces", SorterStation.Mode.Smelting),
            T(WorkTask.EitrRefinery, "Eitr refinery", "Sap and soft tissue", SorterStation.Mode.Smelting),
            T(WorkTask.Kilns, "Kilns", "Wood into kilns, only when coal is needed", SorterStation.Mode.Smelting),
            T(WorkTask.CollectOutput, "Collect bars and coal", "What the machines make, to its chest", SorterStation.Mode.Smelting),

            T(WorkTask.Cooking, "Cooking stations", "Take done food off before it burns (left beside them)",
                SorterStation.Mode.Upkeep, pri: 1),
            T(WorkTask.OvenFuel, "Oven fuel", "Wood for ovens when they run low", SorterStation.Mode.Upkeep),
            T(WorkTask.Fires, "Fires", "Hearths, campfires, braziers", SorterStation.Mode.Upkeep),
            T(WorkTask.Torches, "Torches", "Standing torches and sconces", SorterStation.Mode.Upkeep),
            T(WorkTask.HotTubs, "Hot tubs", "Keep hot tubs and other heaters fuelled", SorterStation.Mode.Upkeep),
            T(WorkTask.Beehives, "Beehives", "Empty them, put the honey away", SorterStation.Mode.Upkeep),
            T(WorkTask.SapCollectors, "Sap collectors", "Empty them, put the sap away", SorterStation.Mode.Upkeep),
            T(WorkTask.Eggs, "Eggs", "Only once the flock is full", SorterStation.Mode.Upkeep),
            T(WorkTask.Feathers, "Feathers", "Pick up the feathers the hens drop, put them away", SorterStation.Mode.Upkeep),
            T(WorkTask.Repairs, "Repairs", "Damaged walls, floors and pieces back to full health", SorterStation.Mode.Upkeep, pri: 4),
            T(WorkTask.ShovelSnow, "Shovel snow", "Deep North: snow off your pieces, and off the ground within 2 m of them",
                SorterStation.Mode.Upkeep, pri: 0),
            T(WorkTask.ShieldGenerators, "Shield generators", "Fuel, kept full", SorterStation.Mode.Upkeep),

            T(WorkTask.Harvest, "Harvest", "Pick ripe crops", SorterStation.Mode.Farming),
            T(WorkTask.PickUpProduce, "Pick up produce", "What harvesting drops", SorterStation.Mode.Farming),
            T(WorkTask.Planting, "Planting", "Seeds into empty soil", SorterStation.Mode.Farming),
            T(WorkTask.SeedPlants, "Seed plants", "Vegetables planted for seed when seeds run out", SorterStation.Mode.Farming),
            T(WorkTask.Windmills, "Windmills", "Barley in, flour out", SorterStation.Mode.Farming),
            T(WorkTask.SpinningWheels, "Spinning wheels", "Flax in, linen thread out", SorterStation.Mode.Farming),
            T(WorkTask.Foraging, "Foraging", "Wild mushrooms, berries, smoke puffs, dandelions, fiddleheads, up to ForageLimit each", SorterStation.Mode.Farming, pri: 3),

            T(WorkTask.Feeding, "Feeding", "Hungry tames", SorterStation.Mode.Husbandry),
            T(WorkTask.Butchering, "Butchering", "Species you chose with Shift+L", SorterStation.Mode.Husbandry),
            T(WorkTask.PeltsAndMeat, "Pelts and meat", "Put away what the herd drops", SorterStation.Mode.Husbandry),

            T(WorkTask.WorkOrders, "Work orders", "Craft, bake and brew what the orders ask for", SorterStation.Mode.Crafting),

            T(WorkTask.Trees, "Felling", "Grown trees on open ground 10 m clear of buildings, split and gathered", SorterStation.Mode.Forestry),
            T(WorkTask.TreePlanting, "Planting trees", "Seeds and cones on open ground 10 m clear of buildings", SorterStation.Mode.Forestry),
            T(WorkTask.Resin, "Resin", "Resin the trees he fells drop", SorterStation.Mode.Forestry, pri: 0),

            T(WorkTask.Mining, "Mining", "Rocks and ore veins in range, mined and gathered", SorterStation.Mode.Mining),

            T(WorkTask.Fishing, "Fishing", "Fish swimming in range, caught with bait from your chests", SorterStation.Mode.Fishing),
            T(WorkTask.CleanFish, "Clean fish", "Caught fish made into raw fish, by the game's own recipe", SorterStation.Mode.Fishing, pri: 0),

            T(WorkTask.Trench, "Trench", "A ring round the base, two walls deep, as far out from the buildings as set below", SorterStation.Mode.Trenching, pri: 0),
            T(WorkTask.Flatten, "Flatten", "The ground round the nest, out to the radius set below, levelled to the nest's own height", SorterStation.Mode.Trenching, pri: 0),
            T(WorkTask.Heal, "Heal", "Every few seconds, heal the players near him who are hurt, as a greydwarf shaman heals its own", SorterStation.Mode.Follow),
        };

        // For the line in the menu that says what a task is for
        public static Info Of(WorkTask t) => All.First(i => i.Task == t);

        // For the tab a task is under: a mode's own tasks, or under Custom every task but
        // the ones for following
        public static IEnumerable<Info> ForMode(SorterStation.Mode mode) =>
            (mode == SorterStation.Mode.Custom ? All.Where(i => i.Mode != SorterStation.Mode.Follow)
                                               : All.Where(i => i.Mode == mode))
            .Where(i => Allowed(i.Task));

        // whether the config lets a task through: its mode must be allowed, and some tasks
        // have a switch of their own
        public static bool Allowed(WorkTask t)
        {
            // Of uses First, which throws if a task has no entry in All. A disallowed mode rejects
            // a task before its own switch is looked at.
            if (!ModConfig.ModeAllowed(Of(t).Mode)) return false;
            // Only Flatten and Heal have a switch of their own, and each needs its mode allowed as
            // well.
            switch (t)
            {
                case WorkTask.Flatten: return ModConfig.Flatten.Value;
                case WorkTask.Heal: return ModConfig.FollowHeal.Value;
            }
            // Any other task is allowed whenever its mode is.
            return true;
        }

        /// <summary>Reads a map like "Repairs=1;OreAndScrap=0" into one.</summary>
        public static Dictionary<WorkTask, int> Parse(string s)
        {
            var map = new Dictionary<WorkTask, int>();
            // A null or empty string gives an empty map, so every task falls back to its Default.
            if (string.IsNullOrEmpty(s)) return map;
            // Empty parts, as from a trailing ';', split into one piece and are skipped below.
            foreach (string part in s.Split(new[] { ';' }))
            {
                string[] kv = part.Split(new[] { '=' });
                // A part with no '=' or with two of them, such as "a=b=c", is skipped.
                if (kv.Length != 2) continue;
                // A later duplicate overwrites an earlier one: "Repairs=1;Repairs=3" gives Repairs
                // 3. Out-of-range numbers are clamped, so "Repairs=9" gives 4 and "Repairs=-2"
                // gives 0. Enum.TryParse also accepts a bare number for the task name.
                if (Enum.TryParse(kv[0], out WorkTask task) && int.TryParse(kv[1], out int pri))
                    map[task] = Mathf.Clamp(pri, 0, Lowest);
            }
            return map;
        }

        /// <summary>
        /// Tasks are written by their enum names, which Parse reads back. An empty map gives an
        /// empty string, and the order follows the dictionary's enumeration.
        /// </summary>
        public static string Format(Dictionary<WorkTask, int> map) =>
            string.Join(";", map.Select(kv => string.Format("{0}={1}", kv.Key, kv.Value)).ToArray());

        /// <summary>
        /// Builds one table row; leaving out pri gives the task DefaultPriority.
        /// </summary>
        static Info T(WorkTask t, string name, string hint, SorterStation.Mode mode, int pri = DefaultPriority) =>
            new Info { Task = t, Name = name, Hint = hint, Mode = mode, Default = pri };
    }
}
