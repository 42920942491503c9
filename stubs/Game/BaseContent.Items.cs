// Stand-in only: the game's items as plain data (every item the mod names and what its jobs make
// and use), the status effects they give and a few recipes.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class BaseContent
{
    static partial void CreateItems()
    {
        Items(ItemType.Material, 50,
            "Wood FineWood RoundLog ElderBark YggdrasilWood Blackwood Frostwood Resin Stone Flint BlackMarble Grausten Obsidian " +
            "Crystal Ice Tar Coal SulfurStone ProustitePowder Sap Eitr LeatherScraps Feathers BoneFragments WitheredBone " +
            "CharredBone Chitin Carapace HardAntler WolfFang Needle FreezeGland Guck Ooze Bilebag Softtissue GiantBloodSack Root " +
            "Wisp DeerHide TrollHide WolfPelt LoxPelt AskHide Entrails Bloodbag GreydwarfEye SurtlingCore AncientSeed DragonTear " +
            "GoblinTotem DvergrKeyFragment BlackCore MoltenCore CelestialFeather Amber AmberPearl Ruby SilverNecklace Chain " +
            "BronzeNails IronNails QueenBee GlowWorm VoltureEgg ChickenEgg Poteitr Barley Flax Turnip Kale BarleyFlour " +
            "LinenThread BreadDough MeadBaseTasty Dandelion Thistle RawMeat DeerMeat NeckTail WolfMeat LoxMeat BugMeat " +
            "AsksvinMeat ChickenMeat FishRaw FishAnglerRaw");
        // Ores, scrap and metal bars: a portal won't take them.
        foreach (string metal in ("CopperOre TinOre IronOre SilverOre GoldOre FlametalOreNew CopperScrap IronScrap BlackMetalScrap " +
                 "Copper Tin Bronze Iron Silver BlackMetal FlametalNew").Split(' '))
            Shared(Item(metal, ItemType.Material, 30)).m_teleportable = false;
        Items(ItemType.Material, 100,
            "CarrotSeeds TurnipSeeds OnionSeeds BeechSeeds PineCone FirCone FirConeFrost Acorn " +
            "FishingBait FishingBaitForest FishingBaitSwamp FishingBaitCave FishingBaitPlains FishingBaitOcean " +
            "FishingBaitMistlands FishingBaitAshlands FishingBaitDeepNorth");
        Items(ItemType.Trophy, 20,
            "TrophyAbomination TrophyAsksvin TrophyBlob TrophyBoar TrophyBonemawSerpent TrophyCharredArcher TrophyCharredMage " +
            "TrophyCharredMelee TrophyCultist TrophyDeathsquito TrophyDeer TrophyDraugr TrophyDvergr TrophyFallenValkyrie " +
            "TrophyFenring TrophyFrostTroll TrophyGjall TrophyGoblin TrophyGoblinBrute TrophyGoblinShaman TrophyGreydwarf " +
            "TrophyGreydwarfBrute TrophyGreydwarfShaman TrophyGrowth TrophyHare TrophyHatchling TrophyKvastur TrophyLeech " +
            "TrophyLox TrophyMoose TrophyMorgen TrophyNeck TrophySGolem TrophySeeker TrophySeekerBrute TrophySkeleton " +
            "TrophySurtling TrophyTick TrophyVolture TrophyWolf TrophyWraith");
        // Perch from the meadows and pike from the forest; their Fish parts come with the world.
        Items(ItemType.Fish, 20, "Fish1 Fish2");
        Item("Coins", ItemType.Material, 999, 0.1f);
        // An egg lies where it was laid until it is picked up by hand: walking over it leaves it to hatch.
        ObjectDB.instance.GetItemPrefab("ChickenEgg").GetComponent<ItemDrop>().m_autoPickup = false;

        // Food: health, stamina, eitr.
        Food("Raspberry", 7, 20, 0);
        Food("Blueberries", 8, 25, 0);
        Food("Cloudberry", 13, 40, 0);
        Food("Lingonberry", 10, 30, 0);
        Food("Vineberry", 30, 30, 30);
        Food("Mushroom", 15, 15, 0);
        Food("MushroomYellow", 10, 30, 0);
        Food("MushroomJotunPuffs", 25, 25, 0);
        Food("MushroomMagecap", 25, 25, 25);
        Food("MushroomSmokePuff", 30, 30, 10);
        Food("Fiddleheadfern", 30, 30, 0);
        Food("RoyalJelly", 15, 50, 0);
        Food("Honey", 8, 35, 0);
        Food("Carrot", 10, 32, 0);
        Food("Onion", 13, 40, 0);
        Food("CookedMeat", 30, 10, 0);
        Food("FishCooked", 45, 15, 0);
        Food("Bread", 23, 70, 0);

        // Mead gives no food, only its effect.
        Shared(Item("MeadTasty", ItemType.Consumable, 10)).m_consumeStatusEffect = Effect<StatusEffect>("SE_TastyMead", "Tasty mead", 600f);
        Effect<SE_Shield>("Staff_shield", "Shield", 60f);

        Tool("Hammer", "_HammerPieceTable");
        Tool("Hoe", "_HoePieces");
        Tool("Cultivator", "_CultivatorPieceTable");
        // The rod's model, as the game's items carry it: the "attach" child is what a hand holds.
        Child(Item("FishingRod", ItemType.Tool, 1), "attach", Vector3.zero).AddComponent<Renderer>();
        Item("Torch", ItemType.Torch, 1);
        Shared(Item("PickaxeIron", ItemType.TwoHandedWeapon, 1)).m_skillType = Skills.SkillType.Pickaxes;
        Shared(Item("AxeIron", ItemType.OneHandedWeapon, 1)).m_skillType = Skills.SkillType.Axes;
    }

    // After the pieces: a recipe names the crafting station it is made at (none: by hand).
    static void CreateRecipes()
    {
        AddRecipe("Hoe", 1, "piece_workbench", Req("Wood", 5), Req("Stone", 2));
        AddRecipe("FishRaw", 2, null, Req("Fish1", 1));
    }

    static void Items(ItemType type, int maxStack, string names)
    {
        foreach (string name in names.Split(' '))
            Item(name, type, maxStack);
    }

    static void Food(string name, float health, float stamina, float eitr)
    {
        ItemDrop.ItemData.SharedData shared = Shared(Item(name, ItemType.Consumable, 20));
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodEitr = eitr;
    }

    // A tool that builds the pieces of its table; the world puts the pieces in.
    static void Tool(string name, string pieceTable)
    {
        GameObject table = new GameObject(pieceTable);
        table.transform.SetParent(m_prefabRoot.transform, false);
        Shared(Item(name, ItemType.Tool, 1)).m_buildPieces = table.AddComponent<PieceTable>();
    }

    static T Effect<T>(string name, string displayName, float ttl) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = displayName;
        effect.m_ttl = ttl;
        ObjectDB.instance.m_StatusEffects.Add(effect);
        return effect;
    }

    static void AddRecipe(string item, int amount, string station, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        recipe.m_amount = amount;
        recipe.m_craftingStation = station != null ? ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>() : null;
        recipe.m_resources = resources;
        ObjectDB.instance.m_recipes.Add(recipe);
    }

    static ItemDrop.ItemData.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;
}
