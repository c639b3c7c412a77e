/*
 * Drives the selection and action side of the product grid dgv: checkbox selection with
 * Excel-style drag, gathering the chosen rows into PrintProduct lists for label printing,
 * confirmed batch deletion followed by a reload, and export of products from the database. The
 * drag handlers share _dragSelecting, _dragStartRow, _dragTargetChecked and _dragAdditive. Mouse
 * down sets them, mouse move reads them, and mouse up resets them. Every programmatic change to
 * the COL_SEL cells is wrapped in _isLoading = true and then false. The export writes a header,
 * streams one table row per SqlDataReader record through the Read* formatters and Esc, and then
 * closes the table. The "has image" mark is looked up for one product on a worker thread, and the
 * result is marshalled back to the grid with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        // ✅ 关键：把“有图=√”的更新从批量 IN 移到异步单条
        private void StartPopulateSingleProductHasImageMarkAsync(int productId, int rowIndex, int firstDisplayedRowIndex, int horizontalOffset)
        {
            // Nothing is scheduled for a non-positive id, a missing grid, or a grid not bound to a
            // DataTable.
            if (productId <= 0) return;
            if (dgv == null) return;
            if (!(dgv.DataSource is DataTable)) return;

            // 后台查单条（连接池很快）
            Task.Run(() =>
            {
                // This part runs off the UI thread, so it only builds a private table and queries
                // it, without touching dgv. Any exception in the lookup is treated as "no image",
                // so the mark is cleared rather than left as it was.
                bool hasImage = false;
                try
                {
                    // Wraps the single id in a one-row DataTable with a ProductID column so the
                    // set-based lookup can be reused. For id 42 the table holds one row with 42,
                    // and hasImage is true only if the returned set contains 42.
                    DataTable dt = new DataTable();
                    dt.Columns.Add("ProductID", typeof(int));
                    DataRow r = dt.NewRow();
                    r["ProductID"] = productId;
                    dt.Rows.Add(r);

                    HashSet<int> ids = GetProductIdsWithImage(dt);
                    hasImage = ids.Contains(productId);
                }
                catch
                {
                    hasImage = false;
                }

                // UI 线程更新（用 BeginInvoke，避免界面卡顿）
                try
                {
                    // The form can be closed while the query runs, and BeginInvoke needs a live
                    // window handle, so the update is abandoned here in that case.
                    if (!IsHandleCreated || IsDisposed) return;

                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The data source is read again on the UI thread because the grid may
                            // have been rebound since the task started. Both required columns are
                            // checked again for the same reason.
                            DataTable dtNow = dgv.DataSource as DataTable;
                            if (dtNow == null) return;
                            if (!dtNow.Columns.Contains("ProductID")) return;
                            if (!dtNow.Columns.Contains(COL_HAS_IMAGE)) return;

                            // rowIndex was captured when the task was started. The mark is written
                            // only while that index still lies inside the grid's current rows.
                            if (rowIndex >= 0 && rowIndex < dgv.Rows.Count)
                            {
                                // Writing through the bound DataRow keeps the DataTable and the
                                // grid in step. The direct cell write is used only when the row
                                // has no DataRowView behind it.
                                DataRowView drv = dgv.Rows[rowIndex].DataBoundItem as DataRowView;
                                if (drv != null && drv.Row != null)
                                {
                                    drv.Row[COL_HAS_IMAGE] = hasImage ? "√" : "";
                                }
                                else
                                {
                                    if (dgv.Columns.Contains(COL_HAS_IMAGE))
                                        dgv.Rows[rowIndex].Cells[COL_HAS_IMAGE].Value = hasImage ? "√" : "";
                                }

                                // Each repaint and scroll-restore step has its own try, so a
                                // failure in one step does not skip the steps after it.
                                try { dgv.InvalidateRow(rowIndex); } catch { }

                                try
                                {
                                    // Restores the vertical and horizontal scroll position the
                                    // caller captured, so the view stays put after the value
                                    // change.
                                    if (firstDisplayedRowIndex >= 0 && firstDisplayedRowIndex < dgv.Rows.Count)
                                        dgv.FirstDisplayedScrollingRowIndex = firstDisplayedRowIndex;
                                }
                                catch
                                {
                                }

                                try { dgv.HorizontalScrollingOffset = horizontalOffset; } catch { }
                            }
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Runs in a fixed order: permission check, selection, confirmation, deletion with a
        /// progress display, a result message, then a reload. Each early exit shows its own
        /// message.
        /// </summary>
        private async void BtnDelete_Click(object sender, EventArgs e)
        {
            if (!CurrentUser.Perm_ProductEdit)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_041", "没有产品编辑权限"),
                    Lang.TMulti("articulo_042", "权限不足"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The ids to delete come from GetBatchSelectedProductIds. A null or empty result stops
            // here with a hint.
            List<int> ids = GetBatchSelectedProductIds();
            if (ids == null || ids.Count == 0)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_065", "请先选择要删除的产品。"),
                    Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // firstName is shown only in the single-product messages. It is read from the grid's
            // current row and falls back to the localized "unknown product" text when the cell is
            // missing, null or blank. Read errors keep that fallback.
            string firstName = Lang.TMulti("articulo_059", "未知产品");
            try
            {
                if (dgv != null && dgv.CurrentRow != null && dgv.Columns.Contains("ProductName"))
                {
                    object v = dgv.CurrentRow.Cells["ProductName"].Value;
                    if (v != null) firstName = Convert.ToString(v);
                    firstName = (firstName ?? "").Trim();
                    if (firstName.Length == 0) firstName = Lang.TMulti("articulo_059", "未知产品");
                }
            }
            catch
            {
            }

            string confirmMsg;
            // The wording depends on the count. One id shows the product name, and 3 ids show
            // "确定要删除选中的 3 个产品吗？".
            if (ids.Count == 1)
            {
                confirmMsg = string.Format(
                    Lang.TMulti("articulo_066", "确定要删除产品 '{0}' 吗？"),
                    firstName);
            }
            else
            {
                confirmMsg = string.Format(
                    Lang.TMulti("articulo_delete_confirm_multi", "确定要删除选中的 {0} 个产品吗？"),
                    ids.Count);
            }

            if (MessageBox.Show(
                    confirmMsg,
                    Lang.TMulti("articulo_067", "确认删除"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // ✅ 进度条：显示实际进度
                ShowLoading(string.Format(
                    Lang.TMulti("articulo_delete_loading", "正在删除产品… 0/{0}"),
                    ids.Count), 1);

                // ✅ 那一瞬间（0/N）让 UI 先出来，避免卡住
                await Task.Delay(10);

                // The batch call reports separate counts: deleted, blocked by related records, and
                // missing.
                DeleteBatchResult r = await DeleteProductsBatchAsync(ids.ToArray());

                HideLoading();

                // If even one product is blocked, the whole result is reported as a refusal. The
                // method returns without reaching the reload at the end.
                if (r.BlockedCount > 0)
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo_delete_fail_has_relation_multi", "删除失败：所选产品中包含已有销售 / 进货 / 挂单 / 库存记录关联的产品，不能删除。")
                        + "\n" + string.Format(Lang.TMulti("articulo_delete_blocked_count", "受影响数量：{0}"), r.BlockedCount),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // With a single id, a DeletedCount of 0 means the row was not found, and that is
                // shown as an error rather than a success.
                if (ids.Count == 1)
                {
                    if (r.DeletedCount > 0)
                    {
                        MessageBox.Show(
                            string.Format(Lang.TMulti("articulo_068", "产品 '{0}' 删除成功！"), firstName),
                            Lang.TMulti("articulo_050", "成功"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            Lang.TMulti("articulo_069", "删除失败，未找到该产品。"),
                            Lang.TMulti("articulo_006", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // Builds a multi-line summary. For 5 ids with 4 deleted and 1 missing, the
                    // text is "已删除：4" followed by a line "未找到：1". The second line appears only
                    // when MissCount is positive.
                    string msg = string.Format(
                        Lang.TMulti("articulo_delete_ok_count", "已删除：{0}"),
                        r.DeletedCount);
                    if (r.MissCount > 0)
                    {
                        msg += "\n" + string.Format(
                            Lang.TMulti("articulo_delete_miss_count", "未找到：{0}"),
                            r.MissCount);
                    }

                    MessageBox.Show(
                        msg,
                        Lang.TMulti("articulo_050", "成功"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // _loadedAll is cleared before LoadDataAsync refills the grid after a deletion.
                _loadedAll = false;
                await LoadDataAsync();
            }
            catch (OperationCanceledException)
            {
                // Cancellation only closes the loading display and shows no message.
                HideLoading();
            }
            catch (Exception ex)
            {
                // Any other failure closes the loading display first, so the error box is not
                // hidden behind it.
                HideLoading();
                MessageBox.Show(
                    Lang.TMulti("articulo_071", "删除失败：") + "\n" + ex.Message,
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the grid's current row into one PrintProduct. On every failure it shows a message
        /// and returns null, so a caller can treat null as "the user has already been told". A
        /// missing column yields an empty string.
        /// </summary>
        private PrintProduct GetCurrentPrintProduct()
        {
            if (dgv == null || dgv.CurrentRow == null || dgv.CurrentRow.Index < 0)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_072", "请先选择一个产品。"),
                    Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            try
            {
                DataGridViewRow r = dgv.CurrentRow;
                if (r.IsNewRow)
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo_073", "请选择一个有效的产品行。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return null;
                }

                string name = dgv.Columns.Contains("ProductName") ? Convert.ToString(r.Cells["ProductName"].Value) : "";
                string barcode = dgv.Columns.Contains("BarCode") ? Convert.ToString(r.Cells["BarCode"].Value) : "";
                string remark = dgv.Columns.Contains("Remark") ? Convert.ToString(r.Cells["Remark"].Value) : "";

                decimal price = 0m;
                // decimal.TryParse uses the current culture. A value that does not parse leaves
                // price at 0 instead of failing the print.
                if (dgv.Columns.Contains("UnitPrice") && r.Cells["UnitPrice"].Value != null)
                {
                    decimal.TryParse(r.Cells["UnitPrice"].Value.ToString(), out price);
                }

                name = (name ?? "").Trim();
                barcode = (barcode ?? "").Trim();
                remark = (remark ?? "").Trim();

                // Name and barcode are required after trimming. Remark may stay empty.
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo_074", "产品名称为空，无法打印。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return null;
                }

                if (string.IsNullOrEmpty(barcode))
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo_075", "条码为空，无法打印。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return null;
                }

                return new PrintProduct
                {
                    Name = name,
                    Barcode = barcode,
                    Remark = remark,
                    Price = price
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("articulo_076", "获取产品信息失败：{0}"), ex.Message),
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Picks rows in priority order: ticked checkboxes first, then highlighted rows, then the
        /// current row. A later source is used only when the earlier ones produced nothing. Every
        /// collected row needs a positive ProductID.
        /// </summary>
        private List<PrintProduct> GetSelectedPrintProducts()
        {
            if (dgv == null || !dgv.Columns.Contains("ProductID"))
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_072", "请先选择一个产品。"),
                    Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            // seenPid keeps each ProductID at most once, so two grid rows with the same id yield
            // one label entry.
            HashSet<int> seenPid = new HashSet<int>();

            // 1) 优先：CheckBox 勾选
            if (dgv.Columns.Contains(COL_SEL))
            {
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    if (r == null || r.IsNewRow) continue;
                    bool isChecked = false;
                    try
                    {
                        object v = r.Cells[COL_SEL].Value;
                        // A value that cannot be converted to bool counts as unticked.
                        if (v != null && v != DBNull.Value) isChecked = Convert.ToBoolean(v);
                    }
                    catch
                    {
                    }

                    int pid;
                    if (isChecked && TryGetProductIdFromRow(r, out pid))
                    {
                        if (seenPid.Add(pid))
                            rows.Add(r);
                    }
                }
            }

            // 2) 兜底：蓝色选中行（兼容无 CheckBox 时的批量）
            if (rows.Count == 0)
            {
                // SelectedRows is not ordered by grid position, which is one reason the collected
                // rows are sorted below.
                foreach (DataGridViewRow r in dgv.SelectedRows)
                {
                    if (r == null || r.IsNewRow) continue;
                    int pid;
                    if (TryGetProductIdFromRow(r, out pid))
                    {
                        if (seenPid.Add(pid))
                            rows.Add(r);
                    }
                }
            }

            // 3) 兜底：当前行
            int pidCurrent;
            // The current row is a last resort and is used only when both earlier passes found no
            // valid row.
            if (rows.Count == 0 && dgv.CurrentRow != null && !dgv.CurrentRow.IsNewRow && TryGetProductIdFromRow(dgv.CurrentRow, out pidCurrent))
            {
                rows.Add(dgv.CurrentRow);
            }

            if (rows.Count == 0)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_072", "请先选择一个产品。"),
                    Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            // Sorting by Index makes the labels follow grid order however the rows were gathered.
            // Rows picked as 7, 2, 5 come out as 2, 5, 7.
            rows = rows.OrderBy(r => r.Index).ToList();

            List<PrintProduct> result = new List<PrintProduct>();
            foreach (DataGridViewRow r in rows)
            {
                string name = dgv.Columns.Contains("ProductName") ? Convert.ToString(r.Cells["ProductName"].Value) : "";
                string barcode = dgv.Columns.Contains("BarCode") ? Convert.ToString(r.Cells["BarCode"].Value) : "";
                string remark = dgv.Columns.Contains("Remark") ? Convert.ToString(r.Cells["Remark"].Value) : "";

                decimal price = 0m;
                if (dgv.Columns.Contains("UnitPrice") && r.Cells["UnitPrice"].Value != null)
                {
                    decimal.TryParse(r.Cells["UnitPrice"].Value.ToString(), out price);
                }

                name = (name ?? "").Trim();
                barcode = (barcode ?? "").Trim();
                remark = (remark ?? "").Trim();

                // A single row with an empty name or barcode cancels the whole batch by returning
                // null, even when the other rows are valid. The barcode message names the product.
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo_074", "产品名称为空，无法打印。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return null;
                }

                if (string.IsNullOrEmpty(barcode))
                {
                    MessageBox.Show(
                        string.Format(Lang.TMulti("articulo_batch_label_empty_barcode", "产品【{0}】条码为空，无法打印。"), name),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return null;
                }

                result.Add(new PrintProduct
                {
                    Name = name,
                    Barcode = barcode,
                    Remark = remark,
                    Price = price
                });
            }

            return result;
        }

        /// <summary>
        /// Returns false for a null or new row, a missing ProductID column, a null or DBNull value,
        /// a value that cannot be converted, or an id that is not positive. In that last case
        /// productId still holds the converted non-positive number.
        /// </summary>
        private bool TryGetProductIdFromRow(DataGridViewRow r, out int productId)
        {
            productId = 0;
            if (r == null || r.IsNewRow) return false;
            if (dgv == null || !dgv.Columns.Contains("ProductID")) return false;

            object v = r.Cells["ProductID"].Value;
            if (v == null || v == DBNull.Value) return false;

            try
            {
                productId = Convert.ToInt32(v);
                return productId > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A single product skips the question. For 3 products with qty 2, the dialog states 2
        /// labels each and 6 in total, and only OK continues.
        /// </summary>
        private bool ConfirmBatchLabelPrint(int productCount, int qty)
        {
            if (productCount <= 1) return true;

            return MessageBox.Show(
                string.Format(
                    Lang.TMulti(
                        "articulo_batch_label_confirm_msg",
                        "当前已选择 {0} 个产品。\r\n\r\n每个产品将打印 {1} 张，共 {2} 张。\r\n\r\n确定要批量打印标签吗？"),
                    productCount,
                    qty,
                    productCount * qty),
                Lang.TMulti("articulo_batch_label_confirm_title", "批量打印确认"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>
        /// A return of 0 means the dialog was cancelled. Callers must treat 0 as "do not print".
        /// </summary>
        private int AskPrintQuantity(string title, string tip)
        {
            TagPrintOptions opt = AskTagPrintOptions(title, tip);
            if (opt == null) return 0;
            return opt.Quantity;
        }

        /// <summary>
        /// Returns null unless the dialog closes with OK. Quantity and Arrow are copied out before
        /// the using block disposes the dialog.
        /// </summary>
        private TagPrintOptions AskTagPrintOptions(string title, string tip)
        {
            using (FormQtyInput dlg = new FormQtyInput(title, tip))
            {
                DialogResult dr = dlg.ShowDialog(this);
                if (dr != DialogResult.OK) return null;

                TagPrintOptions o = new TagPrintOptions();
                o.Quantity = dlg.Quantity;
                o.Arrow = dlg.Arrow;
                return o;
            }
        }

        // -------------------- Excel-like drag selection --------------------

        private void Dgv_MouseDown_SelectLikeExcel(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag selection. Clicks outside any data row, where
            // RowIndex is negative, are ignored.
            if (e.Button != MouseButtons.Left) return;

            var hit = dgv.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;

            // ✅ 点在“选/选中”列：不执行 Excel 拖拽选择，让勾选框正常工作
            if (hit.ColumnIndex >= 0 && dgv.Columns[hit.ColumnIndex].Name == COL_SEL)
                return;

            // These fields carry the drag to the MouseMove handler until MouseUp clears them.
            _dragSelecting = true;
            _dragStartRow = hit.RowIndex;

            // Ctrl 追加选择：不清空现有勾选
            _dragAdditive = (ModifierKeys & Keys.Control) == Keys.Control;

            if (!_dragAdditive)
                ClearAllCheckedRows(); // 普通拖拽：先清空，然后重新勾选

            // Excel 逻辑：按下后决定“拖拽的目标状态”
            // 如果起始行已勾选 -> 拖拽时把勾去掉
            // 如果起始行未勾选 -> 拖拽时全部勾上
            bool startChecked = GetRowChecked(hit.RowIndex);
            // The target state is the opposite of the start row's state. Starting on an unticked
            // row ticks every row dragged over, and starting on a ticked row unticks them.
            _dragTargetChecked = !startChecked;

            // 先立即应用到起始行
            SetRowCheckedAndSelected(hit.RowIndex, _dragTargetChecked, moveCurrentCell: true);
        }

        /// <summary>
        /// On each move the target state is applied to the whole range from the start row to the
        /// row under the cursor. If the drag goes from row 3 to row 7 and back to row 5, rows 6 and
        /// 7 keep the state they were given.
        /// </summary>
        private void Dgv_MouseMove_SelectLikeExcel(object sender, MouseEventArgs e)
        {
            if (!_dragSelecting) return;
            if ((e.Button & MouseButtons.Left) != MouseButtons.Left) return;

            var hit = dgv.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;

            int start = _dragStartRow;
            int end = hit.RowIndex;
            if (start < 0) return;

            int minRow = Math.Min(start, end);
            int maxRow = Math.Max(start, end);

            // Excel 风格：当前拖过的行区间，全部应用同一个目标状态
            for (int i = minRow; i <= maxRow; i++)
            {
                if (i < 0 || i >= dgv.Rows.Count) continue;
                if (dgv.Rows[i].IsNewRow) continue;

                SetRowCheckedAndSelected(i, _dragTargetChecked, moveCurrentCell: false);
            }
        }

        /// <summary>
        /// Resetting _dragStartRow to -1 also makes any further move event stop at the start &lt; 0
        /// check.
        /// </summary>
        private void Dgv_MouseUp_SelectLikeExcel(object sender, MouseEventArgs e)
        {
            _dragSelecting = false;
            _dragStartRow = -1;
        }

        /// <summary>
        /// Ticks and highlights every real row. _isLoading stays raised during the loop and is
        /// lowered in finally even if a cell write throws.
        /// </summary>
        private void SelectAllRowsLikeExcel()
        {
            if (dgv == null) return;
            if (!dgv.Columns.Contains(COL_SEL)) return;

            _isLoading = true;
            try
            {
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    if (r.IsNewRow) continue;
                    r.Cells[COL_SEL].Value = true;
                    r.Selected = true;
                }
                dgv.Refresh();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// This is the exact inverse of SelectAllRowsLikeExcel, and both the tick and the highlight
        /// are cleared together.
        /// </summary>
        private void ClearAllCheckedRows()
        {
            if (dgv == null) return;
            if (!dgv.Columns.Contains(COL_SEL)) return;

            _isLoading = true;
            try
            {
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    if (r.IsNewRow) continue;
                    r.Cells[COL_SEL].Value = false;
                    r.Selected = false;
                }
                dgv.Refresh();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// The value is parsed from its text, so true and "True" both count as ticked. Anything
        /// else, including an out-of-range index caught below, counts as unticked.
        /// </summary>
        private bool GetRowChecked(int rowIndex)
        {
            try
            {
                if (!dgv.Columns.Contains(COL_SEL)) return false;
                object v = dgv.Rows[rowIndex].Cells[COL_SEL].Value;
                if (v == null || v == DBNull.Value) return false;

                bool b;
                if (bool.TryParse(v.ToString(), out b)) return b;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The checkbox and the highlight are always set to the same value. With moveCurrentCell,
        /// the current cell moves to the first visible column of that row, or to column 0 when none
        /// is visible. Errors from that move are ignored.
        /// </summary>
        private void SetRowCheckedAndSelected(int rowIndex, bool isChecked, bool moveCurrentCell)
        {
            if (!dgv.Columns.Contains(COL_SEL)) return;

            DataGridViewRow r = dgv.Rows[rowIndex];
            if (r.IsNewRow) return;

            _isLoading = true;
            try
            {
                r.Cells[COL_SEL].Value = isChecked;
                r.Selected = isChecked;

                if (moveCurrentCell)
                {
                    try
                    {
                        int colIndex = 0;
                        for (int i = 0; i < dgv.Columns.Count; i++)
                        {
                            if (dgv.Columns[i].Visible)
                            {
                                colIndex = i;
                                break;
                            }
                        }
                        dgv.CurrentCell = r.Cells[colIndex];
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Exports only the ticked products when there are any. An empty result, a null result or
        /// an exception from GetCheckedProductIds leads to exporting every product instead.
        /// </summary>
        private void BtnExportExcel_Click(object sender, EventArgs e)
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Title = Lang.TMulti("articulo_export_save", "保存导出文件");
                    sfd.Filter = "Excel 97-2003 (*.xls)|*.xls";
                    // The default file name carries the current local time down to the second, so
                    // repeated exports do not clash.
                    sfd.FileName = $"Products_{DateTime.Now:yyyyMMdd_HHmmss}.xls";

                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    int[] ids = null;
                    try { ids = GetCheckedProductIds(); } catch { ids = null; }

                    if (ids != null && ids.Length > 0)
                    {
                        ExportProductsFromDbToXls(sfd.FileName, ids);
                    }
                    else
                    {
                        ExportProductsFromDbToXls(sfd.FileName, null);
                    }

                    MessageBox.Show(
                        Lang.TMulti("articulo_export_ok", "导出完成。"),
                        Lang.TMulti("articulo_050", "成功"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_export_fail", "导出失败：") + "\n" + ex.Message,
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ExportProductsFromDbToXls(string filePath, int[] productIds)
        {
            // UTF8Encoding(true) writes a byte-order mark, which together with the charset meta
            // tag lets spreadsheet programs read accented and Chinese text. The writer buffers 64
            // KB.
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true), 64 * 1024))
            {
                WriteXlsStart(sw);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // Optional columns are probed with ColumnExists so the query also runs on
                    // schemas without them. A NULL bit becomes an empty cell in the output.
                    string showSql = ColumnExists(conn, "articulo", "ShowInWebShop")
                        ? "CAST(ISNULL(A.ShowInWebShop, 0) AS bit)"
                        : "CAST(NULL AS bit)";

                    // The "disabled" flag comes from the first column that exists among four
                    // candidates. IsActive is inverted: 1 becomes 0, 0 becomes 1, and NULL counts
                    // as active.
                    string disabledSql = "CAST(NULL AS bit)";
                    if (ColumnExists(conn, "articulo", "IsDisabled"))
                        disabledSql = "CAST(ISNULL(A.IsDisabled, 0) AS bit)";
                    else if (ColumnExists(conn, "articulo", "Disabled"))
                        disabledSql = "CAST(ISNULL(A.Disabled, 0) AS bit)";
                    else if (ColumnExists(conn, "articulo", "IsStop"))
                        disabledSql = "CAST(ISNULL(A.IsStop, 0) AS bit)";
                    else if (ColumnExists(conn, "articulo", "IsActive"))
                        disabledSql = "CAST(CASE WHEN ISNULL(A.IsActive, 1)=1 THEN 0 ELSE 1 END AS bit)";

                    // The ids are integers, deduplicated and sorted before being joined, so {5, 3,
                    // 5} becomes "WHERE A.ProductID IN (3,5)". A null or empty array leaves no
                    // WHERE clause, so every product is exported.
                    string whereIn = "";
                    if (productIds != null && productIds.Length > 0)
                        whereIn = "WHERE A.ProductID IN (" + string.Join(",", productIds.Distinct().OrderBy(x => x)) + ")";

                    // The SELECT column order must match the reader indexes 0 to 20 used below and
                    // the header order in WriteXlsStart. Adding or moving a column means changing
                    // all three together.
                    string sql = @"
SELECT
    A.BarCode,
    A.UserCode,
    A.ProductName,
    A.PricePurchase,
    A.UnitPrice,
    A.UnitPrice2,
    ISNULL(I.UnitsInStock, 0) AS UnitsInStock,
    A.Tax,
    C.ClaseName AS Category,
    S.SupplierName AS Supplier,
    A.Discount,
    A.QuantityPerUnit,
    A.QuantityTotal,
    A.Remark,
    CAST(ISNULL(A.NoDiscount, 0) AS bit) AS NoDiscount,
    CAST(ISNULL(A.IsWeightProduct, 0) AS bit) AS IsWeightProduct,
    " + disabledSql + @" AS Disabled,
    CAST(ISNULL(A.HomeShow, 0) AS bit) AS HomeShow,
    CAST(ISNULL(A.RequireRemark, 0) AS bit) AS RequireRemark,
    " + showSql + @" AS ShowInWebShop,
    A.MultiCode
FROM articulo A
LEFT JOIN inventario I ON A.ProductID = I.ProductID
LEFT JOIN Articuloclase C ON A.CategoryID = C.ClaseID
LEFT JOIN Suppliers S ON A.SupplierID = S.SupplierID
" + whereIn + @"
ORDER BY A.ProductID ASC;";

                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Each index is paired with a formatter by its type: text, decimals
                            // with at most two places, or flags shown as Sí/No. Twenty-one values
                            // per row match the twenty-one headers.
                            WriteXlsRow(sw,
                                ReadStr(rd, 0), ReadStr(rd, 1), ReadStr(rd, 2),
                                ReadDecimalStr(rd, 3), ReadDecimalStr(rd, 4), ReadDecimalStr(rd, 5),
                                ReadDecimalStr(rd, 6), ReadDecimalStr(rd, 7),
                                ReadStr(rd, 8), ReadStr(rd, 9), ReadDecimalStr(rd, 10),
                                ReadStr(rd, 11), ReadStr(rd, 12), ReadStr(rd, 13),
                                ReadBoolSiNo(rd, 14), ReadBoolSiNo(rd, 15), ReadBoolSiNo(rd, 16),
                                ReadBoolSiNo(rd, 17), ReadBoolSiNo(rd, 18), ReadBoolSiNo(rd, 19),
                                ReadStr(rd, 20)
                            );
                        }
                    }
                }

                // The table and document are closed only after the reader is done. A query
                // exception skips this and propagates to the click handler.
                WriteXlsEnd(sw);
            }
        }

        // -------------------- HTML-based XLS writer --------------------

        private void WriteXlsStart(StreamWriter sw)
        {
            sw.WriteLine("<html>");
            sw.WriteLine("<head>");
            sw.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            // mso-number-format '@' makes Excel treat every cell as text, so barcodes keep their
            // leading zeros and long codes are not shown in scientific notation.
            sw.WriteLine("<style>td,th{mso-number-format:'\\@';}</style>");
            sw.WriteLine("</head>");
            sw.WriteLine("<body>");
            sw.WriteLine("<table border=\"1\">");

            // The header texts are fixed Spanish labels, not passed through Lang, with one th per
            // selected column in the same order.
            sw.WriteLine(
                "<tr>" +
                "<th>Código de barras</th><th>Código</th><th>Nombre</th>" +
                "<th>Precio compra</th><th>Precio venta</th><th>Precio venta 2</th>" +
                "<th>Stock</th><th>IVA</th>" +
                "<th>Categoría</th><th>Proveedor</th><th>Descuento</th>" +
                "<th>Unidad</th><th>Volumen</th><th>Observaciones</th>" +
                "<th>Sin descuento</th><th>Producto de peso</th><th>Desactivado</th>" +
                "<th>Mostrar en inicio</th><th>Requiere observación</th><th>WEB</th><th>Códigos adicionales</th>" +
                "</tr>");
        }

        private void WriteXlsEnd(StreamWriter sw)
        {
            sw.WriteLine("</table>");
            sw.WriteLine("</body>");
            sw.WriteLine("</html>");
        }

        /// <summary>
        /// Writes one tr per call, passing every value through Esc so cell text cannot break the
        /// HTML structure.
        /// </summary>
        private void WriteXlsRow(StreamWriter sw, params string[] values)
        {
            sw.Write("<tr>");
            foreach (string v in values)
            {
                sw.Write("<td>");
                sw.Write(Esc(v));
                sw.Write("</td>");
            }
            sw.WriteLine("</tr>");
        }

        /// <summary>
        /// Both NULL and read errors become an empty string, so one bad cell never stops the
        /// export.
        /// </summary>
        private string ReadStr(SqlDataReader rd, int index)
        {
            try
            {
                if (rd.IsDBNull(index)) return "";
                object o = rd.GetValue(index);
                return Convert.ToString(o) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The "0.##" format keeps up to two decimals and drops trailing zeros, so 12.50 becomes
        /// "12.5" and 3.00 becomes "3". The decimal separator follows the current culture. A value
        /// that cannot be converted falls back to its plain text.
        /// </summary>
        private string ReadDecimalStr(SqlDataReader rd, int index)
        {
            try
            {
                if (rd.IsDBNull(index)) return "";
                decimal d = Convert.ToDecimal(rd.GetValue(index));
                return d.ToString("0.##");
            }
            catch
            {
                return ReadStr(rd, index);
            }
        }

        /// <summary>
        /// NULL and values that cannot be converted give an empty cell, and only a true value gives
        /// "Sí".
        /// </summary>
        private string ReadBoolSiNo(SqlDataReader rd, int index)
        {
            try
            {
                if (rd.IsDBNull(index)) return "";
                bool b = Convert.ToBoolean(rd.GetValue(index));
                return b ? "Sí" : "No";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// "&amp;" is replaced first so the entities added afterwards are not escaped again,
        /// turning "A&amp;B&lt;1&gt;" into "A&amp;amp;B&amp;lt;1&amp;gt;". Line breaks and tabs
        /// become spaces so each record stays on one table line.
        /// </summary>
        private string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");
        }

        /// <summary>
        /// The Contains check inside TryAddWeightProductColumn means this call and the later one in
        /// OnShown add the column at most once.
        /// </summary>
        private void EnsureIsWeightProductCheckBoxColumn()
        {
            // Try now (works if DataGridView already has final columns)
            TryAddWeightProductColumn();
        }

        /// <summary>
        /// Repeats the attempt once the form is shown, which covers grids whose columns were not
        /// final earlier.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TryAddWeightProductColumn();
        }

        /// <summary>
        /// Inserting at the matched column's index puts the new column where NoDiscount stood,
        /// shifting NoDiscount one place right. Without a match the column is appended at the end.
        /// </summary>
        private void TryAddWeightProductColumn()
        {
            if (dgv == null) return;
            if (dgv.Columns.Contains(COL_IsWeightProduct)) return;

            int insertIndex = dgv.Columns.Count;

            // try insert after NoDiscount by DataPropertyName or column name
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (string.Equals(col.DataPropertyName, "NoDiscount", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(col.Name, "NoDiscount", StringComparison.OrdinalIgnoreCase))
                {
                    insertIndex = col.Index;
                    break;
                }
            }

            // The column binds to the IsWeightProduct data field and is two-state, with true and
            // false as its only values.
            DataGridViewCheckBoxColumn colW = new DataGridViewCheckBoxColumn();
            colW.Name = COL_IsWeightProduct;
            colW.DataPropertyName = COL_IsWeightProduct;
            colW.HeaderText = Lang.TMulti("articulo_085", "称重");
            colW.Width = 60;
            colW.ThreeState = false;
            colW.TrueValue = true;
            colW.FalseValue = false;
            dgv.Columns.Insert(insertIndex, colW);

            // commit checkbox change immediately
            dgv.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Committing as soon as the checkbox cell turns dirty makes CellValueChanged fire
                // on the click itself instead of waiting until the cell loses focus.
                if (dgv.IsCurrentCellDirty)
                    dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // Both event handlers are attached only by the call that actually inserts the column,
            // so the early return on Contains keeps them from being attached again.
            dgv.CellValueChanged += Dgv_CellValueChanged_IsWeightProduct;
        }

    }
}
