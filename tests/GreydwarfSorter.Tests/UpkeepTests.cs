/*
 * Checks the nest's Upkeep mode. Each test builds pieces near Home, labelled supply chests and an
 * Upkeep nest. It then waits for the worker to fuel, empty, take down or repair them, and checks
 * what changed and what the nest reports. Pieces placed with GameWorld.Spawn instead of
 * World.Build are the ones expected to be left alone. Fuel reads a fireplace's fuel from its ZDO's
 * s_fuel value.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Tests;

public class UpkeepTests : System.IDisposable
{
    public UpkeepTests() => World.Boot();
    public void Dispose() => World.Clear();

    private static readonly Vector3 Home = GameWorld.PlayerStart + new Vector3(2, 0, 2);

    private static float Fuel(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);

    [Fact]
    public void FuelsThePlayersFiresAndTorchesButNotSwitchedOffOrWildOnes()
    {
        var fire = World.Build("fire_pit", Home + new Vector3(6, 0, 0)).GetComponent<Fireplace>();
        var torch = World.Build("piece_groundtorch_wood", Home + new Vector3(6, 0, 3)).GetComponent<Fireplace>();
        var off = World.Build("fire_pit", Home + new Vector3(-6, 0, 0)).GetComponent<Fireplace>();
        // Pressing E with LeftAlt held switches this fire pit off. Its fuel is recorded afterwards
        // and must not change.
        World.Press(off.gameObject, KeyCode.E, held: KeyCode.LeftAlt);
        float offFuel = Fuel(off);
        var wild = GameWorld.Spawn("fire_pit", Home + new Vector3(-6, 0, -4)).GetComponent<Fireplace>();
        var fuel = World.Labelled(Home + new Vector3(0, 0, 6), "wood", ("Wood", 30), ("Resin", 10));
        var nest = World.Nest(SorterStation.Mode.Upkeep, Home);

        // The wait needs the fire above 9 fuel and the torch above 3. The switched-off pit must
        // keep its recorded value, and the spawned pit must stay under 3.
        World.Until(() => Fuel(fire) > 9f && Fuel(torch) > 3f, 90f, "the fire and torch were not filled");
        Assert.Equal(offFuel, Fuel(off));
        Assert.True(Fuel(wild) < 3f);
        // Both the Wood and the Resin in the chest must have been drawn on.
        Assert.True(World.Count(fuel.GetInventory(), "Wood") < 30 && World.Count(fuel.GetInventory(), "Resin") < 10);
        Assert.Contains(" fed", World.Hover(nest.gameObject));
    }

    [Fact]
    public void KeepsTheHotTubAndTheShieldGeneratorFuelled()
    {
        var tub = World.Build("piece_bathtub", Home + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        var shield = World.Build("piece_shieldgenerator", Home + new Vector3(-5, 0, 0)).GetComponent<ShieldGenerator>();
        World.Labelled(Home + new Vector3(0, 0, 6), "wood", ("Wood", 30));
        World.Labelled(Home + new Vector3(-3, 0, 6), "creature_materials", ("BoneFragments", 20));
        World.Nest(SorterStation.Mode.Upkeep, Home);

        // The hot tub needs more than 9 fuel from the wood chest, and the shield must reach
        // m_maxFuel from the BoneFragments in the creature_materials chest.
        World.Until(() => tub.GetFuel() > 9f && shield.GetFuel() == shield.m_maxFuel, 90f, "the hot tub and the shield were not filled");
    }

    /// <summary>The reserve set at the nest is kept in stock: a hot tub is left cold rather than burn it.</summary>
    [Fact]
    public void LeavesTheHotTubColdRatherThanBurnTheReserve()
    {
        var tub = World.Build("piece_bathtub", Home + new Vector3(6, 0, 0)).GetComponent<Smelter>();
        var wood = World.Labelled(Home + new Vector3(0, 0, 6), "wood", ("Wood", 20));
        var nest = World.Nest(SorterStation.Mode.Upkeep, Home);
        // A reserve of 20 equals all the wood there is, so none may be burned. The tub stays at 0
        // fuel, the chest keeps 20, and the problem names the reserve.
        nest.RequestSetHeaterReserve("Wood", 20);

        World.Until(() => World.Problems(nest).Any(p => p.StartsWith("Heaters left cold")), 60f, "the cold hot tub was not reported");
        Assert.Contains(World.Problems(nest), p => p.Contains("at or under the 20 he keeps in stock"));
        Assert.Equal(0f, tub.GetFuel());
        Assert.Equal(20, World.Count(wood.GetInventory(), "Wood"));
    }

    [Fact]
    public void TakesDoneFoodOffTheSpitLeavingItBesideAndFuelsTheOven()
    {
        var spit = World.Build("piece_cookingstation", Home + new Vector3(6, 0, 0)).GetComponent<CookingStation>();
        var oven = World.Build("piece_oven", Home + new Vector3(-5, 0, 0)).GetComponent<CookingStation>();
        World.Labelled(Home + new Vector3(0, 0, 6), "wood", ("Wood", 30));
        World.Labelled(Home + new Vector3(-3, 0, 6), "cooked_food");
        World.Put(World.Player.GetInventory(), "RawMeat", 2);
        // Each E press uses the player's RawMeat on the spit, so both pieces go on before the nest
        // exists.
        World.Press(spit.gameObject, KeyCode.E);
        World.Press(spit.gameObject, KeyCode.E);
        World.Nest(SorterStation.Mode.Upkeep, Home);

        World.Until(() => oven.GetFuel() > 9f, 60f, "the oven was not fuelled");
        // GetFreeSlot returning 0 means the first slot is free again, so the cooked food has been
        // taken off.
        World.Until(() => spit.GetFreeSlot() == 0, 60f, "the food was not taken off");
        FrameLoop.Run(30f);
        var meat = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Utils.GetPrefabName(d.gameObject) == "CookedMeat").ToList();
        Assert.Equal(2, meat.Sum(d => d.m_itemData.m_stack));
        // After 30 more seconds exactly 2 CookedMeat lie as drops within 3 m of the spit, not in
        // the cooked_food chest.
        Assert.All(meat, d => Assert.True(Vector3.Distance(d.transform.position, spit.transform.position) < 3f));
    }

    [Fact]
    public void EmptiesTheHiveAndTheSapCollectorAndPutsHoneyAndSapAway()
    {
        var hive = World.Build("piece_beehive", Home + new Vector3(6, 0, 0)).GetComponent<Beehive>();
        var tap = World.Build("piece_sapcollector", Home + new Vector3(-5, 0, 0)).GetComponent<SapCollector>();
        // Time runs before the chests and nest exist, so the hive has had m_secPerUnit plus 10 s
        // to make honey and the sap collector time to fill.
        FrameLoop.Run(hive.m_secPerUnit + 10f, 5f);
        var kitchen = World.Labelled(Home + new Vector3(0, 0, 6), "cooking_ingredients");
        var other = World.Labelled(Home + new Vector3(-3, 0, 6), "incoming_loot");
        World.Nest(SorterStation.Mode.Upkeep, Home);

        World.Until(() => World.Count(kitchen.GetInventory(), "Honey") >= 1 && World.Count(other.GetInventory(), "Sap") >= 10,
            90f, "the honey and the sap were not put away");
        // Honey goes to the cooking_ingredients chest, and sap, with no other match, to
        // incoming_loot. Afterwards the hive's honey level is 0.
        Assert.Equal(0, hive.GetHoneyLevel());
    }

    [Fact]
    public void PicksUpFeathersAndOnlyOnceTheFlockIsFullTheEggs()
    {
        var feathers = World.Labelled(Home + new Vector3(0, 0, 6), "creature_materials");
        var food = World.Labelled(Home + new Vector3(-3, 0, 6), "raw_food");
        var nest = World.Nest(SorterStation.Mode.Upkeep, Home);
        // Two hens are tamed first, and the egg must survive 10 s with the flock short. Two more
        // hens make it full, after which the egg goes to the raw_food chest.
        for (int i = 0; i < 2; i++) World.Tames("Hen", 1, Home + new Vector3(-4, 0, -4 + i));
        var egg = GameWorld.Spawn("ChickenEgg", Home + new Vector3(5, 0, -2)).GetComponent<ItemDrop>();
        GameWorld.Spawn("Feathers", Home + new Vector3(5, 0, 2));

        World.Until(() => World.Count(feathers.GetInventory(), "Feathers") == 1, 60f, "the feathers were not put away");
        FrameLoop.Run(10f);
        Assert.True(egg, "an egg was taken while the flock is short of its " + nest.Number(SorterStation.Num.ChickenFlock));
        for (int i = 0; i < 2; i++) World.Tames("Hen", 1, Home + new Vector3(-2, 0, -4 + i));
        World.Until(() => World.Count(food.GetInventory(), "ChickenEgg") >= 1, 60f, "the egg was not put away once the flock was full");
    }

    [Fact]
    public void RepairsTheDamagedPiecesThePlayerBuilt()
    {
        var wall = World.Build("wood_wall", Home + new Vector3(6, 0, 0)).GetComponent<WearNTear>();
        var wild = GameWorld.Spawn("wood_wall", Home + new Vector3(-5, 0, 0)).GetComponent<WearNTear>();
        // Both walls take 150 blunt damage. The built wall must return to full m_health, and the
        // spawned one must stay at m_health minus 150.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 150f } };
        wall.Damage(hit);
        wild.Damage(hit);
        World.Nest(SorterStation.Mode.Upkeep, Home);

        World.Until(() => wall.GetHealth() == wall.m_health, 60f, "the wall was not repaired");
        Assert.Equal(wild.m_health - 150f, wild.GetHealth());
    }

    [Fact]
    public void ShovelsSnowOnlyInTheDeepNorth()
    {
        var north = GameWorld.DeepNorth;
        World.Build("piece_workbench", north + new Vector3(-6, 0, -6));
        var wall = World.Build("wood_wall", north + new Vector3(5, 0, 0)).GetComponent<WearNTear>();
        // After 300 s in the Deep North, next to the workbench, snow of at least 0.3 has built up
        // on the wall.
        FrameLoop.Run(300f, 5f);
        Assert.True(wall.m_snowBuildup >= 0.3f);
        var there = World.Nest(SorterStation.Mode.Upkeep, north);
        // Both nests get ShovelSnow at priority 2, so only their location differs. The home nest
        // must explain why it does nothing.
        there.RequestSetPriority(SorterStation.Mode.Upkeep, WorkTask.ShovelSnow, 2);
        var here = World.Nest(SorterStation.Mode.Upkeep, Home);
        here.RequestSetPriority(SorterStation.Mode.Upkeep, WorkTask.ShovelSnow, 2);

        World.Until(() => wall.m_snowBuildup < 0.3f, 60f, "the snow was not shovelled off the wall");
        World.Until(() => World.Problems(here).Contains("Shovel snow: only done by a nest in the Deep North"), 60f, "the nest at home gave no reason");
    }

    [Fact]
    public void ReportsWhatHasNoFuel()
    {
        World.Build("fire_pit", Home + new Vector3(6, 0, 0));
        World.Build("piece_bathtub", Home + new Vector3(6, 0, 5));
        World.Build("piece_shieldgenerator", Home + new Vector3(-5, 0, 0));
        World.Build("piece_oven", Home + new Vector3(-5, 0, 5));
        var nest = World.Nest(SorterStation.Mode.Upkeep, Home);

        // Four fuel users stand with no fuel chest. Each of the four problems starts with its own
        // prefix and says "in the nest or".
        World.Until(() => World.Problems(nest).Count >= 4, 60f, "the problems were not all reported");
        var problems = World.Problems(nest);
        foreach (var start in new[] { "Fires: 1 low on", "Heaters out of fuel", "Shield generators: need fuel", "Oven fuel: ovens need" })
            Assert.Contains(problems, p => p.StartsWith(start) && p.Contains("in the nest or"));
    }
}
