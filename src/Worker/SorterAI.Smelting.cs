using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Smelting;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        // ---- decide once per study window ---------------------------------------------
        // Picks the next smelting job: feed fuel and input already carried, feed wood to
        // a kiln, collect or empty finished output, then fetch coal, wood, fuel and input
        // from the stores.
        private void DecideSmelting(SorterStation station, bool eager = false)
        {
            if (station.UsesScoring) { DecideSmeltingScored(station); return; }

            // An eager pass acts on any need at all and collects a single item.
            Func<Smelter, bool> wantsFuel =
                eager ? (Func<Smelter, bool>)(f => SmelterIndex.FuelNeed(f) > 0)
                      : SmelterIndex.WantsFuel;
            Func<Smelter, bool> wantsInput =
                eager ? (Func<Smelter, bool>)(s => SmelterIndex.OreRoom(s) > 0)
                      : SmelterIndex.WantsInput;
            int collectTake = eager ? 1 : ModConfig.CollectBatch.Value;

            var equipment = SmelterIndex.Near(station.transform.position, Radius)
                .Where(s => !Ignored(s)).ToList();
            var running = equipment.Where(SmelterIndex.IsFueled).ToList();

            // Only fueled equipment with work for this station counts as burning; kilns are taken
            // from all equipment, fueled or not.
            var burning = running.Where(s => HasWork(station, s)).ToList();
            var furnaces = burning.Where(SmelterIndex.IsFurnace).ToList();
            var kilns = equipment.Where(SmelterIndex.IsKiln).ToList();

            // Total fuel the furnaces still want under the current rule; any value above zero
            // triggers the coal and wood trips further down.
            int need = furnaces.Where(wantsFuel).Sum(SmelterIndex.FuelNeed);

            // Fuel first, from what is already carried.
            var present = burning
                .Where(f => SmelterIndex.FuelNeed(f) > 0 && CountCarried(SmelterIndex.FuelPrefab(f)) > 0)
                .OrderBy(f => Vector3.Distance(SmelterIndex.FuelPoint(f), transform.position))
                .FirstOrDefault();
            if (present != null)
            {
                StartFeed(present, SmelterIndex.FuelPrefab(present));
                return;
            }

            // Already-loaded input before any trip.
            foreach (var held in _carry.Inventory.GetAllItems())
            {
                string prefab = ItemClassifier.PrefabName(held);
                var hereFeeder = Nearest(
                    running.Where(s => SmelterIndex.Accepts(s, prefab)
                                       && SmelterIndex.OreRoom(s) > 0),
                    SmelterIndex.OrePoint);
                if (hereFeeder != null) { StartFeed(hereFeeder, prefab); return; }
            }

            // With a furnace below one unit of fuel the pickup is capped at 5 (or 1 on an eager
            // pass), so the run stays short and refuelling is not delayed.
            int collectBatch = furnaces.Any(f => f.GetFuel() < 1f) ? Mathf.Min(UrgentBatch, collectTake) : collectTake;
            var output = FindOutputDrop(kilns, collectBatch);
            // Kiln output already on the ground or coal in storage both count as coal on the way,
            // so wood goes into a kiln only when neither exists or the reserve is short.
            bool coalComing = output != null || FindSource(station, "Coal") != null;
            bool coalShort = CoalShort(station);

            if (CountCarried("Wood") > 0 && (need > 0 && !coalComing || coalShort))
            {
                var feeder = Nearest(kilns.Where(k => SmelterIndex.KilnRoom(k) > 0),
                                     SmelterIndex.FeedPoint);
                if (feeder != null)
                {
                    StartFeed(feeder, "Wood");
                    return;
                }
            }

            // Items still carried that no equipment took are handed to the planner before any new
            // pickup, so the inventory is never mixed with a fresh collect.
            if (_carry.Inventory.NrOfItems() > 0) { SetState(State.Plan); return; }

            // Collect.
            var wanted = output != null ? output : FindOutputDrop(running, collectBatch);
            if (wanted != null) { SetState(State.Collect); _drop = wanted; return; }

            // Empty equipment that holds finished output.
            var done = Nearest(running.Where(f => SmelterIndex.HeldOutput(f) > 0),
                               SmelterIndex.OutputPoint);
            if (done != null) { SetState(State.Empty); _smelter = done; return; }

            // Furnaces short of fuel: bring coal, or make it.
            if (need > 0)
            {
                var fromCoal = FindSource(station, "Coal");
                if (fromCoal != null) { StartFetch(fromCoal, "Coal", need); return; }

                // Clear a finished kiln before there is coal to run it.
                var clear = Nearest(kilns.Where(k => SmelterIndex.HeldOutput(k) > 0),
                                    SmelterIndex.OutputPoint);
                // Emptying a full kiln comes before fetching wood, as a kiln holding output has no
                // room to feed.
                if (clear != null) { SetState(State.Empty); _smelter = clear; return; }

                int want = kilns.Where(wantsInput).Sum(SmelterIndex.KilnRoom);
                Container fromWood = want > 0 ? FindSource(station, "Wood") : null;
                if (fromWood != null) { StartFetch(fromWood, "Wood", want); return; }
            }

            // Stockpile: top up the coal reserve from wood even with nothing burning.
            if (coalShort)
            {
                int stock = StockpileWood(station, kilns.Sum(SmelterIndex.KilnRoom));
                Container source = stock > 0 ? FindSource(station, "Wood") : null;
                if (source != null) { StartFetch(source, "Wood", stock); return; }
            }

            // Fuel for the rest, then input with room, largest need first.
            foreach (var order in burning.Where(f => !SmelterIndex.IsFurnace(f) && wantsFuel(f))
                         .GroupBy(SmelterIndex.FuelPrefab))
            {
                var fromBin = FindSource(station, order.Key);
                if (fromBin != null)
                {
                    StartFetch(fromBin, order.Key, order.Sum(SmelterIndex.FuelNeed));
                    return;
                }
            }
            var byKey = new Dictionary<string, int>();
            foreach (var f in running.Where(wantsInput))
                foreach (string key in SmelterIndex.Inputs(f))
                    byKey[key] = (byKey.TryGetValue(key, out int t) ? t : 0) + SmelterIndex.OreRoom(f);
            // Larger totals go first, so the kind wanted by the most room is fetched before
            // smaller ones.
            foreach (var order in byKey.Where(kv => kv.Value > 0)
                         .OrderByDescending(kv => kv.Value))
            {
                var fromBin = FindSource(station, order.Key);
                if (fromBin != null) { StartFetch(fromBin, order.Key, order.Value); return; }
            }

            // What could not be finished is still a bench's output.
            var leftover = FindOutputDrop(running, eager ? 1 : 5);
            if (leftover != null) { SetState(State.Collect); _drop = leftover; return; }

            // Eager passes stop here: longer jobs belong to the ordinary study pass.
            if (!eager) { DecideSmelting(station, eager: true); return; }
            SetState(State.Idle);
        }

        /// <summary>
        /// The reserve counts coal in storage plus coal carried, so coal already picked up is not
        /// fetched again.
        /// </summary>
        private bool CoalShort(SorterStation station) =>
            CountStock(station, "Coal") + CountCarried("Coal") < station.CoalStock("Coal");

        // Wood to fetch for the kilns: bounded by kiln room, the coal still missing from
        // the reserve and the wood above its reserve. 0 when that is less than a useful
        // load.
        private int StockpileWood(SorterStation station, int kilnRoom)
        {
            int coalNeed = station.CoalStock("Coal") - CountStock(station, "Coal")
                                                     - CountCarried("Coal");
            int woodSpare = CountStock(station, "Wood") - Num(SorterStation.Num.KilnWoodReserve);
            // Example: kiln room 30, coal missing 12, wood 40 above reserve gives 12. A negative
            // coal or wood figure gives a negative result, which the caller treats as nothing to
            // fetch.
            int want = Mathf.Min(kilnRoom, Mathf.Min(coalNeed, woodSpare));
            // The minimum useful load shrinks with the coal still missing: with 3 coal missing a
            // load of 3 is accepted, with 20 missing anything under 5 yields 0.
            return want < Mathf.Min(5, coalNeed) ? 0 : want;
        }

        private void DecideSmeltingScored(SorterStation station)
        {
            var objectives = new HashSet<string>();
            OfferSmelting(station, objectives);
            OfferDelivery(station, objectives, ProductBonus(objectives));
            // With no job scored, the worker idles rather than falling back to the fixed order
            // above.
            if (!TakeBestJob()) SetState(State.Idle);
        }
    }
}
