/*
 * Drives the mod's console commands through World.Command and checks the exact lines they print,
 * or the files they write under the config folder, one command per test. Each test starts from
 * World.Boot in the constructor and ends with World.Clear in Dispose, so nests, chests and spawned
 * creatures do not carry over into the next test. World.Cheat, added here, runs a cheat twice:
 * once with dev commands off to see it refused, then once with them on, restoring the flag after.
 * World.ConfigFile reads back what a dump command wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public static partial class World
{
    /// <summary>
    /// A cheat typed as the player types it: refused while dev commands are off, run once they are
    /// on; dev commands are left as they were found. Returns what the second run printed.
    /// </summary>
    public static List<string> Cheat(string line)
    {
        // Remembers the flag so it can be restored at the end; if it was on, the devcommands
        // toggle turns it off so the first run meets the refusal.
        bool was = Terminal.m_cheat;
        if (was) Command("devcommands");
        // With dev commands off the cheat must print exactly one line, and that line must mention
        // devcommands.
        Assert.Contains("devcommands", Assert.Single(Command(line)));
        Command("devcommands");
        var printed = Command(line);
        // If dev commands were on at entry, the toggle at the top and the one above cancel out, so
        // only the off case needs turning back.
        if (!was) Command("devcommands");
        return printed;
    }

    /// <summary>The file a command wrote under the config folder, as lines.</summary>
    public static string[] ConfigFile(string name) =>
        File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "GreydwarfSorter", name));
}

/// <summary>
/// xUnit builds a new instance for each fact and disposes it after, so every test gets a freshly
/// booted world.
/// </summary>
public class ConsoleTests : IDisposable
{
    /// <summary>
    /// Where the nest goes in the tests that need one; y 32 is the dry ground height that the other
    /// positions in these tests also use.
    /// </summary>
    private static readonly Vector3 NestAt = new Vector3(5, 32, 5);

    public ConsoleTests() => World.Boot();
    public void Dispose() => World.Clear();

    /// <summary>
    /// Every object database entry that is still alive (Unity's bool test) and has an ItemDrop. The
    /// dump and classify counts are both checked against this list.
    /// </summary>
    private static List<GameObject> Items() =>
        ObjectDB.instance.m_items.Where(go => go && go.GetComponent<ItemDrop>()).ToList();

    [Fact]
    public void DumpItemsWritesEveryItemToItemsCsv()
    {
        var items = Items();
        Assert.Matches($"^gs_dumpitems: {items.Count} items -> .*items.csv$", Assert.Single(World.Command("gs_dumpitems")));
        var rows = World.ConfigFile("items.csv");
        // One row per item plus one extra line, the header: with 400 items the file would have 401
        // lines.
        Assert.Equal(items.Count + 1, rows.Length);
        var meat = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared;
        // The expected row is built with invariant culture, so the food values print with a dot
        // whatever the machine's locale. After prefab, name and type come the three food values
        // and a final flag.
        Assert.Contains(FormattableString.Invariant($"CookedMeat,Cookedmeat,Consumable,{meat.m_food},{meat.m_foodStamina},{meat.m_foodEitr},False"), rows);
    }

    [Fact]
    public void BreedSaysWhyEachTameNearbyIsOrIsNotBreedingNearestFirst()
    {
        // Tame animals also get their feeding timer reset before the report is read.
        Character Animal(string prefab, Vector3 at, bool tame)
        {
            var animal = GameWorld.Spawn(prefab, at).GetComponent<Character>();
            if (tame) { animal.SetTamed(true); animal.GetComponent<Tameable>().ResetFeedingTimer(); }
            return animal;
        }
        // With no animals spawned yet, a single line says so and gives the 20 m range.
        Assert.Equal("gs_breed: no animals that breed within 20 m", Assert.Single(World.Command("gs_breed")));
        Animal("Boar", new Vector3(0, 32, 6), false);
        Animal("Boar", new Vector3(2, 32, 0), true);
        Animal("Hen", new Vector3(-4, 32, 0), true);
        Animal("Boar", new Vector3(0, 32, 25), true); // beyond 20 m
        // Lines are sorted by distance from the player: the tame boar at 2 m first, then the hen
        // at 4 m, then the wild boar at 6 m; the boar at 25 m is left out. The lone tame boar
        // lacks a partner, the hen passes every check, and the wild boar fails on being untamed.
        Assert.Equal(new[]
        {
            "gs_breed: Boar at 2 m (level 1): no partner within 3 m",
            "gs_breed: Hen at 4 m (level 1): all good: love 0/4, a 50 % chance of a point every 10 s",
            "gs_breed: Boar at 6 m (level 1): not tamed",
        }, World.Command("gs_breed"));
    }

    [Fact]
    public void DropsGivesACreaturesLootByStarsOrSaysThereIsNone()
    {
        var printed = World.Command("gs_drops boar");
        Assert.Equal("gs_drops: Boar", printed[0]);
        var drops = ZNetScene.instance.GetPrefab("Boar").GetComponent<CharacterDrop>().m_drops;
        // After the header, each loot line's first word is a drop prefab name, in the same order
        // as the creature's CharacterDrop list.
        Assert.Equal(drops.Select(d => d.m_prefab.name), printed.Skip(1).Select(l => l.Trim().Split(' ')[0]));
        // The trophy chance doubles with each star, 15 %, 30 % and 60 %. The 'sure within' count
        // falls as the chance rises: 14 kills at 15 %, 7 at 30 %, and none shown at 60 %.
        Assert.Contains("  TrophyBoar x1-1: 0* 15 % (countdown, sure within 14 kills), 1* 30 % (countdown, sure within 7 kills), 2* 60 %", printed);
        // The name is matched without regard to case, since 'boar' above found Boar. A creature
        // this world lacks gets one line naming it.
        Assert.Equal("gs_drops: no creature called Troll", Assert.Single(World.Command("gs_drops Troll")));
    }

    [Fact]
    public void FillCarryIsACheatThatFillsTheNearestWorkersCarry()
    {
        var carry = World.Worker(World.Nest(SorterStation.Mode.Sorting, NestAt)).GetComponent<WorkerCarry>().Inventory;
        // Peltedex is the worker's name. Five stacks are added, one for each of the five items
        // checked below.
        Assert.Equal("gs_fillcarry: Peltedex carries 5 stacks", Assert.Single(World.Cheat("gs_fillcarry")));
        // Each stack is full: its count equals the item's max stack size.
        foreach (var item in new[] { "Wood", "Stone", "Resin", "Flint", "RawMeat" })
            Assert.Equal(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize,
                World.Count(carry, item));
    }

    [Fact]
    public void ClassifyNamesTheCategoryAndRuleOrSaysThereIsNoSuchItem()
    {
        // The reply reads item -> category name (category id, how it matched). Wood is on a
        // category's list, while Hoe is caught by the tool rule.
        Assert.Equal("Wood -> Wood (wood, list)", Assert.Single(World.Command("gs_classify Wood")));
        Assert.Equal("Hoe -> Weapons, tools and ammo (weapons_ammo, rule:tool)", Assert.Single(World.Command("gs_classify Hoe")));
        // A misspelt prefab name gets a single line that quotes it.
        Assert.Equal("gs_classify: no item prefab 'Woood'", Assert.Single(World.Command("gs_classify Woood")));
    }

    [Fact]
    public void ClassifyAllWritesEveryItemsCategoryToClassifiedCsv()
    {
        var line = Assert.Single(World.Command("gs_classify_all"));
        // Skips the header and stops at the first empty line, so only the item rows are counted.
        var rows = World.ConfigFile("classified.csv").Skip(1).TakeWhile(r => r != "").ToList();
        Assert.Equal(Items().Count, rows.Count);
        Assert.Contains("Wood,Wood,Material,wood,list", rows);
        // The fourth column holds the category id. Rows carrying the Incoming Loot id are counted
        // to match the summary.
        int loot = rows.Count(r => r.Split(',')[3] == CategoryRegistry.IncomingLootId);
        // Only the start of the summary is fixed; what follows the loot count is not checked.
        Assert.StartsWith($"gs_classify_all: {rows.Count} items, {loot} to Incoming Loot, ", line);
    }

    [Fact]
    public void DebugOverlayShowsEachWorkersStateModeAndCarryWhileOn()
    {
        var worker = World.Worker(World.Nest(SorterStation.Mode.Sorting, NestAt));
        var zdo = worker.GetComponent<ZNetView>().GetZDO();
        Assert.Equal("gs_debug: overlay on", Assert.Single(World.Command("gs_debug")));
        // A little over a second of frames runs, so the overlay has drawn before the drawn texts
        // are read.
        FrameLoop.Run(1.1f);
        // Exactly one drawn text starts with the worker's name in bold, so there is one box per
        // worker.
        var box = Assert.Single(GUI.Drawn, t => t.StartsWith("<b>Peltedex</b>"));
        // The state shown must be the SorterAI.State stored as an int under Keys.State in the
        // worker's ZDO.
        Assert.StartsWith($"<b>Peltedex</b>  {(SorterAI.State)zdo.GetInt(Keys.State)}", box);
        // A sorting worker carrying nothing ends his box with his mode and 'Carry: empty'.
        Assert.EndsWith("\nMode: Sorting\nCarry: empty", box);
        // A second gs_debug toggles the overlay off, and after that no box is drawn for the
        // worker.
        Assert.Equal("gs_debug: overlay off", Assert.Single(World.Command("gs_debug")));
        Assert.DoesNotContain(GUI.Drawn, t => t.StartsWith("<b>Peltedex</b>"));
    }

    [Fact]
    public void StressFillsTheNearestNestAndSaysWhenItStalls()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        World.Press(nest.gameObject, KeyCode.P); // paused, so nothing moves
        // gs_stress is a cheat, so World.Cheat also checks that it is refused. The nest was empty,
        // so after the 50 added stacks it holds 50.
        Assert.Equal("gs_stress: added 50 stacks; station holds 50. Timing started.", Assert.Single(World.Cheat("gs_stress")));
        // Every item any category lists; each stack the stress run added must be one of these.
        var listed = CategoryRegistry.All.SelectMany(c => c.Items).ToHashSet();
        Assert.All(nest.Container.GetInventory().GetAllItems(), i => Assert.Contains(i.m_dropPrefab.name, listed));
        // Waits up to 70 s of game time for the report among the on-screen messages.
        World.Until(() => MessageHud.instance.m_messages.Any(m => m.Contains("gs_stress")), 70f, "no stress report");
        // The paused nest moves nothing, so the report has all 50 stacks left and 0 moved.
        Assert.Contains("[Center] gs_stress: stalled with 50 stacks left after 0s (0 moved)", MessageHud.instance.m_messages);
    }

    [Fact]
    public void FiresSaysWhichFiresAnUpkeepNestFuelsAndWhyNotTheOthers()
    {
        // One pit is built by the player and one spawned bare, so each refusal reason appears.
        World.Build("fire_pit", new Vector3(-3, 32, 3));
        GameWorld.Spawn("fire_pit", new Vector3(-3, 32, -5));
        // Before there is any Upkeep nest, the built pit is refused for the lack of one and the
        // spawned pit for not being player built.
        Assert.Equal(new[] { "fire_pit: not fuelled: no Upkeep nest loaded", "fire_pit: not fuelled: not built by a player" },
            World.Command("gs_fires"));
        // Loading an Upkeep nest changes only the built pit's line; the spawned pit keeps its
        // reason.
        World.BareNest(SorterStation.Mode.Upkeep, NestAt);
        // A built pit starts with 3 of its 10 logs.
        Assert.Equal(new[] { "fire_pit: fuelled (Wood, room 7)", "fire_pit: not fuelled: not built by a player" },
            World.Command("gs_fires"));
    }

    [Fact]
    public void UnusedListsWhatNothingUsesGivesOrOnlyPlantsGive()
    {
        var line = Assert.Single(World.Command("gs_unused"));
        var file = World.ConfigFile("unused.txt");
        // A section is the lines after its '== title' heading, up to the next empty line. A
        // missing heading gives an empty list.
        List<string> Section(string title) =>
            file.SkipWhile(l => !l.StartsWith("== " + title)).Skip(1).TakeWhile(l => l != "").ToList();
        var noUse = Section("Nothing uses it");
        var noSource = Section("Nothing gives it");
        var plants = Section("Only from plants");
        // Each count in the summary must equal the line count of its section.
        Assert.StartsWith($"gs_unused: {noUse.Count} with no use, {noSource.Count} with no source, {plants.Count} only from plants", line);
        Assert.DoesNotContain(noUse, l => l.StartsWith("Wood ")); // the recipes and pieces take it
        Assert.DoesNotContain(noSource, l => l.StartsWith("Copper ")); // smelted
        // Entries start with the prefab name and a space. Raspberry comes only from bushes, so it
        // is among the plant-only items.
        Assert.Contains(plants, l => l.StartsWith("Raspberry "));
        Assert.DoesNotContain(plants, l => l.StartsWith("Honey ")); // the beehive's
    }

    [Fact]
    public void SoilCountsTheTilledSpotsAroundAndWhyCropsCantGoThere()
    {
        // On untilled ground the count line, the second one printed, shows no tilled and no free
        // spots.
        Assert.Equal("gs_soil: 0 tilled spots within 4 m, 0 free for sapling_carrot (grow radius 0.50)", World.Command("gs_soil")[1]);
        // Tills the ground at the player's start, then builds a carrot half a metre off, inside
        // the tilled patch.
        GameWorld.Spawn("cultivate", GameWorld.PlayerStart);
        World.Build("sapling_carrot", GameWorld.PlayerStart + new Vector3(0.5f, 0, 0));
        var printed = World.Command("gs_soil");
        // The first line describes the ground under the player: painted, in the Meadows, and
        // counting as tilled.
        Assert.EndsWith("painted True, biome Meadows, counts as tilled True", printed[0]);
        var counts = System.Text.RegularExpressions.Regex.Match(printed[1], @"^gs_soil: (\d+) tilled spots within 4 m, (\d+) free");
        // The upper bound is 81, a 9 by 9 grid of half-metre points over the 4 m square round the
        // circle; the circle itself covers about 50 of them.
        int tilled = int.Parse(counts.Groups[1].Value);
        Assert.InRange(tilled, 30, 81); // a 2 m circle, sampled every half metre
        // The carrot and the eight spots round it, which its body would crowd.
        Assert.Equal(tilled - 9, int.Parse(counts.Groups[2].Value));
        // The third line breaks the blocked spots down by reason: all 9 are crowded by another
        // plant.
        Assert.Equal("  9: another plant within 0.5 m", printed[2]);
    }

    [Fact]
    public void RocksDescribesTheHoveredRockAndEveryRockNear()
    {
        // A Mining nest gives each rock its distance to the nearest nest.
        World.BareNest(SorterStation.Mode.Mining, NestAt);
        var copper = GameWorld.Spawn("rock4_copper", new Vector3(10, 32, -10));
        GameWorld.Spawn("MineRock_Tin", new Vector3(-10, 32, -10)); // 6 m from the workbench
        // Hovering the copper rock's first child, area0, rather than its root, so the first line
        // must also name the root.
        World.Player.m_hovering = copper.transform.GetChild(0).gameObject;
        FrameLoop.Step(); // a rock is known from its first frame on
        var printed = World.Command("gs_rocks");
        // 14 m is the player's distance to the copper rock at (10, 32, -10).
        Assert.StartsWith("gs_rocks: looking at area0 (root rock4_copper(Clone) at (10.00, 32.00, -10.00), 14 m)", printed[0]);
        // printed[1] is not checked; printed[2] lists the components on the root.
        Assert.Equal("  rock4_copper(Clone): Transform, ZNetView, MineRock5", printed[2]);
        Assert.Equal("gs_rocks: 2 rocks and veins within 30 m", printed[3]);
        // From the nest at (5, 32, 5), the copper rock is about 15.8 m away, printed as 16 m, and
        // the tin vein about 21.2 m, printed as 21. Only the tin vein is not clear of buildings.
        Assert.Equal("  rock4_copper(Clone) (MineRock5) at (10.00, 32.00, -10.00): known True, gives CopperOre, Stone, " +
            "pieces 4 showing / 0 buried, 16 m from the nearest nest (Mining), clear of buildings True", printed[4]);
        Assert.Equal("  MineRock_Tin(Clone) (MineRock) at (-10.00, 32.00, -10.00): known True, gives TinOre, Stone, " +
            "pieces 0 showing / 0 buried, 21 m from the nearest nest (Mining), clear of buildings False", printed[5]);
    }

    [Fact]
    public void RecipeShowsHowAnItemIsMadeOrAsksForItsName()
    {
        // Without words, the command prints its usage line.
        Assert.Equal("gs_recipe <words of the item's name>", Assert.Single(World.Command("gs_recipe")));
        // A crafted item shows its work order and the recipe's fields, and 'hoe' finds Hoe.
        Assert.Equal(new[]
        {
            "== Hoe (Hoe)",
            "  work orders: craft at '$piece_workbench' level 1 from 5 Wood, 2 Stone",
            "  recipe Recipe_Hoe: enabled True, station $piece_workbench lvl 1, only-upgrade False, one-of-ingredients False, needs 5 Wood, 2 Stone",
        }, World.Command("gs_recipe hoe"));
        // Several words are matched against the item's name, so 'cooked meat' finds CookedMeat,
        // which comes from a cooking station's conversion rather than from a recipe.
        Assert.Equal(new[]
        {
            "== CookedMeat (Cookedmeat)",
            "  work orders: Cook from RawMeat",
            "  machine piece_cookingstation (CookingStation.m_conversion.m_to m_from=RawMeat)",
        }, World.Command("gs_recipe cooked meat"));
    }

    [Fact]
    public void TidyAsksEachWorkerAboutTheItemsOnTheGroundNear()
    {
        World.Nest(SorterStation.Mode.Sorting, NestAt);
        // A chest holding one Wood, so that after labelling there is a wood chest for the Wood
        // spawned later.
        var chest = World.Chest(new Vector3(8, 32, 0), ("Wood", 1));
        World.Press(chest.gameObject, KeyCode.L); // labelled from what it holds
        // Nothing lies on the ground yet; the search reaches 6 m from the player.
        Assert.Equal("Nothing on the ground within 6 m of you.", Assert.Single(World.Command("gs_tidy")));
        // One Wood, spawned 0.2 m above the ground near the player.
        GameWorld.Spawn("Wood", new Vector3(1, 32.2f, 1));
        var line = Assert.Single(World.Command("gs_tidy"));
        // The state between the mode and the label varies, so only the start and the end of the
        // line are checked.
        Assert.StartsWith("Wood x1, Peltedex (Sorting): state ", line);
        // The chest at (8, 32, 0) is about 5.8 m from the nest at (5, 32, 5), printed as 6 m, and
        // it is the target for the Wood.
        Assert.EndsWith(", label wood, chests of it 1 ($piece_chest_wood 6 m), strict False, target $piece_chest_wood", line);
    }

    [Fact]
    public void GroundGivesTheNestsFlattenHeightAndTheGroundAndWaterRound()
    {
        // A Trenching nest has a flatten height and radius to report.
        World.BareNest(SorterStation.Mode.Trenching, NestAt);
        // On the lake's shore: 14 m from its middle the ground is at 32, inside 10 m at 26 under 4 m of water.
        World.Player.transform.position = new Vector3(30, 26, 0);
        var printed = World.Command("gs_ground");
        // The nest's flatten height, 32, matches the nest's own height.
        Assert.Equal("you at (30.0, 26.0, 0.0); nest Peltedex at (5.0, 32.0, 5.0), flatten height 32.00, radius 10, 26 m from it", printed[0]);
        // The fourth printed line holds one sample per column, separated by runs of three spaces.
        // middle[0] and middle[4] are the [-4,0] and [+4,0] samples.
        var middle = printed[3].Split("   ", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("[-4,0] map 32.0 zone 32.0 ray 32.0(terrain)", middle[0]);
        // The [+4,0] sample is under water: ground at 26 and the water surface at 30, 4 m higher.
        // The [-4,0] sample above is dry ground at 32.
        Assert.Equal("[+4,0] map 26.0 zone 26.0 ray 26.0(terrain) liquid 30.0", middle[4]);
    }
}
