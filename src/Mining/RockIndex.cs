using System;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Worker;
using UnityEngine;

namespace GreydwarfSorter.Mining
{
    // Known mineable rocks, added as they appear; dead entries are pruned as
    // they are used.
    public static class RockIndex
    {
        private static readonly List<Component> _rocks = new List<Component>();

        public static void Add(MineRock r)
        {
            // Both the object's own prefab name and its root name are checked, since a rock may
            // sit under an excluded parent such as a spawner or fortress.
            if (!Excluded(Utils.GetPrefabName(r.gameObject)) &&
                !Excluded(r.transform.root.name) && !_rocks.Contains(r)) _rocks.Add(r);
        }
        public static void Add(MineRock5 r)
        {
            if (!Excluded(Utils.GetPrefabName(r.gameObject)) &&
                !Excluded(r.transform.root.name) && !_rocks.Contains(r)) _rocks.Add(r);
        }

        // Rock walls, ice walls, boulders: destructibles that give mined materials.
        public static void Add(Destructible d)
        {
            // Trees are destructible too, but those are chopped, not mined
            if (d.GetDestructibleType() == DestructibleType.Tree) return;
            string name = Utils.GetPrefabName(d.gameObject);
            // Stumps are left alone.
            if (Farming.TreeIndex.IsStump(name) || !RockLike(d, name)) return;
            // A destructible that yields no counted material is never indexed, even when it looks
            // rock-like.
            if (MaterialsOf(d).Count > 0 && !_rocks.Contains(d)) _rocks.Add(d);
        }

