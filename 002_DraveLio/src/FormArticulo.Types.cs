/*
 * Handles the product grid's weight-product toggle, several small helper types, a label-printing
 * quantity dialog and two background batch operations on the articulo table. A toggle in the grid
 * resolves product ids from the edited row or from every selected row, writes them with one
 * parameterized UPDATE, and then copies the value onto the selected rows. FormQtyInput reads and
 * saves the label arrow through EtiquetaIniStore, which keeps it in an INI file beside the
 * executable. BatchSetAsync and DeleteBatchAsync run on PoolManager's low-priority scheduler, each
 * inside one transaction. They report progress to the UI thread through BeginInvoke and
 * ShowLoading.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraveLio.Utils;

namespace DraveLio
{

    public partial class FormArticulo : Form
    {

        // =========================================================
        // 称重商品：表格内单元格下拉“是”/“否”
        // =========================================================
        private void Dgv_CellValueChanged_IsWeightProduct(object sender, DataGridViewCellEventArgs e)
        {
            // 行列有效性检查
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            // 必须是称重商品列
            if (dgv.Columns[e.ColumnIndex].Name != COL_IsWeightProduct) return;

            // 当前行商品ID
            int currentProductId = GetRowProductId(dgv.Rows[e.RowIndex]);
            // GetRowProductId returns 0 when a row has no usable id, so rows without a positive id
            // are ignored here.
            if (currentProductId <= 0) return;

            // val starts as false, so an empty, DBNull or unconvertible cell value writes false to
            // the database.
            bool val = false;
            try
            {
                var obj = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
                if (obj != null && obj != DBNull.Value)
                    val = Convert.ToBoolean(obj);
            }
            catch { }

            // 本次要更新的商品ID集合
            var ids = CollectSelectedProductIdsPreferCurrentRow(currentProductId, e.RowIndex);
            if (ids.Count == 0) return;

            try
            {
                // The database is written first, and the grid is changed only when the UPDATE
                // succeeds. If it fails, the warning below is shown and the other selected rows
                // keep their old values.
                UpdateIsWeightProductBatch(ids, val);

                // 同步更新界面显示
                foreach (DataGridViewRow row in dgv.SelectedRows)
                {
                    int pid = GetRowProductId(row);
                    if (pid > 0 && ids.Contains(pid))
                    {
                        // Copies the stored value onto each selected row that took part in the
                        // update, so a multi-row edit shows the same value on every row.
                        row.Cells[COL_IsWeightProduct].Value = val;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新称重商品失败：\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// If the edited row is one of the selected rows, the distinct positive ids of all selected
        /// rows are returned; otherwise only the edited row's id is returned. Example: rows 2, 5
        /// and 7 are selected; editing row 5 gives the ids of 2, 5 and 7, while editing unselected
        /// row 9 gives only row 9's id.
        /// </summary>
        private List<int> CollectSelectedProductIdsPreferCurrentRow(int currentProductId, int currentRowIndex)
        {
            var ids = new List<int>();

            foreach (DataGridViewRow row in dgv.SelectedRows)
            {
                int pid = GetRowProductId(row);
                if (pid > 0) ids.Add(pid);
            }
            // Removes repeats when two selected rows carry the same id, so the IN list later holds
            // each id once.
            ids = ids.Distinct().ToList();

            bool hasCurrentRowSelected = dgv.SelectedRows.Cast<DataGridViewRow>()
                .Any(r => r.Index == currentRowIndex);

            if (!hasCurrentRowSelected)
            {
                ids.Clear();
                ids.Add(currentProductId);
            }

            return ids;
        }

        /// <summary>
        /// Returns 0 to mean "no id" for a null row, a missing column, a null or DBNull value, or a
        /// value that cannot convert to an int.
        /// </summary>
        private int GetRowProductId(DataGridViewRow row)
        {
            if (row == null) return 0;

            // 1) 最理想：直接使用 ProductID 单元格（可能为隐藏列）
            try
            {
                // Indexing a column name that does not exist throws, and the empty catch lets the
                // method fall through to the scan below.
                var cell = row.Cells["ProductID"];
                if (cell != null && cell.Value != null && cell.Value != DBNull.Value)
                    return Convert.ToInt32(cell.Value);
            }
            catch { }

            // 2) 兜底：按列名/绑定字段名定位
            foreach (DataGridViewCell cell in row.Cells)
            {
                var col = cell.OwningColumn;
                if (col == null) continue;

                // The scan matches either the column Name or its DataPropertyName, ignoring case,
                // so a column bound to ProductID is found under any column name.
                if (string.Equals(col.Name, "ProductID", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(col.DataPropertyName, "ProductID", StringComparison.OrdinalIgnoreCase))
                {
                    var v = cell.Value;
                    // The first matching cell decides the result: an empty value returns 0 without
                    // checking any other column.
                    if (v == null || v == DBNull.Value) return 0;
                    try { return Convert.ToInt32(v); }
                    catch { return 0; }
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds one UPDATE with a parameter for each id, so the ids are passed only as values and
        /// never spliced into the SQL text.
        /// </summary>
        private void UpdateIsWeightProductBatch(List<int> productIds, bool val)
        {
            if (productIds == null || productIds.Count == 0) return;

            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // 构造批量更新 SQL
                    var paramNames = productIds.Select((id, i) => "@p" + i).ToArray();
                    // Example: ids [12, 40] produce "WHERE ProductID IN (@p0,@p1)". UpdateTime
                    // takes the database server's clock.
                    cmd.CommandText = $"UPDATE articulo SET IsWeightProduct=@v, UpdateTime=GETDATE() WHERE ProductID IN ({string.Join(",", paramNames)})";

                    cmd.Parameters.AddWithValue("@v", val);
                    // Each id is added in the same index order that produced the placeholder
                    // names, so @pi carries productIds[i].
                    for (int i = 0; i < productIds.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, productIds[i]);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Supplier entry for lists; ToString returns the name, or an empty string when the name is
        /// null, so a combo box can display it.
        /// </summary>
        internal sealed class QuickSupplierItem
        {
            public int SupplierID { get; set; }
            public string SupplierName { get; set; }
            public override string ToString() { return SupplierName ?? ""; }
        }


        /// <summary>
        /// Pairs display text with an arbitrary value; ToString returns Text, which is what list
        /// controls display.
        /// </summary>
        private class ComboItem
        {
            public string Text { get; set; }
            public object Value { get; set; }
            public override string ToString() { return Text; }
        }

        //---------------- 商品标签打印功能 START ---------------- //

        private sealed class DeleteBatchResult
        {
            /// <summary>
            /// Counts returned by DeleteBatchAsync. A nonzero BlockedCount means no row was
            /// deleted; DeletedCount is the number of articulo rows removed; MissCount is the
            /// number of distinct ids that matched no articulo row.
            /// </summary>
            public int BlockedCount { get; set; }
            public int DeletedCount { get; set; }
            public int MissCount { get; set; }
        }
        /// <summary>
        /// Data needed to print one product label.
        /// </summary>
        private class PrintProduct
        {
            public string Name;
            public string Barcode;
            public string Remark;
            public decimal Price;
        }

        /// <summary>
        /// Label count and arrow character, as chosen in FormQtyInput.
        /// </summary>
        private class TagPrintOptions
        {
            public int Quantity;
            public string Arrow;
        }
        /// <summary>
        /// Modal dialog that sets Quantity and Arrow only when OK passes validation, so callers
        /// should read them only after DialogResult is OK.
        /// </summary>
        private class FormQtyInput : Form
        {
            private TextBox txt;
            private ComboBox cmbArrow;

            public int Quantity { get; private set; }
            public string Arrow { get; private set; }

            public FormQtyInput(string title, string tip)
            {
                Text = title;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Size = new System.Drawing.Size(360, 230);
                Font = new System.Drawing.Font("Microsoft YaHei", 9f);

                var lb = new Label { Text = tip, AutoSize = true, Location = new System.Drawing.Point(18, 18) };
                Controls.Add(lb);

                // The quantity box starts at "1".
                txt = new TextBox { Location = new System.Drawing.Point(18, 50), Width = 300, Text = "1" };
                Controls.Add(txt);

                var lbArrow = new Label { Text = Lang.TMulti("articulo_tag_arrow", "箭头："), AutoSize = true, Location = new System.Drawing.Point(18, 90) };
                Controls.Add(lbArrow);

                cmbArrow = new ComboBox
                {
                    Location = new System.Drawing.Point(70, 86),
                    Width = 120,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                // Item order matters: index 0 is none, 1 is ↑ and 2 is ↓. The restore code below
                // and the OK handler both rely on this mapping.
                cmbArrow.Items.Add(Lang.TMulti("articulo_tag_arrow_none", "无"));
                cmbArrow.Items.Add("↑");
                cmbArrow.Items.Add("↓");
                // Restores the last saved arrow. Any other stored value selects "none".
                string savedArrow = EtiquetaIniStore.LoadArrow();
                if (savedArrow == "↑") cmbArrow.SelectedIndex = 1;
                else if (savedArrow == "↓") cmbArrow.SelectedIndex = 2;
                else cmbArrow.SelectedIndex = 0;
                Controls.Add(cmbArrow);

                var btnOk = new Button
                {
                    Text = Lang.TMulti("articulo_077", "确定"),
                    Width = 90,
                    Height = 32,
                    Location = new System.Drawing.Point(138, 140)
                };
                var btnCancel = new Button
                {
                    Text = Lang.TMulti("articulo_078", "取消"),
                    Width = 90,
                    Height = 32,
                    Location = new System.Drawing.Point(228, 140)
                };

                btnOk.Click += (s, e) =>
                {
                    int qty;
                    // Input is trimmed and must be a positive int: " 3 " is accepted as 3, while
                    // "2.5", "0" or an empty box shows a warning and keeps the dialog open.
                    if (!int.TryParse((txt.Text ?? "").Trim(), out qty) || qty <= 0)
                    {
                        MessageBox.Show(Lang.TMulti("articulo_079", "请输入大于 0 的整数数量。"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Quantity = qty;
                    string arrow = "";
                    if (cmbArrow.SelectedIndex == 1) arrow = "↑";
                    else if (cmbArrow.SelectedIndex == 2) arrow = "↓";
                    Arrow = arrow;
                    // The arrow is saved only on a confirmed OK, so Cancel leaves the INI file
                    // unchanged.
                    EtiquetaIniStore.SaveArrow(arrow);
                    DialogResult = DialogResult.OK;
                    Close();
                };
                btnCancel.Click += (s, e) =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };

                Controls.Add(btnOk);
                Controls.Add(btnCancel);
                // Enter runs the same validation as clicking OK, and Esc cancels.
                AcceptButton = btnOk;
                CancelButton = btnCancel;
            }
        }
        /// <summary>
        /// Stores the label arrow under section Etiqueta, key flecha, in Local_Settings.ini in the
        /// application's startup folder, using the Win32 profile-string functions.
        /// </summary>
        private static class EtiquetaIniStore
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);

            private static string IniPath
            {
                get { return Path.Combine(Application.StartupPath, "Local_Settings.ini"); }
            }

            public static string LoadArrow()
            {
                var sb = new System.Text.StringBuilder(50);
                // Reads into a 50-character buffer. A missing file or key gives the empty default.
                GetPrivateProfileString("Etiqueta", "flecha", "", sb, sb.Capacity, IniPath);
                string v = (sb.ToString() ?? "").Trim();
                // Only the two arrow characters are returned; any other content becomes an empty
                // string.
                if (v == "↑" || v == "↓") return v;
                return "";
            }

            public static void SaveArrow(string arrow)
            {
                // Any value other than the two arrows is written as an empty value, so the key
                // stays in the file with no arrow.
                if (arrow != "↑" && arrow != "↓") arrow = "";
                WritePrivateProfileString("Etiqueta", "flecha", arrow, IniPath);
            }
        }

        //---------------- 商品标签打印功能 END ---------------- //
        private async Task BatchSetAsync(System.Threading.CancellationToken token, bool? homeShow, int? categoryId, decimal? tax, int? supplierId, decimal? discount, decimal? priceValue, bool? isWeightProduct, bool? noDiscount, bool? requireRemark, bool? showInWebShop, int[] productIds, string priceOp, int priceTailMode)
        {
            // The whole update runs as a LongRunning task. The token is checked before work starts
            // and before each chunk, and a cancellation rolls back every chunk already sent.
            await Task.Factory.StartNew(() =>
            {
                token.ThrowIfCancellationRequested();

                // 只更新本次指定了值的字段
                var sb = new StringBuilder();
                // Each argument that has a value adds one SET fragment here and a matching
                // parameter later; a null argument leaves that column untouched. Every fragment
                // ends with a comma, which is closed by the UpdateTime assignment appended last.
                if (homeShow.HasValue) sb.Append("HomeShow=@HomeShow,");
                if (categoryId.HasValue) sb.Append("CategoryID=@CategoryID,");
                if (tax.HasValue) sb.Append("Tax=@Tax,");
                if (supplierId.HasValue) sb.Append("SupplierID=@SupplierID,");
                if (discount.HasValue) sb.Append("Discount=@Discount,");
                if (priceValue.HasValue)
                {
                    // 批量价格调整：按商品当前 UnitPrice 原价参与计算
                    // op 参数说明：= 固定/+ 加/- 减/* 乘/ / 除
                    // tailMode: 0=不调尾数  1=尾数调为 0/5  2=尾数调为 9
                    string rawExpr = "CASE @BatchPriceOp WHEN '=' THEN @BatchPriceValue " +
                                     "WHEN '+' THEN UnitPrice + @BatchPriceValue " +
                                     "WHEN '-' THEN UnitPrice - @BatchPriceValue " +
                                     "WHEN '*' THEN UnitPrice * @BatchPriceValue " +
                                     "WHEN '/' THEN UnitPrice / @BatchPriceValue ELSE UnitPrice END";
                    // The computed price is clamped at 0 and then rounded to 2 decimals. Examples
                    // with UnitPrice 10: op '-' with value 12 gives -2, stored as 0.00; op '/'
                    // with value 3 gives 3.3333, stored as 3.33. An unknown op keeps UnitPrice.
                    string roundedExpr = "CAST(ROUND(CASE WHEN (" + rawExpr + ") < 0 THEN 0 ELSE (" + rawExpr + ") END,2) AS decimal(18,2))";

                    // Tail mode 1 looks at the cents digit: 0 or 5 is kept, 1 to 4 rounds up to 5,
                    // and 6 to 9 rounds up to the next ten cents. Trace: 3.33 has digit 3,
                    // FLOOR(33.3)*10+5 = 335, and 335/100 = 3.35. By the same steps 3.37 becomes
                    // 3.40, while 3.35 stays the same.
                    string tail5423 =
                        "CAST(ROUND(CASE WHEN (" + roundedExpr + ") <= 0 THEN 0 " +
                        "WHEN (CAST(ROUND((" + roundedExpr + ") * 100,0) AS int) % 10) IN (0,5) THEN (" + roundedExpr + ") " +
                        "WHEN (CAST(ROUND((" + roundedExpr + ") * 100,0) AS int) % 10) BETWEEN 1 AND 4 THEN (FLOOR((" + roundedExpr + ") * 10) * 10 + 5) / 100.0 " +
                        "ELSE (FLOOR((" + roundedExpr + ") * 10) * 10 + 10) / 100.0 END,2) AS decimal(18,2))";

                    // Tail mode 2 sets the cents digit to 9 within the same ten cents: 3.33 and
                    // 3.30 both become 3.39, 3.39 stays the same, and a price of 0 or below
                    // becomes 0.
                    string tail1455 =
                        "CAST(ROUND(CASE WHEN (" + roundedExpr + ") <= 0 THEN 0 " +
                        "WHEN (CAST(ROUND((" + roundedExpr + ") * 100,0) AS int) % 10) = 9 THEN (" + roundedExpr + ") " +
                        "ELSE (FLOOR((" + roundedExpr + ") * 10) * 10 + 9) / 100.0 END,2) AS decimal(18,2))";

                    // Any tail mode other than 1 or 2 uses the plain rounded price.
                    string tailAdjustedExpr =
                        "CASE @BatchPriceTailMode " +
                        "WHEN 1 THEN (" + tail5423 + ") " +
                        "WHEN 2 THEN (" + tail1455 + ") " +
                        "ELSE (" + roundedExpr + ") END";

                    sb.Append("UnitPrice=" + tailAdjustedExpr + ",");
                }
                if (isWeightProduct.HasValue) sb.Append("IsWeightProduct=@IsWeightProduct,");
                if (noDiscount.HasValue) sb.Append("NoDiscount=@NoDiscount,");
                if (requireRemark.HasValue) sb.Append("RequireRemark=@RequireRemark,");
                if (showInWebShop.HasValue) sb.Append("ShowInWebShop=@ShowInWebShop,");

                // 强制更新时间
                sb.Append("UpdateTime=GETDATE()");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // Chunks of 1500 ids keep each command below SQL Server's limit of
                            // 2100 parameters, leaving room for the field parameters.
                            const int chunkSize = 1500;
                            int total = productIds.Length;
                            int done = 0;

                            for (int offset = 0; offset < total; offset += chunkSize)
                            {
                                token.ThrowIfCancellationRequested();

                                int take = Math.Min(chunkSize, total - offset);
                                var sbIn = new StringBuilder();
                                using (var cmd = new SqlCommand())
                                {
                                    cmd.Connection = conn;
                                    cmd.Transaction = tran;

                                    // A new SqlCommand is created for each chunk, so the field
                                    // parameters are added again each time. Their names must match
                                    // the fragments built in sb.
                                    if (homeShow.HasValue) cmd.Parameters.Add("@HomeShow", SqlDbType.Bit).Value = homeShow.Value;
                                    if (categoryId.HasValue) cmd.Parameters.Add("@CategoryID", SqlDbType.Int).Value = categoryId.Value;
                                    // Tax and Discount are sent as decimal(18,2); the batch price
                                    // value uses scale 4, so a factor such as 1.0525 keeps all its
                                    // digits.
                                    if (tax.HasValue) { var p = cmd.Parameters.Add("@Tax", SqlDbType.Decimal); p.Precision = 18; p.Scale = 2; p.Value = tax.Value; }
                                    if (supplierId.HasValue) cmd.Parameters.Add("@SupplierID", SqlDbType.Int).Value = supplierId.Value;
                                    if (discount.HasValue) { var p = cmd.Parameters.Add("@Discount", SqlDbType.Decimal); p.Precision = 18; p.Scale = 2; p.Value = discount.Value; }
                                    if (priceValue.HasValue)
                                    {
                                        // A null or empty op defaults to '=', which sets the price
                                        // to the given value.
                                        cmd.Parameters.Add("@BatchPriceOp", SqlDbType.VarChar, 1).Value = string.IsNullOrEmpty(priceOp) ? "=" : priceOp;
                                        { var p = cmd.Parameters.Add("@BatchPriceValue", SqlDbType.Decimal); p.Precision = 18; p.Scale = 4; p.Value = priceValue.Value; }
                                        cmd.Parameters.Add("@BatchPriceTailMode", SqlDbType.Int).Value = priceTailMode;
                                    }
                                    if (isWeightProduct.HasValue) cmd.Parameters.Add("@IsWeightProduct", SqlDbType.Bit).Value = isWeightProduct.Value;
                                    if (noDiscount.HasValue) cmd.Parameters.Add("@NoDiscount", SqlDbType.Bit).Value = noDiscount.Value;
                                    if (requireRemark.HasValue) cmd.Parameters.Add("@RequireRemark", SqlDbType.Bit).Value = requireRemark.Value;
                                    if (showInWebShop.HasValue) cmd.Parameters.Add("@ShowInWebShop", SqlDbType.Bit).Value = showInWebShop.Value;

                                    for (int k = 0; k < take; k++)
                                    {
                                        if (k > 0) sbIn.Append(",");
                                        string p = "@P" + k;
                                        sbIn.Append(p);
                                        cmd.Parameters.Add(p, SqlDbType.Int).Value = productIds[offset + k];
                                    }

                                    // The SET text is built once and shared by all chunks; only
                                    // the IN list of @P placeholders changes.
                                    cmd.CommandText = $"UPDATE articulo SET {sb} WHERE ProductID IN ({sbIn});";
                                    cmd.CommandTimeout = 120;
                                    cmd.ExecuteNonQuery();
                                }

                                // done counts ids sent to UPDATE, not rows the database actually
                                // changed.
                                done += take;

                                // 每批完成后刷新进度
                                int percent = (int)Math.Min(100, (done * 100L) / Math.Max(1, total));
                                // BeginInvoke posts the progress update to the UI thread without
                                // waiting for it.
                                this.BeginInvoke(new Action(() =>
                                {
                                    ShowLoading(string.Format(Lang.TMulti("articulo_053", "正在批量设置… {0}/{1}"), done, total), percent);
                                }));
                            }

                            // The commit happens only after every chunk has run, so the batch is
                            // all-or-nothing.
                            tran.Commit();
                        }
                        catch
                        {
                            // Errors during rollback are ignored so that the original exception is
                            // the one rethrown.
                            try { tran.Rollback(); } catch { }
                            throw;
                        }
                    }
                }
            }, token, TaskCreationOptions.LongRunning, PoolManager.Instance.LowPriorityScheduler);
        }

        private async Task<DeleteBatchResult> DeleteBatchAsync(System.Threading.CancellationToken token, int[] productIds)
        {
            return await Task.Factory.StartNew(() =>
            {
                token.ThrowIfCancellationRequested();
                // Ids are made distinct because the #Ids primary key rejects duplicates, and
                // MissCount is computed against this distinct count.
                int[] ids = productIds.Distinct().ToArray();
                var result = new DeleteBatchResult();

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // 创建 Session 临时表（连接关闭后自动清理，无需 DROP）
                            using (var createCmd = new SqlCommand(
                                "CREATE TABLE #Ids (ProductID int NOT NULL PRIMARY KEY);", conn, tran))
                            {
                                // The temp table is created on this connection inside the
                                // transaction, and only this session can see it.
                                createCmd.ExecuteNonQuery();
                            }

                            // 批量写入临时表
                            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tran))
                            {
                                bulk.DestinationTableName = "#Ids";
                                // The DataTable is built fully in memory, with cancellation
                                // checked for each row, and is then sent to the server in batches
                                // of 1000 rows.
                                bulk.BatchSize = 1000;
                                bulk.BulkCopyTimeout = 120;

                                var dt = new DataTable();
                                dt.Columns.Add("ProductID", typeof(int));
                                for (int i = 0; i < ids.Length; i++)
                                {
                                    token.ThrowIfCancellationRequested();
                                    dt.Rows.Add(ids[i]);
                                }
                                bulk.WriteToServer(dt);
                            }

                            // 进度 35%：已锁定目标产品集合
                            this.BeginInvoke(new Action(() =>
                            {
                                // Progress uses fixed steps of 35 and 70, and both placeholders
                                // show the number of distinct ids.
                                ShowLoading(string.Format(
                                    Lang.TMulti("articulo_delete_loading", "正在删除产品… {0}/{1}"),
                                    ids.Length, ids.Length), 35);
                            }));

                            // 检查是否存在业务关联（批量检测，避免循环逐个 SELECT TOP 1）
                            using (var checkCmd = new SqlCommand(@"
SELECT COUNT(1)
FROM #Ids T
WHERE EXISTS (SELECT 1 FROM SalesDetail D WHERE D.ProductID = T.ProductID)
   OR EXISTS (SELECT 1 FROM StockInDetail D WHERE D.ProductID = T.ProductID)
   OR EXISTS (SELECT 1 FROM HoldDetail D WHERE D.ProductID = T.ProductID)
   OR EXISTS (SELECT 1 FROM inventario I WHERE I.ProductID = T.ProductID);", conn, tran))
                            {
                                // Counts how many ids appear in sales, stock-in or hold details,
                                // or in inventario.
                                result.BlockedCount = Convert.ToInt32(checkCmd.ExecuteScalar());
                            }

                            // A single referenced id blocks the whole batch. Nothing has been
                            // changed at this point, so the commit only closes the transaction,
                            // and the caller receives a DeletedCount of 0.
                            if (result.BlockedCount > 0)
                            {
                                tran.Commit(); // 临时表会随会话结束自动清理
                                return result;
                            }

                            // 先删除 inventario（尊重外键约束）
                            using (var invCmd = new SqlCommand(@"
DELETE I
FROM inventario I
INNER JOIN #Ids T ON T.ProductID = I.ProductID;", conn, tran))
                            {
                                invCmd.ExecuteNonQuery();
                            }

                            // 进度 70%：inventario 已删除
                            this.BeginInvoke(new Action(() =>
                            {
                                ShowLoading(string.Format(
                                    Lang.TMulti("articulo_delete_loading", "正在删除产品… {0}/{1}"),
                                    ids.Length, ids.Length), 70);
                            }));

                            // 删除 articulo（一条 SQL 完成，无循环）
                            using (var delCmd = new SqlCommand(@"
DELETE A
FROM articulo A
INNER JOIN #Ids T ON T.ProductID = A.ProductID;", conn, tran))
                            {
                                // ExecuteNonQuery returns the number of articulo rows deleted by
                                // the join.
                                result.DeletedCount = delCmd.ExecuteNonQuery();
                            }

                            // Ids with no articulo row count as misses. Example: 10 distinct ids
                            // and 8 deleted rows give a MissCount of 2.
                            result.MissCount = Math.Max(0, ids.Length - result.DeletedCount);
                            tran.Commit();
                            return result;
                        }
                        catch
                        {
                            // Any failure undoes the bulk copy and both deletes. Rollback errors
                            // are ignored so the original exception propagates.
                            try { tran.Rollback(); } catch { }
                            throw;
                        }
                    }
                }
            }, token, TaskCreationOptions.LongRunning, PoolManager.Instance.LowPriorityScheduler);
        }
    }
}
