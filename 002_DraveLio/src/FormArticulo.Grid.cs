/*
 * Drives the product grid on this form: keyboard and double-click actions, a checkbox selection
 * column with a header toggle, gathering product ids for batch actions, column layout, an image
 * marker column and inline edits of four on/off columns. Enter, Insert and double-click either
 * pick the current product or open the editor, depending on _isSelectionMode. When a DataTable is
 * loaded, PrepareHasImageMarkColumn blanks the marker column first. StartPopulateHasImageMarkAsync
 * then queries the database on a worker thread and writes "√" marks back on the UI thread.
 * _isLoading silences the cell handlers during programmatic writes. The _cellOld* fields carry a
 * cell's value from Dgv_CellBeginEdit to Dgv_CellValueChanged so a refused change can be rolled
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        /// <summary>
        /// Ctrl+A is checked before the switch so that it selects every row. Enter picks the
        /// current product in selection mode and opens the editor otherwise. Insert acts only in
        /// selection mode. All other keys reach the grid unchanged.
        /// </summary>
        private void Dgv_KeyDown(object sender, KeyEventArgs e)
        {
            // ✅ Ctrl+A：全选数据（像 Excel）
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelectAllRowsLikeExcel();
                // Marking the event handled keeps the grid's own key processing from also acting
                // on this combination.
                e.Handled = true;
                return;
            }

            switch (e.KeyCode)
            {
                // Handling Enter stops the grid from moving to the next row, so the action applies
                // to the row that was current when the key was pressed.
                case Keys.Enter:
                    if (_isSelectionMode) { SelectCurrentProduct(); e.Handled = true; }
                    else { BtnEdit_Click(sender, EventArgs.Empty); e.Handled = true; }
                    break;
                case Keys.Insert:
                    if (_isSelectionMode) { SelectCurrentProduct(); e.Handled = true; }
                    break;
            }
        }

        private void Dgv_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header cells report negative indices, so double-clicking a row or column header
            // neither selects nor edits.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_isSelectionMode) SelectCurrentProduct();
            else BtnEdit_Click(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Clicking the selection column's header toggles every row at once. If any row is
        /// unchecked, all rows become checked; if all are checked, all become unchecked. For
        /// example, rows holding true, null and true give anyUnchecked = true, so all three become
        /// true; a second click then clears all three.
        /// </summary>
        private void Dgv_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0) return;
            var col = dgv.Columns[e.ColumnIndex];
            if (col == null) return;

            // 只处理选择列表头点击
            if (col.Name != COL_SEL) return;

            // Commits any pending checkbox edit first, so a box the user just clicked is scanned
            // with its new value. Errors are swallowed so the toggle still runs.
            try
            {
                // 让当前编辑提交
                dgv.EndEdit();
                dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
            catch { }

            // 判断目标状态：如果有任何一行未选中 => 全选；否则全不选
            bool anyUnchecked = false;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r == null) continue;
                if (r.IsNewRow) continue;
                bool v = false;
                var val = r.Cells[COL_SEL].Value;
                // Null, DBNull, or text that bool.TryParse rejects all leave v false, so such rows
                // count as unchecked.
                if (val != null && val != DBNull.Value) bool.TryParse(val.ToString(), out v);
                if (!v) { anyUnchecked = true; break; }
            }
            bool target = anyUnchecked;

            // 批量设置
            this.BeginInvoke(new Action(() =>
            {
                // Because of BeginInvoke, the batch runs after the current header-click handling
                // has returned. While _isLoading is true, Dgv_CellBeginEdit and
                // Dgv_CellValueChanged return at their first check. The finally block restores the
                // flag even if a cell write throws.
                _isLoading = true;
                try
                {
                    for (int i = 0; i < dgv.Rows.Count; i++)
                    {
                        var r = dgv.Rows[i];
                        if (r == null) continue;
                        if (r.IsNewRow) continue;
                        r.Cells[COL_SEL].Value = target;
                    }
                    // Redraws a cell that is still in edit mode, so it shows the new value instead
                    // of its old editing value.
                    dgv.RefreshEdit();
                }
                finally
                {
                    _isLoading = false;
                }
            }));
        }

        /// <summary>
        /// Returns null when there is no current row, no ProductID column, or an empty id cell.
        /// Otherwise the cell is converted with Convert.ToInt32, so a long or decimal id also
        /// yields an int.
        /// </summary>
        private int? GetCurrentProductId()
        {
            if (dgv.CurrentRow == null) return null;
            if (!dgv.Columns.Contains("ProductID")) return null;

            object cellValue = dgv.CurrentRow.Cells["ProductID"].Value;
            if (cellValue == null || cellValue == DBNull.Value) return null;

            return Convert.ToInt32(cellValue);
        }

        /// <summary>
        /// 批量选择：优先读取“选择列”中已勾选的多行；
        /// 如果没有使用选择列（或用户没勾选），则退化为 Ctrl+A 的全选行；
        /// 再退化为当前行。
        /// </summary>
        private List<int> GetBatchSelectedProductIds()
        {
            // ids keeps the order in which ids are first found, and set drops repeats. For
            // example, checked rows with ids 7, 3 and 7 give [7, 3].
            var ids = new List<int>();
            var set = new HashSet<int>();

            // 1) 先尝试使用“选择列”( 支持 DataBinding / Unbound )
            if (dgv != null && dgv.Columns.Contains(COL_SEL) && dgv.Columns.Contains("ProductID"))
            {
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    if (r == null) continue;
                    if (r.IsNewRow) continue;

                    // 选择状态
                    bool selected = false;
                    try
                    {
                        var v = r.Cells[COL_SEL].Value;
                        // A value that Convert.ToBoolean cannot handle is caught and treated as
                        // unchecked.
                        if (v != null && v != DBNull.Value) selected = Convert.ToBoolean(v);
                    }
                    catch { }

                    if (!selected) continue;

                    object idVal = r.Cells["ProductID"].Value;
                    if (idVal == null || idVal == DBNull.Value) continue;

                    int id;
                    try { id = Convert.ToInt32(idVal); } // ✅ 兼容 long 等类型
                    catch { continue; }

                    // HashSet.Add returns false for an id already seen, so each product appears
                    // once in the result.
                    if (set.Add(id)) ids.Add(id);
                }
            }

            // 2) 没有任何勾选 => 退化到“Ctrl+A 的整行选择”（或用户拖选的多行）
            if (ids.Count == 0 && dgv != null && dgv.Columns.Contains("ProductID"))
            {
                // This step runs only when the checkbox pass produced no id, including when the
                // selection column does not exist. It reads rows highlighted by Ctrl+A or by
                // dragging the mouse.
                foreach (DataGridViewRow r in dgv.SelectedRows)
                {
                    if (r == null) continue;
                    if (r.IsNewRow) continue;

                    object idVal = r.Cells["ProductID"].Value;
                    if (idVal == null || idVal == DBNull.Value) continue;

                    int id;
                    try { id = Convert.ToInt32(idVal); } // ✅ 兼容 long 等类型
                    catch { continue; }

                    if (set.Add(id)) ids.Add(id);
                }
            }

            // 3) 兜底：当前行
            if (ids.Count == 0)
            {
                // This is the last fallback. The result can still be an empty list when there is
                // no current row or its id cell is empty.
                int? cur = GetCurrentProductId();
                if (cur.HasValue && set.Add(cur.Value)) ids.Add(cur.Value);
            }

            return ids;
        }

        /// <summary>确保【选择】CheckBox 列存在并位于第一列。</summary>
        private void EnsureSelectCheckBoxColumn()
        {
            // Returning early when the column already exists lets the method run after every
            // reload without adding a duplicate. Inserting at index 0 puts it first in the
            // collection; its on-screen position is later pinned by ConfigureGridColumns.
            if (dgv.Columns.Contains(COL_SEL)) return;

            // No DataPropertyName is set, so the column is not tied to any DataTable field;
            // checked states are kept only in the grid's cells.
            var col = new DataGridViewCheckBoxColumn
            {
                Name = COL_SEL,
                HeaderText = Lang.TMulti("articulo_029", "选中"),
                Width = 50,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                ThreeState = false,
                TrueValue = true,
                FalseValue = false
            };

            dgv.Columns.Insert(0, col);
        }

        /// <summary>
        /// Replaces a HomeShow column that is not already a checkbox column with one bound to the
        /// same field, at the same collection index. The method does nothing when the column is
        /// missing or already converted, so repeated calls do no harm.
        /// </summary>
        private void EnsureHomeShowCheckBoxColumn()
        {
            if (!dgv.Columns.Contains("HomeShow")) return;
            if (dgv.Columns["HomeShow"] is DataGridViewCheckBoxColumn) return;

            int idx = dgv.Columns["HomeShow"].Index;
            var chk = new DataGridViewCheckBoxColumn
            {
                Name = "HomeShow",
                HeaderText = Lang.TMulti("articulo_030", "首页显示"),
                DataPropertyName = "HomeShow",
                ThreeState = false,
                TrueValue = true,
                FalseValue = false,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 70
            };
            // Removing and then inserting at the same index keeps the column order. The new column
            // reads its values through DataPropertyName from the same data field.
            dgv.Columns.RemoveAt(idx);
            dgv.Columns.Insert(idx, chk);
        }

        /// <summary>
        /// Same conversion as EnsureHomeShowCheckBoxColumn, applied to NoDiscount with a width of
        /// 80.
        /// </summary>
        private void EnsureNoDiscountCheckBoxColumn()
        {
            if (!dgv.Columns.Contains("NoDiscount")) return;
            if (dgv.Columns["NoDiscount"] is DataGridViewCheckBoxColumn) return;

            int idx = dgv.Columns["NoDiscount"].Index;
            var chk = new DataGridViewCheckBoxColumn
            {
                Name = "NoDiscount",
                HeaderText = Lang.TMulti("articulo_031", "禁止打折"),
                DataPropertyName = "NoDiscount",
                ThreeState = false,
                TrueValue = true,
                FalseValue = false,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 80
            };
            dgv.Columns.RemoveAt(idx);
            dgv.Columns.Insert(idx, chk);
        }

        /// <summary>
        /// Same conversion as EnsureHomeShowCheckBoxColumn, applied to RequireRemark with a width
        /// of 70.
        /// </summary>
        private void EnsureRequireRemarkCheckBoxColumn()
        {
            if (!dgv.Columns.Contains("RequireRemark")) return;
            if (dgv.Columns["RequireRemark"] is DataGridViewCheckBoxColumn) return;

            int idx = dgv.Columns["RequireRemark"].Index;
            var chk = new DataGridViewCheckBoxColumn
            {
                Name = "RequireRemark",
                HeaderText = Lang.TMulti("articulo_require_remark", "需备注"),
                DataPropertyName = "RequireRemark",
                ThreeState = false,
                TrueValue = true,
                FalseValue = false,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 70
            };
            dgv.Columns.RemoveAt(idx);
            dgv.Columns.Insert(idx, chk);
        }

        /// <summary>
        /// Styles the existing marker column and does nothing when it is absent. The column holds
        /// text, so automatic sorting groups the "√" rows apart from the empty ones.
        /// </summary>
        private void EnsureHasImageMarkColumn()
        {
            // DataTable 里是“内部列”（√ / 空），这里主要控制显示与样式
            if (!dgv.Columns.Contains(COL_HAS_IMAGE)) return;

            var col = dgv.Columns[COL_HAS_IMAGE];
            col.HeaderText = Lang.TMulti("articulo_032", "图片");
            col.Width = 55;
            col.ReadOnly = true;
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // 点击列头排序（√ 会集中在一起）
            col.SortMode = DataGridViewColumnSortMode.Automatic;
        }

        /// <summary>
        /// ✅ 性能优化：不再对每一行循环判断图片。先把列放进 DataTable（全部置空），
        /// 再由后台线程补充图片标记。
        /// </summary>
        private void PrepareHasImageMarkColumn(DataTable dt)
        {
            // Adds the string column when it is missing and blanks every row. This clears marks
            // left in a reused table before StartPopulateHasImageMarkAsync adds new ones, which
            // matters because that method only sets marks and never removes them.
            if (dt == null) return;
            if (!dt.Columns.Contains(COL_HAS_IMAGE))
                dt.Columns.Add(COL_HAS_IMAGE, typeof(string));

            // 全部先置空，等待后台线程补充 √
            foreach (DataRow r in dt.Rows)
                r[COL_HAS_IMAGE] = string.Empty;
        }

        /// <summary>
        /// ✅ 异步后台线程里做“批量图片存在性查询”，查询完成后一次性刷新 DataTable / UI。
        /// 这样不会阻塞首屏显示，也能明显降低图片标记带来的卡顿。
        /// </summary>
        private void StartPopulateHasImageMarkAsync(DataTable dt, int totalCount)
        {
            // No work starts for a null table, a table without ProductID, or an empty table. The
            // totalCount parameter is not read in this method.
            if (dt == null || !dt.Columns.Contains("ProductID") || dt.Rows.Count == 0)
                return;

            // Cancelling the previous run keeps a slower, older lookup from writing marks after a
            // newer load has begun. Each run captures its own token, so replacing the field does
            // not affect a run already in progress.
            try { _imageMarkCts?.Cancel(); } catch { }
            _imageMarkCts = new System.Threading.CancellationTokenSource();
            var token = _imageMarkCts.Token;

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The token is checked before and after GetProductIdsWithImage. The database
                    // queries inside it are not interrupted by cancellation.
                    token.ThrowIfCancellationRequested();

                    HashSet<int> idsWithImage = GetProductIdsWithImage(dt);

                    token.ThrowIfCancellationRequested();

                    // With no matches there is nothing to write, and the column keeps the blanks
                    // set by PrepareHasImageMarkColumn.
                    if (idsWithImage == null || idsWithImage.Count == 0)
                        return;

                    // The rows and the grid belong to the UI thread, so the update is marshalled
                    // there. The token is checked again because a newer load may have cancelled
                    // this run after the query finished.
                    this.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (token.IsCancellationRequested) return;

                            int touched = 0;
                            // Rows whose ProductID is found get a "√" mark. For example, with
                            // idsWithImage = {5, 9} and rows with ids 5, 6 and 9, rows 5 and 9 are
                            // marked and touched ends at 2.
                            foreach (DataRow row in dt.Rows)
                            {
                                if (row["ProductID"] == DBNull.Value) continue;

                                int pid;
                                try { pid = Convert.ToInt32(row["ProductID"]); }
                                catch { continue; }

                                if (idsWithImage.Contains(pid))
                                {
                                    row[COL_HAS_IMAGE] = "√";
                                    touched++;
                                }
                            }

                            // The grid is redrawn only when at least one row changed.
                            if (touched > 0)
                            {
                                // DataSource = DataTable 时，dgv.Refresh() 经常不会重新取 DataTable 的值，
                                // 这里直接刷新当前 BindingManager，让 DataGridView 立即重绘新值。
                                try
                                {
                                    // Takes the CurrencyManager that BindingContext keeps for the
                                    // bound source and calls Refresh on it to push the changed
                                    // values into the grid. When there is no such manager, or
                                    // refreshing throws, the grid is simply repainted.
                                    var cm = this.BindingContext[dgv.DataSource] as CurrencyManager;
                                    if (cm != null) cm.Refresh();
                                    else dgv.Refresh();
                                }
                                catch
                                {
                                    try { dgv.Refresh(); } catch { }
                                }
                            }
                        }
                        catch { }
                    }));
                }
                catch (OperationCanceledException) { }
                catch { }
            }, token);
        }

        /// <summary>
        /// Collects the table's distinct product ids, opens one connection, and merges ids from
        /// image columns in articulo and in any of four image tables that exist and have ProductID.
        /// Any database error is swallowed and the ids gathered so far are returned, which may be
        /// none, so marks can be partial but no exception reaches the worker task.
        /// </summary>
        private HashSet<int> GetProductIdsWithImage(DataTable dt)
        {
            HashSet<int> ids = new HashSet<int>();
            if (dt == null || !dt.Columns.Contains("ProductID")) return ids;

            var rowMap = new List<int>();
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    if (row["ProductID"] != DBNull.Value)
                        rowMap.Add(Convert.ToInt32(row["ProductID"]));
                }
                catch { }
            }
            // Each id is sent to the database once. For example, rows with ids 4, 4 and 8 give [4,
            // 8].
            rowMap = rowMap.Distinct().ToList();
            if (rowMap.Count == 0) return ids;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // 1) 先查 articulo 本表里的图片字段（命中即标记）
                    var arConds = BuildImageConditions(conn, "articulo", "A");
                    // When articulo has none of the candidate image columns, its query is skipped.
                    if (arConds.Count > 0)
                    {
                        // The {0} placeholder is left for QueryImageProductIds to fill with
                        // parameter names for each chunk. The conditions are joined with OR, so
                        // one non-empty image column is enough to mark a product.
                        foreach (int pid in QueryImageProductIds(
                            conn,
                            "SELECT A.ProductID FROM articulo A WHERE A.ProductID IN ({0}) AND (" + string.Join(" OR ", arConds) + ");",
                            rowMap))
                            ids.Add(pid);
                    }

                    // 2) 再额外查 image 表
                    string[] imageTables = { "ArticuloImage", "ArticuloImages", "ProductImage", "ProductImages" };
                    foreach (var tbl in imageTables)
                    {
                        // Table and column existence are checked through INFORMATION_SCHEMA, so
                        // image tables missing from this database are skipped without a failing
                        // query.
                        if (!TableExists(conn, tbl) || !ColumnExists(conn, tbl, "ProductID")) continue;
                        var imgConds = BuildImageConditions(conn, tbl, "T");
                        if (imgConds.Count == 0) continue;

                        foreach (int pid in QueryImageProductIds(
                            conn,
                            "SELECT DISTINCT T.ProductID FROM " + tbl + " T WHERE T.ProductID IN ({0}) AND (" + string.Join(" OR ", imgConds) + ");",
                            rowMap))
                            ids.Add(pid);
                    }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// An iterator that splits ids into chunks of 500 and runs one parameterised query per
        /// chunk, staying under SQL Server's limit of 2100 parameters per command. For example,
        /// 1200 ids give chunks of 500, 500 and 200, starting at 0, 500 and 1000. The queries run
        /// only while the caller enumerates, so the connection must stay open for the whole
        /// foreach.
        /// </summary>
        private IEnumerable<int> QueryImageProductIds(SqlConnection conn, string sqlTemplate, List<int> ids)
        {
            int start = 0;
            while (start < ids.Count)
            {
                var chunk = ids.Skip(start).Take(500).ToList();
                if (chunk.Count == 0) break;

                string[] pnames = chunk.Select((x, i) => "@id" + i).ToArray();
                // string.Format swaps {0} for a list such as "@id0,@id1,@id2". Parameter names
                // restart at @id0 for every chunk.
                string sql = string.Format(sqlTemplate, string.Join(",", pnames));

                using (var cmd = new SqlCommand(sql, conn))
                {
                    for (int i = 0; i < chunk.Count; i++)
                        cmd.Parameters.AddWithValue(pnames[i], chunk[i]);

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            int pid;
                            // A value that cannot convert to int is skipped, not thrown.
                            try { pid = Convert.ToInt32(rd[0]); }
                            catch { continue; }
                            yield return pid;
                        }
                    }
                }

                // start moves forward a full chunk at a time, and the loop ends once it passes
                // ids.Count.
                start += 500;
            }
        }

        /// <summary>
        /// Looks up the SQL data type of each candidate column, one INFORMATION_SCHEMA query per
        /// name; names that do not exist come back empty and are skipped. Binary types count when
        /// DATALENGTH is above zero. Any other type is converted to nvarchar(max), trimmed and
        /// NULLIFed, so a value of ' ' becomes '', then NULL, and does not count as an image.
        /// </summary>
        private List<string> BuildImageConditions(SqlConnection conn, string tableName, string alias)
        {
            var conds = new List<string>();
            string[] candidates = new string[]
            {
                "ImagePath","ImgPath","PicturePath","PhotoPath","ImagenPath",
                "ImageUrl","ImgUrl","PictureUrl","PhotoUrl","ImagenUrl",
                "ImageFile","PictureFile","PhotoFile","ProductImage",
                "Image","Picture","Photo","Imagen","Img",
                "ImageData","PictureData","PhotoData","ImagenData"
            };

            foreach (var col in candidates)
            {
                string dt = GetColumnDataType(conn, tableName, col);
                if (string.IsNullOrEmpty(dt)) continue;

                // The alias must match the one the caller uses in its FROM clause ("A" for
                // articulo, "T" for image tables). Brackets allow names such as Image, which is
                // also a type name.
                string colRef = alias + ".[" + col + "]";
                string lower = dt.ToLowerInvariant();

                if (lower == "image" || lower == "varbinary" || lower == "binary")
                {
                    conds.Add("DATALENGTH(" + colRef + ") > 0");
                }
                else
                {
                    conds.Add("NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(max), " + colRef + "))), '') IS NOT NULL");
                }
            }

            return conds;
        }

        /// <summary>
        /// Matches on TABLE_NAME alone, so a table with this name in any schema counts.
        /// </summary>
        private bool TableExists(SqlConnection conn, string tableName)
        {
            using (var cmd = new SqlCommand(@"SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@name", conn))
            {
                cmd.Parameters.AddWithValue("@name", tableName);
                return cmd.ExecuteScalar() != null;
            }
        }

        private bool ColumnExists(SqlConnection conn, string tableName, string columnName)
        {
            using (var cmd = new SqlCommand(@"SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@table AND COLUMN_NAME=@col", conn))
            {
                cmd.Parameters.AddWithValue("@table", tableName);
                cmd.Parameters.AddWithValue("@col", columnName);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns an empty string when the column does not exist, because ExecuteScalar gives null
        /// when no row matches.
        /// </summary>
        private string GetColumnDataType(SqlConnection conn, string tableName, string columnName)
        {
            using (var cmd = new SqlCommand(@"SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@table AND COLUMN_NAME=@col", conn))
            {
                cmd.Parameters.AddWithValue("@table", tableName);
                cmd.Parameters.AddWithValue("@col", columnName);
                object v = cmd.ExecuteScalar();
                return (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v);
            }
        }

        /// <summary>
        /// Hides the id columns, then hands out DisplayIndex values from a running counter, only to
        /// columns that exist. A missing column leaves no gap: with no selection column and no
        /// BarCode, UserCode takes position 0. Data columns listed in hideCols stay in the source
        /// but are not shown.
        /// </summary>
        private void ConfigureGridColumns()
        {
            // ⚠️ 你的 DGV 可能是 DataBinding 模式（DataSource=DataTable），
            // 如果还没绑定/清空，则 Columns.Count 为 0，直接 return 避免异常。
            if (dgv.Columns.Count == 0) return;

            // 默认隐藏
            if (dgv.Columns.Contains("ProductID")) dgv.Columns["ProductID"].Visible = false;
            if (dgv.Columns.Contains("CategoryID")) dgv.Columns["CategoryID"].Visible = false;
            if (dgv.Columns.Contains("SupplierID")) dgv.Columns["SupplierID"].Visible = false;

            // 排列顺序：先选择列(最左)，然后 条码/编码/名称，最后才是库存/税 等
            int displayIdx = 0;

            // 选择列固定最左
            if (dgv.Columns.Contains(COL_SEL))
            {
                // When present, the selection column always takes position 0.
                dgv.Columns[COL_SEL].DisplayIndex = displayIdx++;
                dgv.Columns[COL_SEL].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 显示/格式化列
            SetColumn("BarCode", Lang.TMulti("articulo_033", "条码"), 120, DataGridViewContentAlignment.MiddleLeft);
            if (dgv.Columns.Contains("BarCode")) dgv.Columns["BarCode"].DisplayIndex = displayIdx++;

            SetColumn("UserCode", Lang.TMulti("articulo_034", "编码"), 90, DataGridViewContentAlignment.MiddleLeft);
            if (dgv.Columns.Contains("UserCode")) dgv.Columns["UserCode"].DisplayIndex = displayIdx++;

            SetColumn("ProductName", Lang.TMulti("articulo_035", "名称"), 220, DataGridViewContentAlignment.MiddleLeft);
            if (dgv.Columns.Contains("ProductName")) dgv.Columns["ProductName"].DisplayIndex = displayIdx++;

            // "0.00" always shows two decimals, so 3.5 shows as 3.50. "0.##" drops trailing zeros,
            // so 2.50 shows as 2.5 and 2 shows as 2.
            SetColumn("UnitPrice", Lang.TMulti("articulo_036", "价格"), 80, DataGridViewContentAlignment.MiddleRight, "0.00");
            if (dgv.Columns.Contains("UnitPrice")) dgv.Columns["UnitPrice"].DisplayIndex = displayIdx++;

            SetColumn("UnitsInStock", Lang.TMulti("articulo_037", "库存"), 80, DataGridViewContentAlignment.MiddleCenter, "0.##");
            if (dgv.Columns.Contains("UnitsInStock")) dgv.Columns["UnitsInStock"].DisplayIndex = displayIdx++;

            SetColumn("Tax", Lang.TMulti("articulo_038", "税%"), 60, DataGridViewContentAlignment.MiddleRight, "0.##");
            if (dgv.Columns.Contains("Tax")) dgv.Columns["Tax"].DisplayIndex = displayIdx++;

            // 首页显示
            if (dgv.Columns.Contains("HomeShow"))
            {
                // HomeShow, NoDiscount, the marker column and RequireRemark are styled here
                // directly rather than through SetColumn, so their AutoSizeMode is not changed by
                // this method.
                var hcol = dgv.Columns["HomeShow"];
                hcol.HeaderText = Lang.TMulti("articulo_030", "首页显示");
                hcol.Width = 70;
                hcol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                hcol.DisplayIndex = displayIdx++;
            }

            // 禁止打折
            if (dgv.Columns.Contains("NoDiscount"))
            {
                var nd = dgv.Columns["NoDiscount"];
                nd.HeaderText = Lang.TMulti("articulo_031", "禁止打折");
                nd.Width = 80;
                nd.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                nd.DisplayIndex = displayIdx++;
            }

            // 图片标记列
            if (dgv.Columns.Contains(COL_HAS_IMAGE))
            {
                var c = dgv.Columns[COL_HAS_IMAGE];
                c.HeaderText = Lang.TMulti("articulo_032", "图片");
                c.Width = 55;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.DisplayIndex = displayIdx++;
            }

            // 需备注
            if (dgv.Columns.Contains("RequireRemark"))
            {
                var rr = dgv.Columns["RequireRemark"];
                rr.HeaderText = Lang.TMulti("articulo_require_remark", "需备注");
                rr.Width = 70;
                rr.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                rr.DisplayIndex = displayIdx++;
            }

            SetColumn("Category", Lang.TMulti("articulo_039", "分类"), 100, DataGridViewContentAlignment.MiddleLeft);
            if (dgv.Columns.Contains("Category")) dgv.Columns["Category"].DisplayIndex = displayIdx++;

            SetColumn("Supplier", Lang.TMulti("articulo_040", "供应商"), 120, DataGridViewContentAlignment.MiddleLeft);
            if (dgv.Columns.Contains("Supplier")) dgv.Columns["Supplier"].DisplayIndex = displayIdx++;

            string[] hideCols =
            {
                "Remark",
                "QuantityPerUnit",
                "PricePurchase",
                "UnitPrice2","UnitPrice3","UnitPrice4","UnitPrice5","UnitPrice6","UnitPrice7","UnitPrice8","UnitPriceLast",
                 "Discount",
                "CreateTime","UpdateTime",
                "QuantityTotal"
            };
            foreach (var c in hideCols)
            {
                if (dgv.Columns.Contains(c)) dgv.Columns[c].Visible = false;
            }
        }

        /// <summary>
        /// Does nothing for a column that is not present. A null or empty format leaves any
        /// existing cell format in place.
        /// </summary>
        private void SetColumn(string columnName, string headerText, int width, DataGridViewContentAlignment alignment, string format = null)
        {
            // 防止 columns 尚未加载时的空引用
            if (!dgv.Columns.Contains(columnName)) return;
            var col = dgv.Columns[columnName];
            col.HeaderText = headerText;
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            col.Width = width;
            col.DefaultCellStyle.Alignment = alignment;
            if (!string.IsNullOrEmpty(format)) col.DefaultCellStyle.Format = format;
        }

        // ✅ CheckBox 点击后立刻提交当前单元格
        private void Dgv_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // A checkbox cell otherwise stays dirty until focus leaves it. Committing on the dirty
            // notification raises CellValueChanged at once, so an inline toggle is saved at the
            // moment of the click.
            if (dgv.IsCurrentCellDirty && dgv.CurrentCell is DataGridViewCheckBoxCell)
            {
                dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Saves the old value of the cell about to be edited for a later rollback. For the
        /// selection column this always happens. For the four toggle columns it happens only after
        /// the permission check, and without permission the edit is cancelled before the value can
        /// change. Any other column passes through without anything being saved.
        /// </summary>
        private void Dgv_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (_isLoading) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dgv.Columns[e.ColumnIndex] == null) return;

            var colName = dgv.Columns[e.ColumnIndex].Name;

            // ✅ 选择列：记录旧值（用于回滚）
            if (colName == COL_SEL)
            {
                // _cellOldRow and _cellOldCol record which cell the saved value belongs to;
                // Dgv_CellValueChanged restores the value only when they match.
                _cellOldRow = e.RowIndex;
                _cellOldCol = e.ColumnIndex;
                try { _cellOldValue = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value; }
                catch { _cellOldValue = null; }
                return;
            }

            // ✅ 需要权限才允许行内编辑（Rules）
            if (colName != "HomeShow" && colName != COL_IsWeightProduct && colName != "NoDiscount" && colName != "RequireRemark") return;
            if (!CurrentUser.Perm_ProductEdit)
            {
                System.Windows.Forms.MessageBox.Show(Lang.TMulti("articulo_041", "没有产品编辑权限"),
                    Lang.TMulti("articulo_042", "权限不足"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }

            _cellOldRow = e.RowIndex;
            _cellOldCol = e.ColumnIndex;
            try { _cellOldValue = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value; }
            catch { _cellOldValue = null; }
        }

        /// <summary>
        /// Only the four toggle columns are saved to the database, one UPDATE per change, and the
        /// UPDATE also stamps UpdateTime. Selection column changes stay in the grid.
        /// </summary>
        private void Dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_isLoading) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dgv.Columns[e.ColumnIndex] == null) return;

            var colName = dgv.Columns[e.ColumnIndex].Name;

            // ✅ 选择列：不写库，仅 UI 选中状态
            if (colName == COL_SEL) return;

            // ✅ 行内开关：HomeShow / IsWeightProduct / NoDiscount / RequireRemark（写库）
            if (colName != "HomeShow" && colName != COL_IsWeightProduct && colName != "NoDiscount" && colName != "RequireRemark") return;
            if (!CurrentUser.Perm_ProductEdit)
            {
                System.Windows.Forms.MessageBox.Show(Lang.TMulti("articulo_041", "没有产品编辑权限"),
                    Lang.TMulti("articulo_042", "权限不足"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                try
                {
                    // Setting _isLoading keeps the rollback assignment from re-entering this
                    // handler. When the saved cell is not the one that changed, the whole list is
                    // reloaded instead.
                    _isLoading = true;
                    // ✅ UI 层回滚（不触发二次事件）
                    if (_cellOldRow == e.RowIndex && _cellOldCol == e.ColumnIndex)
                    {
                        dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = _cellOldValue;
                    }
                    else
                    {
                        // 兜底：重载一次
                        _loadedAll = false;
                        LoadDataAsync();
                    }
                }
                finally { _isLoading = false; }
                return;
            }

            // 取 ProductID（必须显式选出 P.ProductID）
            var row = dgv.Rows[e.RowIndex];
            if (!dgv.Columns.Contains("ProductID")) return;
            // Rows without a product id are left unsaved, and no message is shown.
            if (row.Cells["ProductID"].Value == null || row.Cells["ProductID"].Value == DBNull.Value) return;

            int productId = Convert.ToInt32(row.Cells["ProductID"].Value);

            try
            {
                // Null, DBNull and values that cannot convert all become false, so the UPDATE then
                // writes false for that product.
                bool val = false;

                try
                {
                    if (row.Cells[colName].Value != null && row.Cells[colName].Value != DBNull.Value)
                        val = Convert.ToBoolean(row.Cells[colName].Value);
                }
                catch
                {
                    val = false;
                }

                // ✅ 写库
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // The UPDATE statement is chosen by column name. Since the earlier filter lets
                    // only four columns reach this point, any name other than HomeShow,
                    // COL_IsWeightProduct or RequireRemark must be NoDiscount.
                    using (var cmd = new SqlCommand(
                        colName == "HomeShow"
                            ? "UPDATE articulo SET HomeShow=@val, UpdateTime=GETDATE() WHERE ProductID=@id;"
                            : (colName == COL_IsWeightProduct
                                ? "UPDATE articulo SET IsWeightProduct=@val, UpdateTime=GETDATE() WHERE ProductID=@id;"
                                : (colName == "RequireRemark"
                                    ? "UPDATE articulo SET RequireRemark=@val, UpdateTime=GETDATE() WHERE ProductID=@id;"
                                    : "UPDATE articulo SET NoDiscount=@val, UpdateTime=GETDATE() WHERE ProductID=@id;")), conn))
                    {
                        cmd.Parameters.AddWithValue("@val", val);
                        cmd.Parameters.AddWithValue("@id", productId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // After showing the error, the data is reloaded so the grid shows the stored value
                // again instead of the unsaved toggle.
                System.Windows.Forms.MessageBox.Show(Lang.TMulti("articulo_045", "更新失败：") + ex.Message,
                    Lang.TMulti("articulo_006", "错误"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

                // ✅ 最安全：重新加载（确保 UI 与库一致）
                _loadedAll = false;
                LoadDataAsync();
                return;
            }
        }
    }
}