        // Rock-like: it turns into a mineable rock when destroyed, it drops Ice,
        // or its name says rock.
        private static bool RockLike(Destructible d, string name)
        {
            if (Excluded(name)) return false;
            GameObject spawn = d.m_spawnWhenDestroyed;
            // A destructible that becomes a MineRock or MineRock5 counts as a rock whatever its
            // name.
            if (spawn && (spawn.GetComponent<MineRock>() || spawn.GetComponent<MineRock5>())) return true;
            var dd = d.GetComponent<DropOnDestroyed>();
            if (dd && Drops(dd.m_dropWhenDestroyed).Contains("Ice")) return true;
            return name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Objects named like rocks that are not mineable
        public static bool Excluded(string name)
        {
            return new[] { "Spawner", "Nest", "Grave", "Fortress" }
                .Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool Known(Component r) { return _rocks.Contains(r); }

        public static List<Component> Rocks(Vector3 at, float radius)
        {
            // Destroyed Unity objects compare as null, so this drops rocks removed from the scene
            // before filtering.
            _rocks.RemoveAll(r => !r);
            // Entries whose ZNetView is missing or no longer valid stay in the list but are
            // skipped here.
            return _rocks.Where(r => Valid(r) && Vector3.Distance(r.transform.position, at) <= radius).ToList();
        }

        private static bool Valid(Component r)
        {
            ZNetView nv = r.GetComponent<ZNetView>();
            return nv && nv.IsValid();
        }

        // Items that count as another material for mining purposes.
        public static string GroupOf(string item)
        {
            return GroupOfItem.TryGetValue(item, out string g) ? g : item;
        }
        public static IEnumerable<string> Members(string group) { return Materials.Where(m => GroupOf(m) == group); }

        // Every material a rock in the game can drop, read once from the prefabs.
        private static HashSet<string> _materials;

        public static HashSet<string> Materials
        {
            get
            {
                // Built lazily on first read; until ZNetScene exists it returns a fresh empty set
                // each call and caches nothing, so an early caller gets no materials but a later
                // call still builds.
                if (_materials != null || !ZNetScene.instance) return _materials ?? new HashSet<string>();
                var found = new HashSet<string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (!prefab) continue;
                    var r = prefab.GetComponent<MineRock>();
                    var r5 = prefab.GetComponent<MineRock5>();
                    if (r) foreach (string d in Drops(r.m_dropItems))
                        if (!NotMined.Contains(d)) found.Add(d);
                    if (r5) foreach (string d in Drops(r5.m_dropItems))
                        if (!NotMined.Contains(d)) found.Add(d);
                    // Rock-like destructibles drop their material through DropOnDestroyed.
                    var dest = prefab.GetComponent<Destructible>();
                    var dod = prefab.GetComponent<DropOnDestroyed>();
                    if (dest && dod && dest.GetDestructibleType() != DestructibleType.Tree &&
                        !Farming.TreeIndex.IsStump(prefab.name) && RockLike(dest, prefab.name))
                        foreach (string d in Drops(dod.m_dropWhenDestroyed))
                            if (!NotMined.Contains(d)) found.Add(d);
                }
                // Flint is dropped here even if some prefab yields it, so the set only has it when
                // no code path adds it back; MaterialList still ranks it second should it appear.
                found.Remove("Flint");
                _materials = found;
                Plugin.Log.LogInfo("Mining materials: " + string.Join(", ",
                    found.OrderBy(m => m).ToArray()));
                return _materials;
            }
        }

        // Stone first, then Flint, then the rest by name.
        public static string[] MaterialList
        {
            get
            {
                int rank(string m) { return m == "Stone" ? 0 : m == "Flint" ? 1 : 2; }
                return Materials.Select(GroupOf).Distinct().OrderBy(rank).ThenBy(m => m).ToArray();
            }
        }

        // Only material items count as what a rock gives.
        private static IEnumerable<string> Drops(DropTable table)
        {
            if (table?.m_drops == null) yield break;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (!drop.m_item) continue;
                ItemDrop item = drop.m_item.GetComponent<ItemDrop>();
                if (item && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                    yield return drop.m_item.name;
            }
        }

        private static readonly HashSet<string> NotMined = new HashSet<string>
            { "Chitin", "LeatherScraps", "Frostwood", "WitheredBone", "Coal", "GoldOre" };

        private static readonly Dictionary<string, string> GroupOfItem = new Dictionary<string, string>
        {   { "IronScrap", "IronOre" }, { "Iron", "IronOre" }, { "CopperScrap", "CopperOre" },
        };

        private static readonly Dictionary<string, List<string>> _materialsOf
            = new Dictionary<string, List<string>>();

        public static List<string> MaterialsOf(Component rock)
        {
            if (!rock) return new List<string>();
            // MineRock5s are keyed by what they drop.
            string key = Utils.GetPrefabName(rock.gameObject);
            // Different MineRock5 objects share a prefab name but can drop different tables, so
            // the key includes the drop item names, e.g. "MineRock5:Stone,CopperOre".
            if (rock is MineRock5 m5) key = "MineRock5:" + string.Join(",",
                (m5.m_dropItems?.m_drops ?? new List<DropTable.DropData>()).Where(d => d.m_item).Select(d => d.m_item.name).ToArray());
            if (_materialsOf.TryGetValue(key, out var cached)) return cached;

            IEnumerable<string> drops = Enumerable.Empty<string>();
            if (rock is MineRock r)
                drops = Drops(r.m_dropItems);
            else if (rock is MineRock5 r5)
                drops = Drops(r5.m_dropItems);
            else if (rock is Destructible d)
            {
                // What it drops itself, plus what the rock it turns into drops.
                var dod = d.GetComponent<DropOnDestroyed>();
                if (dod) drops = Drops(dod.m_dropWhenDestroyed);
                GameObject spawn = d.m_spawnWhenDestroyed;
                if (spawn)
                {
                    var sr = spawn.GetComponent<MineRock>();
                    var sr5 = spawn.GetComponent<MineRock5>();
                    if (sr) drops = drops.Concat(Drops(sr.m_dropItems));
                    if (sr5) drops = drops.Concat(Drops(sr5.m_dropItems));
                }
            }
            // Only items in Materials count, so drops listed in NotMined, and Flint, are never
            // reported for a rock; grouped names are then merged, so IronScrap and Iron both yield
            // one "IronOre".
            var list = drops.Where(Materials.Contains).Select(GroupOf).Distinct().ToList();
            // Empty results are cached too, so a rock that gives nothing is not re-read on the
            // next call.
            _materialsOf[key] = list;
            if (list.Count > 0) Plugin.Log.LogInfo("Rock " + key + " gives " + string.Join(", ", list.ToArray()));
            return list;
        }

        // Aims at a rock's actual collider so the hit finds it: the nearest
        // remaining piece, preferring pieces that are not buried.
        public static bool Aim(Component rock, Vector3 from, HitData hit) { return Aim(rock, from, hit, out _); }
        public static bool Aim(Component rock, Vector3 from, HitData hit, out bool buried)
        {
            buried = false;
            var cols = new System.Collections.Generic.List<Collider>();
            if (rock is MineRock5 rock5 && rock5.m_hitAreas != null)
                cols.AddRange(rock5.m_hitAreas.Where(a => a != null && a.m_health > 0f && a.m_collider)
                    .Select(a => a.m_collider));
            else if (rock is MineRock plain && plain.m_hitAreas != null)
                cols.AddRange(plain.m_hitAreas.Where(c => c && c.gameObject.activeInHierarchy));
            else { hit.m_point = rock.transform.position + Vector3.up * 0.5f; return true; }
            // All pieces are destroyed or inactive: nothing to aim at.
            if (cols.Count == 0) return false;
            var standing = cols.Where(c => !Buried(c)).ToList();
            // Buried pieces are used only when every remaining piece is buried, and the out flag
            // reports that case.
            List<Collider> candidates = standing.Count > 0 ? standing : cols;
            buried = standing.Count == 0;
            Collider best = candidates.OrderBy(c => Vector3.Distance(Nearest(c, from), from)).First();
            hit.m_hitCollider = best; hit.m_point = Nearest(best, from);
            return true;
        }
        // ClosestPoint only works on convex mesh colliders; others use their bounds.
        private static Vector3 Nearest(Collider c, Vector3 from)
        {
            // Non-convex mesh colliders get the bounding box point, which can lie off the actual
            // surface.
            return c is MeshCollider mc && !mc.convex ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
        }

        // Buried when the top of the collider, at its centre and its corners,
        // is nowhere more than a little above the ground.
        public static bool Buried(Collider c)
        {
            Bounds b = c.bounds;
            float top = b.max.y;
            foreach (Vector3 p in new[] {
                b.center, new Vector3(b.min.x, top, b.min.z), new Vector3(b.min.x, top, b.max.z),
                new Vector3(b.max.x, top, b.min.z), new Vector3(b.max.x, top, b.max.z) })
            {
                // The centre point is lifted to the top as well, so all five samples are at the
                // collider's highest y.
                Vector3 at = new Vector3(p.x, top, p.z);
                // One sample more than 0.2 above the ground makes the collider count as standing.
                if (at.y > Placement.Ground(at) + 0.2f) return false;
            }
            return true;
        }
        private static void Consider(Collider c, Vector3 from, ref Collider best, ref float bestDist)
        {
            float d = Vector3.Distance(c.ClosestPoint(from), from);
            if (d < bestDist) { best = c; bestDist = d; }
        }

        // Whether any remaining piece of the rock is above ground.
        public static bool Showing(Component rock)
        {
            IEnumerable<Collider> cols;
            if (rock is MineRock5 r5 && r5.m_hitAreas != null)
                cols = r5.m_hitAreas.Where(a => a != null && a.m_health > 0f && a.m_collider)
                    .Select(a => a.m_collider);
            else if (rock is MineRock r && r.m_hitAreas != null)
                cols = r.m_hitAreas.Where(c => c && c.gameObject.activeInHierarchy);
            else return true;
            return cols.Any(c => !Buried(c));
        }

        // Where to dig for a buried rock: on the ground above the piece it would hit.
        public static Vector3 DigPoint(Component rock, Vector3 from)
        {
            var h = new HitData();
            // Falls back to the rock's position when aiming fails or picks no collider, as for
            // plain destructibles.
            Vector3 at = (Aim(rock, from, h) && h.m_hitCollider) ? h.m_hitCollider.bounds.center : rock.transform.position;
            at.y = Placement.Ground(at);
            return at;
        }

        // The game's dig effect, taken from the iron pickaxe's terrain hit.
        private static GameObject _digPrefab;
        private static ItemDrop.ItemData _pickaxe;
        public static void Dig(Vector3 at, Character by)
        {
            if (!_digPrefab && ObjectDB.instance)
            {
                GameObject pick = ObjectDB.instance.GetItemPrefab("PickaxeIron");
                _pickaxe = pick ? pick.GetComponent<ItemDrop>().m_itemData : null;
                // Stays null when the pickaxe prefab or its terrain effect is missing; then the
                // lookup runs again on every call and no dig happens.
                _digPrefab = _pickaxe?.m_shared.m_spawnOnHitTerrain;
            }
            if (_digPrefab) Attack.SpawnOnHitTerrain(at, _digPrefab, by, 0f, _pickaxe, null, false);
        }

        // Where to stand and swing: a dig point for a buried rock, the nearest
        // collider point on the ground for a destructible, otherwise the aimed point.
        public static Vector3 Approach(Component rock, Vector3 from)
        {
            var hit = new HitData();
            // Buried rocks are checked first, so a destructible is never approached at its
            // collider while buried.
            if (!Showing(rock)) return DigPoint(rock, from);
            if (!(rock is MineRock) && !(rock is MineRock5))
            {
                Vector3 at = rock.transform.position; float bestD = float.MaxValue;
                // Trigger and disabled colliders are skipped because the swing cannot hit them.
                foreach (Collider c in rock.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger) continue;
                    Vector3 p = c.bounds.ClosestPoint(from);
                    float d = Vector3.Distance(p, from);
                    if (d < bestD) { at = p; bestD = d; }
                }
                at.y = Placement.Ground(at);
                return at;
            }
            if (!Aim(rock, from, hit)) return rock.transform.position;
            return hit.m_point;
        }

