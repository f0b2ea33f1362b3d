/*
 * Shows one grid row per size-mismatch item, in list order, using the shared review-form builder
 * for the layout and columns. Pressing the button walks the selected rows and maps each row index
 * back to the item at the same position. It calls the supplied callback only for items that allow
 * forcing, and writes whether each row was placed, failed or could not be forced into its result
 * column.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ICADAutoFasten
{
    /// <summary>
    /// Lists the pairs whose tap and clearance sizes differ; the picked rows that may be forced
    /// are placed through the callback, and each row shows what became of it.
    /// </summary>
    public class SizeMismatchReviewForm : Form
    {
        /// <summary>
        /// Index of the seventh header, 結果, the last of the seven columns.
        /// </summary>
        private const int ResultColumn = 6;
        private readonly List<SizeMismatchItem> _items;
        private readonly Func<SizeMismatchItem, bool> _placeWithOverride;
        private readonly DataGridView _grid;

        public SizeMismatchReviewForm(List<SizeMismatchItem> items, Func<SizeMismatchItem, bool> placeWithOverride)
        {
            _items = items;
            _placeWithOverride = placeWithOverride;
            var placeButton = new Button { Text = "選択行を強制配置", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            placeButton.Click += (_, __) => PlaceSelectedRows();
            _grid = PlacementErrorReviewForm.CreateReviewForm(this, "サイズ不一致の確認",
                "タップ穴とキリ穴の呼び径が一致しません。強制配置する行を選択してください。", placeButton,
                "位置", "タップ", "キリ穴サイズ", "キリ穴径(mm)", "必要最小径(mm)", "強制配置", "結果");
            foreach (var item in items)
            {
                // Seven values in header order; a missing minimum diameter shows as "-".
                _grid.Rows.Add(
                    PlacementErrorReviewForm.FormatPosition(item.Match.FinalOrigin),
                    item.TapSize,
                    item.ClearanceSize,
                    item.ClearanceDiameter.ToString("F2"),
                    item.MinRequiredDiameter?.ToString("F2") ?? "-",
                    item.CanForcePlace ? "可" : "不可",
                    "");
            }
        }

        private void PlaceSelectedRows()
        {
            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                // Relies on the grid rows keeping the same order as _items.
                var item = _items[row.Index];
                // A row already placed is not placed again.
                if ("配置済み".Equals(row.Cells[ResultColumn].Value)) continue;
                // Only placed rows are skipped, so failed or unforceable rows are checked again on
                // the next press.
                row.Cells[ResultColumn].Value = !item.CanForcePlace ? "強制不可"
                    : _placeWithOverride(item) ? "配置済み" : "配置失敗";
            }
        }
    }
}
