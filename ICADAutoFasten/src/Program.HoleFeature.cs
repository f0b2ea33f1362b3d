using sxnet;
using System;
using System.Collections.Generic;
using System.Collections;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Answers whether any segment of the part carries hole info; the answer is cached per
        /// entity id, and parts whose id is 0 are recomputed on every call.
        /// </summary>
        private static bool PartHasHoleFeature(SxEntPart part)
        {
            long partId = GetEntityId(part);
            bool cachedResult;
            if (partId != 0 && _partHasHoleFeatureCache.TryGetValue(partId, out cachedResult))
            {
                return cachedResult;
            }

            List<SxEntSeg> segments = GetPartSegments(part);
            if (segments.Count == 0)
            {
                // A part with no readable segments is recorded as having no holes.
                return CachePartHasHoleFeature(partId, false);
            }

            // Any exception from the hole query counts as "no holes" and is cached like a real
            // answer.
            try
            {
                SxInfHole[][] holeGroups = SxEntSeg.getInfHoleList(segments.ToArray());
                if (holeGroups != null)
                {
                    foreach (SxInfHole[] holeGroup in holeGroups)
                    {
                        // Only a non-empty group proves a hole; null or empty groups are skipped.
                        if (holeGroup != null && holeGroup.Length > 0)
                        {
                            return CachePartHasHoleFeature(partId, true);
                        }
                    }
                }
            }
            catch
            {
            }

            return CachePartHasHoleFeature(partId, false);
        }

        private static bool CachePartHasHoleFeature(long partId, bool hasHoleFeature)
        {
            // Id 0 is never cached, so one id-less part cannot decide the result for another.
            if (partId != 0)
            {
                _partHasHoleFeatureCache[partId] = hasHoleFeature;
            }

            return hasHoleFeature;
        }

        private static bool CacheExistingBoltCandidate(long partId, bool isCandidate, object extent)
        {
            if (partId != 0)
            {
                _existingBoltCandidateCache[partId] = new ExistingBoltCandidateCacheEntry
                {
                    IsCandidate = isCandidate,
                    Extent = extent
                };
            }

            return isCandidate;
        }

        private static List<SxEntSeg> GetPartSegments(SxEntPart part)
        {
            // Access routes are tried in this order, and the first that yields at least one
            // segment wins; a route that throws or returns nothing falls through to the next.
            var rawCandidates = new Func<object>[]
            {
                () => ((dynamic)part).getInfSegList(),
                () => ((dynamic)part).getEntSegList(),
                () => ((dynamic)part).getSegList(),
                () => ((dynamic)part).getEntList()
            };

            foreach (Func<object> getRaw in rawCandidates)
            {
                dynamic raw = TryGet(getRaw);
                dynamic segments = ToSegmentList(raw);
                if (segments.Count > 0)
                {
                    return segments;
                }
            }

            // Callers always receive a list, never null.
            return new List<SxEntSeg>();
        }

        private static List<SxEntSeg> ToSegmentList(dynamic raw)
        {
            var segments = new List<SxEntSeg>();
            if (raw == null)
            {
                return segments;
            }

            // An array keeps only its segment elements; any other value counts only if it is
            // itself a segment.
            if (raw.GetType().IsArray)
            {
                foreach (object item in (IEnumerable)raw)
                {
                    SxEntSeg segment = item as SxEntSeg;
                    if (segment != null)
                    {
                        segments.Add(segment);
                    }
                }
            }
            else
            {
                SxEntSeg segment = raw as SxEntSeg;
                if (segment != null)
                {
                    segments.Add(segment);
                }
            }

            return segments;
        }
    }
}
