/*
 * Turns a CAD part, reached through dynamic calls, into a list of HoleData records. ExtractHoles
 * gathers the part's segments and asks sxnet for standard holes. It adds raw objects from the
 * part's other lists, then reads each candidate's coordinate system, through flag, name and
 * parameter list. Candidates whose rounded origin matches one already kept are dropped. Type comes
 * from name keywords, nominal size from an M-number pattern, and dimensions from configured
 * parameter aliases. When a name pre-pass finds Sara or Zaguri candidates, a diameter-bucketed
 * cache of circular edges is built into instance fields, which TryResolveEdgeCenters then
 * searches; each ExtractHoles call overwrites that cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ICADAutoFasten
{
    /// <summary>
    /// Holds the configuration plus the circle-edge cache shared between ExtractHoles and
    /// TryResolveEdgeCenters.
    /// </summary>
    public class HoleExtractor
    {
        /// <summary>
        /// May be null; every use goes through ?. with a fallback such as a 0.1 edge tolerance or a
        /// default HoleParamNames.
        /// </summary>
        private readonly BoltConfig _config;
        /// <summary>
        /// Circle edges from the latest extraction. It stays empty when no candidate is named as
        /// Sara or Zaguri, and GetCandidateEdgeGeoms then yields nothing.
        /// </summary>
        private List<CircleEdgeInfo> _cachedEdgeGeoms = new List<CircleEdgeInfo>();
        /// <summary>
        /// Same edges keyed by round(diameter / bucket width), built with the same eps that
        /// TryResolveEdgeCenters later passes to GetCandidateEdgeGeoms, so both sides compute
        /// matching keys.
        /// </summary>
        private Dictionary<int, List<CircleEdgeInfo>> _cachedEdgeGeomBuckets = new Dictionary<int, List<CircleEdgeInfo>>();

        public HoleExtractor(BoltConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// A null part gives an empty list. A failure in one candidate is caught and logged, so the
        /// other candidates are still processed, and holes come back in candidate order.
        /// </summary>
        public List<HoleData> ExtractHoles(dynamic part)
        {
            var results = new List<HoleData>();
            if (part == null)
            {
                return results;
            }

            // Mixes standard holes from getInfHoleList with unfiltered items from getInfAnasList,
            // getEntList and getChildList. The detail loop treats them all alike and skips any
            // item without a readable cs.
            var collectedHoleObjects = new List<object>();
            // These segments feed both getInfHoleList and, later, the edge cache.
            var segListForStatic = new List<sxnet.SxEntSeg>();
            // 製品ごとの重複を防ぐための HashSet
            var seenOriginsForPart = new HashSet<string>();

            var totalSw = Stopwatch.StartNew();
            var stageSw = Stopwatch.StartNew();
            Console.WriteLine("--- 穴情報抽出プロセス開始 ---");

            // TryGet swallows the binder exception that a missing member throws on a dynamic
            // target, so an absent method simply reads as null.
            void Collect(dynamic target, string label)
            {
                if (target == null) return;

                // 1. 標準形状(SxEntSeg)を収集
                if (target is sxnet.SxEntSeg seg)
                    segListForStatic.Add(seg);

                // The three list getters are tried in order; the first one that returns non-null
                // is used.
                var inf = TryGet(() => target.getInfSegList(), null);
                if (inf == null)
                    inf = TryGet(() => target.getEntSegList(), null);
                if (inf == null)
                    inf = TryGet(() => target.getSegList(), null);

                if (inf != null)
                {
                    foreach (var item in inf)
                        if (item is sxnet.SxEntSeg s)
                            segListForStatic.Add(s);
                }

                // 2. エンティティ一覧からもセグメントを収集
                var entList = TryGet(() => target.getEntList(), null);
                if (entList != null)
                {
                    foreach (var item in entList)
                        if (item is sxnet.SxEntSeg s)
                            segListForStatic.Add(s);
                }
            }

            Collect(part, "PartLevel");
            Console.WriteLine($"  [TIME] segment collect: {stageSw.ElapsedMilliseconds} ms");
            Console.WriteLine($"  収集済みセグメント数: {segListForStatic.Count}");

            // getInfHoleList takes all segments in one batch and returns an array of arrays, which
            // is flattened here; null inner arrays are skipped.
            if (segListForStatic.Count > 0)
            {
                var jisSw = Stopwatch.StartNew();
                try
                {
                    // Any exception is logged and swallowed, so the candidate stage still runs
                    // without standard holes.
                    var jisHoles = sxnet.SxEntSeg.getInfHoleList(segListForStatic.ToArray());
                    if (jisHoles != null)
                    {
                        int count = 0;
                        foreach (var holeArray in jisHoles)
                        {
                            if (holeArray != null)
                            {
                                foreach (var h in holeArray)
                                {
                                    collectedHoleObjects.Add(h);
                                    count++;
                                }
                            }
                        }
                        if (count > 0) Console.WriteLine($"  [JIS-Holes] {count} 個の標準穴を検出。");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  [JIS-Holes] エラー: {ex.Message}");
                }
                Console.WriteLine($"  [TIME] getInfHoleList: {jisSw.ElapsedMilliseconds} ms");
            }

            // Restarted so the candidate timing below excludes the segment stage.
            stageSw.Restart();
            // Unlike Collect, this adds every item of each list without a type filter. TryGet
            // without a default yields null when a getter is missing.
            void CollectCandidates(dynamic target, string label)
            {
                if (target == null) return;

                var infAnas = TryGet(() => target.getInfAnasList());
                if (infAnas != null)
                    foreach (var item in infAnas) collectedHoleObjects.Add(item);

                var entList = TryGet(() => target.getEntList());
                if (entList != null)
                    foreach (var item in entList) collectedHoleObjects.Add(item);

                var childList = TryGet(() => target.getChildList());
                if (childList != null)
                    foreach (var item in childList) collectedHoleObjects.Add(item);
            }

            CollectCandidates(part, "PartLevel");
            Console.WriteLine($"  [TIME] candidate collect: {stageSw.ElapsedMilliseconds} ms");

            // With no candidates there is nothing to analyse, so the empty list is returned.
            if (collectedHoleObjects.Count == 0)
            {
                Console.WriteLine("警告: 候補オブジェクトが1つも見つかりませんでした。");
                return results;
            }

            Console.WriteLine($"{collectedHoleObjects.Count} 個の候補を詳細解析中...");

            // A name-only pre-pass with diameter 0. The costly getEdgeList and getGeom enumeration
            // runs only when some candidate already classifies as Sara or Zaguri.
            var preciseEdgeCenterRequirement = AnalyzePreciseEdgeCenterRequirement(collectedHoleObjects);
            if (preciseEdgeCenterRequirement.Needed)
            {
                Console.WriteLine($"  [INFO] edge cache reason: Sara={preciseEdgeCenterRequirement.SaraCount}, " +
                    $"Zaguri={preciseEdgeCenterRequirement.ZaguriCount}");
                var edgeCacheStage = Stopwatch.StartNew();
                _cachedEdgeGeoms = BuildEdgeGeomCache(segListForStatic.ToArray());
                // Uses the same fallback eps of 0.1 as TryResolveEdgeCenters, so the bucket widths
                // agree.
                _cachedEdgeGeomBuckets = BuildEdgeGeomBuckets(_cachedEdgeGeoms, _config?.EdgeMatchEps ?? 0.1);
                Console.WriteLine($"  [TIME] edge cache build: {edgeCacheStage.ElapsedMilliseconds} ms");
                Console.WriteLine($"  円エッジキャッシュ: {_cachedEdgeGeoms.Count} 件");
            }
            else
            {
                // Reset here so edges from an earlier part are never matched against this part's
                // holes.
                _cachedEdgeGeoms = new List<CircleEdgeInfo>();
                _cachedEdgeGeomBuckets = new Dictionary<int, List<CircleEdgeInfo>>();
                Console.WriteLine("  [INFO] edge cache reason: Sara=0, Zaguri=0");
                Console.WriteLine("  [TIME] edge cache build: 0 ms");
                Console.WriteLine("  円エッジキャッシュ: 0 件 (skipped)");
            }

            var detailAnalysisSw = Stopwatch.StartNew();
            // Each candidate sits in its own try; an exception logs the message and moves to the
            // next candidate.
            foreach (dynamic h in collectedHoleObjects)
            {
                try
                {
                    string name = TryGet(() => (string)h.name, "none");
                    string detailName = TryGet(() => (string)h.detail_name, "");
                    string combinedName = (name + " " + detailName).Trim();

                    // The part's ID and name are re-read for every candidate; a failed read gives
                    // 0 and "Unknown".
                    var hole = new HoleData
                    {
                        PartId = TryGet(() => (long)part.ID),
                        PartName = TryGet(() => (string)part.name, "Unknown")
                    };

                    // Skipped here, before the origin key is recorded, so this candidate blocks
                    // nothing later.
                    var cs = TryGet(() => h.cs);
                    if (cs == null) continue;

                    // If org or zvec is missing, Origin or ZVector keep whatever HoleData starts
                    // with.
                    var org = TryGet(() => cs.org);
                    if (org != null)
                    {
                        hole.Origin[0] = TryGet(() => (double)org.x);
                        hole.Origin[1] = TryGet(() => (double)org.y);
                        hole.Origin[2] = TryGet(() => (double)org.z);
                    }

                    var zVec = TryGet(() => cs.zvec);
                    if (zVec != null)
                    {
                        hole.ZVector[0] = TryGet(() => (double)zVec.x);
                        hole.ZVector[1] = TryGet(() => (double)zVec.y);
                        hole.ZVector[2] = TryGet(() => (double)zVec.z);
                    }

                    // Accepts bool or int (nonzero means through); any other type leaves IsThrough
                    // unchanged.
                    var penetrate = TryGet(() => h.penetrate);
                    if (penetrate != null)
                    {
                        if (penetrate is bool bVal)
                            hole.IsThrough = bVal;
                        else if (penetrate is int iVal)
                            hole.IsThrough = iVal != 0;
                    }

                    // --- 重複チェック ---
                    string originKey = $"{hole.Origin[0]:F3}_{hole.Origin[1]:F3}_{hole.Origin[2]:F3}";
                    // The key rounds each coordinate to three decimals, so (10.0004, 5, 0) and
                    // (10.0001, 5, 0) both give "10.000_5.000_0.000" and only the first is kept.
                    // The key is added only when a hole is accepted, so a rejected candidate never
                    // hides a later one at the same spot.
                    if (seenOriginsForPart.Contains(originKey)) continue;

                    // detail_name is preferred. ExtractNominalSize returns null on no match, which
                    // triggers the combined-name retry.
                    hole.NominalSize = ExtractNominalSize(detailName);
                    if (string.IsNullOrEmpty(hole.NominalSize))
                        hole.NominalSize = ExtractNominalSize(combinedName);
                    // First pass with diameter 0, so the parameter aliases below are chosen by the
                    // name-based type.
                    hole.Type = DetermineHoleType(combinedName, hole.NominalSize, 0.0);

                    var paramList = TryGet(() => h.param_list);
                    if (paramList != null)
                    {
                        // Per-type alias lists come from config, or from a default HoleParamNames
                        // when config or HoleParams is null.
                        var hp = _config?.HoleParams?.GetForType(hole.Type) ?? new HoleParamNames();

                        foreach (var param in paramList)
                        {
                            string pName = TryGet(() => (string)param.pname_raw, "");
                            // A value that cannot convert to double becomes 0.0.
                            double pVal = TryGet<dynamic>(() => Convert.ToDouble(param.value), 0.0);

                            // The else-if chain gives each parameter at most one field, so the
                            // first alias list containing the name wins. A later parameter with
                            // the same name overwrites an earlier value. Matching is exact and
                            // case-sensitive.
                            if (IsMatch(hp.Diameter, pName)) hole.Diameter = pVal;
                            else if (IsMatch(hp.Depth, pName)) hole.Depth = pVal;
                            else if (IsMatch(hp.CounterboreDiameter, pName)) hole.CounterboreDiameter = pVal;
                            else if (IsMatch(hp.CounterboreDepth, pName)) hole.CounterboreDepth = pVal;
                            else if (IsMatch(hp.CountersinkDiameter, pName)) hole.CountersinkDiameter = pVal;
                            else if (IsMatch(hp.CountersinkDepth, pName)) hole.CountersinkDepth = pVal;
                            else if (IsMatch(hp.PilotDiameter, pName)) hole.PilotDiameter = pVal;
                            else if (IsMatch(hp.PilotDepth, pName)) hole.PilotDepth = pVal;
                        }
                    }

                    // The name is unchanged, so this re-check only matters once a positive
                    // diameter is known. It turns Unknown into Kiri, and a Kiri result stays Kiri.
                    if (hole.Type == HoleType.Unknown || hole.Type == HoleType.Kiri)
                        hole.Type = DetermineHoleType(combinedName, hole.NominalSize, hole.Diameter);

                    // An unclassified candidate is kept as Kiri only if a nominal size was found;
                    // otherwise it is dropped.
                    if (hole.Type == HoleType.Unknown)
                    {
                        if (!string.IsNullOrEmpty(hole.NominalSize))
                            hole.Type = HoleType.Kiri;
                        else
                            continue;
                    }

                    // The size is derived from the diameter, with taps going through their own
                    // resolver. With no config the size stays null.
                    if (string.IsNullOrEmpty(hole.NominalSize) && hole.Diameter > 0)
                    {
                        hole.NominalSize = (hole.Type == HoleType.Tap)
                            ? _config?.ResolveTapSizeFromDiameter(hole.Diameter)
                            : _config?.ResolveSizeFromDiameter(hole.Diameter);
                    }

                    // Needs a positive Diameter; otherwise TryResolveEdgeCenters returns without
                    // setting centers.
                    if (hole.Type == HoleType.Sara || hole.Type == HoleType.Zaguri)
                        TryResolveEdgeCenters(hole);

                    seenOriginsForPart.Add(originKey);
                    results.Add(hole);
                    Console.WriteLine($"  [OK] 穴を抽出: {hole.Type}, Size={hole.NominalSize}, " +
                        $"Pos=({hole.Origin[0]:F1}, {hole.Origin[1]:F1}, {hole.Origin[2]:F1}), " +
                        $"Entry={FormatPt(hole.EntryEdgeCenter)}, Bottom={FormatPt(hole.BottomEdgeCenter)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  [Error] 個別解析失敗: {ex.Message}");
                }
            }
            // Declared after the loop; a local function is still callable from the earlier code.
            // It makes an ordinal, exact comparison against each alias.
            bool IsMatch(List<string> list, string target) => list.Exists(alias => string.Equals(alias, target, StringComparison.Ordinal));
            Console.WriteLine($"  [TIME] detail analysis loop: {detailAnalysisSw.ElapsedMilliseconds} ms");
            Console.WriteLine($"  [TIME] hole extraction total(inner): {totalSw.ElapsedMilliseconds} ms");

            return results;
        }

        /// <summary>
        /// Repeats the first classification step from ExtractHoles, using name and size only, and
        /// counts the Sara and Zaguri hits. A null sequence counts as empty.
        /// </summary>
        private PreciseEdgeCenterRequirement AnalyzePreciseEdgeCenterRequirement(IEnumerable<object> holeObjects)
        {
            var stats = new PreciseEdgeCenterRequirement();

            foreach (dynamic holeObject in holeObjects ?? Array.Empty<object>())
            {
                string name = TryGet(() => (string)holeObject.name, "none");
                string detailName = TryGet(() => (string)holeObject.detail_name, "");
                string combinedName = (name + " " + detailName).Trim();
                // Uses ?? because ExtractNominalSize signals no match with null.
                string nominalSize = ExtractNominalSize(detailName) ?? ExtractNominalSize(combinedName);
                var holeType = DetermineHoleType(combinedName, nominalSize, 0.0);

                // DetermineHoleType checks Tap first, so a name with both タップ and ザグリ counts as
                // Tap and is not counted here.
                if (holeType == HoleType.Sara)
                {
                    stats.SaraCount++;
                    stats.Needed = true;
                    continue;
                }

                if (holeType == HoleType.Zaguri)
                {
                    stats.ZaguriCount++;
                    stats.Needed = true;
                }
            }

            return stats;
        }

        /// <summary>
        /// Fetches edges for all segments in one getEdgeList call, then geometry per segment batch
        /// with getGeomList. It falls back to per-edge getGeom when a batch fails or returns too
        /// few entries. Only Circle or Arc geometry with a positive radius and a readable cp is
        /// cached. FaceNormal is always set to null.
        /// </summary>
        private static List<CircleEdgeInfo> BuildEdgeGeomCache(sxnet.SxEntSeg[] segments)
        {
            var cache = new List<CircleEdgeInfo>();
            if (segments == null || segments.Length == 0) return cache;

            var edgeCacheTotalSw = Stopwatch.StartNew();
            sxnet.SxEdge[][] allEdges = null;
            try
            {
                allEdges = sxnet.SxEntSeg.getEdgeList(segments);
            }
            catch (Exception ex)
            {
                Console.WriteLine("  [WARN] SxEntSeg.getEdgeList failed: " + ex.Message);
            }
            long getEdgeListMs = edgeCacheTotalSw.ElapsedMilliseconds;
            // If getEdgeList fails, the cache is empty and no hole gets edge centers.
            if (allEdges == null) return cache;

            long getGeomListMs = 0;
            long getGeomFallbackMs = 0;
            long centerCalcMs = 0;
            int totalEdges = 0;
            int totalCircles = 0;
            int getGeomBatchCount = 0;
            int getGeomFallbackEdgeCount = 0;
            long maxGeomFallbackCallMs = 0;
            int maxGeomFallbackEdgeIndex = -1;
            foreach (var edgeArray in allEdges)
            {
                if (edgeArray == null) continue;

                sxnet.SxGeom[] geomArray = null;
                var getGeomListSw = Stopwatch.StartNew();
                try
                {
                    geomArray = sxnet.SxEdge.getGeomList(edgeArray);
                }
                catch
                {
                    geomArray = null;
                }
                getGeomListMs += getGeomListSw.ElapsedMilliseconds;
                getGeomBatchCount++;

                for (int i = 0; i < edgeArray.Length; i++)
                {
                    totalEdges++;
                    try
                    {
                        dynamic geom = null;
                        // Assumes geomArray[i] belongs to edgeArray[i]; any index past the batch
                        // result goes through the fallback.
                        if (geomArray != null && i < geomArray.Length)
                        {
                            geom = geomArray[i];
                        }
                        else
                        {
                            var getGeomFallbackSw = Stopwatch.StartNew();
                            geom = TryGet(() => edgeArray[i].getGeom(), null);
                            long fallbackMs = getGeomFallbackSw.ElapsedMilliseconds;
                            getGeomFallbackMs += fallbackMs;
                            getGeomFallbackEdgeCount++;
                            if (fallbackMs > maxGeomFallbackCallMs)
                            {
                                maxGeomFallbackCallMs = fallbackMs;
                                // Records the running edge count across all batches, counted from
                                // 1, not the index i within the batch.
                                maxGeomFallbackEdgeIndex = totalEdges;
                            }
                        }
                        if (geom == null) continue;

                        string typeName = TryGet<dynamic>(() => geom.GetType().Name, "");
                        // Matches on the runtime class name, so arcs are kept too and are cached
                        // with their radius like full circles.
                        if (!typeName.Contains("Circle") && !typeName.Contains("Arc")) continue;

                        totalCircles++;
                        // The -1 default makes an unreadable radius fail the positive check below.
                        double radius = TryGet(() => (double)geom.radius, -1.0);
                        if (radius <= 0) continue;

                        var centerCalcSw = Stopwatch.StartNew();
                        dynamic cpFromGeom = TryGet(() => geom.cp);
                        centerCalcMs += centerCalcSw.ElapsedMilliseconds;
                        if (cpFromGeom == null) continue;

                        // A coordinate that cannot be read becomes 0.0 instead of rejecting the
                        // edge.
                        double[] center = new[]
                        {
                            TryGet(() => (double)cpFromGeom.x, 0.0),
                            TryGet(() => (double)cpFromGeom.y, 0.0),
                            TryGet(() => (double)cpFromGeom.z, 0.0)
                        };

                        cache.Add(new CircleEdgeInfo
                        {
                            Radius = radius,
                            Center = center,
                            FaceNormal = null
                        });
                    }
                    catch { }
                }
            }
            Console.WriteLine($"  [TIME] edge cache detail: getEdgeList={getEdgeListMs} ms, " +
                $"getGeomList={getGeomListMs} ms ({getGeomBatchCount} batches), " +
                $"getGeomFallback={getGeomFallbackMs} ms ({getGeomFallbackEdgeCount} edges), " +
                $"edges={totalEdges}, circles={totalCircles}, " +
                $"maxGeomFallback={maxGeomFallbackCallMs} ms (edge#{maxGeomFallbackEdgeIndex}), " +
                $"center={centerCalcMs} ms");
            return cache;
        }

        /// <summary>
        /// Example with eps 0.1: radius 4.5 gives diameter 9.0, and 9.0 / 0.1 rounds to key 90.
        /// </summary>
        private static Dictionary<int, List<CircleEdgeInfo>> BuildEdgeGeomBuckets(List<CircleEdgeInfo> edgeCache, double eps)
        {
            var buckets = new Dictionary<int, List<CircleEdgeInfo>>();
            double bucketWidth = GetEdgeBucketWidth(eps);
            foreach (var edge in edgeCache)
            {
                int key = GetEdgeBucketKey(edge.Radius * 2.0, bucketWidth);
                if (!buckets.TryGetValue(key, out var list))
                {
                    list = new List<CircleEdgeInfo>();
                    buckets[key] = list;
                }
                list.Add(edge);
            }
            return buckets;
        }

        /// <summary>
        /// Reads the target's bucket and both neighbours, so a diameter within eps that rounds into
        /// an adjacent key is still seen. With eps 0.1, target 9.04 has key 90 and edge diameter
        /// 9.13 has key 91, which is included. Falls back to the full list when there are no
        /// buckets or no hits; the caller applies the exact eps test.
        /// </summary>
        private IEnumerable<CircleEdgeInfo> GetCandidateEdgeGeoms(double targetDia, double eps)
        {
            if (_cachedEdgeGeoms.Count == 0 || targetDia <= 0)
                return Array.Empty<CircleEdgeInfo>();

            if (_cachedEdgeGeomBuckets == null || _cachedEdgeGeomBuckets.Count == 0)
                return _cachedEdgeGeoms;

            double bucketWidth = GetEdgeBucketWidth(eps);
            int centerKey = GetEdgeBucketKey(targetDia, bucketWidth);
            var candidates = new List<CircleEdgeInfo>();
            for (int key = centerKey - 1; key <= centerKey + 1; key++)
            {
                if (_cachedEdgeGeomBuckets.TryGetValue(key, out var list))
                    candidates.AddRange(list);
            }

            return candidates.Count > 0 ? candidates : _cachedEdgeGeoms;
        }

        /// <summary>
        /// The floor of 0.0001 keeps a zero or negative eps from producing a division by zero or
        /// negative widths.
        /// </summary>
        private static double GetEdgeBucketWidth(double eps) => Math.Max(eps, 0.0001);

        private static int GetEdgeBucketKey(double diameter, double bucketWidth)
            => (int)Math.Round(diameter / bucketWidth);

        /// <summary>
        /// Keeps edges whose diameter is within eps of the hole's and whose center lies within one
        /// diameter of the hole axis. It sorts them by straight-line distance from the origin and
        /// takes the nearest as the entry center. The farthest becomes the bottom center only when
        /// at least two edges qualify.
        /// </summary>
        private void TryResolveEdgeCenters(HoleData hole)
        {
            double eps = _config?.EdgeMatchEps ?? 0.1;
            double targetDia = hole.Diameter;
            if (targetDia <= 0) return;

            // A zero-length ZVector falls back to (0, 0, 1).
            double[] unitAxis = Normalize(hole.ZVector);
            // Up to a full diameter of offset from the axis line is accepted.
            double radialTol = targetDia;

            var candidates = new List<(double dist, double[] center)>();

            foreach (var edge in GetCandidateEdgeGeoms(targetDia, eps))
            {
                double r = edge.Radius;
                // With target 9 and eps 0.1, radius 4.55 gives 9.1; the difference 0.1 is not
                // above eps, so the edge is kept.
                if (Math.Abs(r * 2.0 - targetDia) > eps) continue;

                double[] center = edge.Center;
                double[] vec = {
                    center[0] - hole.Origin[0],
                    center[1] - hole.Origin[1],
                    center[2] - hole.Origin[2]
                };

                // 軸方向成分
                double axial = DotProduct(vec, unitAxis);
                // Subtracting the axial projection leaves the offset perpendicular to the axis.
                // With axis (0,0,1) and vec (3,4,10), axial is 10, radial is (3,4,0) and
                // radialDist is 5.
                double[] radial = {
                    vec[0] - unitAxis[0] * axial,
                    vec[1] - unitAxis[1] * axial,
                    vec[2] - unitAxis[2] * axial
                };
                double radialDist = Math.Sqrt(radial[0]*radial[0] + radial[1]*radial[1] + radial[2]*radial[2]);

                if (radialDist > radialTol) continue;

                // Cached edges carry no FaceNormal, so this test is skipped for them.
                if (edge.FaceNormal != null)
                {
                    double cos = Math.Abs(DotProduct(Normalize(edge.FaceNormal), unitAxis));
                    if (cos <= 0.95) continue; // 面法線が穴軸とほぼ平行な円のみ採用
                }

                double dist = Math.Sqrt(vec[0]*vec[0] + vec[1]*vec[1] + vec[2]*vec[2]);
                candidates.Add((dist, center));
            }

            if (candidates.Count == 0) return;

            // Ascending distance; List.Sort is unstable, so equal distances have no guaranteed
            // order.
            candidates.Sort((a, b) => a.dist.CompareTo(b.dist));
            hole.EntryEdgeCenter  = candidates[0].center;
            if (candidates.Count > 1)
                hole.BottomEdgeCenter = candidates[candidates.Count - 1].center;
        }

        /// <summary>
        /// A null point prints as "none".
        /// </summary>
        private static string FormatPt(double[] p)
            => p != null ? $"({p[0]:F2},{p[1]:F2},{p[2]:F2})" : "none";

        /// <summary>
        /// Returns a new array. Length below 1e-10 gives (0, 0, 1), so a zero vector never causes a
        /// division by zero.
        /// </summary>
        private static double[] Normalize(double[] v)
        {
            double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            if (len < 1e-10) return new double[]{ 0, 0, 1 };
            return new double[] { v[0] / len, v[1] / len, v[2] / len };
        }

        private static double DotProduct(double[] a, double[] b)
            => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        /// <summary>
        /// Keyword priority runs Tap, then Zaguri, Sara and Kiri. ネジ or ねじ counts as Tap only when
        /// a nominal size exists. "TAP" is matched in upper case only. For example, "M6 ザグリ" gives
        /// Zaguri, and a name with no keyword but a positive diameter gives Kiri.
        /// </summary>
        private HoleType DetermineHoleType(string fullName, string nominalSize, double diameter)
        {
            // Unknown straight away only when name, size and diameter are all missing.
            if (string.IsNullOrEmpty(fullName) && string.IsNullOrEmpty(nominalSize) && diameter <= 0)
                return HoleType.Unknown;

            string cleanName = fullName ?? "";
            if (cleanName.Contains("タップ") || cleanName.Contains("TAP") ||
                (!string.IsNullOrEmpty(nominalSize) && (cleanName.Contains("ネジ") || cleanName.Contains("ねじ"))))
                return HoleType.Tap;

            if (cleanName.Contains("ザグリ") || cleanName.Contains("ざぐり"))
                return HoleType.Zaguri;

            if (cleanName.Contains("サラ") || cleanName.Contains("皿"))
                return HoleType.Sara;

            if (cleanName.Contains("キリ") || cleanName.Contains("ドリル") || diameter > 0)
                return HoleType.Kiri;

            return HoleType.Unknown;
        }

        /// <summary>
        /// Takes the first M followed by digits and an optional decimal part, case-insensitive, and
        /// returns it upper-cased. "m8x1.25" gives "M8", and "M10.5" gives "M10.5". An embedded
        /// match such as the one in "ABM12" also yields "M12".
        /// </summary>
        private static string ExtractNominalSize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var match = System.Text.RegularExpressions.Regex.Match(text, @"M\d+(?:\.\d+)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;

            return match.Value.ToUpperInvariant();
        }

        /// <summary>
        /// Any exception from the accessor returns defaultValue. For object or dynamic that default
        /// is null, which is how missing members on dynamic objects read as absent throughout this
        /// class.
        /// </summary>
        private static T TryGet<T>(Func<T> accessor, T defaultValue = default)
        {
            try { return accessor(); }
            catch { return defaultValue; }
        }
    }
}
