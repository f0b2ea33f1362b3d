using System.Collections.Generic;

namespace ICADAutoFasten
{
    /// <summary>
    /// Fasteners already fitted near the targets: origins with their sources, index-aligned, and
    /// the extents of those with no origin.
    /// </summary>
    public class ExistingBoltScanResult
    {
        public List<double[]> Positions { get; set; } = new List<double[]>();
        public List<string> PositionSources { get; set; } = new List<string>();
        public List<dynamic> BBoxes { get; set; } = new List<dynamic>();
        public int OriginPositionCount { get; set; }
        public int DuplicatePositionCount { get; set; }
    }
}
