using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The free hoed ground round a nest, found a slice at a time so a wide range costs no one frame much.
namespace GreydwarfSorter.Farming
{
    public class SoilScan
    {
        // Cells lie on a fixed half-metre grid, so one spot is the same Vector3 in every pass and
        // can key a dictionary.
        const float Cell = 0.5f;
        const int CellsPerStep = 1000;

        // The last finished pass, plus what was harvested since.
        public List<Vector3> FreeCells { get; private set; } = new List<Vector3>();
        List<Vector3> _found = new List<Vector3>();
        Vector3 _center;
        float _radius;
        int _next;

        public void Step(Vector3 center, float radius)
        {
            // A moved nest or a new range starts the pass over.
            if (center != _center || radius != _radius)
            {
                _center = center;
                _radius = radius;
                _next = 0;
                _found.Clear();
            }
            // A cell free for the smallest crop is free: a bigger one finds out through HasSpace.
            Sapling smallest = CropBook.All?.OrderBy(s => s.GrowRadius).FirstOrDefault();
            if (smallest == null) return;
            int half = Mathf.CeilToInt(radius / Cell), side = 2 * half + 1;
            int x0 = Mathf.RoundToInt(center.x / Cell) - half, z0 = Mathf.RoundToInt(center.z / Cell) - half;
            for (int n = 0; n < CellsPerStep; n++, _next++)
            {
                if (_next == side * side)
                {
                    FreeCells = _found;
                    _found = new List<Vector3>();
                    _next = 0;
                    return;
                }
                var cell = new Vector3((x0 + _next % side) * Cell, center.y, (z0 + _next / side) * Cell);
                if (Utils.DistanceXZ(cell, center) > radius || !FarmIndex.Cultivated(cell)) continue;
                cell.y = ZoneSystem.instance.GetGroundHeight(cell);
                if (FarmIndex.HasSpace(smallest, cell)) _found.Add(cell);
            }
        }

        // A harvested spot is free again without waiting for the pass.
        public void MarkFree(Vector3 at)
        {
            var cell = new Vector3(Mathf.Round(at.x / Cell) * Cell, at.y, Mathf.Round(at.z / Cell) * Cell);
            cell.y = ZoneSystem.instance.GetGroundHeight(cell);
            if (!FreeCells.Contains(cell)) FreeCells.Add(cell);
        }
    }
}
