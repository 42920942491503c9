/*
 * Builds the worker creatures by cloning several greydwarf-family prefabs and turning each clone
 * into a player-faction carrier. Register scans the prefab cache for monster humanoids to find an
 * optional frost variant, then calls RegisterOne for each look. Every look that succeeds is
 * recorded in Models, which Label and IsWorker read. RegisterOne replaces the MonsterAI with a
 * SorterAI that carries the same BaseAI settings, strips loot and gear, scales health and attack
 * from the plain greydwarf, adds the carry and bag components, and passes the result to Jotunn's
 * CreatureManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GreydwarfSorter.Smelting;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    internal static class WorkerRegistration
    {
        /// The one the avatar's summon rune summons. Never moved: worlds remember it as the avatar.
        public const string PrefabName = "gs_worker";
        public const string DisplayName = "Peltedex";
        private const string SourcePrefab = "Greydwarf";

        /// Every look there is, once built.
        public class Model
        {
            public string Id, Label, Source;
        }

        public static readonly List<Model> Models = new List<Model>();

        /// The label of a look, by its prefab name.
        public static string Label(string id) => Models.FirstOrDefault(m => m.Id == id)?.Label ?? SourcePrefab;

        /// <summary>
        /// The base prefab name counts as a worker even if its clone failed and never reached
        /// Models.
        /// </summary>
        public static bool IsWorker(string prefab) =>
            Models.Any(m => m.Id == prefab) || prefab == PrefabName;

        public static void Register()
        {
            // This may run more than once; clear first so looks never list twice.
            Models.Clear();
            // What greydwarf-kin look like is the game's own list, not a list kept here.
            // Monster characters only: a Humanoid with a MonsterAI.
            List<string> kin = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(GameObject)).Values
                .OfType<GameObject>()
                .Where(g => g && g.GetComponent<Humanoid>() && g.GetComponent<MonsterAI>())
                .Select(g => g.name).ToList();
            Plugin.Log.LogInfo("Greydwarf kin: " + string.Join(", ", kin.Where(n => n.IndexOf("Grey", System.StringComparison.OrdinalIgnoreCase) >= 0).ToArray()));
            // The frost look is the first cached name that starts with Greydwarf, does not contain
            // Shaman, and contains any of the listed words, ignoring case; if no name matches,
            // that look is skipped.
            string north = kin.FirstOrDefault(n =>
                n.StartsWith(SourcePrefab) && !n.Contains("Shaman") &&
                new[] { "DeepNorth", "Frost", "Frozen", "Snow", "North", "Ice" }
                    .Any(w => n.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0));

            RegisterOne(PrefabName, SourcePrefab, SourcePrefab);
            RegisterOne("gs_worker_shaman", "Greydwarf_Shaman", "Shaman");
            RegisterOne("gs_worker_brute", "Greydwarf_Elite", "Brute");
            RegisterOne("gs_worker_greyling", "Greyling", "Greyling");
            if (north != null) RegisterOne("gs_worker_north", north, "Frost greydwarf");
            // The warning below belongs to this frozen-shaman check only; a missing frost
            // greydwarf is skipped without a log line.
            if (kin.Contains("Greydwarf_Shaman_Frozen"))
                RegisterOne("gs_worker_north_shaman", "Greydwarf_Shaman_Frozen", "Frost shaman");
            else Plugin.Log.LogWarning("No Deep North greydwarf found to copy");
        }

        private static void RegisterOne(string name, string source, string label)
        {
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // A clone with no Humanoid is rejected before it is added to Models, so Models lists
            // only looks that were built.
            if (!go || !go.GetComponent<Humanoid>())
            {
                Plugin.Log.LogWarning($"Worker look {label} not registered: missing {source}");
                return;
            }
            Models.Add(new Model { Id = name, Label = label, Source = source });

            // Its own brain first, on a fresh copy of every field the old one set.
            MonsterAI brain = go.GetComponent<MonsterAI>();
            SorterAI ai = go.AddComponent<SorterAI>();
            if (brain)
            {
                // BaseAI carries all the configuration, so copy every field of it across.
                foreach (FieldInfo f in typeof(BaseAI).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(ai, f.GetValue(brain));
                // SetValue onto the SorterAI relies on it being a BaseAI; the MonsterAI is then
                // removed at once, so the prefab keeps a single brain.
                Object.DestroyImmediate(brain);
            }
            ai.m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            ai.m_avoidWater = true;
            ai.m_spawnMessage = ai.m_deathMessage = "";
            // Removing every CharacterDrop, including those on inactive children, leaves the
            // worker without a loot table of its own.
            foreach (CharacterDrop cd in go.GetComponentsInChildren<CharacterDrop>(true)) Object.DestroyImmediate(cd);

            Humanoid h = go.GetComponent<Humanoid>();
            h.m_name = DisplayName;
            h.m_faction = Character.Faction.Players;
            // The modifiers are edited on a local copy and then assigned back to the Humanoid.
            HitData.DamageModifiers mods = h.m_damageModifiers;
            mods.m_fire = mods.m_poison = HitData.DamageModifier.Immune;
            h.m_damageModifiers = mods;
            h.m_tolerateFire = true;
            h.m_jumpForce = 10f;
            h.m_jumpForceForward = 3f;
            Humanoid original = Jotunn.Managers.PrefabManager.Instance.GetPrefab(SourcePrefab)?
                .GetComponent<Humanoid>();
            // Health always comes from the plain Greydwarf, whatever the source look: the fallback
            // of 40 gives 120.
            h.m_health = (original ? original.m_health : 40f) * 3f;

            // His hit: the strongest of the greydwarf's own attacks, three times over.
            HitData.DamageTypes blow = new HitData.DamageTypes();
            float best = 0f;
            foreach (GameObject it in (original ? original.m_defaultItems : null) ?? new GameObject[0])
            {
                ItemDrop drop = it ? it.GetComponent<ItemDrop>() : null;
                if (!drop) continue;
                HitData.DamageTypes d = drop.m_itemData.m_shared.m_damages;
                // Only the strongest single item's damage is kept; damage from different items is
                // not added together.
                if (d.GetTotalDamage() > best) { best = d.GetTotalDamage(); blow = d; }
            }
            if (best <= 0f) blow.m_slash = 14f;
            // Modify scales every damage type, so the 14 slash fallback becomes 42.
            blow.Modify(3f);
            ai.m_blow = blow;

            // The clone gets none of the source creature's default or random gear.
            h.m_defaultItems = new GameObject[0];
            h.m_randomWeapon = h.m_randomArmor = h.m_randomShield = new GameObject[0];
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_randomItems = new Humanoid.RandomItem[0];

            go.AddComponent<WorkerCarry>();
            go.AddComponent<PeltedexPassThrough>();
            PeltedexPet pet = go.AddComponent<PeltedexPet>();
            GameObject boar = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Boar");
            Tameable tame = boar ? boar.GetComponent<Tameable>() : null;
            // The pet effect is taken from the boar's Tameable when that prefab has one; otherwise
            // PeltedexPet keeps its own value.
            if (tame) pet.m_petEffect = tame.m_petEffect;
            go.AddComponent<PeltedexHide>();
            // His bag: opens like a wooden chest, the size CarryStacks asks for.
            Container bag = go.AddComponent<Container>();
            // The same Shape call sizes WorkerCarry's inventory, so the container grid matches the
            // bag: 10 stacks gives 2 rows of 5.
            Vector2i shape = WorkerCarry.Shape(ModConfig.CarryStacks.Value);
            bag.m_name = DisplayName;
            bag.m_width = shape.x;
            bag.m_height = shape.y;
            bag.m_privacy = Container.PrivacySetting.Group;
            GameObject chest = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood");
            Container chestContainer = chest ? chest.GetComponent<Container>() : null;
            // Without the wooden chest prefab, the bag keeps the container's default background
            // and effects.
            if (chestContainer)
            {
                bag.m_bkg = chestContainer.m_bkg;
                bag.m_openEffects = chestContainer.m_openEffects;
                bag.m_closeEffects = chestContainer.m_closeEffects;
            }

            var cfg = new CreatureConfig { Name = DisplayName, Faction = Character.Faction.Players };
            // Registration goes through Jotunn, with the display name and player faction set again
            // in the config.
            CreatureManager.Instance.AddCreature(new CustomCreature(go, false, cfg));
            Plugin.Log.LogInfo($"Registered {name} ({label}, from {source}, health {h.m_health:0}, hit {ai.m_blow.GetTotalDamage():0}): " +
                string.Join(", ", go.GetComponents<Component>().Where(c => c && !(c is Transform)).Select(c => c.GetType().Name)));
        }
    }
}
