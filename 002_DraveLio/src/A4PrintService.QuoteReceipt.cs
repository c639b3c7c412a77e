/*
 * Renders A4 sales receipts and quotes with System.Drawing printing. For a PDF export, one
 * PrintDocument's PrintPage handler walks the sales numbers in order. Closure variables carry the
 * sale index, row cursor, render phase and page counters between callbacks, so every sale lands in
 * a single file. Per sale, BuildSalePrintContext loads data from MySQL and computes totals, and
 * CalcA4TotalPages estimates the page count. The quote entry points all reach
 * PrintA4QuoteReceiptCore, which resolves a client, reads cart rows from the grid and hands a
 * document factory to A4PrintPreviewHelper.PrintWithChoose. The column builders copy base column
 * definitions and fit their widths to the table width.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        /// <summary>
        /// Exceptions from the progress callback are swallowed throughout, so a failing progress
        /// display never stops the export. Cancellation is polled before and after each page is
        /// rendered and is signalled by throwing OperationCanceledException from inside the page
        /// handler.
        /// </summary>
        public static void ExportA4SalesListToOnePdf(
            string connStr,
            List<string> salesNos,
            string cashier,
            string pdfPath,
            Action<int, int, string> progress,
            Func<bool> cancelRequested)
        {
            if (string.IsNullOrWhiteSpace(connStr)) throw new ArgumentNullException(nameof(connStr));
            // Because an empty list is rejected here, total is at least 1, and the salesNos[0]
            // read below is always valid.
            if (salesNos == null || salesNos.Count == 0) throw new ArgumentException("salesNos empty", nameof(salesNos));
            if (string.IsNullOrWhiteSpace(pdfPath)) throw new ArgumentNullException(nameof(pdfPath));

            // Shop info is loaded and sanitized once, and the same instance is shared by every
            // sale in the export.
            var shop = LoadShopInfo(connStr);
            SanitizeShopInfo(shop);

            // These locals are captured by the PrintPage handler and persist across its calls. A
            // null currentCtx means the next page starts a new sale.
            int total = salesNos.Count;
            int saleIndex = 0;
            int currentRow = 0;
            int renderPhase = 0;
            int pageNo = 1;
            int totalPages = 1;
            SalePrintContext currentCtx = null;

            try { progress?.Invoke(0, total, total > 0 ? salesNos[0] : ""); } catch { }
            if (cancelRequested != null && cancelRequested()) throw new OperationCanceledException();

            var doc = new System.Drawing.Printing.PrintDocument();
            // PaperSize uses hundredths of an inch, so 827 x 1169 is about 210 x 297 mm. The 39
            // margins are about 1 cm each.
            doc.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);
            doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(39, 39, 39, 39);
            doc.DefaultPageSettings.Landscape = false;
            // StandardPrintController prints without the status dialog that WinForms shows by
            // default.
            doc.PrintController = new System.Drawing.Printing.StandardPrintController();

            doc.PrintPage += (sender, e) =>
            {
                if (cancelRequested != null && cancelRequested()) { e.HasMorePages = false; throw new OperationCanceledException(); }
                if (saleIndex >= total) { e.HasMorePages = false; return; }

                // At the first page of each sale, it reports progress, builds that sale's context
                // and resets the per-sale row, phase and page counters.
                if (currentCtx == null)
                {
                    string sn = salesNos[saleIndex];
                    try { progress?.Invoke(saleIndex, total, sn); } catch { }
                    if (cancelRequested != null && cancelRequested()) { e.HasMorePages = false; throw new OperationCanceledException(); }

                    currentCtx = BuildSalePrintContext(connStr, shop, sn, cashier);
                    currentRow = 0;
                    renderPhase = 0;
                    pageNo = 1;
                    // totalPages is only an estimate made from item and tax-row counts. It is
                    // passed on so pages can show "x of y", and it must use the same layout
                    // constants as PrintA4SalesPage to be correct.
                    totalPages = CalcA4TotalPages(doc,
                        currentCtx.Items != null ? currentCtx.Items.Count : 0,
                        currentCtx.Sums != null ? currentCtx.Sums.Count : 0);
                }

                // currentRow and renderPhase are passed by ref so PrintA4SalesPage can resume
                // where the previous page stopped. It sets e.HasMorePages when the current sale
                // needs another page.
                PrintA4SalesPage(e, connStr, shop, currentCtx.Client, currentCtx.Fiscal, currentCtx.Items, currentCtx.Sums, ref currentRow,
                    currentCtx.OrderDiscountRate, currentCtx.DiscAmount, currentCtx.Cash, currentCtx.Card, currentCtx.Other, currentCtx.Change,
                    currentCtx.Cashier, currentCtx.SalesNo, currentCtx.SaleTime, currentCtx.GrandTotal, currentCtx.ExtraFooterLines,
                    pageNo, totalPages, currentCtx.IsFullInvoice, ref renderPhase);

                if (cancelRequested != null && cancelRequested()) { e.HasMorePages = false; throw new OperationCanceledException(); }

                // The same sale continues, so only the page number advances and currentCtx is
                // kept.
                if (e.HasMorePages) { pageNo++; return; }

                // The current sale is finished. Progress reports the count of completed sales and
                // the next sales number, or an empty string after the last one.
                saleIndex++;
                try
                {
                    string nextSn = (saleIndex < total) ? salesNos[saleIndex] : "";
                    progress?.Invoke(saleIndex, total, nextSn);
                }
                catch { }

                // Clearing currentCtx and forcing HasMorePages keeps the same print job going, so
                // the next sale starts on a fresh page of the same PDF. After the last sale,
                // HasMorePages stays as PrintA4SalesPage left it, which ends the document.
                if (saleIndex < total)
                {
                    if (cancelRequested != null && cancelRequested()) { e.HasMorePages = false; throw new OperationCanceledException(); }
                    currentCtx = null;
                    e.HasMorePages = true;
                }
            };

            // Dispose runs in finally with its own failures swallowed, so they cannot hide an
            // exception from the export itself.
            try { SaveDocumentAsPdf(doc, pdfPath); }
            finally { try { doc.Dispose(); } catch { } }
        }

        /// <summary>
        /// Gathers one sale's time, client, line items, order header, document type and fiscal data
        /// into a SalePrintContext. It throws when the sales number is blank or when details or
        /// header are missing. Example: gross 100.00 at a 10% rate gives a discount of 10.00. Tax
        /// ReqAmount totaling 5.20 then gives a grand total of 95.20, and 100.00 paid gives change
        /// of 4.80. Change is not clamped, so underpayment yields a negative value.
        /// </summary>
        private static SalePrintContext BuildSalePrintContext(
            string connStr,
            ShopInfo shop,
            string salesNo,
            string cashier)
        {
            if (string.IsNullOrWhiteSpace(salesNo)) throw new Exception("SalesNo empty");

            // A sale without a stored time is printed with the current time.
            DateTime saleTime = GetSalesTime(connStr, salesNo) ?? DateTime.Now;
            int cliId = GetSalesClientId(connStr, salesNo);

            var dt = GetOrderDetails(connStr, salesNo);
            if (dt == null) throw new Exception("未找到订单商品明细：" + salesNo);

            var order = GetOrderInfo(connStr, salesNo);
            if (order == null) throw new Exception("未找到订单头信息：" + salesNo);

            int docType = GetSalesDocType(connStr, salesNo);
            // A client is loaded only for a positive id. Fiscal data is skipped for document type
            // 1, and only type 2 is flagged as a full invoice.
            var client = cliId > 0 ? GetClientInfo(connStr, cliId) : null;
            var fiscal = docType == 1 ? null : GetFiscalInfo(connStr, salesNo);

            // Rows are merged before the tax summary is built, so the summary sees one entry per
            // merged item.
            var items = MergeCartItems(ReadCartItems(dt));
            var sums = BuildTaxSummary(items);

            decimal subtotalGross = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
            decimal discAmount = 0m;
            if (order.OrderDiscountRate > 0m)
                discAmount = Math.Round(subtotalGross * order.OrderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero);

            // grandTotal first holds the rounded sum of tax ReqAmount and then becomes gross minus
            // discount plus that sum. Each step is rounded to 2 decimals away from zero.
            decimal grandTotal = Math.Round(sums.Sum(it => it.ReqAmount), 2, MidpointRounding.AwayFromZero);
            grandTotal = Math.Round(subtotalGross - discAmount + grandTotal, 2, MidpointRounding.AwayFromZero);
            decimal change = Math.Round((order.Cash + order.Card + order.Other) - grandTotal, 2, MidpointRounding.AwayFromZero);

            return new SalePrintContext
            {
                SalesNo = salesNo,
                SaleTime = saleTime,
                Cashier = ResolveReprintCashier(connStr, salesNo, cashier),
                SalesDocType = docType,
                IsFullInvoice = docType == 2,
                Client = client,
                Fiscal = fiscal,
                Items = items,
                Sums = sums,
                OrderDiscountRate = order.OrderDiscountRate,
                DiscAmount = discAmount,
                Cash = order.Cash,
                Card = order.Card,
                Other = order.Other,
                Change = change,
                GrandTotal = grandTotal,
                ExtraFooterLines = null
            };
        }

        /// <summary>
        /// Prints a document to a PDF file through the Windows "Microsoft Print to PDF" printer,
        /// matched case-insensitively. It throws when that printer is not installed.
        /// </summary>
        private static void PrintDocumentToPdf(System.Drawing.Printing.PrintDocument doc, string pdfPath)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(pdfPath)) throw new ArgumentNullException(nameof(pdfPath));

            string pdfPrinter = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .FirstOrDefault(p => string.Equals(p, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(pdfPrinter))
                throw new Exception("系统未找到 \"Microsoft Print to PDF\" 打印机。 ");

            string dir = Path.GetDirectoryName(pdfPath);
            // GetDirectoryName gives an empty or null result for a bare file name, so a directory
            // is created only when the path names one.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            doc.PrinterSettings.PrinterName = pdfPrinter;
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = pdfPath;
            doc.PrintController = new System.Drawing.Printing.StandardPrintController();
            doc.Print();
        }

        /// <summary>
        /// Passes client id 0, so the core resolves the client itself. Note that the core takes
        /// cashier before discRate, unlike this signature.
        /// </summary>
        public static void PrintA4QuoteReceipt(string connStr, DataGridView dgvCart,
            decimal subtotalNet, decimal taxTotal, decimal total,
            decimal discRate, decimal discAmount, string cashier, string quoteNo)
        {
            PrintA4QuoteReceiptCore(connStr, dgvCart, subtotalNet, taxTotal, total, cashier, discRate, discAmount, 0, quoteNo);
        }

        public static void PrintQuoteA4(string connStr, DataGridView dgvCart,
            decimal subtotalNet, decimal taxTotal, decimal total, string cashier,
            decimal discRate, decimal discAmount, int clientId)
        {
            // The quote number is a yyyyMMdd-HHmmss timestamp. The core then uses it both in the
            // client lookup by quote number and as the email file key.
            string quoteNoLike = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            PrintA4QuoteReceiptCore(connStr, dgvCart, subtotalNet, taxTotal, total,
                cashier, discRate, discAmount, clientId, quoteNoLike);
        }

        public static void PrintPresupuestoA4(string connStr, DataGridView dgvCart,
            decimal subtotalNet, decimal taxTotal, decimal total, string cashier,
            decimal discRate, decimal discAmount, int clientId)
        {
            PrintQuoteA4(connStr, dgvCart, subtotalNet, taxTotal, total,
                cashier, discRate, discAmount, clientId);
        }

        /// <summary>
        /// All failures are reported in a message box and not rethrown to the caller.
        /// </summary>
        private static void PrintA4QuoteReceiptCore(string connStr, DataGridView dgvCart,
            decimal subtotalNet, decimal taxTotal, decimal total,
            string cashier, decimal discRate, decimal discAmount, int clientId, string quoteNo)
        {
            try
            {
                // Without a configured budget printer, it shows an error and prints nothing.
                string printerName = GetBudgetA4PrinterName();
                if (string.IsNullOrEmpty(printerName))
                {
                    MessageBox.Show("未找到预算单打印机配置", "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var shop = LoadShopInfo(connStr);
                // BudgetMode 1 selects the full budget layout, both in PrintA4QuotePage and in the
                // preview chooser.
                bool isFullBudget = shop != null && shop.BudgetMode == 1;

                // An explicit positive client id wins. Otherwise the id comes from Sales by quote
                // number, then from LocalSettings keys in this order: Checkout/ClientID,
                // Sales/ClientID, Factura/ClientID, Invoice/ClientID, Checkout/CurrentClientID.
                // The first positive value is used, and read failures count as not found.
                int useClientId = clientId;
                if (useClientId <= 0)
                {
                    // 优先从 DB (Sales.ClientID 根据 QuoteNo) 取当前订单的客户
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(quoteNo))
                            useClientId = GetSalesClientId(connStr, quoteNo);
                    }
                    catch { useClientId = 0; }
                    if (useClientId <= 0)
                    {
                        try { useClientId = LocalSettings.GetInt("Checkout", "ClientID", 0); } catch { useClientId = 0; }
                        if (useClientId <= 0)
                        {
                            try { useClientId = LocalSettings.GetInt("Sales", "ClientID", 0); } catch { }
                        }
                        if (useClientId <= 0)
                        {
                            try { useClientId = LocalSettings.GetInt("Factura", "ClientID", 0); } catch { }
                        }
                        if (useClientId <= 0)
                        {
                            try { useClientId = LocalSettings.GetInt("Invoice", "ClientID", 0); } catch { }
                        }
                        if (useClientId <= 0)
                        {
                            try { useClientId = LocalSettings.GetInt("Checkout", "CurrentClientID", 0); } catch { }
                        }
                    }
                }

                // With no resolved client, a null client is passed to the page renderer.
                var quoteClient = useClientId > 0 ? GetClientInfo(connStr, useClientId) : null;

                var items = MergeCartItems(ReadCartItems(dgvCart));
                var sums = BuildTaxSummary(items);

                string clientEmail = quoteClient != null ? quoteClient.Email : null;
                // The email file key falls back to QUOTE_ plus a yyyyMMdd_HHmmss timestamp when
                // the quote number is blank.
                string emailFileKey = (!string.IsNullOrWhiteSpace(quoteNo)) ? quoteNo : ("QUOTE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                // PrintWithChoose receives a factory, not a document. Each call creates a new
                // PrintDocument with its own currentRow and pageNo, so every preview or print
                // restarts from the first row.
                A4PrintPreviewHelper.PrintWithChoose(null, () =>
                {
                    int currentRow = 0;
                    int pageNo = 1;
                    var doc = new System.Drawing.Printing.PrintDocument();
                    doc.PrinterSettings.PrinterName = printerName;
                    try
                    {
                        bool twoCopies = shop != null && shop.PrintQuotationA4TwoCopies;
                        // The copy count depends on the shop setting. A failure while setting it
                        // is ignored, so printing continues with the printer's default.
                        doc.PrinterSettings.Copies = twoCopies ? (short)2 : (short)1;
                    }
                    catch { }
                    doc.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);
                    doc.DefaultPageSettings.Landscape = false;
                    // Margins are left, right, top and bottom: 40, 40, 35 and 35 hundredths of an
                    // inch.
                    doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(40, 40, 35, 35);
                    doc.PrintController = new System.Drawing.Printing.StandardPrintController();
                    doc.PrintPage += (sender, e) =>
                {
                        // Quote pages receive only the running page number, with no total-page
                        // estimate.
                        PrintA4QuotePage(e, shop, quoteClient, items, sums, ref currentRow,
                            discRate, discAmount, cashier, quoteNo, pageNo, isFullBudget);
                        if (e.HasMorePages) pageNo++;
                    };
                    return doc;
                }, isFullBudget, clientEmail, emailFileKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show("A4预算单打印失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies DetailColsBase so the shared definitions stay unchanged, then renames the Iva
        /// column to the tax name plus "%". Columns from index 3 onward shrink to 70%, with a
        /// minimum of 40: 100 becomes 70, and 50 becomes 35 and is raised to 40. Widths are then
        /// fitted to tableW, with column 2 taking up the difference, which needs at least three
        /// columns.
        /// </summary>
        private static ColDef[] BuildDetailColsForPage(int tableW, string taxName)
        {
            var cols = new ColDef[DetailColsBase.Length];
            for (int i = 0; i < DetailColsBase.Length; i++)
            {
                cols[i] = new ColDef { Key = DetailColsBase[i].Key, Title = DetailColsBase[i].Title, Width = DetailColsBase[i].Width, Align = DetailColsBase[i].Align };
            }

            string vat = NormalizeTaxName(taxName);
            if (string.IsNullOrWhiteSpace(vat)) vat = "IVA";
            for (int i = 0; i < cols.Length; i++)
            {
                if (string.Equals(cols[i].Key, "Iva", StringComparison.OrdinalIgnoreCase))
                    cols[i].Title = vat + "%";
            }

            for (int i = 3; i < cols.Length; i++)
            {
                cols[i].Width = (int)Math.Round(cols[i].Width * 0.70);
                if (cols[i].Width < 40) cols[i].Width = 40;
            }

            int baseW = cols.Sum(c => c.Width);
            if (baseW <= 0) return cols;

            // When too wide, each width is scaled down with Floor and held at 35 or more. The
            // remainder goes to column 2, at least 60. Because of the minimums, that remainder can
            // be negative and the total can still differ from tableW.
            if (baseW > tableW)
            {
                double factor = (double)tableW / (double)baseW;
                int acc = 0;
                for (int i = 0; i < cols.Length; i++)
                {
                    int w = (int)Math.Floor(cols[i].Width * factor);
                    if (w < 35) w = 35;
                    cols[i].Width = w;
                    acc += w;
                }
                int diff = tableW - acc;
                cols[2].Width = Math.Max(60, cols[2].Width + diff);
            }
            else if (baseW < tableW)
            {
                // When narrower than the table, column 2 absorbs all the spare width.
                cols[2].Width = cols[2].Width + (tableW - baseW);
            }

            return cols;
        }

        /// <summary>
        /// Copies TaxCols and retitles them with the tax name: Iva becomes "&lt;name&gt;%", and
        /// IvaAmt becomes "Importe &lt;name&gt;". Widths are not changed.
        /// </summary>
        private static ColDef[] BuildTaxCols(string taxName)
        {
            string vat = NormalizeTaxName(taxName);
            var cols = new ColDef[TaxCols.Length];
            for (int i = 0; i < TaxCols.Length; i++)
            {
                cols[i] = new ColDef { Key = TaxCols[i].Key, Title = TaxCols[i].Title, Width = TaxCols[i].Width, Align = TaxCols[i].Align };
            }

            for (int i = 0; i < cols.Length; i++)
            {
                if (string.Equals(cols[i].Key, "Iva", StringComparison.OrdinalIgnoreCase))
                    cols[i].Title = vat + "%";
                else if (string.Equals(cols[i].Key, "IvaAmt", StringComparison.OrdinalIgnoreCase))
                    cols[i].Title = "Importe " + vat;
            }
            return cols;
        }

        /// <summary>
        /// A null or blank name becomes "IVA". Any other name is returned trimmed.
        /// </summary>
        private static string NormalizeTaxName(string taxName)
        {
            string vat = (taxName ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(vat)) return vat;
            return "IVA";
        }

        /// <summary>
        /// Six localized columns with base widths totaling 790 are scaled to tableW, with a minimum
        /// of 40 each. The rounding remainder goes to the last column. Example for 711: the factor
        /// is 0.9 and the widths are 144, 270, 68, 77, 63 and 90, which sum to 712, so Sub becomes
        /// 89.
        /// </summary>
        private static ColDef[] BuildDetailColsForQuoteSimple(int tableW)
        {
            var cols = new List<ColDef>
            {
                new ColDef{ Key="Barcode", Title=RT("a4.col.barcode", "Código"), Width=160, Align=System.Drawing.StringAlignment.Center },
                new ColDef{ Key="Name",    Title=RT("a4.col.article", "Artículo"), Width=300, Align=System.Drawing.StringAlignment.Near   },
                new ColDef{ Key="Qty",     Title=RT("a4.col.qty", "Cant."), Width=75,  Align=System.Drawing.StringAlignment.Far    },
                new ColDef{ Key="Price",   Title=RT("a4.col.price", "Precio"), Width=85,  Align=System.Drawing.StringAlignment.Far    },
                new ColDef{ Key="Disc",    Title=RT("a4.col.discount", "DTO%"), Width=70,  Align=System.Drawing.StringAlignment.Far    },
                new ColDef{ Key="Sub",     Title=RT("a4.col.subtotal", "Subtotal"), Width=100, Align=System.Drawing.StringAlignment.Far    },
            };

            int baseW = cols.Sum(c => c.Width);
            if (baseW <= 0) return cols.ToArray();

            if (baseW != tableW)
            {
                double factor = (double)tableW / (double)baseW;
                int acc = 0;
                for (int i = 0; i < cols.Count; i++)
                {
                    int w = (int)Math.Round(cols[i].Width * factor, MidpointRounding.AwayFromZero);
                    if (w < 40) w = 40;
                    cols[i].Width = w;
                    acc += w;
                }
                int diff = tableW - acc;
                if (cols.Count > 0) cols[cols.Count - 1].Width += diff;
            }
            return cols.ToArray();
        }

        /// <summary>
        /// Three columns with base widths totaling 690 are scaled to tableW, with a minimum of 50
        /// each. The remainder goes to column 1, the article name.
        /// </summary>
        private static ColDef[] BuildDetailColsForGiftSimple(int tableW)
        {
            var cols = new List<ColDef>
            {
                new ColDef{ Key="Barcode", Title=RT("a4.col.barcode", "Código"), Width=170, Align=System.Drawing.StringAlignment.Center },
                new ColDef{ Key="Name",    Title=RT("a4.col.article", "Artículo"), Width=430, Align=System.Drawing.StringAlignment.Near   },
                new ColDef{ Key="Qty",     Title=RT("a4.col.qty", "Cant."), Width=90,  Align=System.Drawing.StringAlignment.Far    },
            };

            int baseW = cols.Sum(c => c.Width);
            if (baseW <= 0) return cols.ToArray();

            if (baseW != tableW)
            {
                double factor = (double)tableW / (double)baseW;
                int acc = 0;
                for (int i = 0; i < cols.Count; i++)
                {
                    int w = (int)Math.Round(cols[i].Width * factor, MidpointRounding.AwayFromZero);
                    if (w < 50) w = 50;
                    cols[i].Width = w;
                    acc += w;
                }
                int diff = tableW - acc;
                if (cols.Count > 1) cols[1].Width += diff;
            }
            return cols.ToArray();
        }

        /// <summary>
        /// Estimates pages from fixed layout constants, returning 1 for zero items or on any error.
        /// For the export page, the available height is 1091 and 37 rows fit per page. A last page
        /// holding the summary fits 31 rows, and with one tax row and the tax footer it fits 23. So
        /// 23 items give 1 page, 24 to 37 items give 2, and 50 items give 37 rows on page 1 with 13
        /// on page 2.
        /// </summary>
        private static int CalcA4TotalPages(System.Drawing.Printing.PrintDocument doc, int itemCount, int taxCount)
        {
            try
            {
                if (itemCount <= 0) return 1;

                var ps = doc.DefaultPageSettings;
                int paperH = ps.PaperSize.Height;
                int marginTop = ps.Margins.Top;
                int marginBottom = ps.Margins.Bottom;
                int availH = paperH - marginTop - marginBottom;

                int footerY = 16;
                int firstTableY = 240;
                int rowH = 22;

                int summaryReserve = CalcA4SummaryReserveHeight();
                int taxFooterReserve = CalcA4TaxFooterReserveHeight(taxCount);

                int rowsPerPage = (availH - footerY - firstTableY) / rowH;
                if (rowsPerPage < 1) rowsPerPage = 1;

                int rowsPerPageLastReserved = (availH - footerY - firstTableY - summaryReserve) / rowH;
                if (rowsPerPageLastReserved < 0) rowsPerPageLastReserved = 0;

                int rowsPerPageLastAll = (availH - footerY - firstTableY - summaryReserve - taxFooterReserve) / rowH;
                if (rowsPerPageLastAll < 0) rowsPerPageLastAll = 0;

                int pages = 0;
                int left = itemCount;
                while (left > 0)
                {
                    pages++;
                    if (left <= rowsPerPageLastAll) break;
                    // The rows fit, but the footer does not, so it spills onto one extra page.
                    if (left <= rowsPerPageLastReserved) { pages++; break; }
                    if (left <= rowsPerPage) { pages++; break; }
                    left -= rowsPerPage;
                    if (left <= 0) break;
                    // Caps the loop at about a thousand pages as a safety stop.
                    if (pages > 999) break;
                }

                return pages < 1 ? 1 : pages;
            }
            catch
            {
                return 1;
            }
        }

        private static int CalcA4SummaryReserveHeight()
        {
            return 132;
        }

        /// <summary>
        /// Reserves 22 per tax row plus fixed header and total space, with a negative count treated
        /// as 0, and adds fixed extras of 78 and 18. One tax row gives 90 + 96 = 186.
        /// </summary>
        private static int CalcA4TaxFooterReserveHeight(int taxCount)
        {
            int taxH = 22;
            int taxReserveBase = 32 + Math.Max(0, taxCount) * taxH + 2 + taxH + 12;
            const int hasRemarkReserveExtra = 78;
            const int taxReserveExtra = 18;
            return taxReserveBase + hasRemarkReserveExtra + taxReserveExtra;
        }

        /// <summary>
        /// Combines the 132 reserved for the summary with the tax footer reserve to give the space
        /// the last page needs below the item rows.
        /// </summary>
        private static int CalcA4LastPageReserveHeight(int taxCount)
        {
            return CalcA4SummaryReserveHeight() + CalcA4TaxFooterReserveHeight(taxCount);
        }
    }
}
