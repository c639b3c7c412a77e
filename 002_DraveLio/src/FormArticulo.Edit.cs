/*
 * Batch-edits, creates, edits and picks products in a grid backed by the articulo table, and keeps
 * the grid's stock totals in sync. The batch path runs from BtnBatch_Click through
 * GetCheckedProductIds and the three lookup loaders into a dialog. BatchUpdateArticuloAsync then
 * turns each value the dialog set into SET clauses of a single parameterized UPDATE, and the whole
 * list is reloaded afterwards. A single edit instead re-reads one product row with
 * RefreshProductRowAsync, which restores scroll position and selection around the new values.
 * QuerySingleProductRowForCurrentFilter rebuilds the list's keyword, category, supplier and tax
 * filter for one product and also returns how many rows match that filter. Each database method
 * opens its own connection from _connStr.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        /// <summary>
        /// Handles the batch-set button: it checks permission, requires at least one checked row,
        /// loads categories, suppliers and tax rates for the dialog, then applies whatever the
        /// dialog returned. A nullable value from the dialog with no value means "leave unchanged".
        /// BtnEdit_Click also routes here when two or more rows are checked.
        /// </summary>
        private async void BtnBatch_Click(object sender, EventArgs e)
        {
            if (!CurrentUser.Perm_ProductEdit)
            {
                MessageBox.Show(Lang.TMulti("articulo_041", "没有产品编辑权限"), Lang.TMulti("articulo_042", "权限不足"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var ids = GetCheckedProductIds();
            if (ids.Length == 0)
            {
                MessageBox.Show(Lang.TMulti("articulo_046", "请先勾选要批量设置的产品。"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The lookups are loaded synchronously before the dialog opens. If any one of them
            // throws, the dialog is never shown and nothing is changed.
            DataTable dtCategories = null;
            DataTable dtSuppliers = null;
            DataTable dtTaxRates = null;
            try
            {
                dtCategories = LoadCategories();
                dtSuppliers = LoadSuppliers();
                dtTaxRates = LoadTaxRates();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("articulo_047", "加载分类/供应商/税率失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (var dlg = new FormArticuloBatchSet(dtCategories, dtSuppliers, dtTaxRates))
            {
                // Cancelling the dialog ends the handler with no database work.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                bool? homeShow = dlg.HomeShow;
                int? categoryId = dlg.CategoryId;
                decimal? tax = dlg.Tax;
                int? supplierId = dlg.SupplierId;

                decimal? discount = dlg.Discount;

                string priceOp = dlg.PriceOp;
                decimal? priceValue = dlg.PriceValue;
                int priceTailMode = dlg.PriceTailMode;
                bool? isWeightProduct = dlg.IsWeightProduct;
                bool? noDiscount = dlg.NoDiscount;
                bool? requireRemark = dlg.RequireRemark;
                bool? showInWebShop = dlg.ShowInWebShop;
                // priceOp and priceTailMode are not part of this check. A price change counts only
                // when priceValue has a value, so an operation chosen with no amount is treated as
                // nothing to do.
                if (!homeShow.HasValue && !categoryId.HasValue && !tax.HasValue && !supplierId.HasValue &&
                    !discount.HasValue && !priceValue.HasValue && !isWeightProduct.HasValue && !noDiscount.HasValue && !requireRemark.HasValue && !showInWebShop.HasValue)

                {
                    MessageBox.Show(Lang.TMulti("articulo_048", "没有选择任何要批量修改的项。"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    // The grid is reloaded only after the UPDATE finishes, so the list shows the
                    // new values. An exception from either call skips the success message.
                    await BatchUpdateArticuloAsync(ids, homeShow, categoryId, tax, supplierId, discount, priceOp, priceValue, priceTailMode, isWeightProduct, noDiscount, requireRemark, showInWebShop);
                    await LoadDataAsync();
                    MessageBox.Show(Lang.TMulti("articulo_049", "批量设置成功！"), Lang.TMulti("articulo_050", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not reported to the user; only HideLoading runs.
                    HideLoading();
                }
                catch (Exception ex)
                {
                    // Errors from the UPDATE are shown here with their message. This includes the
                    // ArgumentException raised for a price end digit outside 0 to 9.
                    HideLoading();
                    MessageBox.Show(Lang.TMulti("articulo_051", "批量设置失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private async Task BatchUpdateArticuloAsync(
            int[] productIds,
            bool? homeShow,
            int? categoryId,
            decimal? tax,
            int? supplierId,
            decimal? discount,
            string priceOp,
            decimal? priceValue,
            int priceTailMode,
            bool? isWeightProduct,
            bool? noDiscount,
            bool? requireRemark,
            bool? showInWebShop)
        {
            // A null or empty ID list returns before any SQL is built, which also keeps the IN
            // list from being empty.
            if (productIds == null || productIds.Length == 0) return;

            var setClauses = new List<string>();
            var ps = new List<SqlParameter>();

            if (homeShow.HasValue)
            {
                setClauses.Add("a.HomeShow = @HomeShow");
                ps.Add(new SqlParameter("@HomeShow", homeShow.Value ? 1 : 0));
            }

            if (categoryId.HasValue)
            {
                setClauses.Add("a.CategoryID = @CategoryID");
                ps.Add(new SqlParameter("@CategoryID", categoryId.Value));
            }

            if (tax.HasValue)
            {
                setClauses.Add("a.Tax = @Tax");
                ps.Add(new SqlParameter("@Tax", tax.Value));
            }

            if (supplierId.HasValue)
            {
                setClauses.Add("a.SupplierID = @SupplierID");
                ps.Add(new SqlParameter("@SupplierID", supplierId.Value));
            }

            if (discount.HasValue)
            {
                setClauses.Add("a.Discount = @Discount");
                ps.Add(new SqlParameter("@Discount", discount.Value));
            }

            // ======= 售价批量修改（一期：UnitPrice..UnitPrice8）=======
            if (!string.IsNullOrWhiteSpace(priceOp) && priceValue.HasValue)
            {
                // The same operation is applied to each of the eight price columns. Each column
                // gets its own parameter name, for example @UnitPrice3_VAL, so the command never
                // holds two parameters with the same name even though they carry the same value.
                var cols = new[] { "UnitPrice", "UnitPrice2", "UnitPrice3", "UnitPrice4", "UnitPrice5", "UnitPrice6", "UnitPrice7", "UnitPrice8" };

                foreach (var col in cols)
                {
                    // SET writes the value into every column. ADD and SUB shift each current price
                    // by it: with ADD and value 2, a price of 10.50 becomes 12.50.
                    if (priceOp == "SET")
                    {
                        setClauses.Add($"a.{col} = @{col}_VAL");
                        ps.Add(new SqlParameter($"@{col}_VAL", priceValue.Value));
                        continue;
                    }
                    if (priceOp == "ADD")
                    {
                        setClauses.Add($"a.{col} = a.{col} + @{col}_DELTA");
                        ps.Add(new SqlParameter($"@{col}_DELTA", priceValue.Value));
                        continue;
                    }
                    if (priceOp == "SUB")
                    {
                        setClauses.Add($"a.{col} = a.{col} - @{col}_DELTA");
                        ps.Add(new SqlParameter($"@{col}_DELTA", priceValue.Value));
                        continue;
                    }

                    
                    // PCT scales each price to the given percentage of itself and rounds to two
                    // decimals. Value 90 turns 20.00 into ROUND(20.00 * 90 / 100, 2) = 18.00, and
                    // value 110 raises a price by a tenth.
                    if (priceOp == "PCT")
                    {
                        
                        setClauses.Add($"a.{col} = ROUND(a.{col} * @{col}_PCT / 100, 2)");
                        ps.Add(new SqlParameter($"@{col}_PCT", priceValue.Value));
                    }
                    if (priceOp == "FLAT") 
                    {
                       // FLAT replaces the whole-number part with the given value and keeps the
                       // existing cents, because a.col minus CAST(a.col AS INT) is the fractional
                       // part. A price of 12.50 with value 9 becomes 9 + 0.50 = 9.50.
                       setClauses.Add($"a.{col} = @{col}_PERC + ROUND(a.{col}-CAST(a.{col} AS INT),2)");
                       ps.Add(new SqlParameter($"@{col}_PERC", priceValue.Value));
                    }

                    if (priceOp == "PERC")
                    {
                        // PERC works like FLAT but also adds the surcharge divided by 100 to the
                        // kept fraction before rounding to two decimals. FLAT and PERC can share
                        // the @col_PERC name because priceOp selects only one of them per call.
                        setClauses.Add($"a.{col} = @{col}_PERC + ROUND(a.{col}-CAST(a.{col} AS INT)+@{col}_SUP_PERC /100,2)");
                        ps.Add(new SqlParameter($"@{col}_PERC", priceValue.Value));
                        // The surcharge is read from CurrentUser at the moment of the update, not
                        // from the dialog.
                        var surCharge = CurrentUser.CurrentSurcharge;

                        ps.Add(new SqlParameter($"@{col}_SUP_PERC", surCharge));
                        continue;
                    }
                }
                var col1 = new[] { "UnitPrice", "UnitPrice2", "UnitPrice3", "UnitPrice4", "UnitPrice5", "UnitPrice6", "UnitPrice7", "UnitPrice8" };

                // A second pass over the same eight columns handles END only. Every other
                // operation was handled by the loop above, so this loop adds nothing for them.
                foreach (var col in col1)
                {
                    if (priceOp == "END")
                    {
                        // The digit is parsed from the text of priceValue, and int.Parse throws if
                        // that text is not a plain integer. Either that or the range check stops
                        // the method before the UPDATE runs, so no column changes, and the
                        // exception reaches BtnBatch_Click's error message.
                        var endDigit = int.Parse(priceValue.ToString());

                        // Validar que sea un dígito de 0 a 9
                        if (endDigit < 0 || endDigit > 9)
                            throw new ArgumentException("El valor de Price End debe ser un dígito de 0 a 9");

                        // Generar SQL: parte_entera + dígito (ej: 15 → 150, 16.99 → 160)
                        setClauses.Add($"a.{col} = CAST(FLOOR(a.{col}) AS DECIMAL(18,4)) * 10 + @{col}_END_DIGIT");
                        ps.Add(new SqlParameter($"@{col}_END_DIGIT", endDigit));
                    }
                }

            }
            // ======= /售价批量修改 =======

            if (isWeightProduct.HasValue)
            {
                // The four flags below follow the same pattern as the first group: one clause and
                // one parameter each, added only when the caller gave a value.
                setClauses.Add("a.IsWeightProduct = @IsWeightProduct");
                ps.Add(new SqlParameter("@IsWeightProduct", (bool)isWeightProduct));
            }

            if (noDiscount.HasValue)
            {
                setClauses.Add("a.NoDiscount = @NoDiscount");
                ps.Add(new SqlParameter("@NoDiscount", (bool)noDiscount));
            }

            if (requireRemark.HasValue)
            {
                setClauses.Add("a.RequireRemark = @RequireRemark");
                ps.Add(new SqlParameter("@RequireRemark", (bool)requireRemark));
            }

            if (showInWebShop.HasValue)
            {
                setClauses.Add("a.ShowInWebShop = @ShowInWebShop");
                ps.Add(new SqlParameter("@ShowInWebShop", (bool)showInWebShop ? 1 : 0));
            }

            // setClauses stays empty only when no argument had a value and priceOp matched none of
            // the handled operations.
            if (setClauses.Count == 0) return;

            // All changes go into one statement, so SQL Server applies them to every listed row
            // together or not at all. The IDs are joined into the text as integer literals from an
            // int array. For example, IDs {5, 9} yield WHERE a.ProductID IN (5,9).
            var sql = $@"
UPDATE a
SET {string.Join(", ", setClauses)}
FROM articulo a
WHERE a.ProductID IN ({string.Join(",", productIds)})
";

            // The blocking connection and command run on a pool thread, so the UI stays responsive
            // while the await is pending. No cancellation token is passed.
            await Task.Run(() =>
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddRange(ps.ToArray());
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Collects the ProductID of every row whose selection cell reads as true, in grid order.
        /// It returns an empty array when either the selection column or the ProductID column is
        /// missing, so callers only need to check Length.
        /// </summary>
        private int[] GetCheckedProductIds()
        {
            if (!dgv.Columns.Contains(COL_SEL)) return new int[0];
            if (!dgv.Columns.Contains("ProductID")) return new int[0];

            var list = new List<int>();
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;

                bool b = false;
                // The cell value is read through its text, so both a bool and the strings
                // "True"/"False" are handled. Null, DBNull or any other text leaves b false and
                // the row is skipped.
                object sel = r.Cells[COL_SEL].Value;
                if (sel != null && sel != DBNull.Value)
                    bool.TryParse(sel.ToString(), out b);
                if (!b) continue;

                object v = r.Cells["ProductID"].Value;
                // Checked rows without an ID are skipped rather than failing the whole batch.
                if (v == null || v == DBNull.Value) continue;

                list.Add(Convert.ToInt32(v));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Loads ClaseID/ClaseName pairs sorted by name for the batch dialog. Like the other two
        /// loaders, it runs on the calling thread and lets SQL errors propagate to BtnBatch_Click.
        /// </summary>
        private DataTable LoadCategories()
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var da = new SqlDataAdapter("SELECT ClaseID, ClaseName FROM Articuloclase ORDER BY ClaseName;", conn))
                {
                    var dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        private DataTable LoadSuppliers()
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var da = new SqlDataAdapter("SELECT SupplierID, SupplierName FROM Suppliers ORDER BY SupplierName;", conn))
                {
                    var dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Reads the iva table and reshapes it into the DisplayText/TaxValue/IsDefault table the
        /// dialog uses.
        /// </summary>
        private DataTable LoadTaxRates()
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var da = new SqlDataAdapter(@"
SELECT ivaid, tipo, iva, req, IsDefault
FROM iva
ORDER BY iva;", conn))
                {
                    var dt0 = new DataTable();
                    da.Fill(dt0);

                    var dt = new DataTable();
                    dt.Columns.Add("DisplayText", typeof(string));
                    dt.Columns.Add("TaxValue", typeof(decimal));
                    dt.Columns.Add("IsDefault", typeof(bool));

                    // A placeholder row with a DBNull TaxValue is always first, so the list can
                    // open with no rate chosen, and that row yields no tax value.
                    var first = dt.NewRow();
                    first["DisplayText"] = Lang.TMulti("articulo_055", "(选择税率)");
                    first["TaxValue"] = DBNull.Value;
                    first["IsDefault"] = false;
                    dt.Rows.Add(first);

                    foreach (DataRow r in dt0.Rows)
                    {
                        // A null rate becomes 0 and a null IsDefault becomes false, so every row
                        // has usable values.
                        decimal iva = r["iva"] == DBNull.Value ? 0m : Convert.ToDecimal(r["iva"]);
                        string tipo = Convert.ToString(r["tipo"] ?? "");
                        bool isDefault = r["IsDefault"] != DBNull.Value && Convert.ToBoolean(r["IsDefault"]);

                        var nr = dt.NewRow();
                        // The 0.## format drops trailing zeros: iva 21.00 shows as "21%" followed
                        // by the tipo in parentheses, and 10.50 as "10.5%".
                        nr["DisplayText"] = $"{iva:0.##}% ({tipo})";
                        nr["TaxValue"] = iva;
                        nr["IsDefault"] = isDefault;
                        dt.Rows.Add(nr);
                    }

                    return dt;
                }
            }
        }
        /// <summary>
        /// Writes the row count, total stock quantity and stock value (unit price times stock,
        /// summed) of a loaded DataTable into lblStats. totalCount is the unfiltered count supplied
        /// by the caller. A null table shows all zeros.
        /// </summary>
        private void UpdateStatsFromDataTable(DataTable dt, int totalCount)
        {
            if (dt == null)
            {
                lblStats.Text = Lang.TMulti("articulo_014", "显示：0 / 总数：0    库存数量：0    库存金额：0.00");
                return;
            }

            int 显示数 = dt.Rows.Count;

            decimal 总数量 = 0m;
            decimal 总金额 = 0m;

            foreach (DataRow row in dt.Rows)
            {
                decimal 单数 = 0m;
                decimal 价格 = 0m;

                // A missing column, DBNull or text that doesn't parse counts as 0, so one bad row
                // can't break the totals. Example: rows (2 @ 1.50), (4 @ 2.00) and a row with null
                // stock give quantity 6 and amount 11.00.
                if (dt.Columns.Contains("UnitsInStock") && row["UnitsInStock"] != DBNull.Value)
                {
                    decimal.TryParse(row["UnitsInStock"].ToString(), out 单数);
                }

                if (dt.Columns.Contains("UnitPrice") && row["UnitPrice"] != DBNull.Value)
                {
                    decimal.TryParse(row["UnitPrice"].ToString(), out 价格);
                }

                总数量 += 单数;
                总金额 += 价格 * 单数; 
            }

            // When fewer rows are shown than totalCount, a note that the list is filtered is added
            // to the label.
            string 过滤说明 = totalCount > 显示数 ? "（已按条件过滤）" : "";

            lblStats.Text =
                    string.Format(
                        Lang.TMulti("articulo_056", "显示：{0} / 总数：{1}{2}    库存数量：{3:0.##}    库存金额：{4:0.00}"),
                        显示数,
                        totalCount,
                        过滤说明,
                        总数量,
                        总金额
                    );
        }

        /// <summary>
        /// Computes the same totals as UpdateStatsFromDataTable, but from the grid cells as they
        /// stand. It counts every row except the new-row placeholder and shows no total count or
        /// filter note.
        /// </summary>
        private void UpdateStatsFromGrid()
        {
            int rowCount = 0;
            decimal totalQty = 0m;
            decimal totalAmount = 0m;

            foreach (DataGridViewRow row in dgv.Rows)   
            {
                if (row.IsNewRow) continue;

                rowCount++;

                decimal qty = 0m;
                decimal price = 0m;

                if (dgv.Columns.Contains("UnitsInStock") &&
                    row.Cells["UnitsInStock"].Value != null &&
                    row.Cells["UnitsInStock"].Value != DBNull.Value)
                {
                    decimal.TryParse(row.Cells["UnitsInStock"].Value.ToString(), out qty);
                }

                if (dgv.Columns.Contains("UnitPrice") &&
                    row.Cells["UnitPrice"].Value != null &&
                    row.Cells["UnitPrice"].Value != DBNull.Value)
                {
                    decimal.TryParse(row.Cells["UnitPrice"].Value.ToString(), out price);
                }

                totalQty += qty;
                totalAmount += price * qty;   
            }

            lblStats.Text =
                string.Format(
                    Lang.TMulti("articulo_057", "产品：{0}    库存数量：{1:0.##}    库存金额：{2:0.00}"),
                    rowCount, totalQty, totalAmount);
        }

        /// <summary>
        /// Used when the form acts as a picker. It copies the current row's ID, barcode, name,
        /// price and tax into the Selected* properties, then closes with DialogResult.OK so the
        /// caller can read them.
        /// </summary>
        private void SelectCurrentProduct()
        {
            if (dgv.CurrentRow == null)
            {
                MessageBox.Show(Lang.TMulti("articulo_058", "请先选择产品"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                if (dgv.Columns.Contains("ProductID") && dgv.CurrentRow.Cells["ProductID"].Value != null)
                {
                    SelectedProductId = Convert.ToInt32(dgv.CurrentRow.Cells["ProductID"].Value);
                    // A missing barcode becomes empty text, and a missing name becomes the
                    // localized unknown-product label.
                    SelectedBarcode = dgv.Columns.Contains("BarCode") && dgv.CurrentRow.Cells["BarCode"].Value != null
                        ? dgv.CurrentRow.Cells["BarCode"].Value.ToString()
                        : "";
                    SelectedProductName = dgv.Columns.Contains("ProductName") && dgv.CurrentRow.Cells["ProductName"].Value != null
                        ? dgv.CurrentRow.Cells["ProductName"].Value.ToString()
                        : Lang.TMulti("articulo_059", "未知产品");

                    decimal price;
                    if (dgv.Columns.Contains("UnitPrice") && dgv.CurrentRow.Cells["UnitPrice"].Value != null &&
                        decimal.TryParse(dgv.CurrentRow.Cells["UnitPrice"].Value.ToString(), out price))
                        SelectedPrice = price;
                    else
                        SelectedPrice = 0m;

                    // Price falls back to 0 and tax to 21.00 when the column is absent or its
                    // value doesn't parse.
                    decimal tax;
                    if (dgv.Columns.Contains("Tax") && dgv.CurrentRow.Cells["Tax"].Value != null &&
                        decimal.TryParse(dgv.CurrentRow.Cells["Tax"].Value.ToString(), out tax))
                        SelectedTax = tax;
                    else
                        SelectedTax = 21.00m;

                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A row without a ProductID shows an error and leaves the form open.
                    MessageBox.Show(Lang.TMulti("articulo_060", "无法获取产品信息"), Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("articulo_061", "选择产品失败：{0}"), ex.Message), Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the edit form with a null ID to create a product, and on OK clears _loadedAll and
        /// reloads the list. LoadDataAsync is not awaited, so the success message appears while the
        /// reload still runs. The finally block disposes the dialog whatever ShowDialog returns.
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            if (!CurrentUser.Perm_ProductEdit)
            {
                MessageBox.Show(Lang.TMulti("articulo_041", "没有产品编辑权限"), Lang.TMulti("articulo_042", "权限不足"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var form = new FormArticuloEdit(_connStr, null);
            try
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    _loadedAll = false;
                    LoadDataAsync();
                    MessageBox.Show(Lang.TMulti("articulo_062", "新增产品成功！"), Lang.TMulti("articulo_050", "成功"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                if (form != null) form.Dispose();
            }
        }

        /// <summary>
        /// With two or more checked rows, the edit button behaves as the batch button. Otherwise it
        /// edits the grid's current product, so a single checked row does not decide which product
        /// opens.
        /// </summary>
        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (!CurrentUser.Perm_ProductEdit)
            {
                MessageBox.Show(Lang.TMulti("articulo_041", "没有产品编辑权限"), Lang.TMulti("articulo_042", "权限不足"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var checkedIds = GetCheckedProductIds();
            if (checkedIds != null && checkedIds.Length >= 2)
            {
                BtnBatch_Click(sender, e);
                return;
            }

            var id = GetCurrentProductId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("articulo_063", "请先选择要编辑的产品。"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var form = new FormArticuloEdit(_connStr, id.Value))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // Only this product's row is re-queried instead of the whole list, which keeps
                    // the scroll position and selection. The call isn't awaited, so the message
                    // shows while it runs.
                    RefreshProductRowAsync(id.Value);
                    MessageBox.Show(Lang.TMulti("articulo_064", "修改产品成功！"), Lang.TMulti("articulo_050", "成功"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Re-reads one product and writes its new values into its existing grid row, keeping the
        /// vertical scroll, horizontal offset and current column as they were. Every error is
        /// swallowed, including database failures, so a failed refresh leaves the old values on
        /// screen.
        /// </summary>
        private async Task RefreshProductRowAsync(int productId)
        {
            try
            {
                if (dgv == null || dgv.IsDisposed) return;
                if (!dgv.Columns.Contains("ProductID")) return;

                DataGridViewRow targetRow = null;
                // Scans the rows in order for this ProductID. Rows whose ID cell can't be read are
                // skipped by the inner catch.
                for (int i = 0; i < dgv.Rows.Count; i++)
                {
                    try
                    {
                        var r = dgv.Rows[i];
                        if (r == null || r.IsNewRow) continue;
                        var v = r.Cells["ProductID"].Value;
                        if (v == null || v == DBNull.Value) continue;
                        if (Convert.ToInt32(v) == productId)
                        {
                            targetRow = r;
                            break;
                        }
                    }
                    catch { }
                }
                if (targetRow == null) return;

                int rowIndex = targetRow.Index;

                // The view state is captured before the await because writing new values can move
                // the scroll position and the current cell.
                int currentColIndex = -1;
                int firstDisplayedRowIndex = -1;
                int horizontalOffset = 0;
                try { currentColIndex = dgv.CurrentCell != null ? dgv.CurrentCell.ColumnIndex : -1; } catch { }
                try { firstDisplayedRowIndex = dgv.FirstDisplayedScrollingRowIndex; } catch { }
                try { horizontalOffset = dgv.HorizontalScrollingOffset; } catch { }

                // The query runs on a pool thread, and the continuation returns to the UI thread
                // through the WinForms synchronization context, which the grid updates below need.
                // If the product no longer exists, the row is left as it is.
                DataRow refreshed = await Task.Run(() => QuerySingleProductRow(productId));
                if (refreshed == null) return;

                // SuspendLayout stops the grid from re-laying out while many cells change. The
                // finally block makes sure ResumeLayout runs even if a step throws.
                dgv.SuspendLayout();
                try
                {
                    // When the grid is bound, writing into the underlying DataRow keeps the
                    // DataTable and the grid in step. Columns absent from the query result keep
                    // their current values.
                    var boundView = dgv.Rows[rowIndex].DataBoundItem as DataRowView;
                    if (boundView != null)
                    {
                        foreach (DataColumn col in boundView.Row.Table.Columns)
                        {
                            if (refreshed.Table.Columns.Contains(col.ColumnName))
                            {
                                try
                                {
                                    var v = refreshed[col.ColumnName];
                                    boundView.Row[col.ColumnName] = v == DBNull.Value ? DBNull.Value : v;
                                }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // When the grid is not bound, values are copied by grid column name, and
                        // DBNull becomes null in the cell.
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            if (col == null) continue;
                            var name = col.Name;
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            if (!refreshed.Table.Columns.Contains(name)) continue;

                            try
                            {
                                var v = refreshed[name];
                                dgv.Rows[rowIndex].Cells[col.Index].Value = v == DBNull.Value ? null : v;
                            }
                            catch { }
                        }
                    }

                    // Forces the row to repaint with the new values.
                    try { dgv.InvalidateRow(rowIndex); } catch { }

                    try
                    {
                        if (firstDisplayedRowIndex >= 0 && firstDisplayedRowIndex < dgv.Rows.Count)
                            dgv.FirstDisplayedScrollingRowIndex = firstDisplayedRowIndex;
                    }
                    catch { }
                    try { dgv.HorizontalScrollingOffset = horizontalOffset; } catch { }

                    try
                    {
                        dgv.ClearSelection();
                        // rowIndex is checked again because the grid may have changed while the
                        // query was awaited.
                        if (rowIndex >= 0 && rowIndex < dgv.Rows.Count)
                        {
                            dgv.Rows[rowIndex].Selected = true;

                            int col = currentColIndex;
                            // If the saved column is gone or hidden, the first visible column is
                            // used instead, because WinForms throws when CurrentCell is set to a
                            // hidden cell.
                            if (col < 0 || col >= dgv.Columns.Count || !dgv.Columns[col].Visible)
                            {
                                col = 0;
                                while (col < dgv.Columns.Count && !dgv.Columns[col].Visible) col++;
                            }
                            if (col >= 0 && col < dgv.Columns.Count)
                                dgv.CurrentCell = dgv.Rows[rowIndex].Cells[col];
                        }
                    }
                    catch { }
                }
                finally
                {
                    dgv.ResumeLayout();
                }

                // The image marker for this row is filled by a separate call after the row values
                // are in place, and that call receives the saved scroll state.
                StartPopulateSingleProductHasImageMarkAsync(productId, rowIndex, firstDisplayedRowIndex, horizontalOffset);
            }
            catch { }
        }

        /// <summary>
        /// Returns the product's full row, or null when the ID doesn't exist. It runs synchronously
        /// and is called from a pool thread by RefreshProductRowAsync.
        /// </summary>
        private DataRow QuerySingleProductRow(int productId)
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();

                // The LEFT JOINs keep products that have no category, supplier or inventory row,
                // leaving those columns null. The four flags are forced to bit with null read as
                // false, and HasImageMark starts empty so it can be filled later.
                using (var da = new SqlDataAdapter(@"
SELECT
    A.ProductID,
    A.BarCode,
    A.UserCode,
    A.MultiCode,
    A.ProductName,
    A.Remark,
    A.CategoryID,
    A.SupplierID,
    C.ClaseName AS Category,
    S.SupplierName AS Supplier,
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
    I.UnitsInStock AS UnitsInStock,
    CAST(ISNULL(A.IsWeightProduct, 0) AS bit) AS IsWeightProduct,
    CAST(ISNULL(A.NoDiscount, 0) AS bit) AS NoDiscount,
    CAST(ISNULL(A.RequireRemark, 0) AS bit) AS RequireRemark,
    CAST(ISNULL(A.HomeShow, 0) AS bit) AS HomeShow,
    CONVERT(varchar, A.CreateTime, 120) AS CreateTime,
    CONVERT(varchar, A.UpdateTime, 120) AS UpdateTime,
    CAST('' AS nvarchar(5)) AS HasImageMark
FROM articulo A
LEFT JOIN Articuloclase C ON A.CategoryID = C.ClaseID
LEFT JOIN Suppliers S ON A.SupplierID = S.SupplierID
LEFT JOIN inventario I ON A.ProductID = I.ProductID
WHERE A.ProductID = @pid;", conn))
                {
                    da.SelectCommand.Parameters.AddWithValue("@pid", productId);
                    var dt = new DataTable();
                    da.Fill(dt);
                    // Only the first row is returned when the joins produce several.
                    if (dt.Rows.Count <= 0) return null;
                    return dt.Rows[0];
                }
            }
        }

        /// <summary>
        /// Checks whether one product still belongs to the list under the current keyword,
        /// category, supplier and tax filter. It returns the product's row when it matches and null
        /// when it doesn't, paired with the total number of products matching that filter.
        /// </summary>
        private Tuple<DataRow, int> QuerySingleProductRowForCurrentFilter(
    int productId,
    string q,
    int? categoryId,
    int? supplierId,
    decimal? tax)
        {
            // A null keyword becomes empty, which means no keyword filter.
            q = (q ?? "").Trim();

            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();

                bool hasKeyword = !string.IsNullOrEmpty(q);

                // The keyword is first tried as an exact code: barcode, user code, or one entry of
                // the semicolon-separated MultiCode, with the other filters applied. Wrapping
                // MultiCode in semicolons makes only whole entries match: for MultiCode "111;222",
                // q "222" matches ';111;222;' but q "22" does not.
                bool barcodeExact = false;
                if (hasKeyword)
                {
                    string extra = "";
                    if (categoryId.HasValue) extra += " AND A.CategoryID = @catId";
                    if (supplierId.HasValue) extra += " AND A.SupplierID = @supId";
                    if (tax.HasValue) extra += " AND A.Tax = @tax";

                    using (var checkCmd = new SqlCommand(@"
SELECT TOP 1 1
FROM articulo A
WHERE (A.BarCode = @q OR A.UserCode = @q OR (A.MultiCode IS NOT NULL AND (';' + A.MultiCode + ';') LIKE '%;' + @q + ';%'))" + extra, conn))
                    {
                        // All four parameters are added even when extra doesn't use them, so the
                        // same binding code works for every filter combination.
                        checkCmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
                        checkCmd.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                        checkCmd.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                        checkCmd.Parameters.Add("@tax", SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;

                        var o = checkCmd.ExecuteScalar();
                        barcodeExact = (o != null && o != DBNull.Value);
                    }
                }

                string where = "";
                if (hasKeyword)
                {
                    // An exact code hit narrows the list to exact matches. Otherwise the keyword
                    // becomes a substring search over name, codes, remark and the text of the
                    // price.
                    if (barcodeExact)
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

                // Category, supplier and tax are ANDed onto the condition, and each starts the
                // WHERE clause when there is no keyword.
                if (categoryId.HasValue)
                {
                    if (string.IsNullOrEmpty(where))
                        where = "WHERE A.CategoryID = @catId";
                    else
                        where += " AND A.CategoryID = @catId";
                }

                if (supplierId.HasValue)
                {
                    if (string.IsNullOrEmpty(where))
                        where = "WHERE A.SupplierID = @supId";
                    else
                        where += " AND A.SupplierID = @supId";
                }

                if (tax.HasValue)
                {
                    if (string.IsNullOrEmpty(where))
                        where = "WHERE A.Tax = @tax";
                    else
                        where += " AND A.Tax = @tax";
                }

                // The count uses the same where text and parameters as the row query, so
                // totalCount matches the size of the list under this filter.
                int totalCount = 0;
                using (var countCmd = new SqlCommand("SELECT COUNT(1) FROM articulo A " + where + ";", conn))
                {
                    countCmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
                    countCmd.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                    countCmd.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                    countCmd.Parameters.Add("@tax", SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;
                    totalCount = Convert.ToInt32(countCmd.ExecuteScalar());
                }

                // The product ID is added to the same filter, so the row comes back only when the
                // product passes the filter.
                string whereForRow = string.IsNullOrEmpty(where) ? "WHERE A.ProductID = @pid" : (where + " AND A.ProductID = @pid");
                using (var cmd = new SqlCommand(@"
SELECT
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
FROM articulo A
LEFT JOIN Articuloclase C ON A.CategoryID = C.ClaseID
LEFT JOIN Suppliers S ON A.SupplierID = S.SupplierID
LEFT JOIN inventario I ON A.ProductID = I.ProductID
" + whereForRow + @";", conn))
                {
                    cmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
                    cmd.Parameters.Add("@catId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                    cmd.Parameters.Add("@supId", SqlDbType.Int).Value = (object)supplierId ?? DBNull.Value;
                    cmd.Parameters.Add("@tax", SqlDbType.Decimal).Value = (object)tax ?? DBNull.Value;
                    cmd.Parameters.Add("@pid", SqlDbType.Int).Value = productId;

                    using (var da = new SqlDataAdapter(cmd))
                    {
                        var dt = new DataTable();
                        da.Fill(dt);

                        // PrepareHasImageMarkColumn is applied to the table, even when it is
                        // empty, before any row is taken from it.
                        PrepareHasImageMarkColumn(dt);

                        // A null row returned with a count means the product doesn't match the
                        // current filter.
                        if (dt.Rows.Count <= 0) return new Tuple<DataRow, int>(null, totalCount);
                        return new Tuple<DataRow, int>(dt.Rows[0], totalCount);
                    }
                }
            }
        }
    }
}
