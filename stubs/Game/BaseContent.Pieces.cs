// Stand-in only: one of each thing of the world a job acts on, built as the game's prefabs are: a
// bench, a chest and a dresser holding one, machines and fires, walls, a door, a roof, a ward and
// stakes, crops and wild plants, a tree, rocks, a snow pile, the ground work of the hoe, cultivator
// and pickaxe, and the fish.
using System.Linq;
using UnityEngine;

public static partial class BaseContent
{
    static partial void CreatePieces()
    {
        GameObject bench = Build("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), 400f, null, ("Wood", 10));
        CraftingStation workbench = bench.AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        GameObject extension = Build("piece_workbench_ext1", "$piece_chopping_block", new Vector3(1f, 1f, 1f), 200f, workbench, ("Wood", 10));
        extension.AddComponent<StationExtension>().m_craftingStation = workbench;

        GameObject chest = Build("piece_chest_wood", "$piece_chest_wood", new Vector3(1.5f, 1f, 1f), 400f, workbench, ("Wood", 10));
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;

        // Storage that holds a chest without being hovered as one: its drawer has its own hover text.
        GameObject dresser = Build("piece_dresser", "$piece_dresser", new Vector3(1.5f, 1.5f, 0.6f), 400f, workbench, ("Wood", 10));
        Container drawers = dresser.AddComponent<Container>();
        drawers.m_name = "$piece_dresser";
        drawers.m_width = 4;
        drawers.m_height = 2;
        GameObject drawer = Child(dresser, "drawer", new Vector3(0f, 0.5f, 0.35f));
        drawer.layer = dresser.layer;
        Box(drawer, new Vector3(1.2f, 0.3f, 0.1f));
        drawer.AddComponent<HoverText>().m_text = "$piece_dresser_drawer";

        GameObject smelter = Build("smelter", "$piece_smelter", new Vector3(2f, 3f, 2f), 1000f, workbench, ("Stone", 20), ("SurtlingCore", 5));
        // Only copper ore is smelted here, unlike the game's smelter, which also takes tin ore and
        // other ores and scrap.
        Machine(smelter, "$piece_smelter", "Coal", 10, 20, 2, 30f, ("CopperOre", "Copper"));
        GameObject kiln = Build("charcoal_kiln", "$piece_charcoal_kiln", new Vector3(2f, 2.5f, 2f), 1000f, workbench, ("Stone", 20), ("SurtlingCore", 5));
        // Only Wood becomes coal here, unlike the game's kiln, which also takes FineWood and
        // RoundLog.
        Machine(kiln, "$piece_charcoal_kiln", null, 25, 0, 0, 15f, ("Wood", "Coal"));
        GameObject refinery = Build("eitrrefinery", "$piece_eitrrefinery", new Vector3(2f, 3f, 2f), 1000f, workbench, ("BlackMarble", 20), ("SurtlingCore", 5));
        Machine(refinery, "$piece_eitrrefinery", "Sap", 20, 20, 1, 40f, ("Softtissue", "Eitr"));
        GameObject windmill = Build("windmill", "$piece_windmill", new Vector3(3f, 6f, 3f), 1000f, workbench, ("Stone", 15), ("Wood", 20));
        Machine(windmill, "$piece_windmill", null, 50, 0, 0, 10f, ("Barley", "BarleyFlour"));
        GameObject wheel = Build("piece_spinningwheel", "$piece_spinning_wheel", new Vector3(1.5f, 2f, 1.5f), 400f, workbench, ("Wood", 10));
        Machine(wheel, "$piece_spinning_wheel", null, 40, 0, 0, 30f, ("Flax", "LinenThread")).m_spawnStack = true;
        GameObject tub = Build("piece_bathtub", "$piece_hot_tub", new Vector3(3f, 1f, 3f), 400f, workbench, ("Wood", 10));
        Machine(tub, "$piece_hot_tub", "Wood", 0, 10, 1, 300f);

        GameObject firePit = Build("fire_pit", "$piece_fire_pit", new Vector3(1.5f, 0.5f, 1.5f), 100f, null, ("Stone", 5), ("Wood", 2));
        Fireplace fire = Fire(firePit, "$piece_fire_pit", "Wood", 3f, 10f, 60f);
        fire.m_canTurnOff = true;
        // The flames' heat, there while it burns.
        fire.m_enabledObject = Child(firePit, "fire", Vector3.zero);
        BoxCollider heat = Box(fire.m_enabledObject, new Vector3(2f, 2f, 2f));
        heat.isTrigger = true;
        fire.m_enabledObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Fire;
        GameObject torch = Build("piece_groundtorch_wood", "$piece_standing_wood_torch", new Vector3(0.3f, 2f, 0.3f), 100f, workbench, ("Wood", 2), ("Resin", 2));
        Fire(torch, "$piece_standing_wood_torch", "Resin", 2f, 4f, 120f);

        GameObject spit = Build("piece_cookingstation", "$piece_cooking_station", new Vector3(2f, 1f, 0.5f), 100f, null, ("Wood", 2));
        // Only raw meat and raw fish cook here, unlike the game's cooking station, which also
        // takes other meats such as deer meat and neck tails.
        Cooker(spit, "$piece_cooking_station", 2, ("RawMeat", "CookedMeat", 25f), ("FishRaw", "FishCooked", 25f));
        GameObject ovenPiece = Build("piece_oven", "$piece_oven", new Vector3(2f, 2f, 2f), 1000f, workbench, ("Stone", 15));
        // Only bread dough bakes here, unlike the game's oven, which bakes several uncooked
        // dishes.
        CookingStation oven = Cooker(ovenPiece, "$piece_oven", 4, ("BreadDough", "Bread", 50f));
        oven.m_useFuel = true;
        oven.m_fuelItem = ItemOf("Wood");
        oven.m_addFuelSwitch = Child(ovenPiece, "add_fuel", new Vector3(0f, 0.5f, 1.1f)).AddComponent<Switch>();

        GameObject barrel = Build("fermenter", "$piece_fermenter", new Vector3(1.5f, 1.5f, 1.5f), 400f, workbench, ("Wood", 30));
        Fermenter fermenter = barrel.AddComponent<Fermenter>();
        fermenter.m_name = "$piece_fermenter";
        fermenter.m_outputPoint = Child(barrel, "output", new Vector3(1.2f, 0.3f, 0f)).transform;
        // One conversion here, unlike the game's fermenter, which turns many mead bases into their
        // meads.
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemOf("MeadBaseTasty"), m_to = ItemOf("MeadTasty"), m_producedItems = 6 });

