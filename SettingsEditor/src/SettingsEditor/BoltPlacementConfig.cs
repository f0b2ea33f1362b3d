/*
 * Describes the JSON layout of bolt placement settings, using Newtonsoft attributes to map
 * snake_case keys onto C# properties for reading and writing. BoltPlacementConfig is the root
 * object. It holds SizeMapRow entries and a HoleParamsEditorConfig, which carries one
 * HoleParamEditorModel for each named hole kind. Property initializers supply the values used when
 * a key is missing from the JSON, and they give a new config non-null collections.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace SettingsEditor
{
    public class BoltPlacementConfig
    {
        /// <summary>
        /// With Ignore, a null BoltDir is left out of the written JSON instead of appearing as
        /// null, and a JSON null is skipped on reading.
        /// </summary>
        [JsonProperty("bolt_dir", NullValueHandling = NullValueHandling.Ignore)]
        public string BoltDir { get; set; }

        [JsonProperty("bolt_files")]
        public Dictionary<string, string> BoltFiles { get; set; } = new Dictionary<string, string>();

        [JsonProperty("size_map")]
        public List<SizeMapRow> SizeMap { get; set; } = new List<SizeMapRow>();

        [JsonProperty("hole_params")]
        public HoleParamsEditorConfig HoleParams { get; set; } = new HoleParamsEditorConfig();

        /// <summary>
        /// Json.NET only assigns properties whose keys it finds, so these numeric defaults survive
        /// loading a file that omits them.
        /// </summary>
        [JsonProperty("coord_tol")]
        public double CoordTol { get; set; } = 0.5;

        [JsonProperty("max_axial_dist_mm")]
        public double MaxAxialDistMm { get; set; } = 1.0;

        [JsonProperty("thin_plate_threshold_ratio")]
        public double ThinPlateThresholdRatio { get; set; } = 0.5;

        [JsonProperty("standard_thread_engagement_ratio")]
        public double StandardThreadEngagementRatio { get; set; } = 1.5;

        [JsonProperty("thin_plate_through_extra_mm")]
        public double ThinPlateThroughExtraMm { get; set; } = 2.0;

        [JsonProperty("min_thread_engagement_ratio_normal")]
        public double MinThreadEngagementRatioNormal { get; set; } = 1.0;

        [JsonProperty("min_thread_engagement_ratio_thin_through")]
        public double MinThreadEngagementRatioThinThrough { get; set; } = 0.5;

        [JsonProperty("edge_match_eps")]
        public double EdgeMatchEps { get; set; } = 1e-5;
    }

    /// <summary>
    /// One row of the size lookup, with a label and a diameter range. Nothing here checks that
    /// MinDia is at most MaxDia or that rows don't overlap.
    /// </summary>
    public class SizeMapRow
    {
        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("min_dia")]
        public double MinDia { get; set; }

        [JsonProperty("max_dia")]
        public double MaxDia { get; set; }
    }

    /// <summary>
    /// Every field is a list of strings rather than numbers, so entries keep whatever text is
    /// stored; nothing in this class parses or validates them.
    /// </summary>
    public class HoleParamEditorModel
    {
        [JsonProperty("diameter")]
        public List<string> Diameter { get; set; } = new List<string>();

        [JsonProperty("depth")]
        public List<string> Depth { get; set; } = new List<string>();

        [JsonProperty("counterbore_diameter")]
        public List<string> CounterboreDiameter { get; set; } = new List<string>();

        [JsonProperty("counterbore_depth")]
        public List<string> CounterboreDepth { get; set; } = new List<string>();

        [JsonProperty("countersink_diameter")]
        public List<string> CountersinkDiameter { get; set; } = new List<string>();

        [JsonProperty("countersink_depth")]
        public List<string> CountersinkDepth { get; set; } = new List<string>();

        [JsonProperty("pilot_diameter")]
        public List<string> PilotDiameter { get; set; } = new List<string>();

        [JsonProperty("pilot_depth")]
        public List<string> PilotDepth { get; set; } = new List<string>();
    }

    /// <summary>
    /// The JSON keys are these exact capitalized names. Each kind starts as an empty model, so a
    /// new config has no null entries.
    /// </summary>
    public class HoleParamsEditorConfig
    {
        [JsonProperty("Kiri")]
        public HoleParamEditorModel Kiri { get; set; } = new HoleParamEditorModel();

        [JsonProperty("Zaguri")]
        public HoleParamEditorModel Zaguri { get; set; } = new HoleParamEditorModel();

        [JsonProperty("Sara")]
        public HoleParamEditorModel Sara { get; set; } = new HoleParamEditorModel();

        [JsonProperty("Tap")]
        public HoleParamEditorModel Tap { get; set; } = new HoleParamEditorModel();
    }
}
