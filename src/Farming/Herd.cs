using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The tamed animals round a nest: what kind each is, what it eats, and which of them are spare.
namespace GreydwarfSorter.Farming
{
    // One tamed animal as the herd sees it, read when the herd is counted.
    public class Tame
    {
        public Character Character { get; }
        public string Kind { get; }
        public bool Young { get; }
        // Named or saddled: never butchered.
        public bool Pet { get; }

        public Tame(Character c)
        {
            Character = c;
            Kind = Herd.KindOf(c);
            // Only the young are counted under another prefab than their own.
            Young = Kind != Utils.GetPrefabName(c.gameObject);
            var tame = c.GetComponent<Tameable>();
            Pet = c.m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "").Length > 0 || (tame && tame.HaveSaddle());
        }
    }

    public static class Herd
    {
        // Young prefab -> the adult prefab that breeds it, read once from the prefabs.
        static Dictionary<string, string> _adultOf;

        // Every living tamed animal in range, neither a player nor a worker.
        public static List<Tame> Around(Vector3 center, float radius)
        {
            return Character.GetAllCharacters()
                .Where(c => c && !c.IsPlayer() && c.IsTamed() && !c.IsDead() && !c.GetComponent<Worker.SorterAI>() &&
                            Vector3.Distance(c.transform.position, center) <= radius)
                .Select(c => new Tame(c)).ToList();
        }

        // The species key: the prefab name, the adult's for the young, so a kind's toggle and
        // counts cover its young too.
        public static string KindOf(Character c)
        {
            if (!c) return null;
            string prefab = Utils.GetPrefabName(c.gameObject);
            return AdultOf.TryGetValue(prefab, out string adult) ? adult : prefab;
        }

        static Dictionary<string, string> AdultOf
        {
            get
            {
                // Until ZNetScene exists nothing is cached, so a later call still builds it.
                if (_adultOf != null || !ZNetScene.instance) return _adultOf ?? new Dictionary<string, string>();
                _adultOf = new Dictionary<string, string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Procreation breed = prefab ? prefab.GetComponent<Procreation>() : null;
                    // An egg is an item, not a young animal.
                    if (!breed || !breed.m_offspring || !breed.m_offspring.GetComponent<Character>()) continue;
                    string young = Utils.GetPrefabName(breed.m_offspring);
                    if (young != prefab.name && !_adultOf.ContainsKey(young)) _adultOf[young] = prefab.name;
                }
                return _adultOf;
            }
        }

        // The item prefabs the animal eats.
        public static IEnumerable<string> Diet(Character c)
        {
            var ai = c.GetComponent<MonsterAI>();
            if (!ai || ai.m_consumeItems == null) return new List<string>();
            return ai.m_consumeItems.Where(i => i).Select(i => i.gameObject.name).ToList();
        }

        public static bool IsHungry(Tame t)
        {
            var tame = t.Character.GetComponent<Tameable>();
            return tame && tame.IsHungry();
        }

        // A tame is fed so that it breeds: the young don't, and neither does a kind already as
        // crowded round the animal as its breeding allows.
        public static bool NeedsFood(Tame t, List<Tame> herd)
        {
            var breed = t.Character.GetComponent<Procreation>();
            if (t.Young || !breed || !IsHungry(t)) return false;
            Vector3 at = t.Character.transform.position;
            return herd.Count(o => o.Kind == t.Kind &&
                Vector3.Distance(o.Character.transform.position, at) <= breed.m_totalCheckRange) < breed.m_maxCreatures;
        }

        // Hens: the kind breeds an item, its egg.
        public static bool LaysEggs(Character c)
        {
            var breed = c.GetComponent<Procreation>();
            return breed && breed.m_offspring && breed.m_offspring.GetComponent<ItemDrop>();
        }

        // The adults beyond the keep highest-starred; pets and young are never spare.
        public static List<Character> Surplus(IEnumerable<Tame> group, int keep)
        {
            return group.Where(t => !t.Young && !t.Pet)
                .OrderByDescending(t => t.Character.GetLevel())
                .Skip(keep).Select(t => t.Character).ToList();
        }
    }
}