        public static void Hit(Component rock, HitData hit)
        {
            if (rock is MineRock5 r5) r5.Damage(hit);
            else if (rock is MineRock r) r.Damage(hit);
            else if (rock is Destructible d) d.Damage(hit);
        }

        // How many pieces of a rock are left. A rock without pieces counts as one.
        public static int PiecesLeft(Component rock)
        {
            if (rock is MineRock5 r5 && r5.m_hitAreas != null)
                return r5.m_hitAreas.Count(a => a != null && a.m_health > 0f);
            if (rock is MineRock plain && plain.m_hitAreas != null)
                return plain.m_hitAreas.Count(c => c && c.gameObject.activeInHierarchy);
            // Destructibles and rocks without hit areas are treated as a single piece.
            return 1;
        }

        // Whether a giant rock (or black marble) encloses another rock in its bounds.
        public static bool Covers(Component outer, Component inner)
        {
            if (!outer || !inner || outer == inner) return false;
            string prefab = Utils.GetPrefabName(outer.transform.root.gameObject);
            // Name or root: variants are named either way.
            bool giant = prefab.StartsWith("giant_") || Utils.GetPrefabName(outer.gameObject).StartsWith("giant_") || MaterialsOf(outer).Contains("BlackMarble");
            if (!giant) return false;
            Bounds? b = null;
            foreach (Collider c in outer.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (b == null) b = c.bounds;
                else { Bounds bb = b.Value; bb.Encapsulate(c.bounds); b = bb; }
            }
            // Combined bounds of all solid colliders; only the inner rock's pivot must lie inside.
            return b != null && b.Value.Contains(inner.transform.position);
        }

        // A Destructible is a rock only if it is in our list.
        public static bool IsRock(Component c)
        {
            // A Destructible counts only when indexed, because trees and stumps share that type.
            return c is MineRock || c is MineRock5 || (c is Destructible d && _rocks.Contains(d));
        }
    }
}
