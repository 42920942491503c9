/*
 * This partial class handles the worker's state changes, his death, the idle round in which he
 * gathers job offers and takes one, the sorting offers, and a timed problem report. SetState is
 * the one place a transition happens. It clears every per-state target the new state doesn't use
 * and resets the progress and stuck timers, so each offer's start callback calls it first and then
 * sets its own target. DecideCustom asks each Offer method in turn and then lets TakeBestJob
 * choose; if nothing is chosen he goes idle again. Diagnose collects problem strings on a timer
 * and logs the ones that have gone since its last round. The helpers at the end turn prefab names
 * into localized words for those reports.
 */
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// A Greydwarf worker at a sorter station: reads the chest labels, carries
    /// each stack to a labelled chest, returns, repeats.
    ///
    /// State machine: idle until the station gives him a job, then
    /// load → deliver → return → reload until the nest is empty.
    /// </summary>
    public partial class SorterAI : BaseAI
    {
        private void SetState(State s)
        {
            // Any crossing in progress is ended before the switch, so it can't carry over into the
            // new state.
            if (Crossing) EndCrossing(false);
            // Each field below belongs to one or a few states and is nulled unless the new state
            // uses it. That way a stale target from an earlier job never leaks into a later one,
            // while re-entering the same state keeps it.
            if (s != State.Fish) _blindFish = null;
            if (State.Fish != s && State.Trench != s && State.Chop != s) ShowTool(null);
            if (State.Deliver != s && State.Fetch != s) _target = null;
            if (State.Feed != s && State.Empty != s) _smelter = null;
            if (State.Feed != s) _feedPrefab = null;
            if (State.Collect != s) _drop = null;
            if (State.Refuel != s) _fire = null;
            if (State.Extract != s) _tap = null;
            if (State.Harvest != s) _crop = null;
            if (State.FeedAnimal != s && State.Butcher != s) _animal = null;
            if (State.TakeFood != s && State.FuelOven != s && State.CookIn != s && State.CookOut != s) _cooker = null;
            if (State.BarrelIn != s && State.BarrelTap != s) _barrel = null;
            if (State.Craft != s) _bench = null;
            if (State.Repair != s) _repair = null;
            if (State.Forage != s) _forage = null;
            // Leaving Chop resets the tree target, the hit count and the pieces counter to their
            // starting values together.
            if (State.Chop != s) { _chopTarget = null; _chopHits = 0; _piecesLeft = int.MaxValue; }
            if (State.Fetch != s) _fetchForKit = false;
            if (State.FuelShield != s) _shield = null;
            if (State.Resort != s) _resortFrom = null;
            // A job is counted only on entering a working state that differs from the current one.
            // Idle, Plan and re-entering the same state don't count.
            if (s != State.Idle && s != State.Plan && s != _state) CountJob();
            // _flushAll survives only through Plan, Deliver, Return and Idle; any other state
            // clears it.
            if (s != State.Plan && s != State.Deliver && s != State.Return && s != State.Idle) _flushAll = false;
            // Going idle while already idle raises the streak, capped at 3, and releases his
            // claim, so four idle rounds in a row give 1, 2, 3, 3. Any non-idle state resets the
            // streak to 0.
            if (s == State.Idle && _state == State.Idle) { _idleStreak = Mathf.Min(_idleStreak + 1, 3); ReleaseClaim(); } else if (s != State.Idle) _idleStreak = 0;
            _state = s;
            _stateStart = Time.time;
            // Starting at float.MaxValue means the first measured distance in the new state always
            // counts as progress.
            _bestDist = float.MaxValue;
            _lastProgress = Time.time;
            _noPathSince = -1f;
            _longReach = false;
            _sidestepped = false; _sidestepUntil = -1f;
            _reachStand = null; _reachLooked = false;
            _doorTries = 0;
            _waitStart = -1f;
            // Only the owner of the network object writes the state number into its ZDO.
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
                m_nview.GetZDO().Set(Keys.State, (int)s);
        }

        /// <summary>
        /// Logs who or what killed him, drops everything he carried, and tells the station's owner
        /// where he died.
        /// </summary>
        public override void OnDeath()
        {
            base.OnDeath();
            // m_lastHit may be absent, so every later use of hit or attacker checks for null
            // first.
            var hit = m_character ? m_character.m_lastHit : null;
            var attacker = hit?.GetAttacker();
            Say($"died at {transform.position}: {(attacker ? Utils.GetPrefabName(attacker.gameObject) : "no attacker")}" +
                (hit != null ? $", {hit.m_hitType}, {hit.GetTotalDamage():0} damage" : ""));
            // The killer is named by its Character's localized name, or by its prefab name if it
            // has no Character. Without an attacker the hit type is used, or "unknown" if there
            // was no hit at all.
            string who = attacker
                ? Localization.instance.Localize(attacker.GetComponent<Character>() ? attacker.GetComponent<Character>().m_name : Utils.GetPrefabName(attacker.gameObject))
                : hit != null ? $"{hit.m_hitType}" : "unknown";
            LogProblem($"Died at {transform.position.x:0}, {transform.position.z:0}: {who}, {(hit != null ? hit.GetTotalDamage() : 0f):0} damage while {_state}");
            CloseLid();
            _carry.DropAll();   // this body is gone for good; the belongings aren't
            var sid = StationId;
            var szdo = sid.IsNone() ? null : ZDOMan.instance.GetZDO(sid);
            // The routed RPC goes to the station ZDO's owner and carries the death position. It is
            // skipped when he has no station id or the station's ZDO isn't loaded.
            if (szdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(szdo.GetOwner(), sid, SorterAI.RpcWorkerDied, new object[] { transform.position });
        }

        /// <summary>
        /// Clock tick, with this station's profile: who does what while he's
        /// idle, here, gets decided by this station's settings.
        /// </summary>
        private void UpdateIdleCustom(float dt, SorterStation station, bool tick)
        {
            // Wandering runs on every call. A decision waits for a clock tick and for at least
            // IdleWait seconds in the current state.
            IdleWander(dt, station);
            if (!tick) return;
            if (Time.time - _stateStart < IdleWait) return;

            DecideCustom(station);
        }

        private void DecideCustom(SorterStation station)
        {
            var herd = Herd.Around(station.transform.position, Radius);
            NoteHerd(herd);
            // Husbandry with something in hand and an unfinished planting trip both come before
            // any new offers, and either one ends the round early.
            if (HusbandryWithCarry(station, herd)) return;
            if (ContinuePlantingTrip(station)) return;     // he stays through his blocks
            // This one set is passed to several Offer methods, so each one sees what the earlier
            // ones put in it.
            var inUse = new HashSet<string>();
            OfferSorting(station);
            OfferTidy(station);
            OfferResort(station);
            OfferSmelting(station, inUse);
            OfferUpkeep(station, inUse);
            float plantingWait = OfferFarming(station, inUse);
            OfferHusbandry(station, herd);
            OfferCrafting(station, inUse);
            OfferTrees(station);
            OfferMining(station);
            OfferFishing(station, inUse);
            OfferCleanFish(station, inUse);
            OfferTrench(station);
            OfferFlatten(station);
            // Delivery's bonus adds the planting wait that OfferFarming returned to the product
            // bonus.
            OfferDelivery(station, inUse, bonus: plantingWait + ProductBonus(inUse));

            if (TakeBestJob())
                return;
            // Nothing to do. The clock wakes him every few seconds though, so say
            // why only when it's news, or the log files this daily and never stops.
            if (station.Priority(WorkTask.Planting) > 0 && _soil.FreeCells.Count > 0) ReportIdleSoil(station);
            SetState(State.Idle);
        }

        private void OfferSorting(SorterStation station)
        {
            // Sorting needs at least one empty slot in his carried inventory.
            if (!_carry.Inventory.HaveEmptySlot()) return;
            _offerTask = WorkTask.SortNest;
            int have = station.Container.GetInventory().GetAllItems()
                .Count(i => Placeable(station, i));
            // The report block below runs at most once every 20 seconds, even though offers are
            // built on every call.
            if (Time.time >= _nextNestNote)
            {
                _nextNestNote = Time.time + 20f;
                var labelled = ChestIndex.Labelled(station.transform.position, Radius);
                var nest = station.Container.GetInventory().GetAllItems().Where(i => !Placeable(station, i)).ToList();
                var cats = nest.Select(i => ItemClassifier.Classify(i)).GroupBy(c => c.Id).Select(g => g.First()).ToList();
                // If the nest holds nothing unplaceable, the three sorting reports and the
                // station's strict blocks are all cleared.
                if (cats.Count == 0) { ClearReport("Nothing to sort into"); ClearReport("Chests full"); ClearReport("Strict stacking"); station.ClearStrictBlocks(); }
                // These are categories of unplaceable nest items that no labelled chest in Radius
                // carries, naming up to four.
                var missingChest = cats
                    .Where(c => !labelled.Any(ch => ChestLabel.Get(ch) == c.Id))
                    .Select(c => c.Name).Take(4).ToList();
                // These categories do have a labelled chest but their items still couldn't be
                // placed, so those chests count as full or blocked.
                var fullCats = cats.Where(c => labelled.Any(ch => ChestLabel.Get(ch) == c.Id)).ToList();
                var fullChests = fullCats.Select(c => c.Name).Take(3).ToList();
                if (missingChest.Count > 0) Report($"Nothing to sort into ({string.Join(", ", missingChest)}): label chests for them");
                else if (fullChests.Count > 0 && Strict)
                {
                    // It blames the chest that would have taken the stack, so
                    // the kinds that fit are named per category, not just the
                    // whole nest's list (which stays above unchanged).
                    foreach (var c in fullCats)
                        station.NoteStrictBlock(c.Id,
                            nest.Where(i => ItemClassifier.Classify(i).Id == c.Id).Select(ItemClassifier.PrefabName));
                    string kinds = string.Join(", ", nest.Where(i => fullCats.Any(c => c.Id == ItemClassifier.Classify(i).Id))
                        .Select(i => Localization.instance.Localize(i.m_shared.m_name)).Distinct().Take(3).ToArray());
                    Report($"Strict stacking ({kinds}): no chest already holds them with room, and none is completely empty (turn Strict stacking off to use them)");
                }
                else if (fullChests.Count > 0) Report($"Chests full or out of reach ({string.Join(", ", fullChests)})");
            }
            // The value grows with the stacks he can carry in one trip: min(have, CarryStacks) ×
            // 1.5 + 0.5. With 7 stacks and CarryStacks 4 that is 4 × 1.5 + 0.5 = 6.5.
            if (have > 0)
                Offer($"sort {have} stacks from the nest", station.SpawnPosition,
                    Mathf.Min(have, GreydwarfSorter.ModConfig.CarryStacks.Value) * 1.5f + 0.5f,
                    GreydwarfSorter.ModConfig.DepositSeconds.Value,
                    () => SetState(State.Load));

            // A "Sort me" chest (a delivery drop-off, or anything you've
            // dumped things into by hand) counts as more nest work.
            var chests = ChestIndex.Labelled(station.transform.position, Radius);
            // Only chests labelled sort_me that are neither blacklisted nor ignored are
            // considered.
            var sortMe = chests.Where(c =>
                ChestLabel.Get(c) == "sort_me"
                && !ChestIndex.IsBlacklisted(c) && !Ignored(c)).ToList();
            foreach (var box in sortMe)
            {
                // Each such chest with misplaced stacks gets its own offer, priced like the nest.
                // Its start sets _resortFrom after SetState has reset the other targets.
                int n = Misplaced(station, box, chests).Count;
                if (n == 0) continue;
                Offer($"sort {n} stacks from a Sort me chest", box.transform.position,
                    Mathf.Min(n, GreydwarfSorter.ModConfig.CarryStacks.Value) * 1.5f + 0.5f,
                    GreydwarfSorter.ModConfig.DepositSeconds.Value,
                    () => { SetState(State.Resort); _resortFrom = box; });
            }
        }

        private bool Strict => _station && _station.StrictStacking;

        /// <summary>
        /// True when the task has a priority above zero. During an idle-sorting round TidyUp and
        /// ResortChests count as on even without one.
        /// </summary>
        private bool TaskOn(WorkTask t) =>
            _station && (_station.Priority(t) > 0 ||
                         (_idleSorting && (t == WorkTask.TidyUp
                                        || t == WorkTask.ResortChests)));

        private void OfferRecover()
        {
            // Without a station or a recorded drop spot, or with no empty slot to carry into,
            // nothing is offered.
            var at = _station ? _station.DroppedAt : (Vector3?)null;
            if (at == null || !_carry.Inventory.HaveEmptySlot()) return;
            // Only live, pickable drops within 4 units of the drop spot are gathered.
            var items = DropScan.Live
                .Where(d => d && d.m_nview != null && d.m_nview.IsValid() && DropScan.Pickable(d)
                            && !Ignored(d) && Vector3.Distance(d.transform.position, at.Value) <= 4f)
                .ToList();
            if (items.Count == 0) return;
            // He walks to the drop nearest to himself, but the offer is priced by the total stack
            // count of all of them. For example, 25 items give 10 + 25 × 0.2 = 15.
            ItemDrop nearest = items.OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).First();
            int n = items.Sum(d => d.m_itemData.m_stack);
            _offerTask = null;
            Offer($"pick up the {n} things he dropped (died or changed looks)", nearest.transform.position,
                value: 10f + n * 0.2f, work: 0.5f,
                start: () => { SetState(State.Collect); _drop = nearest; });
        }

        /// <summary>
        /// Sorting and tidying offered while the station is in another mode,
        /// as long as he has nothing but deliveries lined up.
        /// </summary>
        private void OfferIdleSorting()
        {
            var station = _station;
            // Idle sorting is skipped for piggyback workers and while the station is already in
            // Sorting mode. It is also skipped when the station hasn't enabled it or when any
            // queued job isn't a delivery.
            if (!station || _piggyback || station.CurrentMode == SorterStation.Mode.Sorting
                || !station.IdleSorting || _jobs.Any(j => !j.Delivery)) return;
            // The flag makes TaskOn treat tidy and resort as enabled. The finally block clears it
            // even if an offer throws.
            _idleSorting = true;
            try
            {
                OfferSorting(station);
                OfferTidy(station);
                OfferResort(station);
            }
            finally
            {
                _idleSorting = false;
            }
        }

        private List<Character> Threats()
        {
            Vector3 me = transform.position;
            // Threats are living, untamed, non-player characters run by MonsterAI within 95 units
            // that the station says can hurt.
            return Character.GetAllCharacters()
                .Where(c => c && c != m_character && !c.IsDead() && !c.IsPlayer() && !c.IsTamed()
                            && c.GetBaseAI() is MonsterAI
                            && Vector3.Distance(c.transform.position, me) <= 95f
                            && SorterStation.CanHurt(c))
                .ToList();
        }

        private bool ClearingNow => _station && _station.CurrentMode == SorterStation.Mode.Trenching;

        /// <summary>
        /// Every 30 seconds: the things that would stop him automatically, as
        /// log lines. Worlds throw floods, boars charge, chests fill,
        /// and none of those fail visibly until afterwards, which is when
        /// somebody reads this file first.
        /// </summary>
        private void Diagnose(SorterStation station)
        {
            // Piggyback workers never diagnose, and the round is throttled to once every
            // DiagnoseSeconds.
            if (_piggyback || Time.time < _nextDiagnose || !station) return;
            _nextDiagnose = Time.time + DiagnoseSeconds;
            var problems = new List<string>();
            try
            {
                DiagnoseSmelting(station, problems);
                DiagnoseUpkeep(station, problems);
                DiagnoseFishing(station, problems);
                DiagnoseFarming(station, problems);
                DiagnoseOther(station, problems);
            }
            catch (System.Exception e)
            {
                // An exception aborts the round before logging, leaving the previous open problems
                // untouched.
                Plugin.Log.LogWarning($"Diagnose: {e}");
                return;
            }
            foreach (var p in problems) LogProblem(p);
            // Problems are matched by SorterStation.Key rather than by full text. An open problem
            // is logged as fixed only when no current problem shares its key.
            var keys = new HashSet<string>(problems.Select(SorterStation.Key));
            foreach (var old in _diagOpen.Where(o => !keys.Contains(SorterStation.Key(o))).ToList())
                LogFixed(old);
            // The open set is replaced by this round's problems, for the next comparison.
            _diagOpen.Clear();
            _diagOpen.UnionWith(problems);
        }

        private bool AnyOn(params WorkTask[] tasks)
            => tasks.Any(TaskOn);

        // ---------- Names for his reports, so somebody with the log, or the
        // chat window, can see what the world stopped him doing. ----------

        private static string ItemName(string prefab)
        {
            var p = prefab != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var it = p ? p.GetComponent<ItemDrop>() : null;
            // If the prefab can't be found, the raw prefab name is returned, or "?" when that is
            // null too.
            return it ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : prefab ?? "?";
        }

        /// <summary>
        /// Picks the article from the first letter only, so "Iron" gives "an Iron". An empty word
        /// gives "a ".
        /// </summary>
        private static string A(string word) => (word.Length > 0 && "AEIOUaeiou".IndexOf(word[0]) >= 0 ? "an " : "a ") + word;

        private static Category DropCategory(ItemDrop d)
        {
            var p = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(DropScan.Name(d)) : null;
            if (p == null) return null;
            // Some things go by what they *are* (a trophy by its head), so
            // classify the real stack, not the bare prefab.
            var data = d.m_itemData.Clone();
            data.m_dropPrefab = p;
            return ItemClassifier.Classify(data);
        }

        private static string LabelFor(string prefab)
        {
            var p = prefab != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // When the prefab is unknown, "its" stands in for the category name in the sentence.
            if (p == null) return "its";
            var data = p.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = p;
            return ItemClassifier.Classify(data).Name;
        }

        /// <summary>The reason there is no `prefab` anywhere, or null if there is one.</summary>
        private string NoneOf(SorterStation station, string prefab)
        {
            // Null means there is no gap to report: he carries some, a source exists, or a blocked
            // fetch has already been reported.
            if (CountCarried(prefab) > 0 || FindSource(station, prefab) != null) return null;
            if (FetchBlocked(prefab)) return null;   // said already, with the box named
            string what = ItemName(prefab);
            var open = SkippedSource(station, prefab);
            // A source that exists but is being skipped gets its own message; otherwise he says
            // none is in range.
            return open != null ? $"the {LabelFor(prefab)} chest with {what} is being skipped (it was open, or he couldn't get to it)"
                                : $"no {what} in the nest or {A(LabelFor(prefab))} chest in range";
        }

        /// <summary>
        /// Each thing is named by its Piece name when it has a Piece, otherwise by its object name.
        /// The names are localized, duplicates are dropped, and at most three are kept.
        /// </summary>
        private static string Names(IEnumerable<Component> things) =>
            string.Join(", ", things.Select(t => Localization.instance.Localize(t.GetComponent<Piece>() ? t.GetComponent<Piece>().m_name : t.name)).Distinct().Take(3).ToArray());
    }
}
