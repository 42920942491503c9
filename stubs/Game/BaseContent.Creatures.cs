// Stand-in only: the game's creatures as plain data: the player's body, the creatures the mod clones or
// names, and the raid and pathfinding systems.
using System.Linq;
using UnityEngine;

public static partial class BaseContent
{
    static partial void CreateCreatures()
    {
        Creature<Player>("Player", "Human", Character.Faction.Players, 25f, 4f, 7f, 1.8f, 0.4f);
        GameObject grave = Prefab("Player_tombstone");
        Container graveChest = grave.AddComponent<Container>();
        graveChest.m_name = "$piece_tombstone";
        graveChest.m_width = 8;
        graveChest.m_height = 4;
        grave.AddComponent<TombStone>();

        // The greydwarfs' own weapons: a claw swipe and the shaman's heal, with its burst.
        GameObject claw = Item("Greydwarf_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        claw.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 10f;
        GameObject burst = Prefab("shaman_heal_aoe");
        Prefab("shaman_heal_aoe_frozen");
        GameObject heal = Item("Greydwarf_shaman_heal", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        heal.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "heal", m_spawnOnTrigger = burst };

        // All greydwarf kin share one claw here, and the shamans carry only the heal; in the game
        // the brute, the greyling and each shaman carry attacks of their own.
        Kin("Greydwarf", "$enemy_greydwarf", 40f, 1.6f, claw,
            Drop("Wood", 1, 2, 0.5f), Drop("Resin", 1, 1, 0.5f), Drop("GreydwarfEye", 1, 1, 0.5f), Drop("TrophyGreydwarf", 1, 1, 0.05f));
        Kin("Greydwarf_Elite", "$enemy_greydwarf_brute", 150f, 2.2f, claw,
            Drop("Wood", 2, 3, 1f), Drop("TrophyGreydwarfBrute", 1, 1, 0.1f));
        Kin("Greyling", "$enemy_greyling", 20f, 1f, claw, Drop("Resin", 1, 1, 1f));
        Kin("Greydwarf_Shaman", "$enemy_greydwarf_shaman", 60f, 1.6f, heal,
            Drop("Resin", 1, 2, 1f), Drop("TrophyGreydwarfShaman", 1, 1, 0.1f));
        Kin("Greydwarf_Shaman_Frozen", "$enemy_greydwarf_frost_shaman", 60f, 1.6f, heal, Drop("Resin", 1, 2, 1f));

        string[] forage = { "Raspberry", "Blueberries", "Mushroom" };
        Character boar = Animal("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f, 2f, 6f, 0.8f, forage, true,
            Drop("RawMeat", 1, 2, 1f), Drop("LeatherScraps", 1, 2, 1f), Drop("TrophyBoar", 1, 1, 0.15f));
        Character piggy = Animal("Boar_piggy", "$enemy_boar_piggy", Character.Faction.AnimalsVeg, 5f, 1.5f, 4f, 0.5f, forage, false);
        Breeds(boar, piggy.gameObject, false);
        Animal("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, 80f, 3f, 8f, 1f, new[] { "RawMeat", "DeerMeat" }, true,
            Drop("WolfMeat", 1, 1, 1f), Drop("WolfPelt", 1, 1, 1f), Drop("WolfFang", 1, 1, 0.5f), Drop("TrophyWolf", 1, 1, 0.1f));
        Character hen = Animal("Hen", "$enemy_hen", Character.Faction.AnimalsVeg, 5f, 1.5f, 3f, 0.5f, new[] { "CarrotSeeds", "TurnipSeeds" }, false,
            Drop("Feathers", 1, 2, 1f), Drop("ChickenMeat", 1, 1, 1f));
        Breeds(hen, ZNetScene.instance.GetPrefab("ChickenEgg"), true);

        // The greydwarfs' nest in the forest (its spawning is not modelled); the mod's own nest is built from it.
        GameObject nest = Thing("Spawner_GreydwarfNest", "static_solid", new Vector3(2f, 1.5f, 2f));
        nest.AddComponent<SpawnArea>();
        nest.AddComponent<AudioSource>();
        Visual(nest);

        // Only one raid is registered in this stub, whereas the game's RandEventSystem holds many
        // raids for the different biomes.
        RandEventSystem events = new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        events.m_events.Add(new RandomEvent
        {
            m_name = "army_jotun",
            m_startMessage = "The Jotun are coming",
            m_requiredGlobalKeys = { "defeated_fader" }
        });
        new GameObject("Pathfinding").AddComponent<Pathfinding>();
    }

    // A creature's body: a capsule on layer "character", a rigidbody kept in its ZDO, its character, and a visual that shows its stars.
    private static T Creature<T>(string name, string displayName, Character.Faction faction, float health, float walk, float run, float height, float radius)
        where T : Character
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height / 2f, 0f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        T character = go.AddComponent<T>();
        character.m_name = displayName;
        character.m_faction = faction;
        character.m_health = health;
        character.m_walkSpeed = walk;
        character.m_runSpeed = run;
        Visual(go).AddComponent<LevelEffects>().m_character = character;
        return character;
    }

    // Something to see: a child with a renderer.
    private static GameObject Visual(GameObject parent)
    {
        GameObject visual = Child(parent, "Visual", Vector3.zero);
        visual.AddComponent<Renderer>();
        return visual;
    }

    // Greydwarf kin: armed forest monsters.
    private static void Kin(string name, string displayName, float health, float height, GameObject weapon, params CharacterDrop.Drop[] drops)
    {
        Humanoid kin = Creature<Humanoid>(name, displayName, Character.Faction.ForestMonsters, health, 2f, 5f, height, height / 4f);
        kin.m_defaultItems = new[] { weapon };
        kin.gameObject.AddComponent<MonsterAI>();
        kin.gameObject.AddComponent<ZSyncAnimation>();
        kin.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
        // The bone of the right hand, where a held thing hangs.
        Child(kin.gameObject, "Hand_R", new Vector3(height / 4f, height * 0.6f, 0f));
    }

    // An animal that can be tamed, with what it eats.
    private static Character Animal(string name, string displayName, Character.Faction faction, float health, float walk, float run, float height,
        string[] eats, bool commandable, params CharacterDrop.Drop[] drops)
    {
        Character animal = Creature<Character>(name, displayName, faction, health, walk, run, height, height / 2f);
        animal.gameObject.AddComponent<MonsterAI>().m_consumeItems = eats.Select(ItemOf).ToList();
        animal.gameObject.AddComponent<Tameable>().m_commandable = commandable;
        if (drops.Length > 0) animal.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
        return animal;
    }

    // Gives a tame its young (or eggs, laid without a partner).
    private static void Breeds(Character parent, GameObject offspring, bool alone)
    {
        Procreation procreation = parent.gameObject.AddComponent<Procreation>();
        procreation.m_offspring = offspring;
        procreation.m_noPartnerOffspring = alone;
        if (alone) procreation.m_maxCreatures = 10;
    }

    private static CharacterDrop.Drop Drop(string item, int min, int max, float chance) =>
        new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(item), m_amountMin = min, m_amountMax = max, m_chance = chance };
}