        GameObject hive = Build("piece_beehive", "$piece_beehive", new Vector3(1f, 1.5f, 1f), 100f, workbench, ("Wood", 10), ("QueenBee", 1));
        Beehive beehive = hive.AddComponent<Beehive>();
        beehive.m_name = "$piece_beehive";
        beehive.m_honeyItem = ItemOf("Honey");
        beehive.m_spawnPoint = Child(hive, "spawn", new Vector3(0.8f, 0.5f, 0f)).transform;
        GameObject tap = Build("piece_sapcollector", "$piece_sap_collector", new Vector3(0.6f, 1f, 0.6f), 100f, workbench, ("Wood", 5));
        SapCollector sap = tap.AddComponent<SapCollector>();
        sap.m_name = "$piece_sap_collector";
        sap.m_spawnItem = ItemOf("Sap");
        sap.m_spawnPoint = Child(tap, "spawn", new Vector3(0.6f, 0.3f, 0f)).transform;

        GameObject shieldPiece = Build("piece_shieldgenerator", "$piece_shield_generator", new Vector3(1.5f, 2f, 1.5f), 1000f, workbench, ("Stone", 10));
        ShieldGenerator shield = shieldPiece.AddComponent<ShieldGenerator>();
        shield.m_name = "$piece_shield_generator";
        shield.m_fuelItems = new[] { ItemOf("BoneFragments") };

