/*
 * Loads the fastening configuration from JSON and answers lookups about hole parameter names,
 * nominal sizes, bolt part files and bolt lengths. Load resolves and reads the file; the other
 * methods then work on the loaded instance. Bolt lengths come from a CSV beside each resolved bolt
 * file, and the size-to-lengths map is cached per bolt file on first successful load. The instance
 * also keeps a cache of CSV paths and a set of bolt/size pairs already warned about. HoleData and
 * BoltPlacementWarning are plain carriers for measured hole geometry and engagement warnings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ICADAutoFasten
{
    /// <summary>
    /// Each property starts with a default list of name strings under its JSON key, and that
    /// default is used when the key is absent. The same defaults are shared by all four hole types
    /// in HoleParamsConfig, and "D2" appears in both the counterbore and countersink diameter
    /// lists.
    /// </summary>
    public class HoleParamNames
    {
        [JsonProperty("diameter")]
        public List<string> Diameter { get; set; } = new List<string> { "d", "dn", "D1", "径" };

        [JsonProperty("depth")]
        public List<string> Depth { get; set; } = new List<string> { "l", "L", "H", "深さ", "ねじ深さ" };

        [JsonProperty("counterbore_diameter")]
        public List<string> CounterboreDiameter { get; set; } = new List<string> { "D", "D2", "ざぐり径" };

        [JsonProperty("counterbore_depth")]
        public List<string> CounterboreDepth { get; set; } = new List<string> { "lz", "h", "H1", "ざぐり深さ" };

        [JsonProperty("countersink_diameter")]
        public List<string> CountersinkDiameter { get; set; } = new List<string> { "Ds", "D2", "サラ径", "皿径" };

        [JsonProperty("countersink_depth")]
        public List<string> CountersinkDepth { get; set; } = new List<string> { "t", "サラ深さ", "皿深さ" };

        [JsonProperty("pilot_diameter")]
        public List<string> PilotDiameter { get; set; } = new List<string> { "a", "d1", "下穴径" };

        [JsonProperty("pilot_depth")]
        public List<string> PilotDepth { get; set; } = new List<string> { "ls", "lr", "下穴深さ", "下穴深さ比率" };
    }

    public class HoleParamsConfig
    {
        [JsonProperty("Kiri")]
        public HoleParamNames Kiri { get; set; } = new HoleParamNames();

        [JsonProperty("Zaguri")]
        public HoleParamNames Zaguri { get; set; } = new HoleParamNames();

        [JsonProperty("Sara")]
        public HoleParamNames Sara { get; set; } = new HoleParamNames();

        [JsonProperty("Tap")]
        public HoleParamNames Tap { get; set; } = new HoleParamNames();

        /// <summary>
        /// Falls back to a fresh default HoleParamNames when the JSON sets a type to null or the
        /// enum value has no case, so callers never receive null.
        /// </summary>
        public HoleParamNames GetForType(HoleType type)
        {
            switch (type)
            {
                case HoleType.Kiri: return Kiri ?? new HoleParamNames();
                case HoleType.Zaguri: return Zaguri ?? new HoleParamNames();
                case HoleType.Sara: return Sara ?? new HoleParamNames();
                case HoleType.Tap: return Tap ?? new HoleParamNames();
                default: return new HoleParamNames();
            }
        }
    }

    /// <summary>
    /// Both bounds are inclusive in ResolveSizeFromDiameter. When ranges overlap, the entry that
    /// comes first in list order wins.
    /// </summary>
    public class SizeMapEntry
    {
        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("min_dia")]
        public double MinDia { get; set; }

        [JsonProperty("max_dia")]
        public double MaxDia { get; set; }
    }

    public class BoltConfig
    {
        public class BoltLengthSource
        {
            [JsonProperty("encoding")]
            public string EncodingName { get; set; } = "shift_jis";
        }

        [JsonProperty("bolt_dir")]
        public string BoltDir { get; set; }

        [JsonProperty("bolt_files")]
        public Dictionary<string, string> BoltFiles { get; set; }

        [JsonProperty("hole_params")]
        public HoleParamsConfig HoleParams { get; set; } = new HoleParamsConfig();

        [JsonProperty("size_map")]
        public List<SizeMapEntry> SizeMap { get; set; }

        [JsonProperty("bolt_length_sources")]
        public Dictionary<string, BoltLengthSource> BoltLengthSources { get; set; }

        /// <summary>
        /// These numeric defaults apply only when the JSON omits the key. Of them, only the two
        /// min_thread_engagement ratios are read in this class, by GetMinimumRecommendedEngagement.
        /// </summary>
        [JsonProperty("coord_tol")]
        public double CoordTol { get; set; } = 0.5;
        [JsonProperty("max_axial_dist_mm")]
        public double MaxAxialDistMm { get; set; } = 1.0;
        [JsonProperty("edge_match_eps")]
        public double EdgeMatchEps { get; set; } = 0.1;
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

        /// <summary>
        /// Maps a bolt file string, exactly as passed in and compared case-insensitively, to its
        /// normalized-size-to-lengths map. A file is added only after its CSV was found and parsed,
        /// so a missing CSV is looked up again on every call.
        /// </summary>
        [JsonIgnore]
        private readonly Dictionary<string, Dictionary<string, List<int>>> _boltLengthCache =
            new Dictionary<string, Dictionary<string, List<int>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches the CSV path only after the bolt file resolved, so unresolved files are searched
        /// again on every call.
        /// </summary>
        [JsonIgnore]
        private readonly Dictionary<string, string> _boltCsvPathCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "resolved file name|normalized size" keys so each missing-length warning is
        /// reported once per instance.
        /// </summary>
        [JsonIgnore]
        private readonly HashSet<string> _missingBoltLengthWarnings =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The UTF8Encoding(false, true) reader throws on invalid UTF-8 bytes instead of silently
        /// replacing them. A null hole_params in the JSON is replaced so that later GetForType
        /// calls on HoleParams do not fail.
        /// </summary>
        public static BoltConfig Load(string path)
        {
            string resolvedPath = ResolveConfigPath(path);
            if (resolvedPath == null)
                throw new FileNotFoundException($"設定ファイルが見つかりません: {path}");

            string json = File.ReadAllText(resolvedPath, new UTF8Encoding(false, true));
            var config = JsonConvert.DeserializeObject<BoltConfig>(json);
            if (config.HoleParams == null)
                config.HoleParams = new HoleParamsConfig();
            return config;
        }

        /// <summary>
        /// Search order is: the rooted path as given, then relative to the current directory, then
        /// relative to the application base directory. Returns null when nothing exists, which Load
        /// turns into FileNotFoundException.
        /// </summary>
        private static string ResolveConfigPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            if (Path.IsPathRooted(path))
                return File.Exists(path) ? path : null;

            string cwdPath = Path.GetFullPath(path);
            if (File.Exists(cwdPath))
                return cwdPath;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                string baseDirPath = Path.Combine(baseDir, path);
                if (File.Exists(baseDirPath))
                    return baseDirPath;
            }

            return null;
        }

        /// <summary>
        /// This is an iterator, so the checks run only as the result is enumerated. Entries with a
        /// blank Size are ignored, and sizes are normalized only for the messages. An entry with
        /// MinDia greater than MaxDia is reported and still takes part in the overlap check.
        /// </summary>
        public IEnumerable<string> GetConfigurationWarnings()
        {
            if (SizeMap == null || SizeMap.Count == 0)
                yield break;

            var normalizedEntries = SizeMap
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Size))
                .Select(entry => new
                {
                    Size = NormalizeNominalSize(entry.Size),
                    entry.MinDia,
                    entry.MaxDia
                })
                .ToList();

            foreach (var entry in normalizedEntries)
            {
                if (entry.MinDia > entry.MaxDia)
                {
                    yield return $"size_map の範囲が不正です: {entry.Size} min_dia={entry.MinDia} > max_dia={entry.MaxDia}";
                }
            }

            var sortedEntries = normalizedEntries
                .OrderBy(entry => entry.MinDia)
                .ThenBy(entry => entry.MaxDia)
                .ToList();

            for (int i = 1; i < sortedEntries.Count; i++)
            {
                var current = sortedEntries[i];
                for (int j = 0; j < i; j++)
                {
                    var previous = sortedEntries[j];
                    // Sorted by MinDia, so an entry overlaps an earlier one when it starts at or
                    // before that entry's MaxDia; every earlier entry is checked, since a wide range
                    // can contain several later ones. Touching bounds such as [3, 4] and [4, 5] also
                    // count, because ResolveSizeFromDiameter treats both bounds as inclusive.
                    if (current.MinDia <= previous.MaxDia)
                    {
                        yield return $"size_map の範囲が重複しています: {previous.Size} [{previous.MinDia}, {previous.MaxDia}] / " +
                                     $"{current.Size} [{current.MinDia}, {current.MaxDia}]";
                    }
                }
            }
        }

        /// <summary>
        /// The key is the enum name, such as "Zaguri". If that key is absent, a configured "Kiri"
        /// entry is used, and after that the built-in default file name.
        /// </summary>
        public string GetBoltFileForHoleType(HoleType type)
        {
            if (BoltFiles == null)
                return "六角穴付きボルト@3DPARAM.icd";

            string key = type.ToString();
            if (BoltFiles.ContainsKey(key))
                return BoltFiles[key];

            // 後方互換: Kiri だけ指定された旧設定では Kiri を返す
            if (BoltFiles.ContainsKey("Kiri"))
                return BoltFiles["Kiri"];

            return "六角穴付きボルト@3DPARAM.icd";
        }

        /// <summary>
        /// This is a linear scan in list order. Example: with M5 [5.0, 5.9] and M6 [6.0, 6.9], a
        /// diameter of 6.4 gives "M6", while 5.95 falls in the gap and gives null.
        /// </summary>
        public string ResolveSizeFromDiameter(double dia)
        {
            if (SizeMap == null) return null;
            foreach (var entry in SizeMap)
            {
                if (dia >= entry.MinDia && dia <= entry.MaxDia)
                    return entry.Size;
            }
            return null;
        }

        /// <summary>
        /// The diameter is rounded to 0.1 and then to the nearest integer using Math.Round's
        /// default to-even rounding. Example: 6.14 becomes 6.1, then 6, which is within 0.2, so the
        /// result is "M6". Example: 6.5 rounds to 6, which is 0.5 away, so the lookup falls through
        /// to the size_map ranges. Zero or negative diameters return null.
        /// </summary>
        public string ResolveTapSizeFromDiameter(double dia)
        {
            if (dia <= 0) return null;

            double rounded1 = Math.Round(dia, 1);
            double intSize = Math.Round(rounded1);

            // 0.2mm誤差許容で整数サイズを判定
            if (Math.Abs(rounded1 - intSize) <= 0.2 && Math.Abs(intSize % 1.0) < 1e-9)
            {
                return "M" + intSize.ToString("0", CultureInfo.InvariantCulture);
            }

            return ResolveSizeFromDiameter(dia);
        }

        /// <summary>
        /// Compares the stored Size case-insensitively but without NormalizeNominalSize, so "(M8)"
        /// or "M 8" will not match an entry "M8".
        /// </summary>
        public SizeMapEntry GetSizeMapEntry(string size)
        {
            if (SizeMap == null || string.IsNullOrWhiteSpace(size))
                return null;

            return SizeMap.FirstOrDefault(entry =>
                string.Equals(entry.Size, size, StringComparison.OrdinalIgnoreCase));
        }

        public double? GetMinimumDiameterForSize(string size)
        {
            var entry = GetSizeMapEntry(size);
            return entry?.MinDia;
        }

        /// <summary>
        /// Uses the CSV lengths when they exist. Example with lengths [10, 12, 16, 20] and
        /// maxLength 18: target 13 gives 16, the first length at or above the target. Target 19
        /// gives 16, the longest length within the maximum. If no length is within the maximum, the
        /// result is -1. With preferJisRoundUpForThinThrough, the smallest length at or above the
        /// target is returned even when it exceeds maxLength, so target 19 gives 20. The 1e-9
        /// margins let exact floating-point equality count as a fit.
        /// </summary>
        public int SelectBoltLength(string boltFile, string nominalSize, double targetLength, double maxLength, bool preferJisRoundUpForThinThrough = false)
        {
            var lengths = GetBoltLengths(boltFile, nominalSize)
                ?.OrderBy(x => x)
                .ToList();

            if (lengths != null && lengths.Count > 0)
            {
                if (preferJisRoundUpForThinThrough)
                {
                    foreach (int len in lengths)
                    {
                        if (len >= targetLength - 1e-9)
                            return len;
                    }
                }

                var candidates = lengths.Where(len => len <= maxLength + 1e-9).ToList();
                if (candidates.Count == 0) return -1;
                foreach (int len in candidates)
                {
                    if (len >= targetLength - 1e-9)
                        return len;
                }
                return candidates[candidates.Count - 1];
            }

            // length属性が定義されていないボルトは、従来の連続値モデルへフォールバックする。
            if (double.IsInfinity(maxLength))
                return (int)Math.Ceiling(targetLength);

            int maxInt = (int)Math.Floor(maxLength);
            if (maxInt <= 0) return -1;
            return Math.Min((int)Math.Ceiling(targetLength), maxInt);
        }

        public bool HasBoltLengthDefinition(string boltFile, string nominalSize)
        {
            var lengths = GetBoltLengths(boltFile, nominalSize);
            return lengths != null && lengths.Count > 0;
        }

        /// <summary>
        /// Returns true only on the first call for a given bolt/size pair and false afterwards. The
        /// lock makes the check and the add one step. The key uses the resolved file name, so
        /// different paths to the same file name share one warning.
        /// </summary>
        public bool ShouldWarnMissingBoltLengthDefinition(string boltFile, string nominalSize)
        {
            string boltFileKey = ResolveBoltFileName(boltFile) ?? (boltFile ?? "");
            string sizeKey = NormalizeNominalSize(nominalSize) ?? "";
            string warningKey = boltFileKey + "|" + sizeKey;

            lock (_missingBoltLengthWarnings)
            {
                if (_missingBoltLengthWarnings.Contains(warningKey))
                    return false;

                _missingBoltLengthWarnings.Add(warningKey);
                return true;
            }
        }

        /// <summary>
        /// Example: an 8 mm diameter with the default ratios gives 8.0 normally and 4.0 for a
        /// thin-plate through hole.
        /// </summary>
        public double GetMinimumRecommendedEngagement(double diameter, bool isThinPlateThrough)
        {
            double ratio = isThinPlateThrough
                ? MinThreadEngagementRatioThinThrough
                : MinThreadEngagementRatioNormal;
            return diameter * ratio;
        }

        /// <summary>
        /// After ICADDIR expansion, a rooted path must exist as given. Otherwise the name is
        /// searched recursively under BoltDir, or under a fixed installation directory when BoltDir
        /// is unset or missing. The first file the system lists is returned. Any search exception,
        /// such as an inaccessible subdirectory, yields null.
        /// </summary>
        public string ResolveBoltPath(string boltFile)
        {
            if (string.IsNullOrWhiteSpace(boltFile)) return null;

            boltFile = ExpandIcadDirPath(boltFile);

            if (Path.IsPathRooted(boltFile))
                return File.Exists(boltFile) ? boltFile : null;

            string searchRoot = BoltDir;
            if (string.IsNullOrWhiteSpace(searchRoot) || !Directory.Exists(searchRoot))
            {
                string fallbackBoltDir = @"C:\ICADSX\JISPARTS\JIS\3D";
                if (Directory.Exists(fallbackBoltDir))
                    searchRoot = fallbackBoltDir;
            }

            if (string.IsNullOrWhiteSpace(searchRoot) || !Directory.Exists(searchRoot))
                return null;

            try
            {
                return Directory.GetFiles(searchRoot, boltFile, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        public string ResolveBoltDirectory(string boltFile)
        {
            string fullPath = ResolveBoltPath(boltFile);
            return string.IsNullOrWhiteSpace(fullPath) ? null : Path.GetDirectoryName(fullPath);
        }

        /// <summary>
        /// When the file cannot be resolved, the name part of the input is returned instead of
        /// null, which keeps ShouldWarnMissingBoltLengthDefinition keys stable for unresolved
        /// files.
        /// </summary>
        public string ResolveBoltFileName(string boltFile)
        {
            string fullPath = ResolveBoltPath(boltFile);
            return string.IsNullOrWhiteSpace(fullPath)
                ? Path.GetFileName(boltFile)
                : Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Only a leading "ICADDIR\" prefix is replaced, with the ICADDIR environment variable. If
        /// that variable is unset, the path is returned unchanged and is later treated as a
        /// relative name to search for.
        /// </summary>
        private static string ExpandIcadDirPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            const string prefix = "ICADDIR\\";
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string icadDir = Environment.GetEnvironmentVariable("ICADDIR");
                if (!string.IsNullOrWhiteSpace(icadDir))
                    return Path.Combine(icadDir, path.Substring(prefix.Length));
            }

            return path;
        }

        /// <summary>
        /// The size is normalized before lookup, so "(M8)", " m 8" and "M8" all reach the same CSV
        /// row key.
        /// </summary>
        private List<int> GetBoltLengths(string boltFile, string nominalSize)
        {
            if (string.IsNullOrWhiteSpace(boltFile) || string.IsNullOrWhiteSpace(nominalSize))
                return null;

            if (!_boltLengthCache.TryGetValue(boltFile, out var boltSizeMap))
            {
                var boltSource = GetBoltLengthSource(boltFile);
                string csvPath = ResolveBoltCsvPath(boltFile);
                if (boltSource == null || string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
                    return null;

                boltSizeMap = LoadBoltLengthMapFromCsv(csvPath, boltSource);
                _boltLengthCache[boltFile] = boltSizeMap;
            }

            string key = NormalizeNominalSize(nominalSize);
            return boltSizeMap.TryGetValue(key, out var lengths) ? lengths : null;
        }

        /// <summary>
        /// Looks up the bolt string exactly first, then its file name alone. If neither is
        /// configured, it returns a default source with Shift_JIS encoding, so the result is never
        /// null.
        /// </summary>
        private BoltLengthSource GetBoltLengthSource(string boltFile)
        {
            if (BoltLengthSources != null && BoltLengthSources.TryGetValue(boltFile, out var source) && source != null)
                return source;

            string boltFileName = Path.GetFileName(boltFile);
            if (!string.IsNullOrWhiteSpace(boltFileName) &&
                BoltLengthSources != null &&
                BoltLengthSources.TryGetValue(boltFileName, out source) &&
                source != null)
                return source;

            return new BoltLengthSource();
        }

        /// <summary>
        /// The CSV is expected beside the resolved bolt file, with the same base name and a .csv
        /// extension.
        /// </summary>
        private string ResolveBoltCsvPath(string boltFile)
        {
            if (string.IsNullOrWhiteSpace(boltFile))
                return null;

            if (_boltCsvPathCache.TryGetValue(boltFile, out string cachedPath))
                return cachedPath;

            try
            {
                string fullPath = ResolveBoltPath(boltFile);
                if (string.IsNullOrWhiteSpace(fullPath))
                    return null;

                string csvPath = Path.ChangeExtension(fullPath, ".csv");
                _boltCsvPathCache[boltFile] = csvPath;
                return csvPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only rows whose first cell equals the marker exactly are read, with the size taken from
        /// the second cell. Length cells are parsed with the current culture, rounded to whole
        /// millimetres, and non-positive or unparseable cells are skipped. Lengths are
        /// de-duplicated and sorted. A later row with lengths for the same size replaces an earlier
        /// one, while a row with no valid lengths leaves the earlier one in place.
        /// </summary>
        private static Dictionary<string, List<int>> LoadBoltLengthMapFromCsv(string csvPath, BoltLengthSource source)
        {
            var rows = ParseCsv(File.ReadAllText(csvPath, ResolveEncoding(source.EncodingName)));
            var result = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                if (row.Count < 2)
                    continue;
                if (!string.Equals(row[0], "表", StringComparison.Ordinal))
                    continue;

                string nominalSize = NormalizeNominalSize(row[1]);
                if (string.IsNullOrEmpty(nominalSize))
                    continue;

                var lengths = new List<int>();
                // 0始まりで index 25 以降が l の値（1始まり index 26 以降）
                for (int i = 25; i < row.Count; i++)
                {
                    string cell = row[i]?.Trim();
                    if (string.IsNullOrEmpty(cell))
                        continue;

                    if (double.TryParse(cell, out double value) && value > 0)
                        lengths.Add((int)Math.Round(value));
                }

                if (lengths.Count > 0)
                    result[nominalSize] = lengths.Distinct().OrderBy(x => x).ToList();
            }

            return result;
        }

        /// <summary>
        /// The three Shift_JIS spellings map to code page 932, as does a blank name. Any other name
        /// goes to Encoding.GetEncoding, which throws for unknown names.
        /// </summary>
        private static Encoding ResolveEncoding(string encodingName)
        {
            if (string.IsNullOrWhiteSpace(encodingName))
                return Encoding.GetEncoding(932);

            string normalized = encodingName.Trim().ToLowerInvariant();
            if (normalized == "sjis" || normalized == "shift-jis" || normalized == "shift_jis")
                return Encoding.GetEncoding(932);

            return Encoding.GetEncoding(encodingName);
        }

        /// <summary>
        /// Example: " (m 8) " is trimmed to "(m 8)", then to "m 8", then "m8", and finally "M8".
        /// Only outer parentheses are removed.
        /// </summary>
        private static string NormalizeNominalSize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value
                .Trim()
                .Trim('(', ')')
                .Replace(" ", "")
                .ToUpperInvariant();
        }

        /// <summary>
        /// Splits on line breaks before parsing quotes, so a quoted field that spans lines is split
        /// across two rows.
        /// </summary>
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    rows.Add(ParseCsvLine(line));
                }
            }
            return rows;
        }

        /// <summary>
        /// Quotes toggle quoted mode and are not copied, and a doubled quote inside quotes becomes
        /// one literal quote. Example: a,"b,c","d""e" gives [a, b,c, d"e]. An empty line gives one
        /// empty cell, and a trailing comma adds an empty final cell.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    cells.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }

            cells.Add(sb.ToString());
            return cells;
        }
    }

    public class HoleData
    {
        public long PartId { get; set; }
        public string PartName { get; set; }
        public HoleType Type { get; set; }
        public double[] Origin { get; set; }
        public double[] ZVector { get; set; }
        public double Diameter { get; set; }
        public string NominalSize { get; set; }
        public double Depth { get; set; }
        public double CounterboreDiameter { get; set; }
        public double CounterboreDepth { get; set; }
        public bool IsThrough { get; set; }
        public double CountersinkDiameter { get; set; }
        public double CountersinkDepth { get; set; }
        public double PilotDiameter { get; set; }
        public double PilotDepth { get; set; }
        public double[] EntryEdgeCenter { get; set; }
        public double[] BottomEdgeCenter { get; set; }

        /// <summary>
        /// Origin and ZVector start as zero 3-vectors, while EntryEdgeCenter and BottomEdgeCenter
        /// stay null until assigned.
        /// </summary>
        public HoleData()
        {
            Origin = new double[3];
            ZVector = new double[3];
        }
    }

    /// <summary>
    /// Pairs a message with the measured and recommended engagement values, for example one
    /// obtained from GetMinimumRecommendedEngagement.
    /// </summary>
    public class BoltPlacementWarning
    {
        public string Message { get; set; }
        public double ActualEngagement { get; set; }
        public double RecommendedEngagement { get; set; }
    }
}
