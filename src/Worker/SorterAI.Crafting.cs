/*
 * Offers and carries out work-order jobs: picking up loose order goods, cooking, fermenting and
 * crafting at benches. OfferCrafting runs OfferCraftingJobs, which turns each open order into a
 * still-needed count, subtracts what is already under way (Pending) and passes it to OfferStep.
 * OfferStep picks jobs by step kind and can recurse through GetIngredient into the step that makes
 * a missing input. Offered jobs carry lambdas that start actions, and DoCraft, DoCookIn and
 * DoCookOut later carry out the craft and cooker work. The shared inUse set gathers every prefab
 * the orders still need, and _alsoForCraft is set only around one GetIngredient call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Upkeep;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        /// <summary>
        /// Runs one offering pass. Then, at most once every 30 seconds of game time, it says a
        /// status line with order counts, whether an order chest exists and which jobs this pass
        /// added.
        /// </summary>
        private void OfferCrafting(SorterStation station, HashSet<string> inUse)
        {
            // Jobs added by this pass sit after index before, so Skip(before) lists only them in
            // the status line.
            var before = _jobs.Count;
            // Reset before the pass so ClearOrderProblem runs only when the flag is still false
            // after OfferCraftingJobs returns.
            _orderProblemNow = false;
            OfferCraftingJobs(station, inUse);
            if (!_orderProblemNow) ClearOrderProblem();
            if (Time.time < _nextOrderStatus) return;
            _nextOrderStatus = Time.time + 30f;
            var orders = station.Orders();
            Say("work orders: task " + (TaskOn(WorkTask.WorkOrders) ? "on" : "off")
                + " (priority " + station.Priority(WorkTask.WorkOrders) + "), "
                + orders.Count(o => o != null && !o.Done) + " open of "
                + orders.Count(o => o != null) + ", chest "
                + (OrderChest(station, null) ? "found" : "none") + ", "
                + (_jobs.Count - before) + " jobs offered"
                + (_jobs.Count > before
                    ? ": " + string.Join(" / ", _jobs.Skip(before).Select(j => j.What).ToArray())
                    : ""));
        }
        /// <summary>
        /// Offers jobs for every open, non-null order, but only when the WorkOrders task is on and
        /// a Work Orders chest exists. Loose goods come first, then making steps, then kits.
        /// </summary>
        private void OfferCraftingJobs(SorterStation station, HashSet<string> inUse)
        {
            if (!TaskOn(WorkTask.WorkOrders)) return;
            var orders = station.Orders().Where(o => o != null && !o.Done).ToList();
            if (orders.Count == 0) return;
            // Without an order chest no job is offered at all, even for orders whose goods are
            // already lying around.
            if (!OrderChest(station, null)) { OrderProblem("Work orders: label a chest Work Orders for what he makes"); return; }
            var home = station.transform.position;
            var radius = Radius;
            // Set before any Offer call below, so every job from this pass is offered under the
            // WorkOrders task.
            _offerTask = WorkTask.WorkOrders;
            // Raw stock in the world first: pick it up.
            foreach (var o in orders)
            {
                // Takes the first live, unplaced drop of the ordered prefab within the radius of
                // home. It must also lie within 3.5 m of a cooker or barrel that makes it, so only
                // goods dropped at those stations are collected. At most one pickup is offered per
                // order each pass.
                var d = DropScan.Live.FirstOrDefault(dd =>
                    dd && dd.m_nview && dd.m_nview.IsValid() && !Placed(dd)
                    && DropScan.Name(dd) == o.Prefab
                    && Vector3.Distance(dd.transform.position, home) <= radius
                    && NearOrderStation(dd.transform.position, o.Prefab, home, radius));
                if (d)
                {
                    // Copied into a local so the lambda keeps this order's prefab rather than the
                    // loop variable.
                    var prefab = o.Prefab;
                    Offer("pick up " + prefab + " for a work order", d.transform.position, 6f, 0.5f,
                        () => StartPick(prefab, d.transform.position, 1f, true, PickRadius));
                }
            }
            foreach (var o in orders)
            {
                // Kits are skipped here and handled by OfferKits after the loop.
                if (OrderBook.IsKit(o.Prefab)) continue;
                var s = OrderBook.HowToMake(o.Prefab);
                // The problem is reported and the loop moves on, so one unmakeable order does not
                // block the rest.
                if (s == null) { OrderProblem("Work order: no way to make " + OrderBook.DisplayName(o.Prefab)); continue; }
                // A standing order tops stock up to Count, so Count 10 with 7 in stock gives 3;
                // other orders use Left. Pending then removes units already on their way, and the
                // result may go negative.
                int need = o.Standing
                    ? Mathf.Max(0, o.Count - station.OrderStock(o.Prefab))
                    : o.Left;
                need -= Pending(s, home, radius);
                OfferStep(station, s, need, inUse, 0, true);
            }
            OfferKits(station);
        }
        /// <summary>
        /// Counts output units already under way for a step. These are recorded order goods, raw
        /// items carried for cooking (one each) or fermenting (Yield each), and cooker slots
        /// holding raw or unburnt output. Non-empty barrels whose content hash matches the raw
        /// prefab also count, at Yield each. Example: Yield 6, one matching barrel and one carried
        /// raw item gives 12.
        /// </summary>
        private int Pending(Step s, Vector3 home, float radius)
        {
            int p;
            p = _orderGoods.TryGetValue(s.Output, out p) ? p : 0;
            if (s.Kind == StepKind.Cook) p += CountCarried(s.From);
            if (s.Kind == StepKind.Ferment) p += CountCarried(s.From) * s.Yield;
            if (s.Kind == StepKind.Cook)
                foreach (var c in OrderBook.Cookers(s, home, radius))
                {
                    for (var i = 0; i < c.m_slots.Length; i++)
                    {
                        string item; float cookedTime; CookingStation.Status status; bool donePlace;
                        c.GetSlot(i, out item, out cookedTime, out status, out donePlace);
                        // A slot counts if it holds the raw item in any state, or the output in
                        // any state except Burnt.
                        if (item == s.From || (item == s.Output && status != CookingStation.Status.Burnt)) p++;
                    }
                }
            if (s.Kind == StepKind.Ferment)
                foreach (var f in OrderBook.Barrels(s, home, radius))
                    if (f.GetStatus() != Fermenter.Status.Empty && f.GetContent() == s.From.GetStableHashCode())
                        p += s.Yield;
            return p;
        }
        /// <summary>
        /// Offers the jobs that advance one step toward need units. Cooking and fermenting also
        /// offer emptying and upkeep jobs even when need is zero or below. final marks the order's
        /// own item, as opposed to an intermediate reached through GetIngredient.
        /// </summary>
        private void OfferStep(SorterStation station, Step s, int need, HashSet<string> inUse, int depth, bool final = false)
        {
            // GetIngredient recurses with depth + 1, so a chain is followed through depths 0 to 3
            // and deeper steps offer nothing.
            if (depth > 3) return;
            var home = station.transform.position;
            var radius = Radius;
            var output = OrderBook.DisplayName(s.Output);
            switch (s.Kind)
            {
                case StepKind.Cook:
                {
                    var cookers = OrderBook.Cookers(s, home, radius);
                    if (cookers.Count == 0) { OrderProblem("Work order: nothing here cooks " + output); return; }
                    foreach (var c in cookers)
                    {
                        // Burnt leftovers are cleared before anything else is offered on a cooker.
                        // coal stays null when the cooker has no overcooked item.
                        var coal = c.m_overCookedItem ? c.m_overCookedItem.name : null;
                        if (coal != null && DoneSlots(c, coal) != 0)
                        {
                            Offer("clear burnt food off " + c.m_name, c.transform.position, 6f, 1.5f,
                                () => StartPick(coal, c.transform.position, 0.7f, false, PickRadius));
                        }
                    }
                    foreach (var c in cookers)
                        if (DoneSlots(c, s.Output) > 0)
                        {
                            Offer("take " + output + " out of " + c.m_name, c.transform.position, 8f, 1.5f,
                                () => StartCookOut(c));
                        }
                    // Fuel is only topped up while food is cooking, raw food is carried or more
                    // output is needed.
                    var busy = cookers.Any(c => Occupied(c) > 0) || CountCarried(s.From) > 0 || need > 0;
                    var free = cookers.Where(c => c.GetFreeSlot() >= 0).ToList();
                    // Only ovens below half their maximum fuel are refuelled, and only the first
                    // such oven each pass.
                    var fuelOnly = busy
                        ? cookers.FirstOrDefault(c => UpkeepIndex.IsOven(c) && c.GetFuel() < c.m_maxFuel * 0.5f)
                        : null;
                    if (fuelOnly != null)
                    {
                        var fuel = UpkeepIndex.OvenFuelPrefab(fuelOnly);
                        // The fuel prefab is marked in use even when no fuel job can be offered.
                        inUse.Add(fuel);
                        if (CountCarried(fuel) > 0)
                            Offer("fuel " + fuelOnly.m_name + " for " + output, fuelOnly.transform.position, 4f, 1f,
                                () => StartCook(fuelOnly, fuel, 1, false));
                        else
                        {
                            var src = FindSource(station, fuel);
                            if (src)
                                Offer("fetch " + fuel + " for " + fuelOnly.m_name, src.transform.position, 3.5f, 1f,
                                    () => StartFetch(src, fuel, 1),
                                    fuelOnly.transform.position);
                            else
                                OrderProblem("Work order: no " + OrderBook.DisplayName(fuel) + " for the " + Localization.instance.Localize(fuelOnly.m_name));
                        }
                        // An oven with less than 1 fuel left is not offered as a place to cook
                        // this pass.
                        if (fuelOnly.GetFuel() < 1f) free.Remove(fuelOnly);
                    }
                    // Once nothing is needed and nothing raw is carried, only the emptying and
                    // fuel jobs above remain. The raw prefab is then not added to inUse.
                    if (need <= 0 && CountCarried(s.From) == 0) return;
                    inUse.Add(s.From);
                    if (free.Count == 0) return;
                    var outputPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(s.Output) : null;
                    // batch is the output's maximum stack size, or 20 when no item prefab is
                    // found. With the Min below, cooking pauses once 10 cooked items are carried,
                    // or 1 for an item that stacks only to 1.
                    var batch = outputPrefab ? Mathf.Max(1, outputPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 20;
                    if (CountCarried(s.Output) >= Mathf.Min(batch, 10)) return;
                    if (!_carry.Inventory.HaveEmptySlot()) return;
                    // Free slots across usable cookers cap how much raw food is fetched. Two
                    // 4-slot cookers with 3 slots filled give 5.
                    var idle = free.Sum(c => c.m_slots.Length - Occupied(c));
                    if (CountCarried(s.From) > 0)
                    {
                        // Carried raw food goes to the cooker with the lowest CookerClosenessCost.
                        var target = free.OrderBy(CookerClosenessCost).First();
                        Offer("put " + OrderBook.DisplayName(s.From) + " in " + target.m_name, target.transform.position, 5f, 1f,
                            () => StartCookIn(target));
                    }
                    else
                        GetIngredient(station, s.From, Mathf.Min(need, idle), inUse, depth);
                    break;
                }
                case StepKind.Ferment:
                {
                    // Exposed barrels are left out of every fermenter job below.
                    var barrels = OrderBook.Barrels(s, home, radius).Where(f => f.GetStatus() != Fermenter.Status.Exposed).ToList();
                    if (barrels.Count == 0) { OrderProblem("Work order: no fermenter here for " + output); return; }
                    foreach (var f in barrels)
                        if (f.GetStatus() == Fermenter.Status.Ready && f.GetContent() == s.From.GetStableHashCode())
                        {
                            Offer("tap " + output + " from the fermenter", f.transform.position, 7f, 2f,
                                () => StartTap(f));
                        }
                    if (need <= 0 && CountCarried(s.From) == 0) return;
                    inUse.Add(s.From);
                    // Empty barrels sorted by distance from the bearer, so the nearest is filled
                    // first.
                    var empty = barrels.Where(f => f.GetStatus() == Fermenter.Status.Empty)
                        .OrderBy(f => Vector3.Distance(f.transform.position, _carry.Bearer.transform.position)).ToList();
                    if (empty.Count == 0) return;
                    if (CountCarried(s.From) > 0)
                    {
                        var f = empty[0];
                        Offer("fill the fermenter with " + OrderBook.DisplayName(s.From), f.transform.position, 5f, 1f,
                            () => StartFermentIn(f));
                    }
                    else
                    {
                        // Each barrel fill yields Yield units, so need 10 with Yield 6 asks for 2
                        // fills, capped by the number of empty barrels.
                        var toFill = Mathf.Min(empty.Count, Mathf.CeilToInt(need / (float)s.Yield));
                        GetIngredient(station, s.From, toFill, inUse, depth);
                    }
                    break;
                }
                default:
                {
                    // A step with an empty Station name is crafted without a bench, at the
                    // station's spawn position.
                    CraftingStation bench = null;
                    if (s.Station != "")
                    {
                        bench = OrderBook.Bench(s, home, radius);
                        if (!bench)
                        {
                            OrderProblem("Work order: " + output + " needs a "
                                + Localization.instance.Localize(s.Station) + " of level " + s.StationLevel);
                            return;
                        }
                    }
                    if (need <= 0) return;
                    // Crafts per trip are ceil(need / Yield), kept between 1 and MaxCraftsPerTrip.
                    // Need 7 with Yield 2 gives 4.
                    var times = Mathf.Clamp(Mathf.CeilToInt(need / (float)s.Yield), 1, MaxCraftsPerTrip);
                    // Every input is marked in use before any check, so the inputs stay reserved
                    // even if the loop below returns early.
                    foreach (var input in s.Inputs) inUse.Add(input.Key);
                    foreach (var input in s.Inputs)
                    {
                        // have counts carried items plus chest stock. When it covers one craft,
                        // times drops to the number of crafts have allows. A short input is
                        // reported only if it cannot be made here; otherwise times is left for the
                        // fetching loop.
                        var have = CountCarried(input.Key) + CountStock(station, input.Key);
                        if (have >= input.Value)
                            times = Mathf.Min(times, Mathf.Max(1, have / input.Value));
                        else if (OrderBook.HowToMake(input.Key) == null || !OrderBook.CanMakeHere(input.Key, home, radius))
                        {
                            OrderProblem("Work order: " + output + " needs " + input.Value + " "
                                + OrderBook.DisplayName(input.Key) + ", and there are " + have);
                            return;
                        }
                    }
                    times = CraftsThatFit(s, times);
                    // The first input that is still short decides the job: times may shrink to
                    // what stock allows, then only that input is fetched and the method returns.
                    // Example: 3 per craft, times 4 and 2 carried leave 10 missing; stock 7 plus 2
                    // carried covers 3 crafts, so times becomes 3 and 7 are fetched.
                    foreach (var input in s.Inputs)
                    {
                        var missing = input.Value * times - CountCarried(input.Key);
                        if (missing <= 0) continue;
                        var enough = (CountStock(station, input.Key) + CountCarried(input.Key)) / input.Value;
                        if (enough >= 1 && enough < times)
                        {
                            times = enough;
                            missing = input.Value * times - CountCarried(input.Key);
                            if (missing <= 0) continue;
                        }
                        // The other inputs, scaled to times, are exposed only during GetIngredient
                        // so its fetch job can capture them. The field is cleared straight after.
                        _alsoForCraft = s.Inputs.Where(o => o.Key != input.Key)
                            .ToDictionary(o => o.Key, o => o.Value * times);
                        GetIngredient(station, input.Key, missing, inUse, depth);
                        _alsoForCraft = null;
                        return;
                    }
                    // Crafting is only offered when all inputs are carried and the backpack still
                    // has an empty slot for the result.
                    if (!_carry.Inventory.HaveEmptySlot()) return;
                    var pos = bench ? bench.transform.position : station.SpawnPosition;
                    Offer("craft " + times * s.Yield + " " + output + (bench ? " at " + bench.m_name : ""), pos, 5f, 2f,
                        () => StartCraft(s, bench, times, final));
                    break;
                }
            }
        }
        /// <summary>How many uses of a recipe still fit in the backpack.</summary>
        private int CraftsThatFit(Step s, int times)
        {
            // spare counts backpack items that are neither inputs of this step nor held for a job.
            // room is the configured stack limit minus spare, but at least 1. stacksFor sums
            // ceil(amount × t / stack size) over the inputs. times drops one at a time until the
            // inputs fit, but never below 1. Example: one input of 30 per craft with stack 50 and
            // room 2 cuts times 4 (3 stacks) down to 3 (2 stacks).
            var keep = new HashSet<string>(s.Inputs.Select(i => i.Key));
            var spare = _carry.Inventory.GetAllItems().Count(i => !keep.Contains(ItemClassifier.PrefabName(i))
                && !HeldForJob(_station, i));
            int stacksFor(int t) => s.Inputs.Sum(i =>
            {
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(i.Key) : null;
                var max = prefab ? Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 1;
                return Mathf.CeilToInt(i.Value * t / (float)max);
            });
            var room = Mathf.Max(1, ModConfig.CarryStacks.Value - spare);
            while (times > 1 && stacksFor(times) > room) times--;
            return times;
        }
        /// <summary>
        /// Gets amount of an ingredient. It fetches from a source when one exists, otherwise makes
        /// it through a nested step if it can be made here, otherwise reports why it cannot.
        /// </summary>
        private void GetIngredient(SorterStation station, string prefab, int amount, HashSet<string> inUse, int depth)
        {
            if (amount <= 0) return;
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // No job is offered when the backpack cannot take even one of the item.
            if (item && !_carry.Inventory.CanAddItem(item, 1)) return;
            var src = FindSource(station, prefab);
            // _alsoForCraft is read now because the caller clears it right after this returns. The
            // lambda hands the saved value to _fetchAlso when the fetch starts.
            var also = _alsoForCraft;
            if (src)
            {
                Offer("fetch " + amount + " " + prefab + " for a work order", src.transform.position, 4f, 1f,
                    () => { StartFetch(src, prefab, amount); _fetchAlso = also; });
                return;
            }
            var made = OrderBook.HowToMake(prefab);
            if (made != null && OrderBook.CanMakeHere(prefab, station.transform.position, Radius))
            {
                // The nested step asks only for the part not already pending.
                OfferStep(station, made, amount - Pending(made, station.transform.position, Radius), inUse, depth + 1);
                return;
            }
            // Stock exists but fetching is blocked, so the message gives the minutes left on the
            // block, rounded up.
            if (FetchBlocked(prefab) && CountStock(station, prefab) > 0)
                OrderProblem("Work order: " + OrderBook.DisplayName(prefab) + " went back unused; fetching it again in "
                    + Mathf.CeilToInt((_refetchBlockedUntil[prefab] - Time.time) / 60f) + " min");
            else
                OrderProblem("Work order: no " + OrderBook.DisplayName(prefab) + " in the chests");
        }
        /// <summary>
        /// Counts slots whose item name is not empty.
        /// </summary>
        private static int Occupied(CookingStation c)
        {
            var n = 0;
            for (var i = 0; i < c.m_slots.Length; i++)
            {
                string item; float cookedTime; CookingStation.Status status; bool donePlace;
                c.GetSlot(i, out item, out cookedTime, out status, out donePlace);
                if (item != "") n++;
            }
            return n;
        }
        /// <summary>
        /// Counts slots holding output in any status except NotDone.
        /// </summary>
        private static int DoneSlots(CookingStation c, string output)
        {
            var n = 0;
            for (var i = 0; i < c.m_slots.Length; i++)
            {
                string item; float cookedTime; CookingStation.Status status; bool donePlace;
                c.GetSlot(i, out item, out cookedTime, out status, out donePlace);
                if (item == output && status != CookingStation.Status.NotDone) n++;
            }
            return n;
        }
        /// <summary>
        /// True only when a cooker or barrel in range that makes the prefab stands within 3.5 m of
        /// p. Crafted items always give false.
        /// </summary>
        private static bool NearOrderStation(Vector3 p, string prefab, Vector3 home, float radius)
        {
            var s = OrderBook.HowToMake(prefab);
            if (s == null) return false;
            if (s.Kind == StepKind.Cook) return OrderBook.Cookers(s, home, radius).Any(c => Vector3.Distance(c.transform.position, p) <= 3.5f);
            return s.Kind == StepKind.Ferment && OrderBook.Barrels(s, home, radius).Any(f => Vector3.Distance(f.transform.position, p) <= 3.5f);
        }
        /// <summary>
        /// Carries out a craft job. It caps the crafts by what is actually carried, removes the
        /// inputs, then creates the outputs into the backpack. Outputs that do not fit are dropped
        /// near the worker.
        /// </summary>
        private void DoCraft()
        {
            var s = _craftStep;
            var station = _station;
            // The craft is dropped when the step or station is gone, or when a required bench is
            // missing.
            if (s == null || !station || (s.Station != "" && !_bench)) { DecideNext(); return; }
            var times = _craftTimes;
            foreach (var input in s.Inputs)
                times = Mathf.Min(times, CountCarried(input.Key) / input.Value);
            if (times <= 0) { DecideNext(); return; }
            foreach (var input in s.Inputs)
            {
                var left = input.Value * times;
                foreach (var item in _carry.Inventory.GetAllItems()
                             .Where(i => ItemClassifier.PrefabName(i) == input.Key).ToList())
                {
                    if (left <= 0) break;
                    var take = Mathf.Min(left, item.m_stack);
                    if (_carry.Inventory.RemoveItem(item, take)) left -= take;
                }
                if (left > 0) Plugin.Log.LogWarning("Peltedex: crafting " + s.Output + ": " + left + " " + input.Key + " short");
            }
            var made = 0;
            var total = times * s.Yield;
            // NewItem may return fewer items than asked for, so creation repeats until total is
            // reached or it returns null.
            while (made < total)
            {
                var piece = station.GetComponent<Piece>();
                var crafted = OrderBook.NewItem(s.Output, total - made, station.WorkerName,
                    piece ? piece.GetCreator() : 1L);
                if (crafted == null) break;
                var got = crafted.m_stack;
                if (!_carry.Inventory.AddItem(crafted))
                    ItemDrop.DropItem(crafted, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                made += got;
            }
            _carry.Save();
            // Only the order's own item is added as order goods; intermediate items are not.
            if (_craftFinal) AddGoods(s.Output, made);
            if (_bench)
                _bench.m_craftItemEffects.Create(_bench.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            Say("crafted " + made + " " + s.Output + (_bench ? " at " + _bench.m_name : ""));
            _pauseUntil = Time.time + 2f;
            DecideNext();
        }
        /// <summary>
        /// Puts carried raw food into the chosen cooker one item at a time through the add-item
        /// RPC. It stops when no slot is free, nothing raw is left, or the cooker's slot count is
        /// reached.
        /// </summary>
        private void DoCookIn()
        {
            if (!_cooker || !_cooker.m_nview.IsValid()) { DecideNext(); return; }
            var n = 0;
            while (_cooker.GetFreeSlot() >= 0 && CountCarried(_cookFrom) > 0 && n < _cooker.m_slots.Length)
            {
                var item = _carry.Inventory.GetAllItems().First(i => ItemClassifier.PrefabName(i) == _cookFrom);
                if (!_carry.Inventory.RemoveItem(item, 1)) break;
                _cooker.m_nview.InvokeRPC("RPC_AddItem", _cookFrom, false);
                n++;
                // When this client does not own the cooker, only one item goes in per call.
                if (!_cooker.m_nview.IsOwner()) break;
            }
            _carry.Save();
            Say("put " + n + " " + _cookFrom + " in " + _cooker.m_name);
            // The cooker is watched for 300 seconds only when at least one item went in.
            if (n > 0) { _cookWatch = _cooker; _cookWatchUntil = Time.time + 300f; }
            _pauseUntil = Time.time + 1f;
            DecideNext();
        }
        /// <summary>
        /// Asks the cooker to remove each slot of _cookFrom that is no longer NotDone, then starts
        /// picking up _cookFrom around the cooker.
        /// </summary>
        private void DoCookOut()
        {
            if (!_cooker || !_cooker.m_nview.IsValid()) { DecideNext(); return; }
            var n = DoneSlots(_cooker, _cookFrom);
            for (var i = 0; i < n; i++)
                _cooker.m_nview.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
            Say("took " + n + " " + _cookFrom + " out of " + _cooker.m_name);
            var burnt = (_cooker.m_overCookedItem && _cookFrom == _cooker.m_overCookedItem.name) ? _cooker.m_overCookedItem.name : null;
            // The fourth StartPick argument is false only when _cookFrom is the cooker's burnt
            // item.
            StartPick(_cookFrom, _cooker.transform.position, 0.7f, burnt == null, PickRadius);
        }
    }
}
