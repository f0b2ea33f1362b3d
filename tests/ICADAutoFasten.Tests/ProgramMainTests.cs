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
        private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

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
            Assert.Equal(2, Count(log, "[OK] 配置完了"));
            Assert.Equal(1, Count(log, "既存ボルトと重複するためスキップ"));
            Assert.Equal(5, TestModel.Parts(model).Count);

            log = TestModel.RunTool(form => Press(form, "OK"));

            Assert.Equal(0, Count(log, "[OK] 配置完了"));
            Assert.Equal(3, Count(log, "既存ボルトと重複するためスキップ"));
            Assert.Equal(5, TestModel.Parts(model).Count);
        }

        [Fact]
        public void CancelInTheGuideStopsTheRun()
        {
            string model = TestModel.CopySample();

            string log = TestModel.RunTool(form => Press(form, "キャンセル"));

            Assert.Contains("実行前ダイアログでキャンセルされました。", log);
            Assert.DoesNotContain("穴情報を取得中", log);
            Assert.Equal(3, TestModel.Parts(model).Count);
        }

        [Fact]
        public void NoModelWindowOrNoSelectionShowsAnError()
        {
            Environment.SetEnvironmentVariable("SXNET_MODEL", Path.Combine(Path.GetTempPath(), "no_such_model.json"));
            var shown = new List<string>();

            string log = TestModel.RunTool(form => { shown.Add(form.Text); form.Close(); });

            Assert.Equal(new[] { "ICADAutoFasten" }, shown);
            Assert.Contains("アクティブなiCADウィンドウが見つかりません。", log);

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
            string model = BoltPlacerTests.WriteReviewModel();
            string[] mismatchResults = null;
            string[] errorRow = null;

            string log = TestModel.RunTool(form =>
            {
                if (form is SizeMismatchReviewForm)
                {
                    var grid = TestModel.Find<DataGridView>(form);
                    grid.SelectAll();
                    TestModel.Find<Button>(form, b => b.Text == "選択行を強制配置").PerformClick();
                    mismatchResults = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[6].Value).ToArray();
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
            Assert.Equal(new[] { "配置済み", "強制不可" }, mismatchResults);
            Assert.Equal(new[] { "(80.0, 30.0, 12.0)", "M6", "長さ超過" }, errorRow);
            var parts = TestModel.Parts(model);
            Assert.Equal(3, parts.Count);
            Assert.Equal(20.0, (double)parts[2].origin.x);
        }
    }
}
