using System.Collections.Generic;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Static, so entries persist across calls; readonly fixes only the reference, not the
        /// contents.
        /// </summary>
        private static readonly Dictionary<long, bool> _partHasHoleFeatureCache = new Dictionary<long, bool>();
        private static readonly Dictionary<long, ExistingBoltCandidateCacheEntry> _existingBoltCandidateCache = new Dictionary<long, ExistingBoltCandidateCacheEntry>();

        private sealed class ExistingBoltCandidateCacheEntry
        {
            public bool IsCandidate { get; set; }
            /// <summary>
            /// Dynamic, so member access on it is resolved at run time.
            /// </summary>
            public dynamic Extent { get; set; }
        }

    }
}
