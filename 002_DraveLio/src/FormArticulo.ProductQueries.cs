using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;


namespace DraveLio
{
    public partial class FormArticulo : Form
    {
#if DUPLICATE_COPY // 另一份 UpdateStatsFromDataTable（FormArticulo.Edit.cs 为构建的一份）
        private void UpdateStatsFromDataTable(System.Data.DataTable table, int totalFromDb)
        {
            try
            {
                int rows = (table == null) ? 0 : table.Rows.Count;
                int shown = (dgv != null) ? dgv.Rows.Count : rows;

                // ✅ 严格使用数据库总数；仅在异常时兜底为显示行数
                int total = (totalFromDb >= 0)
                    ? totalFromDb
                    : (rows > 0 ? rows : shown);

                UpdateStats(total, shown);
            }
            catch { }
        }
#endif

        /// <summary>
        /// Loads the product list off the UI thread and binds it to the grid. A non-empty q first
        /// tries an exact code match and falls back to a fuzzy search; the category, supplier and
        /// tax filters are ANDed on. When limit is set, only the first limit rows in sort order are
        /// loaded, but the count is always the full total.
        /// </summary>
        private async Task LoadProductsAsync(string q, int? categoryId, int? supplierId, decimal? tax, int? limit)
        {
            q = (q ?? "").Trim();
            // 搜索/刷新：取消上一次加载
            try { _loadCts?.Cancel(); } catch { }
            _loadCts = new System.Threading.CancellationTokenSource();
            var token = _loadCts.Token;

            ShowLoading(Lang.TMulti("articulo_025", "正在加载产品…"), 1);

            try
            {
                _isLoading = true;
                // The short yield lets the overlay paint before the worker starts.
                await System.Threading.Tasks.Task.Delay(10); // 让遮罩先刷新出来

                var pack = await System.Threading.Tasks.Task.Run(() =>
                {
                    // All SQL runs on one connection inside the worker, and the DataTable is built
                    // there too; only ShowLoading is marshalled back through BeginInvoke.
                    token.ThrowIfCancellationRequested();

                    using (var connection = new SqlConnection(_connStr))
                    {
                        connection.Open();

                        bool isSearch = !String.IsNullOrEmpty(q);

                        // ============================================================
                        // 需求：前台全网查询/Quick Search
                        // 若字符串能匹配 BarCode / UserCode / MultiCode 的“完整一项”，
                        // 则用一个项目回填；否则为“模糊查询”并同时显示所有内容回填。
                        //
                        // 说明：MultiCode 在本项目里是用分号(;)存储多个条码/编码。
                        // ============================================================
                        bool exactHit = false;
                        if (isSearch)
                        {
                            string exactWhere = "";
                            // The filters are added to the probe as well, so exact mode is chosen
                            // only when an exact match also passes the filters. Without this,
                            // exact mode could show zero rows while a fuzzy search would find
                            // some.
                            if (categoryId.HasValue) exactWhere += " AND A.CategoryID = @catId";
                            if (supplierId.HasValue) exactWhere += " AND A.SupplierID = @supId";
                            if (tax.HasValue) exactWhere += " AND A.Tax = @tax";

                            using (var checkCmd = new SqlCommand(@"
SELECT TOP 1 1
FROM articulo A
WHERE (A.BarCode = @q OR A.UserCode = @q OR (A.MultiCode IS NOT NULL AND (';' + A.MultiCode + ';') LIKE '%;' + @q + ';%'))" + exactWhere, connection))
                            {
                                // All four parameters are always bound, with DBNull for unused
                                // filters, so the same set fits whatever WHERE text gets built.
                                checkCmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
                                checkCmd.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                                checkCmd.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                                checkCmd.Parameters.Add("@tax", SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;
                                var hit = checkCmd.ExecuteScalar();
                                exactHit = (hit != null && hit != DBNull.Value);
                            }
                        }

                        // WHERE 子句（参数化避免注入）
                        string where = "";
                        if (isSearch)
                        {
                            // Exact mode shows only rows whose BarCode, UserCode or one MultiCode
                            // entry equals q. Fuzzy mode also searches name, remark and the price
                            // as text.
                            if (exactHit)
                            {
                                where = "WHERE (A.BarCode = @q OR A.UserCode = @q OR (A.MultiCode IS NOT NULL AND (';' + A.MultiCode + ';') LIKE '%;' + @q + ';%'))";
                            }
                            else
                            {
                                where = @"
WHERE (
       A.ProductName LIKE '%' + @q + '%'
    OR A.BarCode     LIKE '%' + @q + '%'
    OR A.UserCode    LIKE '%' + @q + '%'
    OR A.MultiCode   LIKE '%' + @q + '%'
    OR A.Remark      LIKE '%' + @q + '%'
    OR CAST(A.UnitPrice AS varchar(50)) LIKE '%' + @q + '%'
)";
                            }
                        }

                        // Each filter opens the WHERE when nothing came before it and otherwise
                        // joins with AND, so with no search and no filters the query has no WHERE
                        // at all.
                        if (categoryId.HasValue)
                        {
                            if (String.IsNullOrEmpty(where)) where = "WHERE A.CategoryID = @catId";
                            else where += " AND A.CategoryID = @catId";
                        }

                        if (supplierId.HasValue)
                        {
                            if (String.IsNullOrEmpty(where)) where = "WHERE A.SupplierID = @supId";
                            else where += " AND A.SupplierID = @supId";
                        }

                        if (tax.HasValue)
                        {
                            if (String.IsNullOrEmpty(where)) where = "WHERE A.Tax = @tax";
                            else where += " AND A.Tax = @tax";
                        }
                        // 统计总数（数据库）
                        int total = 0;
                        using (SqlCommand cmdCount = new SqlCommand("SELECT COUNT(1) FROM articulo A " + where + ";", connection))
                        {
                            cmdCount.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
                            cmdCount.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                            cmdCount.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                            cmdCount.Parameters.Add("@tax", SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;
                            // COUNT uses the same WHERE but no TOP, so total can exceed the loaded
                            // rows. That difference is what shows the ViewAll button.
                            total = Convert.ToInt32(cmdCount.ExecuteScalar());
                        }

                        token.ThrowIfCancellationRequested();

                        // limit is an int turned into text, so only digits reach the SQL.
                        string topClause = (limit.HasValue) ? ("TOP " + limit.Value.ToString() + " ") : "";

                        // 排序：有搜索时优先完全匹配

// 按条码排序：先按“条码长度”（位数从小到大），再按“数字(0-9) → 字母(A-Z/其它) → 其它”。
// 说明：条码可能是字母+数字混合（例如 A100），此时按 “全数字 / 全字母 / 混合/其它” 分类。
string orderBy = @"
ORDER BY
    " + (isSearch ? @"
    CASE 
        WHEN A.BarCode = @q THEN 1
        WHEN A.UserCode = @q THEN 2
        WHEN (A.MultiCode IS NOT NULL AND (';' + A.MultiCode + ';') LIKE '%;' + @q + ';%') THEN 3
        WHEN A.ProductName = @q THEN 4
        ELSE 9
    END," : "") + @"
    LEN(LTRIM(RTRIM(ISNULL(A.BarCode,'')))) ASC,
    CASE
        WHEN LTRIM(RTRIM(ISNULL(A.BarCode,''))) <> '' AND LTRIM(RTRIM(ISNULL(A.BarCode,''))) NOT LIKE '%[^0-9]%' THEN 0
        WHEN LTRIM(RTRIM(ISNULL(A.BarCode,''))) <> '' AND LTRIM(RTRIM(ISNULL(A.BarCode,''))) NOT LIKE '%[^A-Za-z]%' THEN 1
        ELSE 2
    END ASC,
    CASE
        WHEN LTRIM(RTRIM(ISNULL(A.BarCode,''))) <> '' AND LTRIM(RTRIM(ISNULL(A.BarCode,''))) NOT LIKE '%[^0-9]%'
            THEN TRY_CONVERT(bigint, LTRIM(RTRIM(ISNULL(A.BarCode,''))))
        ELSE NULL
    END ASC,
    LOWER(LTRIM(RTRIM(ISNULL(A.BarCode,'')))) ASC,
    A.ProductID ASC";

                        // The barcode keys run in order: trimmed length, then kind (all digits 0,
                        // all letters 1, mixed or empty 2), then numeric value for all-digit
                        // codes, then lowercase text, and finally ProductID so ties keep a fixed
                        // order. For example, "9", "A", "10", "A1" sort as 9, A, 10, A1. Empty or
                        // NULL barcodes have length 0, so they sort first.
                        string sql = @"
SELECT " + topClause + @"
    A.ProductID,
    A.BarCode,
    A.UserCode,
A.MultiCode,
    A.ProductName,
    A.Remark,
    A.CategoryID,
    A.SupplierID,
    C.ClaseName     AS Category,
    S.SupplierName  AS Supplier,
    A.PricePurchase,
    A.UnitPrice,
    A.UnitPrice2,
    A.UnitPrice3,
    A.UnitPrice4,
    A.UnitPrice5,
    A.UnitPrice6,
    A.UnitPrice7,
    A.UnitPrice8,
    A.UnitPriceLast,
    A.Discount,
    A.Tax,
    A.QuantityPerUnit,
    A.QuantityTotal,
    I.UnitsInStock  AS UnitsInStock,
    A.IsWeightProduct,
    A.NoDiscount,
    A.RequireRemark,
A.HomeShow,
    CONVERT(varchar, A.CreateTime, 120) AS CreateTime,
    CONVERT(varchar, A.UpdateTime, 120) AS UpdateTime
FROM    articulo A
LEFT JOIN Articuloclase C ON A.CategoryID = C.ClaseID
LEFT JOIN Suppliers    S ON A.SupplierID = S.SupplierID
LEFT JOIN inventario   I ON A.ProductID  = I.ProductID
" + where + "\n" + orderBy + ";";

                        using (SqlCommand cmd = new SqlCommand(sql, connection))
                        {
                            cmd.Parameters.Add("@q",     SqlDbType.NVarChar, 100).Value = q;
                            cmd.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                            cmd.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                            cmd.Parameters.Add("@tax",   SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;

                            // With SequentialAccess, columns must be read left to right; GetValues
                            // reads them all in order.
                            using (SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                            {
                                DataTable dt = new DataTable();

                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    dt.Columns.Add(rdr.GetName(i), rdr.GetFieldType(i));
                                }

                                // The flag columns are kept writable so ticking their grid check
                                // boxes can write back into the table.
                                if (dt.Columns.Contains("HomeShow")) dt.Columns["HomeShow"].ReadOnly = false;
                                if (dt.Columns.Contains("NoDiscount")) dt.Columns["NoDiscount"].ReadOnly = false;
if (dt.Columns.Contains(COL_IsWeightProduct)) dt.Columns[COL_IsWeightProduct].ReadOnly = false;
                                if (dt.Columns.Contains("RequireRemark")) dt.Columns["RequireRemark"].ReadOnly = false;

                                int loaded = 0;
                                object[] buffer = new object[rdr.FieldCount];
                                while (rdr.Read())
                                {
                                    token.ThrowIfCancellationRequested();
                                    // The buffer is reused for every row, so each DataRow is given
                                    // its own copy.
                                    rdr.GetValues(buffer);
                                    DataRow dr = dt.NewRow();
                                    dr.ItemArray = (object[])buffer.Clone();
                                    dt.Rows.Add(dr);
                                    loaded++;

                                    // 节流：每 200 条刷新一次进度条（更平滑，也能减少 UI 卡顿）
                                    if (loaded % 200 == 0)
                                    {
                                        // The value is capped at 99 so 100 is only reached after
                                        // binding. It is computed in long to avoid overflow. For
                                        // example, 400 loaded of 1000 gives 40; with a total of 0
                                        // it stays at 1.
                                        int percent = (total <= 0) ? 1 : (int)Math.Min(99, (loaded * 100L) / Math.Max(1, total));
                                        BeginInvoke((System.Action)(() =>
                                        {
                                            ShowLoading(string.Format(Lang.TMulti("articulo_026", "正在加载产品… {0}/{1}"), loaded, total), percent);
                                        }));
                                    }
                                }

                                BeginInvoke((System.Action)(() =>
                                {
                                    ShowLoading(string.Format(Lang.TMulti("articulo_027", "加载完成 {0}/{1}"), loaded, total), 99);
                                }));

                                return new Tuple<DataTable, int>(dt, total);
                            }
                        }
                    }
                }, token);

                // If a newer load cancelled this one while the worker was finishing, its table is
                // dropped here instead of replacing the newer result.
                token.ThrowIfCancellationRequested();

                var table = pack.Item1;
                int totalFromDb = pack.Item2;

                // 选择框“热图标记”列（复用原图片列位置，初始隐藏，等列插入完成再显示）
                PrepareHasImageMarkColumn(table);

                // 一次性绑定（避免先 DataSource=null 再赋值导致额外 refresh）
                dgv.SuspendLayout();
                try
                {
                    // ✅ 需求：产品列表排序严格按 SQL ORDER BY（前台 Quick Search + 按条码排序）
                    // 不再对 DataTable 做 DefaultView.Sort，避免覆盖 SQL 排序结果
                    
                    ResetCustomColumnsBeforeBind();
                    // The grid order is exactly the SQL ORDER BY. Sorting the view here would
                    // override it.
                    dgv.DataSource = table;
                    EnsureSelectCheckBoxColumn();
                    EnsureHomeShowCheckBoxColumn();
                    EnsureIsWeightProductCheckBoxColumn();
                    EnsureNoDiscountCheckBoxColumn();
                    EnsureRequireRemarkCheckBoxColumn();
                    EnsureHasImageMarkColumn();
                    ConfigureGridColumns();

                    // Every column is locked first, then only the select box and the flag check
                    // boxes are reopened. Newly generated columns therefore start read-only.
                    foreach (DataGridViewColumn col in dgv.Columns) col.ReadOnly = true;
                    if (dgv.Columns.Contains(COL_SEL)) dgv.Columns[COL_SEL].ReadOnly = false;
                    if (dgv.Columns.Contains("HomeShow")) dgv.Columns["HomeShow"].ReadOnly = false;
                    if (dgv.Columns.Contains(COL_IsWeightProduct)) dgv.Columns[COL_IsWeightProduct].ReadOnly = false;
                    if (dgv.Columns.Contains("NoDiscount")) dgv.Columns["NoDiscount"].ReadOnly = false;
                    if (dgv.Columns.Contains("RequireRemark")) dgv.Columns["RequireRemark"].ReadOnly = false;

                    // totalFromDb is the COUNT result, so the stats show the database total and
                    // not just the loaded rows.
                    UpdateStatsFromDataTable(table, totalFromDb);
                }
                finally
                {
                    dgv.ResumeLayout();
                }

                // 确保 Has Image 列已插入到第3列、避免覆盖 UserCode 后，再跑一次相对增量刷新
                try { StartPopulateHasImageMarkAsync(table, totalFromDb); } catch { }
                // ViewAll：仅在“总数大于当前已加载行数”时显示
                bool showViewAll = (table != null && totalFromDb > table.Rows.Count);
                // The button appears only when TOP cut off rows, meaning the total exceeds the
                // loaded count.
                btnViewAll.Visible = showViewAll;

                if (dgv.Rows.Count > 0)
                {
                    try
                    {
                        dgv.ClearSelection();
                        // 找到第一个可见列的索引作为当前焦点
                        int firstVisible = -1;
                        // CurrentCell must be a visible column, so the first visible one is
                        // chosen; a hidden first column would make the assignment throw.
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            if (col.Visible) { firstVisible = col.Index; break; }
                        }
                        if (firstVisible >= 0)
                        {
                            DataGridViewRow firstRow = dgv.Rows[0];
                            firstRow.Selected = true;
                            dgv.CurrentCell = firstRow.Cells[firstVisible];
                        }
                    }
                    catch { }
                }

                ShowLoading(string.Format(Lang.TMulti("articulo_027", "加载完成 {0}/{1}"), dgv.Rows.Count, totalFromDb), 100);
                // The short pause keeps the 100% state visible before the overlay closes.
                await System.Threading.Tasks.Task.Delay(60);
                HideLoading();
                FocusSearchBox();
            }
            catch (OperationCanceledException)
            {
                // A cancelled load shows no error, because a newer action has taken over.
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                MessageBox.Show(Lang.TMulti("articulo_028", "加载产品失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The flag is cleared on success, cancel and error alike.
                _isLoading = false;
            }
        }


        /// <summary>
        /// Applies each non-null value to all given products, in chunks of 400 ids. Four hundred id
        /// parameters plus the few value parameters stay under SQL Server's 2100-parameter cap.
        /// Chunks run as separate statements without a transaction, so chunks finished before an
        /// error or cancel keep their changes. Exceptions are rethrown after the overlay hides.
        /// </summary>
        private async Task BulkSetProductFieldAsync(
            int[] productIds,
            bool? homeShow,
            int? categoryId,
            decimal? tax,
            int? supplierId,
            decimal? discount,
            decimal? priceValue,
            string priceOp,
            int priceTailMode,
            bool? isWeightProduct,
            bool? noDiscount,
            bool? requireRemark,
	            bool? showInWebShop)
        {
            // Null or empty input returns before the overlay is shown.
            if (productIds == null || productIds.Length == 0) return;

            try
            {
                ShowLoading(string.Format(Lang.TMulti("articulo_052", "正在批量设置… 0/{0}"), productIds.Length), 1);
                await Task.Delay(10);

                // This cancels any running list load so it cannot bind stale rows over the updated
                // data.
                try { _loadCts?.Cancel(); } catch { }
                _loadCts = new CancellationTokenSource();
                var token = _loadCts.Token;

	                await Task.Run(() =>
	                {
                    token.ThrowIfCancellationRequested();

                    using (var conn = new SqlConnection(_connStr))
                    {
                        conn.Open();

	                        const int CHUNK = 400;
                        for (int offset = 0; offset < productIds.Length; offset += CHUNK)
                        {
                            token.ThrowIfCancellationRequested();

                            int count = Math.Min(CHUNK, productIds.Length - offset);

                            // 构造参数化 IN (@id0,@id1,...)
                            var parts = new string[count];
                            var pars = new SqlParameter[count];
                            for (int i = 0; i < count; i++)
                            {
                                parts[i] = "@id" + i;
	                                pars[i] = new SqlParameter("@id" + i, SqlDbType.Int) { Value = productIds[offset + i] };
                            }

	                            bool anyUpdate = (homeShow.HasValue || categoryId.HasValue || tax.HasValue
	                                || supplierId.HasValue || discount.HasValue || priceValue.HasValue
	                                || isWeightProduct.HasValue || noDiscount.HasValue || requireRemark.HasValue || showInWebShop.HasValue);
                            // When no value is supplied, the worker returns before any UPDATE
                            // runs.
                            if (!anyUpdate) return;

                            var sb = new StringBuilder(512);
                            sb.Append("UPDATE articulo SET ");
	                            // UpdateTime is always set, so every product matched by the WHERE
	                            // gets a new timestamp.
	                            sb.Append("UpdateTime = GETDATE() ");


                            if (homeShow.HasValue)
                            {
                                sb.Append(", HomeShow = @home");
	                                }
                            if (categoryId.HasValue)
                            {
                                sb.Append(", CategoryID = @cat");
	                                }
                            if (tax.HasValue)
                            {
                                sb.Append(", Tax = @tax");
	                                }
	                            if (supplierId.HasValue)
	                            {
                                sb.Append(", SupplierID = @sup");
	                            }
	                            if (discount.HasValue)
	                            {
                                sb.Append(", Discount = @disc");
	                            }
	                            if (priceValue.HasValue)
	                            {
                                // 只按当前选中价格列更新，避免影响整条产品/其他价格
                                var priceCol = "UnitPrice";
                                // Only one price column changes: mode 2 to 8 picks UnitPrice2 to
                                // UnitPrice8, and any other value picks UnitPrice.
                                switch (priceTailMode)
                                {
	                                    case 2: priceCol = "UnitPrice2"; break;
	                                    case 3: priceCol = "UnitPrice3"; break;
	                                    case 4: priceCol = "UnitPrice4"; break;
	                                    case 5: priceCol = "UnitPrice5"; break;
	                                    case 6: priceCol = "UnitPrice6"; break;
	                                    case 7: priceCol = "UnitPrice7"; break;
	                                    case 8: priceCol = "UnitPrice8"; break;
	                                    default: priceCol = "UnitPrice"; break;
	                                }
	                                string opSql;
	                                // "+" and "-" adjust the current price. Any other op,
	                                // including null, sets the price to @price. The result is
	                                // rounded to 2 decimals; for example, 2.50 with "+" and 0.333
	                                // becomes 2.83.
	                                if (priceOp == "+") opSql = "+";
	                                else if (priceOp == "-") opSql = "-";
	                                else opSql = "";

	                                if (!string.IsNullOrEmpty(opSql))
	                                {
	                                    sb.Append(", " + priceCol + " = ROUND(" + priceCol + " " + opSql + " @price, 2)");
	                                }
                                else
                                {
	                                    sb.Append(", " + priceCol + " = ROUND(@price, 2)");
	                                }

                                // OPEN/自由输入价格（IsWeightProduct=2）的产品不参与批量改价。
                                sb.Append(" WHERE ProductID IN (" + string.Join(",", parts) + ") AND ISNULL(IsWeightProduct,0) <> 2;");
                            }
                            else
                            {
                                sb.Append(" WHERE ProductID IN (" + string.Join(",", parts) + ");");
                            }

                            using (var cmd = new SqlCommand(sb.ToString(), conn))
                            {
                                // A timeout of 0 lets the command wait without a limit.
                                cmd.CommandTimeout = 0; // avoid long operation timeout
                                cmd.Parameters.AddRange(pars);

                                if (homeShow.HasValue) cmd.Parameters.Add(new SqlParameter("@home", SqlDbType.Bit) { Value = homeShow.Value });
                                if (categoryId.HasValue) cmd.Parameters.Add(new SqlParameter("@cat", SqlDbType.Int) { Value = categoryId.Value });
                                if (tax.HasValue) cmd.Parameters.Add(new SqlParameter("@tax", SqlDbType.Decimal) { Value = tax.Value });
                                if (supplierId.HasValue) cmd.Parameters.Add(new SqlParameter("@sup", SqlDbType.Int) { Value = supplierId.Value });
                                if (discount.HasValue) cmd.Parameters.Add(new SqlParameter("@disc", SqlDbType.Decimal) { Value = discount.Value });

                                if (priceValue.HasValue)
                                {
	                                    cmd.Parameters.Add(new SqlParameter("@price", SqlDbType.Decimal) { Value = priceValue.Value });

                                    cmd.Parameters.Add(new SqlParameter("@tailMode", SqlDbType.TinyInt) { Value = priceTailMode });
                                    cmd.Parameters.Add(new SqlParameter("@op", SqlDbType.NVarChar, 2) { Value = (object)priceOp ?? DBNull.Value }); // + / - / NULL
                                    cmd.Parameters.Add(new SqlParameter("@pct", SqlDbType.Decimal) { Value = priceValue.Value });
		                                }

                                cmd.ExecuteNonQuery();
	                        }
	                    }


                    }
                }, token);

                ShowLoading(Lang.TMulti("articulo_054", "批量设置完成"), 100);
                await Task.Delay(60);
                HideLoading();
            }
            catch
            {
                HideLoading();
                throw;
            }
        }

#if DUPLICATE_COPY // 另一份 DeleteBatchResult（FormArticulo.Types.cs 为构建的一份）及只用它的 DeleteProductsSafelyAsync（无调用者）
        // ===== 删除商品（UI 异步）=====
        private sealed class DeleteBatchResult
        {
            public int DeletedProducts;
            public int SkippedInPurchase;
            public int SkippedInSale;
            public int SkippedOther;
            public int SkippedAlias;

            public int SkippedTotal { get { return SkippedInPurchase + SkippedInSale + SkippedOther + SkippedAlias; } }
        }

        /// <summary>
        /// Deletes from articulo only those products with no shop-alias, purchase-detail or
        /// sale-detail rows, working in chunks of 400. Each chunk's DELETE commits by itself, so a
        /// cancel or error leaves earlier chunks deleted. Null or empty input returns an all-zero
        /// result.
        /// </summary>
        private async Task<DeleteBatchResult> DeleteProductsSafelyAsync(int[] productIds)
        {
            if (productIds == null || productIds.Length == 0) return new DeleteBatchResult();

            // This cancels any running list load before rows start disappearing under it.
            try { _loadCts?.Cancel(); } catch { }
            _loadCts = new CancellationTokenSource();
            var token = _loadCts.Token;

            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                var result = new DeleteBatchResult();

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // 表/列存在性检查（避免不同客户库结构差异导致 SQL 异常）
                    bool HasColumn(string tableName, string colName)
                    {
                        const string sql = @"SELECT COUNT(1)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME=@t AND COLUMN_NAME=@c";
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tableName);
                            cmd.Parameters.AddWithValue("@c", colName);
                            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                        }
                    }

                    // ✅ 已使用产品检查：进货单明细 / 销售单明细
                    // 避免不同库使用不同主键列名（比如不是 ProductID），这里自动探测。
                    bool HasTable(string tableName)
                    {
                        const string sql = @"SELECT COUNT(1)
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_NAME=@t AND TABLE_TYPE='BASE TABLE'";
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tableName);
                            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                        }
                    }

                    // Tries ProductID, then PRODUCT_ID, then the first column by position whose
                    // name contains ProductID or PRODUCT. If none is found it falls back to
                    // "ProductID".
                    string DetectProductIdColumn(string tableName)
                    {
                        // 优先常见列名
                        string[] preferred = new string[] { "ProductID", "PRODUCT_ID" };
                        foreach (var c in preferred)
                        {
                            if (HasColumn(tableName, c)) return c;
                        }

                        const string sql = @"SELECT TOP 1 COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME=@t
  AND (COLUMN_NAME LIKE '%ProductID%' OR COLUMN_NAME LIKE '%PRODUCT%')
ORDER BY ORDINAL_POSITION";
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tableName);
                            var val = cmd.ExecuteScalar();
                            var col = (val == null || val == DBNull.Value) ? null : val.ToString().Trim();
                            return string.IsNullOrWhiteSpace(col) ? "ProductID" : col;
                        }
                    }

                    // 非事务模式下删除主表记录（支持 token.ThrowIfCancellationRequested）
                    // 注意：为避免单个 SQL 过长/过大，按批次删除
                    const int CHUNK = 400;
                    for (int offset = 0; offset < productIds.Length; offset += CHUNK)
                    {
                        token.ThrowIfCancellationRequested();

                        int count = Math.Min(CHUNK, productIds.Length - offset);
                        var parts = new string[count];
                        var pars = new SqlParameter[count];
                        var batchIds = new System.Collections.Generic.List<int>(count);
                        for (int i = 0; i < count; i++)
                        {
                            parts[i] = "@id" + i;
                            pars[i] = new SqlParameter("@id" + i, SqlDbType.Int) { Value = productIds[offset + i] };
                            batchIds.Add(productIds[offset + i]);
                        }

                        string inClause = string.Join(",", parts);

                        // ✅ 如果产品已经在【进货单 / 销售单】里使用过，则不允许删除
                        // 这里用于保护历史单据数据一致性（避免留下无法回溯的明细）。

                        // 1) 找出这个批次里“已被使用”的产品ID
                        var usedInPurchase = new System.Collections.Generic.HashSet<int>();
                        var usedInSale = new System.Collections.Generic.HashSet<int>();

                        // The table checks repeat for each chunk; a missing table means that kind
                        // of use is never checked.
                        bool hasPurchaseTable = HasTable("PurchaseListOrderDetails");
                        bool hasSaleTable = HasTable("SalesListOrderDetails");
                        bool hasAliasTable = HasTable("articulo_shop_alias");

                        // ProductID 可能是 int / bigint / 或者其他类型；统一转 int 安全（读到后 Convert）
                        if (hasAliasTable)
                        {
                            // A failure in any of these checks is swallowed and leaves its set
                            // empty. The products are then judged only by the checks that did run.
                            try
                            {
                                string aliasPidCol = DetectProductIdColumn("articulo_shop_alias");
                                if (string.IsNullOrWhiteSpace(aliasPidCol)) aliasPidCol = "ProductID";

                                string sql = @"SELECT DISTINCT " + aliasPidCol + @"
FROM articulo_shop_alias
WHERE " + aliasPidCol + @" IN (" + inClause + @")";

                                var skip = new System.Collections.Generic.HashSet<int>();
                                using (var cmd = new SqlCommand(sql, conn))
                                {
                                    // The same SqlParameter objects move from command to command.
                                    // They are cleared after each use because a parameter can
                                    // belong to only one collection at a time.
                                    cmd.Parameters.AddRange(pars);
                                    using (var rd = cmd.ExecuteReader())
                                    {
                                        while (rd.Read())
                                        {
                                            token.ThrowIfCancellationRequested();
                                            if (rd.IsDBNull(0)) continue;
                                            int pid = Convert.ToInt32(rd.GetValue(0));
                                            skip.Add(pid);
                                        }
                                    }
                                    cmd.Parameters.Clear();
                                }

                                if (skip.Count > 0)
                                {
                                    // Alias hits are counted and removed first. They are never
                                    // counted again under purchase or sale, so each skipped
                                    // product adds to exactly one counter.
                                    result.SkippedAlias += skip.Count;
                                    var kept2 = new System.Collections.Generic.List<int>(count);
                                    for (int i = 0; i < count; i++)
                                    {
                                        int pid = batchIds[i];
                                        if (!skip.Contains(pid)) kept2.Add(pid);
                                    }

                                    count = kept2.Count;
                                    // A chunk made up entirely of alias-linked products deletes
                                    // nothing and moves on to the next chunk.
                                    if (count <= 0) continue;

                                    // 重建参数与 IN 子句
                                    parts = new string[count];
                                    pars = new SqlParameter[count];
                                    for (int i = 0; i < count; i++)
                                    {
                                        parts[i] = "@id" + i;
                                        pars[i] = new SqlParameter("@id" + i, SqlDbType.Int) { Value = kept2[i] };
                                    }
                                    inClause = string.Join(",", parts);
                                    batchIds = kept2;
                                }
                            }
                            catch { }
                        }

                        if (hasPurchaseTable)
                        {
                            try
                            {
                                string dPid = DetectProductIdColumn("PurchaseListOrderDetails");
                                if (string.IsNullOrWhiteSpace(dPid)) dPid = "ProductID";

                                string sql = @"SELECT DISTINCT " + dPid + @"
FROM PurchaseListOrderDetails
WHERE " + dPid + @" IN (" + inClause + @")
GROUP BY " + dPid + @"
HAVING COUNT(1) > 0";

                                using (var cmd = new SqlCommand(sql, conn))
                                {
                                    cmd.Parameters.AddRange(pars);
                                    using (var rd = cmd.ExecuteReader())
                                    {
                                        while (rd.Read())
                                        {
                                            token.ThrowIfCancellationRequested();
                                            if (rd.IsDBNull(0)) continue;
                                            int pid = Convert.ToInt32(rd.GetValue(0));
                                            usedInPurchase.Add(pid);
                                        }
                                    }
                                    cmd.Parameters.Clear();
                                }
                            }
                            catch
                            {
                            }
                        }

                        if (hasSaleTable)
                        {
                            try
                            {
                                string dPid = DetectProductIdColumn("SalesListOrderDetails");
                                if (string.IsNullOrWhiteSpace(dPid)) dPid = "ProductID";

                                string sql = @"SELECT DISTINCT " + dPid + @"
FROM SalesListOrderDetails
WHERE " + dPid + @" IN (" + inClause + @")
GROUP BY " + dPid + @"
HAVING COUNT(1) > 0";

                                using (var cmd = new SqlCommand(sql, conn))
                                {
                                    cmd.Parameters.AddRange(pars);
                                    using (var rd = cmd.ExecuteReader())
                                    {
                                        while (rd.Read())
                                        {
                                            token.ThrowIfCancellationRequested();
                                            if (rd.IsDBNull(0)) continue;
                                            int pid = Convert.ToInt32(rd.GetValue(0));
                                            usedInSale.Add(pid);
                                        }
                                    }
                                    cmd.Parameters.Clear();
                                }
                            }
                            catch
                            {
                            }
                        }

                        // 2) 批次里可删除的 = 不在“进货/销售”里出现过的
                        var keptIds = new System.Collections.Generic.List<int>();
                        for (int i = 0; i < count; i++)
                        {
                            int pid = batchIds[i];
                            // Purchase wins over sale: a product found in both counts only as
                            // SkippedInPurchase.
                            if (usedInPurchase.Contains(pid))
                            {
                                result.SkippedInPurchase++;
                                continue;
                            }
                            if (usedInSale.Contains(pid))
                            {
                                result.SkippedInSale++;
                                continue;
                            }
                            keptIds.Add(pid);
                        }

                        if (keptIds.Count <= 0) continue;

                        // A fresh parameter set is built for the final DELETE, holding only the
                        // products that passed every check.
                        int finalCount = keptIds.Count;
                        var finalParts = new string[finalCount];
                        var finalPars = new SqlParameter[finalCount];
                        for (int i = 0; i < finalCount; i++)
                        {
                            finalParts[i] = "@id" + i;
                            finalPars[i] = new SqlParameter("@id" + i, SqlDbType.Int) { Value = keptIds[i] };
                        }
                        string finalIn = string.Join(",", finalParts);

                        string sqlDelete = "DELETE FROM articulo WHERE ProductID IN (" + finalIn + ");";

                        using (var cmdProd = new SqlCommand(sqlDelete, conn))
                        {
                            cmdProd.CommandType = CommandType.Text;
                            cmdProd.Parameters.AddRange(finalPars);
                            token.ThrowIfCancellationRequested();
                            // The count comes from the affected rows, so ids that no longer exist
                            // do not count as deleted.
                            result.DeletedProducts += cmdProd.ExecuteNonQuery();
                        }
                    }
                }

                return result;
            }, token);
        }
#endif

    }
}
