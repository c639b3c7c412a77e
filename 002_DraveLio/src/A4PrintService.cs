/*
 * Builds A4 sales receipts, invoices and gift receipts for a sale and sends them to print,
 * preview, PDF or email. Each entry point first gathers the shop, client, fiscal data and cart
 * lines, either from a live cart grid or from the stored order. It merges the lines, builds a tax
 * summary and computes the totals. It then hands a factory of fresh PrintDocument objects to a
 * preview or print helper, and PrintA4SalesPage or PrintA4GiftPage draws each page. Column titles
 * and captions come from per-language INI files, which are loaded once per language code into a
 * shared cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        private const int MLeft = 40;
        private const int MTop = 35;
        private const int MRight = 40;
        private const int MBottom = 35;

        /// <summary>
        /// Stores the normalized code before re-titling the columns, because
        /// ApplyA4ColumnTranslations resolves each title through RT, which reads
        /// currentReceiptLanguage.
        /// </summary>
        private static void SetCurrentReceiptLanguage(string langCode)
        {
            // Null or blank input falls back to Spanish, and case is folded, so " EN " becomes
            // "en".
            langCode = (langCode ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(langCode)) langCode = "es";
            currentReceiptLanguage = langCode;
            ApplyA4ColumnTranslations();
        }

        /// <summary>
        /// Resolves a caption in three steps: the current language file, then the Spanish file,
        /// then the caller's fallback. Any exception during lookup also ends in the fallback, and a
        /// null fallback comes back as "".
        /// </summary>
        private static string RT(string key, string fallback)
        {
            try
            {
                string lang = (currentReceiptLanguage ?? "es").Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(lang)) lang = "es";

                // An entry that is present but has an empty value counts as missing, so a blank
                // line such as "a4.col.qty=" in a translation file falls through to Spanish.
                Dictionary<string, string> dict = LoadReceiptLang(lang);
                string val;
                if (dict != null && dict.TryGetValue(key, out val) && !string.IsNullOrEmpty(val))
                    return val;

                // The Spanish retry is skipped when Spanish is already current, which avoids a
                // second identical lookup.
                if (!lang.Equals("es", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<string, string> esDict = LoadReceiptLang("es");
                    if (esDict != null && esDict.TryGetValue(key, out val) && !string.IsNullOrEmpty(val))
                        return val;
                }
            }
            catch
            {
            }

            return fallback ?? "";
        }

        /// <summary>
        /// Supplies the second-choice encoding for translation files: GB2312 when the runtime can
        /// provide it, otherwise the platform default encoding.
        /// </summary>
        private static Encoding GetIniEncoding()
        {
            try { return Encoding.GetEncoding("GB2312"); }
            catch { return Encoding.Default; }
        }

        /// <summary>
        /// Parses lang/receipt.&lt;code&gt;.ini under the application base directory into a
        /// case-insensitive key/value map and caches the result per code. A missing or unreadable
        /// file yields an empty map, and that empty map is also cached, so the file is not read
        /// again while the cache holds it.
        /// </summary>
        private static Dictionary<string, string> LoadReceiptLang(string langCode)
        {
            langCode = (langCode ?? "es").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(langCode)) langCode = "es";

            Dictionary<string, string> cached;
            // Cache hits return the same dictionary instance each time, so callers must not modify
            // it.
            if (receiptLangCache.TryGetValue(langCode, out cached))
                return cached;

            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // For code "en" the path is <base>/lang/receipt.en.ini.
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "receipt." + langCode + ".ini");
                if (File.Exists(file))
                {
                    string[] lines;
                    // UTF-8 without BOM is tried first; the alternate encoding is used only if
                    // that read throws.
                    try { lines = File.ReadAllLines(file, new UTF8Encoding(false)); }
                    catch { lines = File.ReadAllLines(file, GetIniEncoding()); }

                    foreach (string raw in lines)
                    {
                        string line = (raw ?? "").Trim();
                        if (line.Length == 0) continue;
                        if (line.StartsWith(";", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                        // Section headers are skipped rather than tracked, so keys from every
                        // section land in one map, and a repeated key keeps its last value.
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) continue;

                        // The split is at the first '=', so the value may itself contain '='. A
                        // line with no '=' or starting with '=' has no key and is ignored.
                        int idx = line.IndexOf('=');
                        if (idx <= 0) continue;

                        string k = line.Substring(0, idx).Trim();
                        string v = line.Substring(idx + 1).Trim();
                        if (k.Length == 0) continue;

                        // "Total\nIVA" written with a literal backslash-n in the file becomes a
                        // two-line caption.
                        dict[k] = v.Replace("\\n", "\n");
                    }
                }
            }
            catch
            {
            }

            // This runs even after a failed read, which records the empty map for this code.
            receiptLangCache[langCode] = dict;
            return dict;
        }

        /// <summary>
        /// Overwrites the Title of the shared static column definitions by matching each Key.
        /// Titles therefore stay in effect for later prints until the language is set again. Keys
        /// not listed keep their existing titles, and an exception stops the loop partway without
        /// being reported.
        /// </summary>
        private static void ApplyA4ColumnTranslations()
        {
            try
            {
                // Both tables use the same "a4.col.iva" and "a4.col.req" keys, so the IVA% and
                // REQ% headings always match between the line table and the tax table.
                foreach (ColDef c in DetailColsBase)
                {
                    if (c == null) continue;
                    if (c.Key == "Barcode") c.Title = RT("a4.col.barcode_long", "Código de barras");
                    else if (c.Key == "Name") c.Title = RT("a4.col.name_long", "Nombre Artículo");
                    else if (c.Key == "Price") c.Title = RT("a4.col.price", "Precio");
                    else if (c.Key == "Qty") c.Title = RT("a4.col.qty", "Cant.");
                    else if (c.Key == "Disc") c.Title = RT("a4.col.discount", "DTO%");
                    else if (c.Key == "Iva") c.Title = RT("a4.col.iva", "IVA%");
                    else if (c.Key == "ReqPct") c.Title = RT("a4.col.req", "REQ%");
                    else if (c.Key == "Sub") c.Title = RT("a4.col.sum", "Suma");
                }

                foreach (ColDef c in TaxCols)
                {
                    if (c == null) continue;
                    if (c.Key == "Iva") c.Title = RT("a4.col.iva", "IVA%");
                    else if (c.Key == "Base") c.Title = RT("a4.col.base", "Base Imponible");
                    else if (c.Key == "IvaAmt") c.Title = RT("a4.col.iva_amount", "Importe IVA");
                    else if (c.Key == "ReqPct") c.Title = RT("a4.col.req", "REQ%");
                    else if (c.Key == "ReqAmt") c.Title = RT("a4.col.req_amount", "Importe REQ");
                    else if (c.Key == "Sub") c.Title = RT("a4.col.subtotal", "Subtotal");
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Entry point that takes precomputed totals from the caller, but only cashDiscount rate
        /// and the payment amounts are forwarded. Subtotal, tax, total, discount amount and change
        /// are recomputed from the cart by the inner overload.
        /// </summary>
        public static void PrintA4SalesReceipt(
    string connStr,
    DataGridView dgvCart,
    decimal subtotalNet,
    decimal taxTotal,
    decimal total,
    decimal discRate,
    decimal discAmount,
    decimal cash,
    decimal card,
    decimal other,
    decimal change,
    string cashier,
    string salesNo)
        {
            // With a sale number the receipt is rebuilt from the stored order instead of the grid.
            // ReprintA4SalesReceipt calls the eleven-argument overload, not this one, so the two
            // methods do not recurse.
            if (!string.IsNullOrWhiteSpace(salesNo))
            {
                ReprintA4SalesReceipt(connStr, salesNo, cashier);
                return;
            }

            // Reached only when salesNo is null or blank, so these lookups run with that blank
            // number. The sale time falls back to the current time when no value comes back.
            int clientId = GetSalesClientId(connStr, salesNo);
            DateTime saleTime = GetSalesTime(connStr, salesNo) ?? DateTime.Now;

            // 交由內部已實作的舊版 A4 引擎處理 (讀取 dgvCart 資料列印)
            PrintA4SalesReceipt(
                connStr,
                dgvCart,
                discRate,
                cash,
                card,
                other,
                cashier,
                salesNo,
                clientId,
                saleTime,
                null
            );
        }

        public static void PrintA4SalesReceipt(string connStr, DataGridView dgvCart, decimal orderDiscountRate, decimal cash, decimal card, decimal other,
      string cashier, string salesNo, int clientId, DateTime saleTime, string[] extraFooterLines = null)
        {
            try
            {
                ShopInfo shop = LoadShopInfo(connStr);
                // The client is looked up only for a positive id, and the email is taken only when
                // it is non-blank. It is trimmed and later offered to the output helper for
                // sending.
                ClientInfo client = clientId > 0 ? GetClientInfo(connStr, clientId) : null;
                string clientEmail = null;

                if (clientId > 0)
                {
                    if (client != null && !string.IsNullOrWhiteSpace(client.Email))
                        clientEmail = client.Email.Trim();
                }

                FiscalInfo fiscal = GetFiscalInfo(connStr, salesNo);

                // The grid rows are read, then merged, and the tax summary is built from the
                // merged list, so page layout and totals both use the merged lines.
                List<CartItem> cartItems = ReadCartItems(dgvCart);
                List<CartItem> items = MergeCartItems(cartItems);
                List<TaxSumRow> sums = BuildTaxSummary(items);

                // Totals are rounded to cents with midpoint away from zero. Example: lines summing
                // 100.00 with a 10% order discount give discAmount 10.00.
                decimal subtotalNet = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
                decimal discAmount = 0m;
                if (orderDiscountRate > 0)
                    discAmount = Math.Round(subtotalNet * orderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero);
                // The added tax is the rounded sum of the summary rows' ReqAmount. Continuing the
                // example, ReqAmount rows of 5.20 give grandTotal 100.00 − 10.00 + 5.20 = 95.20.
                decimal taxTotal = Math.Round(sums.Sum(it => it.ReqAmount), 2, MidpointRounding.AwayFromZero);
                decimal grandTotal = Math.Round(subtotalNet - discAmount + taxTotal, 2, MidpointRounding.AwayFromZero);

                decimal sumPaid = cash + card + other;
                // Change is payments minus total. Paying 100.00 against 95.20 gives 4.80, and
                // underpayment gives a negative value.
                decimal change2 = Math.Round(sumPaid - grandTotal, 2, MidpointRounding.AwayFromZero);

                // Names the PDF after the printed document number when one exists, otherwise "A4_"
                // plus the current local time formatted as yyyyMMdd_HHmmss.
                string docNoForPdfFile = GetPrintedFacturaNoLikeTicket(connStr, salesNo);
                if (string.IsNullOrWhiteSpace(docNoForPdfFile))
                    docNoForPdfFile = "A4_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // The helper receives a factory rather than a document. Each call builds a new
                // PrintDocument with its own row, phase and page counters, so a preview pass and a
                // later print pass both start from the first row.
                Func<PrintDocument> createDoc = () =>
                {
                    // The counters are captured by the PrintPage handler and passed by ref, so
                    // PrintA4SalesPage advances them from one page event to the next.
                    int currentRow = 0;
                    int renderPhase = 0;
                    int pageNo = 1;

                    PrintDocument pd = new PrintDocument();
                    // The page count is computed once per document from the merged item count and
                    // tax-row count, and is then passed to every page.
                    int totalPages = CalcA4TotalPages(pd, items.Count, sums.Count);

                    string a4Printer = GetA4PrinterName();
                    if (!string.IsNullOrWhiteSpace(a4Printer))
                        pd.PrinterSettings.PrinterName = a4Printer;
                    try
                    {
                        // Invoices and tickets each have their own two-copies shop flag, and a
                        // null shop means one copy. Any failure while setting copies is ignored,
                        // which leaves the printer's default.
                        bool twoCopies = IsFullInvoiceDocument(connStr, salesNo)
                            ? (shop != null && shop.PrintInvoiceA4TwoCopies)
                            : (shop != null && shop.PrintTicketA4TwoCopies);
                        pd.PrinterSettings.Copies = (twoCopies ? (short)2 : (short)1);
                    }
                    catch { }
                    // PaperSize is in hundredths of an inch, so 827 x 1169 is 8.27 x 11.69 in,
                    // which is A4 portrait.
                    pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                    // Margins are also in hundredths of an inch: 39 is about 0.39 in, or roughly 1
                    // cm, on each side.
                    pd.DefaultPageSettings.Margins = new Margins(39, 39, 39, 39);
                    pd.DefaultPageSettings.Landscape = false;

                    // StandardPrintController prints without the default "printing page" progress
                    // dialog.
                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += (sender, e) =>
                    {
                        // The full-invoice check is evaluated again for every page here. The page
                        // number is incremented only when the renderer sets HasMorePages, so the
                        // last page keeps its number.
                        PrintA4SalesPage(e, connStr, shop, client, fiscal, items, sums, ref currentRow, orderDiscountRate, discAmount, cash, card, other, change2, cashier, salesNo, saleTime, grandTotal, extraFooterLines, pageNo, totalPages, IsFullInvoiceDocument(connStr, salesNo), ref renderPhase);
                        if (e.HasMorePages) pageNo++;
                    };
                    return pd;
                };

                // No owner window is passed. The full-invoice flag, client email and file name go
                // to the helper, which decides between preview, print, PDF and email.
                A4PrintPreviewHelper.PrintWithChoose(null, createDoc, IsFullInvoiceDocument(connStr, salesNo), clientEmail, docNoForPdfFile);
            }
            catch (Exception ex)
            {
                // Failures are reported in a message box and not rethrown, so callers continue
                // after a failed print.
                MessageBox.Show("A4打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds a stored sale and shows it in the WebView2 preview form instead of printing
        /// directly. The computation repeats TryBuildReprintA4Context, but no copies setting is
        /// applied.
        /// </summary>
        public static void OpenA4SalesReceiptPreview(string connStr, string salesNo, string cashier, int clientId = 0, string[] extraFooterLines = null)
        {
            try
            {
                // The stored sale time is used when present, otherwise the current time. The
                // cashier is resolved against the stored sale, and the client id is read from the
                // sale unless the caller supplied a positive one.
                DateTime saleTime = GetSalesTime(connStr, salesNo) ?? DateTime.Now;
                cashier = ResolveReprintCashier(connStr, salesNo, cashier);
                if (clientId <= 0) clientId = GetSalesClientId(connStr, salesNo);

                // The stored lines come back as a DataGridView, so the same ReadCartItems path
                // serves live and stored sales. A null grid aborts with a message.
                DataGridView dgvCart = GetOrderDetails(connStr, salesNo);
                if (dgvCart == null)
                {
                    MessageBox.Show("未找到订单商品明细！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The order header supplies the discount rate and the three payment amounts used
                // for the totals and change.
                OrderInfo order = GetOrderInfo(connStr, salesNo);
                if (order == null)
                {
                    MessageBox.Show("未找到订单头信息！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                ShopInfo shop = LoadShopInfo(connStr);
                ClientInfo client = clientId > 0 ? GetClientInfo(connStr, clientId) : null;

                string clientEmail = null;
                if (clientId > 0)
                {
                    if (client != null && !string.IsNullOrWhiteSpace(client.Email))
                        clientEmail = client.Email.Trim();
                }

                FiscalInfo fiscal = GetFiscalInfo(connStr, salesNo);

                List<CartItem> cartItems = ReadCartItems(dgvCart);
                List<CartItem> items = MergeCartItems(cartItems);
                List<TaxSumRow> sums = BuildTaxSummary(items);

                decimal subtotalNet = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
                decimal discAmount = 0m;
                if (order.OrderDiscountRate > 0)
                    discAmount = Math.Round(subtotalNet * order.OrderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero);
                decimal taxTotal = Math.Round(sums.Sum(it => it.ReqAmount), 2, MidpointRounding.AwayFromZero);
                decimal grandTotal = Math.Round(subtotalNet - discAmount + taxTotal, 2, MidpointRounding.AwayFromZero);

                decimal sumPaid = order.Cash + order.Card + order.Other;
                decimal change2 = Math.Round(sumPaid - grandTotal, 2, MidpointRounding.AwayFromZero);

                string docNoForPdfFile = GetPrintedFacturaNoLikeTicket(connStr, salesNo);
                if (string.IsNullOrWhiteSpace(docNoForPdfFile))
                    docNoForPdfFile = "A4_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                Func<PrintDocument> createDoc = () =>
                {
                    int currentRow = 0;
                    int renderPhase = 0;
                    int pageNo = 1;

                    PrintDocument pd = new PrintDocument();
                    int totalPages = CalcA4TotalPages(pd, items.Count, sums.Count);

                    string a4Printer = GetA4PrinterName();
                    if (!string.IsNullOrWhiteSpace(a4Printer))
                        pd.PrinterSettings.PrinterName = a4Printer;
                    pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                    pd.DefaultPageSettings.Margins = new Margins(39, 39, 39, 39);
                    pd.DefaultPageSettings.Landscape = false;

                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += (sender, e) =>
                    {
                        PrintA4SalesPage(e, connStr, shop, client, fiscal, items, sums, ref currentRow, order.OrderDiscountRate, discAmount, order.Cash, order.Card, order.Other, change2, cashier, salesNo, saleTime, grandTotal, extraFooterLines, pageNo, totalPages, IsFullInvoiceDocument(connStr, salesNo), ref renderPhase);
                        if (e.HasMorePages) pageNo++;
                    };
                    return pd;
                };

                // The dialog is modal and disposed when it closes. It receives the factory, so it
                // can build documents as often as it needs them.
                using (FormA4PreviewWebView2 f = new FormA4PreviewWebView2(createDoc, IsFullInvoiceDocument(connStr, salesNo), clientEmail, docNoForPdfFile))
                {
                    f.ShowDialog(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开A4预览失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Collects everything needed to render a stored sale and returns it through out
        /// parameters, so direct print and email share one code path. It returns false after
        /// showing a message when the order lines or header are missing. Exceptions from the
        /// lookups propagate to the caller.
        /// </summary>
        private static bool TryBuildReprintA4Context(string connStr, string salesNo, string cashier, int clientId, string[] extraFooterLines, out Func<PrintDocument> createDoc, out bool isFullInvoice, out string clientEmail, out string docNoForPdfFile)
        {
            // Every out value is assigned up front, so each early return leaves defined results.
            createDoc = null;
            isFullInvoice = false;
            clientEmail = null;
            docNoForPdfFile = null;

            DateTime saleTime = GetSalesTime(connStr, salesNo) ?? DateTime.Now;
            cashier = ResolveReprintCashier(connStr, salesNo, cashier);
            if (clientId <= 0) clientId = GetSalesClientId(connStr, salesNo);

            DataGridView dgvCart = GetOrderDetails(connStr, salesNo);
            if (dgvCart == null)
            {
                MessageBox.Show("未找到订单商品明细！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            OrderInfo order = GetOrderInfo(connStr, salesNo);
            if (order == null)
            {
                MessageBox.Show("未找到订单头信息！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            ShopInfo shop = LoadShopInfo(connStr);
            ClientInfo client = clientId > 0 ? GetClientInfo(connStr, clientId) : null;

            if (clientId > 0)
            {
                if (client != null && !string.IsNullOrWhiteSpace(client.Email))
                    clientEmail = client.Email.Trim();
            }

            FiscalInfo fiscal = GetFiscalInfo(connStr, salesNo);

            List<CartItem> cartItems = ReadCartItems(dgvCart);
            List<CartItem> items = MergeCartItems(cartItems);
            List<TaxSumRow> sums = BuildTaxSummary(items);

            decimal subtotalNet = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
            decimal discAmount = 0m;
            if (order.OrderDiscountRate > 0)
                discAmount = Math.Round(subtotalNet * order.OrderDiscountRate / 100m, 2, MidpointRounding.AwayFromZero);
            decimal taxTotal = Math.Round(sums.Sum(it => it.ReqAmount), 2, MidpointRounding.AwayFromZero);
            decimal grandTotal = Math.Round(subtotalNet - discAmount + taxTotal, 2, MidpointRounding.AwayFromZero);

            decimal sumPaid = order.Cash + order.Card + order.Other;
            decimal change2 = Math.Round(sumPaid - grandTotal, 2, MidpointRounding.AwayFromZero);

            docNoForPdfFile = GetPrintedFacturaNoLikeTicket(connStr, salesNo);
            if (string.IsNullOrWhiteSpace(docNoForPdfFile))
                docNoForPdfFile = "A4_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // The full-invoice flag is read once and captured, so the page handler does not query
            // it again per page.
            isFullInvoice = IsFullInvoiceDocument(connStr, salesNo);
            bool fullInvoiceFlag = isFullInvoice;

            // As in the other builders, each factory call gets fresh counters. No copies setting
            // is applied on this path.
            createDoc = () =>
            {
                int currentRow = 0;
                int renderPhase = 0;
                int pageNo = 1;

                PrintDocument pd = new PrintDocument();
                int totalPages = CalcA4TotalPages(pd, items.Count, sums.Count);

                string a4Printer = GetA4PrinterName();
                if (!string.IsNullOrWhiteSpace(a4Printer))
                    pd.PrinterSettings.PrinterName = a4Printer;
                pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                pd.DefaultPageSettings.Margins = new Margins(39, 39, 39, 39);
                pd.DefaultPageSettings.Landscape = false;

                pd.PrintController = new StandardPrintController();
                pd.PrintPage += (sender, e) =>
                {
                    PrintA4SalesPage(e, connStr, shop, client, fiscal, items, sums, ref currentRow,
                        order.OrderDiscountRate, discAmount, order.Cash, order.Card, order.Other, change2,
                        cashier, salesNo, saleTime, grandTotal, extraFooterLines, pageNo, totalPages, fullInvoiceFlag, ref renderPhase);
                    if (e.HasMorePages) pageNo++;
                };
                return pd;
            };

            return true;
        }

        public static void PrintA4SalesReceiptDirect(string connStr, string salesNo, string cashier, int clientId = 0, string[] extraFooterLines = null)
        {
            try
            {
                Func<PrintDocument> createDoc;
                bool isFullInvoice;
                string clientEmail;
                string docNoForPdfFile;

                // A false result means the user was already told why, so the method returns
                // silently.
                if (!TryBuildReprintA4Context(connStr, salesNo, cashier, clientId, extraFooterLines,
                    out createDoc, out isFullInvoice, out clientEmail, out docNoForPdfFile))
                    return;

                // Prints with no owner window and no preview. The email, file name and invoice
                // flag are not used here.
                A4PrintPreviewHelper.DirectPrint(null, createDoc);
            }
            catch (Exception ex)
            {
                MessageBox.Show("A4直接打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the stored sale and emails it. The optional owner is passed to the helper and to
        /// the error box, so dialogs can attach to the calling window.
        /// </summary>
        public static void SendA4SalesReceiptEmail(string connStr, string salesNo, string cashier, int clientId = 0, string[] extraFooterLines = null,
            IWin32Window owner = null)
        {
            try
            {
                Func<PrintDocument> createDoc;
                bool isFullInvoice;
                string clientEmail;
                string docNoForPdfFile;

                if (!TryBuildReprintA4Context(connStr, salesNo, cashier, clientId, extraFooterLines,
                    out createDoc, out isFullInvoice, out clientEmail, out docNoForPdfFile))
                    return;

                // The client email may be null when the sale has no client or the client has no
                // email. The file name comes from the printed number or the timestamp fallback.
                A4PrintPreviewHelper.DirectSendEmail(owner, createDoc, clientEmail, docNoForPdfFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "A4邮件发送失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reprints a stored sale by loading its lines and header and feeding them through the same
        /// eleven-argument path used for live carts, including its copies setting and output
        /// choice.
        /// </summary>
        public static void ReprintA4SalesReceipt(string connStr, string salesNo, string cashier, int clientId = 0, string[] extraFooterLines = null)
        {
            try
            {
                // A caller-supplied cashier is passed through ResolveReprintCashier together with
                // the sale number, so the name printed can differ from the argument.
                DateTime saleTime = GetSalesTime(connStr, salesNo) ?? DateTime.Now;
                cashier = ResolveReprintCashier(connStr, salesNo, cashier);
                if (clientId <= 0) clientId = GetSalesClientId(connStr, salesNo);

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

                // Only the rate and payment amounts come from the header. All monetary totals are
                // recomputed from the stored lines.
                PrintA4SalesReceipt(
                    connStr,
                    dgvCart,
                    order.OrderDiscountRate,     // orderDiscountRate
                    order.Cash,                  // cash
                    order.Card,                  // card
                    order.Other,                 // other
                    cashier,
                    salesNo,
                    clientId,
                    saleTime,
                    extraFooterLines
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show("A4重打失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }




        // ================== A4 礼品單 ==================
        public static void PrintA4GiftReceipt(string connStr, string salesNo, string cashier, DateTime saleTime, string giftNo)
        {
            // A gift receipt uses only the shop, fiscal data and merged lines. No client, tax
            // summary, totals or payments are loaded.
            try
            {
                ShopInfo shop = LoadShopInfo(connStr);
                FiscalInfo fiscal = GetFiscalInfo(connStr, salesNo);

                DataGridView dgvCart = GetOrderDetails(connStr, salesNo);
                if (dgvCart == null)
                {
                    MessageBox.Show("未找到订单商品明细！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                List<CartItem> cartItems = ReadCartItems(dgvCart);
                List<CartItem> items = MergeCartItems(cartItems);

                // The gift number names the PDF when present, otherwise the sale number. The same
                // choice is printed on the pages.
                string docNoForPdfFile = string.IsNullOrWhiteSpace(giftNo) ? salesNo : giftNo;

                Func<PrintDocument> createDoc = () =>
                {
                    int currentRow = 0;
                    int pageNo = 1;

                    PrintDocument pd = new PrintDocument();
                    // A null item list counts as zero rows for the page calculation.
                    int totalPages = CalcGiftA4TotalPages(pd, items != null ? items.Count : 0);

                    string a4Printer = GetA4PrinterName();
                    if (!string.IsNullOrWhiteSpace(a4Printer))
                        pd.PrinterSettings.PrinterName = a4Printer;
                    pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                    pd.DefaultPageSettings.Margins = new Margins(39, 39, 39, 39);
                    pd.DefaultPageSettings.Landscape = false;

                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += (sender, e) =>
                    {
                        // Gift pages need only a row counter, with no render phase, because there
                        // is no tax or totals section to continue across pages.
                        PrintA4GiftPage(e, connStr, shop, fiscal, items, ref currentRow, cashier, salesNo, saleTime,
                                        string.IsNullOrWhiteSpace(giftNo) ? salesNo : giftNo,
                                        pageNo, totalPages);
                        if (e.HasMorePages) pageNo++;
                    };

                    return pd;
                };

                // Gift receipts are never treated as full invoices and offer no client email.
                A4PrintPreviewHelper.PrintWithChoose(null, createDoc, false, null, docNoForPdfFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("A4礼品单打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A reprint of a gift receipt does exactly the same work as the first print.
        /// </summary>
        public static void ReprintA4GiftReceipt(string connStr, string salesNo, string cashier, DateTime saleTime, string giftNo)
        {
            PrintA4GiftReceipt(connStr, salesNo, cashier, saleTime, giftNo);
        }



        /// <summary>
        /// Exports the listed sales into one PDF with no progress callback, passing null for both
        /// trailing arguments.
        /// </summary>
        public static void ExportA4SalesListToOnePdf(string connStr, List<string> salesNos, string cashier, string pdfPath)
        {
            ExportA4SalesListToOnePdf(connStr, salesNos, cashier, pdfPath, null, null);
        }

        /// <summary>
        /// Same export with a caller-supplied progress callback. The last argument is still null.
        /// </summary>
        public static void ExportA4SalesListToOnePdf(string connStr, List<string> salesNos, string cashier, string pdfPath, Action<int, int, string> progress)
        {
            ExportA4SalesListToOnePdf(connStr, salesNos, cashier, pdfPath, progress, null);
        }
    }
}
