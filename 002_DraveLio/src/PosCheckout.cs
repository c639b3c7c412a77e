/*
 * Runs a whole checkout from a list of cart lines. BuildSale prices each line and the order from
 * client settings and database lookups. The payment dialog splits the due amount over cash, card,
 * voucher and stored balance, and the cash machine and card terminal, when configured, take the
 * money; any failure there reopens the dialog. Save then writes everything inside one serializable
 * transaction, and the card log, fiscal submission and printing run only after it commits, so they
 * cannot undo the sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 结账（触屏、键盘、自助 Kiosco 三个收银界面共用）：收款窗口 → 一个事务写入 SalesHeader /
    /// SalesDetail / SalesPayment、扣库存、VALE、客户余额与积分、删除来源挂单 → 税务上报 → 打印小票或 A4。
    /// </summary>
    public static class PosCheckout
    {
        /// <summary>一次成功结账的结果（界面用来显示「上单」信息）</summary>
        public class Result
        {
            /// <summary>
            /// Identity value of the new SalesHeader row, returned by Save.
            /// </summary>
            public int SalesID;
            public string SalesNo;
            public decimal Total;
            /// <summary>
            /// Cash taken in: the typed amount, or the machine's reported intake when a cash
            /// machine handles it.
            /// </summary>
            public decimal Cash;
            public decimal Card;
            public decimal Vale;
            public decimal Balance;
            /// <summary>
            /// Cash handed back. It is not subtracted in Received, so Received can exceed Total by
            /// exactly this amount.
            /// </summary>
            public decimal Change;
            /// <summary>
            /// Voucher code checked in the dialog and marked used in Save.
            /// </summary>
            public string ValeCode;
            public string PaySummary;
            public decimal Received => Cash + Card + Vale + Balance;
        }

        private class SaleLine
        {
            public VirtualCartLine L;
            /// <summary>
            /// Disc is the line discount percent (0 for no-discount lines). Base and Tax are the
            /// taxable base and VAT in money, and Req is the surcharge amount. LineTotal is the
            /// amount after the line discount, later grown by VAT when prices exclude it.
            /// </summary>
            public decimal Disc, TaxRate, ReqRate, Base, Tax, Req, LineTotal;
        }

        private class Sale
        {
            public List<SaleLine> Lines = new List<SaleLine>();
            /// <summary>
            /// Subtotal, TaxTotal and ReqTotal sum the lines after the order discount is spread;
            /// GrandTotal is their sum.
            /// </summary>
            public decimal Subtotal, TaxTotal, ReqTotal, DiscountRate, DiscountAmount, GrandTotal;
            public bool HasReq, SerSocio;
            /// <summary>
            /// Points and stored balance as read at pricing time; Save writes its before and after
            /// values from these.
            /// </summary>
            public decimal Puntos, BalanceAvailable;
        }

        // ==========================================================
        // Kiosco 入口：FormKiosco.CallExistingCheckout 按 11 个参数反射调用
        // ==========================================================
        public static bool DoCheckout(Form owner, string connStr, DataGridView dgvCart, decimal subtotalNet, decimal taxTotal, decimal total,
            string cashier, int userId, decimal discRate, decimal discAmount, int clientId)
        {
            // 金额由明细重新计算；subtotalNet/taxTotal/total 只是界面显示值
            return DoCheckout(owner, connStr, ReadCartGrid(dgvCart), cashier, userId, discRate, discAmount, clientId, 0) != null;
        }

        /// <summary>
        /// 收银界面入口。取消或失败时返回 null（不写库）；成功时购物车由调用方清空。
        /// holdId &gt; 0 时，该挂单在同一事务中删除。
        /// </summary>
        public static Result DoCheckout(IWin32Window owner, string connStr, List<VirtualCartLine> lines, string cashier, int userId,
            decimal discRate, decimal discAmount, int clientId, int holdId)
        {
            // An empty or null cart returns null before any dialog or database work.
            if (lines == null || lines.Count == 0) return null;

            Sale sale = BuildSale(connStr, lines, clientId, discRate, discAmount);
            // The sale number is S plus the local time to the millisecond. It is also handed to
            // the card terminal and used to find the sale for fiscal submission and printing.
            string salesNo = "S" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            bool cashDro = CashDro.LoadConfig().Enabled;

            Result pay;
            Redsys.PayResult card = null;
            // Each failure below goes back to the payment dialog so the cashier can change the
            // split. Only Cancel there leaves, returning null with nothing written.
            while (true)
            {
                using (var dlg = new FormCheckoutPay(connStr, sale.GrandTotal, sale.BalanceAvailable, cashDro))
                {
                    if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                    pay = dlg.Payment;
                }

                // 现金：CashDro 收款找零
                if (cashDro && pay.Cash > 0m)
                {
                    var cr = CashDro.ExecuteSaleWithStatusWindow(owner, pay.Cash, null, cashier);
                    if (cr == null || !cr.Success)
                    {
                        MessageBox.Show(owner, cr?.ErrorMessage ?? "", Lang.TMulti("checkout.cash_fail", "现金收款失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                    // The machine reports in hundredths, so 2550 taken in becomes 25.50 and
                    // replaces the dialog's cash amount; its payout becomes the change.
                    pay.Cash = cr.TotalIn / 100m;
                    pay.Change = cr.TotalOut / 100m;
                }

                // 刷卡：启用 Redsys 时走刷卡机；未启用时按外接刷卡机记账
                if (pay.Card > 0m && Redsys.IsEnabled())
                {
                    card = PayCardWithStatus(owner, pay.Card, salesNo);
                    if (card == null || !card.Authorized)
                    {
                        MessageBox.Show(owner, card?.ErrorMessage ?? Lang.TMulti("redsys.not_authorized_or_cancelled", "交易未授权/已取消"),
                            Lang.TMulti("checkout.card_fail", "刷卡失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                }
                break;
            }

            pay.SalesNo = salesNo;
            pay.Total = sale.GrandTotal;
            // Save runs only after every payment device has succeeded. An exception from it
            // propagates to the caller once the transaction has rolled back.
            pay.SalesID = Save(connStr, sale, pay, cashier, userId, clientId, holdId);

            // Only an authorized terminal payment is logged. A card amount recorded without the
            // terminal leaves card null.
            if (card != null) Redsys.LogTransactionBySalesNo(salesNo, pay.Card, card);

            // Fiscal submission and printing run after commit, so neither can undo the sale.
            SubmitFiscal(owner, connStr, pay.SalesID, salesNo);
            PrintReceipt(connStr, pay, cashier, clientId, cashDro);
            return pay;
        }

        // ==========================================================
        // 明细金额：与收银界面的合计同一算法（含税价、REQ、整单折扣分摊到可打折的行）
        // ==========================================================
        private static Sale BuildSale(string connStr, List<VirtualCartLine> lines, int clientId, decimal discRate, decimal discAmount)
        {
            var s = new Sale();
            // 散客：含 IVA、价格含 IVA、无 REQ
            bool conIva = true, precioConIva = true, conReq = false;
            // One connection serves the client lookup and every per-line surcharge lookup.
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // A clientId of 0 or less keeps the walk-in defaults: VAT charged, prices include
                // it, no surcharge, no points and zero balance.
                if (clientId > 0)
                {
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 facturaconiva, precioconiva, facturaconReq, ISNULL(SerSocio,0) AS SerSocio, ISNULL(Puntos,0) AS Puntos
FROM Clients WHERE ClientID=@id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", clientId);
                        using (var rd = cmd.ExecuteReader())
                        {
                            if (rd.Read())
                            {
                                // A NULL flag counts as false. Without VAT, neither VAT-inclusive
                                // prices nor the surcharge can apply.
                                conIva = rd["facturaconiva"] != DBNull.Value && Convert.ToBoolean(rd["facturaconiva"]);
                                precioConIva = conIva && rd["precioconiva"] != DBNull.Value && Convert.ToBoolean(rd["precioconiva"]);
                                conReq = conIva && rd["facturaconReq"] != DBNull.Value && Convert.ToBoolean(rd["facturaconReq"]);
                                s.SerSocio = Convert.ToBoolean(rd["SerSocio"]);
                                s.Puntos = Convert.ToDecimal(rd["Puntos"]);
                            }
                        }
                    }
                    // 储值余额 = 最后一条 ClientBalanceLog 的 BalanceAfter
                    using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(BalanceAfter,0) FROM ClientBalanceLog WHERE ClientID=@id ORDER BY ID DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", clientId);
                        object o = cmd.ExecuteScalar();
                        // No log row means a balance of 0.
                        s.BalanceAvailable = o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
                    }
                }

                decimal eligible = 0m;
                foreach (var l in lines)
                {
                    // Lines flagged NoDiscount ignore their own discount and stay out of the
                    // eligible base for the order discount.
                    var x = new SaleLine { L = l, Disc = l.NoDiscount == 1 ? 0m : l.Discount };
                    decimal gross = R2(l.Qty * l.Price);
                    // Both steps round to cents. For example, 3 x 2.50 = 7.50, and 10% off that is
                    // 0.75, so LineTotal is 6.75.
                    x.LineTotal = R2(gross - R2(gross * x.Disc / 100m));
                    if (l.NoDiscount != 1) eligible += x.LineTotal;
                    // A non-positive line rate, or a client without VAT, gives a rate of 0.
                    x.TaxRate = conIva && l.Tax > 0m ? l.Tax : 0m;
                    if (conReq)
                    {
                        x.ReqRate = l.ReqRate;
                        // When the line carries no surcharge rate, it is looked up in iva by the
                        // line's VAT rate; no match gives 0.
                        if (x.ReqRate <= 0m)
                        {
                            using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(req,0) FROM iva WHERE iva=@iva", conn))
                            {
                                cmd.Parameters.AddWithValue("@iva", l.Tax);
                                object o = cmd.ExecuteScalar();
                                x.ReqRate = o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
                            }
                        }
                    }
                    s.Lines.Add(x);
                }

                s.DiscountRate = discRate;
                // A fixed amount wins over a percentage. A 5% rate on 100.00 eligible gives 5.00.
                s.DiscountAmount = discAmount > 0m ? discAmount : (discRate > 0m ? R2(eligible * discRate / 100m) : 0m);
                s.HasReq = conReq;

                // 整单折扣按金额比例分摊到可打折的行，最后一行取余数，使明细合计等于总额（税务上报按明细核对）
                decimal left = s.DiscountAmount;
                // Needed to tell which eligible line is last, since that line absorbs the rounding
                // remainder.
                var eligibleLines = s.Lines.Where(x => x.L.NoDiscount != 1).ToList();
                foreach (var x in s.Lines)
                {
                    decimal share = 0m;
                    if (s.DiscountAmount != 0m && eligible != 0m && x.L.NoDiscount != 1)
                    {
                        // Example: 10.00 spread over three eligible lines of 33.33 gives 3.33 and
                        // 3.33, then the last line takes 10.00 - 6.66 = 3.34.
                        share = x == eligibleLines[eligibleLines.Count - 1] ? left : R2(s.DiscountAmount * x.LineTotal / eligible);
                        left -= share;
                    }
                    // Non-eligible lines keep a zero share.
                    decimal net = x.LineTotal - share;
                    decimal base4 = net;
                    if (x.TaxRate > 0m && precioConIva)
                    {
                        // The base is kept at four decimals for the surcharge and rounded to cents
                        // for storage. Tax is the remainder, so Base + Tax equals net exactly.
                        // Example: 12.10 at 21% gives base 10.0000, Base 10.00 and Tax 2.10.
                        base4 = Math.Round(net / (1m + x.TaxRate / 100m), 4, MidpointRounding.AwayFromZero);
                        x.Base = R2(base4);
                        x.Tax = net - x.Base;
                    }
                    else
                    {
                        // Here prices exclude VAT or the rate is 0, so VAT is added on top of net.
                        x.Base = net;
                        x.Tax = R2(net * x.TaxRate / 100m);
                        // 价格不含 IVA：LineTotal 记含税额
                        x.LineTotal += R2(x.LineTotal * x.TaxRate / 100m);
                    }
                    // The surcharge uses the four-decimal base when prices include VAT, and net
                    // otherwise.
                    x.Req = R2(base4 * x.ReqRate / 100m);

                    s.Subtotal += x.Base;
                    s.TaxTotal += x.Tax;
                    s.ReqTotal += x.Req;
                }
            }
            // The order total is the sum of rounded bases, VAT and surcharge. With VAT-inclusive
            // prices and no surcharge, it equals the sum of the discounted line amounts.
            s.GrandTotal = s.Subtotal + s.TaxTotal + s.ReqTotal;
            return s;
        }

        // ==========================================================
        // 写库：一个事务
        // ==========================================================
        private static int Save(string connStr, Sale s, Result pay, string cashier, int userId, int clientId, int holdId)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // Serializable isolation keeps the rows read and written here locked until Commit,
                // so a second checkout reading the same invoice range waits for this one.
                using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
                {
                    // 简易发票号：年份 + 5 位流水（与 FormSalesList 的 FC 完整发票号同一格式，F2 单独计数）
                    int yearNo = DateTime.Now.Year;
                    string year = yearNo.ToString();
                    // Only nine-digit, all-numeric F2 numbers starting with this year count, and
                    // characters 5 to 9 hold the sequence. UPDLOCK and HOLDLOCK keep that range
                    // locked until commit.
                    int max = Convert.ToInt32(Exec(conn, tx, @"
SELECT ISNULL(MAX(CAST(SUBSTRING(FacturaNo, 5, 5) AS int)), 0)
FROM SalesHeader WITH (UPDLOCK, HOLDLOCK)
WHERE ISNULL(TipoFactura,'') = 'F2'
  AND LEFT(FacturaNo, 4) = @Y
  AND LEN(FacturaNo) = 9
  AND FacturaNo NOT LIKE '%[^0-9]%';", true, "@Y", year));
                    // A ticket converted to FC after the newest F2 ticket took the next F2 number before FormSalesList
                    // overwrote it: each one counts, so that no F2 number is given twice.
                    max += Convert.ToInt32(Exec(conn, tx, @"
SELECT COUNT(1) FROM SalesHeader
WHERE TipoFactura = 'FC' AND YEAR(SalesDateTime) = @YN
  AND SalesID > ISNULL((SELECT MAX(SalesID) FROM SalesHeader WHERE ISNULL(TipoFactura,'') = 'F2' AND LEFT(FacturaNo, 4) = @Y), 0);", true,
                        "@Y", year, "@YN", yearNo));

                    // Example: a highest F2 sequence of 41 plus two later FC tickets gives 43, so
                    // FacturaNo is the year followed by 00044. The same batch returns the new
                    // identity through SCOPE_IDENTITY.
                    int salesId = Convert.ToInt32(Exec(conn, tx, @"
INSERT INTO SalesHeader (SalesNo, SalesDateTime, StoreID, UserID, ClientID, HoldID, Subtotal, DiscountRate, DiscountAmount,
    TaxTotal, GrandTotal, REQtotal, Remark, StatFlag, SalesDocType, TipoFactura, FacturaNo, FacturaConREQ, UpdateTime)
VALUES (@SalesNo, GETDATE(), 1, @UserID, @ClientID, @HoldID, @Subtotal, @DiscountRate, @DiscountAmount,
    @TaxTotal, @GrandTotal, @REQtotal, '', 0, 0, 'F2', @FacturaNo, @FacturaConREQ, GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS int);", true,
                        "@SalesNo", pay.SalesNo, "@UserID", userId, "@ClientID", clientId > 0 ? (object)clientId : DBNull.Value,
                        "@HoldID", holdId > 0 ? (object)holdId : DBNull.Value, "@Subtotal", s.Subtotal, "@DiscountRate", s.DiscountRate,
                        "@DiscountAmount", s.DiscountAmount, "@TaxTotal", s.TaxTotal, "@GrandTotal", s.GrandTotal, "@REQtotal", s.ReqTotal,
                        "@FacturaNo", year + (max + 1).ToString("D5"), "@FacturaConREQ", s.HasReq));

                    // OrderNo numbers detail lines from 1 in cart order; OrderQueryForm lists them
                    // by it.
                    int orderNo = 0;
                    foreach (var x in s.Lines)
                    {
                        var l = x.L;
                        // LineSubtotal and LineTax carry the base and VAT after the order discount
                        // share, while UnitPrice is the cart price unchanged.
                        Exec(conn, tx, @"
INSERT INTO SalesDetail (SalesID, OrderNo, ProductID, ProductName, Barcode, Ref, Qty, UnitPrice, DiscountRate, TaxRate,
    ReqRate, LineaReq, LineSubtotal, LineTax, LineTotal)
VALUES (@SalesID, @OrderNo, @ProductID, @ProductName, @Barcode, @Ref, @Qty, @UnitPrice, @DiscountRate, @TaxRate,
    @ReqRate, @LineaReq, @LineSubtotal, @LineTax, @LineTotal);", false,
                            "@SalesID", salesId, "@OrderNo", ++orderNo, "@ProductID", l.ProductID, "@ProductName", l.ProductName ?? "",
                            "@Barcode", l.Barcode ?? "", "@Ref", l.UserCode ?? "", "@Qty", l.Qty, "@UnitPrice", l.Price, "@DiscountRate", x.Disc,
                            "@TaxRate", x.TaxRate, "@ReqRate", x.ReqRate, "@LineaReq", x.Req, "@LineSubtotal", x.Base, "@LineTax", x.Tax,
                            "@LineTotal", x.LineTotal);

                        // 库存：没有库存行的商品补一行
                        if (l.ProductID > 0 && (int)Exec(conn, tx,
                            "UPDATE Inventario SET UnitsInStock = ISNULL(UnitsInStock,0) - @q, UpdateTime = GETDATE() WHERE ProductID=@p;",
                            false, "@q", l.Qty, "@p", l.ProductID) == 0)
                        {
                            // A product with no stock row gets one starting at minus the sold
                            // quantity. Lines with a ProductID of 0 or less skip stock entirely.
                            Exec(conn, tx, "INSERT INTO Inventario (ProductID, UnitsInStock, UpdateTime) VALUES (@p, @q, GETDATE());", false,
                                "@p", l.ProductID, "@q", -l.Qty);
                        }
                    }

                    // 付款：1 现金（Amount 实收，[Change] 找零）、2 刷卡、3 其他（VALE）、4 VIP（储值余额）
                    if (pay.Cash > 0m) AddPayment(conn, tx, salesId, 1, pay.Cash, pay.Change);
                    if (pay.Card > 0m) AddPayment(conn, tx, salesId, 2, pay.Card, 0m);
                    if (pay.Vale > 0m)
                    {
                        AddPayment(conn, tx, salesId, 3, pay.Vale, 0m);
                        // The voucher is claimed only if it is still unused at this moment. If
                        // another sale took it after the dialog checked, the exception skips
                        // Commit and the whole sale rolls back.
                        if ((int)Exec(conn, tx,
                            "UPDATE Vale SET IsUsed=1, UsedTime=GETDATE(), SalesID=@sid WHERE ValeCode=@code AND ISNULL(IsUsed,0)=0;",
                            false, "@sid", salesId, "@code", pay.ValeCode) == 0)
                            throw new Exception(Lang.TMulti("checkout.vale_invalid", "VALE 无效或已使用。"));
                    }
                    if (pay.Balance > 0m)
                    {
                        AddPayment(conn, tx, salesId, 4, pay.Balance, 0m);
                        // The balance movement is stored as a negative amount, with before and
                        // after taken from the balance read in BuildSale.
                        Exec(conn, tx, @"
INSERT INTO ClientBalanceLog (ClientID, ChangeType, Amount, BalanceBefore, BalanceAfter, RefType, Remark, OperatorName, CreateTime)
VALUES (@cid, 'CONSUME', @amt, @before, @after, 'SALE', @no, @op, GETDATE());", false,
                            "@cid", clientId, "@amt", -pay.Balance, "@before", s.BalanceAvailable, "@after", s.BalanceAvailable - pay.Balance,
                            "@no", pay.SalesNo, "@op", cashier ?? "");
                    }

                    // 会员积分：按本次消费金额累计
                    if (clientId > 0 && s.SerSocio && s.GrandTotal > 0m)
                    {
                        // Points grow by the order total, one point per currency unit, so 23.40
                        // adds 23.40. PuntosLog records before and after from the value read in
                        // BuildSale.
                        Exec(conn, tx, "UPDATE Clients SET Puntos = ISNULL(Puntos,0) + @p, UpdateTime = GETDATE() WHERE ClientID=@cid;", false,
                            "@p", s.GrandTotal, "@cid", clientId);
                        Exec(conn, tx, @"
INSERT INTO PuntosLog (ClientID, SalesID, Puntos, PuntosBefore, PuntosAfter, Remark, OperatorName, CreateTime)
VALUES (@cid, @sid, @p, @before, @after, @no, @op, GETDATE());", false,
                            "@cid", clientId, "@sid", salesId, "@p", s.GrandTotal, "@before", s.Puntos, "@after", s.Puntos + s.GrandTotal,
                            "@no", pay.SalesNo, "@op", cashier ?? "");
                    }

                    // 来源挂单已结账
                    if (holdId > 0)
                        Exec(conn, tx, "DELETE FROM HoldDetail WHERE HoldID=@h; DELETE FROM HoldHeader WHERE HoldID=@h;", false, "@h", holdId);

                    // Nothing is kept unless every statement above succeeded; an exception before
                    // this line rolls everything back when the transaction is disposed.
                    tx.Commit();
                    return salesId;
                }
            }
        }

        /// <summary>
        /// Each payment part becomes its own row; only cash passes a non-zero change.
        /// </summary>
        private static void AddPayment(SqlConnection conn, SqlTransaction tx, int salesId, int method, decimal amount, decimal change)
        {
            Exec(conn, tx, "INSERT INTO SalesPayment (SalesID, PayMethodID, Amount, [Change]) VALUES (@sid, @m, @a, @c);", false,
                "@sid", salesId, "@m", method, "@a", amount, "@c", change);
        }

        /// <summary>
        /// args alternate parameter name and value, and a null value is sent as DBNull. Non-scalar
        /// calls return the affected row count boxed as int, which callers unbox with (int).
        /// </summary>
        private static object Exec(SqlConnection conn, SqlTransaction tx, string sql, bool scalar, params object[] args)
        {
            using (var cmd = new SqlCommand(sql, conn, tx))
            {
                for (int i = 0; i < args.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                // 非查询返回受影响行数
                return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
            }
        }

        // ==========================================================
        // 税务上报：按 ShopInfo.FiscalMode（1 VeriFactu、2 TicketBAI、4 VeriFactu 直连；0 不上报）
        // ==========================================================
        private static void SubmitFiscal(IWin32Window owner, string connStr, int salesId, string salesNo)
        {
            // Mode defaults to 0, so a failure reading ShopInfo skips submission without any
            // message.
            int mode = 0;
            try
            {
                using (var conn = new SqlConnection(connStr))
                using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(FiscalMode, 0) FROM dbo.ShopInfo;", conn))
                {
                    conn.Open();
                    object o = cmd.ExecuteScalar();
                    mode = o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                }
            }
            catch { }

            // 上报失败不撤销销售：单据留在销售列表的「待上报」中重传
            string error = null;
            try
            {
                // Modes 1 and 2 also need their shop-level switch on; mode 4 submits whenever it
                // is set.
                if (mode == 2 && FiscalTaxHelper.GetShopTicketBAIEnabled(connStr))
                {
                    var r = TicketBAIService.SendInvoiceWithJson(connStr, salesNo);
                    // Success stores the response on the header. Failure stores the error text
                    // there and also leads to the warning.
                    if (r?.TicketBAIResult != null && r.TicketBAIResult.Success)
                        FiscalTaxHelper.UpdateSalesHeaderTicketBAIWithJson(connStr, salesId, r);
                    else
                    {
                        error = r?.TicketBAIResult?.ErrorMessage ?? "TicketBAI";
                        FiscalTaxHelper.UpdateSalesHeaderTicketBAIError(connStr, salesId, error);
                    }
                }
                else if (mode == 1 && FiscalTaxHelper.GetShopVerifactuEnabled(connStr))
                {
                    var r = VerifactuService.ResendInvoiceBySalesNo(connStr, salesNo);
                    // Mode 1 sends by sale number. On failure nothing is written to the header
                    // here; only the warning is shown.
                    if (r?.VerifactuResult == null || !r.VerifactuResult.Success) error = r?.VerifactuResult?.ErrorMessage ?? "VeriFactu";
                }
                else if (mode == 4)
                {
                    var r = VerifactuDirectoService.SendInvoiceWithJson(connStr, salesNo);
                    if (r?.VerifactuResult == null || !r.VerifactuResult.Success) error = r?.VerifactuResult?.ErrorMessage ?? "VeriFactu";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any service become the warning text instead of escaping the
                // checkout.
                error = ex.Message;
            }

            // At most one warning is shown, and only when something failed.
            if (error != null)
                MessageBox.Show(owner, Lang.TMulti("checkout.fiscal_fail", "销售已保存，但税务上报失败，可在销售列表中重传：\n") + error,
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ==========================================================
        // 打印：按 [Checkout] PrintA4 / PrintTicket（FormCheckoutPrintDefault 设定）；现金付款开钱箱
        // ==========================================================
        private static void PrintReceipt(string connStr, Result pay, string cashier, int clientId, bool cashDro)
        {
            // The drawer opens only for cash handled at the till; with a cash machine it stays
            // shut.
            if (pay.Cash > 0m && !cashDro) ReceiptPrintService.OpenCashDrawer();

            // Card footer lines are fetched only when part of the sale was paid by card, and they
            // are passed only to the A4 print.
            string[] cardLines = pay.Card > 0m ? Redsys.TryGetReceiptFooterLinesForSalesNo(pay.SalesNo) : null;
            // A4 printing (default off) takes precedence over the ticket (default on); with both
            // off, nothing prints.
            if (LocalSettings.GetInt("Checkout", "PrintA4", 0) == 1)
                A4PrintService.PrintA4SalesReceiptDirect(connStr, pay.SalesNo, cashier, clientId, cardLines);
            else if (LocalSettings.GetInt("Checkout", "PrintTicket", 1) == 1)
                ReceiptPrintService.ReprintReceipt(connStr, pay.SalesNo, cashier, clientId, DateTime.Now);
        }

        /// <summary>
        /// Runs the terminal call on a background thread while a modal status window shows its
        /// progress.
        /// </summary>
        private static Redsys.PayResult PayCardWithStatus(IWin32Window owner, decimal amount, string salesNo)
        {
            Redsys.PayResult r = null;
            using (var f = new FormRedsysStatus())
            {
                // Starting on Shown makes the window visible before the blocking terminal call
                // begins; SetStatus feeds it progress text.
                f.Shown += (s, e) => new Thread(() =>
                {
                    r = Redsys.PayOrRefundWithStatus(amount, salesNo, f.SetStatus);
                    f.DisableCancel();
                    // The window stays open 600 ms after approval and 1500 ms after a decline, so
                    // the last status can be read.
                    f.CloseLater(r.Authorized ? 600 : 1500);
                }) { IsBackground = true }.Start();
                // ShowDialog blocks until the worker or the cashier closes the window; r is
                // whatever the worker had set by then.
                f.ShowDialog(owner);
            }
            // 取消时窗口先关闭，结果视为未授权
            return r;
        }

        /// <summary>Kiosco 的购物车表格 → 购物车行（单元格可能是数值或按当前区域格式的文字）</summary>
        private static List<VirtualCartLine> ReadCartGrid(DataGridView dgv)
        {
            // Converts each filled grid row into a cart line. Numeric cells go through Dec, so a
            // missing or unreadable one becomes 0.
            var list = new List<VirtualCartLine>();
            foreach (DataGridViewRow r in dgv.Rows)
            {
                // Skips the blank new-row placeholder at the bottom.
                if (r.IsNewRow) continue;
                list.Add(new VirtualCartLine
                {
                    ProductID = (int)Dec(r, "ProductID"),
                    Barcode = Convert.ToString(r.Cells["Barcode"].Value),
                    ProductName = Convert.ToString(r.Cells["ProductName"].Value),
                    Qty = Dec(r, "Qty"),
                    Price = Dec(r, "Price"),
                    Discount = Dec(r, "Discount"),
                    Tax = Dec(r, "Tax"),
                    NoDiscount = (int)Dec(r, "NoDiscount"),
                    ReqRate = Dec(r, "ReqRate")
                });
            }
            return list;
        }

        private static decimal Dec(DataGridViewRow r, string col)
        {
            // A column absent from the grid yields null and so 0.
            object v = r.DataGridView.Columns.Contains(col) ? r.Cells[col].Value : null;
            decimal d;
            // Parsing uses the current culture, matching cells that hold formatted text.
            return v != null && decimal.TryParse(Convert.ToString(v), out d) ? d : 0m;
        }

        /// <summary>
        /// Rounds halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        // ==========================================================
        // 收款窗口：现金（找零）、刷卡、VALE、客户余额
        // ==========================================================
        private class FormCheckoutPay : Form
        {
            private readonly string _connStr;
            /// <summary>
            /// The order total that the payment parts must cover.
            /// </summary>
            private readonly decimal _due;
            /// <summary>
            /// The client's stored balance; a balance entry above it is refused.
            /// </summary>
            private readonly decimal _balance;
            /// <summary>
            /// With a cash machine, the cash box is disabled and cash is whatever remains after the
            /// other methods.
            /// </summary>
            private readonly bool _cashMachine;

            private readonly TextBox txtCash, txtCard, txtVale, txtBalance;
            private readonly Label lblChange;
            private readonly Button btnOk, btnCard, btnCancel;

            /// <summary>
            /// Set only by Accept, just before the dialog closes with OK.
            /// </summary>
            public Result Payment { get; private set; }

            public FormCheckoutPay(string connStr, decimal due, decimal balance, bool cashMachine)
            {
                _connStr = connStr;
                _due = due;
                _balance = balance;
                _cashMachine = cashMachine;

                Text = Lang.TMulti("checkout.title", "结账");
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                TopMost = true;
                KeyPreview = true;
                ClientSize = new Size(460, 400);
                Font = new Font("Segoe UI", 12F);

                Controls.Add(new Label
                {
                    Text = Lang.TMulti("checkout.due", "应付：") + due.ToString("0.00"),
                    Location = new Point(20, 14),
                    Size = new Size(420, 44),
                    Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(220, 20, 60)
                });

                txtCash = AddRow(70, Lang.TMulti("checkout.cash", "现金实收"));
                // Without a machine, the cash box is prefilled with the full amount, so Enter
                // alone settles in cash with no change.
                txtCash.Text = cashMachine ? "" : due.ToString("0.00");
                txtCash.Enabled = !cashMachine;
                txtCard = AddRow(115, Lang.TMulti("checkout.card", "刷卡"));
                txtVale = AddRow(160, Lang.TMulti("checkout.vale", "VALE 券号"));
                txtBalance = AddRow(205, Lang.TMulti("checkout.balance", "余额支付") + " (" + balance.ToString("0.00") + ")");
                // The balance box is usable only when the client has something to spend.
                txtBalance.Enabled = balance > 0m;

                lblChange = new Label
                {
                    Location = new Point(20, 255),
                    Size = new Size(420, 40),
                    Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(0, 122, 255)
                };
                Controls.Add(lblChange);

                btnCard = AddButton(20, Lang.TMulti("checkout.btn_card", "全额刷卡 (F12)"), Color.FromArgb(0, 122, 255));
                btnOk = AddButton(170, Lang.TMulti("common.ok", "确定"), Color.FromArgb(52, 199, 89));
                btnCancel = AddButton(320, Lang.TMulti("common.cancel", "取消"), Color.Gray);
                btnCard.Click += (s, e) => Accept(true);
                btnOk.Click += (s, e) => Accept(false);
                btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                AcceptButton = btnOk;
                CancelButton = btnCancel;
                // KeyPreview lets F12 reach the form even while a text box has focus.
                KeyDown += (s, e) => { if (e.KeyCode == Keys.F12) { e.Handled = true; Accept(true); } };

                // The voucher box isn't watched, because its value is only looked up in Accept.
                foreach (var t in new[] { txtCash, txtCard, txtBalance }) t.TextChanged += (s, e) => ShowChange();
                ShowChange();
                // Selecting the prefilled amount lets the cashier type straight over it.
                Shown += (s, e) => { txtCash.Focus(); txtCash.SelectAll(); };
            }

            private TextBox AddRow(int top, string caption)
            {
                Controls.Add(new Label { Text = caption, Location = new Point(20, top + 4), Size = new Size(200, 28) });
                var t = new TextBox { Location = new Point(230, top), Size = new Size(210, 30) };
                Controls.Add(t);
                return t;
            }

            private Button AddButton(int left, string text, Color color)
            {
                var b = new Button
                {
                    Text = text,
                    Location = new Point(left, 320),
                    Size = new Size(120, 56),
                    BackColor = color,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                b.FlatAppearance.BorderSize = 0;
                Controls.Add(b);
                return b;
            }

            private static decimal Amount(TextBox t)
            {
                decimal v;
                // Accepts a comma or a dot as the decimal separator, so "12,5" reads as 12.50.
                // Text that still fails to parse, such as "1.234,50", counts as 0.
                string s = (t.Text ?? "").Trim().Replace(',', '.');
                return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : 0m;
            }

            private void ShowChange()
            {
                decimal change = Amount(txtCash) + Amount(txtCard) + Amount(txtBalance) - _due;
                // Shows only positive change, and 0 whenever a cash machine is in use.
                lblChange.Text = Lang.TMulti("checkout.change", "找零：") + (change > 0m && !_cashMachine ? change : 0m).ToString("0.00");
            }

            private void Warn(string text)
            {
                MessageBox.Show(this, text, Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            /// <summary>
            /// Checks run in a fixed order: voucher, balance, non-cash total, then cash. Any failed
            /// check warns and leaves the dialog open.
            /// </summary>
            private void Accept(bool allCard)
            {
                var p = new Result();

                // VALE：未使用的券，最多抵扣应付金额
                string code = (txtVale.Text ?? "").Trim();
                // The voucher is only checked here, not claimed; Save claims it inside the
                // transaction.
                if (code != "")
                {
                    object o;
                    using (var conn = new SqlConnection(_connStr))
                    using (var cmd = new SqlCommand("SELECT TOP 1 Amount FROM Vale WHERE ValeCode=@code AND ISNULL(IsUsed,0)=0", conn))
                    {
                        cmd.Parameters.AddWithValue("@code", code);
                        conn.Open();
                        o = cmd.ExecuteScalar();
                    }
                    if (o == null || o == DBNull.Value)
                    {
                        Warn(Lang.TMulti("checkout.vale_invalid", "VALE 无效或已使用。"));
                        return;
                    }
                    p.ValeCode = code;
                    // A voucher worth more than the due amount is used only up to the due amount,
                    // and the excess does not become change.
                    p.Vale = Math.Min(Convert.ToDecimal(o), _due);
                }

                p.Balance = Amount(txtBalance);
                if (p.Balance > _balance)
                {
                    Warn(Lang.TMulti("checkout.balance_short", "客户余额不足。"));
                    return;
                }

                // rest is what remains after voucher and balance; for example, due 50.00 with a
                // 20.00 voucher leaves 30.00.
                decimal rest = _due - p.Vale - p.Balance;
                // Full-card mode puts all of that remainder on card and ignores the card box;
                // otherwise the typed card amount is used.
                p.Card = allCard ? Math.Max(0m, rest) : Amount(txtCard);
                rest -= p.Card;
                // Voucher, balance and card together may not exceed the due amount.
                if (rest < 0m)
                {
                    Warn(Lang.TMulti("checkout.over_pay", "非现金付款超过应付金额。"));
                    return;
                }

                // With a machine, the remainder goes to it, even when it is 0. Without one, the
                // typed cash is used only when something remains, so a prefilled box is ignored
                // once other methods cover everything.
                if (_cashMachine)
                {
                    // 找零机按剩余金额收款找零
                    p.Cash = rest;
                }
                else if (rest > 0m)
                {
                    // Example: with 30.00 left and 50.00 typed, the change is 20.00.
                    p.Cash = Amount(txtCash);
                    if (p.Cash < rest)
                    {
                        Warn(string.Format(Lang.TMulti("checkout.short", "实收金额不足，还差 {0}。"), (rest - p.Cash).ToString("0.00")));
                        return;
                    }
                    p.Change = p.Cash - rest;
                }

                var names = new List<string>();
                if (p.Cash > 0m) names.Add(Lang.TMulti("checkout.pay_cash", "现金"));
                if (p.Card > 0m) names.Add(Lang.TMulti("checkout.pay_card", "刷卡"));
                if (p.Vale > 0m) names.Add("VALE");
                if (p.Balance > 0m) names.Add(Lang.TMulti("checkout.pay_balance", "余额"));
                // Joins the used methods in the current language for the caller's display.
                p.PaySummary = string.Join(" + ", names);

                Payment = p;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
