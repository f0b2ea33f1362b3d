/*
 * Drives the whole tool through TestModel.RunTool, answering each form it shows in a callback. It
 * then checks the log text and the parts written back to the model file. The cases cover a normal
 * run followed by a repeat and cancelling in the guide dialog. They also cover a missing model or
 * selection, and a model whose pairs give size mismatches and a length error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class ProgramMainTests
    {
        /// <summary>
        /// Counts literal occurrences; Regex.Escape keeps brackets such as those in "[OK]" from
        /// being read as a pattern.
        /// </summary>
        private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        /// <summary>
        /// Top plate 2 mm thick over a base plate with M6 taps: a 9 mm hole (M8) and a 5.5 mm hole
        /// (M5) over 12 mm deep taps, and a 6.6 mm hole (M6) over a 3 mm deep one.
        /// </summary>
        private static string WriteReviewModel() => TestModel.Write(new long[] { 1, 2 },
            TestModel.Plate(1, "上板", 10, 12, new[]
            {
                TestModel.Hole("キリ穴", "", 20, 30, 12, true, ("d", 9), ("l", 2)),
                TestModel.Hole("キリ穴", "", 50, 30, 12, true, ("d", 5.5), ("l", 2)),
                TestModel.Hole("キリ穴", "", 80, 30, 12, true, ("d", 6.6), ("l", 2))
            }),
            TestModel.Plate(2, "下板", -5, 10, new[]
            {
                TestModel.Hole("タップ穴", "M6", 20, 30, 10, false, ("d", 6), ("l", 12)),
                TestModel.Hole("タップ穴", "M6", 50, 30, 10, false, ("d", 6), ("l", 12)),
                TestModel.Hole("タップ穴", "M6", 80, 30, 10, false, ("d", 6), ("l", 3))
            }));

        /// <summary>
        /// Clicks the button on the shown form whose text is exactly this string.
        /// </summary>
        private static void Press(Form form, string button) => TestModel.Find<Button>(form, b => b.Text == button).PerformClick();

        [Fact]
        public void SampleRunPlacesTheBoltsAndASecondRunSkipsThem()
        {
            string model = TestModel.CopySample();
            var guides = new List<Form>();

            string log = TestModel.RunTool(form => { guides.Add(form); Press(form, "OK"); });

            var guide = Assert.IsType<ExecutionGuideDialog>(Assert.Single(guides));
            Assert.StartsWith("実行対象の確認 (v", guide.Text);
            Assert.Contains("config load success.", log);
            Assert.Contains("近接する 1 個の要素/パーツを追加しました。", log);
            Assert.Contains("6 個の穴を検出しました。", log);
            // The sample gives three pairs: two are placed and one is skipped as a duplicate of a
            // bolt already in the model.
            Assert.Equal(2, Count(log, "[OK] 配置完了"));
            Assert.Equal(1, Count(log, "既存ボルトと重複するためスキップ"));
            var placed = TestModel.Parts(model).Skip(3).ToList();
            Assert.Equal(2, placed.Count);
            Assert.Equal("六角穴付きボルト M6", (string)placed[0].name);
            Assert.Equal(new[] { 20.0, 30.0, 20.0 }, new[] { (double)placed[0].origin.x, (double)placed[0].origin.y, (double)placed[0].origin.z });
            // The first bolt is M6 at (20, 30, 20) with l 20 and b 10; the second is M8 with l 16,
            // and its computed b is rounded to three places.
            Assert.Equal((20.0, 10.0), ((double)placed[0].vars.l, (double)placed[0].vars.b));
            Assert.Equal("M8", (string)placed[1].pattern);
            Assert.Equal((16.0, 14.6), ((double)placed[1].vars.l, Math.Round((double)placed[1].vars.b, 3)));

            // The second run on the same file sees the two new bolts, so all three pairs are
            // skipped and the model keeps five parts.
            log = TestModel.RunTool(form => Press(form, "OK"));

            Assert.Equal(0, Count(log, "[OK] 配置完了"));
            Assert.Equal(3, Count(log, "既存ボルトと重複するためスキップ"));
            Assert.Equal(5, TestModel.Parts(model).Count);
        }

        [Fact]
        public void CancelInTheGuideStopsTheRun()
        {
            string model = TestModel.CopySample();

            // Cancelling ends the run before holes are read, so no hole log appears and the
            // sample's three parts remain.
            string log = TestModel.RunTool(form => Press(form, "キャンセル"));

            Assert.Contains("実行前ダイアログでキャンセルされました。", log);
            Assert.DoesNotContain("穴情報を取得中", log);
            Assert.Equal(3, TestModel.Parts(model).Count);
        }

        [Fact]
        public void NoModelWindowOrNoSelectionShowsAnError()
        {
            // The model path points at a file that does not exist, so only one error form, titled
            // ICADAutoFasten, is shown.
            Environment.SetEnvironmentVariable("SXNET_MODEL", Path.Combine(Path.GetTempPath(), "no_such_model.json"));
            var shown = new List<string>();

            string log = TestModel.RunTool(form => { shown.Add(form.Text); form.Close(); });

            Assert.Equal(new[] { "ICADAutoFasten" }, shown);
            Assert.Contains("アクティブなiCADウィンドウが見つかりません。", log);

            // An empty id list means nothing is selected: the guide is answered with OK and the
            // error form follows as the second form.
            TestModel.Write(new long[0], TestModel.Plate(1, "上板", 10, 20, new object[0]));
            shown.Clear();
            log = TestModel.RunTool(form => { shown.Add(form.Text); Press(form, "OK"); });

            Assert.Equal(2, shown.Count);
            Assert.Equal("ICADAutoFasten", shown[1]);
            Assert.Contains("対象要素/パーツが見つかりませんでした。", log);
        }

        [Fact]
        public void MismatchesAreForcedFromTheReviewAndErrorsAreListed()
        {
            string model = WriteReviewModel();
            string[][] mismatchRows = null;
            string[] errorRow = null;

            // Answers by form type: the mismatch review gets all rows selected and force-placed,
            // the error review has its first row read, and any other form gets OK.
            string log = TestModel.RunTool(form =>
            {
                if (form is SizeMismatchReviewForm)
                {
                    var grid = TestModel.Find<DataGridView>(form);
                    grid.SelectAll();
                    TestModel.Find<Button>(form, b => b.Text == "選択行を強制配置").PerformClick();
                    // The rows are read after the force click, so the last column holds the
                    // outcome of that click.
                    mismatchRows = grid.Rows.Cast<DataGridViewRow>()
                        .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToArray();
                    form.Close();
                }
                else if (form is PlacementErrorReviewForm)
                {
                    var grid = TestModel.Find<DataGridView>(form);
                    errorRow = grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();
                    form.Close();
                }
                else
                {
                    Press(form, "OK");
                }
            });

            Assert.Contains("2 個の選択エンティティを処理対象にします。", log);
            // The fifth column, 6.40, is the M6 minimum diameter. The 9.00 hole is above it and is
            // forcible and placed, while the 5.50 hole is below it and is refused.
            Assert.Equal(new[] { "(20.0, 30.0, 12.0)", "M6", "M8", "9.00", "6.40", "可", "配置済み" }, mismatchRows[0]);
            Assert.Equal(new[] { "(50.0, 30.0, 12.0)", "M6", "M5", "5.50", "6.40", "不可", "強制不可" }, mismatchRows[1]);
            // The 6.6 mm hole matches the M6 tap, so it is not a mismatch, but the 3 mm deep tap
            // ends in a length error.
            Assert.Equal(new[] { "(80.0, 30.0, 12.0)", "M6", "長さ超過" }, errorRow);
            var parts = TestModel.Parts(model);
            // Only the forced pair adds a bolt: at x 20, written as M6 with length 12.
            Assert.Equal(3, parts.Count);
            Assert.Equal(20.0, (double)parts[2].origin.x);
            Assert.Equal(("M6", 12.0), ((string)parts[2].pattern, (double)parts[2].vars.l));
        }
    }
}
