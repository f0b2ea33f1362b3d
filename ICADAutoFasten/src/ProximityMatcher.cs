/*
 * Pairs clearance holes with tap holes taken from two lists and works out where a bolt would sit
 * in each pair. MatchHoles first runs PrepareHoles once per list, which caches each hole's unit
 * axis and its one or two end points. Every cross pair then passes four filters: hole roles, axis
 * parallelism, lateral offset and the gap between the closest end points. DeterminePose then fills
 * the BoltMatch with the seat origin, direction and lengths. The surviving candidates are picked
 * greedily by smallest gap, so that each hole ends up in at most one match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICADAutoFasten
{
    public class ProximityMatcher
    {
        /// <summary>
        /// Largest allowed distance from the tap origin to the line through the clearance origin
        /// along the clearance ZVector.
        /// </summary>
        private readonly double _coordTol;
        /// <summary>
        /// Smallest allowed absolute cosine between the two unit axes; 0.95 accepts up to about 18
        /// degrees, whether the axes point the same way or opposite.
        /// </summary>
        private readonly double _angleTol;
        /// <summary>
        /// Largest allowed distance between the closest clearance end point and the closest tap end
        /// point.
        /// </summary>
        private readonly double _maxAxialDist;
        /// <summary>
        /// A through tap counts as thin plate when its depth is no more than its diameter times
        /// this factor.
        /// </summary>
        private readonly double _thinPlateThreshold;
        /// <summary>
        /// For taps that are not thin, the default thread engagement is the diameter times this
        /// ratio.
        /// </summary>
        private readonly double _standardThreadEngagementRatio;
        /// <summary>
        /// Length added to a thin through tap's depth to give its maximum engagement.
        /// </summary>
        private readonly double _thinPlateThroughExtraMm;

        public ProximityMatcher(
            double coordTol = 0.5,
            double angleTol = 0.95,
            double maxAxialDist = 1.0,
            double thinPlateThreshold = 0.5,
            double standardThreadEngagementRatio = 1.5,
            double thinPlateThroughExtraMm = 2.0)
        {
            _coordTol = coordTol;
            _angleTol = angleTol;
            _maxAxialDist = maxAxialDist;
            _thinPlateThreshold = thinPlateThreshold;
            _standardThreadEngagementRatio = standardThreadEngagementRatio;
            _thinPlateThroughExtraMm = thinPlateThroughExtraMm;
        }

        /// <summary>
        /// Either list may hold clearance or tap holes, because the roles are decided per pair; a
        /// null list gives no matches.
        /// </summary>
        public List<BoltMatch> MatchHoles(List<HoleData> holesA, List<HoleData> holesB)
        {
            var matches = new List<BoltMatch>();
            var candidates = new List<MatchCandidate>();

            var preparedA = PrepareHoles(holesA);
            var preparedB = PrepareHoles(holesB);

            foreach (var prepA in preparedA)
            {
                foreach (var prepB in preparedB)
                {
                    var hA = prepA.Hole;
                    var hB = prepB.Hole;

                    HoleData clearance = null;
                    HoleData tap = null;
                    PreparedHole preparedClearance = null;
                    PreparedHole preparedTap = null;

                    // Pairs where both holes are clearance holes, both are taps, or either is
                    // Unknown leave both variables null and are skipped below.
                    if (IsClearance(hA) && hB.Type == HoleType.Tap)
                    {
                        clearance = hA;
                        tap = hB;
                        preparedClearance = prepA;
                        preparedTap = prepB;
                    }
                    else if (hA.Type == HoleType.Tap && IsClearance(hB))
                    {
                        clearance = hB;
                        tap = hA;
                        preparedClearance = prepB;
                        preparedTap = prepA;
                    }

                    if (clearance == null || tap == null) continue;

                    // The absolute value lets antiparallel axes through, since the two holes are
                    // often modelled facing each other.
                    double dot = DotProduct(prepA.UnitAxis, prepB.UnitAxis);
                    if (Math.Abs(dot) < _angleTol) continue;

                    // Example: clearance origin (0,0,0) with axis (0,0,1) and tap origin
                    // (0.3,0.4,5) give a lateral distance of 0.5, which passes the default
                    // tolerance because the test is strictly greater-than.
                    double lateralDistance = LateralDistance(clearance.Origin, tap.Origin, clearance.ZVector);
                    if (lateralDistance > _coordTol) continue;

                    // Compares each clearance end with each tap end; it is null only when either
                    // hole has no valid points.
                    var closestPair = FindClosestPointPair(preparedClearance.Points, preparedTap.Points);
                    if (closestPair == null) continue;

                    var pClear = closestPair.Item1;
                    var pTap = closestPair.Item2;
                    double endDist = Math.Sqrt(DistSq(pClear, pTap));
                    // Example: a clearance bottom at z=10 and a tap entry at z=10.8 give a gap of
                    // 0.8, within the default 1.0.
                    if (endDist > _maxAxialDist) continue;

                    var match = new BoltMatch(clearance, tap);
                    // DeterminePose fills the match's geometry fields in place; a false result
                    // drops the pair.
                    if (!DeterminePose(match, preparedClearance, preparedTap)) continue;

                    candidates.Add(new MatchCandidate
                    {
                        Match = match,
                        EndpointGap = endDist,
                        LateralDistance = lateralDistance
                    });
                }
            }

            // Greedy one-to-one assignment: candidates are sorted by endpoint gap, with ties
            // broken by lateral distance, and the first candidate that claims a hole wins it.
            // Later candidates using either hole are skipped. OrderBy is stable, so exact ties
            // keep their loop order.
            var usedClearanceHoles = new HashSet<HoleData>();
            var usedTapHoles = new HashSet<HoleData>();
            foreach (var candidate in candidates
                .OrderBy(c => c.EndpointGap)
                .ThenBy(c => c.LateralDistance))
            {
                if (usedClearanceHoles.Contains(candidate.Match.ClearanceHole) ||
                    usedTapHoles.Contains(candidate.Match.TapHole))
                {
                    continue;
                }

                usedClearanceHoles.Add(candidate.Match.ClearanceHole);
                usedTapHoles.Add(candidate.Match.TapHole);
                matches.Add(candidate.Match);
            }

            return matches;
        }

        private bool IsClearance(HoleData h)
        {
            return h.Type == HoleType.Kiri || h.Type == HoleType.Zaguri || h.Type == HoleType.Sara;
        }

        /// <summary>
        /// The head point is the clearance end away from the tap, and the direction runs from the
        /// head to the matched end. The seat origin and the length figures follow from those two
        /// points. It returns false only when point data is missing.
        /// </summary>
        private bool DeterminePose(BoltMatch match, PreparedHole preparedClearance, PreparedHole preparedTap)
        {
            var clear = match.ClearanceHole;
            var tap = match.TapHole;

            double[] unitClearanceZ = preparedClearance.UnitAxis;
            double[] unitTapZ = preparedTap.UnitAxis;
            var clearancePoints = preparedClearance.Points;
            var tapPoints = preparedTap.Points;
            if (clearancePoints.Count == 0 || tapPoints.Count == 0)
            {
                return false;
            }

            var closestPair = FindClosestPointPair(clearancePoints, tapPoints);
            if (closestPair == null)
            {
                return false;
            }

            var pClear = closestPair.Item1;
            var pTap = closestPair.Item2;
            // Returns the clearance's other end point, or a point derived from its depth when the
            // hole has only one distinct point.
            var pHead = ResolveClearanceHeadPoint(clear, clearancePoints, pClear, unitClearanceZ);

            match.MatchedPoint = CopyPoint(pClear);
            match.ClearanceHeadPoint = CopyPoint(pHead);
            match.TapEntryPoint = CopyPoint(pTap);

            // Points from the head end through the clearance toward the tap; when the two points
            // coincide, Normalize falls back to +Z.
            var directedVec = new[] {
                pClear[0] - pHead[0],
                pClear[1] - pHead[1],
                pClear[2] - pHead[2]
            };
            double[] unitDirected = Normalize(directedVec);
            var finalZ = CopyPoint(unitDirected);

            // When the tap entry is off the clearance line measured across the tap axis, the tap
            // axis is used instead, flipped if needed so that it points from the head toward the
            // tap entry.
            bool hasLateralOffset = LateralDistance(pClear, pTap, unitTapZ) > 1e-6;
            if (hasLateralOffset)
            {
                finalZ = CopyPoint(unitTapZ);
                var clearanceToTap = new[] { pTap[0] - pHead[0], pTap[1] - pHead[1], pTap[2] - pHead[2] };
                if (DotProduct(finalZ, clearanceToTap) < 0)
                {
                    finalZ[0] *= -1.0; finalZ[1] *= -1.0; finalZ[2] *= -1.0;
                }
            }

            match.PlacementDirection = CopyPoint(finalZ);

            double[] finalOrigin;
            // A counterbored hole with a known entry edge center seats there; otherwise the head
            // is advanced by CounterboreDepth, which puts the origin at the head when that depth
            // is zero.
            if (clear.Type == HoleType.Zaguri && clear.EntryEdgeCenter != null)
            {
                finalOrigin = CopyPoint(clear.EntryEdgeCenter);
            }
            else
            {
                double effectiveDepth = clear.CounterboreDepth;
                finalOrigin = new[]{
                    pHead[0] + unitDirected[0] * effectiveDepth,
                    pHead[1] + unitDirected[1] * effectiveDepth,
                    pHead[2] + unitDirected[2] * effectiveDepth
                };
            }

            // Moves the origin onto the tap axis line, back from pTap by the entry extension plus
            // the tap's depth past pClear. Example: an extension of 8 and a signed depth of 0.5
            // put the origin 8.5 before pTap along finalZ.
            if (hasLateralOffset)
            {
                double entryExtension = Math.Sqrt(DistSq(finalOrigin, pClear));
                double signedTapDepth = Math.Max(0.0, DotProduct(finalZ,
                    new[] { pTap[0] - pClear[0], pTap[1] - pClear[1], pTap[2] - pClear[2] }));
                double requiredStartToEntryDistance = entryExtension + signedTapDepth;
                finalOrigin = new[]
                {
                    pTap[0] - finalZ[0] * requiredStartToEntryDistance,
                    pTap[1] - finalZ[1] * requiredStartToEntryDistance,
                    pTap[2] - finalZ[2] * requiredStartToEntryDistance
                };
            }

            // Copies element by element into the match's existing arrays rather than replacing
            // them.
            match.FinalOrigin[0] = finalOrigin[0];
            match.FinalOrigin[1] = finalOrigin[1];
            match.FinalOrigin[2] = finalOrigin[2];
            match.FinalZVector[0] = finalZ[0];
            match.FinalZVector[1] = finalZ[1];
            match.FinalZVector[2] = finalZ[2];

            double effectiveDrillDepth = Math.Sqrt(DistSq(pHead, pClear));
            // Falls back to a diameter of 6.0 when the tap diameter is not positive.
            double tapDiameter = tap.Diameter > 0.0 ? tap.Diameter : 6.0;
            double seatToTapEntryLength = Math.Sqrt(DistSq(finalOrigin, pTap));

            // Example: with diameter 6 and threshold 0.5, a through tap of depth 2 is thin, so its
            // max engagement is 2 + 2.0 = 4.
            bool isThinPlate = tap.IsThrough && tap.Depth > 0.0 && tap.Depth <= tapDiameter * _thinPlateThreshold;
            double thinPlateAdditionalLength = isThinPlate ? _thinPlateThroughExtraMm : 0.0;
            // An unknown depth gives infinity, so the Min below picks the default engagement.
            double knownHoleMaxEngagement = tap.Depth > 0.0
                ? tap.Depth + thinPlateAdditionalLength
                : double.PositiveInfinity;
            double defaultMaxEngagement = isThinPlate
                ? knownHoleMaxEngagement
                : tapDiameter * _standardThreadEngagementRatio;
            // Example: a tap that is not thin, with diameter 6 and depth 12, gives min(9, 12) = 9;
            // for a thin tap both values are equal.
            double targetThreadEngagement = Math.Min(defaultMaxEngagement, knownHoleMaxEngagement);

            match.EffectiveDrillDepth = effectiveDrillDepth;
            match.SeatToTapEntryLength = seatToTapEntryLength;
            match.TargetThreadEngagement = targetThreadEngagement;
            match.MaxThreadEngagement = knownHoleMaxEngagement;
            match.IsThinPlateThroughTap = isThinPlate;
            // Example: a seat-to-entry length of 10 plus an engagement of 9 gives 19; results are
            // never below 5.0.
            match.SuggestedLength = Math.Max(5.0, seatToTapEntryLength + targetThreadEngagement);

            return true;
        }

        /// <summary>
        /// A null list gives an empty result, and holes with no origin or axis are skipped. A
        /// negative depth is clamped to zero.
        /// </summary>
        private static List<PreparedHole> PrepareHoles(IEnumerable<HoleData> holes)
        {
            var prepared = new List<PreparedHole>();
            if (holes == null) return prepared;

            foreach (var hole in holes)
            {
                if (hole == null || hole.Origin == null || hole.ZVector == null) continue;

                var unitAxis = Normalize(hole.ZVector);
                double effectiveDepth = hole.Depth > 0 ? hole.Depth : 0.0;
                var farPoint = hole.BottomEdgeCenter ?? new[]{
                    hole.Origin[0] + unitAxis[0] * effectiveDepth,
                    hole.Origin[1] + unitAxis[1] * effectiveDepth,
                    hole.Origin[2] + unitAxis[2] * effectiveDepth
                };

                prepared.Add(new PreparedHole
                {
                    Hole = hole,
                    UnitAxis = unitAxis,
                    FarPoint = farPoint,
                    EntryPoint = hole.EntryEdgeCenter ?? hole.Origin,
                    Points = GetHolePoints(hole, unitAxis)
                });
            }

            return prepared;
        }

        /// <summary>
        /// The 1e-9 margin means a later pair replaces the current one only when its squared
        /// distance is smaller by more than 1e-9, so near-ties keep the earliest pair.
        /// </summary>
        private static Tuple<double[], double[]> FindClosestPointPair(List<double[]> clearancePoints, List<double[]> tapPoints)
        {
            Tuple<double[], double[]> closestPair = null;
            double minDist = double.PositiveInfinity;

            foreach (var clearancePoint in clearancePoints)
            {
                foreach (var tapPoint in tapPoints)
                {
                    double distSq = DistSq(clearancePoint, tapPoint);
                    if (distSq + 1e-9 >= minDist) continue;

                    minDist = distSq;
                    closestPair = Tuple.Create(clearancePoint, tapPoint);
                }
            }

            return closestPair;
        }

        private static double[] ResolveClearanceHeadPoint(
            HoleData clearance,
            List<double[]> clearancePoints,
            double[] matchedPoint,
            double[] unitClearanceZ)
        {
            // Points holds at most two distinct entries, so the first one that differs from the
            // matched point is the opposite end.
            foreach (var point in clearancePoints)
            {
                if (!PointsMatch(point, matchedPoint))
                {
                    return CopyPoint(point);
                }
            }

            // With a single point, the far end is rebuilt from the depth and the end that was not
            // matched is returned; otherwise it falls back to the origin.
            if (clearance.Depth > 0.0)
            {
                var far = new[]{
                    clearance.Origin[0] + unitClearanceZ[0] * clearance.Depth,
                    clearance.Origin[1] + unitClearanceZ[1] * clearance.Depth,
                    clearance.Origin[2] + unitClearanceZ[2] * clearance.Depth
                };

                if (PointsMatch(clearance.Origin, matchedPoint))
                {
                    return far;
                }

                if (PointsMatch(far, matchedPoint))
                {
                    return CopyPoint(clearance.Origin);
                }
            }

            return CopyPoint(clearance.Origin);
        }

        /// <summary>
        /// Returns the origin plus the bottom edge center, or else origin + axis × depth; a
        /// zero-depth hole with no bottom edge gives only the origin.
        /// </summary>
        private static List<double[]> GetHolePoints(HoleData hole, double[] unitAxis)
        {
            var points = new List<double[]>();
            AddDistinctPoint(points, hole?.Origin);

            if (hole != null)
            {
                if (hole.BottomEdgeCenter != null)
                {
                    AddDistinctPoint(points, hole.BottomEdgeCenter);
                }
                else if (hole.Depth > 0.0)
                {
                    var far = new[]{
                        hole.Origin[0] + unitAxis[0] * hole.Depth,
                        hole.Origin[1] + unitAxis[1] * hole.Depth,
                        hole.Origin[2] + unitAxis[2] * hole.Depth
                    };
                    AddDistinctPoint(points, far);
                }
            }

            return points;
        }

        private static void AddDistinctPoint(List<double[]> points, double[] point)
        {
            // Null or non-3D points are ignored, points within 1e-4 of one already stored are
            // dropped, and stored points are copies, so later edits to the hole's arrays do not
            // reach them.
            if (point == null || point.Length != 3) return;

            foreach (var existing in points)
            {
                if (PointsMatch(existing, point)) return;
            }

            points.Add(CopyPoint(point));
        }

        private static bool PointsMatch(double[] a, double[] b, double tol = 0.0001)
        {
            // Compares squared distance with the squared tolerance, so no square root is needed.
            return DistSq(a, b) <= tol * tol;
        }

        private static double[] CopyPoint(double[] p)
        {
            return new[] { p[0], p[1], p[2] };
        }

        private static double DistSq(double[] p1, double[] p2)
        {
            double dx = p1[0] - p2[0];
            double dy = p1[1] - p2[1];
            double dz = p1[2] - p2[2];
            return dx * dx + dy * dy + dz * dz;
        }

        private static double[] Normalize(double[] v)
        {
            double mag = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            // A near-zero vector is treated as the +Z axis instead of dividing by zero.
            if (mag < 1e-10) return new[] { 0.0, 0.0, 1.0 };
            return new[] { v[0] / mag, v[1] / mag, v[2] / mag };
        }

        private static double DotProduct(double[] v1, double[] v2)
        {
            return v1[0] * v2[0] + v1[1] * v2[1] + v1[2] * v2[2];
        }

        /// <summary>
        /// Removes the component along the axis and returns what remains: the distance from originB
        /// to the line through originA along that axis.
        /// </summary>
        private static double LateralDistance(double[] originA, double[] originB, double[] axis)
        {
            double dx = originB[0] - originA[0];
            double dy = originB[1] - originA[1];
            double dz = originB[2] - originA[2];

            double[] unitAxis = Normalize(axis);
            double axialComp = dx * unitAxis[0] + dy * unitAxis[1] + dz * unitAxis[2];

            double perpX = dx - axialComp * unitAxis[0];
            double perpY = dy - axialComp * unitAxis[1];
            double perpZ = dz - axialComp * unitAxis[2];

            return Math.Sqrt(perpX * perpX + perpY * perpY + perpZ * perpZ);
        }

        /// <summary>
        /// Holds a pair that passed every filter, together with the two sort keys used by the
        /// greedy pick.
        /// </summary>
        private sealed class MatchCandidate
        {
            public BoltMatch Match { get; set; }
            public double EndpointGap { get; set; }
            public double LateralDistance { get; set; }
        }

        /// <summary>
        /// Per-hole data computed once per MatchHoles call and reused in every pairing that hole
        /// takes part in.
        /// </summary>
        private sealed class PreparedHole
        {
            public HoleData Hole { get; set; }
            public double[] UnitAxis { get; set; }
            public double[] FarPoint { get; set; }
            public double[] EntryPoint { get; set; }
            public List<double[]> Points { get; set; }
        }
    }
}
