using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Containers;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Sorting;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        private void HerdStatus(SorterStation station, List<Tame> tames, Character victim)
        {
            if (Time.time < _nextHerdStatus)
            {
                return;
            }
            // The status is said at most once every 30 s, however often the loop runs.
            _nextHerdStatus = Time.time + 30f;
            // Each kind is listed as adults/young/named. Named adults are counted only as named,
            // so they are left out of the adult count.
            var herd = string.Join("; ", tames.GroupBy(t => t.Kind)
                .Select(g => $"{g.Key} {g.Count(t => !t.Young && !t.Pet)} adults/{g.Count(t => t.Young)} young/{g.Count(t => t.Pet)} named"
                    + (station.Butchers(g.Key) ? " (butchered)" : "")));
            Say($"herd at nest {station.transform.position} (range {Radius:0} m, butchering priority "
                + $"{station.Priority(WorkTask.Butchering)}, keep {Num(SorterStation.Num.Breeders)}): {herd}; "
                + $"to butcher: {(victim ? Utils.GetPrefabName(victim.gameObject) : "none")}");
        }

        /// <summary>
        /// Items lying around the nest that came from the herd or from a butchering -
        /// picked up so they are not left lying there.
        /// </summary>
        private List<ItemDrop> PenDrops(Vector3 home, float radius)
        {
            var drops = new List<ItemDrop>();
            foreach (var drop in DropScan.Live)
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid() || Ignored(drop)
                    || Vector3.Distance(drop.transform.position, home) > radius)
                {
                    continue;
                }

                if (IsButcherDrop(drop, DropScan.Name(drop)))
                {
                    drops.Add(drop);
                }
            }
            return drops;
        }

        /// <summary>
        /// Eggs and feathers lying in reach. Eggs count only while the flock is big enough
        /// for them to be collected.
        /// </summary>
        private List<ItemDrop> CoopDrops(SorterStation station, Vector3 home, float radius)
        {
            var drops = new List<ItemDrop>();
            var eggs = false;
            foreach (var drop in DropScan.Live)
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid() || Ignored(drop)
                    || Vector3.Distance(drop.transform.position, home) > radius)
                {
                    continue;
                }

                var prefab = DropScan.Name(drop);
                if (prefab == "ChickenEgg")
                {
                    eggs = true;
                    drops.Add(drop);
                }
                else if (prefab == "Feathers")
                {
                    drops.Add(drop);
                }
            }

            if (eggs)
            {
                // Until the flock is up to its target the eggs are left to hatch.
                _eggsWanted = CollectAllEggs(Herd.Around(home, radius), station, home, radius);
                // The egg check runs only when eggs are actually lying in reach. If no eggs are
                // seen, _eggsWanted keeps its last value.
                if (!_eggsWanted)
                {
                    drops.RemoveAll(d => DropScan.Name(d) == "ChickenEgg");
                }
            }

            return drops;
        }

        /// <summary>
        /// Adults to keep of a kind: the wanted count minus the pets standing in it, one
        /// floor for both eligibility and the count butchered.
        /// </summary>
        private static int Keep(List<Tame> tames, string kind, int wanted)
            => Mathf.Max(0, wanted - tames.Count(t => t.Kind == kind && t.Pet && !t.Young));

        /// <summary>
        /// The adult to butcher this lap, if any: the nearest spare of a butchered kind
        /// beyond the count kept, egg layers only while culling.
        /// </summary>
        private Character PickVictim(SorterStation station, List<Tame> tames)
        {
            if (!ModConfig.Butchering.Value)
            {
                return null;
            }
            FlockSize(tames, out int adults, out string kind);
            Character pick = null;
            foreach (var group in tames.Where(t => !t.Pet).GroupBy(t => t.Kind))
            {
                if (!station.Butchers(group.Key))
                {
                    continue;
                }
                List<Character> spares;
                if (group.Key == kind)
                {
                    // Hysteresis on egg layers: culling starts above ChickenCullAbove and
                    // stops at the flock target, so the count settles between them instead
                    // of flickering.
                    if (adults > ModConfig.ChickenCullAbove.Value)
                    {
                        _cullingHens = true;
                    }
                    if (adults <= Num(SorterStation.Num.ChickenFlock))
                    {
                        _cullingHens = false;
                    }
                    // With culling off, an egg-laying kind offers no spares at all.
                    spares = _cullingHens ? Herd.Surplus(group, Keep(tames, group.Key, Num(SorterStation.Num.ChickenFlock))) : new List<Character>();
                }
                else
                {
                    spares = Herd.Surplus(group, Keep(tames, group.Key, Num(SorterStation.Num.Breeders)));
                }
                // Ignored animals are skipped, and the nearest spare is taken per kind. The outer
                // comparison then keeps the nearest one across all kinds.
                var target = spares.Where(c => !Ignored(c)).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
                if (target && (!pick || Vector3.Distance(target.transform.position, transform.position)
                    < Vector3.Distance(pick.transform.position, transform.position)))
                {
                    pick = target;
                }
            }
            return pick;
        }


        /// <summary>
        /// Starts fetching the food for a planned feeding, if there is one.
        /// </summary>
        private bool TryStartFeeding(SorterStation station, List<Tame> tames)
        {
            var plan = PlanFeeding(station, tames);
            if (plan == null)
            {
                return false;
            }
            StartFetch(plan.From, plan.Food, plan.Want);
            _feeding = true;
            // Rotation: the food just chosen moves to the back of the queue for next time.
            _foodUsedAt[plan.Food] = Time.time;
            return true;
        }

        /// <summary>
        /// The food for the first hungry animal that has a source for one of its foods.
        /// Planting stock only counts above SeedReserve. Among an animal's foods, a batch
        /// that fills every mouth wins first, then seeds, then food that is not planting
        /// stock, then the least recently used, then the bigger batch.
        /// </summary>
        private FeedPlan PlanFeeding(SorterStation station, List<Tame> tames)
        {
            // Animals fed in the last minute are left out, so a fetch in progress doesn't lead to
            // a second plan for them.
            var hungry = tames.Where(t => !Recent(t.Character) && Herd.NeedsFood(t, tames)).ToList();
            if (hungry.Count == 0)
            {
                return null;
            }
            // Animals are tried in list order. The first one with any usable source decides the
            // plan, even if a later animal has a better food.
            foreach (var animal in hungry)
            {
                FeedPlan pick = null;
                var seedSource = false;
                var fullSource = false;
                var plantedSource = false;
                var stalest = 0f;
                foreach (var food in Herd.Diet(animal.Character))
                {
                    var src = FindSource(station, food);
                    if (!src)
                    {
                        continue;
                    }
                    var mouths = hungry.Where(h => Herd.Diet(h.Character).Contains(food)).ToList();
                    // Two items per hungry mouth that eats this food, at least 1 and at most
                    // 20. Example: 3 mouths gives 6, capped at 20.
                    var use = Mathf.Clamp(mouths.Count * 2, 1, 20);
                    if (CropBook.IsPlantingStock(food))
                    {
                        // Only what clears the seed reserve may feed.
                        var spare = CountStock(station, food) - Mathf.Max(0, Num(SorterStation.Num.SeedReserve));
                        if (spare <= 0)
                        {
                            continue;
                        }
                        use = Mathf.Min(use, spare);
                    }
                    else
                    {
                        // Non-planting food is capped at the stock, but never below 1, so a batch
                        // is still planned when the count comes back zero.
                        use = Mathf.Min(use, Mathf.Max(1, CountStock(station, food)));
                    }

                    var seed = food.EndsWith("Seeds") || CropBook.IsSeedOnly(food);
                    // full means the batch covers every mouth, with the mouth count capped at
                    // 20 so a large herd can still count as full.
                    var full = use >= Mathf.Min(mouths.Count, 20);
                    var planted = !seed && CropBook.IsPlantingStock(food);
                    float t;
                    var last = _foodUsedAt.TryGetValue(food, out t) ? t : -1f;
                    // This chained conditional is the priority order from the summary. Each rule
                    // decides only when the rules above it tie, and a plain tie at the end goes to
                    // the bigger batch. A food never used counts as -1, so it sorts as stalest.
                    if (pick == null || (full != fullSource ? full
                        : seed != seedSource ? seed
                        : planted != plantedSource ? !planted
                        : !Mathf.Approximately(last, stalest) ? last < stalest
                        : use > pick.Want))
                    {
                        // The drop-off point is the mouth nearest the source.
                        pick = new FeedPlan { From = src, Food = food, Want = use, Mouths = mouths.Count, Animals = mouths.OrderBy(h => Vector3.Distance(h.Character.transform.position, src.transform.position)).First().Character.transform.position };
                        seedSource = seed;
                        fullSource = full;
                        plantedSource = planted;
                        stalest = last;
                    }
                }
                if (pick != null)
                {
                    return pick;
                }
            }
            // This is reached only when no hungry animal has a source with usable stock.
            ReportNoFood(station, hungry);
            return null;
        }

        /// <summary>
        /// Names what the hungry are waiting on - a source that is open or out of reach, or
        /// no food above the seed reserve - and says it on a change only.
        /// </summary>
        private void ReportNoFood(SorterStation station, List<Tame> hungry)
        {
            var kinds = hungry.Select(h => h.Kind).Distinct().ToList();
            var foods = hungry.SelectMany(h => Herd.Diet(h.Character)).Distinct().Take(6).ToList();
            var waiting = hungry.SelectMany(h => Herd.Diet(h.Character)).Distinct()
                .Select(f => SkippedSource(station, f)).FirstOrDefault(c => c);
            var line = waiting
                ? $"Hungry {string.Join(", ", kinds)}: waiting for {Localization.instance.Localize(waiting.m_name)} (open or out of reach)"
                : $"Hungry {string.Join(", ", kinds)}: no food above the seed reserve ({string.Join(", ", foods)})";
            Report(line);
            // The line is always reported, but only said aloud when it differs from the last one,
            // so a steady shortage doesn't repeat every lap.
            if (line != _lastNoFood)
            {
                _lastNoFood = line;
                Say(line);
            }
        }

        /// <summary>
        /// The flock size eggs are left to hatch until: one above the cull threshold for a
        /// butchered kind, the flock target otherwise.
        /// </summary>
        private int HatchTarget(SorterStation station, string henKind)
        {
            if (!station || !station.Butchers(henKind))
            {
                return Num(SorterStation.Num.ChickenFlock);
            }
            // A butchered flock is left to hatch to one above the cull threshold. Culling then
            // brings it back down, so eggs are collected only while culling would start.
            return ModConfig.ChickenCullAbove.Value + 1;
        }

        /// <summary>
        /// Whether eggs are to be collected: always without an egg-laying kind, otherwise
        /// once the flock has reached its hatch target.
        /// </summary>
        private bool CollectAllEggs(List<Tame> tames, SorterStation station, Vector3 home, float radius)
        {
            var flock = FlockSize(tames, out int adults, out string kind);
            if (kind == null)
            {
                // With no egg-laying kind there is nothing to hatch for, so every egg is
                // collected.
                return true;
            }
            return flock >= HatchTarget(station, kind);
        }

        /// <summary>
        /// A drop left by a recent butchering near where it happened, or a herd animal's
        /// drop near the herd that is not food put out for it.
        /// </summary>
        private bool IsButcherDrop(ItemDrop drop, string prefab)
        {
            // Butchering sites expire after their 600 s window. Sites older than that no longer
            // count their drops as the worker's to collect.
            _butcherSites.RemoveAll(s => Time.time > s.Value);
            if (_butcherDrops.Contains(prefab)
                && _butcherSites.Any(s => Vector3.Distance(drop.transform.position, s.Key) <= ButcherSiteRadius))
            {
                return true;
            }
            // Herd drops count only within 10 m of where an animal stood at the last NoteHerd, and
            // never on a spot where food was put out.
            return _herdDrops.Contains(prefab) && !AtFoodSpot(drop.transform.position)
                && _herdAt.Any(p => Vector3.Distance(drop.transform.position, p) <= PenRadius);
        }

        private bool AtFoodSpot(Vector3 p)
        {
            _foodSpots.RemoveAll(s => Time.time > s.Value);
            return _foodSpots.Any(s => Vector3.Distance(p, s.Key) <= 2f);
        }

        /// <summary>
        /// Remembers where the herd stands and what its animals drop.
        /// </summary>
        private void NoteHerd(List<Tame> tames)
        {
            // The herd lists are rebuilt from scratch on each call, so animals that are gone stop
            // marking drops.
            _herdDrops.Clear();
            _herdAt.Clear();
            foreach (var tame in tames)
            {
                _herdAt.Add(tame.Character.transform.position);
                var drop = tame.Character.GetComponent<CharacterDrop>();
                if (!drop)
                {
                    continue;
                }
                foreach (var d in drop.m_drops)
                {
                    if (d.m_prefab)
                    {
                        _herdDrops.Add(d.m_prefab.name);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the animal was fed within the last minute.
        /// </summary>
        private bool Recent(Character c)
        {
            float at;
            return _fedAt.TryGetValue(c.GetInstanceID(), out at) && Time.time - at < FedCooldown;
        }

        /// <summary>
        /// Hands the carried food to the hungry penned animals near the one the worker
        /// came to feed. An animal that can't be fed directly gets its food dropped
        /// beside it.
        /// </summary>
        private void DoFeedAnimal()
        {
            if (!_animal || _animal.IsDead())
            {
                DecideNext();
                return;
            }

            var diet = Herd.Diet(_animal);
            var hungry = (_station ? Herd.Around(_station.transform.position, Radius) : new List<Tame>())
                .Where(t => Herd.IsHungry(t) && !Recent(t.Character)
                    && Vector3.Distance(t.Character.transform.position, _animal.transform.position) <= FeedGroupRadius
                    && Herd.Diet(t.Character).Intersect(diet).Any())
                .Select(t => t.Character).ToList();
            // the animal the food was fetched for is always fed first
            if (!hungry.Contains(_animal))
            {
                hungry.Insert(0, _animal);
            }

            var fed = 0;
            foreach (var animal in hungry)
            {
                var eats = Herd.Diet(animal);
                // Each animal gets the first carried item in its own diet. Feeding stops at the
                // first animal with nothing left for it, even if a later one could be fed.
                var item = _carry.Inventory.GetAllItems().FirstOrDefault(i => eats.Contains(ItemClassifier.PrefabName(i)));
                if (item == null)
                {
                    break;
                }
                // The single-item copy is made before removal, so the drop below still has an item
                // after the stack shrinks.
                var one = item.Clone();
                one.m_stack = 1;
                if (!_carry.Inventory.RemoveItem(item, 1))
                {
                    break;
                }

                if (!ForceEat(animal))
                {
                    var offset = Random.insideUnitCircle * 0.4f;
                    var spot = animal.transform.position + new Vector3(
                        offset.x, 0.4f, offset.y);
                    ItemDrop.DropItem(one, 1, spot, Quaternion.identity);
                    // The spot is remembered for 600 s so IsButcherDrop won't pick the food back
                    // up as a herd drop.
                    _foodSpots.Add(new KeyValuePair<Vector3, float>(spot, Time.time + FoodSpotSeconds));
                }
                _fedAt[animal.GetInstanceID()] = Time.time;
                fed++;
            }
            if (fed > 0)
            {
                Say($"fed {fed} {Utils.GetPrefabName(_animal.gameObject)}");
                CountStat(_station, SorterStation.Stat.Fed, fed);
            }
            _carry.Save();
            _pauseUntil = Time.time + ModConfig.DepositSeconds.Value;
            DecideNext();
        }

        /// <summary>
        /// Feeds a tame directly: resets its feeding timer, with the soothe effect if it
        /// was hungry. Returns whether it was handled this way.
        /// </summary>
        private static bool ForceEat(Character animal)
        {
            var t = animal.GetComponent<Tameable>();
            var zdo = animal.GetComponent<ZNetView>();
            if (!t || !zdo || !zdo.IsValid())
            {
                return false;
            }
            if (!zdo.IsOwner())
            {
                // The feeding timer is changed on the animal's networked object, so ownership is
                // claimed first.
                zdo.ClaimOwnership();
            }
            if (t.IsHungry())
            {
                t.m_sootheEffect.Create(animal.transform.position, animal.transform.rotation, null, 1f);
            }
            t.ResetFeedingTimer();
            (animal as Humanoid)?.m_consumeItemEffects.Create(
                animal.transform.position, Quaternion.identity, null, 1f);
            return true;
        }

        /// <summary>
        /// Kills the tame the worker has walked to. Its drop prefabs and the spot are
        /// remembered so the drops are picked up afterwards.
        /// </summary>
        private void DoButcher()
        {
            if (!_animal || _animal.IsDead())
            {
                DecideNext();
                return;
            }

            // Re-check the target at the last moment against the herd around the nest,
            // with the same floors as planning.
            var station = _station;
            var around = station ? Herd.Around(station.transform.position, Radius) : new List<Tame>();
            var me = around.FirstOrDefault(t => t.Character == _animal);
            if (me == null || me.Young || me.Pet)
            {
                DecideNext();
                return;
            }
            var group = around.Where(t => t.Kind == me.Kind && !t.Pet).ToList();
            var adults = group.Count(t => !t.Young);
            var layer = Herd.LaysEggs(_animal);
            var keep = Keep(around, me.Kind, layer ? Num(SorterStation.Num.ChickenFlock) : Num(SorterStation.Num.Breeders));
            // The floor uses the same Keep as PickVictim, so planning and this last check agree.
            // For egg layers, the cull is allowed only while the hysteresis flag is set or the
            // flock is already above ChickenCullAbove, and only while adults exceed the floor.
            // Example: target 6, one adult pet, so keep is 5; with 7 adults and culling on, one
            // may go.
            bool culling = layer ? (_cullingHens || adults > ModConfig.ChickenCullAbove.Value) && adults > keep
                : adults > keep;
            // adults - 1 < keep stops a kill that would leave fewer than keep adults. The Surplus
            // check makes sure this animal is still one of the spares and not a kept breeder. A
            // refused target is ignored for 60 s so it is not picked again straight away.
            if (!culling || adults - 1 < keep || !Herd.Surplus(group, keep).Contains(_animal))
            {
                Say($"not butchering {me.Kind}: {adults} adults, keeping {keep}");
                Ignore(_animal, 60f);
                DecideNext();
                return;
            }
            Say($"{me.Kind}: {adults} adults, keeping {keep}; butchering one");

            var drop = _animal.GetComponent<CharacterDrop>();
            if (drop)
            {
                foreach (var d in drop.m_drops)
                {
                    if (d.m_prefab)
                    {
                        _butcherDrops.Add(d.m_prefab.name);
                    }
                }
            }
            // The kill site is remembered for 600 s. Drops of this animal's prefabs within 6 m of
            // it are picked up.
            _butcherSites.Add(new KeyValuePair<Vector3, float>(_animal.transform.position, Time.time + ButcherSiteSeconds));
            var hit = new HitData { m_point = _animal.GetCenterPoint() };
            // The damage is set far above any health, so the hit kills the animal in one blow and
            // its normal drops spawn.
            hit.m_damage.m_damage = 1000000f;
            _animal.Damage(hit);
            Say($"butchered {Utils.GetPrefabName(_animal.gameObject)} (level {_animal.GetLevel()})");
            CountStat(_station, SorterStation.Stat.Butchered, 1);
            _pauseUntil = Time.time + 1.5f;
            DecideNext();
        }

        /// <summary>
        /// How long an idle worker waits before looking again, doubling with each idle
        /// round in a row.
        /// </summary>
        private float IdleWait => ModConfig.IdleSeconds.Value * (1 << _idleStreak);

        /// <summary>
        /// An idle worker wakes on a change at its station - the nest's contents or the
        /// chest index.
        /// </summary>
        private void CheckWake(SorterStation station)
        {
            // Only an idle worker checks. The -1 sentinels skip the first comparison, so the first
            // sample only records a baseline.
            if (_idleStreak == 0 || !station || !station.Container)
            {
                return;
            }
            var hash = 0;
            foreach (var item in station.Container.GetInventory().GetAllItems())
            {
                // The hash depends on item order and stack sizes, so moving or splitting items
                // also counts as a change.
                hash = unchecked(hash * 31 + item.m_stack + item.m_shared.m_name.GetHashCode());
            }
            int version = ChestIndex.Version;
            if ((_wakeNest != -1 && hash != _wakeNest) || (_wakeLabels != -1 && version != _wakeLabels))
            {
                _idleStreak = 0;
            }
            _wakeNest = hash;
            _wakeLabels = version;
        }

        private float Speed
        {
            get
            {
                var speed = ModConfig.Run.Value ? m_character.m_runSpeed : m_character.m_walkSpeed;
                // A speed of 0.5 or below falls back to 4, which keeps travel-time estimates
                // finite.
                return speed > 0.5f ? speed : 4f;
            }
        }

        /// <summary>
        /// Queues a job on offer, if it is worth anything and can be started.
        /// </summary>
        private void Offer(string what, Vector3 at, float value, float work, System.Action start,
            Vector3? then = null)
        {
            // Jobs worth nothing, or with no start action, are never queued.
            if (value <= 0f || start == null)
            {
                return;
            }
            _jobs.Add(new Job { What = what, At = at, Then = then, Value = value, Work = work,
                Start = start, Task = _offerTask });
        }

        /// <summary>
        /// How full the carry is, 0 to 1.
        /// </summary>
        private float Fullness
        {
            get
            {
                var cap = Mathf.Max(1, ModConfig.CarryStacks.Value);
                // The fill counts used slots against the configured stacks, with at least 1.
                // Example: 8 stacks with 2 empty is 0.75. The result is clamped in case the
                // inventory has more slots than the setting.
                return Mathf.Clamp01((float)(cap - _carry.Inventory.GetEmptySlots()) / cap);
            }
        }

        /// <summary>
        /// The carried items not held for a job and not in use elsewhere.
        /// </summary>
        private List<ItemDrop.ItemData> Deliverable(SorterStation station, ICollection<string> inUse)
            => _carry.Inventory.GetAllItems()
                .Where(i => !HeldForJob(station, i)
                    && (inUse == null || !inUse.Contains(ItemClassifier.PrefabName(i)))).ToList();
    }
}
