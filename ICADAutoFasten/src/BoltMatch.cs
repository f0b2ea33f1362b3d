namespace ICADAutoFasten
{
    /// <summary>
    /// One clearance/tap hole pair with every placement value derived for it; the constructor fills
    /// only the two holes and zeroed points.
    /// </summary>
    public class BoltMatch
    {
        public HoleData ClearanceHole { get; set; }
        public HoleData TapHole { get; set; }

        public double[] MatchedPoint { get; set; }       // world-space midpoint between hole pair
        public double[] ClearanceHeadPoint { get; set; } // outer surface of clearance hole (for bolt head)
        public double[] TapEntryPoint { get; set; }      // outer surface of tap hole (thread entry side)
        public double[] PlacementDirection { get; set; } // unit vector from clearance head toward tap entry

        public double[] FinalOrigin { get; set; }
        public double[] FinalZVector { get; set; }
        public double EffectiveDrillDepth { get; set; }
        public double SuggestedLength { get; set; }
        public double SeatToTapEntryLength { get; set; }
        public double TargetThreadEngagement { get; set; }
        public double MaxThreadEngagement { get; set; }
        /// <summary>
        /// Set when a thin plate is tapped all the way through.
        /// </summary>
        public bool IsThinPlateThroughTap { get; set; }

        public BoltMatch(HoleData clearance, HoleData tap)
        {
            ClearanceHole = clearance;
            TapHole = tap;
            // Every point and vector starts as a zeroed three-element array, so callers can write
            // components in place without a null check.
            MatchedPoint = new double[3];
            ClearanceHeadPoint = new double[3];
            TapEntryPoint = new double[3];
            PlacementDirection = new double[3];
            FinalOrigin = new double[3];
            FinalZVector = new double[3];
        }
    }
}
