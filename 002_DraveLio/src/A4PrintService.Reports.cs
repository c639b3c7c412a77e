/*
 * Prints two A4 reports for sales between two days: a per-day summary table and a list of
 * individual tickets. Each method checks that an A4 printer name is configured and loads the shop
 * details. It then runs one SQL query into a DataTable and builds a PrintDocument whose PrintPage
 * handler draws the shop header, the report title, the date range, a blue column header and
 * striped rows. Page breaks work through a row index captured outside the handler. Running totals,
 * also captured, grow as rows are drawn and are printed only below the last row. Every failure
 * ends in a message box rather than an exception.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        /// <summary>
        /// Prints a per-day summary of non-cancelled tickets between fromDate and toDate,
        /// including both days. It returns early with a message if no A4 printer is configured or
        /// no rows are found. Any exception is caught and shown in a message box, never rethrown.
        /// </summary>
        public static void PrintA4DailySummary(string connStr, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // A null or empty printer name stops the report before any database work, so
                // nothing is queried when there is nowhere to print.
                string printerName = GetA4PrinterName();
                if (string.IsNullOrEmpty(printerName))
                {
                    MessageBox.Show("未找到A4打印机配置", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Shop details are loaded once here and captured by the page handler, so every
                // page repeats the same header without another database call.
                var shop = LoadShopInfo(connStr);

                var dt = new DataTable();
                // The connection is opened, read and closed before printing starts; the page
                // handler reads only the in-memory DataTable.
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // H keeps one row per sale in the range whose Verifactu and TicketBAI states
                    // are both outside the four cancelled words; ISNULL turns null states into
                    // empty text, so NOT IN does not drop those sales. D and P reduce detail lines
                    // and payments to one row per SalesID before the join, so a sale with three
                    // lines and two payments still counts once in COUNT(1), and its discount and
                    // GrandTotal are not repeated. LEFT JOIN keeps sales with no detail or payment
                    // rows, and their sums become 0. Days without sales produce no row.
                    using (var cmd = new SqlCommand(@"
;WITH H AS (
    SELECT
        SalesID,
        CONVERT(date, SalesDateTime) AS SalesDate,
        ISNULL(DiscountAmount,0) AS DiscountAmount,
        ISNULL(VerifactuEstado,'') AS VerifactuEstado,
        ISNULL(TicketBAIEstado,'') AS TicketBAIEstado,
        ISNULL(GrandTotal,0) AS GrandTotal
    FROM SalesHeader
    WHERE SalesDateTime >= @d1 AND SalesDateTime < @d2
      AND ISNULL(VerifactuEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO')
      AND ISNULL(TicketBAIEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO')
),
D AS (
    SELECT
        SalesID,
        SUM(ISNULL(LineSubtotal,0)) AS Subtotal,
        SUM(ISNULL(LineTax,0)) AS Iva,
        SUM(ISNULL(LineaReq,0)) AS Req
    FROM SalesDetail
    WHERE SalesID IN (SELECT SalesID FROM H)
    GROUP BY SalesID
),
P AS (
    SELECT
        SalesID,
        SUM(CASE WHEN PayMethodID=1 THEN Amount ELSE 0 END) AS Cash,
        SUM(CASE WHEN PayMethodID=2 THEN Amount ELSE 0 END) AS Card,
        SUM(CASE WHEN PayMethodID NOT IN (1,2) THEN Amount ELSE 0 END) AS Other
    FROM SalesPayment
    WHERE SalesID IN (SELECT SalesID FROM H)
    GROUP BY SalesID
)
SELECT
    H.SalesDate,
    COUNT(1) AS Orders,
    SUM(ISNULL(D.Subtotal,0)) AS SubtotalTotal,
    SUM(H.DiscountAmount) AS DiscountTotal,
    SUM(ISNULL(D.Iva,0)) AS TaxTotal,
    SUM(ISNULL(D.Req,0)) AS ReqTotal,
    SUM(ISNULL(H.GrandTotal,0)) AS Total,      -- ✅ 关键：Total 只用 GrandTotal
    SUM(ISNULL(P.Cash,0)) AS Cash,
    SUM(ISNULL(P.Card,0)) AS Card,
    SUM(ISNULL(P.Other,0)) AS Other
FROM H
LEFT JOIN D ON H.SalesID=D.SalesID
LEFT JOIN P ON H.SalesID=P.SalesID
GROUP BY H.SalesDate
ORDER BY H.SalesDate
", conn))
                    {
                        // @d1 is the start of fromDate's day and @d2 the start of the day after
                        // toDate, compared with >= and <, so both end days are included whole
                        // whatever their time. For example, Monday 15:30 to Wednesday 09:00 covers
                        // Monday 00:00 up to but not including Thursday 00:00.
                        cmd.Parameters.AddWithValue("@d1", fromDate.Date);
                        cmd.Parameters.AddWithValue("@d2", toDate.Date.AddDays(1));

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            // One row per day arrives in date order, with payments split into Cash
                            // (PayMethodID 1), Card (2) and Other (every other method).
                            da.Fill(dt);
                        }
                    }
                }
                // An empty range, or one where every ticket is cancelled, yields no rows, and the
                // user sees an information box instead of a blank page.
                if (dt.Rows.Count == 0)
                {
                    MessageBox.Show("没有找到日报数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // These live outside the page handler so they persist between PrintPage calls.
                // nextRow is the first row still to draw, and the sums grow as rows are drawn, so
                // the final page can print totals covering all pages.
                int nextRow = 0;
                decimal sumSubtotal = 0;
                decimal sumDisc = 0;
                decimal sumTax = 0;
                decimal sumReq = 0;
                decimal sumTotal = 0;
                decimal sumCash = 0, sumCard = 0, sumOther = 0;

                // PaperSize and Margins are in hundredths of an inch, so 827 by 1169 is A4
                // portrait, with 0.4 inch side margins and 0.35 inch top and bottom margins.
                // StandardPrintController prints without the default progress dialog.
                var pd = new PrintDocument
                {
                    PrinterSettings = { PrinterName = printerName },
                    DefaultPageSettings =
                    {
                        PaperSize = new PaperSize("A4", 827, 1169),
                        Landscape = false,
                        Margins = new Margins(40, 40, 35, 35)
                    },
                    PrintController = new StandardPrintController()
                };

                // Runs once per page. Each call redraws the shop header, title, date range and
                // column header from the top margin, then continues the table at nextRow. It sets
                // HasMorePages to true while rows remain and to false after drawing the totals.
                pd.PrintPage += (sender, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // All positions derive from MarginBounds, so changing Margins above moves and
                    // narrows the whole layout.
                    int contentWidth = e.MarginBounds.Width;
                    int left = e.MarginBounds.Left;
                    int y = e.MarginBounds.Top;

                    // Fonts, pen and brushes are created and disposed within each page call. Blue
                    // fills the header band and draws the rule; LightBlue fills the stripes.
                    using (var fontTitle = new Font("Arial", 14, FontStyle.Bold))
                    using (var fontHeader = new Font("Arial", 10, FontStyle.Bold))
                    using (var fontText = new Font("Arial", 10, FontStyle.Regular))
                    using (var fontSmall = new Font("Arial", 9, FontStyle.Regular))
                    using (var fontCellBold = new Font("Arial", 9, FontStyle.Bold))
                    using (var penBorder = new Pen(Blue, 2))
                    using (var brushBlue = new SolidBrush(Blue))
                    using (var brushLight = new SolidBrush(LightBlue))
                    {
                        // 标题区
                        DrawTextLine(g, shop.StoreName, fontTitle, Brushes.Black, left, y);
                        // Header lines advance y by fixed steps (24 after the title, 16 after each
                        // detail line) rather than by measured text height, so larger fonts would
                        // need larger steps.
                        y += 24;

                        // Blank shop fields are skipped and take no vertical space, so the
                        // separator rule moves up accordingly.
                        if (!string.IsNullOrWhiteSpace(shop.CIF))
                        {
                            DrawTextLine(g, RT("receipt.label.cif", "CIF:") + " " + shop.CIF, fontText, Brushes.Black, left, y); y += 16;
                        }
                        if (!string.IsNullOrWhiteSpace(shop.Address))
                        {
                            DrawTextLine(g, shop.Address, fontText, Brushes.Black, left, y); y += 16;
                        }
                        // The three parts are joined with single spaces and only the outer ends
                        // are trimmed. If all are empty, the line is skipped; an empty middle part
                        // leaves a double space, e.g. "X", "" and "Y" give "X  Y".
                        var city = (shop.PostCode + " " + shop.City + " " + shop.Province).Trim();
                        if (!string.IsNullOrWhiteSpace(city))
                        {
                            DrawTextLine(g, city, fontText, Brushes.Black, left, y); y += 16;
                        }
                        if (!string.IsNullOrWhiteSpace(shop.Phone))
                        {
                            DrawTextLine(g, RT("receipt.label.phone", "Tel:") + " " + shop.Phone, fontText, Brushes.Black, left, y); y += 16;
                        }

                        // The gap, the 2-unit rule and a further gap separate the shop block from
                        // the report title.
                        y += 6;
                        g.DrawLine(penBorder, left, y, left + contentWidth, y);
                        y += 10;

                        DrawTextLine(g, RT("a4.report.daily_summary", "RESUMEN DIARIO"), fontTitle, Brushes.Black, left, y);
                        y += 22;

                        // The heading shows the caller's dates formatted as yyyy-MM-dd, while the
                        // query widens them to whole days.
                        DrawTextLine(g, RT("a4.label.from", "Desde") + ": " + fromDate.ToString("yyyy-MM-dd") + "    " + RT("a4.label.to", "Hasta") + ": " + toDate.ToString("yyyy-MM-dd"),
                            fontHeader, Brushes.Black, left, y);
                        y += 18;

                        // 列宽（总=contentWidth）
                        int rowH = 22;
                        // Header cells are 32 high and data rows 22; the page-break test below
                        // uses rowH, so changing it changes how many rows fit on a page.
                        int headerH = 32;

                        // The ten fractions add up to 1.00 and must stay in the same order as
                        // headers and the cells drawn per row. Truncating each product to int
                        // loses a few units; with contentWidth 747 the widths are 104, 44, 89, 74,
                        // 74, 59, 89, 74, 74 and 59, totalling 740.
                        int[] colWidths = new int[]
                        {
                        (int)(contentWidth*0.14), // Fecha
                        (int)(contentWidth*0.06), // Nº
                        (int)(contentWidth*0.12), // Subtotal
                        (int)(contentWidth*0.10), // Desc
                        (int)(contentWidth*0.10), // IVA
                        (int)(contentWidth*0.08), // REQ
                        (int)(contentWidth*0.12), // Total
                        (int)(contentWidth*0.10), // Efectivo
                        (int)(contentWidth*0.10), // Tarjeta
                        (int)(contentWidth*0.08), // Otros
                        };
                        int sum = 0;
                        for (int i = 0; i < colWidths.Length; i++) sum += colWidths[i];
                        // The shortfall from truncation goes to the last column, so the columns
                        // end exactly at the right margin; in the 747 example the seven missing
                        // units widen Otros from 59 to 66.
                        colWidths[colWidths.Length - 1] += (contentWidth - sum);

                        // Labels are matched with colWidths by index, so a new column needs an
                        // entry in both arrays and a cell in the row drawing below.
                        string[] headers = {
                        RT("receipt.label.date", "Fecha"),
                        "Nº",
                        RT("a4.col.subtotal", "Subtotal"),
                        RT("a4.col.discount_short", "Desc"),
                        "IVA",
                        "REQ",
                        RT("receipt.label.total", "Total"),
                        RT("receipt.pay.cash_name", "Efectivo"),
                        RT("receipt.pay.card_name", "Tarjeta"),
                        RT("receipt.pay.other_name", "Otros") };

                        // 表头
                        var headerRect = new Rectangle(left, y, contentWidth, headerH);
                        // The band spans the full content width, and each label is then drawn in
                        // white over it, centred in its column.
                        g.FillRectangle(brushBlue, headerRect);

                        int x = left;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var r = new Rectangle(x, y, colWidths[i], headerH);
                            DrawCellText(g, headers[i], fontCellBold, Brushes.White, r, StringAlignment.Center);
                            x += colWidths[i];
                        }
                        y += headerH;

                        // For example, with MarginBounds.Bottom at 1134 the table stops at 1014.
                        int bottomLimit = e.MarginBounds.Bottom - 120; // 给总计/支付预留更多空间

                        bool more = false;

                        // The first page starts at row 0, and each later page resumes at the row
                        // that did not fit on the previous one.
                        for (int i = nextRow; i < dt.Rows.Count; i++)
                        {
                            // Rows that would cross bottomLimit end the page, and printing goes on
                            // from that row on the next page.
                            if (y + rowH > bottomLimit) { nextRow = i; more = true; break; }

                            // Stripes use the row's index in the whole table, not on the page, so
                            // the alternation carries on across page breaks.
                            if (i % 2 == 1)
                            {
                                g.FillRectangle(brushLight, new Rectangle(left, y, contentWidth, rowH));
                            }

                            var r = dt.Rows[i];
                            DateTime d = Convert.ToDateTime(r["SalesDate"]);
                            int orders = Convert.ToInt32(r["Orders"]);

                            // Each amount maps DBNull to 0 before conversion, so a null column
                            // prints as 0.00 instead of throwing.
                            decimal sub = r["SubtotalTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SubtotalTotal"]);
                            decimal disc = r["DiscountTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["DiscountTotal"]);
                            decimal tax = r["TaxTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TaxTotal"]);
                            decimal req = (r.Table.Columns.Contains("ReqTotal") && r["ReqTotal"] != DBNull.Value) ? Convert.ToDecimal(r["ReqTotal"]) : 0m;
                            decimal tot = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);

                            decimal cash = r["Cash"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cash"]);
                            decimal card = r["Card"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Card"]);
                            decimal other = (r.Table.Columns.Contains("Other") && r["Other"] != DBNull.Value) ? Convert.ToDecimal(r["Other"]) : 0m;

                            // A day's payment sums can differ from its GrandTotal sum, for
                            // instance when a ticket has no payment row and its P values become 0.
                            // The difference, rounded to cents with halves away from zero, is
                            // moved into cash. For example, total 100.00 with cash 60.00 and card
                            // 39.95 gives delta 0.05 and cash 60.05. Total 100.00 with cash 120.00
                            // gives delta -20.00 and cash 100.00.
                            decimal paid = cash + card + other;
                            decimal delta1 = Math.Round(tot - paid, 2, MidpointRounding.AwayFromZero);
                            if (delta1 != 0) cash += delta1;

                            // The sums are taken after the cash adjustment, so EFECTIVO includes
                            // every row's rounding delta. Each row is summed on the page that
                            // draws it, and the totals follow the last row.
                            sumSubtotal += sub;
                            sumDisc += disc;
                            sumTax += tax;
                            sumReq += req;
                            sumTotal += tot;
                            sumCash += cash;
                            sumCard += card;
                            sumOther += other;

                            x = left;
                            // Cells are drawn left to right, each advancing x by its column width.
                            // Dates and counts are centred; amounts are right-aligned with two
                            // decimals, and Total is in bold.
                            DrawCellText(g, d.ToString("yyyy-MM-dd"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[0], rowH), StringAlignment.Center); x += colWidths[0];
                            DrawCellText(g, orders.ToString(), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[1], rowH), StringAlignment.Center); x += colWidths[1];

                            DrawCellText(g, sub.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[2], rowH), StringAlignment.Far); x += colWidths[2];
                            DrawCellText(g, disc.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[3], rowH), StringAlignment.Far); x += colWidths[3];
                            DrawCellText(g, tax.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[4], rowH), StringAlignment.Far); x += colWidths[4];
                            DrawCellText(g, req.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[5], rowH), StringAlignment.Far); x += colWidths[5];
                            DrawCellText(g, tot.ToString("0.00"), fontCellBold, Brushes.Black, new Rectangle(x, y, colWidths[6], rowH), StringAlignment.Far); x += colWidths[6];

                            DrawCellText(g, cash.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[7], rowH), StringAlignment.Far); x += colWidths[7];
                            DrawCellText(g, card.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[8], rowH), StringAlignment.Far); x += colWidths[8];
                            // No x advance is needed after the last cell because x is reset at the
                            // start of the next row.
                            DrawCellText(g, other.ToString("0.00"), fontSmall, Brushes.Black, new Rectangle(x, y, colWidths[9], rowH), StringAlignment.Far);

                            // y moves by exactly rowH, matching the fit test at the top of the
                            // loop.
                            y += rowH;
                        }

                        // While rows remain, the totals are held back; the next call redraws the
                        // page header and continues the table, so totals appear once, under the
                        // last row.
                        if (more) { e.HasMorePages = true; return; }

                        y += 10;
                        // 总计/支付（右侧）
                        int rightX = left + (int)(contentWidth * 0.60);
                        int rightW = (int)(contentWidth * 0.40);
                        var rt = new Rectangle(rightX, y, rightW, 18);

                        // Each line shows the running sum over all pages. Because every row's cash
                        // was balanced against its total, the three payment lines add up to TOTAL,
                        // within the rounding of each delta to cents.
                        DrawRightTextLine(g, RT("a4.label.subtotal_upper", "SUBTOTAL") + ": " + sumSubtotal.ToString("0.00"), fontHeader, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.label.discount_upper", "DESCUENTO") + ": " + sumDisc.ToString("0.00"), fontHeader, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.label.iva_upper", "IVA") + ": " + sumTax.ToString("0.00"), fontHeader, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.label.req_upper", "REQ") + ": " + sumReq.ToString("0.00"), fontHeader, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.label.total_upper", "TOTAL") + ": " + sumTotal.ToString("0.00"), fontHeader, Brushes.Black, rt); rt.Y += 18;

                        DrawRightTextLine(g, RT("a4.pay.cash_upper", "EFECTIVO") + ": " + sumCash.ToString("0.00"), fontText, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.pay.card_upper", "TARJETA") + ": " + sumCard.ToString("0.00"), fontText, Brushes.Black, rt); rt.Y += 18;
                        DrawRightTextLine(g, RT("a4.pay.other_upper", "OTROS") + ": " + sumOther.ToString("0.00"), fontText, Brushes.Black, rt);
                    }

                    // Reached only after every row and the totals are drawn, which ends the job.
                    e.HasMorePages = false;
                };

                // Pages are produced only from here; until then the handler has not run, and
                // nextRow and the sums still hold their initial zeros.
                A4PrintPreviewHelper.PrintNow(pd);
                pd.Dispose();
            }
            catch (Exception ex)
            {
                // Database, layout and printer failures all land here and are shown with their
                // message; the method then returns normally.
                MessageBox.Show("A4打印日报失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prints a list of every ticket in the date range with its fiscal number, status
        /// and total, followed by counts and amounts for all, cancelled and real sales. Early
        /// returns and error handling match PrintA4DailySummary.
        /// </summary>
        public static void PrintA4SalesFlow(string connStr, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // The same printer check as the summary, done before any query.
                string printerName = GetA4PrinterName();
                if (string.IsNullOrEmpty(printerName))
                {
                    MessageBox.Show("未找到A4打印机配置", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Besides the shop header, the two tax flags are read; they decide the fiscal
                // column heading and which system's number and status each row prefers.
                var shop = LoadShopInfo(connStr);
                bool tbaiEnabled = false, vfEnabled = false;
                GetShopTaxEnabledDb(connStr, out tbaiEnabled, out vfEnabled);

                var dt = new DataTable();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // Unlike the summary, this query keeps cancelled tickets so they can be listed
                    // and counted. Each row is one ticket in time order, with missing series and
                    // states as empty text and missing numbers as 0.
                    using (var cmd = new SqlCommand(@"
SELECT
    SalesNo,
    ISNULL(VerifactuSerie,'') AS VerifactuSerie,
    ISNULL(VerifactuNumero,0) AS VerifactuNumero,
    ISNULL(VerifactuEstado,'') AS VerifactuEstado,
    ISNULL(TicketBAISerie,'') AS TicketBAISerie,
    ISNULL(TicketBAINumero,0) AS TicketBAINumero,
    ISNULL(TicketBAIEstado,'') AS TicketBAIEstado,
    ISNULL(REQtotal,0) AS ReqTotal,
    ISNULL(GrandTotal,0) AS Total
FROM SalesHeader
WHERE SalesDateTime >= @d1 AND SalesDateTime < @d2
ORDER BY SalesDateTime
", conn))
                    {
                        // Same whole-day range as the summary: from the start of fromDate up to,
                        // but not including, the start of the day after toDate.
                        cmd.Parameters.AddWithValue("@d1", fromDate.Date);
                        cmd.Parameters.AddWithValue("@d2", toDate.Date.AddDays(1));

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }
                    }
                }
                // Only a range with no tickets at all ends here, since cancelled tickets are still
                // returned.
                if (dt.Rows.Count == 0)
                {
                    MessageBox.Show("没有找到流水数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The row cursor and the counters persist between page calls, as in the summary.
                int nextRow = 0;
                decimal sumOrders = 0;       // 所有单据（含取消）
                int cntOrders = 0;
                decimal sumCancelled = 0;    // 仅取消单据金额（用于 CANCELADOS）
                int cntCancelled = 0;

                var pd = new PrintDocument
                {
                    PrinterSettings = { PrinterName = printerName },
                    DefaultPageSettings =
                    {
                        PaperSize = new PaperSize("A4", 827, 1169),
                        Landscape = false,
                        Margins = new Margins(40, 40, 35, 35)
                    },
                    PrintController = new StandardPrintController()
                };

                pd.PrintPage += (sender, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    int contentWidth = e.MarginBounds.Width;
                    int left = e.MarginBounds.Left;
                    int y = e.MarginBounds.Top;

                    using (var fontTitle = new Font("Arial", 14, FontStyle.Bold))
                    using (var fontHeader = new Font("Arial", 10, FontStyle.Bold))
                    using (var fontText = new Font("Arial", 10, FontStyle.Regular))
                    using (var fontSmall = new Font("Arial", 9, FontStyle.Regular))
                    using (var fontCellBold = new Font("Arial", 9, FontStyle.Bold))
                    using (var penBorder = new Pen(Blue, 2))
                    using (var brushBlue = new SolidBrush(Blue))
                    using (var brushLight = new SolidBrush(LightBlue))
                    {
                        // 标题区
                        DrawTextLine(g, shop.StoreName, fontTitle, Brushes.Black, left, y);
                        y += 24;

                        if (!string.IsNullOrWhiteSpace(shop.CIF))
                        {
                            DrawTextLine(g, RT("receipt.label.cif", "CIF:") + " " + shop.CIF, fontText, Brushes.Black, left, y); y += 16;
                        }
                        if (!string.IsNullOrWhiteSpace(shop.Address))
                        {
                            DrawTextLine(g, shop.Address, fontText, Brushes.Black, left, y); y += 16;
                        }
                        var city = (shop.PostCode + " " + shop.City + " " + shop.Province).Trim();
                        if (!string.IsNullOrWhiteSpace(city))
                        {
                            DrawTextLine(g, city, fontText, Brushes.Black, left, y); y += 16;
                        }
                        if (!string.IsNullOrWhiteSpace(shop.Phone))
                        {
                            DrawTextLine(g, RT("receipt.label.phone", "Tel:") + " " + shop.Phone, fontText, Brushes.Black, left, y); y += 16;
                        }

                        y += 6;
                        g.DrawLine(penBorder, left, y, left + contentWidth, y);
                        y += 10;
                        DrawTextLine(g, RT("receipt.doc.sales_list", "LISTADO DE VENTAS"), fontTitle, Brushes.Black, left, y);
                        y += 22;

                        DrawTextLine(g, RT("a4.label.from", "Desde") + ": " + fromDate.ToString("yyyy-MM-dd") + "    " + RT("a4.label.to", "Hasta") + ": " + toDate.ToString("yyyy-MM-dd"),
                            fontHeader, Brushes.Black, left, y);
                        y += 18;

                        // 流水表列宽：Nº | Fiscal | Estado | Total
                        int rowH = 22;
                        int headerH = 32;

                        // Three columns take 26, 26 and 22 percent, truncated, and Total takes the
                        // rest, so the four always fill contentWidth exactly; with 747 they are
                        // 194, 194, 164 and 195.
                        int wNo = (int)(contentWidth * 0.26);
                        int wFiscal = (int)(contentWidth * 0.26);
                        int wEstado = (int)(contentWidth * 0.22);
                        int wTotal = contentWidth - wNo - wFiscal - wEstado;

                        var hr = new Rectangle(left, y, contentWidth, headerH);
                        g.FillRectangle(brushBlue, hr);

                        int x = left;
                        DrawCellText(g, "Ticket", fontCellBold, Brushes.White, new Rectangle(x, y, wNo, headerH), StringAlignment.Center); x += wNo;
                        // TicketBAI wins when both flags are on; the neutral "Fiscal" heading is
                        // used when neither is.
                        string fiscalHeader = tbaiEnabled ? "TicketBAI" : (vfEnabled ? "Verifactu" : "Fiscal");
                        DrawCellText(g, fiscalHeader, fontCellBold, Brushes.White, new Rectangle(x, y, wFiscal, headerH), StringAlignment.Center); x += wFiscal;
                        // 状态（居中）
                        DrawCellText(g, RT("receipt.label.status", "Estado"), fontCellBold, Brushes.White, new Rectangle(x, y, wEstado, headerH), StringAlignment.Center); x += wEstado;
                        DrawCellText(g, RT("receipt.label.total", "Total"), fontCellBold, Brushes.White, new Rectangle(x, y, wTotal, headerH), StringAlignment.Center);

                        y += headerH;

                        // The same 120-unit reserve as the summary is kept, although this totals
                        // block has only three lines.
                        int bottomLimit = e.MarginBounds.Bottom - 120;

                        bool more = false;

                        for (int i = nextRow; i < dt.Rows.Count; i++)
                        {
                            // The same page break as the summary. Tickets past bottomLimit go on
                            // the next page.
                            if (y + rowH > bottomLimit) { nextRow = i; more = true; break; }

                            // Stripes follow the overall ticket index, so they alternate across
                            // pages.
                            if (i % 2 == 1)
                                g.FillRectangle(brushLight, new Rectangle(left, y, contentWidth, rowH));

                            var r = dt.Rows[i];

                            // Each field falls back to empty text or 0, so a ticket without a
                            // series or a positive number gets no fiscal text.
                            string no = r["SalesNo"] == DBNull.Value ? "" : r["SalesNo"].ToString();

                            string veriSeries = (r.Table.Columns.Contains("VerifactuSerie") && r["VerifactuSerie"] != DBNull.Value) ? r["VerifactuSerie"].ToString() : "";
                            int veriNum = (r.Table.Columns.Contains("VerifactuNumero") && r["VerifactuNumero"] != DBNull.Value) ? Convert.ToInt32(r["VerifactuNumero"]) : 0;
                            string veriStatus = (r.Table.Columns.Contains("VerifactuEstado") && r["VerifactuEstado"] != DBNull.Value) ? r["VerifactuEstado"].ToString() : "";

                            string tbaiSeries = (r.Table.Columns.Contains("TicketBAISerie") && r["TicketBAISerie"] != DBNull.Value) ? r["TicketBAISerie"].ToString() : "";
                            int tbaiNum = (r.Table.Columns.Contains("TicketBAINumero") && r["TicketBAINumero"] != DBNull.Value) ? Convert.ToInt32(r["TicketBAINumero"]) : 0;
                            string tbaiStatus = (r.Table.Columns.Contains("TicketBAIEstado") && r["TicketBAIEstado"] != DBNull.Value) ? r["TicketBAIEstado"].ToString() : "";

                            decimal tot2 = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);

                            // Fiscal 列：内容按税务开关切换
                            string fiscal = "";
                            string estado = "";
                            // The fiscal text is series-number from the preferred system when its
                            // series is not blank and its number is above 0; otherwise it comes
                            // from the other system, otherwise it stays empty. The status is the
                            // preferred system's unless that is blank. For example, with TicketBAI
                            // enabled, a blank TicketBAI series and Verifactu series "A" number 12
                            // show "A-12". With neither flag set, TicketBAI is preferred.
                            if (tbaiEnabled)
                            {
                                if (!string.IsNullOrWhiteSpace(tbaiSeries) && tbaiNum > 0) fiscal = tbaiSeries + "-" + tbaiNum.ToString();
                                else if (!string.IsNullOrWhiteSpace(veriSeries) && veriNum > 0) fiscal = veriSeries + "-" + veriNum.ToString();
                                estado = !string.IsNullOrWhiteSpace(tbaiStatus) ? tbaiStatus : veriStatus;
                            }
                            else if (vfEnabled)
                            {
                                if (!string.IsNullOrWhiteSpace(veriSeries) && veriNum > 0) fiscal = veriSeries + "-" + veriNum.ToString();
                                else if (!string.IsNullOrWhiteSpace(tbaiSeries) && tbaiNum > 0) fiscal = tbaiSeries + "-" + tbaiNum.ToString();
                                estado = !string.IsNullOrWhiteSpace(veriStatus) ? veriStatus : tbaiStatus;
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(tbaiSeries) && tbaiNum > 0) fiscal = tbaiSeries + "-" + tbaiNum.ToString();
                                else if (!string.IsNullOrWhiteSpace(veriSeries) && veriNum > 0) fiscal = veriSeries + "-" + veriNum.ToString();
                                estado = !string.IsNullOrWhiteSpace(tbaiStatus) ? tbaiStatus : veriStatus;
                            }

                            // ========== 统计规则 ==========
                            // 1) Orders 条数：所有单据（含取消）
                            cntOrders++;
                            sumOrders += tot2;

                            // 2) Cancelled：只统计已取消/作废的单据
                            string st = (estado ?? "").Trim().ToUpperInvariant();
                            if (st == "ANULADA" || st == "ANULADO" || st == "CANCELADA" || st == "CANCELADO")
                            {
                                cntCancelled++;
                                sumCancelled += tot2;
                            }

                            // 行绘制
                            x = left;

                            // The ticket number is left-aligned, the fiscal number and status are
                            // centred, and the total is right-aligned in bold with two decimals.
                            DrawCellText(g, no, fontSmall, Brushes.Black, new Rectangle(x, y, wNo, rowH), StringAlignment.Near); x += wNo;

                            // Fiscal：居中
                            DrawCellText(g, fiscal, fontSmall, Brushes.Black, new Rectangle(x, y, wFiscal, rowH), StringAlignment.Center); x += wFiscal;
                            DrawCellText(g, estado, fontSmall, Brushes.Black, new Rectangle(x, y, wEstado, rowH), StringAlignment.Center); x += wEstado;
                            DrawCellText(g, tot2.ToString("0.00"), fontCellBold, Brushes.Black, new Rectangle(x, y, wTotal, rowH), StringAlignment.Far);
                            y += rowH;
                        }

                        // As in the summary, totals wait for the page that draws the last ticket.
                        if (more) { e.HasMorePages = true; return; }

                        // 底部汇总
                        y += 10;
                        // REAL VENTA removes the cancelled part from the gross: 10 tickets worth
                        // 500.00 with 2 cancelled worth 60.00 print 8 and 440.00.
                        decimal sumActual = sumOrders - sumCancelled;
                        int cntActual = cntOrders - cntCancelled;

                        // The block starts at 55 percent of the width and spans the remaining 45
                        // percent; each line shows a count and then an amount with two decimals,
                        // 18 units apart.
                        var sr = new Rectangle(left + (int)(contentWidth * 0.55), y, (int)(contentWidth * 0.45), 18);
                        DrawRightTextLine(g, RT("receipt.report.orders", "PEDIDOS") + string.Format(": {0}  {1:0.00}", cntOrders, sumOrders), fontHeader, Brushes.Black, sr);
                        sr.Y += 18;
                        DrawRightTextLine(g, RT("a4.report.cancelled", "CANCELADOS") + string.Format(": {0}  {1:0.00}", cntCancelled, sumCancelled), fontHeader, Brushes.Black, sr);
                        sr.Y += 18;
                        DrawRightTextLine(g, RT("a4.report.real_sale", "REAL VENTA") + string.Format(": {0}  {1:0.00}", cntActual, sumActual), fontHeader, Brushes.Black, sr);
                    }

                    // Reached only after the last ticket and the totals, which ends the job.
                    e.HasMorePages = false;
                };

                // The captured counters are still at zero when printing starts here.
                A4PrintPreviewHelper.PrintNow(pd);
                pd.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure in this method is shown with its message instead of being rethrown.
                MessageBox.Show("A4打印流水失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
