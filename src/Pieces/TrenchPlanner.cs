using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GreydwarfSorter.Pieces
{
    // Where the trench goes round a base. The footprints of the buildings are kept as a string
    // (keep), so a ring planned once is not lost when pieces go. What gets dug is a ring of cells:
    // Dig is the cell to dig, Inside the cell of the base nearest to it, where the spoil goes
    public static class TrenchPlanner
    {
        public struct Cell
        {
            public Vector3 Dig;
            public Vector3 Inside;
        }

        public const float Width = 2f;
        public const float BaseGap = 10f; // how close a piece must be to one of the base to join it

        // how far round the nest pieces are looked for
        public const float BaseSearch = 250f;

        /// <summary>The cells to dig, how many pieces the base has, and a word for what it read.
        /// Empty when there is nothing here to ring.</summary>
        public static List<Cell> Plan(Vector3 home, float offset, string kept,
            out int pieceCount, out string note, out string keep)
        {
            var ring = new List<Cell>();
            note = "no buildings";
            var found = new List<Piece>();
            // GetAllPiecesInRadius adds to the list passed in, so found starts empty and collects
            // every piece within BaseSearch of the nest.
            Piece.GetAllPiecesInRadius(home, BaseSearch, found);
            // only what players built, and only the run of it joined to the nest, not the nest itself
            List<Piece> local = found.Where(p => p && p.IsPlacedByPlayer() && p.transform.position != home).ToList();
            // The piece count in the result, and the note, are taken from the base joined to the
            // nest, not from everything within the search radius.
            List<Piece> pieces = BaseAround(home, local);
            pieceCount = pieces.Count;
            var inv = CultureInfo.InvariantCulture;
            // the footprints remembered from before stay, joined by those of the pieces found now
            var rects = new HashSet<string>((kept ?? "").Split(new[] { ';' },
                System.StringSplitOptions.RemoveEmptyEntries));
            // Each piece adds one rectangle, the union of its solid colliders. A piece with only
            // triggers or disabled colliders adds nothing.
            foreach (Piece piece in pieces)
            {
                List<Collider> cs = piece.GetComponentsInChildren<Collider>()
                    .Where(c => c && c.enabled && !c.isTrigger).ToList();
                if (cs.Count == 0) continue;
                Bounds b = cs[0].bounds;
                foreach (var c in cs) b.Encapsulate(c.bounds);
                // rounded out to half a metre: a wall moved a little is not a different base
                rects.Add(string.Join(",", new[] {
                    Mathf.Floor(b.min.x * 2) / 2, Mathf.Floor(b.min.z * 2) / 2,
                    Mathf.Ceil(b.max.x * 2) / 2, Mathf.Ceil(b.max.z * 2) / 2
                }.Select(f => f.ToString("0.0", inv)).ToArray()));
            }
            // Sorted, so the same set of footprints always gives the same keep string whatever
            // order the pieces came in.
            keep = string.Join(";", rects.OrderBy(r => r).ToArray());
            var boxes = new List<Bounds>();
            // Footprints are read back from the strings, so remembered ones and new ones count the
            // same. A malformed entry is skipped.
            foreach (string rect in rects)
            {
                string[] p = rect.Split(',');
                if (p.Length != 4) continue;
                var bb = new Bounds();
                // "0.0" with the invariant culture writes a dot as the decimal mark, so parsing
                // with the same culture reads it back on any locale.
                bb.SetMinMax(new Vector3(float.Parse(p[0], inv), 0, float.Parse(p[1], inv)),
                             new Vector3(float.Parse(p[2], inv), 1, float.Parse(p[3], inv)));
                boxes.Add(bb);
            }
            if (boxes.Count == 0) return ring;
            // With offset 4 the pad is 4 + 2 + 3 = 9 m, so a 20 m base gives a grid about 38 m
            // across.
            float pad = offset + Width + 3f; // the ring it digs, and the walk round it
            float x0 = boxes.Min(b => b.min.x) - pad, z0 = boxes.Min(b => b.min.z) - pad;
            int w = Mathf.CeilToInt(boxes.Max(b => b.max.x) + pad - x0);
            int h = Mathf.CeilToInt(boxes.Max(b => b.max.z) + pad - z0);
            // The note takes the pad off both sides. With w 38 and a pad of 9 it says 20 m. A
            // fractional pad is cut down to whole metres first.
            note = string.Format("the base {0} x {1} m", w - 2 * (int)pad, h - 2 * (int)pad);
            // a small base is named by what is on it
            if (pieces.Count <= 6)
                note += " (" + string.Join(", ", pieces.Select(
                    p => Utils.GetPrefabName(p.gameObject)).ToArray()) + ")";
            // This caps the grid at 640,000 cells. The product is taken as a long so a huge w * h
            // cannot overflow the check.
            if ((long)w * h > 800 * 800)
            {
                note = string.Format("the base is too big to plan ({0} x {1} m)", w, h);
                return ring;
            }
            // Cells are laid out column by column, with index x * h + z, and the 1 m grid starts
            // at (x0, z0).
            int cnt = w * h;
            var solid = new bool[cnt];
            foreach (Bounds b in boxes)
                for (int x = Mathf.FloorToInt(b.min.x - x0); x <= Mathf.FloorToInt(b.max.x - x0); x++)
                    for (int z = Mathf.FloorToInt(b.min.z - z0); z <= Mathf.FloorToInt(b.max.z - z0); z++)
                        if (x >= 0 && z >= 0 && x < w && z < h) solid[x * h + z] = true;
            int[] _;
            // dist is the distance in metres, in cell steps, from each cell to the nearest solid
            // cell.
            float[] dist = Chamfer(solid, w, h, out _);
            // the cells reached from the edge of the grid, 4-way, through cells further than
            // offset from any building
            var outside = new bool[cnt];
            var queue = new List<int>();
            for (int x = 0; x < w; x++) for (int z = 0; z < h; z++)
            {
                // Only cells on the grid's border seed the fill. The pad is wider than offset, so
                // border cells should be clear.
                if (x != 0 && z != 0 && x != w - 1 && z != h - 1) continue;
                int c = x * h + z;
                if (dist[c] > offset) { outside[c] = true; queue.Add(c); }
            }
            // The fill is depth-first with a list as a stack. Order does not matter for which
            // cells get marked.
            while (queue.Count > 0)
            {
                int c = queue[queue.Count - 1]; queue.RemoveAt(queue.Count - 1);
                int x = c / h, z = c % h;
                int[] nn = new[] { x > 0 ? c - h : -1, x < w - 1 ? c + h : -1,
                                   z > 0 ? c - 1 : -1, z < h - 1 ? c + 1 : -1 };
                foreach (int n in nn)
                    if (n >= 0 && !outside[n] && dist[n] > offset) { outside[n] = true; queue.Add(n); }
            }
            // the ring: the outside cells within 2 m of what the outside does not reach
            var isOut = outside.Select(o => !o).ToArray(); // the base and the ground round it
            int[] nearest;
            // A second pass gives, for each outside cell, its distance to the inner region and
            // which inner cell is nearest.
            float[] ground = Chamfer(isOut, w, h, out nearest);
            for (int x = 0; x < w; x++) for (int z = 0; z < h; z++)
            {
                int c = x * h + z;
                // The ring is the outside cells no more than 2 m, the trench Width, from the inner
                // region.
                if (isOut[c] || ground[c] > Width) continue;
                // the spoil goes on the nearest cell of the base side
                int ic = nearest[c];
                // Dig and Inside are cell centres at y 0. Height is left to the caller.
                ring.Add(new Cell { Dig = new Vector3(x0 + c / h + 0.5f, 0, z0 + c % h + 0.5f),
                                    Inside = new Vector3(x0 + ic / h + 0.5f, 0, z0 + ic % h + 0.5f) });
            }
            return ring;
        }

        /// <summary>The pieces joined to the nest. The set grows out from the pieces within
        /// BaseGap of the nest, piece to piece, while a piece is within BaseGap of one in it.</summary>
        static List<Piece> BaseAround(Vector3 home, List<Piece> all)
        {
            // Packs two ints into one key. The z is cast to uint so a negative z does not
            // sign-extend over x.
            long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
            // Buckets are BaseGap wide, so any piece within BaseGap of another lies in one of the
            // 3 x 3 buckets around it.
            int CellOf(float v) => Mathf.FloorToInt(v / BaseGap);
            var cells = new Dictionary<long, List<Piece>>();
            foreach (Piece p in all)
            {
                long k = Key(CellOf(p.transform.position.x), CellOf(p.transform.position.z));
                if (!cells.TryGetValue(k, out List<Piece> s)) cells[k] = s = new List<Piece>();
                s.Add(p);
            }
            // The seeds are pieces within BaseGap of the nest on the ground plane. If there are
            // none, the base is empty.
            var result = new HashSet<Piece>(all.Where(p => Utils.DistanceXZ(p.transform.position, home) <= BaseGap));
            var queue = new List<Piece>(result);
            while (queue.Count > 0)
            {
                Piece p = queue[queue.Count - 1];
                queue.RemoveAt(queue.Count - 1);
                int cx = CellOf(p.transform.position.x), cz = CellOf(p.transform.position.z);
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(Key(cx + dx, cz + dz), out List<Piece> s)) continue;
                    foreach (Piece q in s)
                    {
                        // The distance is checked again because a bucket neighbour can be up to
                        // about 2 * BaseGap away.
                        if (result.Contains(q) || Utils.DistanceXZ(q.transform.position, p.transform.position) > BaseGap) continue;
                        result.Add(q);
                        queue.Add(q);
                    }
                }
            }
            return result.ToList();
        }

        // Two-pass chamfer distance over the grid of 1 m cells: for each cell the distance to the
        // nearest set cell, and in nearest which cell that is
        static float[] Chamfer(bool[] src, int nx, int nz, out int[] nearest)
        {
            // The grid is indexed x * nz + z, the same layout Plan uses.
            int size = nx * nz;
            const float Inf = float.MaxValue;
            var dist = new float[size];
            nearest = new int[size];
            for (int c = 0; c < size; c++)
            {
                // Unset cells start at float.MaxValue. Relax skips them, so the infinity never has
                // a step added to it.
                dist[c] = src[c] ? 0 : Inf;
                nearest[c] = src[c] ? c : -1;
            }

            void Relax(int k, int j, float w, float[] dd, int[] nn)
            {
                // Ties keep the first value found. The nearest cell is handed on along the path.
                if (dd[j] != Inf && dd[j] + w < dd[k]) { dd[k] = dd[j] + w; nn[k] = nn[j]; }
            }
            // The forward pass looks back at the west, south and both back diagonals. The backward
            // pass covers the rest, and the two together give an approximate Euclidean distance.
            for (int x = 0; x < nx; x++)
                for (int z = 0; z < nz; z++)
                {
                    int c = x * nz + z;
                    if (x > 0) Relax(c, c - nz, 1f, dist, nearest);
                    if (z > 0) Relax(c, c - 1, 1f, dist, nearest);
                    // 1.41421 is roughly √2, the diagonal step across one cell.
                    if (x > 0 && z > 0) Relax(c, c - nz - 1, 1.41421f, dist, nearest);
                    if (x > 0 && z < nz - 1) Relax(c, c - nz + 1, 1.41421f, dist, nearest);
                }
            for (int x = nx - 1; x >= 0; x--)
                for (int z = nz - 1; z >= 0; z--)
                {
                    int c = x * nz + z;
                    if (x < nx - 1) Relax(c, c + nz, 1f, dist, nearest);
                    if (z < nz - 1) Relax(c, c + 1, 1f, dist, nearest);
                    if (x < nx - 1 && z < nz - 1) Relax(c, c + nz + 1, 1.41421f, dist, nearest);
                    if (x < nx - 1 && z > 0) Relax(c, c + nz - 1, 1.41421f, dist, nearest);
                }
            return dist;
        }
    }
}
