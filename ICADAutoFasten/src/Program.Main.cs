using sxnet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace ICADAutoFasten
{
    public partial class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InitializeLogging();
            Stopwatch mainTimer = Stopwatch.StartNew();
            try
        {
            Console.WriteLine("=== ICADAutoFasten C# Tool ===");
            
            // 設定ファイル読み込み
            BoltConfig config = null;
            Stopwatch stepTimer = Stopwatch.StartNew();
            try
            {
                // A failed load leaves config null; every later use falls back through ?. and ??
                // defaults, e.g. a coordinate tolerance of 0.5.
                config = BoltConfig.Load("bolt_placement.json");
                Console.WriteLine("config load success.");
                foreach (var warning in config.GetConfigurationWarnings())
                {
                    Console.WriteLine($"[WARN] {warning}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] config load failed: {ex.Message}");
            }
            finally
            {
                LogElapsed("config load", stepTimer);
            }

            // Clear cached detection state left over from a previous run in the same process.
            ResetDetectionCaches();

            // iCAD接続
            SxWF sxWf = null;
            stepTimer = Stopwatch.StartNew();
            try
            {
                sxWf = SxWF.getActive();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] iCAD接続失敗: {ex.Message}");
                ShowErrorDialog("iCAD接続に失敗しました。\r\n" + ex.Message, "ICADAutoFasten");
                // Only an unavailable communication channel terminates the process with exit code
                // 1; other connection failures return normally after the dialog.
                if (IsIcadCommunicationUnavailable(ex))
                {
                    Console.WriteLine("[ERROR] iCAD通信不可のためアプリケーションを終了します。");
                    Environment.Exit(1);
                }
                // The finally block still logs the connect time before this return takes effect.
                return;
            }
            finally
            {
                LogElapsed("icad connect", stepTimer);
            }

            if (sxWf == null)
            {
                Console.WriteLine("[ERROR] アクティブなiCADウィンドウが見つかりません。");
                Console.WriteLine("iCADでモデルを表示した状態で実行してください。");
                ShowErrorDialog("アクティブなiCADウィンドウが見つかりません。\r\niCADでモデルを表示した状態で実行してください。", "ICADAutoFasten");
                return;
            }

            if (!ShowInfoDialog(
                "要素を選択してから実行してください\r\n" +
                "・1個選択 → 選択要素＋近傍要素を処理\r\n" +
                "・複数選択 → 選択した要素のみ処理",
                "実行対象の確認"))
            {
                Console.WriteLine("実行前ダイアログでキャンセルされました。");
                return;
            }

            Console.WriteLine("選択済みの要素/パーツを取得します（未選択では実行しません）...");
            stepTimer = Stopwatch.StartNew();
            var targetEntities = new List<object>();
            var originalEntityIds = new HashSet<long>();
            bool hasExplicitSelection = false;
            try
            {
                Stopwatch selectedFetchTimer = Stopwatch.StartNew();
                // Retries the selection read, up to 6 attempts with 150 as the delay argument,
                // since a single read may return nothing.
                List<object> selected = GetCurrentSelectionEntitiesWithRetry(6, 150);
                LogElapsed("selection.fetch current selection", selectedFetchTimer);
                if (selected.Count > 0)
                {
                    Console.WriteLine($"{selected.Count} 個のエンティティが選択されています。");
                    Stopwatch normalizeTimer = Stopwatch.StartNew();
                    var normalizedIds = new HashSet<long>();
                    foreach (dynamic raw in selected)
                    {
                        dynamic normalized = NormalizeSelectedEntity(raw);
                        long normalizedId = GetEntityId(normalized);
                        // Normalizing can map several raw selections to the same part; the id set
                        // keeps each part once, in first-seen order.
                        if (normalized != null && normalizedId != 0 && normalizedIds.Add(normalizedId))
                        {
                            targetEntities.Add(normalized);
                            originalEntityIds.Add(normalizedId);
                        }
                    }
                    LogElapsed("selection.normalize explicit selection", normalizeTimer);
                    // A non-empty selection can still yield no targets when every item normalizes
                    // to null or id 0; the empty-target check below then stops the run.
                    if (targetEntities.Count == 0)
                    {
                        Console.WriteLine("選択エンティティを処理対象にできませんでした。選択状態を確認して再実行してください。");
                    }
                    else
                    {
                        hasExplicitSelection = true;
                        Console.WriteLine($"{targetEntities.Count} 個の選択エンティティを処理対象にします。");

                        if (targetEntities.Count == 1)
                        {
                            // Single selection mode: automatically find nearby elements/parts.
                            Console.WriteLine("周囲の要素/パーツを自動的に検索中...");
                            Stopwatch nearbyTimer = Stopwatch.StartNew();
                            dynamic mainEntity = targetEntities[0];
                            dynamic extent = TryGet(() => mainEntity.getExtent());
                            if (extent != null)
                            {
                                // The search box is the selected part's extent grown by 2.0 on
                                // every side; the same margin is reused below so only candidates
                                // whose own extent overlaps that grown box are added.
                                double margin = 2.0;
                                SxBox searchBox = new SxBox();
                                searchBox.min = new SxPos((float)((double)extent.x.min - margin), (float)((double)extent.y.min - margin), (float)((double)extent.z.min - margin));
                                searchBox.max = new SxPos((float)((double)extent.x.max + margin), (float)((double)extent.y.max + margin), (float)((double)extent.z.max + margin));

                                // The box query is coarse, so each returned entity is normalized,
                                // deduplicated by id, screened for fasteners and re-checked
                                // against the margin before it joins the targets.
                                SxEnt[] nearby = sxWf.getEntList(searchBox, true);
                                if (nearby != null)
                                {
                                    var nearbyList = new List<object>();
                                    // Handles both an array result and a single entity so the loop
                                    // below always works on a list.
                                    if (nearby.GetType().IsArray)
                                    {
                                        foreach (var itemObj in nearby)
                                        {
                                            nearbyList.Add(itemObj);
                                        }
                                    }
                                    else
                                    {
                                        nearbyList.Add(nearby);
                                    }

                                    foreach (dynamic ent in nearbyList)
                                    {
                                        dynamic candidate = NormalizeSelectedEntity(ent);
                                        long entId = GetEntityId(candidate);
                                        // Id 0 means no usable id; such entities are skipped
                                        // because the id set is what prevents duplicates and
                                        // drives the later pair filter.
                                        if (candidate != null && entId != 0 && !originalEntityIds.Contains(entId) && !IsFastenerEntity(candidate))
                                        {
                                            // Defaults to false when the comparison throws, so a
                                            // failing isEqual never excludes a candidate by
                                            // itself.
                                            bool isSameEntity = TryGet(() => candidate.isEqual(mainEntity), false);
                                            if (!isSameEntity)
                                            {
                                                dynamic candidateExtent = TryGet(() => candidate.getExtent());
                                                if (candidateExtent != null)
                                                {
                                                    // isValid defaults to true when the call fails, so
                                                    // only an explicit false rejects a candidate. Strict
                                                    // comparisons mean extents that merely touch the
                                                    // grown box are not added.
                                                    if (TryGet(() => (bool)candidate.isValid(), true) &&
                                                        candidateExtent.x.min < extent.x.max + margin &&
                                                        candidateExtent.x.max > extent.x.min - margin &&
                                                        candidateExtent.y.min < extent.y.max + margin &&
                                                        candidateExtent.y.max > extent.y.min - margin &&
                                                        candidateExtent.z.min < extent.z.max + margin &&
                                                        candidateExtent.z.max > extent.z.min - margin)
                                                    {
                                                        targetEntities.Add(candidate);
                                                        // Nearby parts are added to originalEntityIds too,
                                                        // so the later match filter keeps pairs on them as
                                                        // well as on the selected part.
                                                        originalEntityIds.Add(entId);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (targetEntities.Count > 1)
                                    {
                                        Console.WriteLine($"近接する {targetEntities.Count - 1} 個の要素/パーツを追加しました。");
                                    }
                                }
                            }
                            LogElapsed("selection.single expand nearby", nearbyTimer);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("選択エンティティがありません。対象パーツを選択してから再実行してください。");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 選択処理中にエラー: {ex.Message}");
            }
            Console.WriteLine($"[TIME] selection and target expansion: {stepTimer.ElapsedMilliseconds} ms");

            if (targetEntities.Count == 0)
            {
                Console.WriteLine("対象要素/パーツが見つかりませんでした。");
                ShowErrorDialog("対象要素またはパーツが見つかりませんでした。\r\n対象パーツを選択してから再実行してください。", "ICADAutoFasten");
                return;
            }

            // 穴情報を取得
            Console.WriteLine("穴情報を取得中...");
            Stopwatch holeTimer = Stopwatch.StartNew();
            var extractor = new HoleExtractor(config);
            var holes = new List<HoleData>();

            foreach (dynamic entObj in targetEntities)
            {
                Stopwatch partTimer = Stopwatch.StartNew();
                List<HoleData> partHoles = extractor.ExtractHoles(entObj);
                string partName = TryGet(() => (string)entObj.name, "Unknown");
                long partId = GetEntityId(entObj);
                Console.WriteLine($"[TIME] hole extraction part={partName} id={partId}: {partTimer.ElapsedMilliseconds} ms, holes={partHoles.Count}");
                if (partHoles.Count > 0)
                {
                    holes.AddRange(partHoles);
                }
            }
            LogElapsed("hole extraction total", holeTimer);
            Console.WriteLine($"{holes.Count} 個の穴を検出しました。");

            // 既存ボルト検出（再実行時の重複防止用）
            double coordTol = Math.Max(config?.CoordTol ?? 0.5, 0.1);
            Stopwatch existingScanTimer = Stopwatch.StartNew();
            ExistingBoltScanResult existingScan = CollectExistingFastenerScan(sxWf, targetEntities, originalEntityIds);
            LogElapsed("existing fastener scan", existingScanTimer);
            // Counts fasteners found by origin and those that only had a bounding box; both kinds
            // feed the duplicate guard.
            int existingTotal = existingScan.Positions.Count + existingScan.BBoxes.Count;
            if (existingTotal > 0)
            {
                Console.WriteLine($"検出された既存ボルト/ねじ数: {existingTotal} " +
                    $"(origin={existingScan.Positions.Count}, bboxFallback={existingScan.BBoxes.Count})");
            }

            // 穴マッチング
            var matcher = new ProximityMatcher(config?.CoordTol ?? 0.5, 0.95, config?.MaxAxialDistMm ?? 500.0, config?.ThinPlateThresholdRatio ?? 0.5, config?.StandardThreadEngagementRatio ?? 1.5, config?.ThinPlateThroughExtraMm ?? 2.0);
            // Any type other than Tap or Unknown is treated as a clearance hole; Unknown holes
            // never take part in matching.
            var clears = holes.FindAll(h => h.Type != HoleType.Tap && h.Type != HoleType.Unknown);
            var taps = holes.FindAll(h => h.Type == HoleType.Tap);
            // Placement match tolerance is four times the coordinate tolerance but at least 2.0;
            // with the default 0.5 it is exactly 2.0.
            double matchTol = Math.Max(2.0, (config?.CoordTol ?? 0.5) * 4.0);
            Stopwatch matchingTimer = Stopwatch.StartNew();
            var matches = matcher.MatchHoles(clears, taps);
            LogElapsed("hole matching", matchingTimer);
            
            // When a selection was made, keep only pairs involving the target entities
            if (hasExplicitSelection)
            {
                // A pair survives when either hole lies on a target part, so a pair reaching into
                // an untargeted part is still placed.
                matches = matches.FindAll(m => originalEntityIds.Contains(m.ClearanceHole.PartId) || 
                                              originalEntityIds.Contains(m.TapHole.PartId));
            }

            Console.WriteLine($"Found {matches.Count} matching hole pairs (after selection filtering).");
            Console.WriteLine(new string('=', 30));

            // ボルト配置
            if (matches.Count > 0)
            {
                Stopwatch placementTimer = Stopwatch.StartNew();
                var duplicateGuard = new PlacementDuplicateGuard(
                    existingScan.Positions,
                    existingScan.PositionSources,
                    existingScan.BBoxes,
                    coordTol,
                    matchTol
                );

                var placer = new BoltPlacer(config, duplicateGuard);
                var placementErrors = new List<PlacementErrorItem>();
                // Errors are collected into placementErrors while size mismatches are returned, so
                // each review happens in its own dialog afterwards.
                List<SizeMismatchItem> sizeMismatches = placer.PlaceBolts(matches, placementErrors);

                // Handle size mismatch review (user can approve replacement by a different size)
                if (sizeMismatches.Count > 0)
                {
                    // Each mismatch the user approves is placed right away through the override
                    // callback, using the same placer and duplicate guard.
                    using (var mismatchForm = new SizeMismatchReviewForm(
                        sizeMismatches,
                        item => placer.PlaceBoltWithSizeOverride(item)))
                    {
                        mismatchForm.ShowDialog();
                    }
                }
                
                // Show error review dialog if there are errors
                if (placementErrors.Count > 0)
                {
                    using (var errorForm = new PlacementErrorReviewForm(placementErrors))
                    {
                        errorForm.ShowDialog();
                    }
                }
                // Placement time includes both modal reviews, so it counts time the user spends in
                // the dialogs.
                LogElapsed("bolt placement", placementTimer);
            }
            else
            {
                Console.WriteLine("一致する穴のペアが見つかりませんでした。");
            }

            Console.WriteLine("処理が完了しました。");
            LogElapsed("total", mainTimer);
        }
        finally
        {
            // The log writer is disposed on every exit path except Environment.Exit, which skips
            // this finally block.
            _logWriter?.Dispose();
        }
        }
    }
}
