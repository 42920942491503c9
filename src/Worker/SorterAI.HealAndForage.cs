/*
 * Runs the worker's heal visuals, his follow-mode events (dying with his player, portal travel,
 * being sent home, logout), foraging, a heat shield and livestock decisions. The heal effect list,
 * the forage food set and the heal trigger name are each worked out once and cached; the first two
 * are static and shared by every worker. Follow-mode requests go out as RPCs, and only the
 * object's owner acts on them. DecideHusbandry either collects offers and lets TakeBestJob choose,
 * or, when the station does not use scoring, walks a fixed order of jobs. Each Offer call comes
 * just after _offerTask is set to the matching WorkTask.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    public partial class SorterAI : BaseAI
    {
        // The effects a heal plays: the heal item's own, plus the shaman heal visuals the game has.
        private static EffectList HealEffects()
        {
            // The static cache is filled on the first call even when no heal item exists, so an
            // empty EffectList then stays cached for good.
            if (_healEffects != null) return _healEffects;
            _healEffects = new EffectList();
            var heal = HealItem();
            if (heal)
            {
                var shared = heal.m_itemData.m_shared;
                var lists = new List<EffectList> { shared.m_startEffect, shared.m_triggerEffect };
                // Reflection reads every EffectList field, public or not, on the attack and on the
                // attack status effect.
                foreach (var holder in new object[] { shared.m_attack, shared.m_attackStatusEffect })
                {
                    if (holder == null) continue;
                    foreach (var field in holder.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Fields whose name contains "hit" are skipped, so effects tied to hits
                        // are left out.
                        if (field.FieldType != typeof(EffectList) || field.Name.ToLower().Contains("hit"))
                            continue;
                        var list = field.GetValue(holder) as EffectList;
                        if (list != null) lists.Add(list);
                    }
                }
                // The lists are flattened into single entries, dropping null lists, null entries
                // and entries with no prefab.
                var effects = lists.Where(l => l != null && l.m_effectPrefabs != null)
                    .SelectMany(l => l.m_effectPrefabs)
                    .Where(e => e != null && e.m_prefab).ToList();
                // Registered prefabs count as shaman heal visuals when the name starts with "vfx"
                // or "fx" and also contains "heal" and either "shaman" or "greydwarf", ignoring
                // case.
                var shamanFx = ZNetScene.instance.m_prefabs.Where(p => p &&
                    (p.name.StartsWith("vfx") || p.name.StartsWith("fx")) &&
                    p.name.ToLower().Contains("heal") &&
                    (p.name.ToLower().Contains("shaman") || p.name.ToLower().Contains("greydwarf"))).ToList();
                // Diagnostic only: logs every prefab whose name contains "shaman", whether or not
                // it was picked.
                Plugin.Log.LogInfo("Heal: shaman effects in the game: " + string.Join(", ",
                    ZNetScene.instance.m_prefabs.Where(p => p && p.name.ToLower().Contains("shaman"))
                        .Select(p => p.name).ToArray()));
                // Each found prefab is added once, enabled, unless the item already uses it.
                foreach (var fx in shamanFx)
                    if (!effects.Any(e => e.m_prefab == fx))
                        effects.Add(new EffectList.EffectData { m_prefab = fx, m_enabled = true });
                _healEffects.m_effectPrefabs = effects.ToArray();
                Plugin.Log.LogInfo("Heal effects: " + string.Join(", ",
                    _healEffects.m_effectPrefabs.Select(e => e.m_prefab.name).ToArray()));
            }
            return _healEffects;
        }

        private void PlayHealAnimation()
        {
            // The choice is made once per worker; an empty string means no usable trigger was
            // found, and it is not looked up again.
            if (_healAnim == null)
            {
                var animator = GetComponentInChildren<Animator>();
                var triggers = animator
                    ? animator.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger)
                        .Select(p => p.name).ToList()
                    : new List<string>();
                // The heal item's attack animation wins if the animator has a trigger by that
                // name; otherwise the first trigger containing "heal", then one containing
                // "attack", else none. With triggers {"attack","stagger"} and an unmatched
                // animation, "attack" is used.
                var attack = HealItem() ? HealItem().m_itemData.m_shared.m_attack.m_attackAnimation : null;
                _healAnim = attack != null && triggers.Contains(attack)
                    ? attack
                    : triggers.FirstOrDefault(t => t.ToLower().Contains("heal")) ??
                      triggers.FirstOrDefault(t => t.ToLower().Contains("attack")) ?? "";
                Say("heal animation: '" + _healAnim + "' (his triggers: " + string.Join(", ", triggers.ToArray()) + ")");
            }
            if (_healAnim.Length > 0 && m_animator)
                m_animator.SetTrigger(_healAnim);
        }

        // A local, harmless copy of the shaman's heal burst: visuals only.
        private void ShowHealBurst()
        {
            var scene = ZNetScene.instance;
            if (!scene) return;
            // Prefab names containing "north" use the frozen burst when it exists; all others, and
            // a missing frozen prefab, fall back to shaman_heal_aoe.
            var burst = (Utils.GetPrefabName(gameObject).Contains("north")
                ? scene.GetPrefab("shaman_heal_aoe_frozen") : null) ?? scene.GetPrefab("shaman_heal_aoe");
            if (!burst) return;
            // The flag stops the copy's ZNetView from starting as a networked object, and finally
            // clears it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try
            {
                copy = Instantiate(burst, transform.position, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // Parts that deal area effects, destroy on a timer, sync position or collide are
            // removed, leaving only the visuals; ZNetViews go in a second pass.
            foreach (var part in copy.GetComponentsInChildren<Component>(true))
                if (part is Aoe || part is TimedDestruction || part is ZSyncTransform ||
                    part is Collider || part is Rigidbody)
                    DestroyImmediate(part);
            foreach (var view in copy.GetComponentsInChildren<ZNetView>(true))
                DestroyImmediate(view);
            // The local copy removes itself after 4 seconds.
            Destroy(copy, 4f);
        }

        public void RequestDieWithPlayer()
        {
            // ZNetView.InvokeRPC with no target goes to the object's owner, the only peer
            // RPC_FollowDie acts on.
            if (m_nview && m_nview.IsValid())
                m_nview.InvokeRPC(RpcFollowDie);
        }

        private void RPC_FollowDie(long sender)
        {
            // Non-owners ignore the request.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            var zdo = m_nview.GetZDO();
            var owner = zdo.GetLong(FollowKey, 0L);
            var name = GetComponent<Character>().GetHoverName();
            var tombstone = ZNetScene.instance.GetPrefab("Player_tombstone");
            // With items carried and a tombstone prefab found, everything moves into a new
            // tombstone named after him and tied to the followed player's id; otherwise DropAll
            // handles the backpack, including when it is empty.
            if (_carry.Inventory.NrOfItems() > 0 && tombstone)
            {
                var grave = Instantiate(tombstone, GetComponent<Character>().GetCenterPoint(), transform.rotation);
                grave.GetComponent<Container>().GetInventory().MoveAll(_carry.Inventory);
                grave.GetComponent<TombStone>().Setup(name, owner);
                // Save runs after MoveAll has emptied the carried inventory.
                _carry.Save();
            }
            else
            {
                _carry.DropAll();
            }
            GetComponent<Character>().m_deathEffects.Create(transform.position, transform.rotation,
                transform, 1f, -1, default(ZDOID));
            // A missing nest id reads as 0; the global key from DeadKey records this nest's worker
            // as dead.
            var nest = zdo.GetLong(Keys.NestId, 0L);
            if (ZoneSystem.instance)
                ZoneSystem.instance.SetGlobalKey(SorterStation.DeadKey(nest));
            Say(string.Format("died with his player at {0}", transform.position));
            LogProblem(string.Format("Died with his player at {0:0}, {1:0}: his things are in a tombstone named {2}",
                transform.position.x, transform.position.z, name));
            // The networked object is destroyed through ZNetScene, so it goes on every peer.
            ZNetScene.instance.Destroy(gameObject);
        }

        public void FollowThrough(Vector3 to)
        {
            if (!m_nview || !m_nview.IsValid()) return;
            // A non-owner loads the carried inventory before BlockedCarry is asked.
            if (!m_nview.IsOwner()) _carry.Load();
            // When something he carries blocks him, the local player is told and he stays put;
            // ownership is not claimed.
            if (BlockedCarry() != null)
            {
                NoteBlocked("through the portal with you");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    GetComponent<Character>().GetHoverName() + " can't come through: he carries " + BlockedCarry(),
                    0, null, false);
                return;
            }
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            // He lands 2 units from the exit in a random horizontal direction: an offset of (0.6,
            // 0.8) gives to + (1.2, 0, 1.6). A zero circle sample normalises to zero and lands him
            // on the point itself.
            var offset = UnityEngine.Random.insideUnitCircle.normalized * 2f;
            var landing = to + new Vector3(offset.x, 0f, offset.y);
            Carry(landing);
            StopMoving();
            ForgetPath();
            Say(string.Format("through the portal with his player, to {0}", to));
        }

        public void RequestSendHome()
        {
            if (m_nview && m_nview.IsValid())
                m_nview.InvokeRPC(RpcSendHome, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);
        }

        private void RPC_SendHome(long sender, long playerId)
        {
            // Acts only on the owner and only while Following.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !Following) return;
            var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == playerId);
            var name = GetComponent<Character>().GetHoverName();
            // When GoHome refuses, the player is told what blocks it and the follow flags stay as
            // they were.
            if (!GoHome("sent home"))
            {
                if (player)
                    SorterStation.TellPlayer(player, name + " can't go home carrying " + BlockedCarry() +
                        ": take it out of his backpack first");
                return;
            }
            // Follow is switched off and the wait-away flag set, so he waits at his nest.
            m_nview.GetZDO().Set(FollowOnKey, false);
            m_nview.GetZDO().Set(WaitAwayKey, true);
            if (player)
                SorterStation.TellPlayer(player, name + " has gone home, and waits for you at his nest");
        }

        public void HomeOnLogout()
        {
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !FollowingNow) return;
            // Unlike sending home, a failed GoHome is silent, and the wait-away flag is not set.
            if (!GoHome("his player left the game")) return;
            m_nview.GetZDO().Set(FollowOnKey, false);
            // The new position goes into the ZDO and is sent at once, so other peers see him home
            // after the player leaves.
            m_nview.GetZDO().SetPosition(transform.position);
            ZDOMan.instance?.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        private static HashSet<string> ForageFoods
        {
            get
            {
                // The set is rebuilt whenever its size differs from the station's list.
                if (_forageSet == null || _forageSet.Count != SorterStation.ForageFoods.Length)
                    return _forageSet = new HashSet<string>(SorterStation.ForageFoods);
                return _forageSet;
            }
        }

        private static string ForageItem(Pickable p)
        {
            // Returns the item prefab's name only for foods on the forage list; anything else
            // gives null.
            if (!p || !p.m_itemPrefab || !ForageFoods.Contains(p.m_itemPrefab.name)) return null;
            return p.m_itemPrefab.name;
        }

        // Wild forage in reach whose item the station still wants more of.
        private List<Pickable> Forageable(SorterStation station)
        {
            // Caches each item's want within this one call, so stock is counted once per item.
            var wanted = new Dictionary<string, bool>();
            // Keeps unpicked, not ignored pickables that are either not a grown crop or not on
            // cultivated ground.
            return FarmIndex.All(station.transform.position, Radius)
                .Where(p => !p.GetPicked() && !Ignored(p) &&
                    (CropBook.ByGrown(Utils.GetPrefabName(p.gameObject)) == null ||
                     !FarmIndex.Cultivated(p.transform.position)))
                .Where(p =>
                {
                    var item = ForageItem(p);
                    if (item == null) return false;
                    bool want;
                    if (!wanted.TryGetValue(item, out want))
                        wanted[item] = want = CountStock(station, item) + CountCarried(item) < station.ForageLimit(item);
                    return want;
                }).ToList();
        }

        private void OfferForage(SorterStation station)
        {
            // Needs the Foraging task and a free backpack slot.
            if (!TaskOn(WorkTask.Foraging) || !_carry.Inventory.HaveEmptySlot()) return;
            var found = Forageable(station);
            if (found.Count == 0) return;
            _offerTask = WorkTask.Foraging;
            var nearest = found.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).First();
            // Counts the pickables within 3 units of the nearest one, capped at ForagePerStop; the
            // value passed grows with it, 3 giving 2.0.
            var count = Mathf.Min(ForagePerStop, found.Count(p =>
                Vector3.Distance(p.transform.position, nearest.transform.position) <= 3f));
            Offer(string.Format("forage {0} {1}", count, ForageItem(nearest)), nearest.transform.position,
                0.5f + count * 0.5f, 0.8f, () =>
                {
                    SetState(State.Forage);
                    _forage = nearest;
                }, null);
        }

        private void DoForage()
        {
            var station = _station;
            if (!_forage || !station)
            {
                DecideNext();
                return;
            }
            // With no local player he waits 2 seconds and tries again.
            if (!Player.m_localPlayer)
            {
                _pauseUntil = Time.time + 2f;
                return;
            }
            // Falls back to the prefab's name, or an empty string, when the item is not on the
            // forage list.
            var item = ForageItem(_forage) ?? (_forage.m_itemPrefab ? _forage.m_itemPrefab.name : "");
            // With long reach the picks gather around the target; otherwise around where he
            // stands.
            var at = _longReach ? _forage.transform.position : transform.position;
            var picks = new List<Pickable> { _forage };
            // After the target, other wanted pickables of the same item within 3 units join,
            // nearest first, up to ForagePerStop in all.
            picks.AddRange(Forageable(station)
                .Where(p => p != _forage && ForageItem(p) == item &&
                    Vector3.Distance(p.transform.position, at) <= 3f)
                .OrderBy(p => Vector3.Distance(p.transform.position, at)));
            var picked = 0;
            foreach (var pick in picks.Take(ForagePerStop))
            {
                if (pick && pick.m_nview.IsValid() && !pick.GetPicked())
                {
                    pick.m_nview.InvokeRPC("RPC_Pick", 0);
                    picked++;
                }
            }
            Say(string.Format("foraged {0} {1}", picked, item));
            // When nothing could be picked, the target is ignored for 60 seconds and a new job is
            // chosen.
            if (picked == 0)
            {
                Ignore(_forage, 60f);
                DecideNext();
                return;
            }
            CountStat(station, SorterStation.Stat.Harvested, picked);
            StartPick(item, at, 0.6f, false, 5f);
        }

        // Shields him while he stands in lava heat, burning ground or hot ocean.
        private void UpdateHeatShield()
        {
            // Checks at most every half second, and only on the owner.
            if (Time.time < _nextHeatCheck || !m_character || !m_nview || !m_nview.IsOwner()) return;
            _nextHeatCheck = Time.time + 0.5f;
            // The shield effect is looked up once; effects with "Staff" in the name sort first,
            // and if none exists the check ends here every time.
            if (!_shieldLooked && ObjectDB.instance)
            {
                _shieldLooked = true;
                _shieldEffect = ObjectDB.instance.m_StatusEffects
                    .Where(s => s is SE_Shield)
                    .OrderBy(s => s.name.IndexOf("Staff", System.StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                    .FirstOrDefault();
                Plugin.Log.LogInfo("Heat shield effect: " + (_shieldEffect ? _shieldEffect.name : "none found"));
            }
            if (!_shieldEffect) return;
            var pos = transform.position;
            // Heat means lava proximity above 0.1, standing in a burning area, or being in water
            // where the Ashlands ocean gradient is positive.
            bool inHeat = m_character.m_lavaProximity > 0.1f ||
                EffectArea.IsPointInsideArea(pos, EffectArea.Type.Burning, 0.5f) ||
                m_character.InWater() && WorldGenerator.GetAshlandsOceanGradient(pos) > 0f;
            var effects = m_character.GetSEMan();
            var shielded = effects.HaveStatusEffect(_shieldEffect.NameHash());
            // The shield is added on entering heat and removed on leaving it; nothing changes
            // otherwise.
            if (inHeat && !shielded)
            {
                effects.AddStatusEffect(_shieldEffect.NameHash(), true, 0, 0f, -1);
                return;
            }
            if (!inHeat && shielded)
                effects.RemoveStatusEffect(_shieldEffect.NameHash(), true);
        }

        public Character AnimalTarget
        {
            get { return _animal; }
        }

        // Size of the laying flock among the livestock, pets aside.
        private int FlockSize(List<Tame> tames, out int adultHens, out string henKind)
        {
            // Pets are dropped from a new local list, so the caller's list is untouched.
            tames = tames.Where(t => !t.Pet).ToList();
            // The flock kind is that of the first adult egg layer found.
            var kind = tames.Where(t => !t.Young && Herd.LaysEggs(t.Character)).Select(t => t.Kind).FirstOrDefault();
            henKind = kind;
            // With 3 adult hens and 2 chicks of that kind, adultHens is 3 and 5 is returned; with
            // no adult layer, both counts are 0 and henKind is null.
            adultHens = kind == null ? 0 : tames.Count(t => t.Kind == kind && !t.Young);
            if (kind != null)
                return tames.Count(t => t.Kind == kind);
            return 0;
        }

        // Goes on feeding with what he carries while any hungry animal eats it.
        private bool HusbandryWithCarry(SorterStation station, List<Tame> tames)
        {
            if (_feeding)
            {
                // Only while already feeding: picks the nearest animal not handled recently that
                // needs food and eats something he carries; if none is left, feeding ends.
                var hungry = tames
                    .Where(t => !Recent(t.Character) && Herd.NeedsFood(t, tames) &&
                        Herd.Diet(t.Character).Any(f => CountCarried(f) > 0))
                    .OrderBy(t => Vector3.Distance(t.Character.transform.position, transform.position))
                    .FirstOrDefault();
                if (hungry != null)
                {
                    SetState(State.FeedAnimal);
                    _animal = hungry.Character;
                    return true;
                }
                _feeding = false;
            }
            return false;
        }

        private bool HusbandryJobs(SorterStation station, List<Tame> tames)
        {
            var victim = PickVictim(station, tames);
            if (victim)
            {
                SetState(State.Butcher);
                _animal = victim;
                return true;
            }
            return false;
        }

        private void UpdateIdleHusbandry(float dt, SorterStation station, bool tick)
        {
            IdleWander(dt, station);
            // Wandering runs every call; a decision comes only on a tick once IdleWait has passed
            // in this state.
            if (!tick || Time.time - _stateStart < IdleWait) return;
            DecideHusbandry(station);
        }

        private void DecideHusbandry(SorterStation station)
        {
            var center = station.transform.position;
            var radius = Radius;
            var tames = Herd.Around(center, radius);
            NoteHerd(tames);
            // Order: keep feeding with what he carries; on scoring stations, gather offers and
            // take the best or idle; otherwise plan if carrying anything, then feed, butcher,
            // collect the nearest pen drop, or idle.
            if (HusbandryWithCarry(station, tames)) return;
            if (station.UsesScoring)
            {
                OfferHusbandry(station, tames);
                OfferDelivery(station, null, 0f);
                if (!TakeBestJob())
                    SetState(State.Idle);
                return;
            }
            if (_carry.Inventory.NrOfItems() > 0)
            {
                SetState(State.Plan);
                return;
            }
            if (TryStartFeeding(station, tames)) return;
            if (HusbandryJobs(station, tames)) return;
            var drop = PenDrops(center, radius)
                .OrderBy(d => Vector3.Distance(d.transform.position, transform.position))
                .FirstOrDefault();
            if (drop)
            {
                SetState(State.Collect);
                _drop = drop;
                return;
            }
            SetState(State.Idle);
        }

        private void OfferHusbandry(SorterStation station, List<Tame> tames)
        {
            var center = station.transform.position;
            var radius = Radius;
            // Feeding and pickup offers need a free slot; butchering is offered either way.
            if (_carry.Inventory.HaveEmptySlot())
            {
                _offerTask = WorkTask.Feeding;
                var plan = PlanFeeding(station, tames);
                if (plan != null)
                    Offer(string.Format("feed {0} hungry ({1})", plan.Mouths, plan.Food),
                        plan.From.transform.position, 3f + plan.Mouths * 1.5f,
                        ModConfig.DepositSeconds.Value * 2f, () =>
                        {
                            StartFetch(plan.From, plan.Food, plan.Want);
                            _feeding = true;
                            // Records when this food was last chosen.
                            _foodUsedAt[plan.Food] = Time.time;
                        }, plan.Animals);

                _offerTask = WorkTask.PeltsAndMeat;
                var drops = PenDrops(center, radius);
                foreach (var drop in drops)
                {
                    // Sums the stacks of same-named drops within FarmScoopRadius, this drop
                    // included; 10 items give a value of 7.5, and anything over 40 is capped at
                    // 28.5.
                    var count = drops
                        .Where(o => Vector3.Distance(o.transform.position, drop.transform.position) <= FarmScoopRadius &&
                            Utils.GetPrefabName(o.gameObject) == DropScan.Name(drop))
                        .Sum(o => o.m_itemData.m_stack);
                    Offer(string.Format("pick up {0} {1}", count, DropScan.Name(drop)), drop.transform.position,
                        Mathf.Min(count, 40) * 0.7f + 0.5f, 0.5f, () =>
                        {
                            SetState(State.Collect);
                            _drop = drop;
                        }, null);
                }
            }
            _offerTask = WorkTask.Butchering;
            var victim = PickVictim(station, tames);
            if (victim)
                Offer("butcher " + Utils.GetPrefabName(victim.gameObject), victim.transform.position, 3f, 1.5f, () =>
                {
                    SetState(State.Butcher);
                    _animal = victim;
                }, null);
            // HerdStatus gets the victim, which may be null.
            HerdStatus(station, tames, victim);
        }
    }
}
