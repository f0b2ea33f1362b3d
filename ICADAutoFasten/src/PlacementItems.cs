namespace ICADAutoFasten
{
    /// <summary>
    /// A pair whose tap and clearance sizes differ, held back for the user's review.
    /// </summary>
    public class SizeMismatchItem
    {
        public BoltMatch Match { get; set; }
        public string TapSize { get; set; }
        public string ClearanceSize { get; set; }
        public double ClearanceDiameter { get; set; }
        public double? MinRequiredDiameter { get; set; }
        public bool CanForcePlace { get; set; }
    }

    /// <summary>
    /// A pair that could not be placed, with the reason shown to the user.
    /// </summary>
    public class PlacementErrorItem
    {
        public BoltMatch Match { get; set; }
        public string TapSize { get; set; }
        public string ErrorMessage { get; set; }
    }
}