        // The door's collider is its leaf, hung on a hinge at one side.
        GameObject doorPiece = Build("wood_door", "$piece_wood_door", Vector3.zero, 400f, workbench, ("Wood", 4));
        Door door = doorPiece.AddComponent<Door>();
        door.m_name = "$piece_wood_door";
        door.m_doorObject = Child(doorPiece, "leaf", new Vector3(-0.6f, 0f, 0f));
        door.m_doorObject.layer = doorPiece.layer;
        Box(door.m_doorObject, new Vector3(1.2f, 2f, 0.15f)).center = new Vector3(0.6f, 1f, 0f);
        GameObject wall = Build("wood_wall", "$piece_wood_wall", new Vector3(2f, 2f, 0.2f), 400f, workbench, ("Wood", 2));
        GameObject roof = Build("wood_roof", "$piece_wood_roof", new Vector3(2f, 0.2f, 2f), 400f, workbench, ("Wood", 2));
        GameObject ward = Build("guard_stone", "$piece_ward", new Vector3(0.6f, 1.5f, 0.6f), 1000f, workbench, ("Wood", 5), ("SurtlingCore", 1));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_areaMarker = Child(ward, "AreaMarker", Vector3.zero).AddComponent<CircleProjector>();
        area.m_areaMarker.m_radius = area.m_radius;

        GameObject carrot = Sapling("sapling_carrot", "$piece_sapling_carrot", ("CarrotSeeds", 1), true, 0.5f,
            PickablePlant("Pickable_Carrot", "Carrot", 1, 0f));
        GameObject seedCarrot = Sapling("sapling_seedcarrot", "$piece_sapling_seedcarrot", ("Carrot", 1), true, 0.5f,
            PickablePlant("Pickable_SeedCarrot", "CarrotSeeds", 3, 0f));
        // Barley grows only in the Plains.
        GameObject barley = Sapling("sapling_barley", "$piece_sapling_barley", ("Barley", 1), true, 0.5f,
            PickablePlant("Pickable_Barley", "Barley", 2, 0f));
        barley.GetComponent<Plant>().m_biome = Heightmap.Biome.Plains;
        PickablePlant("Pickable_Mushroom", "Mushroom", 1, 240f);
        PickablePlant("RaspberryBush", "Raspberry", 1, 300f);

        // The beech: standing, it falls into its stump and a log, which splits into two halves.
        GameObject half = Thing("Beech_log_half", "Default", new Vector3(0.6f, 0.6f, 4f));
        TreeLog halfLog = half.AddComponent<TreeLog>();
        halfLog.m_health = 40f;
        halfLog.m_dropWhenDestroyed = Drops(("Wood", 5, 5));
        GameObject log = Thing("Beech_log", "Default", new Vector3(0.6f, 0.6f, 8f));
        TreeLog treeLog = log.AddComponent<TreeLog>();
        treeLog.m_subLogPrefab = half;
        treeLog.m_subLogPoints = new[] { Child(log, "half1", new Vector3(0f, 0f, -2f)).transform, Child(log, "half2", new Vector3(0f, 0f, 2f)).transform };
        GameObject stub = Thing("Beech_Stub", "static_solid", new Vector3(0.6f, 0.5f, 0.6f));
        stub.AddComponent<Destructible>().m_health = 40f;
        stub.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(("Wood", 1, 2));
        GameObject beech = Thing("Beech1", "static_solid", new Vector3(0.6f, 8f, 0.6f));
        TreeBase tree = beech.AddComponent<TreeBase>();
        tree.m_logPrefab = log;
        tree.m_stubPrefab = stub;
        tree.m_dropWhenDestroyed = Drops(("BeechSeeds", 1, 2), ("Resin", 1, 2));
        GameObject beechSapling = Sapling("Beech_Sapling", "$piece_beech_sapling", ("BeechSeeds", 1), false, 2f, beech);

        MineRock5 copper = Rock("rock4_copper", 4).AddComponent<MineRock5>();
        copper.m_name = "$piece_deposit_copper";
        copper.m_dropItems = Drops(("CopperOre", 1, 2), ("Stone", 1, 2));
        MineRock tin = Rock("MineRock_Tin", 3).AddComponent<MineRock>();
        tin.m_name = "$piece_deposit_tin";
        tin.m_dropItems = Drops(("TinOre", 1, 2), ("Stone", 1, 1));

