/*
 * Places bolt parts for matched tap/clearance hole pairs into the model through the sxnet
 * machine-part API. For each match, TryPlaceBolt checks the optional duplicate guard and resolves
 * the tap and clearance sizes. It sets size mismatches aside for a later forced call through
 * PlaceBoltWithSizeOverride. It then picks a bolt file and length from BoltConfig, writes length
 * and thread parameters into the part pattern, and opens it at the match's final origin with axes
 * from ComputeBoltVectors. Most failures are logged to the console and reported as false. The
 * missing-pattern warning set lives for the whole instance, and the guard records each successful
 * placement so later matches at that spot are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using sxnet;

namespace ICADAutoFasten
{
    /// <summary>
    /// ボルト配置クラス
    /// </summary>
    public class BoltPlacer
    {
        /// <summary>
        /// Placement-stage profile helper. Writes the elapsed time of a phase
        /// to the console.
        /// </summary>
        private static void LogPlacementElapsed(string phase, Stopwatch stopwatch)
        {
            // A null stopwatch means timing is not wanted, so nothing is printed.
            if (stopwatch == null)
            {
                return;
            }
            Console.WriteLine($"[TIME] {phase}: {stopwatch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// May be null; every use goes through ?. with a fallback. A null config leaves
        /// resolvedBoltPath null, though, so each placement then stops at the missing-file check.
        /// </summary>
        private readonly BoltConfig _config;
        /// <summary>
        /// Optional; when null, no match is skipped as a duplicate and no placement is recorded.
        /// </summary>
        private readonly PlacementDuplicateGuard _duplicateGuard;

        // (boltFileName|patternName) の組でユニーク管理し、警告の重複出力を防ぐ
        private readonly HashSet<string> _missingPatternWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public BoltPlacer(BoltConfig config, PlacementDuplicateGuard duplicateGuard = null)
        {
            _config = config;
            _duplicateGuard = duplicateGuard;
        }

        /// <summary>
        /// マッチ結果に基づいてボルトを配置します
        /// </summary>
        public List<SizeMismatchItem> PlaceBolts(List<BoltMatch> matches, List<PlacementErrorItem> errorItems)
        {
            // Each match is tried on its own and its bool result is ignored. The caller receives
            // only the deferred mismatches, while length failures go into errorItems, which may be
            // null.
            var mismatchItems = new List<SizeMismatchItem>();

            foreach (var match in matches)
            {
                TryPlaceBolt(match, allowSizeMismatch: false, mismatchItems, errorItems);
            }

            return mismatchItems;
        }

        /// <summary>
        /// サイズ不一致スキップ項目について、座標補正後の内容は維持したまま
        /// 要求された呼び径のボルトモデルを強制配置します。
        /// </summary>
        public bool PlaceBoltWithSizeOverride(SizeMismatchItem mismatchItem)
        {
            // A null item or a null Match returns false without any log line.
            if (mismatchItem?.Match == null)
            {
                return false;
            }

            // allowSizeMismatch true skips the mismatch deferral. With mismatchItems null and
            // errorItems left at its default null, a length failure here is only logged, not
            // collected.
            return TryPlaceBolt(
                mismatchItem.Match,
                allowSizeMismatch: true,
                mismatchItems: null
            );
        }

        private bool TryPlaceBolt(
            BoltMatch match,
            bool allowSizeMismatch,
            List<SizeMismatchItem> mismatchItems,
            List<PlacementErrorItem> errorItems = null
        )
        {
            // The overall time is printed only when placement succeeds.
            var placementStopwatch = Stopwatch.StartNew();
            // The duplicate check comes first, so a skipped duplicate emits no size or length
            // warnings.
            if (_duplicateGuard != null && _duplicateGuard.ShouldSkip(match))
            {
                Console.WriteLine("[INFO] 既存ボルトと重複するためスキップ: " +
                    $"Pos=({match.FinalOrigin[0]:F1}, {match.FinalOrigin[1]:F1}, {match.FinalOrigin[2]:F1})");
                return false;
            }

            // ボルト呼び径（穴形状から取得した寸法を設定値でマッピング）
            string tapSize = match.TapHole.NominalSize ??
                _config?.ResolveTapSizeFromDiameter(match.TapHole.Diameter);
            // An explicit NominalSize on the tap hole wins; only when it is null is the diameter
            // mapped through config. A blank result stops placement.
            if (string.IsNullOrWhiteSpace(tapSize))
            {
                Console.WriteLine($"[WARN] タップ呼び径を特定できないためスキップ: Dia={match.TapHole.Diameter}mm, " +
                    $"Pos=({match.TapHole.Origin[0]:F1}, {match.TapHole.Origin[1]:F1}, {match.TapHole.Origin[2]:F1})");
                return false;
            }

            // サイズ不一致警告
            string clearanceSize = match.ClearanceHole.NominalSize ??
                _config?.ResolveSizeFromDiameter(match.ClearanceHole.Diameter);
            // A mismatch needs a resolved clearance size, so an unresolvable clearance hole never
            // blocks placement. The comparison is an ordinal, case-sensitive string compare.
            if (!string.IsNullOrEmpty(clearanceSize) && tapSize != clearanceSize)
            {
                Console.WriteLine($"[WARN] サイズ不一致の可能性があります: Tap={tapSize}, " +
                    $"Kiri_Dia={match.ClearanceHole.Diameter}mm({clearanceSize})");
                if (!allowSizeMismatch)
                {
                    // CanForcePlace is true when no minimum is known or the clearance diameter
                    // reaches it within 1e-9. For example, a minimum of 9.0 with a 9.0 mm hole is
                    // allowed, but an 8.5 mm hole is not.
                    var minimumDiameter =
                        _config?.GetMinimumDiameterForSize(tapSize);
                    mismatchItems?.Add(new SizeMismatchItem
                    {
                        Match = match,
                        TapSize = tapSize,
                        ClearanceSize = clearanceSize,
                        ClearanceDiameter = match.ClearanceHole.Diameter,
                        MinRequiredDiameter = minimumDiameter,
                        CanForcePlace =
                            !minimumDiameter.HasValue ||
                            match.ClearanceHole.Diameter + 1e-9 >= minimumDiameter.Value
                    });
                    // Deferred items are not placed in this pass.
                    return false;
                }
            }

            // ボルトファイルパス
            var specStopwatch = Stopwatch.StartNew();
            // The hole type chooses the bolt file, falling back to the default file name when
            // config is null or returns null.
            string boltFileName = _config?.GetBoltFileForHoleType(match.ClearanceHole.Type)
                               ?? "六角穴付きボルト@3DPARAM.icd";
            string resolvedBoltPath = _config?.ResolveBoltPath(boltFileName);
            string fileName = _config?.ResolveBoltFileName(boltFileName)
                             ?? Path.GetFileName(boltFileName);
            string dir = string.IsNullOrWhiteSpace(resolvedBoltPath)
                ? null
                : Path.GetDirectoryName(resolvedBoltPath);
            LogPlacementElapsed("place.resolve bolt spec", specStopwatch);
            // A blank resolved path gives a null dir, which is treated as a missing bolt file.
            if (dir == null)
            {
                Console.WriteLine($"[WARN] ボルトファイルが見つかりません: {boltFileName}");
                return false;
            }

            // ねじかかり = シート面から雌ねじ導入部まで + 雌ねじ導入部からタップ穴底まで。
            // 推奨ねじかかりを満たすための長さ範囲は、呼び径の上限だけで決めない。
            double maxBoltLength = double.IsInfinity(match.MaxThreadEngagement)
                ? double.PositiveInfinity
                : match.SeatToTapEntryLength + match.MaxThreadEngagement;

            // Only a warning; SelectBoltLength is still called for the missing size.
            if (_config != null &&
                !_config.HasBoltLengthDefinition(boltFileName, tapSize) &&
                _config.ShouldWarnMissingBoltLengthDefinition(boltFileName, tapSize))
            {
                Console.WriteLine($"[WARN] ボルト長CSVにサイズ定義がありません: {tapSize} ({fileName})");
            }

            var lengthStopwatch = Stopwatch.StartNew();
            // maxBoltLength is the seat-to-entry length plus the maximum engagement, or unbounded
            // when that maximum is infinite; for example, 12 + 15 caps the length at 27. Without
            // config, the suggested length is simply rounded up (23.2 becomes 24) and the cap is
            // ignored.
            int boltLength = _config?.SelectBoltLength(
                boltFileName,
                tapSize,
                match.SuggestedLength,
                maxBoltLength,
                match.IsThinPlateThroughTap
            ) ?? (int)Math.Ceiling(match.SuggestedLength);
            LogPlacementElapsed("place.select bolt length", lengthStopwatch);
            // A non-positive length means no listed length fits the allowed engagement, so the
            // match is recorded as a length-exceeded error.
            if (boltLength <= 0)
            {
                Console.WriteLine($"[WARN] 許容ねじかかり内で使用可能なボルト長がありません: {tapSize} {fileName}");
                errorItems?.Add(new PlacementErrorItem
                {
                    Match = match,
                    TapSize = tapSize,
                    ErrorMessage = "長さ超過"
                });
                return false;
            }

            // 選択した長さに対するねじ部長さ（雌ねじ導入部以降のねじかかり）
            double engagement = Math.Max(0.0, boltLength - match.SeatToTapEntryLength);
            // Engagement is the bolt length minus the seat-to-entry length, floored at 0; for
            // example, 30 - 12 gives 18. The tap diameter is used for the recommendation unless it
            // is 0 or less, in which case the clearance diameter is used.
            double effectiveBoltDiameter = match.TapHole.Diameter > 0.0
                ? match.TapHole.Diameter
                : match.ClearanceHole.Diameter;
            double recommendedEngagement =
                _config?.GetMinimumRecommendedEngagement(
                    effectiveBoltDiameter,
                    match.IsThinPlateThroughTap
                ) ?? 0.0;
            // A shortfall only warns; the bolt is still placed at the chosen length.
            if (engagement + 1e-9 < recommendedEngagement)
            {
                Console.WriteLine(
                    $"[WARN] ねじかかり不足: actual={engagement:F2}mm, " +
                    $"recommended={recommendedEngagement:F2}mm, " +
                    $"thinThrough={match.IsThinPlateThroughTap}");
            }

            // ボルト配置方向ベクトル
            var (placementDirectionVec, xDirVec) =
                ComputeBoltVectors(match.PlacementDirection);

            // Exceptions from the part API inside this block are caught below and turned into a
            // false result.
            try
            {
                var constructStopwatch = Stopwatch.StartNew();
                var mpart = new SxFileMachinePart(dir, fileName);
                LogPlacementElapsed("place.create machine part", constructStopwatch);

                // パターン確認（不一致時は警告して未解決パターン名を記録）
                var patternLookupStopwatch = Stopwatch.StartNew();
                var patterns = mpart.getPatternNames();
                // The pattern name defaults to the tap size even when no patterns could be read,
                // so open is still attempted with it.
                string patternName = tapSize;
                // The key is the file name plus the size, so each warning prints once per
                // BoltPlacer instance.
                string patternWarningKey = fileName + "|" + tapSize;
                if (patterns == null || patterns.Length == 0)
                {
                    if (_missingPatternWarnings.Add(patternWarningKey))
                    {
                        Console.WriteLine($"[WARN] ボルト部品パターンを取得できません: {fileName}");
                    }
                }
                else if (!patterns.Contains(tapSize))
                {
                    // パターン名が NominalSize と完全一致しない場合は部分一致で探す
                    string partialMatch = patterns.FirstOrDefault(p =>
                        p.IndexOf(tapSize, StringComparison.OrdinalIgnoreCase) >= 0);
                    // The first pattern that contains the size text, ignoring case, is used.
                    // Otherwise patternName stays as tapSize.
                    if (partialMatch != null)
                    {
                        patternName = partialMatch;
                    }
                    else if (_missingPatternWarnings.Add(patternWarningKey))
                    {
                        Console.WriteLine($"[WARN] 該当するサイズが部品パターンに見つかりません: {tapSize} ({fileName})");
                        Console.WriteLine($"  利用可能なパターン: {string.Join(", ", patterns)}");
                    }
                }

                // パターンパラメータを設定（パターン名が見つかった場合）
                bool parametersSet = false;
                LogPlacementElapsed("place.get patterns", patternLookupStopwatch);
                var parameterStopwatch = Stopwatch.StartNew();
                // Parameter errors are not fatal; the bolt is then opened with the pattern's own
                // values.
                try
                {
                    double[] paramValues = mpart.getVarValues(patternName);
                    if (paramValues != null)
                    {
                        // ボルト長さパラメータを設定（l を優先。Lは互換用）
                        string[] lengthParamNames = { "l", "L" };
                        // "l" is tried before "L", and the first name whose index falls inside the
                        // value array receives the length.
                        foreach (var paramName in lengthParamNames)
                        {
                            int lengthParamIndex = mpart.getVarIndex(paramName);
                            if (lengthParamIndex >= 0 && lengthParamIndex < paramValues.Length)
                            {
                                paramValues[lengthParamIndex] = boltLength;
                                parametersSet = true;
                                break;
                            }
                        }

                        // "b" receives the engagement in the array, but it is written back only if
                        // a length parameter was also set.
                        int engageParamIndex = mpart.getVarIndex("b");
                        if (engageParamIndex >= 0 && engageParamIndex < paramValues.Length)
                        {
                            paramValues[engageParamIndex] = engagement;
                        }

                        if (parametersSet)
                        {
                            // Values are written back only when the length was set, so a pattern
                            // with no length parameter keeps its defaults, including b.
                            mpart.setVarValues(patternName, paramValues);
                            if (engageParamIndex >= 0 && engageParamIndex < paramValues.Length)
                            {
                                Console.WriteLine($"[INFO] ねじ部長さ設定: b={engagement:F2}mm");
                            }
                        }
                    }
                }
                catch (Exception paramEx)
                {
                    Console.WriteLine($"[INFO] パラメータ設定をスキップ: {paramEx.Message}");
                }

                LogPlacementElapsed("place.set params", parameterStopwatch);

                // The sxnet position and vector types take floats, so the doubles are narrowed
                // here.
                var pos = new SxPos((float)match.FinalOrigin[0], (float)match.FinalOrigin[1], (float)match.FinalOrigin[2]);
                var vecPlacement = new SxVec((float)placementDirectionVec[0], (float)placementDirectionVec[1], (float)placementDirectionVec[2]);
                var vecXDir = new SxVec((float)xDirVec[0], (float)xDirVec[1], (float)xDirVec[2]);

                var openStopwatch = Stopwatch.StartNew();
                var solids = mpart.open(1, patternName, pos, vecPlacement, vecXDir, true);
                LogPlacementElapsed("place.open", openStopwatch);
                // A null result from open is treated as a failed placement.
                if (solids == null)
                {
                    Console.WriteLine($"[WARN] ボルト配置失敗: {patternName} {fileName}");
                    return false;
                }
                Console.WriteLine(
                    $"[OK] 配置完了: [{patternName}] {fileName} " +
                    $"(L={boltLength}mm, Engage={engagement:F2}mm, ParamSet={parametersSet})");
                // The origin is recorded only after a successful open, so failed attempts never
                // block later matches.
                _duplicateGuard?.RecordPlaced(match.FinalOrigin);
                LogPlacementElapsed("place.single total", placementStopwatch);
                Console.WriteLine(new string('-', 30));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] ボルト配置中に例外: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ボルト配置方向ベクトルを計算します
        /// </summary>
        /// <param name="boltDirection">穴方向</param>
        /// <returns>placement (placement), xDir (vecXDir)</returns>
        public static (double[] placement, double[] xDir) ComputeBoltVectors(
            double[] boltDirection)
        {
            // The normalized hole direction serves as the local X axis; a zero-length direction
            // becomes +Z.
            double[] xAxis = Normalize(boltDirection);

            // World Z is used as the helper axis unless the direction is within about 0.9 of it,
            // then X, then Y. This keeps the cross product below from collapsing to zero.
            double[] up = Math.Abs(xAxis[2]) < 0.9 ? new double[] { 0, 0, 1 }
                        : Math.Abs(xAxis[0]) < 0.9 ? new double[] { 1, 0, 0 }
                        : new double[] { 0, 1, 0 };

            // y = x × up is perpendicular to the hole and z = y × x completes the frame. Both
            // returned vectors are perpendicular to the hole direction. For direction (0,0,1), up
            // is (1,0,0), y is (0,1,0) and z is (1,0,0), so the result is placement (0,1,0) and
            // xDir (1,0,0).
            double[] yAxis = Normalize(CrossProduct(xAxis, up));
            double[] zAxis = Normalize(CrossProduct(yAxis, xAxis));

            return (yAxis, zAxis);
        }

        private static double[] Normalize(double[] v)
        {
            // Lengths under 1e-10 are treated as zero and replaced by +Z rather than divided.
            double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            if (len < 1e-10)
                return new double[] { 0, 0, 1 };
            return new double[] { v[0] / len, v[1] / len, v[2] / len };
        }

        private static double[] CrossProduct(double[] a, double[] b)
        {
            // Standard right-handed cross product a × b.
            return new double[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0]
            };
        }
    }
}
