using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        // How far round the patch he works at the soil counts as the same patch.
        private const float FocusRadius = 8f;

        // ---------- Danger and field focus: what TakeBestJob leaves on the board ----------

        /// <summary>Drops every job whose spot, or the stop after it, lies near a monster he can see.</summary>
        private void DropDangerousJobs()
        {
            var threats = Threats().Where(t => Vector3.Distance(t.transform.position, transform.position) <= DangerLook).ToList();
            if (threats.Count == 0) return;
            bool nearThreat(Vector3 p) => threats.Any(t => Vector3.Distance(t.transform.position, p) <= DangerRange);
            int dropped = _jobs.RemoveAll(j => nearThreat(j.At) || (j.Then.HasValue && nearThreat(j.Then.Value)));
            // Said at most every 30 s, while it lasts.
            if (dropped == 0 || Time.time < _nextDangerNote) return;
            _nextDangerNote = Time.time + 30f;
            Say($"leaving {dropped} jobs alone for now: " +
                string.Join(", ", threats.Select(t => Utils.GetPrefabName(t.gameObject)).Distinct().ToArray()) + " near them");
        }

        private static bool FieldJob(Job j) =>
            j.Task == WorkTask.Planting || j.Task == WorkTask.SeedPlants || j.Task == WorkTask.Harvest;

        /// <summary>
        /// While there is field work in the patch he is at, the field work elsewhere waits, so one
        /// patch is finished before he walks to the next.
        /// </summary>
        private void ApplyFieldFocus()
        {
            if (!_focus.HasValue || !_jobs.Any(j => FieldJob(j) && InFocus(j.Then ?? j.At))) return;
            _jobs.RemoveAll(j => FieldJob(j) && !InFocus(j.Then ?? j.At));
        }

        // A planting job stands at the seed chest; the soil it goes to is its next stop.
        private void NoteFieldFocus(Job pick)
        {
            if (FieldJob(pick)) _focus = pick.Then ?? pick.At;
        }

        private bool InFocus(Vector3 cell) => _focus.HasValue && Utils.DistanceXZ(cell, _focus.Value) <= FocusRadius;

        private bool FocusHasFreeSoil() => _focus.HasValue && _soil.FreeCells.Any(c => InFocus(c) && Usable(c));

        // Out in the beds or at the ditch he is away from home by the job's own nature.
        private bool InWorkedField() =>
            _state == State.Plant || _state == State.Harvest || _state == State.Trench || _state == State.Flatten;

        // ---------- Fetch memory: what came out of a chest, and what went back unused ----------

        // When, and how many he held once it was in his hands.
        private void NoteFetched(string prefab) =>
            _fetched[prefab] = new KeyValuePair<float, int>(Time.time, CountCarried(prefab));

        private bool FreshlyFetched(string prefab) =>
            _fetched.TryGetValue(prefab, out var fetch) && Time.time - fetch.Key < FreshFetchSeconds;

        /// <summary>
        /// Something fetched and put back with none of it used: fetching it again would only carry
        /// it round in a circle, so it stays where it is for a while.
        /// </summary>
        private void NoteReturned(List<ItemDrop.ItemData> items)
        {
            // Goods fetched for a work order (a build kit's materials) are used by being delivered.
            foreach (var prefab in items.Where(i => !IsOrderGood(i)).Select(ItemClassifier.PrefabName).Distinct().ToList())
            {
                if (!_fetched.TryGetValue(prefab, out var fetch)) continue;
                _fetched.Remove(prefab);
                if (Time.time - fetch.Key > UnusedWindowSeconds || CountCarried(prefab) < fetch.Value) continue;
                _refetchBlockedUntil[prefab] = Time.time + RefetchBlockSeconds;
                var box = _target ? Localization.instance.Localize(_target.m_name) : "the nest";
                Report($"{ItemName(prefab)} went back into {box} unused; not fetching it again for {RefetchBlockSeconds / 60f:0} min");
            }
        }

        private bool FetchBlocked(string prefab) =>
            _refetchBlockedUntil.TryGetValue(prefab, out var until) && Time.time < until;

        // ---------- Cooking, fermenting and crafting for work orders ----------

        // What goes in is what he carries of the cooker's raw foods.
        private void StartCookIn(CookingStation cooker)
        {
            SetState(State.CookIn);
            _cooker = cooker;
            _cookFrom = cooker.m_conversion.Where(c => c.m_from).Select(c => c.m_from.gameObject.name)
                .FirstOrDefault(i => CountCarried(i) > 0);
        }

        // What comes out is the first finished food on it, burnt coal only when nothing else is done.
        private void StartCookOut(CookingStation cooker)
        {
            SetState(State.CookOut);
            _cooker = cooker;
            var coal = cooker.m_overCookedItem ? cooker.m_overCookedItem.name : null;
            var done = new List<string>();
            for (var i = 0; i < cooker.m_slots.Length; i++)
            {
                cooker.GetSlot(i, out var item, out _, out var status, out _);
                if (item != "" && status != CookingStation.Status.NotDone) done.Add(item);
            }
            _cookFrom = done.FirstOrDefault(i => i != coal) ?? done.FirstOrDefault();
        }

        // An oven is fuelled before it can bake; DoFuelOven reads its fuel off the oven and puts in all the room it has.
        private void StartCook(CookingStation oven, string fuel, int amount, bool goods)
        {
            SetState(State.FuelOven);
            _cooker = oven;
        }

        /// <summary>
        /// Metres to a free cooker, with one another worker stands at counted a whole range
        /// farther, so two workers do not crowd the same one.
        /// </summary>
        private float CookerClosenessCost(CookingStation c)
        {
            var at = c.transform.position;
            var crowded = BaseAI.BaseAIInstances.Any(ai => ai is SorterAI other && other && other != this &&
                Vector3.Distance(other.transform.position, at) <= CookerKeepClear);
            return Vector3.Distance(transform.position, at) + (crowded ? Radius : 0f);
        }

        // The tap gives what the barrel's content turns into.
        private void StartTap(Fermenter barrel)
        {
            SetState(State.BarrelTap);
            _barrel = barrel;
            _cookFrom = barrel.m_conversion.Where(c => c.m_from && c.m_to)
                .FirstOrDefault(c => c.m_from.gameObject.name.GetStableHashCode() == barrel.GetContent())?.m_to.gameObject.name;
        }

        private void StartFermentIn(Fermenter barrel)
        {
            SetState(State.BarrelIn);
            _barrel = barrel;
            _cookFrom = barrel.m_conversion.Where(c => c.m_from).Select(c => c.m_from.gameObject.name)
                .FirstOrDefault(i => CountCarried(i) > 0);
        }

        private void StartCraft(Step s, CraftingStation bench, int times, bool final)
        {
            SetState(State.Craft);
            _craftStep = s;
            _bench = bench;
            _craftTimes = times;
            _craftFinal = final;
        }

        // ---------- Fighting back ----------

        private void HookFight()
        {
            m_character.m_onDamaged += (damage, attacker) =>
            {
                // Players and tames that hit him are never fought.
                if (!attacker || attacker == m_character || attacker.IsPlayer() || attacker.IsTamed()) return;
                if (attacker != _foe) Say($"hit by {Utils.GetPrefabName(attacker.gameObject)} ({damage:0}); fighting back");
                _foe = attacker;
                _foeUntil = Time.time + FightForget;
            };
        }

        /// <summary>
        /// Turns on whatever hit him last and strikes it with his own blow until it dies, runs off,
        /// or leaves him alone for a while. True while the fight takes him.
        /// </summary>
        private bool UpdateFight(float dt)
        {
            if ((object)_foe == null) return false;
            // Dead and gone, quiet for FightForget, or off beyond FightLeash: he lets it be.
            if (!_foe || _foe.IsDead() || Time.time > _foeUntil ||
                Vector3.Distance(_foe.transform.position, transform.position) > FightLeash)
            {
                Say("the fight is over; back to work");
                _foe = null;
                // The job he was on measures its progress afresh, or the fight would count as being stuck.
                ForgetPath();
                ResetProgress();
                return false;
            }
            if (Vector3.Distance(_foe.transform.position, transform.position) > FightRange)
            {
                MoveTo(dt, _foe.transform.position, FightRange * 0.8f, true);
                return true;
            }
            StopMoving();
            LookAt(_foe.GetCenterPoint());
            if (Time.time < _nextBlow) return true;
            _nextBlow = Time.time + FightCooldown;
            var hit = new HitData { m_damage = m_blow, m_point = _foe.GetCenterPoint() };
            hit.m_dir = (_foe.transform.position - transform.position).normalized;
            hit.SetAttacker(m_character);
            if (m_animator) m_animator.SetTrigger("attack");
            _foe.Damage(hit);
            return true;
        }

        // ---------- Fishing ----------

        /// <summary>
        /// A fish in sight from one of the fishing spots, with bait for it in hand or in a chest;
        /// with none, blind fishing in open water near home.
        /// </summary>
        private void OfferFishing(SorterStation station, HashSet<string> inUse)
        {
            if (!TaskOn(WorkTask.Fishing)) return;
            _offerTask = WorkTask.Fishing;
            var home = station.transform.position;
            int held = AllFishHeld(station);
            int limit = station.FishLimit(SorterStation.AllFish);
            bool wanted(string fish) => held < limit;
            var seen = Object.FindObjectsOfType<Fish>()
                .Where(f => f && !Ignored(f) && Placement.Wet(f.transform.position) &&
                            Vector3.Distance(f.transform.position, home) <= Radius)
                .OrderBy(f => Vector3.Distance(f.transform.position, transform.position));
            foreach (var fish in seen)
            {
                var name = Utils.GetPrefabName(fish.gameObject);
                if (!wanted(name)) break;
                var spot = SpotFor(home, fish.transform.position);
                if (spot == null) continue;
                var baits = fish.m_baits.Where(b => b != null && b.m_bait).Select(b => b.m_bait.gameObject.name).ToArray();
                // An empty list would mean any bait at all, and this fish takes none.
                if (baits.Length == 0) continue;
                var bait = AnyBait(station, baits, out var src);
                if (bait == null) continue;
                inUse?.Add(bait);
                var stand = spot.Stand;
                if (CountCarried(bait) == 0)
                {
                    Offer($"fetch {bait} to fish for {name}", src.transform.position, 1.5f, 1f,
                        () => StartFetch(src, bait, 20), stand);
                    return;
                }
                Offer($"fish for {name} ({bait})", stand, 3f, (CastMin + CastMax) / 2f, () =>
                {
                    SetState(State.Fish);
                    _fish = fish;
                    _blindFish = null;
                    _fishBait = bait;
                    _fishStand = stand;
                    _castUntil = -1f;
                });
                return;
            }
            if (OfferBlindFishing(station, home, wanted, inUse) > 0 || Time.time < _nextFishNote) return;
            _nextFishNote = Time.time + 60f;
            Say("nothing to fish: " + _blindWhy);
        }

        /// <summary>The Fish state: walk to the stand, cast, and after the wait land the fish or not, one bait a cast.</summary>
        private void UpdateFishing(float dt, SorterStation station, bool tick)
        {
            if (_blindFish != null) { UpdateBlindFishing(dt, tick); return; }
            // Caught by someone else, swum out of reach, or the bait ran out: choose again.
            if (!_fish || CountCarried(_fishBait) == 0 || Utils.DistanceXZ(_fish.transform.position, _fishStand) > CastRange)
            {
                ShowRod(false);
                DecideNext();
                return;
            }
            var name = Utils.GetPrefabName(_fish.gameObject);
            if (_castUntil < 0f)
            {
                UpdateMove(dt, _fishStand, tick, () =>
                {
                    _castUntil = Time.time + UnityEngine.Random.Range(CastMin, CastMax);
                    ShowRod(true);
                    if (m_animator) m_animator.SetTrigger("attack");
                    Say($"casting for {name} with {_fishBait}");
                }, 1.5f);
                return;
            }
            StopMoving();
            LookAt(_fish.transform.position);
            if (Time.time < _castUntil) return;
            var item = _carry.Inventory.GetAllItems().FirstOrDefault(i => ItemClassifier.PrefabName(i) == _fishBait);
            if (item != null) _carry.Inventory.RemoveItem(item, 1);
            var chance = _fish.m_baits.Where(b => b != null && b.m_bait && b.m_bait.gameObject.name == _fishBait)
                .Select(b => b.m_chance).DefaultIfEmpty(0f).Max();
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab && UnityEngine.Random.value <= chance && _carry.Inventory.CanAddItem(prefab, 1))
            {
                _carry.Inventory.AddItem(prefab, 1);
                // The one on the line is out of the water now.
                ZNetScene.instance.Destroy(_fish.gameObject);
                CountStat(station, SorterStation.Stat.Harvested, 1);
                Say($"caught a {name}");
            }
            else
                Say($"nothing bit ({chance:P0} for {name} with {_fishBait})");
            _carry.Save();
            ShowRod(false);
            DecideNext();
        }

        // Every bait any fish takes, read once the fish are known.
        private static string[] AllBait
        {
            get
            {
                if (_allBait != null && _allBait.Length > 0) return _allBait;
                return _allBait = SorterStation.FishKinds
                    .Select(n => ObjectDB.instance.GetItemPrefab(n)?.GetComponent<Fish>())
                    .Where(f => f).SelectMany(f => f.m_baits)
                    .Where(b => b != null && b.m_bait).Select(b => b.m_bait.gameObject.name)
                    .Distinct().ToArray();
            }
        }

        /// <summary>
        /// The first of the baits that he carries or a chest gives, with that chest; any bait at
        /// all for an empty list. Null when there is none.
        /// </summary>
        private string AnyBait(SorterStation station, string[] baits, out Container from)
        {
            foreach (var bait in baits.Length == 0 ? AllBait : baits)
            {
                from = FindSource(station, bait);
                if (CountCarried(bait) > 0 || from) return bait;
            }
            from = null;
            return null;
        }

        // Caught fish and what was made of them, in the chests and in his hands: the fish limit counts them all.
        private int AllFishHeld(SorterStation station) =>
            station.AllFishStock() + SorterStation.FishKinds.Concat(RawFish).Sum(CountCarried);

        /// <summary>
        /// A dry, walkable point on the shore to cast into this water from: the nearest of eight
        /// ways out of the water within FishStandRange. With none, _standWhy says why.
        /// </summary>
        private Vector3? FishStand(Vector3 water)
        {
            float level = Floating.GetLiquidLevel(water, 1f, LiquidType.All);
            int wet = 0, noFooting = 0;
            Vector3? best = null;
            for (int s = 0; s < 8; s++)
            {
                float t = s * Mathf.PI / 4f;
                var dir = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                Vector3? shore = null;
                for (float r = 1f; r <= FishStandRange && shore == null; r += 1f)
                {
                    var p = water + dir * r;
                    // Footing less than 0.2 m above the level counts as wet, as for the spots.
                    float ground = Placement.Ground(p);
                    if (ground >= level + 0.2f) shore = new Vector3(p.x, ground, p.z);
                }
                if (shore == null) { wet++; continue; }
                if (!Placement.FindValidPoint(out var foot, shore.Value, 1.5f, m_pathAgentType) ||
                    foot.y < level + 0.2f || !Placement.Fits(foot))
                {
                    noFooting++;
                    continue;
                }
                if (best == null || Utils.DistanceXZ(foot, water) < Utils.DistanceXZ(best.Value, water)) best = foot;
            }
            _standWhy = best != null ? "" : $" ({wet} ways out stay in the water for {FishStandRange:0} m, {noFooting} reach ground he can't stand on)";
            return best;
        }

        // The game's own recipes that make raw fish out of a caught fish, read once.
        private static List<Step> FishSteps
        {
            get
            {
                if (_fishSteps != null || !ObjectDB.instance) return _fishSteps ?? new List<Step>();
                var fish = new HashSet<string>(SorterStation.FishKinds);
                _fishSteps = ObjectDB.instance.m_recipes
                    .Where(r => r && r.m_enabled && r.m_item && RawFish.Contains(r.m_item.gameObject.name) &&
                                r.m_resources.Any(q => q.m_resItem && fish.Contains(q.m_resItem.gameObject.name)))
                    .Select(r => new Step
                    {
                        Kind = StepKind.Craft,
                        Output = r.m_item.gameObject.name,
                        Yield = Mathf.Max(1, r.m_amount),
                        Recipe = r,
                        Station = r.m_craftingStation ? r.m_craftingStation.m_name : "",
                        StationLevel = Mathf.Max(1, r.m_minStationLevel),
                        Inputs = r.m_resources.Where(q => q.m_resItem && !q.m_upgraderResource && q.GetAmount(1) > 0)
                            .Select(q => new KeyValuePair<string, int>(q.m_resItem.gameObject.name, q.GetAmount(1))).ToList(),
                    })
                    .ToList();
                return _fishSteps;
            }
        }

        /// <summary>
        /// Cleans the fish he carries at the recipe's station, or fetches a trip's worth from the
        /// chests to clean.
        /// </summary>
        private void OfferCleanFish(SorterStation station, HashSet<string> inUse)
        {
            if (!TaskOn(WorkTask.CleanFish)) return;
            _offerTask = WorkTask.CleanFish;
            var home = station.transform.position;
            var why = new List<string>();
            foreach (var s in FishSteps)
            {
                var held = s.Inputs.Min(i => CountCarried(i.Key) / i.Value);
                var stocked = s.Inputs.Min(i => (CountCarried(i.Key) + CountStock(station, i.Key)) / i.Value);
                if (stocked == 0) continue;
                CraftingStation bench = null;
                if (s.Station != "" && !(bench = OrderBook.Bench(s, home, Radius)))
                {
                    why.Add($"{OrderBook.DisplayName(s.Output)} is made at {A(Localization.instance.Localize(s.Station))} of level {s.StationLevel}, and there is none within {Radius:0} m");
                    continue;
                }
                foreach (var i in s.Inputs) inUse.Add(i.Key);
                var pos = bench ? bench.transform.position : station.SpawnPosition;
                if (held > 0)
                {
                    if (!_carry.Inventory.HaveEmptySlot()) continue;
                    var times = Mathf.Min(held, MaxCraftsPerTrip);
                    Offer($"clean {times * s.Inputs[0].Value} {s.Inputs[0].Key} into {OrderBook.DisplayName(s.Output)}", pos,
                        2f + times * 0.3f, 2f, () => StartCraft(s, bench, times, false));
                    continue;
                }
                var trip = CraftsThatFit(s, Mathf.Min(stocked, MaxCraftsPerTrip));
                var input = s.Inputs.First(i => CountCarried(i.Key) < i.Value * trip);
                var src = FindSource(station, input.Key);
                if (!src) continue;
                var amount = input.Value * trip - CountCarried(input.Key);
                Offer($"fetch {amount} {input.Key} to clean", src.transform.position, 1f + amount * 0.1f, 1f,
                    () => StartFetch(src, input.Key, amount), pos);
            }
            if (why.Count == 0 || Time.time < _nextCleanNote) return;
            _nextCleanNote = Time.time + 60f;
            Report("Clean fish: " + string.Join("; ", why.Distinct().ToArray()));
        }

        // ---------- Husbandry ----------

        /// <summary>True if a hungry tame in reach eats this item, so he keeps it to feed it.</summary>
        private bool FeedWanted(SorterStation station, ItemDrop.ItemData item)
        {
            if (!station || !TaskOn(WorkTask.Feeding))
                return false;
            string prefab = ItemClassifier.PrefabName(item);
            var tames = Herd.Around(station.transform.position, Radius);
            return tames.Any(t => Herd.NeedsFood(t, tames) && Herd.Diet(t.Character).Contains(prefab));
        }

        // ---------- Mining ----------

        /// <summary>
        /// A loose stack of rock material in range, by a rock or where one came down lately, of a
        /// material still under its mining limit. The answer per material is kept in want.
        /// </summary>
        private bool NeededMineral(ItemDrop d, SorterStation station, Vector3 home, float radius,
            HashSet<string> materials, Dictionary<string, bool> want)
        {
            var name = DropScan.Name(d);
            if (!materials.Contains(name) || Ignored(d) || Vector3.Distance(d.transform.position, home) > radius ||
                Placement.InWater(d.transform.position) || !NearMining(d.transform.position, RockIndex.Rocks(home, radius)))
                return false;
            var group = RockIndex.GroupOf(name);
            if (!want.TryGetValue(group, out var wanted))
                want[group] = wanted = RockIndex.Members(group).Sum(m => CountStock(station, m) + CountCarried(m)) < station.MineLimit(group);
            return wanted;
        }

        // Ore before stone, then the nearest to home: the shortest carry first.
        private float FetchRank(ItemDrop d, Vector3 home) =>
            (RockIndex.GroupOf(DropScan.Name(d)) == "Stone" ? MineRadius : 0f) + Vector3.Distance(d.transform.position, home);

        private void FetchMineral(ItemDrop d, Vector3 home)
        {
            SetState(State.Collect);
            _drop = d;
        }

        // Stone and flint lying about as pickables.
        private bool OnTheGround(Pickable p) =>
            p && !p.GetPicked() && !Ignored(p) && p.m_itemPrefab && RockIndex.Materials.Contains(p.m_itemPrefab.name);

        // Picked the way forage is: DoForage picks it and gathers what drops.
        private void FetchPlant(Pickable p, Vector3 home)
        {
            SetState(State.Forage);
            _forage = p;
        }

        // The step, when there is one, is the rock he breaks this one open for.
        private void SwingAt(Component rock, Component step)
        {
            SetState(State.Chop);
            _chopTarget = rock;
            _chopHits = 0;
            _openingFor = step;
        }
    }
}
