/*
 * Decides, for one bolt match at a time, whether placing it should be skipped because its final
 * origin is already taken. The checks run in a fixed order: within matchTol of an existing
 * fastener origin, then within matchTol of a bolt recorded through RecordPlaced, then
 * Program.IsPointNearExistingFastener over the boxes with coordTol. The caller must call
 * RecordPlaced after each successful placement, so that later matches in the same or a later
 * PlaceBolts call see it.
 */
using System;
using System.Collections.Generic;

namespace ICADAutoFasten
{
    /// <summary>
    /// Tells whether a bolt position is already held by an existing fastener (its origin within
    /// matchTol, or its box grown by coordTol) or by a bolt placed earlier in this run.
    /// </summary>
    public class PlacementDuplicateGuard
    {
        private readonly List<double[]> _positions;
        /// <summary>
        /// Indexed in step with _positions, so it must be at least as long; its entry is used only
        /// in the debug log line.
        /// </summary>
        private readonly List<string> _positionSources;
        private readonly List<dynamic> _bboxes;
        private readonly double _coordTol;
        private readonly double _matchTol;
        /// <summary>
        /// Holds copies of placed origins and only grows, for the whole life of the guard, so it
        /// carries over between PlaceBolts calls that share this instance.
        /// </summary>
        private readonly List<double[]> _placed = new List<double[]>();

        /// <summary>
        /// The lists are stored by reference, not copied, so later changes the caller makes to them
        /// are seen by ShouldSkip.
        /// </summary>
        public PlacementDuplicateGuard(List<double[]> positions, List<string> positionSources, List<dynamic> bboxes, double coordTol, double matchTol)
        {
            _positions = positions;
            _positionSources = positionSources;
            _bboxes = bboxes;
            _coordTol = coordTol;
            _matchTol = matchTol;
        }

        public bool ShouldSkip(BoltMatch match)
        {
            double[] pos = match.FinalOrigin;
            for (int i = 0; i < _positions.Count; i++)
            {
                double dist = Distance(pos, _positions[i]);
                // Inclusive test: with matchTol 2.0, an origin exactly 2.0 mm away still counts as
                // a duplicate.
                if (dist <= _matchTol)
                {
                    Console.WriteLine($"[DEBUG] duplicate guard: existing origin hit ({_positionSources[i]}), dist={dist:F3} mm");
                    return true;
                }
            }

            foreach (double[] placed in _placed)
            {
                if (Distance(pos, placed) <= _matchTol)
                {
                    Console.WriteLine("[DEBUG] duplicate guard: bolt already placed in this run");
                    return true;
                }
            }

            // The box test runs last, so a point that hits both an origin and a box is logged as
            // an origin hit.
            if (Program.IsPointNearExistingFastener(pos, _bboxes, _coordTol))
            {
                Console.WriteLine("[DEBUG] duplicate guard: inside an existing fastener's box (bboxFallback)");
                return true;
            }

            return false;
        }

        public void RecordPlaced(double[] position)
        {
            // Copies only x, y and z, so later edits to the caller's array don't move the recorded
            // point; a shorter array throws.
            _placed.Add(new[] { position[0], position[1], position[2] });
        }

        private static double Distance(double[] a, double[] b)
        {
            // Only the first three components are used; e.g. (20, 30, 20) against (20.5, 30, 20)
            // gives 0.5.
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
