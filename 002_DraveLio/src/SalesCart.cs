/*
 * Cart logic shared by two sales screens. Summarize turns a list of VirtualCartLine objects into
 * totals and writes each line's REQ rate, REQ amount and total back onto it, and ShowTotals puts
 * that Summary on screen. SaveHold, PickHold, LoadHold and DeleteHold move a cart into and out of
 * the HoldHeader and HoldDetail tables. SaveCartTemp and LoadCartTemp keep a copy in CartTemp.xml
 * beside the executable, so a restart can restore the cart. Most database reads go through Query,
 * which opens a new connection for each call, and the static _manager field is the only state kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DraveLio
{
    /// <summary>
    /// 两个销售界面（FormMain 触屏 / FormMainKeyboard 键盘）共用的购物车逻辑：
    /// 合计、挂单/取单/删单（HoldHeader + HoldDetail）、购物车暂存文件、商品查找、客显、敏感操作日志。
    /// </summary>
    public static class SalesCart
    {
        /// <summary>
        /// Result of Summarize. LineBase and LineTax are indexed like the input lines, so SaveHold
        /// can pair s.LineBase[i] with lines[i]. LinesTotal is the amount after product discounts,
        /// while SubtotalNet is the tax base.
        /// </summary>
        internal sealed class Summary
        {
            public decimal SubtotalNet, TaxTotal, ReqTotal, Total, LinesTotal, OrderDiscountAmount;
            public int ProductCount;
            /// <summary>
            /// LineBase holds each line's base rounded to 2 decimals, while SubtotalNet adds up the
            /// unrounded 4-decimal bases, so the sum of LineBase can differ from SubtotalNet by a
            /// cent or two.
            /// </summary>
            public decimal[] LineBase, LineTax;
        }

        /// <summary>
        /// Rebuilds every total from the lines and writes ReqRate, LineaReq and Total back onto
        /// each line.
        /// </summary>
        internal static Summary Summarize(List<VirtualCartLine> lines, bool facturaConIva, bool precioConIva, bool facturaConReq,
            decimal orderDiscountRate, Func<decimal, decimal> reqRateByIva)
        {
            // Both arrays are sized to the line count before the loop, and i advances only after
            // LineTax is written, so index i always matches the i-th line.
            var s = new Summary { LineBase = new decimal[lines.Count], LineTax = new decimal[lines.Count] };
            // Only lines that accept discounts add to eligibleTotal, and the order discount is
            // taken from it rather than from LinesTotal.
            decimal eligibleTotal = 0m;
            int i = 0;
            foreach (var l in lines)
            {
                decimal qty = l.Qty;
                decimal unitPrice = l.Price;

                // 商品折扣
                decimal productDiscPct = l.Discount;

                // Tax
                decimal tax = l.Tax;

                // NoDiscount only zeroes the discount used in this calculation; l.Discount itself
                // keeps its value.
                if (l.NoDiscount == 1)
                    productDiscPct = 0m;

                // Example: qty 3 at 1.99 gives 5.97; a 10% discount is 0.597, rounded to 0.60;
                // lineTotal is 5.37.
                decimal lineSubTotal = Math.Round(qty * unitPrice, 2, MidpointRounding.AwayFromZero);

                // line discount
                decimal lineDiscount = Math.Round(lineSubTotal * productDiscPct / 100m, 2, MidpointRounding.AwayFromZero);

                // line total after product discount (still gross)

                decimal lineTotal = Math.Round(lineSubTotal - lineDiscount, 2, MidpointRounding.AwayFromZero);

                // LinesTotal includes lines marked NoDiscount; eligibleTotal below does not.
                s.LinesTotal += lineTotal;

                if (l.NoDiscount != 1)
                    eligibleTotal += lineTotal;

                // --- count products for display（整数件数，只影响界面，不影响金额）---
                int qInt;
                // 把小数数量先转成 0 位字符串，再用 Parse 安全转回 int
                if (!int.TryParse(qty.ToString("0"), out qInt))
                {
                    // ToString("0") rounds the quantity to whole units, so 1.5 counts as 2 and 0.4
                    // as 0. TryParse fails only when the rounded value is outside the int range,
                    // and such a line then counts as 0.
                    qInt = 0;
                }
                s.ProductCount += qInt;

                // 是否启用税/Req
                bool hasTax = (facturaConIva && tax > 0m);
                // REQ does not need tax > 0, so a 0% IVA line still gets a REQ rate when invoicing
                // with REQ.
                bool hasReq = (facturaConIva && facturaConReq);

                decimal reqRate = 0m;
                // The line's own ReqRate is used first; only a zero or negative rate falls back to
                // the rate derived from the IVA percentage.
                if (hasReq)
                {
                    reqRate = l.ReqRate;
                    if (reqRate <= 0m)
                        reqRate = reqRateByIva(tax);
                }
                bool hasPriceWithIva = (facturaConIva && precioConIva);

                decimal base1 = lineTotal; // 输出基数：税后 or 税前
                if (hasPriceWithIva && hasTax)
                {
                    // The price already includes IVA, so the tax is taken back out. Example: 12.10
                    // at 21% gives 12.10 / 1.21 = 10.0000, and taxAmt below is 2.10. The base
                    // keeps 4 decimals so that rounding happens once, on the totals.
                    base1 = Math.Round(lineTotal / (1m + (tax / 100m)), 4, MidpointRounding.AwayFromZero);
                }

                // In both price modes, tax is computed on base1, the amount before IVA.
                decimal taxAmt = hasTax
                    ? Math.Round(base1 * tax / 100m, 2, MidpointRounding.AwayFromZero)
                    : 0m;

                // REQ uses the same base as IVA. Example: a base of 10.00 at 5.2% gives 0.52.
                decimal reqAmt = hasReq
                    ? Math.Round(base1 * reqRate / 100m, 2, MidpointRounding.AwayFromZero)
                    : 0m;

                s.SubtotalNet += base1;
                s.TaxTotal += taxAmt;
                s.ReqTotal += reqAmt;
                s.LineBase[i] = Math.Round(base1, 2, MidpointRounding.AwayFromZero);
                s.LineTax[i++] = taxAmt;

                // These writes change the caller's lines. SaveHold later stores ReqRate, LineaReq
                // and Total from them. Total is the line after its product discount, before the
                // order discount and without tax.
                l.ReqRate = reqRate;
                l.LineaReq = reqAmt;
                l.Total = lineTotal;
            }

            // Totals are rounded once, after all lines are added.
            s.SubtotalNet = Math.Round(s.SubtotalNet, 2, MidpointRounding.AwayFromZero);
            s.TaxTotal = Math.Round(s.TaxTotal, 2, MidpointRounding.AwayFromZero);
            s.ReqTotal = Math.Round(s.ReqTotal, 2, MidpointRounding.AwayFromZero);

            s.LinesTotal = Math.Round(s.LinesTotal, 2, MidpointRounding.AwayFromZero);
            eligibleTotal = Math.Round(eligibleTotal, 2, MidpointRounding.AwayFromZero);

            // A zero or negative rate, or no eligible amount, leaves OrderDiscountAmount at 0.
            if (orderDiscountRate > 0m && eligibleTotal > 0m)
            {
                s.OrderDiscountAmount = Math.Round(eligibleTotal * orderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero);
            }

            // 打勾单价含IVA：不再把税加到 Total
            decimal taxAdd = (facturaConIva && precioConIva) ? 0m : s.TaxTotal;
            // When REQ is enabled it is always added on top, even when prices include IVA, because
            // only IVA is inside the price.
            decimal reqAdd = (facturaConIva && facturaConReq) ? s.ReqTotal : 0m;

            // Tax and REQ were computed per line before the order discount, so the discount does
            // not reduce them. Example: one 100.00 line at 21% IVA, prices without IVA, and a 10%
            // order discount give 100 − 10 + 21 = 111.00.
            s.Total = Math.Round(s.LinesTotal - s.OrderDiscountAmount + taxAdd + reqAdd, 2, MidpointRounding.AwayFromZero);
            return s;
        }

        /// <summary>
        /// Writes the totals into the labels held in the Tag of lblSubtotal, lblTax, lblReq and
        /// lblTotal. Row 3 of the totals layout is the REQ row; a height of 0 collapses it.
        /// </summary>
        internal static void ShowTotals(Summary s, bool showReqRow, Label count, Label subtotal, Label tax, Label req, Label reqName,
            Label total, TableLayoutPanel layout, float reqRowHeight)
        {
            // The subtotal label shows LinesTotal, the amount after product discounts, not the tax
            // base SubtotalNet.
            count.Text = s.ProductCount.ToString();
            ((Label)subtotal.Tag).Text = s.LinesTotal.ToString("0.00");
            ((Label)tax.Tag).Text = s.TaxTotal.ToString("0.00");
            reqName.Visible = showReqRow;
            ((Label)req.Tag).Visible = showReqRow;
            if (showReqRow) ((Label)req.Tag).Text = s.ReqTotal.ToString("0.00");
            // The layout must have at least four rows. Row 3 keeps the given height when REQ is
            // shown and shrinks to 0 otherwise.
            layout.RowStyles[3].Height = showReqRow ? reqRowHeight : 0f;
            ((Label)total.Tag).Text = s.Total.ToString("0.00");
        }

        /// <summary>
        /// Uses the same rounding as one line in Summarize, so a single line's amount before and
        /// after a change can be worked out without rebuilding the cart. Example: 2 × 4.99 = 9.98;
        /// 15% is 1.497, rounded to 1.50; the result is 8.48.
        /// </summary>
        internal static decimal CalcSensitiveLineTotal(decimal qty, decimal price, decimal discount)
        {
            decimal gross = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
            return Math.Round(gross - Math.Round(gross * discount / 100m, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
        }

        internal static void SelectRow(DataGridView dgv, int index)
        {
            // Selection is best effort: any exception is swallowed and the grid keeps its previous
            // state.
            try
            {
                if (dgv == null || dgv.RowCount == 0) return;
                // The index is clamped into range. Example: index 10 on a 3-row grid selects row
                // 2, and −1 selects row 0.
                index = Math.Max(0, Math.Min(index, dgv.RowCount - 1));
                dgv.ClearSelection();
                dgv.Rows[index].Selected = true;
                // The current cell goes on ProductName when that column exists, otherwise on the
                // first visible column.
                DataGridViewColumn col = dgv.Columns.Contains("ProductName") ? dgv.Columns["ProductName"] : dgv.Columns.Cast<DataGridViewColumn>().First(c => c.Visible);
                dgv.CurrentCell = dgv.Rows[index].Cells[col.Index];
            }
            catch { }
        }

        // ===================== 商品 =====================

        /// <summary>按条码 / UserCode / MultiCode 精确查找在售商品。</summary>
        internal static DataTable FindProducts(string connStr, string code)
        {
            // MultiCode is a list separated by ';'. Wrapping both sides in ';' makes LIKE match
            // whole codes only: "A1;B2" becomes ";A1;B2;", which matches "B2" but not "B". Several
            // products can match one code, hence the ordering.
            return Query(connStr, @"
SELECT ProductID, BarCode, ProductName, UnitPrice, Tax, UserCode, CategoryID
FROM articulo
WHERE Discontinued = 0
  AND (BarCode = @c OR UserCode = @c
       OR (MultiCode IS NOT NULL AND (';' + MultiCode + ';') LIKE '%;' + @c + ';%'))
ORDER BY ProductID", p => p.AddWithValue("@c", code));
        }

        /// <summary>The first product with this code, or null.</summary>
        internal static DataRow FindProductByCode(string connStr, string code)
        {
            // When several products share a code, the lowest ProductID wins.
            var dt = FindProducts(connStr, code);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// The line a new unit of this product joins: same product and barcode, no manual price or
        /// discount, no condiments. Null when there is none (or for a temporary product).
        /// </summary>
        internal static VirtualCartLine FindMergeLine(List<VirtualCartLine> lines, int productId, string barcode)
        {
            // Temporary and promo lines have no positive ProductID, so they always start a new
            // line.
            if (productId <= 0) return null;
            // Barcodes are compared without regard to case, with null treated as "".
            return lines.FirstOrDefault(l => l.ProductID == productId
                && string.Equals(l.Barcode ?? "", barcode ?? "", StringComparison.OrdinalIgnoreCase)
                && l.PriceManualEdited != 1 && l.DiscountManualEdited != 1 && string.IsNullOrEmpty(l.CondimentText));
        }

        /// <summary>Product extras are read from the database once per line (ExtrasLoaded).</summary>
        internal static void LoadLineExtras(string connStr, VirtualCartLine line)
        {
            // Each line is read at most once; callers can call this freely before using Price1,
            // Price2 or the ticket fields.
            if (line.ExtrasLoaded != 0) return;
            try
            {
                using (var cn = new SqlConnection(connStr))
                {
                    cn.Open();
                    // ISNULL gives every column a default, so the Convert calls below never see
                    // DBNull. The line's current Price and Discount are not touched, only the
                    // separate Price1, Price2 and ProductDiscount.
                    using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(UnitPrice,0), ISNULL(UnitPrice2,0), ISNULL(NoDiscount,0), ISNULL(Discount,0), ISNULL(Tax,0), ISNULL(PricePurchase,0), ISNULL(TicketType,0), ISNULL(TicketParam,0), ISNULL(IsTicket,0), ISNULL(UserCode,'') FROM dbo.Articulo WHERE ProductID=@pid", cn))
                    {
                        cmd.Parameters.AddWithValue("@pid", line.ProductID);
                        using (var rd = cmd.ExecuteReader())
                        {
                            if (rd.Read())
                            {
                                line.Price1 = Convert.ToDecimal(rd.GetValue(0));
                                line.Price2 = Convert.ToDecimal(rd.GetValue(1));
                                line.NoDiscount = Convert.ToInt32(rd.GetValue(2));
                                line.ProductDiscount = Convert.ToDecimal(rd.GetValue(3));
                                line.Tax = Convert.ToDecimal(rd.GetValue(4));
                                line.CostPrice = Convert.ToDecimal(rd.GetValue(5));
                                line.TicketType = Convert.ToInt32(rd.GetValue(6));
                                line.TicketParam = Convert.ToInt32(rd.GetValue(7));
                                line.IsTicket = Convert.ToInt32(rd.GetValue(8));
                                line.UserCode = Convert.ToString(rd.GetValue(9) ?? "");
                            }
                        }
                    }
                }
            }
            catch { }
            // The flag is set even when the query fails or finds no row, so there is no retry and
            // the line keeps its earlier values.
            line.ExtrasLoaded = 1;
        }

        /// <summary>
        /// A price typed into the barcode box, with a decimal point ("3.50" or "3,50"), is a
        /// temporary product at that price.
        /// </summary>
        internal static bool TryParseTemporaryPrice(string text, out decimal price)
        {
            // On a false return, price is 0.
            price = 0m;
            text = (text ?? "").Trim();
            // Without a separator, "350" returns false and stays a barcode. A comma becomes a dot
            // before parsing with invariant culture, so "3,50" gives 3.50, "1.234,50" fails, and a
            // leading minus sign is accepted.
            return (text.Contains(".") || text.Contains(","))
                && decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price);
        }

        internal static string ClientName(string connStr, int clientId)
        {
            // Returns "" when the client does not exist.
            var dt = Query(connStr, "SELECT TOP 1 NombreES FROM Clients WHERE ClientID=@id", p => p.AddWithValue("@id", clientId));
            return dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) : "";
        }

        // ===================== 挂单 / 取单 / 删单 =====================

        /// <summary>
        /// Writes the cart as an open hold (Status 0) in one transaction. A cart that came from a
        /// hold (holdId &gt; 0) replaces that hold's lines instead of creating a second one.
        /// Promo rows are not stored; the price rules rebuild them on retrieve. Returns the HoldID.
        /// </summary>
        internal static int SaveHold(string connStr, int holdId, string holdNo, int userId, int clientId, List<VirtualCartLine> lines, Summary s, decimal orderDiscountRate)
        {
            // Everything below runs on one connection and transaction. If anything throws before
            // Commit, the transaction is disposed without being committed and is rolled back, so a
            // hold is never left half written.
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    // Every statement goes through this helper, so each one is bound to the same
                    // transaction.
                    Action<string, Action<SqlParameterCollection>> exec = (sql, fill) =>
                    {
                        using (var cmd = new SqlCommand(sql, conn, tx)) { fill(cmd.Parameters); cmd.ExecuteNonQuery(); }
                    };
                    // One parameter set is shared by the UPDATE and the INSERT. The UPDATE does
                    // not use @no, so an existing hold keeps its HoldNo.
                    Action<SqlParameterCollection> header = p =>
                    {
                        p.AddWithValue("@h", holdId); p.AddWithValue("@no", holdNo); p.AddWithValue("@u", userId);
                        p.AddWithValue("@sub", s.SubtotalNet); p.AddWithValue("@dr", orderDiscountRate); p.AddWithValue("@da", s.OrderDiscountAmount);
                        p.AddWithValue("@tax", s.TaxTotal); p.AddWithValue("@tot", s.Total); p.AddWithValue("@req", s.ReqTotal);
                        // A client ID of 0 or less is stored as NULL.
                        p.Add("@c", SqlDbType.Int).Value = clientId > 0 ? (object)clientId : DBNull.Value;
                    };
                    if (holdId > 0)
                    {
                        // Saving an existing hold again resets its time to now and its Status to
                        // open.
                        exec(@"UPDATE HoldHeader SET UserID=@u, HoldDateTime=GETDATE(), Subtotal=@sub, DiscountRate=@dr, DiscountAmount=@da,
TaxTotal=@tax, GrandTotal=@tot, REQtotal=@req, ClientID=@c, Status=0 WHERE HoldID=@h", header);
                        // The old detail rows are removed and all lines are written again below.
                        exec("DELETE FROM HoldDetail WHERE HoldID=@h", p => p.AddWithValue("@h", holdId));
                    }
                    else
                    {
                        // SCOPE_IDENTITY in the same batch returns the HoldID just created, which
                        // the detail rows need.
                        using (var cmd = new SqlCommand(@"INSERT INTO HoldHeader (HoldNo, UserID, HoldDateTime, Subtotal, DiscountRate, DiscountAmount, TaxTotal, GrandTotal, REQtotal, Status, ClientID)
VALUES (@no, @u, GETDATE(), @sub, @dr, @da, @tax, @tot, @req, 0, @c); SELECT CAST(SCOPE_IDENTITY() AS int);", conn, tx))
                        {
                            header(cmd.Parameters);
                            holdId = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }

                    // orderNo counts only the rows actually stored, so OrderNo stays consecutive
                    // when promo rows are skipped, while i still indexes LineBase and LineTax.
                    int orderNo = 0;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        var l = lines[i];
                        // Promo rows have no product and a known barcode prefix; both conditions
                        // must hold for a row to be skipped.
                        if (l.ProductID <= 0 && (l.Barcode ?? "").StartsWith(FormMainKeyboard.PromoBarcodePrefix_BuyXGetY, StringComparison.OrdinalIgnoreCase)) continue;
                        exec(@"INSERT INTO HoldDetail (HoldID, OrderNo, ProductID, ProductName, Qty, UnitPrice, DiscountRate, TaxRate, ReqRate, LineaReq,
LineSubtotal, LineTax, LineTotal, CostPrice, CondimentText, ordertime)
VALUES (@h, @o, @p, @n, @q, @up, @d, @t, @rr, @lr, @ls, @lt, @tot, @cp, @ct, GETDATE())", p =>
                        {
                            p.AddWithValue("@h", holdId); p.AddWithValue("@o", ++orderNo); p.AddWithValue("@p", l.ProductID);
                            p.AddWithValue("@n", l.ProductName ?? ""); p.AddWithValue("@q", l.Qty); p.AddWithValue("@up", l.Price);
                            // A NoDiscount line is stored with a 0 discount, matching what
                            // Summarize applied.
                            p.AddWithValue("@d", l.NoDiscount == 1 ? 0m : l.Discount); p.AddWithValue("@t", l.Tax); p.AddWithValue("@rr", l.ReqRate);
                            // LineSubtotal receives the line's tax base and LineTax its tax, so s
                            // must come from Summarize over these same lines in this same order.
                            p.AddWithValue("@lr", l.LineaReq); p.AddWithValue("@ls", s.LineBase[i]); p.AddWithValue("@lt", s.LineTax[i]);
                            p.AddWithValue("@tot", l.Total); p.AddWithValue("@cp", l.CostPrice); p.AddWithValue("@ct", l.CondimentText ?? "");
                        });
                    }
                    tx.Commit();
                    return holdId;
                }
            }
        }

        /// <summary>
        /// Lists the open holds (Status 0, not a table order) and lets the cashier pick one.
        /// Returns the HoldID, or 0 when none was picked.
        /// </summary>
        internal static int PickHold(IWin32Window owner, string connStr)
        {
            // Only open holds not tied to a desk (DeskID 0) are listed, newest first.
            DataTable dt = Query(connStr, @"
SELECT H.HoldID, H.HoldNo, H.HoldDateTime, ISNULL(C.NombreES,'') AS Cliente, H.GrandTotal
FROM HoldHeader H LEFT JOIN Clients C ON C.ClientID = H.ClientID
WHERE ISNULL(H.Status,0) = 0 AND ISNULL(H.DeskID,0) = 0
ORDER BY H.HoldID DESC", p => { });
            // With nothing to pick, the cashier sees a message and the method returns 0 without
            // opening the dialog.
            if (dt.Rows.Count == 0)
            {
                MessageBox.Show(owner, Lang.TMulti("hold.none", "没有挂单。"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            using (var f = new KeyForm
            {
                Text = Lang.TMulti("hold.pick_title", "取单"),
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(620, 380),
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Font = new Font("Segoe UI", 11f)
            })
            {
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    DataSource = dt,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                var ok = new Button { Text = Lang.TMulti("common.ok", "确定"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 44 };
                f.Controls.Add(grid);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                // HoldID stays in the bound data for the return value but is hidden from view.
                f.Shown += (s, e) => { if (grid.Columns.Contains("HoldID")) grid.Columns["HoldID"].Visible = false; grid.Focus(); };
                // Double-clicking the header row (RowIndex −1) does nothing.
                grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) f.DialogResult = DialogResult.OK; };
                // Enter inside the grid would only move down a row; it confirms the pick instead.
                f.OnKey = k =>
                {
                    if (k == Keys.Enter) f.DialogResult = DialogResult.OK;
                    else if (k == Keys.Escape) f.DialogResult = DialogResult.Cancel;
                    else return false;
                    return true;
                };
                // Cancel, closing the window, or having no current row all return 0.
                if (f.ShowDialog(owner) != DialogResult.OK || grid.CurrentRow == null) return 0;
                // The ID is read from the bound DataRowView, so hiding or reordering columns does
                // not affect it.
                return Convert.ToInt32(((DataRowView)grid.CurrentRow.DataBoundItem)["HoldID"]);
            }
        }

        /// <summary>
        /// Reads a hold back as cart lines (barcode and UserCode from the product), with its client
        /// and order discount rate.
        /// </summary>
        internal static List<VirtualCartLine> LoadHold(string connStr, int holdId, out int clientId, out decimal orderDiscountRate)
        {
            // When the header is missing, client and rate fall back to 0, and the detail rows are
            // still read.
            DataTable h = Query(connStr, "SELECT ISNULL(ClientID,0), ISNULL(DiscountRate,0) FROM HoldHeader WHERE HoldID=@h", p => p.AddWithValue("@h", holdId));
            clientId = h.Rows.Count > 0 ? Convert.ToInt32(h.Rows[0][0]) : 0;
            orderDiscountRate = h.Rows.Count > 0 ? Convert.ToDecimal(h.Rows[0][1]) : 0m;
            var lines = new List<VirtualCartLine>();
            // Rows with a ReturnTime are left out. The LEFT JOIN yields empty BarCode and UserCode
            // when the product no longer exists.
            foreach (DataRow r in Query(connStr, @"
SELECT ISNULL(D.ProductID,0) AS ProductID, ISNULL(A.BarCode,'') AS BarCode, ISNULL(A.UserCode,'') AS UserCode, ISNULL(D.ProductName,'') AS ProductName,
       ISNULL(D.Qty,0) AS Qty, ISNULL(D.UnitPrice,0) AS UnitPrice, ISNULL(D.DiscountRate,0) AS DiscountRate, ISNULL(D.TaxRate,0) AS TaxRate,
       ISNULL(D.CostPrice,0) AS CostPrice, ISNULL(D.CondimentText,'') AS CondimentText
FROM HoldDetail D LEFT JOIN articulo A ON A.ProductID = D.ProductID
WHERE D.HoldID = @h AND D.ReturnTime IS NULL
ORDER BY D.OrderNo, D.HoldDetailID", p => p.AddWithValue("@h", holdId)).Rows)
            {
                decimal price = Convert.ToDecimal(r["UnitPrice"]);
                var l = FormMainKeyboard.NewCartLine(Convert.ToInt32(r["ProductID"]), Convert.ToString(r["BarCode"]), Convert.ToString(r["ProductName"]),
                    Convert.ToDecimal(r["Qty"]), price, Convert.ToDecimal(r["TaxRate"]), Convert.ToString(r["UserCode"]));
                l.Discount = Convert.ToDecimal(r["DiscountRate"]);
                l.CostPrice = Convert.ToDecimal(r["CostPrice"]);
                l.CondimentText = Convert.ToString(r["CondimentText"]);
                // The held price and discount are what the cashier had; the client rules keep them.
                l.PriceManualEdited = 1;
                l.DiscountManualEdited = 1;
                // Temporary products have no articulo row to load.
                if (l.ProductID <= 0) l.ExtrasLoaded = 1;
                lines.Add(l);
            }
            return lines;
        }

        internal static void DeleteHold(string connStr, int holdId)
        {
            // IDs of 0 or less are ignored, so calling this for a cart that never came from a hold
            // is harmless.
            if (holdId <= 0) return;
            // Detail rows are deleted before their header. Query returns an empty table here,
            // which is ignored.
            Query(connStr, "DELETE FROM HoldDetail WHERE HoldID=@h; DELETE FROM HoldHeader WHERE HoldID=@h;", p => p.AddWithValue("@h", holdId));
        }

        // ===================== 购物车暂存（重启后恢复） =====================

        public class CartTemp
        {
            /// <summary>
            /// XmlSerializer writes these public fields to CartTemp.xml, so the class needs public
            /// members and a parameterless constructor.
            /// </summary>
            public int ClientId;
            public string ClientName;
            /// <summary>
            /// Keeps the restored cart linked to its hold, so the next SaveHold updates that hold
            /// instead of creating a new one.
            /// </summary>
            public int HoldId;
            public decimal OrderDiscountRate;
            public List<VirtualCartLine> Lines = new List<VirtualCartLine>();
        }

        /// <summary>
        /// The file lives in the application's base directory.
        /// </summary>
        private static string CartTempPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CartTemp.xml");

        /// <summary>An empty cart removes the file, so the next start opens with an empty cart.</summary>
        internal static void SaveCartTemp(CartTemp t)
        {
            // Any file error is ignored; the cart on screen is unaffected.
            try
            {
                // A cart with no lines that is still linked to a hold is saved, so the hold link
                // survives a restart.
                if (t.Lines.Count == 0 && t.HoldId <= 0) { File.Delete(CartTempPath); return; }
                // Writing to a .tmp file first leaves the previous CartTemp.xml intact if
                // serialization fails partway.
                string tmp = CartTempPath + ".tmp";
                using (var fs = File.Create(tmp)) new XmlSerializer(typeof(CartTemp)).Serialize(fs, t);
                File.Copy(tmp, CartTempPath, true);
                File.Delete(tmp);
            }
            catch { }
        }

        internal static CartTemp LoadCartTemp()
        {
            try
            {
                // A null return means there is nothing to restore.
                if (!File.Exists(CartTempPath)) return null;
                // An unreadable or malformed file also yields null through the catch.
                using (var fs = File.OpenRead(CartTempPath)) return (CartTemp)new XmlSerializer(typeof(CartTemp)).Deserialize(fs);
            }
            catch { return null; }
        }

        /// <summary>One-shot timer: every call restarts it, so a burst of changes saves once.</summary>
        internal static Timer Debounce(Timer timer, int ms, Action action)
        {
            // The timer is created on the first call only; the caller must store the returned
            // timer and pass it back each time.
            if (timer == null)
            {
                timer = new Timer { Interval = ms };
                var t = timer;
                // The timer stops before the action runs, so each burst fires once, and exceptions
                // from the action are swallowed.
                t.Tick += (s, e) => { t.Stop(); try { action(); } catch { } };
            }
            timer.Stop();
            // Restarting pushes the tick back. Example: with ms 500 and calls at 0, 200 and 400
            // ms, the action runs once, at about 900 ms.
            timer.Start();
            return timer;
        }

        // ===================== 其他共用 =====================

        private static FormManager _manager;

        /// <summary>F1：维护界面，只开一个；再按一次把已开的窗口提到前面。</summary>
        internal static void OpenManager(string connStr, int userId, string fullName, string role)
        {
            // Without maintenance permission the user only sees a warning.
            if (!CurrentUser.Perm_Maintenance)
            {
                MessageBox.Show(Lang.TMulti("main_096", "没有维护权限。"), Lang.TMulti("main_041", "权限不足"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A window that is still alive is restored and brought forward instead of opening a
            // second one.
            if (_manager != null && !_manager.IsDisposed)
            {
                if (_manager.WindowState == FormWindowState.Minimized) _manager.WindowState = FormWindowState.Normal;
                _manager.Show();
                _manager.BringToFront();
                _manager.Activate();
                return;
            }
            _manager = new FormManager(connStr, userId, fullName, role) { StartPosition = FormStartPosition.CenterScreen };
            // Clearing the field on close lets the next call create a new window.
            _manager.FormClosed += (s, e) => { try { _manager.Dispose(); } catch { } _manager = null; };
            _manager.Show();
        }

        /// <summary>
        /// Only the value 1 turns the display on; a missing setting counts as 0.
        /// </summary>
        internal static bool IsCustomerDisplayEnabled() => LocalSettings.GetInt("CUSTOMER_DISPLAY", "Enabled", 0) == 1;

        /// <summary>Opens the CD5220 pole display on [CUSTOMER_DISPLAY] COM when it is enabled.</summary>
        internal static CustomerDisplay_CD5220 OpenCustomerDisplay()
        {
            // A null return means no display. UpdateCustomerDisplay accepts null and does nothing
            // with it.
            if (!IsCustomerDisplayEnabled()) return null;
            try
            {
                // Any failure while opening the port or showing the welcome text also returns
                // null.
                var cd = new CustomerDisplay_CD5220(ComPort("CUSTOMER_DISPLAY"));
                cd.Open();
                cd.ShowWelcome();
                return cd;
            }
            catch { return null; }
        }

        /// <summary>
        /// [section] COM as FormLocalSettings saves it, a port number (3 gives "COM3", 0 none); a
        /// full port name (/dev/ttyUSB0) is used as it is.
        /// </summary>
        internal static string ComPort(string section)
        {
            string com = LocalSettings.Get(section, "COM", "").Trim();
            int n;
            // "3" gives "COM3"; "0" or "-1" gives "" (no port); a non-numeric name such as "COM4"
            // is returned unchanged; an empty setting gives "".
            return int.TryParse(com, out n) ? (n > 0 ? "COM" + n : "") : com;
        }

        /// <summary>Line 1: the last line's name and price; line 2: the amount to pay.</summary>
        internal static void UpdateCustomerDisplay(CustomerDisplay_CD5220 cd, List<VirtualCartLine> lines, decimal total)
        {
            if (cd == null || !cd.IsOpen) return;
            // An empty cart goes back to the welcome text.
            if (lines.Count == 0) { cd.ShowWelcome(); return; }
            // Shows the last line in the list.
            var l = lines[lines.Count - 1];
            cd.ShowLines((l.ProductName ?? "") + " " + l.Price.ToString("0.00"), "TOTAL " + total.ToString("0.00"));
        }

        internal static void LogCart(string connStr, int userId, string userName, int clientId, string type, string title, string remark, decimal cartTotal)
        {
            // A client ID of 0 or less is logged as null.
            SensitiveOperationLogger.Log(connStr, type, title, userId: userId, userName: userName, clientId: clientId > 0 ? clientId : (int?)null,
                cartTotal: cartTotal, remark: remark);
        }

        internal static void LogLine(string connStr, int userId, string userName, int clientId, string type, string title, VirtualCartLine line,
            string oldValue, string newValue, decimal before, decimal after, string remark, decimal cartTotal)
        {
            // The line may be null, which leaves every product field null. differenceAmount is
            // after minus before, so 10.00 to 8.00 logs −2.00.
            SensitiveOperationLogger.Log(connStr, type, title, userId: userId, userName: userName, clientId: clientId > 0 ? clientId : (int?)null,
                productId: line?.ProductID, barcode: line?.Barcode, userCode: line?.UserCode, productName: line?.ProductName, qty: line?.Qty,
                oldValue: oldValue, newValue: newValue, amountBefore: before, amountAfter: after, differenceAmount: after - before,
                cartTotal: cartTotal, remark: remark);
        }

        /// <summary>
        /// After a quote print: sends the BudgetPrint SMS template (SmsConfig) to the client's
        /// phone when SMS and that scene are enabled. {total} and {cashier} are filled in.
        /// </summary>
        internal static void TrySendBudgetSms(string connStr, int clientId, decimal total, string cashier)
        {
            // Without a client there is no phone to send to.
            if (clientId <= 0) return;
            // When the SmsConfig table does not exist, the IF skips the SELECT and the table comes
            // back empty, which the next check handles.
            DataTable dt = Query(connStr, @"IF OBJECT_ID('dbo.SmsConfig','U') IS NOT NULL
SELECT TOP 1 Enabled, BudgetPrintEnabled, BudgetPrintTemplate, GatewayUrl, AuthUser, AuthPassword, TimeoutMs FROM dbo.SmsConfig ORDER BY Id", p => { });
            if (dt.Rows.Count == 0) return;
            DataRow r = dt.Rows[0];
            // Both flags must read as a true bool; DBNull or any other type counts as switched
            // off.
            if (!(r["Enabled"] is bool en && en) || !(r["BudgetPrintEnabled"] is bool bp && bp)) return;
            // Both placeholders are replaced everywhere they occur; a null cashier becomes "".
            string text = Convert.ToString(r["BudgetPrintTemplate"]).Replace("{total}", total.ToString("0.00")).Replace("{cashier}", cashier ?? "");
            string phone = ClientPhone(connStr, clientId);
            // Nothing is sent when the filled template or the phone is blank.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(phone)) return;
            string msg;
            // A NULL TimeoutMs falls back to 5000 ms.
            SmsGatewayHelper.SendSms(Convert.ToString(r["GatewayUrl"]), Convert.ToString(r["AuthUser"]), Convert.ToString(r["AuthPassword"]),
                phone.Trim(), text, r["TimeoutMs"] == DBNull.Value ? 5000 : Convert.ToInt32(r["TimeoutMs"]), out msg);
        }

        /// <summary>The client's phone: Telefono, Phone or Movil, whichever column exists.</summary>
        internal static string ClientPhone(string connStr, int clientId)
        {
            // Only the phone columns that actually exist in dbo.Clients are returned.
            DataTable cols = Query(connStr, "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID('dbo.Clients') AND name IN ('Telefono','Phone','Movil')", p => { });
            // The first existing column is picked in the fixed order Telefono, Phone, Movil, with
            // names compared without regard to case.
            string col = new[] { "Telefono", "Phone", "Movil" }.FirstOrDefault(c => cols.Rows.Cast<DataRow>().Any(x => string.Equals(Convert.ToString(x[0]), c, StringComparison.OrdinalIgnoreCase)));
            if (col == null) return "";
            // col can only be one of the three fixed names, which is why it is placed in the SQL
            // text; the client ID stays a parameter.
            DataTable dt = Query(connStr, "SELECT TOP 1 [" + col + "] FROM Clients WHERE ClientID=@id", p => p.AddWithValue("@id", clientId));
            return dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) : "";
        }

        /// <summary>Articulo.IsWeightProduct: the line's quantity comes from the scale.</summary>
        internal static bool IsWeightProduct(string connStr, int productId) => productId > 0
            && Query(connStr, "SELECT ISNULL(IsWeightProduct,0) FROM articulo WHERE ProductID=@id", p => p.AddWithValue("@id", productId)).Rows.Cast<DataRow>().Any(r => Convert.ToBoolean(r[0]));

        /// <summary>
        /// Runs any SQL and returns its first result set. Statements with no result set, such as
        /// DeleteHold's, return an empty table. The adapter opens and closes the connection itself.
        /// </summary>
        internal static DataTable Query(string connStr, string sql, Action<SqlParameterCollection> fill)
        {
            using (var conn = new SqlConnection(connStr))
            using (var cmd = new SqlCommand(sql, conn))
            using (var da = new SqlDataAdapter(cmd))
            {
                // Parameters are added before Fill runs the command; callers without parameters
                // pass an empty action.
                fill(cmd.Parameters);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }
    }
}
