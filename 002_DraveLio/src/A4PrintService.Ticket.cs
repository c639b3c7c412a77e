/*
 * Builds and prints narrow roll-paper tickets (sale reprints, gift receipts, quotes, vouchers,
 * sales lists and daily summaries) and also opens the cash drawer and turns A4 documents into
 * mailed PDFs. Each ticket method loads its data through SQL queries or the shared loaders, starts
 * a Ticket with the shop header from NewTicket, appends rows in print order and hands the list to
 * PrintTicket. PrintTicket measures every row first so it can size a single page to the ticket's
 * height, then draws the same rows in its PrintPage handler. Under Mono both the measuring and the
 * drawing switch to points with a 0.72 factor. Each ticket method catches its own exceptions and
 * reports them in a message box, so none of them throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraveLio
{
    // Ticket (80/58 mm) printing used by ReceiptPrintService. It lives in A4PrintService so it
    // reads the sale, shop and receipt texts (RT) through the same loaders as the A4 documents.
    public static partial class A4PrintService
    {
        /// <summary>
        /// One printed row. A non-null Qr draws a QR image. Otherwise a null Left draws a separator
        /// rule, and any other row is text with an optional right-aligned Right part.
        /// </summary>
        private class TicketLine
        {
            /// <summary>
            /// Null only for separators and QR rows. Text and Pair always set it, at least to "".
            /// </summary>
            public string Left;
            public string Right;
            /// <summary>
            /// Centering applies only to Left. Right is always drawn flush right.
            /// </summary>
            public bool Center;
            public bool Bold;
            /// <summary>
            /// Checked before Bold, so a row with both flags uses the big font.
            /// </summary>
            public bool Big;
            public string Qr;
        }

        /// <summary>
        /// The order in which rows are added is the order in which they print, top to bottom.
        /// </summary>
        private class Ticket : List<TicketLine>
        {
            /// <summary>
            /// Each newline in s gives its own row, so "A\r\nB" adds the rows "A" and "B". Null or
            /// blank text adds nothing, which lets callers pass optional shop or client fields
            /// without checking them first.
            /// </summary>
            public void Text(string s, bool center = false, bool bold = false, bool big = false)
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                foreach (string part in s.Replace("\r", "").Split('\n'))
                    Add(new TicketLine { Left = part, Center = center, Bold = bold, Big = big });
            }

            public void Pair(string left, string right, bool bold = false, bool big = false)
            {
                // Nulls become "" so that Left is never null and the row can't be taken for a
                // separator.
                Add(new TicketLine { Left = left ?? "", Right = right ?? "", Bold = bold, Big = big });
            }

            // A null text draws a rule across the paper.
            public void Sep()
            {
                Add(new TicketLine());
            }
        }

        /// <summary>
        /// Always two decimals, so 3.5 prints as "3.50". The decimal separator comes from the
        /// current culture.
        /// </summary>
        private static string Money(decimal v)
        {
            return v.ToString("0.00");
        }

        /// <summary>
        /// Reads the printer store first and falls back to LocalSettings. It returns "" when
        /// neither has a name; PrintTicket reports that case, and TicketOpenCashDrawer silently
        /// does nothing.
        /// </summary>
        private static string GetTicketPrinterName()
        {
            PrinterSettingsStore.Load();
            string p = (PrinterSettingsStore.TicketPrinter ?? "").Trim();
            // PrinterSettingsStore reads the file beside the started exe; LocalSettings the one
            // beside the assembly. They are the same file for DraveLio.exe.
            if (p == "") p = LocalSettings.Get("Printer", "TicketPrinter", "").Trim();
            return p;
        }

        /// <summary>
        /// Every ticket and the PDF mail path get the shop through this method, so the shop data is
        /// always sanitized before it is printed or used as a sender.
        /// </summary>
        private static ShopInfo LoadTicketShop(string connStr)
        {
            ShopInfo shop = LoadShopInfo(connStr);
            SanitizeShopInfo(shop);
            return shop;
        }

        /// <summary>
        /// Shop header shared by all tickets: store name big, bold and centered, then centered
        /// address lines and a separator. The CIF and phone lines get a label only when the value
        /// is set; the other parts are skipped by Text when blank.
        /// </summary>
        private static Ticket NewTicket(ShopInfo shop)
        {
            Ticket t = new Ticket();
            t.Text(shop.StoreName, true, true, true);
            t.Text(shop.StoreName2, true);
            if (!string.IsNullOrWhiteSpace(shop.CIF)) t.Text(RT("receipt.label.cif", "CIF:") + " " + shop.CIF, true);
            t.Text(shop.Address, true);
            // Trim drops the padding when parts are missing: PostCode "" and City "X" with
            // Province "" give " X " and then "X", and all-empty parts give "", which adds no row.
            t.Text((shop.PostCode + " " + shop.City + " " + shop.Province).Trim(), true);
            if (!string.IsNullOrWhiteSpace(shop.Phone)) t.Text(RT("receipt.label.phone", "Tel:") + " " + shop.Phone, true);
            t.Sep();
            return t;
        }

        /// <summary>
        /// Each item prints its name on one row and its figures on the next. With prices, Qty 2,
        /// Price 3.5 and DiscRate 10 give the left part "  2 x 3.50  -10%" and LineTotalGross on
        /// the right. Without prices (the gift receipt) only the quantity appears, right-aligned.
        /// </summary>
        private static void AddTicketItems(Ticket t, List<CartItem> items, bool withPrices)
        {
            foreach (CartItem it in items)
            {
                t.Text(it.Name);
                if (!withPrices)
                {
                    // The "0.###" format drops trailing zeros: 2 prints as "2" and 1.5 as "1.5".
                    t.Pair("", it.Qty.ToString("0.###"));
                    continue;
                }
                string left = "  " + it.Qty.ToString("0.###") + " x " + Money(it.Price);
                if (it.DiscRate != 0m) left += "  -" + it.DiscRate.ToString("0.##") + "%";
                t.Pair(left, Money(it.LineTotalGross));
            }
            t.Sep();
        }

        private static void AddTicketClient(Ticket t, ClientInfo client)
        {
            // Without a client no client rows are added.
            if (client == null) return;
            t.Text(RT("a4.label.client_data", "Datos Cliente") + ": " + client.Nombre);
            if (!string.IsNullOrWhiteSpace(client.CIF)) t.Text(RT("receipt.label.cif", "CIF:") + " " + client.CIF);
            t.Text(client.Direccion);
        }

        private static void AddTicketTaxes(Ticket t, List<TaxSumRow> sums, ShopInfo shop)
        {
            // One row per tax rate with its base and tax amount. A REQ row follows only when that
            // rate has a non-zero REQ amount.
            foreach (TaxSumRow s in sums)
            {
                t.Pair(shop.TaxName + " " + s.TaxRate.ToString("0.##") + "%  " + RT("a4.col.base", "Base Imponible") + " " + Money(s.BaseAmount),
                    Money(s.TaxAmount));
                if (s.ReqAmount != 0m)
                    t.Pair(RT("a4.label.req_upper", "REQ") + " " + s.ReqPct.ToString("0.##") + "%", Money(s.ReqAmount));
            }
        }

        private static void AddTicketFooter(Ticket t, string footer)
        {
            // The separator comes only with a footer, so a blank footer leaves no trailing rule.
            if (string.IsNullOrWhiteSpace(footer)) return;
            t.Sep();
            t.Text(footer, true);
        }

        /// <summary>
        /// Prints the lines on one page as tall as the ticket. A missing or unknown printer shows a
        /// message and returns false.
        /// </summary>
        private static bool PrintTicket(Ticket t, string printerName, string docName)
        {
            // Checked before anything else is created, so a blank name returns false without
            // building fonts or a document.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                MessageBox.Show("未设置小票打印机", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Only the value 1 selects 58 mm paper. Any other value, or no setting, prints at 80
            // mm.
            bool is58 = LocalSettings.GetInt("Printer", "TicketPrinteris58", 0) == 1;
            // Hundredths of an inch: 80 mm paper prints 72 mm, 58 mm paper 48 mm.
            int paperW = is58 ? 228 : 315;
            int printW = is58 ? 189 : 283;
            // The side margin centers the print width: (315 - 283) / 2 = 16 on 80 mm, and (228 -
            // 189) / 2 = 19 on 58 mm (integer division of 39).
            int margin = (paperW - printW) / 2;

            // The 58 mm widths use smaller fonts. The three fonts are shared by the measuring pass
            // and the drawing pass, so both see the same sizes.
            using (Font font = new Font("Arial", is58 ? 7f : 8f))
            using (Font bold = new Font("Arial", is58 ? 7f : 8f, FontStyle.Bold))
            using (Font big = new Font("Arial", is58 ? 10f : 12f, FontStyle.Bold))
            using (PrintDocument doc = new PrintDocument())
            {
                doc.DocumentName = docName;
                // Checked against the installed list: under Mono an unknown name throws when set.
                if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName, StringComparer.OrdinalIgnoreCase))
                {
                    MessageBox.Show("打印机不存在：" + printerName, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                doc.PrinterSettings.PrinterName = printerName;

                // Picks the big font first, then bold, then normal.
                Func<TicketLine, Font> fontOf = l => l.Big ? big : (l.Bold ? bold : font);
                // Height of a line in the units of g, for a print width w in those units.
                Func<Graphics, TicketLine, float, float> lineH = (g, l, w) =>
                    l.Qr != null ? w / 2 + 4 : l.Left == null ? 8 : g.MeasureString(l.Left + " " + l.Right, fontOf(l), (int)w).Height;
                // Heights are measured in hundredths of an inch so the page is as tall as the
                // ticket (one page; the roll printer cuts once).
                float height = 0;
                // A 1x1 bitmap supplies a Graphics for measuring before printing starts. Its unit
                // is set to hundredths of an inch to match PaperSize and Margins.
                using (Bitmap bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.PageUnit = GraphicsUnit.Inch;
                    g.PageScale = 0.01f;
                    // Mono measures text in points whatever the page unit.
                    float k = IsMono ? 0.72f : 1f;
                    // Under Mono the width is given in points (283 × 0.72) and each result is
                    // divided back by 0.72. A row measured at 10 points therefore adds about 13.9
                    // hundredths of an inch.
                    foreach (TicketLine l in t) height += lineH(g, l, printW * k) / k;
                }
                // The page height is the rounded-up row total plus top and bottom margins plus 20
                // spare. On 80 mm a measured 1234.2 gives 1235 + 32 + 20 = 1287 hundredths.
                doc.DefaultPageSettings.PaperSize = new PaperSize("Ticket", paperW, (int)Math.Ceiling(height) + margin * 2 + 20);
                doc.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);
                // Unlike the A4 documents, no PointsPrintController is set here; the PrintPage
                // handler below does its own Mono conversion.
                doc.PrintController = new StandardPrintController();

                doc.PrintPage += (s, e) =>
                {
                    Graphics g = e.Graphics;
                    // Mono's printer graphics (CUPS) draws text in points but lines in its page
                    // unit, while page sizes are in hundredths of an inch: there everything is
                    // drawn in points and positions are converted.
                    float k = IsMono ? 0.72f : 1f;
                    if (IsMono) g.PageUnit = GraphicsUnit.Point;
                    // Margins come in hundredths and are scaled into points under Mono, so a left
                    // margin of 16 becomes 11.52.
                    float x = e.MarginBounds.Left * k, y = e.MarginBounds.Top * k, w = printW * k;
                    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
                    using (StringFormat near = new StringFormat())
                    using (StringFormat far = new StringFormat { Alignment = StringAlignment.Far })
                    {
                        foreach (TicketLine l in t)
                        {
                            if (l.Qr != null)
                            {
                                // The QR image is indented by a quarter of the width and drawn
                                // half the width on each side, which centers it. The bitmap is
                                // disposed right after drawing.
                                using (Bitmap qr = BuildQrBitmap(l.Qr, 4))
                                    g.DrawImage(qr, x + w / 4, y, w / 2, w / 2);
                            }
                            else if (l.Left == null)
                                g.DrawLine(Pens.Black, x, y + 4 * k, x + w, y + 4 * k);
                            if (l.Qr != null || l.Left == null)
                            {
                                // Passing w / k gives the height in hundredths, the same value the
                                // measuring pass used; multiplying by k turns it back into drawing
                                // units.
                                y += lineH(g, l, w / k) * k;
                                continue;
                            }
                            Font f = fontOf(l);
                            float rightW = 0;
                            if (l.Right != null)
                            {
                                // Right is measured and drawn first so that Left can be limited to
                                // the remaining width and wrap instead of running under the
                                // amount.
                                rightW = g.MeasureString(l.Right, f).Width;
                                g.DrawString(l.Right, f, Brushes.Black, new RectangleF(x, y, w, 0), far);
                            }
                            g.DrawString(l.Left, f, Brushes.Black, new RectangleF(x, y, w - rightW, 0), l.Center ? center : near);
                            // Text rows are measured in the current drawing units, so the advance
                            // needs no conversion.
                            y += lineH(g, l, w);
                        }
                    }
                    // The whole ticket is one page; its height was set from the measuring pass
                    // above.
                    e.HasMorePages = false;
                };

                doc.Print();
            }
            return true;
        }

        private static bool IsMono
        {
            // Looks the type up on every access.
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        // ================== Ticket de venta ==================
        internal static void TicketReprintReceipt(string connStr, string salesNo, string cashier, int clientId, DateTime saleTime)
        {
            try
            {
                // A missing detail grid or order header stops the reprint with a message before
                // any shop or client data is loaded.
                DataGridView dgvCart = GetOrderDetails(connStr, salesNo);
                if (dgvCart == null)
                {
                    MessageBox.Show("未找到订单商品明细！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                OrderInfo order = GetOrderInfo(connStr, salesNo);
                if (order == null)
                {
                    MessageBox.Show("未找到订单头信息！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                ShopInfo shop = LoadTicketShop(connStr);
                // The cashier is resolved from the sale. A clientId of 0 or below is looked up
                // from the sale too, and no client rows print when that lookup also gives 0 or
                // below.
                cashier = ResolveReprintCashier(connStr, salesNo, cashier);
                if (clientId <= 0) clientId = GetSalesClientId(connStr, salesNo);
                ClientInfo client = clientId > 0 ? GetClientInfo(connStr, clientId) : null;
                FiscalInfo fiscal = GetFiscalInfo(connStr, salesNo);
                bool fullInvoice = IsFullInvoiceDocument(connStr, salesNo);

                // Items are merged before the tax summary, so the totals and tax rows are built
                // from the merged lines.
                List<CartItem> items = MergeCartItems(ReadCartItems(dgvCart));
                List<TaxSumRow> sums = BuildTaxSummary(items);

                // Same totals as the A4 receipt: gross lines, order discount, REQ from the tax
                // summary.
                decimal subtotal = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
                decimal discAmount = order.OrderDiscountRate > 0
                    ? Math.Round(subtotal * order.OrderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
                decimal reqTotal = Math.Round(sums.Sum(it => it.ReqAmount), 2, MidpointRounding.AwayFromZero);
                decimal grandTotal = Math.Round(subtotal - discAmount + reqTotal, 2, MidpointRounding.AwayFromZero);
                decimal change = Math.Round(order.Cash + order.Card + order.Other - grandTotal, 2, MidpointRounding.AwayFromZero);

                Ticket t = NewTicket(shop);
                // The document type and number row is bold but not centered.
                t.Text(GetPrintedDocTypeText(connStr, salesNo) + " " + RT("a4.label.number_short", "Nº") + " " + GetPrintedFacturaNoLikeTicket(connStr, salesNo), false, true);
                t.Text(RT("receipt.label.date", "Fecha") + ": " + saleTime.ToString("yyyy-MM-dd HH:mm"));
                t.Text(RT("receipt.label.cashier", "Cajero") + ": " + cashier);
                AddTicketClient(t, client);
                t.Sep();
                AddTicketItems(t, items, true);

                t.Pair(RT("a4.label.subtotal_upper", "SUBTOTAL"), Money(subtotal));
                if (discAmount != 0m)
                    t.Pair(RT("a4.label.discount_upper", "DESCUENTO") + " " + order.OrderDiscountRate.ToString("0.##") + "%", "-" + Money(discAmount));
                if (reqTotal != 0m) t.Pair(RT("a4.label.req_upper", "REQ"), Money(reqTotal));
                // The total is the only big row, and it carries the shop's currency symbol.
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(grandTotal) + " " + shop.CurrencySymbol, true, true);
                AddTicketTaxes(t, sums, shop);
                t.Sep();

                if (order.Cash != 0m) t.Pair(RT("a4.pay.cash_upper", "EFECTIVO"), Money(order.Cash));
                if (order.Card != 0m) t.Pair(RT("a4.pay.card_upper", "TARJETA"), Money(order.Card));
                if (order.Other != 0m) t.Pair(RT("a4.pay.other_upper", "OTROS"), Money(order.Other));
                // Change prints only when positive. Underpayment or exact payment shows no change
                // row.
                if (change > 0m) t.Pair(RT("receipt.label.change", "CAMBIO"), Money(change));

                string remark = GetSalesRemark(connStr, salesNo);
                // The remark is compared with "", so a blank remark is skipped here or later by
                // Text.
                if (remark != "") t.Text(RT("a4.label.observations", "Observaciones") + ": " + remark);

                // The fiscal QR section appears only when the sale has a QR URL. Sales whose
                // fiscal source is TICKETBAI use the TicketBAI text as the caption and all others
                // use QrLabel. When the chosen caption is blank, the default text's \n splits into
                // two centered rows.
                if (fiscal != null && !string.IsNullOrWhiteSpace(fiscal.QrUrl))
                {
                    t.Sep();
                    t.Add(new TicketLine { Qr = fiscal.QrUrl });
                    bool isTicketBai = string.Equals(fiscal.Source, "TICKETBAI", StringComparison.OrdinalIgnoreCase);
                    string label = isTicketBai ? fiscal.TicketBAITBAI : fiscal.QrLabel;
                    if (string.IsNullOrWhiteSpace(label)) label = RT("a4.fiscal.aeat_qr", "Factura verificable en la sede\nelectronica de la AEAT");
                    t.Text(label, true);
                }

                // Full invoices use the invoice footer and other sales the ticket footer. Either
                // one falls back to the other when blank.
                string footer = fullInvoice ? shop.FooterInvoice : shop.FooterTicket;
                if (string.IsNullOrWhiteSpace(footer)) footer = fullInvoice ? shop.FooterTicket : shop.FooterInvoice;
                AddTicketFooter(t, footer);

                // The bool result is not used; PrintTicket has already shown its own message when
                // it fails.
                PrintTicket(t, GetTicketPrinterName(), "Ticket_" + salesNo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("小票打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>The most recent sale by SalesID; null when there is none.</summary>
        private static DataRow GetLastSale(string connStr)
        {
            // Takes the highest SalesID, not the latest SalesDateTime. The subqueries sum payments
            // and change per sale, and ISNULL turns a sale without payments into 0.
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlDataAdapter da = new SqlDataAdapter(@"
SELECT TOP 1 H.SalesID, H.SalesNo, H.SalesDateTime, ISNULL(H.GrandTotal,0) AS GrandTotal,
    (SELECT ISNULL(SUM(Amount),0) FROM SalesPayment P WHERE P.SalesID=H.SalesID) AS Paid,
    (SELECT ISNULL(SUM([Change]),0) FROM SalesPayment P WHERE P.SalesID=H.SalesID) AS Change
FROM SalesHeader H
ORDER BY H.SalesID DESC", conn))
            {
                da.Fill(dt);
            }
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        internal static void TicketReprintLastOrder(string connStr)
        {
            try
            {
                DataRow r = GetLastSale(connStr);
                if (r == null)
                {
                    MessageBox.Show("没有找到上一单。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A missing sale time prints as the current time.
                DateTime saleTime = r["SalesDateTime"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["SalesDateTime"]);
                // An empty cashier and a client id of 0 make TicketReprintReceipt resolve both
                // from the sale.
                TicketReprintReceipt(connStr, r["SalesNo"].ToString(), "", 0, saleTime);
            }
            catch (Exception ex)
            {
                MessageBox.Show("小票打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal static string TicketLastOrderSummaryText(string connStr)
        {
            try
            {
                DataRow r = GetLastSale(connStr);
                // No sale, and any error caught below, give "" so the caller can show nothing.
                if (r == null) return "";
                decimal total = Convert.ToDecimal(r["GrandTotal"]);
                decimal paid = Convert.ToDecimal(r["Paid"]);
                decimal change = Convert.ToDecimal(r["Change"]);
                // Change is taken as stored, or as paid minus total when the sale stored none.
                if (change == 0m && paid > total) change = paid - total;
                // The placeholders are the sale number, total, paid and change, in that order.
                return string.Format(Lang.TMulti("main_last_order", "上一单：{0}  总计 {1}  实收 {2}  找零 {3}"),
                    r["SalesNo"], Money(total), Money(paid), Money(change));
            }
            catch { return ""; }
        }

        // ================== Ticket regalo ==================
        internal static void TicketGiftReceipt(string connStr, string salesNo, string cashier, DateTime saleTime, string giftNo)
        {
            try
            {
                // A gift receipt needs only the detail lines; no order header, client or fiscal
                // data is read.
                DataGridView dgvCart = GetOrderDetails(connStr, salesNo);
                if (dgvCart == null)
                {
                    MessageBox.Show("未找到订单商品明细！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ShopInfo shop = LoadTicketShop(connStr);
                List<CartItem> items = MergeCartItems(ReadCartItems(dgvCart));

                Ticket t = NewTicket(shop);
                t.Text(RT("a4.label.gift_document", "Documento regalo"), true, true, true);
                // A blank giftNo falls back to the sale number.
                t.Text(RT("a4.label.number_short", "Nº") + " " + (string.IsNullOrWhiteSpace(giftNo) ? salesNo : giftNo), false, true);
                t.Text(RT("receipt.label.date", "Fecha") + ": " + saleTime.ToString("yyyy-MM-dd HH:mm"));
                t.Text(RT("receipt.label.cashier", "Cajero") + ": " + ResolveReprintCashier(connStr, salesNo, cashier));
                t.Sep();
                AddTicketItems(t, items, false);
                // Sums the merged quantities, so 2 and 1.5 print as "3.5".
                t.Pair(RT("a4.label.total_article", "Total Articulo"), items.Sum(it => it.Qty).ToString("0.###"), true);
                AddTicketFooter(t, shop.FooterTicket);

                PrintTicket(t, GetTicketPrinterName(), "Gift_" + salesNo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("礼品单打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================== Presupuesto ==================
        internal static void TicketQuoteReceipt(string connStr, DataGridView dgvCart, decimal subtotalNet, decimal taxTotal, decimal total,
            string cashier, decimal discRate, decimal discAmount, int clientId)
        {
            try
            {
                // BudgetPrintType A4 (local settings) sends the quote to the A4 layout.
                if (string.Equals(LocalSettings.Get("Printer", "BudgetPrintType", "80MM").Trim(), "A4", StringComparison.OrdinalIgnoreCase))
                {
                    PrintQuoteA4(connStr, dgvCart, subtotalNet, taxTotal, total, cashier, discRate, discAmount, clientId);
                    return;
                }

                ShopInfo shop = LoadTicketShop(connStr);
                ClientInfo client = clientId > 0 ? GetClientInfo(connStr, clientId) : null;
                // The subtotal, discount, tax and total rows below use the caller's figures as
                // given; only the item rows come from the cart.
                List<CartItem> items = MergeCartItems(ReadCartItems(dgvCart));

                Ticket t = NewTicket(shop);
                t.Text(RT("a4.doc.quote", "PRESUPUESTO"), true, true, true);
                // The quote number is built from the current time and is not stored anywhere.
                t.Text(RT("a4.label.number_short", "Nº") + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false, true);
                t.Text(RT("receipt.label.date", "Fecha") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                t.Text(RT("receipt.label.cashier", "Cajero") + ": " + cashier);
                AddTicketClient(t, client);
                t.Sep();
                AddTicketItems(t, items, true);

                t.Pair(RT("a4.label.subtotal_upper", "SUBTOTAL"), Money(subtotalNet));
                if (discAmount != 0m)
                    t.Pair(RT("a4.label.discount_upper", "DESCUENTO") + " " + discRate.ToString("0.##") + "%", "-" + Money(discAmount));
                t.Pair(shop.TaxName, Money(taxTotal));
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(total) + " " + shop.CurrencySymbol, true, true);
                AddTicketFooter(t, shop.FooterQuotation);

                // A BudgetPrinter setting overrides the ticket printer for quotes only.
                string printer = LocalSettings.Get("Printer", "BudgetPrinter", "").Trim();
                PrintTicket(t, printer != "" ? printer : GetTicketPrinterName(), "Quote");
            }
            catch (Exception ex)
            {
                MessageBox.Show("预算单打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================== Vale ==================
        internal static void TicketVale(string connStr, string valeCode, decimal amount, string remark)
        {
            try
            {
                ShopInfo shop = LoadTicketShop(connStr);
                DataTable dt = new DataTable();
                using (SqlConnection conn = new SqlConnection(connStr))
                using (SqlDataAdapter da = new SqlDataAdapter(@"
SELECT TOP 1 V.CreateTime, ISNULL(V.Razon,'') AS Razon, ISNULL(V.Remark,'') AS Remark, ISNULL(V.UserName,'') AS UserName, ISNULL(H.SalesNo,'') AS SalesNo
FROM Vale V LEFT JOIN SalesHeader H ON V.SalesID=H.SalesID
WHERE V.ValeCode=@Code", conn))
                {
                    // A null code is sent as "". The LEFT JOIN keeps vouchers with no sale, and
                    // ISNULL gives "" so the checks below can compare with "".
                    da.SelectCommand.Parameters.AddWithValue("@Code", valeCode ?? "");
                    da.Fill(dt);
                }
                // An unknown code still prints, with the amount passed in and the current time as
                // the date.
                DataRow r = dt.Rows.Count > 0 ? dt.Rows[0] : null;

                Ticket t = NewTicket(shop);
                t.Text("VALE", true, true, true);
                t.Text(valeCode, true, true, true);
                t.Sep();
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(amount) + " " + shop.CurrencySymbol, true, true);
                DateTime created = r != null && r["CreateTime"] != DBNull.Value ? Convert.ToDateTime(r["CreateTime"]) : DateTime.Now;
                t.Text(RT("receipt.label.date", "Fecha") + ": " + created.ToString("yyyy-MM-dd HH:mm"));
                if (r != null)
                {
                    if (r["SalesNo"].ToString() != "") t.Text("Ticket: " + r["SalesNo"]);
                    if (r["UserName"].ToString() != "") t.Text(RT("receipt.label.cashier", "Cajero") + ": " + r["UserName"]);
                    t.Text(r["Razon"].ToString());
                    // A remark passed in wins over the stored one, which is used only when the
                    // argument is blank.
                    if (string.IsNullOrWhiteSpace(remark)) remark = r["Remark"].ToString();
                }
                t.Text(remark);
                AddTicketFooter(t, shop.FooterVale);

                PrintTicket(t, GetTicketPrinterName(), "Vale_" + valeCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("VALE打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================== Flujo de ventas ==================
        internal static void TicketSalesFlow(string connStr, DateTime fromDate, DateTime toDate, List<(string salesNo, decimal total)> list)
        {
            try
            {
                // A null or empty list shows a message and prints nothing.
                if (list == null || list.Count == 0)
                {
                    MessageBox.Show("没有找到流水数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ShopInfo shop = LoadTicketShop(connStr);
                Ticket t = NewTicket(shop);
                t.Text(RT("receipt.doc.sales_list", "LISTADO DE VENTAS"), true, true, true);
                t.Text(RT("a4.label.from", "Desde") + ": " + fromDate.ToString("yyyy-MM-dd") + "  " + RT("a4.label.to", "Hasta") + ": " + toDate.ToString("yyyy-MM-dd"));
                t.Sep();
                foreach (var s in list) t.Pair(s.salesNo, Money(s.total));
                t.Sep();
                // The closing row shows the number of sales on the left and the sum of their
                // totals on the right.
                t.Pair(RT("receipt.report.orders", "PEDIDOS") + ": " + list.Count, Money(list.Sum(s => s.total)) + " " + shop.CurrencySymbol, true);

                PrintTicket(t, GetTicketPrinterName(), "SalesFlow");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印流水失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================== Resúmenes diarios ==================
        /// <summary>
        /// Sales in [fromDate, toDate+1) that no fiscal system cancelled; StatFlag -1 sales only
        /// with includeExcluded; one user only when userScope is above 0.
        /// </summary>
        private const string TicketSalesFilter = @"
FROM SalesHeader H
WHERE H.SalesDateTime >= @d1 AND H.SalesDateTime < @d2
  AND (@Excl = 1 OR ISNULL(H.StatFlag,0) <> -1)
  AND (@UserID <= 0 OR H.UserID = @UserID)
  AND ISNULL(H.VerifactuEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO')
  AND ISNULL(H.TicketBAIEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO')";

        private static DataTable TicketQuery(string connStr, string sql, DateTime fromDate, DateTime toDate, bool includeExcluded, int userScope)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
            {
                da.SelectCommand.Parameters.AddWithValue("@d1", fromDate.Date);
                da.SelectCommand.Parameters.AddWithValue("@d2", toDate.Date.AddDays(1));
                da.SelectCommand.Parameters.AddWithValue("@Excl", includeExcluded ? 1 : 0);
                da.SelectCommand.Parameters.AddWithValue("@UserID", userScope);
                da.Fill(dt);
            }
            return dt;
        }

        private static decimal Dec(DataRow r, string col)
        {
            // A NULL column counts as 0.
            return r[col] == DBNull.Value ? 0m : Convert.ToDecimal(r[col]);
        }

        /// <summary>
        /// The summary header adds a big centered title, the date range and the print time below
        /// the shop header.
        /// </summary>
        private static Ticket NewSummaryTicket(ShopInfo shop, string title, DateTime fromDate, DateTime toDate)
        {
            Ticket t = NewTicket(shop);
            t.Text(title, true, true, true);
            t.Text(RT("a4.label.from", "Desde") + ": " + fromDate.ToString("yyyy-MM-dd") + "  " + RT("a4.label.to", "Hasta") + ": " + toDate.ToString("yyyy-MM-dd"));
            t.Text(RT("a4.label.print_time", "Impreso") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            t.Sep();
            return t;
        }

        // Payments per method, net of change: 1 cash, 2 card, 3 other, 4 VIP (as FormDailySummary).
        private const string TicketPaySql = @"
SELECT
    ISNULL(SUM(CASE WHEN P.PayMethodID=1 THEN P.Amount - ISNULL(P.[Change],0) ELSE 0 END),0) AS Cash,
    ISNULL(SUM(CASE WHEN P.PayMethodID=2 THEN P.Amount - ISNULL(P.[Change],0) ELSE 0 END),0) AS Card,
    ISNULL(SUM(CASE WHEN P.PayMethodID=4 THEN P.Amount - ISNULL(P.[Change],0) ELSE 0 END),0) AS Vip,
    ISNULL(SUM(CASE WHEN P.PayMethodID NOT IN (1,2,4) THEN P.Amount - ISNULL(P.[Change],0) ELSE 0 END),0) AS Other
FROM SalesPayment P
WHERE P.SalesID IN (SELECT H.SalesID ";

        /// <summary>
        /// All four payment rows always print, including zero amounts.
        /// </summary>
        private static void AddTicketPayments(Ticket t, DataRow p)
        {
            t.Pair(RT("a4.pay.cash_upper", "EFECTIVO"), Money(Dec(p, "Cash")));
            t.Pair(RT("a4.pay.card_upper", "TARJETA"), Money(Dec(p, "Card")));
            t.Pair("VIP", Money(Dec(p, "Vip")));
            t.Pair(RT("a4.pay.other_upper", "OTROS"), Money(Dec(p, "Other")));
        }

        internal static void TicketDailySummary(string connStr, DateTime fromDate, DateTime toDate, bool includeExcluded, int userScope)
        {
            try
            {
                DataTable days = TicketQuery(connStr, @"
SELECT CONVERT(date, H.SalesDateTime) AS SalesDate, COUNT(1) AS Orders,
    SUM(ISNULL(H.Subtotal,0)) AS Subtotal, SUM(ISNULL(H.DiscountAmount,0)) AS Discount,
    SUM(ISNULL(H.TaxTotal,0)) AS Tax, SUM(ISNULL(H.REQtotal,0)) AS Req, SUM(ISNULL(H.GrandTotal,0)) AS Total"
                    + TicketSalesFilter + @"
GROUP BY CONVERT(date, H.SalesDateTime)
ORDER BY CONVERT(date, H.SalesDateTime)", fromDate, toDate, includeExcluded, userScope);
                // The grouped query returns no rows when no sales match; that case shows a message
                // and prints nothing.
                if (days.Rows.Count == 0)
                {
                    MessageBox.Show("没有找到日报数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The payment query is an aggregate without GROUP BY, so Rows[0] always exists.
                DataRow pay = TicketQuery(connStr, TicketPaySql + TicketSalesFilter + ")", fromDate, toDate, includeExcluded, userScope).Rows[0];

                ShopInfo shop = LoadTicketShop(connStr);
                Ticket t = NewSummaryTicket(shop, RT("a4.report.daily_summary", "RESUMEN DIARIO"), fromDate, toDate);
                foreach (DataRow r in days.Rows)
                    t.Pair(Convert.ToDateTime(r["SalesDate"]).ToString("yyyy-MM-dd") + "  " + RT("receipt.report.orders", "PEDIDOS") + " " + r["Orders"], Money(Dec(r, "Total")));
                t.Sep();
                // The grand totals are summed from the per-day rows, not queried again.
                t.Pair(RT("receipt.report.orders", "PEDIDOS"), days.Rows.Cast<DataRow>().Sum(r => Convert.ToInt32(r["Orders"])).ToString());
                t.Pair(RT("a4.label.subtotal_upper", "SUBTOTAL"), Money(days.Rows.Cast<DataRow>().Sum(r => Dec(r, "Subtotal"))));
                t.Pair(RT("a4.label.discount_upper", "DESCUENTO"), Money(days.Rows.Cast<DataRow>().Sum(r => Dec(r, "Discount"))));
                t.Pair(shop.TaxName, Money(days.Rows.Cast<DataRow>().Sum(r => Dec(r, "Tax"))));
                t.Pair(RT("a4.label.req_upper", "REQ"), Money(days.Rows.Cast<DataRow>().Sum(r => Dec(r, "Req"))));
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(days.Rows.Cast<DataRow>().Sum(r => Dec(r, "Total"))) + " " + shop.CurrencySymbol, true, true);
                t.Sep();
                AddTicketPayments(t, pay);

                PrintTicket(t, GetTicketPrinterName(), "DailySummary");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印汇总失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal static void TicketDailySummaryPayCompact(string connStr, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // Fixed arguments: StatFlag -1 sales are included and all users are counted. The
                // aggregate always returns one row, so emptiness is detected by Orders being 0.
                DataRow tot = TicketQuery(connStr, "SELECT COUNT(1) AS Orders, ISNULL(SUM(ISNULL(H.GrandTotal,0)),0) AS Total" + TicketSalesFilter,
                    fromDate, toDate, true, 0).Rows[0];
                if (Convert.ToInt32(tot["Orders"]) == 0)
                {
                    MessageBox.Show("没有找到日报数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DataRow pay = TicketQuery(connStr, TicketPaySql + TicketSalesFilter + ")", fromDate, toDate, true, 0).Rows[0];

                ShopInfo shop = LoadTicketShop(connStr);
                Ticket t = NewSummaryTicket(shop, RT("a4.report.daily_summary", "RESUMEN DIARIO"), fromDate, toDate);
                AddTicketPayments(t, pay);
                t.Sep();
                t.Pair(RT("receipt.report.orders", "PEDIDOS"), tot["Orders"].ToString());
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(Dec(tot, "Total")) + " " + shop.CurrencySymbol, true, true);

                PrintTicket(t, GetTicketPrinterName(), "DailySummaryPay");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印汇总失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal static void TicketDailySummaryTaxCompact(string connStr, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // Groups the detail lines of the filtered sales by tax rate, with a NULL rate
                // counted as 0.
                DataTable rates = TicketQuery(connStr, @"
SELECT ISNULL(D.TaxRate,0) AS TaxRate, SUM(ISNULL(D.LineSubtotal,0)) AS Base, SUM(ISNULL(D.LineTax,0)) AS Tax,
    SUM(ISNULL(D.LineaReq,0)) AS Req, SUM(ISNULL(D.LineTotal,0)) AS Total
FROM SalesDetail D
WHERE D.SalesID IN (SELECT H.SalesID " + TicketSalesFilter + @")
GROUP BY ISNULL(D.TaxRate,0)
ORDER BY ISNULL(D.TaxRate,0)", fromDate, toDate, true, 0);
                if (rates.Rows.Count == 0)
                {
                    MessageBox.Show("没有找到日报数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ShopInfo shop = LoadTicketShop(connStr);
                Ticket t = NewSummaryTicket(shop, RT("a4.report.daily_summary", "RESUMEN DIARIO"), fromDate, toDate);
                foreach (DataRow r in rates.Rows)
                {
                    t.Text(shop.TaxName + " " + Dec(r, "TaxRate").ToString("0.##") + "%", false, true);
                    t.Pair("  " + RT("a4.col.base", "Base Imponible"), Money(Dec(r, "Base")));
                    t.Pair("  " + RT("a4.col.iva_amount", "Importe IVA"), Money(Dec(r, "Tax")));
                    if (Dec(r, "Req") != 0m) t.Pair("  " + RT("a4.col.req_amount", "Importe REQ"), Money(Dec(r, "Req")));
                    // The per-rate subtotal is Total plus Req; for example Total 121.00 and Req
                    // 5.20 print 126.20. The closing TOTAL row adds them the same way.
                    t.Pair("  " + RT("a4.col.subtotal", "Subtotal"), Money(Dec(r, "Total") + Dec(r, "Req")));
                }
                t.Sep();
                t.Pair(RT("a4.col.base", "Base Imponible"), Money(rates.Rows.Cast<DataRow>().Sum(r => Dec(r, "Base"))));
                t.Pair(shop.TaxName, Money(rates.Rows.Cast<DataRow>().Sum(r => Dec(r, "Tax"))));
                t.Pair(RT("a4.label.total_upper", "TOTAL"), Money(rates.Rows.Cast<DataRow>().Sum(r => Dec(r, "Total") + Dec(r, "Req"))) + " " + shop.CurrencySymbol, true, true);

                PrintTicket(t, GetTicketPrinterName(), "DailySummaryTax");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印汇总失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================== Cajón ==================
        // ESC p 0 25 250: pulse on drawer pin 2, sent as raw bytes to the ticket printer.
        internal static void TicketOpenCashDrawer()
        {
            // Without a ticket printer the drawer is not opened, and no message is shown.
            string printer = GetTicketPrinterName();
            if (printer == "") return;
            byte[] pulse = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // CUPS: the queue gets the bytes unfiltered.
                ProcessStartInfo psi = new ProcessStartInfo("lp", "-s -o raw -d \"" + printer + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.StandardInput.BaseStream.Write(pulse, 0, pulse.Length);
                    p.StandardInput.Close();
                    p.WaitForExit(10000);
                }
                return;
            }
            IntPtr h;
            // If the printer can't be opened, the method returns silently.
            if (!OpenPrinter(printer, out h, IntPtr.Zero)) return;
            try
            {
                // The "RAW" data type passes the bytes to the printer unchanged, with no driver
                // rendering.
                DOCINFOA di = new DOCINFOA { pDocName = "CashDrawer", pDataType = "RAW" };
                // Level 1 matches the DOCINFOA layout. The printer handle is closed in every case,
                // even when the document can't be started.
                if (StartDocPrinter(h, 1, di))
                {
                    int written;
                    WritePrinter(h, pulse, pulse.Length, out written);
                    EndDocPrinter(h);
                }
            }
            finally { ClosePrinter(h); }
        }

        // ================== PDF y correo (A4PrintPreviewHelper) ==================
        internal static void SaveDocumentAsPdf(PrintDocument doc, string pdfPath)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // Outside Unix, the PDF comes from PrintDocumentToPdf and the PostScript path
                // below is not used.
                PrintDocumentToPdf(doc, pdfPath);
                return;
            }
            // Mono writes a PrintToFile job as PostScript; ghostscript's ps2pdf makes the PDF.
            string ps = Path.ChangeExtension(pdfPath, ".ps");
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = ps;
            // PrintNow applies the Mono point scaling, so the file has the same layout as a paper
            // print.
            A4PrintPreviewHelper.PrintNow(doc);
            using (Process p = Process.Start(new ProcessStartInfo("ps2pdf", "\"" + ps + "\" \"" + pdfPath + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            File.Delete(ps);
            if (!File.Exists(pdfPath)) throw new Exception("PDF 生成失败：" + pdfPath);
        }

        /// <summary>
        /// From the shop's e-mail and name (ShopInfo), through the SMTP server of Local_Settings.ini
        /// [Email] (SmtpHost, SmtpPort, SmtpUser, SmtpPassword, SmtpSsl).
        /// </summary>
        internal static void SendPdfMail(string to, string pdfPath, string docNo)
        {
            // Reads the shop from the connection string in DbConfig, not from the document's
            // caller. A missing SmtpHost throws, and DirectSendEmail reports that as a send
            // failure.
            ShopInfo shop = LoadTicketShop(DbConfig.GetConnectionString());
            string host = LocalSettings.Get("Email", "SmtpHost", "").Trim();
            if (host == "") throw new Exception("未设置 SMTP 服务器 (Local_Settings.ini [Email] SmtpHost)");
            string user = LocalSettings.Get("Email", "SmtpUser", "").Trim();
            // The sender is the shop's e-mail, or the SMTP user when the shop has none; the store
            // name is the display name.
            string from = !string.IsNullOrWhiteSpace(shop.Email) ? shop.Email : user;
            using (MailMessage msg = new MailMessage(new MailAddress(from, shop.StoreName), new MailAddress(to)))
            using (SmtpClient smtp = new SmtpClient(host, LocalSettings.GetInt("Email", "SmtpPort", 25)))
            {
                msg.Subject = shop.StoreName + " - " + docNo;
                msg.Body = shop.StoreName + "\r\n" + docNo;
                msg.Attachments.Add(new Attachment(pdfPath, "application/pdf"));
                smtp.EnableSsl = LocalSettings.GetInt("Email", "SmtpSsl", 0) == 1;
                if (user != "") smtp.Credentials = new NetworkCredential(user, LocalSettings.Get("Email", "SmtpPassword", ""));
                smtp.Send(msg);
            }
        }

        /// <summary>
        /// Sequential ANSI layout in the order of the winspool level-1 document info. pOutputFile
        /// stays null, so the job goes to the printer itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        /// <summary>
        /// Windows spooler entry points used only by TicketOpenCashDrawer to send raw bytes.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
    }
}
