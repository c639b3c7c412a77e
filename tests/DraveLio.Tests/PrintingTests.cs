/*
 * Prints receipts, gift receipts, quotes, vales, sales lists, daily summaries, an A4 receipt and a
 * price tag for one seeded sale, then asserts on the text pdftotext extracts from the PDF the
 * queue writes. The constructor points the ticket, label and A4 settings at the PDF queue before
 * every test. It seeds the rows only once, guarded by the static _seeded flag, and Dispose clears
 * the printer settings afterwards. Each print runs through PrintPdf, which fails on any message
 * box the service shows and then waits for a new PDF containing the shop name. The last test
 * collects those message texts instead.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DraveLio.Tests
{
    // Needs the SQL Server stand-in on 127.0.0.1:SQL_PORT (sa / Sa12345) and CUPS with the cups-pdf
    // queue PDF, which writes each job to PDF_OUT (default ~/PDF); the text is read with pdftotext.
    public class PrintingTests : IDisposable
    {
        /// <summary>
        /// The random suffix makes the shop name unique to this run, so it serves as the marker
        /// that picks this class's PDFs out of the shared output directory.
        /// </summary>
        static readonly string Shop = "Tienda " + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Appending the current ticks gives a database name that differs on each run; the port
        /// comes from SQL_PORT and falls back to 14330.
        /// </summary>
        static readonly string ConnStr = "Server=127.0.0.1," + (Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330")
            + ";Database=Print" + DateTime.Now.Ticks + ";User Id=sa;Password=Sa12345;";
        static readonly string PdfDir = Environment.GetEnvironmentVariable("PDF_OUT")
            ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
        /// <summary>
        /// Today at 10:30. The reprint, gift and summary calls pass it both as sale time and as
        /// date range, so the seeded sale falls inside the range.
        /// </summary>
        static readonly DateTime SaleTime = DateTime.Today.AddHours(10.5);
        /// <summary>
        /// This is static because xUnit builds a new instance for each test, which reruns the
        /// constructor; the flag keeps the rows from being inserted twice.
        /// </summary>
        static bool _seeded;

        public PrintingTests()
        {
            LocalSettings.Set("Printer", "TicketPrinter", "PDF");
            LocalSettings.Set("Printer", "LabelPrinter", "PDF");
            LocalSettings.Set("Printer", "BudgetPrintType", "80MM");
            if (_seeded) return;
            // The schema's shop row, filled in; a sale as checkout stores it: 2 × milk at 10 % and
            // bread at 21 %, paid 5.00 cash (0.38 change), and a vale.
            Sql("UPDATE ShopInfo SET StoreName=@p0, CIF='B12345678', Address='Calle Mayor 1', City='Bilbao', Phone='944000000', CurrencySymbol='€', TaxName='IVA', ReceiptLanguage='es', FooterTicket='Gracias por su visita' WHERE ShopID=1", Shop);
            Sql("INSERT INTO Users (LoginName, FullName) VALUES ('ana','Ana Pérez')");
            // The header agrees with the lines below: subtotal 2.00 + 2.00 = 4.00, tax 0.20 + 0.42
            // = 0.62, grand total 4.62. INSERT…SELECT takes the UserID of the user row inserted
            // just above.
            Sql(@"INSERT INTO SalesHeader (SalesNo, SalesDateTime, UserID, ClientID, Subtotal, DiscountRate, DiscountAmount, TaxTotal, GrandTotal, REQtotal, SalesDocType)
SELECT 'T-0001', @p0, UserID, 0, 4.00, 0, 0, 0.62, 4.62, 0, 0 FROM Users WHERE LoginName='ana'", SaleTime);
            // Milk is 2 × 1.10 = 2.20, which is 2.00 base plus 0.20 tax at 10 %. Bread is 2.42,
            // which is 2.00 base plus 0.42 tax at 21 %. Both rows find the header through SalesNo.
            Sql(@"INSERT INTO SalesDetail (SalesID, OrderNo, ProductName, Barcode, Qty, UnitPrice, DiscountRate, TaxRate, ReqRate, LineaReq, LineSubtotal, LineTax, LineTotal)
SELECT SalesID, 1, 'Leche entera 1L', '8410000000011', 2, 1.10, 0, 10, 0, 0, 2.00, 0.20, 2.20 FROM SalesHeader WHERE SalesNo='T-0001'
UNION ALL SELECT SalesID, 2, 'Pan de molde', '8410000000028', 1, 2.42, 0, 21, 0, 0, 2.00, 0.42, 2.42 FROM SalesHeader WHERE SalesNo='T-0001'");
            // 5.00 paid − 4.62 total = 0.38 change; the tests below expect this payment to print
            // as EFECTIVO.
            Sql("INSERT INTO SalesPayment (SalesID, PayMethodID, Amount, [Change]) SELECT SalesID, 1, 5.00, 0.38 FROM SalesHeader WHERE SalesNo='T-0001'");
            // Linking the vale to the sale's SalesID is what lets the vale print show T-0001.
            Sql("INSERT INTO Vale (SalesID, Amount, ValeCode, Razon, UserName) SELECT SalesID, 15.00, 'V-7781', 'Devolución', 'Ana Pérez' FROM SalesHeader WHERE SalesNo='T-0001'");
            _seeded = true;
        }

        // Other tests expect this machine to have no printers set.
        public void Dispose()
        {
            // PrintA4 is reset as well because the A4 test turns it on.
            foreach (string key in new[] { "TicketPrinter", "LabelPrinter", "A4Printer" }) LocalSettings.Set("Printer", key, "");
            LocalSettings.Set("Checkout", "PrintA4", "0");
        }

        static void Sql(string sql, params object[] args)
        {
            using (var conn = new SqlConnection(ConnStr))
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Runs the print and returns the text of the PDF that the queue wrote for it.</summary>
        static string PrintPdf(Action print, string marker) => Printed(() => { string msg = Message(print); Assert.True(msg == null, msg); }, marker);

        /// <summary>Runs the print and returns the text of the new cups-pdf file holding marker; SalesListTests uses it too.</summary>
        internal static string Printed(Action print, string marker)
        {
            // The directory is created in case the queue has not written any job yet, since
            // Directory.GetFiles throws on a missing directory.
            Directory.CreateDirectory(PdfDir);
            // Files already present are left out of the search, so an older job that happens to
            // contain the marker cannot satisfy this print.
            var before = new HashSet<string>(Directory.GetFiles(PdfDir, "*.pdf"));
            print();
            // Polls every 250 ms for up to 120 passes, about 30 seconds. Each new PDF is re-read
            // on every pass until one holds the marker, so a half-written file or another test's
            // job is simply retried or passed over.
            for (int i = 0; i < 120; i++)
            {
                Thread.Sleep(250);
                foreach (string f in Directory.GetFiles(PdfDir, "*.pdf").Where(f => !before.Contains(f)))
                {
                    string text = PdfText(f);
                    if (text.Contains(marker)) return text;
                }
            }
            throw new Exception("no PDF with " + marker + " in " + PdfDir);
        }

        internal static string PdfText(string pdf)
        {
            // -layout keeps the columns on their printed lines, so a label and its amount stay
            // together; the trailing - sends the text to standard output.
            var psi = new ProcessStartInfo("pdftotext", "-layout \"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full output pipe while this side waits.
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A failed conversion yields empty text, so Printed keeps polling instead of
                // throwing on a file that is still being written.
                return p.ExitCode == 0 ? s.Replace("\uFB00", "ff") : ""; // pdftotext gives "ff" as the ligature ﬀ
            }
        }

        /// <summary>Runs the action, closing any message box it shows; returns that box's text.</summary>
        static string Message(Action a)
        {
            string text = null;
            // A Windows Forms timer ticks through the UI thread's message loop, which a modal
            // dialog keeps pumping. The tick can therefore find and close the box while a() is
            // still blocked inside it.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // ToList copies the modal forms first because closing one changes
                // Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // A form with a msgbox_text field gives that field's text; any other form
                    // gives its caption. If several boxes appear, only the last one's text is
                    // kept.
                    FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    text = fi != null ? (string)fi.GetValue(f) : f.Text;
                    f.Close();
                }
            };
            t.Start();
            // The timer is stopped and disposed even when a() throws, so it cannot go on closing
            // windows in later tests.
            try { a(); } finally { t.Stop(); t.Dispose(); }
            // Null means no modal window appeared, which is exactly what PrintPdf asserts.
            return text;
        }

        /// <summary>
        /// Each expected part is asserted separately, so a failure names the first missing text.
        /// </summary>
        static void Has(string text, params string[] parts)
        {
            foreach (string p in parts) Assert.Contains(p, text);
        }

        [Fact]
        public void ReprintReceiptPrintsShopLinesTotalsAndPayment()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.ReprintReceipt(ConnStr, "T-0001", "", 0, SaleTime), Shop);
            // The expected values come from the seed: the 2 × 1.10 line totalling 2.20, the 4.62
            // grand total, 5.00 paid and 0.38 change.
            Has(pdf, "B12345678", "T-0001", "Ana Pérez", "Leche entera 1L", "2 x 1.10", "2.20", "Pan de molde", "2.42", "4.62", "IVA 21%", "EFECTIVO", "5.00", "CAMBIO", "0.38", "Gracias por su visita");
        }

        [Fact]
        public void GiftReceiptListsArticlesWithoutPrices()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.PrintGiftReceipt(ConnStr, "T-0001", "Ana", SaleTime, "FS-12"), Shop);
            Has(pdf, "Documento regalo", "FS-12", "Leche entera 1L", "Pan de molde");
            // 4.62 is the sale's total, so its absence shows that prices are left off the gift
            // receipt.
            Assert.DoesNotContain("4.62", pdf);
        }

        [Fact]
        public void QuoteFromTheCartGridPrintsItsLinesAndTotals()
        {
            using (var dgv = new DataGridView())
            {
                foreach (string c in new[] { "ProductID", "Barcode", "ProductName", "Qty", "Price", "Discount", "Tax", "ReqRate", "LineaReq", "Total" })
                    dgv.Columns.Add(c, c);
                // Cells follow the column order above: qty 1, price 9.90, discount 10 %, tax 10 %,
                // and total 8.91 = 9.90 × 0.9. The call then passes the split 8.10 base + 0.81 tax
                // = 8.91.
                dgv.Rows.Add(5, "8410000000035", "Queso curado", 1m, 9.90m, 10m, 10m, 0m, 0m, 8.91m);
                string pdf = PrintPdf(() => ReceiptPrintService.PrintQuoteReceipt(ConnStr, dgv, 8.10m, 0.81m, 8.91m, "Ana", 0m, 0m, 0), Shop);
                Has(pdf, "PRESUPUESTO", "Queso curado", "1 x 9.90", "-10%", "8.91");
            }
        }

        [Fact]
        public void ValePrintsCodeAmountAndReason()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.PrintVale(ConnStr, "V-7781", 15m, ""), Shop);
            // T-0001 is expected because the vale row points at that sale.
            Has(pdf, "VALE", "V-7781", "15.00", "Devolución", "T-0001");
        }

        [Fact]
        public void SalesFlowListsTheSalesAndTheirSum()
        {
            // The caller supplies the sale numbers and totals; one entry gives an order count of 1
            // and a sum of 4.62.
            var list = new List<(string salesNo, decimal total)> { ("T-0001", 4.62m) };
            string pdf = PrintPdf(() => ReceiptPrintService.PrintSalesFlow(ConnStr, SaleTime, SaleTime, list), Shop);
            Has(pdf, "LISTADO DE VENTAS", "T-0001", "PEDIDOS: 1", "4.62");
        }

        [Fact]
        public void DailySummaryTotalsTheDaysSales()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.PrintDailySummary(ConnStr, SaleTime, SaleTime, false, 0), Shop);
            // The date is expected in yyyy-MM-dd form.
            Has(pdf, "RESUMEN DIARIO", SaleTime.ToString("yyyy-MM-dd"), "4.62", "EFECTIVO");
        }

        [Fact]
        public void DailySummaryByPaymentNetsTheChange()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.PrintDailySummaryPayCompact(ConnStr, SaleTime, SaleTime), Shop);
            // The sale took 5.00 in cash and gave 0.38 change, so the net beside EFECTIVO must be
            // 5.00 − 0.38 = 4.62.
            Assert.Matches(@"EFECTIVO\s+4\.62", pdf);
        }

        [Fact]
        public void DailySummaryByTaxGroupsTheRates()
        {
            string pdf = PrintPdf(() => ReceiptPrintService.PrintDailySummaryTaxCompact(ConnStr, SaleTime, SaleTime), Shop);
            // Tax per rate is 0.20 at 10 % and 0.42 at 21 %, listed alongside the 4.62 total.
            Has(pdf, "IVA 10%", "IVA 21%", "0.20", "0.42", "4.62");
        }

        [Fact]
        public void A4ReceiptPrintsDirectlyOnTheA4Printer()
        {
            // Both settings are needed for the direct A4 print; Dispose resets them afterwards.
            LocalSettings.Set("Checkout", "PrintA4", "1");
            LocalSettings.Set("Printer", "A4Printer", "PDF");
            string pdf = PrintPdf(() => A4PrintService.PrintA4SalesReceiptDirect(ConnStr, "T-0001", "", 0, null), Shop);
            Has(pdf, "T-0001", "Leche entera 1L", "Pan de molde", "TOTAL: 4.62", "Gracias por su visita");
        }

        [Fact]
        public void PriceTagPrintsNamePriceAndBarcodeOncePerCopy()
        {
            string name = "Aceite " + Shop;
            // r is assigned inside the lambda so the label service's result can be checked after
            // PrintPdf returns.
            var r = default(LabelPrint.PrintResult);
            string pdf = PrintPdf(() => r = LabelPrint.Instance.PrintPriceTag(new LabelPrint.PrintProduct { Name = name, Barcode = "8412345678905", Price = 7.95m }, 2), name);
            Assert.True(r.Success, r.Message);
            // pdftotext separates pages with form feeds. Two copies must therefore give exactly
            // two pages carrying both the price and the barcode.
            Assert.Equal(2, pdf.Split('\f').Count(p => p.Contains("7.95") && p.Contains("8412345678905")));
        }

        [Fact]
        public void LastOrderSummaryShowsTotalPaidAndChange()
        {
            // No print happens here; the summary is returned as text.
            Has(ReceiptPrintService.GetLastOrderSummaryText(ConnStr), "T-0001", "4.62", "5.00", "0.38");
        }

        [Fact]
        public void UnknownSaleOrMissingPrinterShowsTheMessage()
        {
            // Message returns the text of the box each failing call shows.
            Assert.Equal("未找到订单商品明细！", Message(() => ReceiptPrintService.ReprintReceipt(ConnStr, "NO-SUCH", "", 0, SaleTime)));
            Assert.Equal("没有找到流水数据。", Message(() => ReceiptPrintService.PrintSalesFlow(ConnStr, SaleTime, SaleTime, new List<(string, decimal)>())));
            // An unknown queue makes the reprint stop with a message instead of printing.
            LocalSettings.Set("Printer", "TicketPrinter", "NoSuchPrinter");
            Assert.Equal("打印机不存在：NoSuchPrinter", Message(() => ReceiptPrintService.ReprintReceipt(ConnStr, "T-0001", "", 0, SaleTime)));
            // PrintSticker reports the missing label printer in its result's Message rather than
            // in a box.
            LocalSettings.Set("Printer", "LabelPrinter", "");
            Assert.Equal("未设置标签打印机", LabelPrint.Instance.PrintSticker(new LabelPrint.PrintProduct { Name = "x", Barcode = "1" }, 1).Message);
        }
    }
}
