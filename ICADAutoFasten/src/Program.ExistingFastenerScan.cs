using sxnet;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Scans around the target entities for fasteners already fitted. It returns their origin
        /// positions, or bounding boxes where no origin resolves. On any early failure it returns
        /// an empty result rather than null.
        /// </summary>
        private static ExistingBoltScanResult CollectExistingFastenerScan(SxWF wf, IEnumerable<dynamic> targetEntities, HashSet<long> originalEntityIds)
        {
            ExistingBoltScanResult result = new ExistingBoltScanResult();
            HashSet<long> scannedEntityIds = new HashSet<long>();
            HashSet<long> existingBoltIds = new HashSet<long>();
            // This margin widens the box around the targets, so fasteners just outside them are
            // still found.
            double searchMargin = 20.0;

            Stopwatch buildSearchBoxTimer = Stopwatch.StartNew();
            SxBox searchBox = BuildSearchBoxForEntities(targetEntities, searchMargin);
            LogElapsed("existing fastener.build search box", buildSearchBoxTimer);

            if (searchBox == null)
            {
                return result;
            }

            Stopwatch getEntListTimer = Stopwatch.StartNew();
            // TryGet turns a failed query into null, which ends the scan with an empty result.
            dynamic nearbyResult = TryGet(() => wf.getEntList(searchBox, true), null);
            LogElapsed("existing fastener.getEntList", getEntListTimer);
            if (nearbyResult == null)
            {
                return result;
            }

            Stopwatch filterTimer = Stopwatch.StartNew();
            List<dynamic> nearbyEntities = new List<dynamic>();
            // getEntList can return a single entity instead of an array, so both shapes are
            // flattened into one list.
            if (nearbyResult.GetType().IsArray)
            {
                foreach (dynamic nearbyEntity in nearbyResult)
                    nearbyEntities.Add(nearbyEntity);
            }
            else
            {
                nearbyEntities.Add(nearbyResult);
            }
            LogElapsed("existing fastener.collect nearby entities", filterTimer);

            Stopwatch detailFilterTimer = Stopwatch.StartNew();
            long normalizeTicks = 0;
            long classifyTicks = 0;
            long detailExtentTicks = 0;
            long resolveTicks = 0;
            long fastenerPartTicks = 0;
            long existingBoltTicks = 0;
            int normalizeCount = 0;
            int classifyCount = 0;
            int detailExtentCount = 0;
            int resolveCount = 0;
            int fastenerPartCount = 0;
            int existingBoltCount = 0;
            foreach (dynamic nearbyEntity in nearbyEntities)
            {
                Stopwatch normalizeTimer = Stopwatch.StartNew();
                dynamic candidate = NormalizeSelectedEntity(nearbyEntity);
                long candidateId = GetEntityId(candidate);
                normalizeTimer.Stop();
                normalizeTicks += normalizeTimer.ElapsedTicks;
                normalizeCount++;
                // Skips null or zero-id entities and the entities being fastened. It also skips
                // repeats, because HashSet.Add returns false for an id already scanned, so each
                // entity is classified at most once.
                if (candidate == null || candidateId == 0 || originalEntityIds.Contains(candidateId) || !scannedEntityIds.Add(candidateId))
                    continue;

                Stopwatch classifyTimer = Stopwatch.StartNew();
                long candidateResolveTicks;
                long candidateFastenerPartTicks;
                long candidateExistingBoltTicks;
                bool isExistingBoltByDetail = IsFastenerEntityDetailed(candidate, out candidateResolveTicks, out candidateFastenerPartTicks, out candidateExistingBoltTicks);
                classifyTimer.Stop();
                classifyTicks += classifyTimer.ElapsedTicks;
                resolveTicks += candidateResolveTicks;
                fastenerPartTicks += candidateFastenerPartTicks;
                existingBoltTicks += candidateExistingBoltTicks;
                classifyCount++;
                // These counts include only classification steps that reported a nonzero time, so
                // each can be lower than the classify count.
                if (candidateResolveTicks > 0)
                    resolveCount++;
                if (candidateFastenerPartTicks > 0)
                    fastenerPartCount++;
                if (candidateExistingBoltTicks > 0)
                    existingBoltCount++;
                if (!isExistingBoltByDetail)
                    continue;

                dynamic enrichedCandidate = candidate is SxEntPart ? candidate : ResolveOwningPartLight(candidate);
                long boltPartId = GetEntityId(enrichedCandidate);
                // Several hits can belong to one bolt part, so dedupe by the owning part's id.
                // When no part resolves or its id is 0, there is no dedupe and the raw candidate
                // is used below.
                if (enrichedCandidate != null && boltPartId != 0 && !existingBoltIds.Add(boltPartId))
                    continue;

                Stopwatch extentTimer = Stopwatch.StartNew();
                dynamic boltExtent = GetEntityExtent(enrichedCandidate ?? candidate);
                extentTimer.Stop();
                detailExtentTicks += extentTimer.ElapsedTicks;
                detailExtentCount++;
                // The name is used only for the position log and falls back to "Unknown" when it
                // can't be read.
                string boltName = TryGet(() => (string)(enrichedCandidate ?? candidate).name, "Unknown");

                dynamic originResult = ResolveExistingFastenerOrigin(enrichedCandidate ?? candidate);
                if (originResult != null)
                {
                    string originStartInfo = string.Format("origin candidateId={0} partId={1} partName={2}", candidateId, boltPartId, boltName);
                    // Positions closer than 0.0001 count as the same point. They are tallied as
                    // duplicates instead of being added again.
                    if (AddDistinctPosition(result.Positions, result.PositionSources, originResult, 0.0001, originStartInfo))
                        result.OriginPositionCount++;
                    else
                        result.DuplicatePositionCount++;
                }

                // The box is a fallback only. When an origin resolved, even one rejected as a
                // duplicate, no box is added, so a bolt never appears in both lists.
                if (boltExtent != null && originResult == null)
                    result.BBoxes.Add(boltExtent);
            }
            LogElapsed("existing fastener.filter candidates", detailFilterTimer);
            Console.WriteLine(
                string.Format("[TIME] existing fastener.filter detail: normalize={0:F0} ms ({1}), ", TimeSpan.FromTicks(normalizeTicks).TotalMilliseconds, normalizeCount) +
                string.Format("classify={0:F0} ms ({1}), ", TimeSpan.FromTicks(classifyTicks).TotalMilliseconds, classifyCount) +
                string.Format("extent={0:F0} ms ({1})", TimeSpan.FromTicks(detailExtentTicks).TotalMilliseconds, detailExtentCount));
            Console.WriteLine(
                string.Format("[TIME] existing fastener.classify detail: resolve={0:F0} ms ({1}), ", TimeSpan.FromTicks(resolveTicks).TotalMilliseconds, resolveCount) +
                string.Format("fastenerPart={0:F0} ms ({1}), ", TimeSpan.FromTicks(fastenerPartTicks).TotalMilliseconds, fastenerPartCount) +
                string.Format("existingBolt={0:F0} ms ({1})", TimeSpan.FromTicks(existingBoltTicks).TotalMilliseconds, existingBoltCount));
            // resolvedOrigins is the number of distinct positions kept, and bboxFallback is the
            // number of bolts with no resolved origin.
            Console.WriteLine(string.Format("[INFO] existing fastener scan detail: nearby={0}, scanned={1}, ", nearbyEntities.Count, scannedEntityIds.Count) +
                              string.Format("resolvedOrigins={0}, bboxFallback={1}", result.Positions.Count, result.BBoxes.Count));
            Console.WriteLine(string.Format("[DEBUG] existing fastener position sources: originAdded={0}, ", result.OriginPositionCount) +
                              string.Format("duplicateIgnored={0}", result.DuplicatePositionCount));
            return result;
        }
    }
}
