/*
 * Reads a customer's billing flags, discount and contact fields from SQL Server and applies them
 * to the in-memory cart in _cartLines and its grid. OnCustomerChanged loads or resets those flags,
 * then reapplies them to every line. CalcSummary runs the pricing rules: unless the customer is a
 * VIP with a positive ID, it sets quantity-tier prices and adds or updates negative buy-X-pay-Y
 * promotion lines, then summarizes totals into fields and labels. Shared state includes the client
 * flag fields, the _reqRateByIva cache and the _applyingPromo guard. Each database helper opens
 * its own connection. The last-order label, cash drawer and quote printing handlers are also here.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace DraveLio
{
    public partial class FormMainKeyboard : Form, IMessageFilter
    {
        #region ===================== 客户开关（开票/会员价/verifatu） =====================

        /// <summary>
        /// Checks the live schema of dbo.Clients, so callers can build queries that only name
        /// columns that exist in this database.
        /// </summary>
        private bool ClientColumnExists(SqlConnection conn, string columnName)
        {
            // OBJECT_ID yields NULL if the table is missing, so the count is then 0 and the method
            // returns false.
            string sql = @"
SELECT COUNT(1)
FROM sys.columns
WHERE object_id = OBJECT_ID('dbo.Clients')
  AND name = @name;";
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@name", columnName);
                object o = cmd.ExecuteScalar();
                // A NULL or zero count means the column is absent.
                return (o != null && o != DBNull.Value && Convert.ToInt32(o) > 0);
            }
        }

        /// <summary>
        /// Reads a column by name and trims it, turning a missing column, a NULL or any read error
        /// into an empty string. LoadClientDisplayInfo relies on this, because its SELECT may omit
        /// either alias.
        /// </summary>
        private string SafeGetString(SqlDataReader rd, string columnName)
        {
            try
            {
                // GetOrdinal throws when the name is not in the result set; the catch below turns
                // that into "".
                int ordinal = rd.GetOrdinal(columnName);
                if (rd.IsDBNull(ordinal)) return "";
                return Convert.ToString(rd.GetValue(ordinal)).Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Fills the current customer's document number and phone. Clients tables may differ in
        /// column names, so the method probes the schema first and aliases whichever columns it
        /// finds to the fixed names NIFX and TELX.
        /// </summary>
        private void LoadClientDisplayInfo(int clientId)
        {
            // Cleared first, so a customer without a row or without matching columns shows empty
            // values instead of the previous customer's.
            _currentClientNif = "";
            _currentClientPhone = "";
            _currentClientNeedFactura = false;

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                // Each probe is a separate query, so this method makes six schema round trips
                // before it reads the client row.
                bool hasNIF = ClientColumnExists(conn, "NIF");
                bool hasCIF = ClientColumnExists(conn, "CIF");
                bool hasDNI = ClientColumnExists(conn, "DNI");

                // Priority is NIF, then CIF, then DNI. For example, a table with only CIF and DNI
                // reads CIF.
                string docCol = hasNIF ? "NIF" : (hasCIF ? "CIF" : (hasDNI ? "DNI" : null));

                bool hasTelefono = ClientColumnExists(conn, "Telefono");
                bool hasPhone = ClientColumnExists(conn, "Phone");
                bool hasMovil = ClientColumnExists(conn, "Movil");

                // Same fallback for the phone: Telefono, then Phone, then Movil.
                string telCol = hasTelefono ? "Telefono" : (hasPhone ? "Phone" : (hasMovil ? "Movil" : null));

                List<string> cols = new List<string>();
                // Column names come only from the fixed candidates above, never from input, and
                // are wrapped in brackets.
                if (!string.IsNullOrWhiteSpace(docCol)) cols.Add("[" + docCol + "] AS NIFX");
                if (!string.IsNullOrWhiteSpace(telCol)) cols.Add("[" + telCol + "] AS TELX");

                // With neither column present there is nothing to select, and the fields keep the
                // empty values set above.
                if (cols.Count == 0) return;

                string sql = "SELECT TOP 1 " + string.Join(",", cols) + " FROM Clients WHERE ClientID = @id;";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", clientId);

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // If only one alias was selected, SafeGetString returns "" for the
                            // other.
                            _currentClientNif = SafeGetString(rd, "NIFX");
                            _currentClientPhone = SafeGetString(rd, "TELX");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads the pricing and invoicing flags of one client into the _client* fields. Defaults
        /// are restored first, so an unknown ClientID leaves the default settings.
        /// </summary>
        private void LoadClientSettings(int clientId)
        {
            ResetClientSettingsToDefault();

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                string sql = @"
SELECT 
    SerSocio,
    facturaconiva, precioconiva,
    facturaconReq,
    Verifatuverificado,
    Descuento
FROM Clients
WHERE ClientID = @id;";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", clientId);

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // Each flag is false when NULL. SerSocio drives _clientUseVipPrice,
                            // which selects Price2 and makes ShouldBypassAllPriceRules skip the
                            // promotion engine.
                            _clientUseVipPrice = rd["SerSocio"] != DBNull.Value && Convert.ToBoolean(rd["SerSocio"]);
                            _clientFacturaConIVA = rd["facturaconiva"] != DBNull.Value && Convert.ToBoolean(rd["facturaconiva"]);
                            _clientPrecioConIVA = rd["precioconiva"] != DBNull.Value && Convert.ToBoolean(rd["precioconiva"]);
                            _clientFacturaConREQ = rd["facturaconReq"] != DBNull.Value && Convert.ToBoolean(rd["facturaconReq"]);
                            // Price-with-IVA and REQ only have meaning when invoicing with IVA, so
                            // both are forced off without it. Example: facturaconiva=0 and
                            // facturaconReq=1 gives _clientFacturaConREQ=false.
                            if (!_clientFacturaConIVA)
                            {
                                _clientPrecioConIVA = false;
                                _clientFacturaConREQ = false;
                            }
                            _clientVerifatuOk = rd["Verifatuverificado"] != DBNull.Value && Convert.ToBoolean(rd["Verifatuverificado"]);
                            // A NULL Descuento means no client discount (0). A positive value
                            // later overrides product discounts in ApplyClientToCartRow.
                            _clientDiscountRate = rd["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Descuento"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a customer switch. It loads or resets client rules, clears order-level discounts
        /// for the default customer, reapplies the rules to all lines, then recalculates and saves.
        /// Any failure is shown in a message box, and focus always goes back to the barcode box.
        /// </summary>
        private void OnCustomerChanged()
        {
            try
            {
                // 1) 读取客户规则
                if (_currentClientId > 0)
                {
                    // Settings are loaded before display info, so the meta label updated below
                    // sees both.
                    LoadClientSettings(_currentClientId);
                    LoadClientDisplayInfo(_currentClientId);
                }
                else
                {
                    // A ClientID of 0 or less is the default customer, so no database read is
                    // made.
                    ResetClientSettingsToDefault();
                }

                // ✅ 客户切到默认/散客（ClientID<=0）也要清订单级折扣（你现有逻辑保持）
                if (_currentClientId <= 0)
                {
                    // The order discount rate and amount are both cleared, so no order discount
                    // carries over to the default customer.
                    _orderDiscountRate = 0m;
                    _orderDiscountAmount = 0m;

                    foreach (var l in _cartLines)
                    {
                        // Lines whose discount or price was edited by hand keep those values.
                        // Other lines lose their discount and go back to Price1, but only when
                        // Price1 is positive, so a line with no base price keeps its current
                        // price.
                        if (l.DiscountManualEdited != 1) l.Discount = 0m;
                        if (l.PriceManualEdited != 1 && l.Price1 > 0m) l.Price = l.Price1;

                        // REQ never applies to the default customer, so the line's rate and amount
                        // are zeroed before RecalcCartLine.
                        l.ReqRate = 0m;
                        l.LineaReq = 0m;
                        RecalcCartLine(l);
                    }
                    // Grid repaint errors are ignored so they cannot abort the customer switch.
                    try { dgvCart.Invalidate(); } catch { }
                }

                // Runs for every customer, positive ID or not, after the branch above has set the
                // line values.
                UpdateCustomerMetaLabel();
                RefreshCartAllByClient();

                // The recalculation request comes after every line has been updated, and the
                // temp-cart save is scheduled after it.
                RequestRecalc();
                ScheduleSaveCartTemp();
            }
            catch (Exception ex)
            {
                // The message has a localized prefix followed by the exception text.
                MessageBox.Show(

                    Lang.TMulti("kb_auto_051", "刷新客户开票逻辑失败：\n") + ex.Message,
                    Lang.TMulti("kb_auto_004", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Focus errors are ignored so the finally block cannot throw.
                try
                {
                    txtBarcodeInput.Focus();
                    txtBarcodeInput.SelectAll();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the REQ rate for an IVA rate from the iva table, cached in _reqRateByIva. The
        /// rate is rounded to two decimals first so equal rates share one key; for example 10.005
        /// becomes 10.01 with AwayFromZero.
        /// </summary>
        private decimal GetReqRateByIva(decimal ivaRate)
        {
            // 统一把税率四舍五入到2位（例如 9 / 10-7=3 都可能出现）
            ivaRate = Math.Round(ivaRate, 2, MidpointRounding.AwayFromZero);

            // A cache hit makes no database call. CalcSummary passes this method as a delegate, so
            // it can be called once per line.
            if (_reqRateByIva.TryGetValue(ivaRate, out decimal v))
                return v;

            // A missing iva row gives 0. A failed query also caches 0, so that rate is not queried
            // again while the cache holds it.
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(
                        "SELECT TOP 1 req FROM iva WHERE iva = @iva", conn);
                    cmd.Parameters.AddWithValue("@iva", ivaRate);
                    object o = cmd.ExecuteScalar();
                    decimal req = 0m;
                    if (o != null && o != DBNull.Value)
                        req = Convert.ToDecimal(o);

                    _reqRateByIva[ivaRate] = req;
                    return req;
                }
            }
            catch
            {
                _reqRateByIva[ivaRate] = 0m;
                return 0m;
            }
        }

        /// <summary>
        /// Fills a grid row's price, tax, discount, cost, code and name cells from articulo. It
        /// runs at most once per row unless ProductDiscount is still empty. Database errors are
        /// swallowed so checkout is not interrupted.
        /// </summary>
        private void EnsureCartRowExtrasLoaded(DataGridViewRow row)
        {
            // Only rows with a ProductID that parses as an integer above 0 are looked up. Rows
            // with a null, non-numeric or zero ID, such as promo lines, return here.
            if (row == null) return;

            // 只有真实商品行才去 Articulo 拉（ProductID>0）
            if (row.Cells["ProductID"].Value == null) return;
            int pid;
            if (!int.TryParse(row.Cells["ProductID"].Value.ToString(), out pid)) return;
            if (pid <= 0) return;

            // 1) 已加载过，并且折扣不为空 → 直接跳过
            bool extrasAlreadyLoaded = string.Equals(
                Convert.ToString(row.Cells["ExtrasLoaded"].Value ?? "").Trim(),
                "1",
                StringComparison.OrdinalIgnoreCase);
            // Counts as missing only if the column exists and is blank. Without the column, an
            // ExtrasLoaded row is never reloaded.
            bool productDiscountMissing = dgvCart.Columns.Contains("ProductDiscount")
                && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["ProductDiscount"].Value ?? ""));
            // Example: ExtrasLoaded "1" with ProductDiscount "5" skips the query, while
            // ExtrasLoaded "1" with an empty ProductDiscount reloads.
            if (extrasAlreadyLoaded && !productDiscountMissing) return;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 UnitPrice, UnitPrice2, Tax, NoDiscount, Discount, BarCode, UserCode, ProductName, PricePurchase
FROM articulo
WHERE ProductID = @id", conn);

                    cmd.Parameters.AddWithValue("@id", pid);

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            decimal price1 = rd["UnitPrice"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["UnitPrice"]);
                            decimal price2 = rd["UnitPrice2"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["UnitPrice2"]);
                            decimal tax = rd["Tax"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Tax"]);
                            int noDiscount = rd["NoDiscount"] == DBNull.Value ? 0 : Convert.ToInt32(rd["NoDiscount"]);
                            decimal cost = rd["PricePurchase"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PricePurchase"]);
                            // CostPrice is optional in the grid, so it is written only when the
                            // column exists.
                            if (dgvCart.Columns.Contains("CostPrice"))
                            {
                                row.Cells["CostPrice"].Value = cost.ToString("0.00");
                            }

                            // The product discount is clamped to 0 through 100. For example, -5
                            // becomes 0 and 150 becomes 100.
                            decimal productDiscount = rd["Discount"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Discount"]);
                            if (productDiscount < 0m) productDiscount = 0m;
                            if (productDiscount > 100m) productDiscount = 100m;
                            if (dgvCart.Columns.Contains("ProductDiscount"))
                            {
                                row.Cells["ProductDiscount"].Value = FormatDiscountDisplay(productDiscount);
                            }

                            string barcode = (rd["BarCode"] == DBNull.Value) ? "" : Convert.ToString(rd["BarCode"]);

                            string userCode = (rd["UserCode"] == DBNull.Value) ? "" : Convert.ToString(rd["UserCode"]);

                            string pname = (rd["ProductName"] == DBNull.Value) ? "" : Convert.ToString(rd["ProductName"]);

                            // 写回你要求的 3 列
                            row.Cells["Price1"].Value = price1.ToString("0.00");
                            // Price1 and Price2 are stored as two-decimal strings;
                            // ApplyClientToCartRow parses them back with ToDecimal.
                            row.Cells["Price2"].Value = price2.ToString("0.00");
                            row.Cells["NoDiscount"].Value = noDiscount.ToString();

                            // ✅ 已加载标记
                            row.Cells["ExtrasLoaded"].Value = "1";

                            // Tax is written with up to two decimals and no trailing zeros. For
                            // example, 21.00 is written as "21".
                            row.Cells["Tax"].Value = tax.ToString("0.##");
                            // Only a missing or zero discount is filled, so a discount already on
                            // the row stays. NoDiscount=1 forces 0, otherwise the product discount
                            // is used.
                            if (dgvCart.Columns.Contains("Discount") && ToDecimal(row.Cells["Discount"].Value) <= 0m)
                            {
                                if (noDiscount == 1)
                                    row.Cells["Discount"].Value = FormatDiscountDisplay(0m);
                                else
                                    row.Cells["Discount"].Value = FormatDiscountDisplay(productDiscount);
                            }

                            // Barcode and product name are filled only when empty, so values
                            // already on the row are kept.
                            if (row.Cells["Barcode"].Value == null || row.Cells["Barcode"].Value.ToString() == "")
                                row.Cells["Barcode"].Value = barcode;

                            // UserCode is always overwritten, unlike barcode and name. Without an
                            // if-block, only the assignment below is conditional.
                            if (dgvCart.Columns.Contains("UserCode"))

                                row.Cells["UserCode"].Value = userCode;

                            // The code is also copied to the matching cart line object, looked up
                            // by row index; any lookup failure is ignored.
                            try
                            {
                                var line = GetCartLine(row.Index);
                                if (line != null) line.UserCode = userCode;
                            }
                            catch { }

                            if (row.Cells["ProductName"].Value == null || row.Cells["ProductName"].Value.ToString() == "")
                                row.Cells["ProductName"].Value = pname;
                        }
                    }
                }
            }
            catch
            {
                // 不打断收银流程
            }
        }
        /// <summary>
        /// Applies client rules to one grid row: price choice, discount priority and REQ rate. It
        /// works on cell values and does not recalculate totals.
        /// </summary>
        private void ApplyClientToCartRow(DataGridViewRow row)
        {
            if (row == null) return;

            // 选择套餐价（Price1 / Price2）
            // 建议“售价”一律来自 articulo.unitprice（Price1）。
            // Price2（会员价）只有在客户打开 preciovip 时才允许作为“售价”。
            decimal p1 = ToDecimal(row.Cells["Price1"].Value);
            // Cells that are missing or fail to parse come back from ToDecimal and are used as
            // they are. A price of 0 or less is handled below.
            decimal p2 = ToDecimal(row.Cells["Price2"].Value);
            decimal tax = ToDecimal(row.Cells["Tax"].Value);

            // ✅ 关键：preciovip 判断用内存字段 _clientUseVipPrice（与你 LoadClientSettings 读到的 SerSocio 对齐）
            decimal targetPrice = (_clientUseVipPrice && p2 > 0m) ? p2 : p1;

            // 如果 p1 为 0（理论不该发生），兜底用当前价格
            if (targetPrice <= 0m) targetPrice = ToDecimal(row.Cells["Price"].Value);

            // ✅ 已手改过价格/折扣的行：不要让客户规则覆盖（保护你手动改的结果）
            bool priceManualEdited =
                dgvCart.Columns.Contains("PriceManualEdited") &&
                Convert.ToString(row.Cells["PriceManualEdited"].Value ?? "") == "1";


            // Manual-edit flags are read only if their columns exist; otherwise the row counts as
            // not edited.
            bool discountManualEdited =
                dgvCart.Columns.Contains("DiscountManualEdited") &&
                Convert.ToString(row.Cells["DiscountManualEdited"].Value ?? "") == "1";

            // ✅ 价格同理：手改过就跳过
            if (!priceManualEdited)
                row.Cells["Price"].Value = targetPrice.ToString("0.00");

            // 是否开 REQ：客户开“开票需要Req” 并且 预算开Req客户 才会开始计算
            decimal reqRate = (_clientFacturaConIVA && _clientFacturaConREQ)
                ? GetReqRateByIva(tax)
                : 0m;

            // 折扣：NoDiscount=1 强制清空；否则优先客户折扣（>0）
            if (ToInt(row.Cells["NoDiscount"].Value) == 1)
            {
                // NoDiscount also clears the manual-edit flag, so this check wins even over a
                // discount typed by hand.
                row.Cells["Discount"].Value = FormatDiscountDisplay(0m);
                if (dgvCart.Columns.Contains("DiscountManualEdited"))
                    row.Cells["DiscountManualEdited"].Value = "0";
            }
            else
            {
                // ✅ 只有“折扣没被手改过”才允许客户规则 / 商品Article.Discount 覆盖
                if (!discountManualEdited)
                {
                    // Priority when not edited by hand: a positive client rate beats the product
                    // discount. Example: client 10 and product 5 gives 10, while client 0 and
                    // product 5 gives 5.
                    decimal productDiscount = dgvCart.Columns.Contains("ProductDiscount")
                        ? ToDecimal(row.Cells["ProductDiscount"].Value)
                        : 0m;
                    if (_clientDiscountRate > 0m)
                        row.Cells["Discount"].Value = FormatDiscountDisplay(_clientDiscountRate);
                    else
                        row.Cells["Discount"].Value = FormatDiscountDisplay(productDiscount);
                }
            }

            // 写入行（合计由 CalcSummary 用：price*qty - price*qty*discount 的逻辑统一算）
            row.Cells["ReqRate"].Value = reqRate.ToString("0.####");

        }

        /// <summary>
        /// Reapplies client rules and the order discount to every cart line and recalculates each
        /// one. Then it repaints the grid and schedules a temp-cart save.
        /// </summary>
        private void RefreshCartAllByClient()
        {
            foreach (var l in _cartLines)
            {
                ApplyClientToCartLine(l);
                ApplyGlobalDiscountToCartLine(l);
                RecalcCartLine(l);
            }
            try { dgvCart.Invalidate(); } catch { }
            ScheduleSaveCartTemp();
        }

        /// <summary>
        /// Recalculates the cart line behind a grid row and redraws only that line. If no line maps
        /// to the row index, nothing happens.
        /// </summary>
        private void RecalcRow(DataGridViewRow row)
        {
            if (row == null) return;

            var line = GetCartLine(row.Index);

            if (line != null)
            {
                RecalcCartLine(line);
                InvalidateCartLine(line);
                ScheduleSaveCartTemp();
                return;
            }
        }
        #endregion

        /// <summary>
        /// VIP customers with a positive ID skip quantity tiers and buy-X-pay-Y promotions.
        /// </summary>
        private bool ShouldBypassAllPriceRules()
        {
            return (_currentClientId > 0 && _clientUseVipPrice);
        }

        #region ===================== 规则引擎：数量价 + 买A送B =====================

        /// <summary>
        /// Removes every promotion line: lines with ProductID 0 or less whose barcode starts with
        /// the promo prefix. The loop runs backward so RemoveAt does not shift indexes that are
        /// still to be visited.
        /// </summary>
        private void ClearAllPromoRows()
        {
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var l = _cartLines[i];
                if (l.ProductID <= 0)
                {
                    if ((l.Barcode ?? "").StartsWith(PromoBarcodePrefix_BuyXGetY, StringComparison.OrdinalIgnoreCase))
                        _cartLines.RemoveAt(i);
                }
            }
            RefreshCartRowCount(false);
        }

        /// <summary>
        /// Applies quantity-tier prices once per distinct product. The HashSet removes duplicates,
        /// so a product split over several lines is priced on its combined quantity.
        /// </summary>
        private void ApplyQtyPricing_All()
        {
            if (ShouldBypassAllPriceRules())
                return;

            if (_cartLines.Count == 0)
                return;

            var pids = new HashSet<int>();
            foreach (var x in _cartLines)
                if (x.ProductID > 0) pids.Add(x.ProductID);

            foreach (var pid in pids)
                ApplyQtyPricing_ForProduct(pid);
        }

        /// <summary>
        /// Looks up the tier for the product's total quantity, then sets every line of that product
        /// to the price in the matching UnitPrice column. Failed lookups or a zero price change
        /// nothing.
        /// </summary>
        private void ApplyQtyPricing_ForProduct(int productId)
        {
            decimal totalQty = 0m;
            foreach (var l in _cartLines)
            {
                if (l.ProductID == productId)
                    totalQty += l.Qty;
            }
            // Negative line quantities count against the total, so a net total of 0 or less skips
            // the lookup.
            if (totalQty <= 0m) return;

            int priceLevel = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // The highest MinQty reached wins, with ties broken by the higher level.
                    // Example: rules MinQty 6 at level 5 and MinQty 12 at level 6 with a total of
                    // 8 select level 5.
                    string sql = "SELECT TOP 1 PriceLevel FROM dbo.ArticuloQtyPriceRule WHERE ProductID=@id AND IsEnabled=1 AND MinQty <= @qty AND PriceLevel BETWEEN 4 AND 8 ORDER BY MinQty DESC, PriceLevel DESC;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@id", productId);

                    // ✅ 和原逻辑一致：decimal 参数（避免隐式转换差异）
                    cmd.Parameters.AddWithValue("@qty", totalQty);

                    object o = cmd.ExecuteScalar();
                    if (o != null && o != DBNull.Value) priceLevel = Convert.ToInt32(o);
                }
            }
            catch { priceLevel = 0; }

            // Only levels 4 to 8 are accepted, so the column name below is only ever UnitPrice4 to
            // UnitPrice8.
            if (priceLevel < 4 || priceLevel > 8) return;

            decimal targetPrice = 0m;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    string col = "UnitPrice" + priceLevel.ToString();
                    string sql = "SELECT TOP 1 " + col + " FROM dbo.Articulo WHERE ProductID=@id;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@id", productId);

                    object o = cmd.ExecuteScalar();
                    if (o != null && o != DBNull.Value) targetPrice = Convert.ToDecimal(o);
                }
            }
            catch { targetPrice = 0m; }

            if (targetPrice <= 0m) return;

            // Lines with a price edited by hand keep their price but are still recalculated for
            // their current quantity and discount.
            foreach (var l in _cartLines)
            {
                if (l.ProductID == productId)
                {
                    // ✅ 保护：手改过价格的行，不允许数量价规则覆盖
                    if (l.PriceManualEdited == 1)
                    {
                        // 但可以按当前数量/折扣重算一下显示
                        RecalcCartLine(l);
                        continue;
                    }

                    l.Price = targetPrice;
                    RecalcCartLine(l);
                }
            }
        }

        /// <summary>
        /// Runs buy-X-pay-Y for each distinct product in the cart, then removes promo lines whose
        /// product has left the cart. For a VIP customer it only clears all promo lines.
        /// </summary>
        private void ApplyBuyXGetY_All()
        {
            if (ShouldBypassAllPriceRules())
            {
                ClearAllPromoRows();
                return;
            }

            if (_cartLines.Count == 0)
                return;

            var pids = new HashSet<int>();
            foreach (var x in _cartLines)
                if (x.ProductID > 0) pids.Add(x.ProductID);

            foreach (var pid in pids)
                ApplyBuyXGetY_ForProduct(pid);

            CleanupOrphanPromoRows();
        }

        /// <summary>
        /// Keeps at most one negative promo line per product, worth the free units at the base
        /// line's price. Any invalid rule, quantity or price removes that product's promo line.
        /// </summary>
        private void ApplyBuyXGetY_ForProduct(int productId)
        {
            bool enabled = false;
            int buyQty = 0, payQty = 0;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    string sql = "SELECT TOP 1 IsEnabled, BuyQty, PayQty FROM dbo.ArticuloBuyXGetY WHERE ProductID=@id;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@id", productId);

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            enabled = rd["IsEnabled"] != DBNull.Value && Convert.ToBoolean(rd["IsEnabled"]);
                            buyQty = rd["BuyQty"] == DBNull.Value ? 0 : Convert.ToInt32(rd["BuyQty"]);
                            payQty = rd["PayQty"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PayQty"]);
                        }
                    }
                }
            }
            catch { enabled = false; }

            // A rule must give something away: for example, BuyQty 3 with PayQty 2 is valid, while
            // 2 with 2 removes the promo line.
            if (!enabled || buyQty <= 0 || payQty <= 0 || buyQty <= payQty)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            decimal totalQty = 0m;
            VirtualCartLine baseLine = null;
            foreach (var l in _cartLines)
            {
                if (l.ProductID == productId)
                {
                    totalQty += l.Qty;
                    // The first line of the product in cart order supplies the price, tax and name
                    // for the promotion.
                    if (baseLine == null) baseLine = l;
                }
            }

            if (totalQty <= 0m || baseLine == null)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            // Fractional quantities round down. Example: BuyQty 3, PayQty 2 and a total of 7.5
            // give qty 7, 2 sets and 2 free units.
            int qty = (int)Math.Floor(totalQty);
            int setSize = buyQty;
            int perSet = buyQty - payQty;
            int sets = qty / setSize;
            int freeCount = sets * perSet;

            if (freeCount <= 0)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            // The line's current price is used, falling back to Price1. Continuing the example, a
            // unit price of 4.50 gives a discount of 9.00.
            decimal unitPrice = baseLine.Price;
            if (unitPrice <= 0m) unitPrice = baseLine.Price1;
            if (unitPrice <= 0m)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            decimal discountAmount = Math.Round(unitPrice * freeCount, 2, MidpointRounding.AwayFromZero);
            if (discountAmount <= 0m)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            // The barcode links the promo line to its product; CleanupOrphanPromoRows parses the
            // ID back from it.
            string promoBarcode = PromoBarcodePrefix_BuyXGetY + productId.ToString();

            var promoLine = _cartLines.FirstOrDefault(x =>
                string.Equals(x.Barcode, promoBarcode, StringComparison.OrdinalIgnoreCase));

            if (promoLine == null)
            {
                // The promo line is a single unit with a negative price, ProductID 0 and the base
                // line's tax. Its name holds the product name and the BuyQty*PayQty rule.
                promoLine = NewCartLine(
                    0,
                    promoBarcode,
                    string.Format("{0}: {1}  {2}*{3}", Lang.TMulti("promo_cart_001", "Promocion"), baseLine.ProductName, buyQty, payQty),
                    1m,
                    -discountAmount,
                    baseLine.Tax,
                    "");
                // NoDiscount=1 keeps discounts off the negative line, as ApplyClientToCartRow
                // forces 0 for such lines.
                promoLine.NoDiscount = 1;
                promoLine.ExtrasLoaded = 1;
                _cartLines.Add(promoLine);
                RefreshCartRowCount(false);
            }
            else
            {
                // An existing promo line is rewritten in full each pass, so it follows changes in
                // quantity, price and tax.
                promoLine.ProductName = string.Format("{0}: {1}  {2}*{3}", Lang.TMulti("promo_cart_001", "Promocion"), baseLine.ProductName, buyQty, payQty);
                promoLine.Qty = 1m;
                promoLine.Price = -discountAmount;
                promoLine.Price1 = -discountAmount;
                promoLine.Price2 = -discountAmount;
                promoLine.Tax = baseLine.Tax;
                promoLine.Discount = 0m;
                promoLine.NoDiscount = 1;
                promoLine.ExtrasLoaded = 1;
            }

            RecalcCartLine(promoLine);
        }

        /// <summary>
        /// Removes the promo line of one product, matching the barcode exactly, including any
        /// duplicates. The loop runs backward so removals do not skip lines.
        /// </summary>
        private void RemovePromoRowForProduct(int productId)
        {
            string promoBarcode = PromoBarcodePrefix_BuyXGetY + productId.ToString();
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var l = _cartLines[i];
                if (l.ProductID <= 0 && string.Equals(l.Barcode, promoBarcode, StringComparison.OrdinalIgnoreCase))
                    _cartLines.RemoveAt(i);
            }
            RefreshCartRowCount(false);
        }

        /// <summary>
        /// Removes promo lines whose barcode suffix is not an integer or whose product is no longer
        /// in the cart. Example: the prefix plus 42 is removed when no line has ProductID 42.
        /// </summary>
        private void CleanupOrphanPromoRows()
        {
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var l = _cartLines[i];
                if (l.ProductID > 0) continue;

                string bc = l.Barcode ?? "";
                if (!bc.StartsWith(PromoBarcodePrefix_BuyXGetY, StringComparison.OrdinalIgnoreCase))
                    continue;

                string numPart = bc.Substring(PromoBarcodePrefix_BuyXGetY.Length);
                int targetPid;
                if (!int.TryParse(numPart, out targetPid))
                {
                    _cartLines.RemoveAt(i);
                    continue;
                }

                bool exists = _cartLines.Any(x => x.ProductID == targetPid);
                if (!exists)
                    _cartLines.RemoveAt(i);
            }
            RefreshCartRowCount(false);
        }
        #endregion

        /// <summary>
        /// Applies the pricing rules, then recomputes totals from _cartLines and writes them to
        /// fields, labels, the grid and the customer display.
        /// </summary>
        private void CalcSummary()
        {
            // The rule step is skipped while _applyingPromo is already set, and the flag is
            // cleared in finally even on error. The summary below always runs.
            if (!_applyingPromo)
            {
                _applyingPromo = true;
                try
                {
                    // Promotion lines must be updated before the summary so that their negative
                    // amounts are counted in the totals.
                    if (ShouldBypassAllPriceRules())
                    {
                        ClearAllPromoRows();
                    }
                    else
                    {
                        ApplyQtyPricing_All();
                        ApplyBuyXGetY_All();
                    }
                }
                finally
                {
                    _applyingPromo = false;
                }
            }

            // 以下保留原内存计算与 UI 写入逻辑
            var s = SalesCart.Summarize(_cartLines, _clientFacturaConIVA, _clientPrecioConIVA, _clientFacturaConREQ, _orderDiscountRate, GetReqRateByIva);
            // These fields hold the totals that quote printing and other handlers read later.
            _subtotalNet = s.SubtotalNet;
            _taxTotal = s.TaxTotal;
            _reqTotal = s.ReqTotal;
            _total = s.Total;
            _orderDiscountAmount = s.OrderDiscountAmount;

            // The REQ row is shown only when REQ invoicing is on and the REQ total is positive.
            bool showReqRow = (_clientFacturaConIVA && _clientFacturaConREQ && _reqTotal > 0m);
            SalesCart.ShowTotals(s, showReqRow, lblProductCountValue, lblSubtotal, lblTax, lblReq, _lblReqName, lblTotal, _totalsLayout, 25f);

            try { dgvCart.Invalidate(); } catch { }

            // Customer display errors are ignored so they do not block the summary.
            try
            {
                CustomerDisplay_UpdateFromCart();
            }
            catch { }
            try { txtBarcodeInput.Focus(); } catch { }
        }

        private void UpdateSecondScreenCart()
        {
        }

        /// <summary>
        /// Shows the last order's summary text, or a grey placeholder when the text is empty. Any
        /// failure leaves the label as it was.
        /// </summary>
        private void RefreshLastOrderSummaryLabel()
        {
            try
            {
                if (lblLastOrderInfo == null) return;
                string text = ReceiptPrintService.GetLastOrderSummaryText(_connStr);
                if (string.IsNullOrEmpty(text))
                {

                    lblLastOrderInfo.Text = Lang.TMulti("kb_auto_052", "上一单：--");
                    lblLastOrderInfo.ForeColor = Color.FromArgb(142, 142, 147);
                }
                else
                {
                    lblLastOrderInfo.Text = text;
                    lblLastOrderInfo.ForeColor = _darkColor;
                }
            }
            catch
            {
                // 显示失败不影响主流程，静默忽略
            }
        }

        /// <summary>
        /// Opens the cash drawer on demand, without any sale, and logs the action.
        /// </summary>
        private void BtnOpenDrawer_Click(object sender, EventArgs e)
        {
            // 手动直接开钱箱，不走“正常结账必须成功”的逻辑（预算不该开钱箱）
            ReceiptPrintService.OpenCashDrawer();
            LogSensitiveCartOperation("CASHDRAWER_OPEN", "手动开钱箱", "手动直接打开钱箱");
            txtBarcodeInput.Focus();
        }

        // ✅ Budget / 报价：只打印，不写库，不扣库存，不走收款窗口
        private void BtnPrintQuote_Click(object sender, EventArgs e)
        {
            // Stops without printing if the user lacks the quote-print permission.
            if (!RequirePerm(CurrentUser.Perm_QuotePrint, Lang.TMulti("kb_auto_053", "打印报价单"))) return;

            // 先让所有折扣/自定义折扣规则最新
            RequestRecalc();



            // An empty cart shows a notice and returns, so no quote is printed or logged.
            if (_cartLines.Count == 0)
            {

                MessageBox.Show(Lang.TMulti("kb_auto_054", "购物车为空，无法生成预算单！"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBarcodeInput.Focus();

                return;

            }

            // An empty user name falls back to a localized default label.
            string cashierName = string.IsNullOrEmpty(_fullName) ? Lang.TMulti("kb_auto_013", "管理员") : _fullName;

            // 保持参数完全一致：打印预算单不要改业务逻辑
            ReceiptPrintService.PrintQuoteReceipt(
                _connStr,
                dgvCart,
                _subtotalNet,
                _taxTotal,
                _total,
                cashierName,
                _orderDiscountRate,
                _orderDiscountAmount, _currentClientId
                
            );

            // The log entry is written after the print call returns.
            LogSensitiveCartOperation("BUDGET_PRINT", "打印预算单", "打印预算单 / Proforma");
            // The SMS attempt runs last, and its errors are ignored so the quote flow still ends
            // by refocusing the barcode box.
            try
            {
                TrySendBudgetPrintSms_Keyboard(cashierName);
            }
            catch { }
            txtBarcodeInput.Focus();
        }
    }
}
