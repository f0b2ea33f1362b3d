/*
 * Shows a read-only window that lists the bolt pairs that failed to place, and holds the layout
 * helper and position format shared with other review windows. The constructor lets
 * CreateReviewForm build the caption, grid and button bar, takes back the grid, and adds one row
 * per item. Each row holds the formatted final origin, the tap size and the message, in the same
 * order as the column headers.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ICADAutoFasten
{
    /// <summary>
    /// Lists the pairs that could not be placed: position, tap size and reason.
    /// </summary>
    public class PlacementErrorReviewForm : Form
    {
        public PlacementErrorReviewForm(List<PlacementErrorItem> items)
        {
            // No action button is passed, so this form offers only the close button; row values
            // below must follow these three headers in order.
            var grid = CreateReviewForm(this, "配置エラーの確認", "次のペアにはボルトを配置できませんでした。", null,
                "位置", "タップ", "内容");
            foreach (var item in items)
            {
                grid.Rows.Add(FormatPosition(item.Match.FinalOrigin), item.TapSize, item.ErrorMessage);
            }
        }

        /// <summary>
        /// Lays out a review form: a caption, a read-only grid with these columns and a bottom bar
        /// holding the close button and the action button, if any; returns the grid.
        /// </summary>
        internal static DataGridView CreateReviewForm(Form form, string title, string caption, Button actionButton, params string[] columns)
        {
            form.Text = title;
            form.Width = 900;
            form.Height = 420;
            form.StartPosition = FormStartPosition.CenterScreen;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12)
            };
            // The middle row takes all remaining height, so the caption and the button bar keep
            // their natural size and only the grid stretches with the window.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.Controls.Add(root);

            root.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 0, 0, 8) }, 0, 0);
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            foreach (string column in columns)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = column });
            }
            root.Controls.Add(grid, 0, 1);

            // Right-to-left flow puts the first control added, the close button, at the right
            // edge, with any action button to its left.
            var buttonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true
            };
            var closeButton = new Button { Text = "閉じる", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            closeButton.Click += (_, __) => form.Close();
            buttonBar.Controls.Add(closeButton);
            if (actionButton != null)
            {
                buttonBar.Controls.Add(actionButton);
            }
            root.Controls.Add(buttonBar, 0, 2);
            // Setting CancelButton lets Escape close the form through the same button.
            form.CancelButton = closeButton;
            return grid;
        }

        /// <summary>
        /// One decimal per coordinate, e.g. {20, 30, 12} gives "(20.0, 30.0, 12.0)"; the current
        /// culture sets the decimal separator, and the array needs at least three elements.
        /// </summary>
        internal static string FormatPosition(double[] p)
            => $"({p[0]:F1}, {p[1]:F1}, {p[2]:F1})";
    }
}
