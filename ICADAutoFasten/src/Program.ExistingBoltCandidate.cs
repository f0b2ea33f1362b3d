using sxnet;
using System;
using System.Linq;

namespace ICADAutoFasten
{    
    public partial class Program
    {
        /// <summary>
        /// Decides whether a part looks like a bolt or fastener; the result and the part's extent
        /// are cached by entity id, and extent is also returned through the out parameter.
        /// </summary>
        private static bool IsExistingBoltCandidate(SxEntPart part, out dynamic extent)
        {
            extent = null;

            if (part is null)
            {
                return false;
            }

            long entityId = GetEntityId(part);
            // An id of zero is never looked up here, so such parts are worked out again on every
            // call.
            if (entityId != 0 &&
                _existingBoltCandidateCache.TryGetValue(entityId, out ExistingBoltCandidateCacheEntry cachedCandidate))
            {
                extent = cachedCandidate.Extent;
                return cachedCandidate.IsCandidate;
            }

            string partName = TryGet(() => (string)((dynamic)part).name, "");
            bool hasFastenerKeyword = ContainsFastenerKeyword(partName);
            int categoryId = TryGet(() => (int)((dynamic)part).Type, -1);

            // When the Type property is unavailable, falls back to the info object's type, then
            // its kind.
            if (categoryId < 0)
            {
                dynamic inf = TryGet(() => ((dynamic)part).getInf(), null);
                if (inf != null)
                {
                    int kind = TryGet(() => (int)inf.kind, -1);
                    categoryId = TryGet(() => (int)inf.type, kind);
                }
            }

            extent = TryGet(() => part.getExtent(), null);
            if (extent == null)
            {
                return CacheExistingBoltCandidate(entityId, false, null);
            }

            double[] axisLengths =
            [
                Math.Abs((double)extent.x.max - (double)extent.x.min),
                Math.Abs((double)extent.y.max - (double)extent.y.min),
                Math.Abs((double)extent.z.max - (double)extent.z.min)
            ];

            double maxDim = axisLengths.Max();
            // Zero-thickness axes are ignored so a flat part does not divide by zero; if all three
            // are zero, minDim stays 0.
            double minDim = axisLengths.Where((double d) => d > 0.000001).DefaultIfEmpty(0).Min();

            if (minDim <= 0)
            {
                return CacheExistingBoltCandidate(entityId, false, extent);
            }

            if (minDim > 30.0 || maxDim > 60.0)
            {
                return CacheExistingBoltCandidate(entityId, false, extent);
            }

            // For example, a 40 x 8 x 8 extent gives a ratio of 5, which counts as axis-like.
            double lengthDiameterRatio = maxDim / minDim;
            bool hasAxisLikeProfile = lengthDiameterRatio > 2.5;
            bool hasBoltScaleProfile =
                lengthDiameterRatio > 1.1 &&
                maxDim <= 20.0 &&
                minDim <= 12.0;

            // Category ids of 80 or more skip the name and shape checks.
            if (categoryId < 80 && !hasFastenerKeyword && !hasAxisLikeProfile && !hasBoltScaleProfile)
            {
                return CacheExistingBoltCandidate(entityId, false, extent);
            }

            // Parts with hole features are rejected even when every other check passes.
            if (PartHasHoleFeature(part))
            {
                return CacheExistingBoltCandidate(entityId, false, extent);
            }

            return CacheExistingBoltCandidate(entityId, true, extent);
        }
    }   
}