        Thing("SnowPile", "piece_nonsolid", new Vector3(1f, 0.5f, 1f)).AddComponent<SnowDestruction>();

        // Sharpened stakes: a defence whose points hurt whatever comes within their reach.
        GameObject stakes = Build("piece_sharpstakes", "$piece_sharpstakes", Vector3.zero, 200f, workbench, ("Wood", 6));
        Aoe points = Child(stakes, "points", new Vector3(0f, 0.5f, 0f)).AddComponent<Aoe>();
        points.m_damage.m_damage = 20f;
        points.m_radius = 1.5f;

        Table("Hammer").m_pieces.AddRange(new[] { bench, extension, chest, dresser, smelter, kiln, refinery, windmill, wheel, tub, firePit, torch,
            spit, ovenPiece, barrel, hive, tap, shieldPiece, doorPiece, wall, roof, ward, stakes });
        Table("Hoe").m_pieces.AddRange(new[]
        {
            GroundWork("mud_road", "$piece_mud_road", new TerrainOp.Settings
                { m_level = true, m_levelRadius = 1.5f, m_square = false, m_paintCleared = true, m_paintType = TerrainOp.PaintType.Dirt }),
            GroundWork("raise", "$piece_raise", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 2f, m_raisePower = 1f, m_raiseDelta = 0.5f })
        });
        Table("Cultivator").m_pieces.AddRange(new[]
        {
            GroundWork("cultivate", "$piece_cultivate", new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainOp.PaintType.Cultivate }),
            carrot, seedCarrot, barley, beechSapling
        });
        // A pickaxe hitting the ground digs it a little deeper.
        GameObject dig = Prefab("digg");
        dig.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raisePower = 1f, m_raiseDelta = -0.5f };
        ItemOf("PickaxeIron").m_itemData.m_shared.m_spawnOnHitTerrain = dig;

        // Perch bite on meadows bait, pike on forest bait.
        foreach ((string item, string bait) in new[] { ("Fish1", "FishingBait"), ("Fish2", "FishingBaitForest") })
        {
            ItemOf(item).gameObject.AddComponent<Fish>().m_baits.Add(new Fish.BaitSetting { m_bait = ItemOf(bait), m_chance = 1f });
        }
    }

    private static ItemDrop ItemOf(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    // A box standing on the ground at the object's position.
    private static BoxCollider Box(GameObject go, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return box;
    }

    // A networked prefab with a box collider on the given layer.
    private static GameObject Thing(string prefab, string layer, Vector3 size)
    {
        GameObject go = Prefab(prefab);
        go.layer = LayerMask.NameToLayer(layer);
        Box(go, size);
        return go;
    }

    private static GameObject Rock(string prefab, int pieces)
    {
        GameObject rock = Prefab(prefab);
        for (int i = 0; i < pieces; i++)
        {
            GameObject piece = Child(rock, "area" + i, new Vector3(i % 2 * 1.5f - 0.75f, 0f, i / 2 * 1.5f - 0.75f));
            piece.layer = LayerMask.NameToLayer("static_solid");
            Box(piece, new Vector3(1.5f, 1.5f, 1.5f));
        }
        return rock;
    }

    // A building piece: its name, cost and bench, its health, and a box on layer "piece" unless
    // the size is zero.
    private static GameObject Build(string prefab, string name, Vector3 size, float health, CraftingStation station,
        params (string item, int amount)[] cost)
    {
        GameObject go = Prefab(prefab);
        go.layer = LayerMask.NameToLayer("piece");
        if (size != Vector3.zero) Box(go, size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_craftingStation = station;
        piece.m_resources = cost.Select(c => Req(c.item, c.amount)).ToArray();
        go.AddComponent<WearNTear>().m_health = health;
        return go;
    }

    // A stack of between min and max of each item.
    private static DropTable Drops(params (string item, int min, int max)[] drops) => new DropTable
    {
        m_drops = drops.Select(d => new DropTable.DropData { m_item = ItemOf(d.item).gameObject, m_stackMin = d.min, m_stackMax = d.max }).ToList()
    };

    private static Smelter Machine(GameObject go, string name, string fuel, int maxOre, int maxFuel, int fuelPerProduct,
        float secPerProduct, params (string from, string to)[] conversion)
    {
        Smelter smelter = go.AddComponent<Smelter>();
        smelter.m_name = name;
        smelter.m_maxOre = maxOre;
        smelter.m_maxFuel = maxFuel;
        smelter.m_fuelPerProduct = fuelPerProduct;
        smelter.m_secPerProduct = secPerProduct;
        smelter.m_conversion = conversion.Select(c => new Smelter.ItemConversion { m_from = ItemOf(c.from), m_to = ItemOf(c.to) }).ToList();
        if (conversion.Length > 0) smelter.m_addOreSwitch = Child(go, "add_ore", new Vector3(0f, 1f, 1.2f)).AddComponent<Switch>();
        if (fuel != null)
        {
            smelter.m_fuelItem = ItemOf(fuel);
            smelter.m_addWoodSwitch = Child(go, "add_fuel", new Vector3(0.8f, 0.5f, 1.2f)).AddComponent<Switch>();
        }
        smelter.m_emptyOreSwitch = Child(go, "empty", new Vector3(-0.8f, 0.5f, 1.2f)).AddComponent<Switch>();
        smelter.m_outputPoint = Child(go, "output", new Vector3(1.8f, 0.3f, 0f)).transform;
        return smelter;
    }

    private static Fireplace Fire(GameObject go, string name, string fuel, float startFuel, float maxFuel, float secPerFuel)
    {
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_name = name;
        fire.m_fuelItem = ItemOf(fuel);
        fire.m_startFuel = startFuel;
        fire.m_maxFuel = maxFuel;
        fire.m_secPerFuel = secPerFuel;
        return fire;
    }

    private static CookingStation Cooker(GameObject go, string name, int slots, params (string from, string to, float seconds)[] conversion)
    {
        CookingStation cooker = go.AddComponent<CookingStation>();
        cooker.m_name = name;
        cooker.m_slots = Enumerable.Range(0, slots).Select(i => Child(go, "slot" + i, new Vector3(i * 0.5f - (slots - 1) * 0.25f, 1f, 0f)).transform).ToArray();
        cooker.m_conversion = conversion.Select(c => new CookingStation.ItemConversion { m_from = ItemOf(c.from), m_to = ItemOf(c.to), m_cookTime = c.seconds }).ToList();
        cooker.m_overCookedItem = ItemOf("Coal");
        return cooker;
    }

    // A plant to pick; it grows back after the minutes given, or goes when that is 0.
    private static GameObject PickablePlant(string prefab, string item, int amount, float respawnMinutes)
    {
        GameObject go = Thing(prefab, "piece_nonsolid", new Vector3(0.5f, 0.5f, 0.5f));
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = ItemOf(item).gameObject;
        pickable.m_amount = amount;
        pickable.m_respawnTimeMinutes = respawnMinutes;
        return go;
    }

    // A piece planted from its cost that grows into the grown prefab, in the Meadows, the Black
    // Forest and the Plains.
    private static GameObject Sapling(string prefab, string name, (string item, int amount) cost, bool cultivated, float growRadius, GameObject grown)
    {
        GameObject go = Thing(prefab, "piece_nonsolid", new Vector3(0.4f, 0.6f, 0.4f));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_resources = new[] { Req(cost.item, cost.amount) };
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = name;
        plant.m_needCultivatedGround = cultivated;
        plant.m_growRadius = growRadius;
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        plant.m_grownPrefabs = new[] { grown };
        return go;
    }

    // A piece that is a terrain op, built with a tool: it changes the ground where it is placed.
    private static GameObject GroundWork(string prefab, string name, TerrainOp.Settings settings)
    {
        GameObject go = Prefab(prefab);
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<TerrainOp>().m_settings = settings;
        return go;
    }

    private static PieceTable Table(string tool) => ItemOf(tool).m_itemData.m_shared.m_buildPieces;
}
