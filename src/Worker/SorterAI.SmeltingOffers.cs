/*
 * Turns the smelters around a sorter station into weighted job offers for the worker. It sorts
 * nearby smelters into fuelled, working, furnace and kiln lists. It then posts offers in a fixed
 * order: feed what is already carried, put wood into kilns, pick up finished drops, empty held
 * output, and fetch coal, wood, fuel or inputs from chests. Each offer first sets _offerTask and
 * then calls Offer with a label, a target point, a weight, a time and a start action. The caller's
 * inUse set gathers prefabs already covered by carried-item offers, and the last two fetch loops
 * skip those prefabs. FindSource picks the chest for a fetch: the station's chest if no category
 * claims the item, otherwise SourceAtHand, the station's chest, then the nearest labelled chest
 * that is not blacklisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// The order of the sections matters, because the feed loops fill inUse before the fuel and
        /// input fetch loops at the end read it.
        /// </summary>
        void OfferSmelting(SorterStation station, HashSet<string> inUse)
        {
            Vector3 at = station.transform.position;
            float radius = Radius;
            // Smelters are never ItemDrops, so here Ignored only rules out those still under an
            // Ignore timer.
            List<Smelter> all = SmelterIndex.Near(at, radius)
                .Where(s => !Ignored(s)).ToList();
            List<Smelter> fed = all.Where(SmelterIndex.IsFueled).ToList();
            // fires keeps fuelled smelters that are busy or whose input is carried or fetchable;
            // kilns come from all, so they are offered even when unfuelled.
            List<Smelter> fires = fed.Where(f => HasWork(station, f)).ToList();
            List<Smelter> makers = fires.Where(SmelterIndex.IsFurnace).ToList();
            List<Smelter> kilns = all.Where(SmelterIndex.IsKiln).ToList();

            // Only working furnaces count toward the coal need; coal is marked in use only when
            // some is carried and such a furnace exists.
            int coalNeed = makers.Sum(SmelterIndex.FuelNeed);
            int coalHeld = CountCarried("Coal");
            if (coalHeld > 0 && makers.Count > 0) inUse.Add("Coal");

            // A fire about to die becomes urgent.
            bool firing = makers.Any(f => f.GetFuel() < 1f);

            // Read once here; the feed offers above this check run even with a full inventory.
            bool roomForItem = _carry.Inventory.HaveEmptySlot();
            float gather = ModConfig.DepositSeconds.Value;

            // Weight example: need 10, carrying 4 and fuel 0.5 give 4 * 0.5 + 5 = 7; a smelter
            // that needs nothing, or whose fuel is not carried, gets no offer.
            foreach (Smelter f in fires)
            {
                string fuelPrefab = SmelterIndex.FuelPrefab(f);
                int need = SmelterIndex.FuelNeed(f);
                int carrying = CountCarried(fuelPrefab);
                if (need <= 0 || carrying <= 0) continue;
                inUse.Add(fuelPrefab);
                _offerTask = SmelterIndex.IsFurnace(f) ? WorkTask.SmelterFuel : WorkTask.EitrRefinery;
                Offer($"fuel {f.m_name} ({fuelPrefab})", SmelterIndex.FuelPoint(f),
                    Mathf.Min(need, carrying) * 0.5f + (f.GetFuel() < 1f ? 5f : 0f),
                    gather, () => StartFeed(f, fuelPrefab));
            }

            // Everything carried that a fed smelter with room will take.
            foreach (string prefab in _carry.Inventory.GetAllItems()
                .Select(i => ItemClassifier.PrefabName(i)).Distinct().ToList())
            {
                // Each fed smelter that accepts the prefab and has ore room gets its own offer, so
                // one carried stack can yield several competing offers.
                int carried = CountCarried(prefab);
                // Weight example: 30 carried, room for 10 and an empty queue give 10 * 0.5 + 2 =
                // 7.
                foreach (Smelter s in fed.Where(f => SmelterIndex.Accepts(f, prefab)
                    && SmelterIndex.OreRoom(f) > 0))
                {
                    inUse.Add(prefab);
                    _offerTask = SmelterIndex.IsFurnace(s) ? WorkTask.OreAndScrap : WorkTask.EitrRefinery;
                    Offer($"feed {prefab} to {s.m_name}", SmelterIndex.OrePoint(s),
                        Mathf.Min(carried, SmelterIndex.OreRoom(s)) * 0.5f
                            + (s.GetQueueSize() == 0 ? 2f : 0f),
                        gather, () => StartFeed(s, prefab));
                }
            }

            // Coal counts as near if a kiln has dropped some or a chest can supply it; both tests
            // rely on UnityEngine.Object converting to false when null.
            ItemDrop coals = FindOutputDrop(kilns, 1);
            bool coalNear = coals || FindSource(station, "Coal");
            bool kilnsHold = kilns.Any(k => SmelterIndex.HeldOutput(k) > 0);
            bool byHand = station.ChosenByHand(WorkTask.Kilns);
            int wood = CountCarried("Wood");
            bool coalShort = CoalShort(station);

            // Wood carried goes into the kilns when they were chosen, when coal runs short,
            // or when the furnaces need coal and none is to be had.
            if (wood > 0 && (byHand || coalShort || (coalNeed > 0 && !coalNear)))
            {
                // Weight example: 50 wood against room for 25 gives 25 * 0.3 = 7.5, plus 2 while a
                // furnace is nearly out of fuel.
                foreach (Smelter k in kilns.Where(x => SmelterIndex.KilnRoom(x) > 0))
                {
                    inUse.Add("Wood");
                    _offerTask = WorkTask.Kilns;
                    Offer($"wood into {k.m_name}", SmelterIndex.FeedPoint(k),
                        Mathf.Min(wood, SmelterIndex.KilnRoom(k)) * 0.3f + (firing ? 2f : 0f),
                        gather, () => StartFeed(k, "Wood"));
                }
            }

            // Returning here also drops every fetch offer below, not only the pick-up and empty
            // offers.
            if (!roomForItem) return; // Nowhere to put what is picked up.

            // Fed smelters and kilns are both scanned, so a kiln that is also fuelled is visited
            // twice.
            foreach (Smelter maker in fed.Concat(kilns))
            {
                List<ItemDrop> drops = OutputDropsNear(maker);
                if (drops.Count == 0) continue;
                int count = drops.Sum(d => d.m_itemData.m_stack);
                // The target is the drop nearest the worker, while count covers every matching
                // drop by this maker.
                ItemDrop first = drops.OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).First();
                bool isKiln = SmelterIndex.IsKiln(maker);
                _offerTask = WorkTask.CollectOutput;
                // Example: 60 items in 3 drops give min(60, 40) * 0.4 + 0.3 = 16.3 over 0.5 + 0.3
                // = 0.8 seconds, plus 4 for a kiln while a fire is low.
                Offer($"pick up {count} {Utils.GetPrefabName(first.gameObject)}", first.transform.position,
                    Mathf.Min(count, 40) * 0.4f + (isKiln && firing ? 4f : 0f) + 0.3f,
                    0.5f + drops.Count * 0.1f, () => { SetState(State.Collect); _drop = first; });
            }

            foreach (Smelter maker in fed.Concat(kilns))
            {
                // Output still held inside the maker, as opposed to drops lying on the ground.
                int held = SmelterIndex.HeldOutput(maker);
                if (held <= 0) continue;
                _offerTask = WorkTask.CollectOutput;
                // Example: a kiln holding 10 while furnaces need coal gives 10 * 0.4 + 3 + 0.5 =
                // 7.5.
                Offer($"empty {maker.m_name}", SmelterIndex.OutputPoint(maker),
                    held * 0.4f + (SmelterIndex.IsKiln(maker) && coalNeed > 0 ? 3f : 0f) + 0.5f,
                    1.5f, () => { SetState(State.Empty); _smelter = maker; });
            }

            // The furnace nearest the worker that still needs fuel is passed as the follow-on
            // point, or null when there is none.
            if (coalNeed > coalHeld)
            {
                Smelter next = Nearest(makers.Where(f => SmelterIndex.FuelNeed(f) > 0), SmelterIndex.FuelPoint);
                Container source = FindSource(station, "Coal");
                _offerTask = WorkTask.SmelterFuel;
                // Weight example: a shortfall of 50 is capped at 40, giving 12, plus 5 while a
                // fire is low.
                if (source)
                    Offer($"fetch {CoalFetch(coalNeed - coalHeld)} coal", source.transform.position,
                        Mathf.Min(coalNeed - coalHeld, 40) * 0.3f + (firing ? 5f : 0f),
                        gather * 2f, () => StartFetch(source, "Coal",
                        CoalFetch(coalNeed - coalHeld)), next ? SmelterIndex.FuelPoint(next) : (Vector3?)null);
                else if (!kilnsHold && !coals)
                {
                    // No coal to be had anywhere: make it at a kiln with room instead.
                    int coalCapacity = kilns.Sum(SmelterIndex.KilnRoom);
                    // Wood is looked for only when the kilns have room; the offer also needs a
                    // kiln with room to deliver to.
                    Container woodSrc = coalCapacity > 0 ? FindSource(station, "Wood") : null;
                    Smelter kiln = Nearest(kilns.Where(k => SmelterIndex.KilnRoom(k) > 0), SmelterIndex.FeedPoint);
                    _offerTask = WorkTask.Kilns;
                    if (woodSrc && kiln)
                        Offer($"fetch {coalCapacity} wood for kilns", woodSrc.transform.position,
                            Mathf.Min(coalCapacity, 40) * 0.2f + (firing ? 3f : 0f),
                            gather * 2f,
                            () => StartFetch(woodSrc, "Wood", coalCapacity),
                            SmelterIndex.FeedPoint(kiln));
                }
            }

            // Kilns chosen by hand are kept in wood whether or not coal is short.
            if (byHand && !_jobs.Any(j => j.Task == WorkTask.Kilns))
            {
                // Same as the shortage fetch but with no low-fire bonus, and skipped while a kiln
                // job is already queued in _jobs.
                int coalCapacity = kilns.Sum(SmelterIndex.KilnRoom);
                Container woodSrc = coalCapacity > 0 ? FindSource(station, "Wood") : null;
                Smelter kiln = Nearest(kilns.Where(k => SmelterIndex.KilnRoom(k) > 0), SmelterIndex.FeedPoint);
                _offerTask = WorkTask.Kilns;
                if (woodSrc && kiln)
                    Offer($"fetch {coalCapacity} wood for kilns", woodSrc.transform.position,
                        Mathf.Min(coalCapacity, 40) * 0.2f, gather * 2f,
                        () => StartFetch(woodSrc, "Wood", coalCapacity),
                        SmelterIndex.FeedPoint(kiln));
            }

            // Wood for the coal stockpile while coal is short.
            if (coalShort && !_jobs.Any(j => j.Task == WorkTask.Kilns))
            {
                // StockpileWood sets the amount from the total kiln room; the weight of 0.1 per
                // unit ranks it below the other wood fetches.
                int amount = StockpileWood(station, kilns.Sum(SmelterIndex.KilnRoom));
                Container woodSrc = amount > 0 ? FindSource(station, "Wood") : null;
                Smelter kiln = Nearest(kilns.Where(k => SmelterIndex.KilnRoom(k) > 0), SmelterIndex.FeedPoint);
                _offerTask = WorkTask.Kilns;
                if (woodSrc && kiln)
                    Offer($"fetch {amount} wood for the coal stockpile", woodSrc.transform.position,
                        Mathf.Min(amount, 40) * 0.1f, gather * 2f,
                        () => StartFetch(woodSrc, "Wood", amount),
                        SmelterIndex.FeedPoint(kiln));
            }

            // Furnaces are handled by the coal fetch, so this covers the other working smelters,
            // with one fetch per fuel prefab for their summed need.
            foreach (IGrouping<string, Smelter> g in fires.Where(f => !SmelterIndex.IsFurnace(f)
                && SmelterIndex.FuelNeed(f) > 0).GroupBy(SmelterIndex.FuelPrefab))
            {
                // Skipped when that fuel is already being fed from the inventory.
                if (inUse.Contains(g.Key)) continue;
                Container source = FindSource(station, g.Key);
                if (!source) continue;
                int need = g.Sum(SmelterIndex.FuelNeed);
                // The follow-on target is the smelter in the group whose fuel point is nearest the
                // source chest.
                Smelter next = g.OrderBy(f => Vector3.Distance(SmelterIndex.FuelPoint(f), source.transform.position)).First();
                _offerTask = WorkTask.EitrRefinery;
                Offer($"fetch {need} {g.Key}", source.transform.position,
                    Mathf.Min(need, 40) * 0.3f + (g.Any(f => f.GetFuel() < 1f) ? 4f : 0f),
                    gather * 2f, () => StartFetch(source, g.Key, need),
                    SmelterIndex.FuelPoint(next));
            }

            // A smelter that takes several inputs adds its full room to each, so totals can exceed
            // real room: room 10 for A and B plus room 5 for A gives A 15 and B 10.
            Dictionary<string, int> inputRoom = new Dictionary<string, int>();
            foreach (Smelter f in fed.Where(f => SmelterIndex.OreRoom(f) > 0))
                foreach (string input in SmelterIndex.Inputs(f))
                    inputRoom[input] = (inputRoom.TryGetValue(input, out int n) ? n : 0) + SmelterIndex.OreRoom(f);

            foreach (KeyValuePair<string, int> entry in inputRoom)
            {
                if (inUse.Contains(entry.Key)) continue;
                Container source = FindSource(station, entry.Key);
                if (!source) continue;
                string input = entry.Key;
                int amount = entry.Value;
                // Offered when any fitting smelter has an empty queue, which earns a bonus of 3;
                // the task follows the smelter nearest the source.
                List<Smelter> fits = fed.Where(f => SmelterIndex.Accepts(f, input) && SmelterIndex.OreRoom(f) > 0).ToList();
                Smelter next = fits.OrderBy(f => Vector3.Distance(SmelterIndex.OrePoint(f), source.transform.position)).First();
                bool idle = fits.Any(f => f.GetQueueSize() == 0);
                _offerTask = SmelterIndex.IsFurnace(next) ? WorkTask.OreAndScrap : WorkTask.EitrRefinery;
                Offer($"fetch {amount} {input}", source.transform.position,
                    Mathf.Min(amount, 40) * 0.3f + (idle ? 3f : 0f), gather * 2f,
                    () => StartFetch(source, input, amount), SmelterIndex.OrePoint(next));
            }
        }

        /// <summary>A smelter has work while it is busy or while one of its inputs is carried or can be fetched.</summary>
        bool HasWork(SorterStation station, Smelter f)
            => f.GetQueueSize() > 0
                || SmelterIndex.Inputs(f).Any(i => CountCarried(i) > 0 || FindSource(station, i));

        /// <summary>
        /// Sums stack sizes of every matching item, so the result is 0 when none are carried.
        /// </summary>
        int CountCarried(string prefab)
            => _carry.Inventory.GetAllItems()
                .Where(i => ItemClassifier.PrefabName(i) == prefab).Sum(i => i.m_stack);

        /// <summary>Placed items, and anything set aside with <see cref="Ignore"/> until its time runs out.</summary>
        bool Ignored(UnityEngine.Object o)
        {
            // && binds tighter than ||, so this is: a placed ItemDrop, or any object whose Ignore
            // time has not yet passed, keyed by instance id.
            return o is ItemDrop drop && Placed(drop)
                || _ignoreUntil.TryGetValue(o.GetInstanceID(), out float until) && Time.time < until;
        }

        /// <summary>
        /// A drop with no valid network view counts as not placed.
        /// </summary>
        static bool Placed(ItemDrop d)
            => d && d.m_nview && d.m_nview.IsValid()
                && d.m_nview.GetZDO().GetBool(ZDOVars.s_piece, false);

        /// <summary>
        /// A later call overwrites the earlier time, so it can shorten an ignore as well as
        /// lengthen it; a null or destroyed object is left alone.
        /// </summary>
        void Ignore(UnityEngine.Object o, float seconds)
        {
            if (o) _ignoreUntil[o.GetInstanceID()] = Time.time + seconds;
        }

        /// <summary>
        /// Distance is from the worker to the point the caller picks, such as a fuel or feed point;
        /// returns null for an empty list.
        /// </summary>
        Smelter Nearest(IEnumerable<Smelter> list, Func<Smelter, Vector3> point)
            => list.OrderBy(s => Vector3.Distance(point(s), transform.position)).FirstOrDefault();

        /// <summary>
        /// The nearest finished output lying by one of these makers, counted only where
        /// there is at least a batch of it or the maker has nothing left to make.
        /// </summary>
        ItemDrop FindOutputDrop(List<Smelter> makers, int batch)
        {
            // The distance is from the worker, not from the maker; the result is null when nothing
            // qualifies.
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (Smelter maker in makers)
            {
                List<ItemDrop> drops = OutputDropsNear(maker);
                if (drops.Count == 0) continue;
                // Example: with a batch of 5, drops totalling 3 are skipped while the maker still
                // has a queue, but counted once its queue is empty.
                if (drops.Sum(d => d.m_itemData.m_stack) < batch && maker.GetQueueSize() != 0) continue;
                foreach (ItemDrop drop in drops)
                {
                    float distance = Vector3.Distance(drop.transform.position, transform.position);
                    if (distance < bestDistance) { best = drop; bestDistance = distance; }
                }
            }
            return best;
        }

        List<ItemDrop> OutputDropsNear(Smelter maker)
        {
            // Wanted names come from the maker's conversion outputs, and entries with no output
            // are skipped.
            var wanted = new HashSet<string>(maker.m_conversion
                .Where(c => c.m_to).Select(c => c.m_to.gameObject.name));
            Vector3 at = SmelterIndex.OutputPoint(maker);
            var found = new List<ItemDrop>();
            foreach (ItemDrop d in DropScan.Live)
            {
                if (!d || !d.m_nview || !d.m_nview.IsValid() || Ignored(d)
                    || !wanted.Contains(DropScan.Name(d))) continue;
                // Only drops within CollectRadius of the output point count, and each one is
                // loaded before it is returned.
                if (Vector3.Distance(d.transform.position, at) > CollectRadius) continue;
                d.Load();
                found.Add(d);
            }
            return found;
        }

        /// <summary>The nearest loose drop of a prefab within a few metres, other than the one already taken.</summary>
        ItemDrop NextPieceNear(Vector3 at, string prefab)
        {
            ItemDrop best = null;
            // Starting at 4 limits the search to drops closer than 4 metres; the drop already
            // taken is excluded.
            float bestDistance = 4f;
            foreach (ItemDrop d in DropScan.Live)
            {
                if (!d || d == _drop || !d.m_nview || !d.m_nview.IsValid() || Ignored(d)
                    || DropScan.Name(d) != prefab) continue;
                float distance = Vector3.Distance(d.transform.position, at);
                if (distance < bestDistance) { best = d; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>Where to get a prefab: its own category label if it has one, otherwise the station's own chest.</summary>
        Container FindSource(SorterStation station, string prefab)
        {
            // A blocked prefab returns null before any chest is searched.
            if (FetchBlocked(prefab)) return null;
            string category = ItemClassifier.CategoryIdOf(prefab);
            if (category == null)
            {
                // No category claims this item; only the station's own chest can supply it.
                return Holds(station.Container, prefab) ? station.Container : null;
            }
            // Chests labelled with the category are searched within Radius of the station, but
            // ranked by distance from the worker.
            Container mine = SourceAtHand(station, prefab, category);
            if (mine) return mine;
            if (Holds(station.Container, prefab)) return station.Container;
            // The search after it takes the nearest of all that qualify.
            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (Container c in ChestIndex.LabelledAs(station.transform.position, Radius, category))
            {
                if (ChestIndex.IsBlacklisted(c) || !Holds(c, prefab)) continue;
                float distance = Vector3.Distance(c.transform.position, transform.position);
                if (distance < bestDistance) { best = c; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// A labelled chest holding the prefab that <see cref="FindSource"/> passes over
        /// because it is blacklisted.
        /// </summary>
        Container SkippedSource(SorterStation station, string prefab)
        {
            // Returns the first match found, not the nearest; it is null when no category claims
            // the prefab, and the station's chest is not checked.
            string category = ItemClassifier.CategoryIdOf(prefab);
            if (category == null) return null;
            return ChestIndex.LabelledAs(station.transform.position, Radius, category)
                .FirstOrDefault(c => ChestIndex.IsBlacklisted(c) && Holds(c, prefab));
        }

        /// <summary>
        /// A null or destroyed chest holds nothing.
        /// </summary>
        static bool Holds(Container c, string prefab)
            => c && c.GetInventory().GetAllItems()
                .Any(i => ItemClassifier.PrefabName(i) == prefab);

        /// <summary>
        /// How much of a prefab the station's own chest and the chests labelled with its
        /// category hold together.
        /// </summary>
        int CountStock(SorterStation station, string prefab)
        {
            // Because Count ignores the blacklist, chests that FindSource passes over still add to
            // this total.
            int total = Count(station.Container, prefab);
            string category = ItemClassifier.CategoryIdOf(prefab);
            if (category == null) return total;
            foreach (Container c in ChestIndex.LabelledAs(station.transform.position, Radius, category))
                total += Count(c, prefab);
            return total;
        }

        /// <summary>How much of a prefab is in this chest, without regard for whether it is blacklisted.</summary>
        static int Count(Container c, string prefab)
        {
            // A null or destroyed chest counts as 0.
            if (!c) return 0;
            return c.GetInventory().GetAllItems()
                .Where(i => ItemClassifier.PrefabName(i) == prefab).Sum(i => i.m_stack);
        }
    }
}
