/*
 * Edits a bolt placement JSON config in a WinForms window. The window has bolt-part paths, a size
 * map grid, lists of hole parameter names and eight numeric settings. At startup it looks for the
 * nearest bolt_placement.json above the program folder and loads it. LoadConfig deserializes the
 * file and pushes every value into the controls through ApplyConfigToControls. Saving goes the
 * other way: ReadConfigFromControls rebuilds a config from the controls, and SaveConfigToPath
 * serializes it. _configPath is the shared state; it changes only after a load or save succeeds,
 * and Save, Reload and the BoltDir carry-over all read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace SettingsEditor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Each text box holds one config value. ApplyConfigToControls fills them and
        /// ReadConfigFromControls reads them back, so adding a setting means touching both methods.
        /// </summary>
        private TextBox _configPathTextBox;
        private TextBox _kiriBoltFileTextBox;
        private TextBox _zaguriBoltFileTextBox;
        private TextBox _saraBoltFileTextBox;
        private TextBox _kiriDiameterParamsTextBox;
        private TextBox _kiriDepthParamsTextBox;
        private TextBox _zaguriDiameterParamsTextBox;
        private TextBox _zaguriDepthParamsTextBox;
        private TextBox _zaguriCounterboreDiameterParamsTextBox;
        private TextBox _zaguriCounterboreDepthParamsTextBox;
        private TextBox _saraDiameterParamsTextBox;
        private TextBox _saraCountersinkDiameterParamsTextBox;
        private TextBox _saraCountersinkDepthParamsTextBox;
        private TextBox _tapDiameterParamsTextBox;
        private TextBox _tapDepthParamsTextBox;
        private TextBox _tapPilotDiameterParamsTextBox;
        private TextBox _tapPilotDepthParamsTextBox;
        private DataGridView _sizeMapGrid;
        private TextBox _coordTolTextBox;
        private TextBox _maxAxialDistTextBox;
        private TextBox _thinPlateThresholdTextBox;
        private TextBox _standardThreadEngagementTextBox;
        private TextBox _thinPlateExtraTextBox;
        private TextBox _minNormalThreadEngagementTextBox;
        private TextBox _minThinThreadEngagementTextBox;
        private TextBox _edgeMatchEpsTextBox;
        private Label _statusLabel;
        /// <summary>
        /// Set only while a bolt-file dialog is open, so another Click on a bolt-file box during
        /// that time opens no second dialog.
        /// </summary>
        private bool _suppressBoltFilePicker;
        /// <summary>
        /// Path of the config last loaded or saved. It is empty when no default file was found.
        /// Save, Reload and the BoltDir lookup all use it.
        /// </summary>
        private string _configPath;
        /// <summary>
        /// One tooltip instance serves every label and input that has help text.
        /// </summary>
        private readonly ToolTip _helpToolTip = new ToolTip();
        /// <summary>
        /// Backing list for the size map grid. ApplyConfigToControls replaces this field on every
        /// load, so the add and remove handlers read the field when clicked rather than holding the
        /// first list.
        /// </summary>
        private BindingList<SizeMapRow> _sizeMapRows = new BindingList<SizeMapRow>();

        public MainForm()
        {
            Text = "ICADAutoFasten Settings";
            Width = 1100;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Yu Gothic UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 128);
            // Delays are in milliseconds: a tip appears after 0.3 s and stays up to 15 s.
            _helpToolTip.AutoPopDelay = 15000;
            _helpToolTip.InitialDelay = 300;
            _helpToolTip.ReshowDelay = 150;
            _helpToolTip.IsBalloon = true;
            _helpToolTip.ShowAlways = true;

            // Four rows: the config path bar, the bolt files group, the main area that takes the
            // remaining height, and the save bar.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var topBar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 4,
                AutoSize = true
            };
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.Controls.Add(topBar, 0, 0);

            topBar.Controls.Add(new Label
            {
                Text = "Config",
                Anchor = AnchorStyles.Left,
                AutoSize = true
            }, 0, 0);
            // Read-only: the path changes only through a load or save that succeeds.
            _configPathTextBox = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            topBar.Controls.Add(_configPathTextBox, 1, 0);
            var openButton = new Button { Text = "開く", AutoSize = true };
            openButton.Click += (_, __) => BrowseConfig();
            topBar.Controls.Add(openButton, 2, 0);
            var reloadButton = new Button { Text = "再読込", AutoSize = true };
            // Reloads from _configPath. If that is empty, LoadConfig reports a missing file rather
            // than clearing the form.
            reloadButton.Click += (_, __) => LoadConfig(_configPath);
            topBar.Controls.Add(reloadButton, 3, 0);

            var upperPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                AutoSize = true,
            };
            upperPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.Controls.Add(upperPanel, 0, 1);
            upperPanel.Controls.Add(CreateBoltFilesGroup(), 0, 0);

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            // Size map grid on the left with 58% of the width; the scrolling settings column gets
            // the other 42%.
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(mainPanel, 0, 2);
            mainPanel.Controls.Add(CreateSizeMapGroup(), 0, 0);
            mainPanel.Controls.Add(CreateRightSettingsPanel(), 1, 0);

            var bottomBar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                AutoSize = true
            };
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.Controls.Add(bottomBar, 0, 3);

            _statusLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 10, 0, 0)
            };
            bottomBar.Controls.Add(_statusLabel, 0, 0);
            var saveButton = new Button { Text = "保存", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            saveButton.Click += (_, __) => SaveConfig();
            bottomBar.Controls.Add(saveButton, 1, 0);
            var saveAsButton = new Button { Text = "別名保存", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            saveAsButton.Click += (_, __) => SaveConfigAs();
            bottomBar.Controls.Add(saveAsButton, 2, 0);

            // Must run after every control is built, because LoadConfig writes straight into the
            // text box and grid fields. If no file is found the path is "", and LoadConfig shows
            // its error dialog at startup.
            _configPath = FindDefaultConfigPath();
            LoadConfig(_configPath);
        }

        /// <summary>
        /// The three bolt-file boxes are read-only pickers: clicking one opens a file dialog
        /// instead of allowing typing.
        /// </summary>
        private Control CreateBoltFilesGroup()
        {
            var group = new GroupBox
            {
                Text = "ボルト部品パス",
                Dock = DockStyle.Top,
                Padding = new Padding(12),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            var table = CreateTwoColumnTable();
            group.Controls.Add(table);

            _kiriBoltFileTextBox = AddLabeledTextBox(table, 0, "キリ穴", null);
            _zaguriBoltFileTextBox = AddLabeledTextBox(table, 1, "ざぐり穴", null);
            _saraBoltFileTextBox = AddLabeledTextBox(table, 2, "皿穴", null);
            ConfigureBoltFilePicker(_kiriBoltFileTextBox);
            ConfigureBoltFilePicker(_zaguriBoltFileTextBox);
            ConfigureBoltFilePicker(_saraBoltFileTextBox);
            return group;
        }

        /// <summary>
        /// Builds the grid bound to _sizeMapRows, plus add and remove buttons. Rows left with a
        /// blank Size are dropped when saving.
        /// </summary>
        private Control CreateSizeMapGroup()
        {
            var group = new GroupBox
            {
                Text = "穴径と呼び径の対応",
                Dock = DockStyle.Fill,
                Padding = new Padding(12)
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            group.Controls.Add(panel);

            // AutoGenerateColumns is off, so only the three columns below appear, each matched to
            // a SizeMapRow property by DataPropertyName.
            _sizeMapGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true
            };
            _sizeMapGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Size",
                HeaderText = "呼び径",
                Width = 120
            });
            _sizeMapGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "MinDia",
                HeaderText = "最小穴径",
                Width = 120
            });
            _sizeMapGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "MaxDia",
                HeaderText = "最大穴径",
                Width = 120
            });
            // This binding is replaced in ApplyConfigToControls after each load.
            _sizeMapGrid.DataSource = _sizeMapRows;
            panel.Controls.Add(_sizeMapGrid, 0, 0);

            var actionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true
            };
            var addButton = new Button { Text = "行追加", AutoSize = true };
            // Adds an empty row. It stays in the grid but is not saved until its Size is filled
            // in.
            addButton.Click += (_, __) => _sizeMapRows.Add(new SizeMapRow());
            actionPanel.Controls.Add(addButton);

            var removeButton = new Button { Text = "選択削除", AutoSize = true };
            removeButton.Click += (_, __) => RemoveSelectedSizeMapRows();
            actionPanel.Controls.Add(removeButton);
            panel.Controls.Add(actionPanel, 0, 1);

            return group;
        }

        /// <summary>
        /// Builds four sub-tables (Kiri, Zaguri, Sara, Tap) stacked in rows 0 to 3. Each box holds
        /// a list that SplitList parses and JoinList formats.
        /// </summary>
        private Control CreateHoleParamsGroup()
        {
            var group = new GroupBox
            {
                Text = "穴パラメータ名",
                Dock = DockStyle.Top,
                Padding = new Padding(12),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 8),
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 4,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            group.Controls.Add(panel);

            var kiri = CreateTwoColumnTable();
            _kiriDiameterParamsTextBox = AddLabeledTextBox(kiri, 0, "キリ穴: 径", null);
            _kiriDepthParamsTextBox = AddLabeledTextBox(kiri, 1, "キリ穴: 深さ", null);
            panel.Controls.Add(kiri, 0, 0);

            var zaguri = CreateTwoColumnTable();
            _zaguriDiameterParamsTextBox = AddLabeledTextBox(zaguri, 0, "ざぐり穴: 径", null);
            _zaguriDepthParamsTextBox = AddLabeledTextBox(zaguri, 1, "ざぐり穴: 深さ", null);
            _zaguriCounterboreDiameterParamsTextBox = AddLabeledTextBox(zaguri, 2, "ざぐり穴: ざぐり径", null);
            _zaguriCounterboreDepthParamsTextBox = AddLabeledTextBox(zaguri, 3, "ざぐり穴: ざぐり深さ", null);
            panel.Controls.Add(zaguri, 0, 1);

            var sara = CreateTwoColumnTable();
            _saraDiameterParamsTextBox = AddLabeledTextBox(sara, 0, "皿穴: 径", null);
            _saraCountersinkDiameterParamsTextBox = AddLabeledTextBox(sara, 1, "皿穴: 皿径", null);
            _saraCountersinkDepthParamsTextBox = AddLabeledTextBox(sara, 2, "皿穴: 皿深さ", null);
            panel.Controls.Add(sara, 0, 2);

            var tap = CreateTwoColumnTable();
            _tapDiameterParamsTextBox = AddLabeledTextBox(tap, 0, "タップ穴: 径", null);
            _tapDepthParamsTextBox = AddLabeledTextBox(tap, 1, "タップ穴: ねじ深さ", null);
            _tapPilotDiameterParamsTextBox = AddLabeledTextBox(tap, 2, "タップ穴: 下穴径", null);
            _tapPilotDepthParamsTextBox = AddLabeledTextBox(tap, 3, "タップ穴: 下穴深さ", null);
            panel.Controls.Add(tap, 0, 3);

            return group;
        }

        /// <summary>
        /// Eight numeric boxes, each with help text. ParseDouble converts them only when saving, so
        /// a bad entry is caught at save time, not while typing.
        /// </summary>
        private Control CreateNumericSettingsGroup()
        {
            var group = new GroupBox
            {
                Text = "数値設定",
                Dock = DockStyle.Top,
                Padding = new Padding(12),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };

            var table = CreateTwoColumnTable();
            group.Controls.Add(table);

            _coordTolTextBox = AddLabeledTextBox(table, 0, "座標許容差(mm)", "穴や端面の位置を同一点として扱う許容差です。モデル精度や丸め誤差で少し座標がずれていても一致とみなしたいときに調整します。");
            _maxAxialDistTextBox = AddLabeledTextBox(table, 1, "最大軸方向距離(mm)", "軸方向に離れていても同じ締結候補として扱う最大距離です。板厚差や微小な段差を吸収したい場合に使います。");
            _thinPlateThresholdTextBox = AddLabeledTextBox(table, 2, "薄板判定しきい値(D比)", "板厚をボルト径 D で割った比率がこの値以下なら薄板として扱います。薄板用の貫通判定や警告基準へ切り替わる境目です。");
            _standardThreadEngagementTextBox = AddLabeledTextBox(table, 3, "通常ねじかかり(D)", "通常時に必要とみなすねじかかり長さをボルト径 D 倍で指定します。例えば 1.5 なら M6 で 9mm を目安にします。");
            _thinPlateExtraTextBox = AddLabeledTextBox(table, 4, "薄板貫通の追加長さ(mm)", "薄板を貫通させる場合に、板厚に加えて余分に確保する長さです。突出し量や確実な締結余裕を見込みたいときに使います。");
            _minNormalThreadEngagementTextBox = AddLabeledTextBox(table, 5, "通常時の警告しきい値(D)", "通常時のねじかかりがこの値未満なら警告対象にする基準です。必須長さそのものではなく、注意喚起を出す下限値として使います。");
            _minThinThreadEngagementTextBox = AddLabeledTextBox(table, 6, "薄板貫通時の警告しきい値(D)", "薄板貫通時のねじかかりに対する警告基準です。薄板条件ではこちらの値で不足警告を判定します。");
            _edgeMatchEpsTextBox = AddLabeledTextBox(table, 7, "端面一致許容値", "端面や境界を同一とみなすためのごく小さな許容値です。微小な数値誤差による端面不一致を防ぐために使います。通常はかなり小さい値のままで構いません。");

            return group;
        }

        /// <summary>
        /// Hole parameters and numeric settings are stacked in an auto-sizing table inside an
        /// AutoScroll panel. The table grows to fit its content, and the outer panel shows a
        /// scrollbar once that is taller than the window area.
        /// </summary>
        private Control CreateRightSettingsPanel()
        {
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            panel.Controls.Add(CreateHoleParamsGroup(), 0, 0);
            panel.Controls.Add(CreateNumericSettingsGroup(), 0, 1);
            scroll.Controls.Add(panel);

            return scroll;
        }

        /// <summary>
        /// Label column fixed at 220 px, input column takes the rest. GrowStyle FixedSize stops the
        /// table from adding rows by itself, so AddLabeledTextBox must raise RowCount before
        /// placing a control in a new row.
        /// </summary>
        private static TableLayoutPanel CreateTwoColumnTable()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 220f),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        /// <summary>
        /// Puts a label and an empty text box in the given row and returns the box for the caller
        /// to store. With non-blank help text, both controls get the tooltip and clicking the label
        /// opens the full text in a message box.
        /// </summary>
        private TextBox AddLabeledTextBox(TableLayoutPanel table, int rowIndex, string labelText, string helpText = null)
        {
            // Adds rows until rowIndex exists. Without this a FixedSize table has no cell for the
            // new controls. For example, rowIndex 3 on a 0-row table adds 4 auto-size rows.
            while (table.RowCount <= rowIndex)
            {
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.RowCount++;
            }

            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 8),
            };
            var input = new TextBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 4, 0, 4),
            };

            // Null or whitespace help text leaves the row plain: no tooltip, no help cursor, no
            // click handler.
            if (!string.IsNullOrWhiteSpace(helpText))
            {
                label.Cursor = Cursors.Help;
                _helpToolTip.SetToolTip(label, helpText);
                _helpToolTip.SetToolTip(input, helpText);
                label.Click += (_, __) => ShowHelpMessage(labelText, helpText);
            }

            table.Controls.Add(label, 0, rowIndex);
            table.Controls.Add(input, 1, rowIndex);
            return input;
        }

        /// <summary>
        /// Modal, owned by the form, so the user must close it before editing continues.
        /// </summary>
        private void ShowHelpMessage(string title, string helpText)
        {
            MessageBox.Show(
                this,
                helpText,
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// ReadOnly blocks typing, so a path can change only through the dialog or by loading a
        /// config.
        /// </summary>
        private void ConfigureBoltFilePicker(TextBox textBox)
        {
            textBox.ReadOnly = true;
            textBox.Cursor = Cursors.Hand;
            textBox.Click += (_, __) => BrowseBoltFile(textBox);
        }

        /// <summary>
        /// Opens the file dialog at a folder derived from the box's current text. The box is
        /// overwritten only when the user confirms with OK.
        /// </summary>
        private void BrowseBoltFile(TextBox textBox)
        {
            if (_suppressBoltFilePicker)
            {
                return;
            }

            // The try/finally clears the flag even if the dialog throws, so later clicks still
            // open the picker.
            _suppressBoltFilePicker = true;
            try
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Filter = "ICAD部品 (*.icd)|*.icd|All files (*.*)|*.*";
                    dialog.Title = "ボルト部品を選択";
                    // Both the folder and the file name come from the current text after ICADDIR
                    // expansion, so a stored relative form still opens in the right folder.
                    dialog.InitialDirectory = ResolveBoltFileInitialDirectory(textBox.Text);
                    dialog.FileName = ResolveBoltFileInitialName(textBox.Text);

                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The dialog returns an absolute path, so a value stored with the ICADDIR
                        // prefix is replaced by its expanded form once the user picks a file.
                        textBox.Text = dialog.FileName;
                    }
                }
            }
            finally
            {
                _suppressBoltFilePicker = false;
            }
        }

        /// <summary>
        /// Picks the first candidate folder that exists. Order: the current path if it is a folder,
        /// its parent, ICADDIR\JISPARTS\JIS, ICADDIR itself, a fixed fallback folder, and finally
        /// the My Computer special folder.
        /// </summary>
        private static string ResolveBoltFileInitialDirectory(string currentPath)
        {
            currentPath = ExpandIcadDirPath(currentPath);
            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                if (Directory.Exists(currentPath))
                {
                    return currentPath;
                }

                // Covers the usual case where the text is a file path. For example,
                // "ICADDIR\parts\a.icd" with ICADDIR set to "D:\cad" expands to
                // "D:\cad\parts\a.icd", and "D:\cad\parts" is returned if it exists.
                var parent = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    return parent;
                }
            }

            // Reached when the box is blank or neither the path nor its parent exists on disk.
            var icadDir = Environment.GetEnvironmentVariable("ICADDIR");
            if (!string.IsNullOrWhiteSpace(icadDir))
            {
                var jisDir = Path.Combine(icadDir, "JISPARTS", "JIS");
                if (Directory.Exists(jisDir))
                {
                    return jisDir;
                }
                if (Directory.Exists(icadDir))
                {
                    return icadDir;
                }
            }

            var fallback = @"C:\ICADSX\JISPARTS\JIS";
            if (Directory.Exists(fallback))
            {
                return fallback;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
        }

        /// <summary>
        /// Returns only the file name part, since the folder is set through InitialDirectory. Blank
        /// text gives "".
        /// </summary>
        private static string ResolveBoltFileInitialName(string currentPath)
        {
            currentPath = ExpandIcadDirPath(currentPath);
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return "";
            }

            // OpenFileDialog の FileName にディレクトリ絶対パスを渡すと
            // 内部処理で ArgumentException になることがあるため、
            // 既定ディレクトリを渡して FileName は空にとどめる。
            if (Directory.Exists(currentPath))
            {
                return "";
            }

            return Path.GetFileName(currentPath);
        }

        /// <summary>
        /// Expands a leading "ICADDIR\" (case-insensitive, backslash only) using the environment
        /// variable. If the variable is unset, or the prefix is absent, the path comes back
        /// unchanged. Only the dialog uses the expanded form; the box text itself is left as it is.
        /// </summary>
        private static string ExpandIcadDirPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            // Path.Combine gets the part after the prefix. "icaddir\x.icd" with ICADDIR "D:\cad"
            // gives "D:\cad\x.icd".
            if (path.StartsWith(@"ICADDIR\", StringComparison.OrdinalIgnoreCase))
            {
                var icadDir = Environment.GetEnvironmentVariable("ICADDIR");
                if (!string.IsNullOrWhiteSpace(icadDir))
                {
                    return Path.Combine(icadDir, path.Substring(@"ICADDIR\".Length));
                }
            }

            return path;
        }

        /// <summary>
        /// Loads whichever JSON file the user picks. The current config's file name is suggested;
        /// cancelling changes nothing.
        /// </summary>
        private void BrowseConfig()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                dialog.FileName = string.IsNullOrWhiteSpace(_configPath)
                    ? "bolt_placement.json"
                    : Path.GetFileName(_configPath);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadConfig(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Reads a config file and fills every control from it. Any failure shows the message and
        /// leaves both the controls and _configPath as they were, because both are updated only
        /// after the parse succeeds.
        /// </summary>
        private void LoadConfig(string path)
        {
            try
            {
                // A blank path, which is what FindDefaultConfigPath returns when it finds nothing,
                // is turned into a missing-file error so it takes the same error path.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new FileNotFoundException("bolt_placement.json が見つかりません。");
                }

                // UTF-8 with no BOM output and throwOnInvalidBytes set, so a file with bytes that
                // are not valid UTF-8 fails to load instead of being read with replacement
                // characters.
                var json = File.ReadAllText(path, new UTF8Encoding(false, true));
                // A document that deserializes to null, such as the literal null, becomes a
                // default config instead of causing a null dereference later.
                var config = JsonConvert.DeserializeObject<BoltPlacementConfig>(json) ?? new BoltPlacementConfig();
                _configPath = path;
                _configPathTextBox.Text = path;
                ApplyConfigToControls(config);
                SetStatus("設定を読み込みました。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "読込エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("読み込みに失敗しました。");
            }
        }

        /// <summary>
        /// Saves over the current file. With no current path it falls back to Save As.
        /// </summary>
        private void SaveConfig()
        {
            if (string.IsNullOrWhiteSpace(_configPath))
            {
                SaveConfigAs();
                return;
            }

            SaveConfigToPath(_configPath);
        }

        /// <summary>
        /// Suggests the current file name, or bolt_placement.json when no file is loaded.
        /// Cancelling writes nothing.
        /// </summary>
        private void SaveConfigAs()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                dialog.FileName = string.IsNullOrWhiteSpace(_configPath)
                    ? "bolt_placement.json"
                    : Path.GetFileName(_configPath);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SaveConfigToPath(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Builds the config from the controls, then writes it as indented JSON. A parse error in
        /// any numeric box throws before the write, so the file is left untouched and the error is
        /// shown instead.
        /// </summary>
        private void SaveConfigToPath(string path)
        {
            try
            {
                var config = ReadConfigFromControls();
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                // Written as UTF-8 without a BOM and with a trailing newline, the same encoding
                // LoadConfig reads.
                File.WriteAllText(path, json + Environment.NewLine, new UTF8Encoding(false, true));
                // Updated only after the write succeeds, so later Save and Reload target the newly
                // written file.
                _configPath = path;
                _configPathTextBox.Text = path;
                SetStatus("設定を保存しました。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "保存エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("保存に失敗しました。");
            }
        }

        /// <summary>
        /// Pushes one config into every control. Missing sections read as empty, because every
        /// HoleParams access is null-conditional and JoinList and GetBoltFile map null to "".
        /// </summary>
        private void ApplyConfigToControls(BoltPlacementConfig config)
        {
            // The dictionary keys "Kiri", "Zaguri" and "Sara" must match those written in
            // ReadConfigFromControls, or values would not round-trip.
            _kiriBoltFileTextBox.Text = GetBoltFile(config, "Kiri");
            _zaguriBoltFileTextBox.Text = GetBoltFile(config, "Zaguri");
            _saraBoltFileTextBox.Text = GetBoltFile(config, "Sara");

            _kiriDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Kiri?.Diameter);
            _kiriDepthParamsTextBox.Text = JoinList(config.HoleParams?.Kiri?.Depth);
            _zaguriDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Zaguri?.Diameter);
            _zaguriDepthParamsTextBox.Text = JoinList(config.HoleParams?.Zaguri?.Depth);
            _zaguriCounterboreDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Zaguri?.CounterboreDiameter);
            _zaguriCounterboreDepthParamsTextBox.Text = JoinList(config.HoleParams?.Zaguri?.CounterboreDepth);
            _saraDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Sara?.Diameter);
            _saraCountersinkDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Sara?.CountersinkDiameter);
            _saraCountersinkDepthParamsTextBox.Text = JoinList(config.HoleParams?.Sara?.CountersinkDepth);
            _tapDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Tap?.Diameter);
            _tapDepthParamsTextBox.Text = JoinList(config.HoleParams?.Tap?.Depth);
            _tapPilotDiameterParamsTextBox.Text = JoinList(config.HoleParams?.Tap?.PilotDiameter);
            _tapPilotDepthParamsTextBox.Text = JoinList(config.HoleParams?.Tap?.PilotDepth);

            // FormatDouble uses the invariant culture, so the text shown is what the first attempt
            // in ParseDouble reads back.
            _coordTolTextBox.Text = FormatDouble(config.CoordTol);
            _maxAxialDistTextBox.Text = FormatDouble(config.MaxAxialDistMm);
            _thinPlateThresholdTextBox.Text = FormatDouble(config.ThinPlateThresholdRatio);
            _standardThreadEngagementTextBox.Text = FormatDouble(config.StandardThreadEngagementRatio);
            _thinPlateExtraTextBox.Text = FormatDouble(config.ThinPlateThroughExtraMm);
            _minNormalThreadEngagementTextBox.Text = FormatDouble(config.MinThreadEngagementRatioNormal);
            _minThinThreadEngagementTextBox.Text = FormatDouble(config.MinThreadEngagementRatioThinThrough);
            _edgeMatchEpsTextBox.Text = FormatDouble(config.EdgeMatchEps);

            // Rows are copied into a new list, so grid edits never touch the deserialized config.
            // A null SizeMap gives an empty grid.
            _sizeMapRows = new BindingList<SizeMapRow>(
                (config.SizeMap ?? new List<SizeMapRow>()).Select(x => new SizeMapRow
                {
                    Size = x.Size,
                    MinDia = x.MinDia,
                    MaxDia = x.MaxDia
                }).ToList());
            // Rebinding is needed because the grid would otherwise keep showing the previous list.
            _sizeMapGrid.DataSource = _sizeMapRows;
        }

        /// <summary>
        /// Builds a new config purely from the controls, except BoltDir. The form has no control
        /// for BoltDir, so its value is re-read from the file at _configPath. ParseDouble may
        /// throw, and the exception reaches the caller.
        /// </summary>
        private BoltPlacementConfig ReadConfigFromControls()
        {
            // Commits a cell still in edit mode, so its typed value reaches the bound SizeMapRow
            // before the rows are read.
            _sizeMapGrid.EndEdit();
            string boltDir = null;
            // Reads the file as it is on disk now. During Save As, this is the previous file, so
            // its BoltDir carries over to the new one. Blank or unreadable means BoltDir is saved
            // as null.
            var currentLoadedConfig = LoadCurrentConfigOrNull();
            if (!string.IsNullOrWhiteSpace(currentLoadedConfig?.BoltDir))
            {
                boltDir = currentLoadedConfig.BoltDir;
            }

            // SizeMap keeps only rows with a non-blank Size, trimmed. Each hole box is split into
            // a list, and the eight numbers are parsed in declaration order, so the first bad box,
            // starting with CoordTol, names the error.
            return new BoltPlacementConfig
            {
                BoltDir = boltDir,
                BoltFiles = new Dictionary<string, string>
                {
                    ["Kiri"] = _kiriBoltFileTextBox.Text.Trim(),
                    ["Zaguri"] = _zaguriBoltFileTextBox.Text.Trim(),
                    ["Sara"] = _saraBoltFileTextBox.Text.Trim()
                },
                SizeMap = _sizeMapRows
                    .Where(x => !string.IsNullOrWhiteSpace(x.Size))
                    .Select(x => new SizeMapRow
                    {
                        Size = x.Size?.Trim(),
                        MinDia = x.MinDia,
                        MaxDia = x.MaxDia
                    })
                    .ToList(),
                HoleParams = new HoleParamsEditorConfig
                {
                    Kiri = new HoleParamEditorModel
                    {
                        Diameter = SplitList(_kiriDiameterParamsTextBox.Text),
                        Depth = SplitList(_kiriDepthParamsTextBox.Text)
                    },
                    Zaguri = new HoleParamEditorModel
                    {
                        Diameter = SplitList(_zaguriDiameterParamsTextBox.Text),
                        Depth = SplitList(_zaguriDepthParamsTextBox.Text),
                        CounterboreDiameter = SplitList(_zaguriCounterboreDiameterParamsTextBox.Text),
                        CounterboreDepth = SplitList(_zaguriCounterboreDepthParamsTextBox.Text)
                    },
                    Sara = new HoleParamEditorModel
                    {
                        Diameter = SplitList(_saraDiameterParamsTextBox.Text),
                        CountersinkDiameter = SplitList(_saraCountersinkDiameterParamsTextBox.Text),
                        CountersinkDepth = SplitList(_saraCountersinkDepthParamsTextBox.Text)
                    },
                    Tap = new HoleParamEditorModel
                    {
                        Diameter = SplitList(_tapDiameterParamsTextBox.Text),
                        Depth = SplitList(_tapDepthParamsTextBox.Text),
                        PilotDiameter = SplitList(_tapPilotDiameterParamsTextBox.Text),
                        PilotDepth = SplitList(_tapPilotDepthParamsTextBox.Text)
                    }
                },
                CoordTol = ParseDouble(_coordTolTextBox, "CoordTol"),
                MaxAxialDistMm = ParseDouble(_maxAxialDistTextBox, "MaxAxialDistMm"),
                ThinPlateThresholdRatio = ParseDouble(_thinPlateThresholdTextBox, "ThinPlateThresholdRatio"),
                StandardThreadEngagementRatio = ParseDouble(_standardThreadEngagementTextBox, "StandardThreadEngagementRatio"),
                ThinPlateThroughExtraMm = ParseDouble(_thinPlateExtraTextBox, "ThinPlateThroughExtraMm"),
                MinThreadEngagementRatioNormal = ParseDouble(_minNormalThreadEngagementTextBox, "MinThreadEngagementRatioNormal"),
                MinThreadEngagementRatioThinThrough = ParseDouble(_minThinThreadEngagementTextBox, "MinThreadEngagementRatioThinThrough"),
                EdgeMatchEps = ParseDouble(_edgeMatchEpsTextBox, "EdgeMatchEps")
            };
        }

        /// <summary>
        /// Returns "" when the dictionary or the key is missing, so a box is never left showing a
        /// value from a previous load.
        /// </summary>
        private static string GetBoltFile(BoltPlacementConfig config, string key)
        {
            string value;
            if (config.BoltFiles == null || !config.BoltFiles.TryGetValue(key, out value))
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Returns null instead of throwing on a blank path, a missing file, bad encoding or bad
        /// JSON, so a save can still go ahead without BoltDir.
        /// </summary>
        private BoltPlacementConfig LoadCurrentConfigOrNull()
        {
            if (string.IsNullOrWhiteSpace(_configPath) || !File.Exists(_configPath))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(_configPath, new UTF8Encoding(false, true));
                return JsonConvert.DeserializeObject<BoltPlacementConfig>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes only rows selected as whole rows, since it reads SelectedRows; selecting single
        /// cells removes nothing. The new-row placeholder has no SizeMapRow behind it and is
        /// filtered out by the null check.
        /// </summary>
        private void RemoveSelectedSizeMapRows()
        {
            // Copied to a list first, because removing rows from the bound list changes
            // SelectedRows while it would be enumerated.
            var rows = _sizeMapGrid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(row => row.DataBoundItem as SizeMapRow)
                .Where(row => row != null)
                .ToList();

            foreach (var row in rows)
            {
                _sizeMapRows.Remove(row);
            }
        }

        /// <summary>
        /// Splits on ASCII commas and ideographic commas, trims each part and drops blanks. "A, B、
        /// ,C" gives ["A", "B", "C"].
        /// </summary>
        private static List<string> SplitList(string raw)
        {
            return raw
                .Split(new[] { ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Joins with ", ", which SplitList splits back into the same items.
        /// </summary>
        private static string JoinList(IEnumerable<string> values)
        {
            return values == null ? "" : string.Join(", ", values);
        }

        /// <summary>
        /// Parses one numeric box. If both cultures fail, it throws with the field name, and
        /// SaveConfigToPath turns that into the save error dialog.
        /// </summary>
        private static double ParseDouble(TextBox textBox, string fieldName)
        {
            double value;
            // The invariant culture is tried first, so "2.5" parses as 2.5 whatever the Windows
            // locale is. It takes no thousands separator, so a comma-decimal "0,5" is left to the
            // current culture, the second attempt.
            if (double.TryParse(textBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            if (double.TryParse(textBox.Text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
            {
                return value;
            }
            throw new InvalidOperationException(fieldName + " の数値を解釈できません: " + textBox.Text);
        }

        /// <summary>
        /// Invariant culture, no grouping and no trailing zeros: 1.5 gives "1.5", 2 gives "2",
        /// 0.001 gives "0.001".
        /// </summary>
        private static string FormatDouble(double value)
        {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks up from the program's base directory to the drive root and returns the first
        /// bolt_placement.json it finds, so the nearest one wins. Returns "" if none exists.
        /// </summary>
        private static string FindDefaultConfigPath()
        {
            var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (current != null)
            {
                var candidate = Path.Combine(current.FullName, "bolt_placement.json");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
                current = current.Parent;
            }
            return "";
        }

        /// <summary>
        /// Prefixes the current time, so repeated identical messages can still be told apart.
        /// </summary>
        private void SetStatus(string message)
        {
            _statusLabel.Text = string.Format("{0:HH:mm:ss}  {1}", DateTime.Now, message);
        }
    }
}
