/*
 * Exercises the settings editor's MainForm by reaching its private methods and fields through
 * reflection. It covers loading and saving a copy of the shipped settings, reading numbers under a
 * comma-decimal culture, and adding and deleting size-map rows. It also covers opening help and
 * the bolt file picker, and refusing a broken file or an unreadable number. The tests that save
 * work on temporary copies, so the shipped file is only read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using SettingsEditor;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class SettingsEditorTests
    {
        /// <summary>
        /// Searches non-public instance and static methods by name; a wrong name gives null and
        /// Invoke then throws.
        /// </summary>
        private static object Call(MainForm form, string method, params object[] args) =>
            typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(form, args);

        private static T Field<T>(MainForm form, string field) =>
            (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static string CopySettings()
        {
            // A random name in the temp folder keeps repeated runs from clashing.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            File.Copy(TestModel.ShippedSettings, path);
            return path;
        }

        /// <summary>
        /// Round-tripping through BoltPlacementConfig makes the comparison ignore formatting and
        /// key order in the files.
        /// </summary>
        private static string Normalized(string path) =>
            JsonConvert.SerializeObject(JsonConvert.DeserializeObject<BoltPlacementConfig>(File.ReadAllText(path)));

        [Fact]
        public void SaveWritesBackWhatWasLoaded()
        {
            string path = CopySettings();
            using (var form = new MainForm())
            {
                // A fresh form shows the shipped settings path before anything is loaded.
                Assert.Equal(TestModel.ShippedSettings, Field<TextBox>(form, "_configPathTextBox").Text);
                Call(form, "LoadConfig", path);
                Call(form, "SaveConfig");
            }

            // Loading and then saving must give the same settings as the shipped file, with the
            // bolt directory kept as a relative path.
            Assert.Equal(Normalized(TestModel.ShippedSettings), Normalized(path));
            Assert.Equal("stubs/sxnet/parts", JsonConvert.DeserializeObject<BoltPlacementConfig>(File.ReadAllText(path)).BoltDir);

            // On a comma-decimal locale, "0,25" is read in that locale, not as 25.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var form = new MainForm())
                {
                    Call(form, "LoadConfig", path);
                    Field<TextBox>(form, "_coordTolTextBox").Text = "0,25";
                    Call(form, "SaveConfig");
                }
            }
            finally
            {
                // Restored in finally so a failure cannot leave later tests running under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(0.25, JsonConvert.DeserializeObject<BoltPlacementConfig>(File.ReadAllText(path)).CoordTol);
        }

        [Fact]
        public void SizeMapRowsAreAddedAndDeleted()
        {
            using (var form = new MainForm())
            {
                // Showing the form creates the grid's handle, so its bound rows exist and can be
                // selected.
                form.Show();
                var grid = Field<DataGridView>(form, "_sizeMapGrid");
                TestModel.Find<Button>(form, b => b.Text == "行追加").PerformClick();
                // The shipped map has seven sizes, so one added row gives eight.
                Assert.Equal(8, Field<BindingList<SizeMapRow>>(form, "_sizeMapRows").Count);

                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                grid.Rows[1].Selected = true;
                TestModel.Find<Button>(form, b => b.Text == "選択削除").PerformClick();

                var rows = Field<BindingList<SizeMapRow>>(form, "_sizeMapRows");
                // M3 and M4 are gone, and the added row stays last with no size.
                Assert.Equal(new[] { "M5", "M6", "M8", "M10", "M12", null }, rows.Select(r => r.Size));
            }
        }

        [Fact]
        public void HelpAndBoltPickerOpenFromTheirControls()
        {
            string partsDir = Path.Combine(TestModel.RepoRoot, "stubs", "sxnet", "parts");
            // With ICADDIR set, a bolt file path starting with ICADDIR resolves to the stub parts
            // folder.
            Environment.SetEnvironmentVariable("ICADDIR", partsDir);
            // OnClick is protected, so it is called through reflection to raise a click on a label
            // and a text box, which have no PerformClick.
            var onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            var shown = new List<string>();
            using (var form = new MainForm())
            {
                var label = TestModel.Find<Label>(form, l => l.Text == "座標許容差(mm)");
                var kiri = Field<TextBox>(form, "_kiriBoltFileTextBox");
                kiri.Text = @"ICADDIR\六角穴付きボルト@3DPARAM.icd";

                // Clicking the label opens a help dialog titled with the label's text; clicking
                // the bolt file box opens the file picker.
                TestModel.AnswerDialogs(f => { shown.Add(f.Text); f.Close(); }, () => onClick.Invoke(label, new object[] { EventArgs.Empty }));
                TestModel.AnswerDialogs(f => { shown.Add(f.Text); f.Close(); }, () => onClick.Invoke(kiri, new object[] { EventArgs.Empty }));

                Assert.Equal(new[] { "座標許容差(mm)", "ボルト部品を選択" }, shown);
                Assert.Equal(partsDir, Call(form, "ResolveBoltFileInitialDirectory", kiri.Text));
                Assert.Equal("六角穴付きボルト@3DPARAM.icd", Call(form, "ResolveBoltFileInitialName", kiri.Text));
                // Closing the picker without a choice leaves the text as it was.
                Assert.Equal(@"ICADDIR\六角穴付きボルト@3DPARAM.icd", kiri.Text);
            }
        }

        [Fact]
        public void BrokenFileAndUnreadableNumberAreRefused()
        {
            string path = CopySettings();
            string original = File.ReadAllText(path);
            string broken = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            // Truncated JSON, so the load must fail.
            File.WriteAllText(broken, "{ \"coord_tol\": ");
            var shown = new List<string>();
            using (var form = new MainForm())
            {
                Call(form, "LoadConfig", path);
                TestModel.AnswerDialogs(f => { shown.Add(f.Text); f.Close(); }, () => Call(form, "LoadConfig", broken));
                // After the failed load, the path and values still come from the good file.
                Assert.Equal(path, Field<TextBox>(form, "_configPathTextBox").Text);
                Assert.Equal("0.5", Field<TextBox>(form, "_coordTolTextBox").Text);

                // A unit suffix makes the number unreadable, so the save must be refused.
                Field<TextBox>(form, "_coordTolTextBox").Text = "0.5mm";
                TestModel.AnswerDialogs(f => { shown.Add(f.Text); f.Close(); }, () => Call(form, "SaveConfig"));
            }

            Assert.Equal(new[] { "読込エラー", "保存エラー" }, shown);
            // Neither failure changed the good file on disk.
            Assert.Equal(original, File.ReadAllText(path));
        }
    }
}
