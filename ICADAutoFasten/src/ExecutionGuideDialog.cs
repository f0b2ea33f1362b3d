using System;
using System.Drawing;
using System.Windows.Forms;

namespace ICADAutoFasten
{
    /// <summary>
    /// The guide shown before a run: the message with OK and Cancel, above other windows, centred
    /// on the anchor and kept inside the working area of the screen nearest to it.
    /// </summary>
    public class ExecutionGuideDialog : Form
    {
        public ExecutionGuideDialog(string message, string title, Point anchor)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12)
            };
            root.Controls.Add(new Label
            {
                Text = message,
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Margin = new Padding(0, 0, 0, 12)
            }, 0, 0);

            var buttonBar = new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Right,
                AutoSize = true
            };
            var cancelButton = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
            var okButton = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
            buttonBar.Controls.Add(okButton);
            buttonBar.Controls.Add(cancelButton);
            root.Controls.Add(buttonBar, 0, 1);
            Controls.Add(root);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // The size is known only once the layout has run, so the position is set on Load.
            Load += (_, __) =>
            {
                Rectangle area = Screen.FromPoint(anchor).WorkingArea;
                int x = Math.Min(anchor.X - Width / 2, area.Right - Width);
                int y = Math.Min(anchor.Y - Height / 2, area.Bottom - Height);
                Location = new Point(Math.Max(area.Left, x), Math.Max(area.Top, y));
            };
        }
    }
}
