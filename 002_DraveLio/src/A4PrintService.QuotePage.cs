/*
 * Prints one A4 quote page from a PrintPage callback, and turns DataGridView cart rows into
 * CartItem lists, merging identical lines. PrintA4QuotePage gets currentRow by ref and advances it
 * for each item it draws, so a later call resumes the table where the previous page stopped. When
 * rows overflow, it sets HasMorePages and returns early. Only the call that finishes the rows
 * draws the totals, the fiscal table and the footer. In full-budget mode it also draws the shop
 * and client header boxes and the per-rate tax table from taxSums; in simple mode it prints the
 * item table and a total. ReadCartItems finds grid columns by name, MergeCartItems groups its
 * output, and FindFirstColumn picks the first column name present.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        /// <summary>
        /// Página única del presupuesto. Si <paramref name="isFullBudget"/> es false, el PDF mantiene un formato simple
        /// y no imprime las columnas fiscales ni los totales REQ por tipo.
        /// </summary>
        private static void PrintA4QuotePage(
            PrintPageEventArgs e,
            ShopInfo shop,
            ClientInfo client,
            List<CartItem> items,
            List<TaxSumRow> taxSums,
            ref int currentRow,
            decimal discRate,
            decimal discAmount,
            string cashier,
            string quoteNo,
            int pageNo,
            bool isFullBudget)
        {
            // Lays out one page top to bottom by moving a single y cursor (acc): header boxes,
            // quote line, item table, then totals and footer. Totals over all items appear only on
            // the page where the last row fits. currentRow must start at 0 for the first page and
            // be passed back unchanged for each following page.
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // Guard: nunca dejes items en null
            if (items == null) items = new List<CartItem>();

            // The fonts, pen and brushes are created on each call and disposed when the using
            // block ends, including on the early return at a page break.
            using (var titleFont = new Font("Arial", 14, FontStyle.Bold))
            using (var headerFont = new Font("Arial", 10, FontStyle.Bold))
            using (var normalFont = new Font("Arial", 10, FontStyle.Regular))
            using (var smallFont = new Font("Arial", 9, FontStyle.Regular))
            using (var tableHeaderFont = new Font("Arial", 9, FontStyle.Bold))
            using (var pen = new Pen(Blue, 2))
            using (var brushHeader = new SolidBrush(Blue))
            using (var brushRowAlt = new SolidBrush(LightBlue))
            {
                // Caja superior
                int marginLeft = e.MarginBounds.Left;
                int marginTop = e.MarginBounds.Top;
                int width = e.MarginBounds.Width;

                Rectangle leftBox;
                Rectangle rightBox;

                // In simple mode only the two rectangles are set and nothing is drawn in them; acc
                // later starts at the margin top, so these boxes do not affect the layout.
                if (!isFullBudget)
                {
                    int leftWidth = (int)(width * 0.72);
                    int rightWidth = width - leftWidth;
                    leftBox  = new Rectangle(marginLeft, marginTop, leftWidth, 120);
                    rightBox = new Rectangle(marginLeft + leftWidth, marginTop, rightWidth, 120);
                }
                else
                {
                // Full mode splits the width 55/45. For example, width 700 gives a left box of 385
                // and a right box of 315, both 120 high.
                leftBox  = new Rectangle(marginLeft, marginTop, (int)(width * 0.55), 120);
                rightBox = new Rectangle(marginLeft + (int)(width * 0.55), marginTop, width - (int)(width * 0.55), 120);

                // Tienda (izda)
                int y0 = leftBox.Top;
                DrawTextLine(g, shop.StoreName, titleFont, Brushes.Black, leftBox.Left, y0);
                // The store name takes 24 px. Each optional shop field below it takes 16 px only
                // when present, so missing fields leave no gap.
                y0 += 24;
                if (!string.IsNullOrWhiteSpace(shop.StoreName2))
                {
                    DrawTextLine(g, shop.StoreName2, headerFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }

                if (!string.IsNullOrWhiteSpace(shop.CIF))
                {
                    DrawTextLine(g, RT("receipt.label.cif", "CIF:") + " " + shop.CIF, normalFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }

                if (!string.IsNullOrWhiteSpace(shop.Address))
                {
                    DrawTextLine(g, shop.Address, normalFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }

                // Trim removes the joining spaces when parts are empty, so an all-empty post code,
                // city and province gives an empty string and the line is skipped.
                string cityLine = $"{shop.PostCode} {shop.City} {shop.Province}".Trim();
                if (!string.IsNullOrWhiteSpace(cityLine))
                {
                    DrawTextLine(g, cityLine, normalFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }

                if (!string.IsNullOrWhiteSpace(shop.Phone))
                {
                    DrawTextLine(g, RT("receipt.label.phone", "Tel:") + " " + shop.Phone, normalFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }

                if (!string.IsNullOrWhiteSpace(shop.Email))
                {
                    DrawTextLine(g, "Email: " + shop.Email, normalFont, Brushes.Black, leftBox.Left, y0);
                    y0 += 16;
                }


                // Cliente (dcha)
                int yC = rightBox.Top;
                // The client text area is inset 10 px on the left and 10 px on the right of the
                // right box.
                var rcWidth = rightBox.Width - 20;

// 1) Títulos: ancla a la DERECHA y multilínea
var rcTitle = new Rectangle(rightBox.Left + 10, yC, rcWidth, 16);
// The wrap helper's return value is added to yC, so each entry moves down by the height that
// helper reports. rcTitle is reused for every entry, and its Y is set to yC before each draw.
yC += DrawRightTextLineWrap(g, RT("a4.label.client_data", "Datos Cliente"), tableHeaderFont, Brushes.Black, rcTitle);

// A null client or a blank name prints only the "(Sin cliente)" line; CIF, phone and address are
// then not printed at all.
if (client != null && !string.IsNullOrWhiteSpace(client.Nombre))
{
    // Nombre
    rcTitle.Y = yC;
    yC += DrawRightTextLineWrap(g, client.Nombre, headerFont, Brushes.Black, rcTitle);

    // CIF/Teléfono/Dirección/CP·Ciudad (cada uno puede envolver a 2 líneas)
    if (!string.IsNullOrWhiteSpace(client.CIF))
    {
        rcTitle.Y = yC;
        yC += DrawRightTextLineWrap(g, client.CIF, normalFont, Brushes.Black, rcTitle);
    }
    else yC += 16;

    // A missing CIF, phone or address still advances yC by 16 px, so the client block keeps a
    // blank line in its place.
    if (!string.IsNullOrWhiteSpace(client.Telefono))
    {
        rcTitle.Y = yC;
        yC += DrawRightTextLineWrap(g, client.Telefono, normalFont, Brushes.Black, rcTitle);
    }
    else yC += 16;

    if (!string.IsNullOrWhiteSpace(client.Direccion))
    {
        rcTitle.Y = yC;
        yC += DrawRightTextLineWrap(g, client.Direccion, normalFont, Brushes.Black, rcTitle);
    }
    else yC += 16;

    // Línea combinada (CP · Ciudad, Provincia, País)
    var locParts = new[]
    {
        (client.PostCode ?? "").Trim(),
        (client.Ciudad   ?? "").Trim(),
        (client.Provincia?? "").Trim(),
        (client.Pais     ?? "").Trim()
    }.Where(v => !string.IsNullOrWhiteSpace(v));

    // Empty parts were filtered out before joining, so post code "08001", city "Barcelona", an
    // empty province and a country give "08001, Barcelona, ESP" with no doubled commas.
    var clientLocString = string.Join(", ", locParts);
    if (!string.IsNullOrWhiteSpace(clientLocString))
    {
        rcTitle.Y = yC;
        yC += DrawRightTextLineWrap(g, clientLocString, normalFont, Brushes.Black, rcTitle);

    }
    else
    {
        yC += 16;
    }
}
else
{
    rcTitle.Y = yC;
    yC += DrawRightTextLineWrap(g, RT("a4.label.no_client", "(Sin cliente)"), normalFont, Brushes.Black, rcTitle);
}

// Ajusta altura final del recuadro derecho para evitar solapes con la tabla
rightBox = new Rectangle(rightBox.Left, rightBox.Top, rightBox.Width, Math.Max(rightBox.Height, yC - rightBox.Top));
                }

                // Y acumulada hasta el final de cabeceras (NO usar e.MarginBounds.Bottom)
                int acc = isFullBudget
                    ? Math.Max(leftBox.Bottom, rightBox.Bottom) + 10
                    : e.MarginBounds.Top;

                // Línea divisoria superior
                g.DrawLine(pen, marginLeft, acc, marginLeft + width, acc);
                // In full mode, acc starts 10 px below the taller of the two header boxes, and the
                // right box was grown to fit the client lines. In simple mode acc starts at the
                // top margin.
                acc += 12;

                // Datos presupuesto
                string quoteTitle = isFullBudget ? RT("a4.doc.quote", "PRESUPUESTO") + ":" : RT("a4.doc.quote", "PRESUPUESTO") + ":";
                // The quote number sits at the left margin and the date at 42% of the width. All
                // three labels share this line, which is 22 px high.
                DrawTextLine(g, quoteTitle + " " + quoteNo, headerFont, Brushes.Black, marginLeft, acc);
                // The date is taken from DateTime.Now each time a page is drawn, so each page
                // shows its own print time.
                DrawTextLine(g, RT("receipt.label.date", "Fecha") + ": " + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), headerFont, Brushes.Black, marginLeft + (int)(width * 0.42), acc);
                // The cashier label is right-aligned inside the band from 74% of the width to the
                // right margin.
                DrawRightTextLine(g, RT("receipt.label.cashier", "Cajero") + ": " + cashier, headerFont, Brushes.Black, new Rectangle(marginLeft + (int)(width * 0.74), acc, width - (int)(width * 0.74), 18));
                acc += 22;
                
                // ===================== DETALLE =====================
                int tableLeft = marginLeft;
                int tableWidth = width;
                // rowH and headerH also feed the space reserve and the rows-per-page calculation
                // below, so changing them changes pagination.
                int rowH = 22;
                int headerH = 32;

                // Cabecera detalle
                var detailCols = isFullBudget
                    ? BuildDetailColsForPage(tableWidth, shop.TaxName)
                    : BuildDetailColsForQuoteSimple(tableWidth);
                // fiscalCols is built in both modes but used only by the full-mode fiscal table.
                var fiscalCols = BuildTaxCols(shop.TaxName);

                Rectangle headerRect = new Rectangle(tableLeft, acc, tableWidth, headerH);
                g.FillRectangle(brushHeader, headerRect);

                int cell = tableLeft;
                // cell advances by each column's width, so header cells and data cells sit left to
                // right in list order, and a row's cells line up with its header.
                foreach (var c in detailCols)
                {
                    var r = new Rectangle(cell, acc, c.Width, headerH);
                    // Multilínea + vertical centrado
                    DrawCellTextWrap(g, c.Title, tableHeaderFont, Brushes.White, r, c.Align);
                    cell += c.Width;
                }
                acc += headerH;

                // --- MARGENES PARA TABLA Y TOTALES ---
                int reservedBottom = e.MarginBounds.Bottom;
                int taxH = 22;
                // These heights reserve room for totals and footer below the table. In full mode
                // with two tax rates, totalsH = 54 + 2·22 + 22 + 20 = 140; adding summary 135 and
                // footer 74 gives 349. In simple mode the reserve is 74 + 0 + 74 = 148.
                int totalsH = isFullBudget ? (54 + taxSums.Count * taxH + taxH + 20) : 0;
                int summaryH = isFullBudget ? 135 : 74;
                int footerH = 74;
                int reservedForTotalsAndFooter = summaryH + totalsH + footerH;

                // --- Distribuir filas en la página ---
                int remaining = (items != null ? items.Count : 0) - currentRow;

                // ¿Cuántas filas caben CON reserva?
                int reservedLimit = e.MarginBounds.Bottom - reservedForTotalsAndFooter;
                // If every remaining row fits above reservedLimit, the table stops there and the
                // totals follow on this page. Otherwise the table may run to the full margin, but
                // at least one row moves to a later page, and the totals with it. Example: Bottom
                // 1069, acc 300, simple-mode reserve 148 gives reservedLimit 921, and
                // (921 − 300) / 22 = 28 rows. A negative count, when the header already reaches
                // below the limit, is clamped to 0.
                int rowsWithReserve = 0;
                if (rowH > 0)
                    rowsWithReserve = (reservedLimit - acc) / rowH;
                // dynamicBottom is the lowest y a row may reach on this page. When the remaining
                // rows do not all fit above the reserve, the limit is set so that the last
                // remaining row is always pushed to a later page.
                if (rowsWithReserve < 0)
                    rowsWithReserve = 0;

                // Bottom dinámico
                int dynamicBottom = (remaining <= rowsWithReserve)
                    ? reservedLimit
                    : (rowsWithReserve > 0 ? Math.Min(reservedBottom, acc + (remaining - 1) * rowH) : reservedBottom);

                // Detecta si entró alguna fila en esta página (para el caso “sin artículos”)
                bool renderedAny = false;

                // Filas de artículos (usa dynamicBottom en el salto)
                while (items != null && currentRow < items.Count)
                {
                    renderedAny = true;
                    // A row is drawn only if it ends at or above dynamicBottom. Example: acc 300,
                    // 30 rows remaining, rowsWithReserve 28: dynamicBottom = min(1069, 300 + 29·22
                    // = 938), so 29 rows are drawn and the 30th starts the next page, where the
                    // totals follow it.
                    if (acc + rowH > dynamicBottom)
                    {
                        // Cierra línea y muestra paginación
                        g.DrawLine(pen, tableLeft, acc, tableLeft + tableWidth, acc);
                        // Only pages that break get this page label, drawn right-aligned in a 16
                        // px band just above the bottom margin. The final page prints no page
                        // number.
                        DrawRightTextLine(g, $"{RT("a4.label.page", "Pág.")} {pageNo}", smallFont, Brushes.Black,
                            new Rectangle(e.MarginBounds.Left, e.MarginBounds.Bottom - 18, e.MarginBounds.Width, 16));
                        // Returning here skips the totals and footer. currentRow already points at
                        // the first row not drawn, so the next call starts from it.
                        e.HasMorePages = true;
                        return;
                    }

                    var it = items[currentRow];

                    // Shading uses the row's index in the whole list, not its position on the
                    // page, so the alternating stripes continue without a break across pages.
                    if (currentRow % 2 == 1)
                        g.FillRectangle(brushRowAlt, new Rectangle(tableLeft, acc, tableWidth, rowH));

                    cell = tableLeft;
                    foreach (var c in detailCols)
                    {
                        var r = new Rectangle(cell, acc, c.Width, rowH);

                        string text = "";
                        // Text is chosen by the column's Key; a key not listed here leaves the
                        // cell empty.
                        switch (c.Key)
                        {
                            case "Barcode": text = ShortA4Barcode(it.Barcode); break;
                            case "Ref": text = it.Ref ?? ""; break;
                            case "Name": text = it.Name ?? ""; break;
                            case "Price": text = it.Price.ToString("0.00"); break;
                            // "0.###" prints up to three decimals and drops trailing zeros, so 2.5
                            // prints as "2.5" and 2 as "2".
                            case "Qty": text = it.Qty.ToString("0.###"); break;
                            case "Disc": text = it.DiscRate.ToString("0.##"); break;
                            case "Iva": text = it.TaxRate.ToString("0.##"); break;
                            case "ReqPct": text = it.ReqPct.ToString("0.##"); break;
                            // LineTotalGross is the line total without REQ, as ReadCartItems fills
                            // it.
                            case "Sub": text = it.LineTotalGross.ToString("0.00"); break;
                        }

                        if (c.Key == "Barcode")
                        {
                            // Una sola línea; reduce un poco la fuente para encajar
                            DrawCellTextFitOneLine(g, text, smallFont, Brushes.Black, r, c.Align);
                        }
                        else
                        {
                            // Multilínea con wrap
                            DrawCellText(g, text, smallFont, Brushes.Black, r, c.Align);
                        }

                        cell += c.Width;
                    }

                    acc += rowH;
                    // currentRow is advanced only after the row is drawn, which keeps the ref
                    // value pointing at the next undrawn row.
                    currentRow++;
                }

                // Sin filas en esta página: aviso "(Sin artículos)"
                if (!renderedAny)
                {
                    // This notice appears only when no row was left to draw at entry, such as an
                    // empty item list. A continuation page always starts with at least one row.
                    DrawCellText(g, RT("a4.label.no_items", "(Sin artículos)"), smallFont, Brushes.Black, new Rectangle(tableLeft, acc, tableWidth, rowH), StringAlignment.Center);
                    acc += rowH;
                }

                // Línea inferior de la tabla y totales
                g.DrawLine(pen, tableLeft, acc, tableLeft + tableWidth, acc);
                acc += 18;

                // Totales
                decimal subTotalTotalB = decimal.Zero;
                // The subtotal sums every item in the list, not only the rows drawn on this page,
                // so the last page shows document totals. If the sum throws, the subtotal falls
                // back to zero.
                try
                {
                    // Total LINEA = suma de LineTotalGross de TODOS los items
                    subTotalTotalB = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
                }
                catch { subTotalTotalB = decimal.Zero; }

                decimal totalArticleB = decimal.Zero;
                try
                {
                    // Cantidad total de artículos
                    totalArticleB = items.Sum(it => it.Qty);
                }
                catch { totalArticleB = decimal.Zero; }

                // 1) Siempre calcula reqTotalB primero
                decimal reqTotalB = decimal.Zero;
                // The REQ total comes from the taxSums rows, not from the items' LineReqAmount. A
                // null taxSums makes Sum throw, and the catch then leaves zero.
                try
                {
                    // Recargo de equivalencia TOTAL = suma de ReqAmount de las filas fiscales
                    reqTotalB = Math.Round(taxSums.Sum(t => t.ReqAmount), 2, MidpointRounding.AwayFromZero);
                }
                catch { reqTotalB = decimal.Zero; }

                // Example: subtotal 100.00, discAmount 5.00 and REQ 5.20 give a total of 100.20.
                // The result is rounded half away from zero.
                decimal totalGeneralB = Math.Round(subTotalTotalB - discAmount + reqTotalB, 2, MidpointRounding.AwayFromZero);

                if (isFullBudget)
                {
                    int totalsX = marginLeft + (int)(width * 0.62);
                    // The totals block is right-aligned from 62% of the width to the right margin,
                    // with a fixed height of 133 px.
                    var totalsRect = new Rectangle(totalsX, acc, marginLeft + width - totalsX, 133);
                    int ty = totalsRect.Top;

                    DrawRightTextLine(g, RT("a4.label.subtotal_upper", "SUBTOTAL") + ": " + subTotalTotalB.ToString("0.00"), headerFont, Brushes.Black, new Rectangle(totalsRect.Left, ty, totalsRect.Width, 18));
                    ty += 18;

                    // The REQ and discount lines are printed only when their amount is nonzero;
                    // the lines below move up to fill the space.
                    if (reqTotalB != decimal.Zero)
                    {
                        DrawRightTextLine(g, "+" + RT("a4.label.req_upper", "REQ") + ": " + reqTotalB.ToString("0.00"), headerFont, Brushes.Black, new Rectangle(totalsRect.Left, ty, totalsRect.Width, 18));
                        ty += 18;
                    }

                    if (discAmount != decimal.Zero)
                    {
                        DrawRightTextLine(g, RT("a4.label.discount_upper", "DESCUENTO") + ": -" + discAmount.ToString("0.00"), headerFont, Brushes.Black, new Rectangle(totalsRect.Left, ty, totalsRect.Width, 18));
                        ty += 18;
                    }

                    DrawRightTextLine(g, RT("a4.label.total_article", "Total Articulo") + ": " + totalArticleB.ToString("0.##"), headerFont, Brushes.Black, new Rectangle(totalsRect.Left, ty, totalsRect.Width, 18));
                    ty += 18;

                    using (var bigBold = new Font("Arial", 14, FontStyle.Bold))
                    {
                        DrawRightTextLine(g, RT("a4.label.total_upper", "TOTAL") + ": " + totalGeneralB.ToString("0.00"), bigBold, Brushes.Black, new Rectangle(totalsRect.Left, ty + 2, totalsRect.Width, 24));
                    }

                    // acc moves below the fixed 133 px box plus 10 px, whatever number of lines
                    // was actually printed in it.
                    acc = Math.Max(acc, totalsRect.Bottom + 10);

                    // Tabla fiscal por tipo
                    acc += 10;

                    var fiscalHeaderRect = new Rectangle(marginLeft, acc, width, headerH);
                    g.FillRectangle(brushHeader, fiscalHeaderRect);

                    cell = marginLeft;
                    foreach (var c in fiscalCols)
                    {
                        var r = new Rectangle(cell, acc, c.Width, headerH);
                        // Multilínea + vertical centrado (Totales fiscales)
                        DrawCellTextWrap(g, c.Title, tableHeaderFont, Brushes.White, r, c.Align);
                        cell += c.Width;
                    }
                    acc += headerH;

                    // fiscalCols is indexed 0 to 5 in a fixed order: rate, base, tax, REQ %, REQ
                    // amount and line total. BuildTaxCols must return at least six columns in that
                    // order.
                    foreach (var t in taxSums)
                    {
                        cell = marginLeft;
                        DrawCellText(g, t.TaxRate.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[0].Width, taxH), fiscalCols[0].Align); cell += fiscalCols[0].Width;
                        DrawCellText(g, t.BaseAmount.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[1].Width, taxH), fiscalCols[1].Align); cell += fiscalCols[1].Width;
                        DrawCellText(g, t.TaxAmount.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[2].Width, taxH), fiscalCols[2].Align); cell += fiscalCols[2].Width;
                        DrawCellText(g, t.ReqPct.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[3].Width, taxH), fiscalCols[3].Align); cell += fiscalCols[3].Width;
                        DrawCellText(g, t.ReqAmount.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[4].Width, taxH), fiscalCols[4].Align); cell += fiscalCols[4].Width;
                        // The last column shows GrossAmount plus ReqAmount, rounded to 2 decimals,
                        // for each tax rate.
                        decimal totIva = Math.Round(t.GrossAmount + t.ReqAmount, 2, MidpointRounding.AwayFromZero);
                        DrawCellText(g, totIva.ToString("0.00"), smallFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[5].Width, taxH), fiscalCols[5].Align);
                        acc += taxH;
                    }

                    decimal sumBase = 0m, sumCuota = 0m, sumReq = 0m, sumTot = 0m;
                    // If any sum throws, the catch keeps the values already computed and leaves
                    // the rest at zero. The row totals here are not rounded.
                    try
                    {
                        sumBase = taxSums.Sum(it => it.BaseAmount);
                        sumCuota = taxSums.Sum(it => it.TaxAmount);
                        sumReq = taxSums.Sum(it => it.ReqAmount);
                        sumTot = taxSums.Sum(it => it.GrossAmount + it.ReqAmount);
                    }
                    catch { }

                    g.DrawLine(pen, marginLeft, acc, marginLeft + width, acc);
                    acc += 2;
                    cell = marginLeft;
                    DrawCellText(g, RT("a4.label.total_upper", "TOTAL"), tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[0].Width, taxH), StringAlignment.Center); cell += fiscalCols[0].Width;
                    DrawCellText(g, sumBase.ToString("0.00"), tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[1].Width, taxH), StringAlignment.Far); cell += fiscalCols[1].Width;
                    DrawCellText(g, sumCuota.ToString("0.00"), tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[2].Width, taxH), StringAlignment.Far); cell += fiscalCols[2].Width;
                    // The REQ % cell of the total row is left blank, because percentages are not
                    // summed.
                    DrawCellText(g, "", tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[3].Width, taxH), StringAlignment.Center); cell += fiscalCols[3].Width;
                    DrawCellText(g, sumReq.ToString("0.00"), tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[4].Width, taxH), StringAlignment.Far); cell += fiscalCols[4].Width;
                    DrawCellText(g, sumTot.ToString("0.00"), tableHeaderFont, Brushes.Black, new Rectangle(cell, acc, fiscalCols[5].Width, taxH), StringAlignment.Far);
                    acc += taxH + 10;
                }
                else
                {
                    // Presupuesto simple: la A5 sigue siendo la referencia fiscal.
                    DrawRightTextLine(g, RT("a4.label.total_article", "Total Articulo") + ": " + totalArticleB.ToString("0.##"), headerFont, Brushes.Black, new Rectangle(marginLeft, acc, width, 18));
                    acc += 18;
                    // Simple mode prints only the article count and the general total, with no
                    // subtotal, REQ, discount or fiscal table.
                    using (var x = new Font("Arial", 14, FontStyle.Bold))
                        DrawRightTextLine(g, RT("a4.label.total_upper", "TOTAL") + ": " + totalGeneralB.ToString("0.00"), x, Brushes.Black, new Rectangle(marginLeft, acc, width, 28));
                    acc += 38;
                }
                // Pie de página
                if (!string.IsNullOrWhiteSpace(shop.FooterQuotation))
                {
                    int footerTop = acc;
                    // If 78 px do not fit below acc, Math.Max keeps footerTop at acc, so the
                    // footer is never pulled up over the totals.
                    int footerRequiredHeight = 78;
                    if (footerTop + footerRequiredHeight > e.MarginBounds.Bottom)
                        footerTop = Math.Max(acc, e.MarginBounds.Bottom - footerRequiredHeight);

                    g.DrawLine(pen, marginLeft, footerTop, marginLeft + width, footerTop);
                    footerTop += 8;
                    // The footer text is drawn centred in a 60 px high band, 8 px below the
                    // separator line.
                    DrawWrappedCenteredText(
                        g: g,
                        text: shop.FooterQuotation,
                        font: tableHeaderFont,
                        brush: Brushes.Black,
                        rect: new Rectangle(marginLeft, footerTop, width, 60)
                    );
                }

                // Si llegamos aquí, imprimimos toda la página sin necesidad de más páginas
                // aunque es posible que hubiera cero filas dibujadas.
                e.HasMorePages = false;
            }
        }

        // ==========================
        // Helpers
        // ==========================

        private static List<CartItem> ReadCartItems(DataGridView dgv)
        {
            // Builds one CartItem per grid row by reading cells through column names. A null grid
            // gives an empty list. Amounts come from the grid when it has all three line columns;
            // otherwise they are computed from quantity, price and discount.
            var list = new List<CartItem>();
            if (dgv == null) return list;

            // The line amounts are taken from the grid only when LineSubtotal, LineTax and
            // LineTotal all exist. Any one missing switches every row to the computed path.
            bool hasReq = dgv.Columns.Contains("LineaReq");
            bool hasLineSub = dgv.Columns.Contains("LineSubtotal");
            bool hasLineTax = dgv.Columns.Contains("LineTax");
            bool hasLineTot = dgv.Columns.Contains("LineTotal");

            // The names are tried in the order given, and the first column present wins.
            string barcodeCol = FindFirstColumn(dgv,
                "Barcode", "BarCode", "CodigoBarra", "CodigoBarras", "EAN", "EAN13"
            );

            string refCol = FindFirstColumn(dgv,
                "Ref", "RefCode", "RefArticulo", "Codigo", "Code", "ProductCode", "ArticuloNo", "Numero"
            );

            foreach (DataGridViewRow r in dgv.Rows)
            {
                // The grid's placeholder row for new entries is skipped.
                if (r == null || r.IsNewRow) continue;

                string name = Convert.ToString(GetCell(r, "ProductName")) ?? "";
                decimal qty = ToDecimal(GetCell(r, "Qty"));
                decimal price = ToDecimal(GetCell(r, "Price"));
                decimal discPct = ToDecimal(GetCell(r, "Discount"));
                decimal taxPct = ToDecimal(GetCell(r, "Tax"));
                // Base sin impuestos / línea con descuento (tax-exclusive)
                decimal lineSubtotalDbGross = 0m;
                decimal lineTaxDb = 0m;
                decimal lineTotalDbNoReq = 0m;
                bool hasDbAmounts = false;

                // ✅ Total de la línea SIN REQ y sin sumar recargo REQ
                // - Si tenemos LineSubtotal, LineTax y LineTotal: se toman del grid
                // - En caso contrario, derivamos por cálculo y redondeamos a 2 decimales
                if ((hasLineSub && hasLineTax) && hasLineTot)
                {
                    // Bruto L (BaseImponible) directamente del DGV
                    lineSubtotalDbGross = ToDecimal(GetCell(r, "LineSubtotal")); // L
                    // On this path the base and tax from the grid are kept unrounded, and
                    // LineTotal is rounded to 2 decimals.
                    lineTaxDb = ToDecimal(GetCell(r, "LineTax"));
                    lineTotalDbNoReq = Math.Round(ToDecimal(GetCell(r, "LineTotal")), 2, MidpointRounding.AwayFromZero); // A5: SIN REQ
                    hasDbAmounts = true;
                }
                else
                {
                    // Derivación L y Tot sin REQ
                    decimal lineBase = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);        // L
                    // Example: qty 3 at 9.99 gives a base of 29.97; 10% discount gives 2.997,
                    // rounded to 3.00; the line total is 26.97.
                    decimal discountAmt = Math.Round(lineBase * discPct / 100m, 2, MidpointRounding.AwayFromZero);
                    lineTotalDbNoReq = Math.Round(lineBase - discountAmt, 2, MidpointRounding.AwayFromZero);    // A5: SIN REQ
                }

                // Solo para informar en la columna REQ (no lo sumes al total del documento)
                decimal lineaReq = 0m;
                // LineaReq is stored separately in LineReqAmount and is not added to
                // LineTotalGross.
                if (hasReq) lineaReq = ToDecimal(GetCell(r, "LineaReq"));

                // Porcentaje REQ de la línea (puede no existir en A4 grids antiguos)
                decimal reqPct = 0m;
                // ReqRate is read without checking that the column exists; any exception is caught
                // and leaves zero.
                try { reqPct = ToDecimal(GetCell(r, "ReqRate")); }
                catch { reqPct = 0m; }

                string barcode = "";
                if (!string.IsNullOrEmpty(barcodeCol))
                    barcode = Convert.ToString(GetCell(r, barcodeCol)) ?? "";

                string refCode = "";
                if (!string.IsNullOrEmpty(refCol))
                    refCode = Convert.ToString(GetCell(r, refCol)) ?? "";

                // ✅ Fallback MUY útil en A-grids: si no hay Barcode, usa el ID del producto
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    string idVal = "";
                    object idObj = null;

                    // The first ID column found is used even if its cell is empty; a null or
                    // DBNull value leaves the barcode empty.
                    if (dgv.Columns.Contains("ProductID")) idObj = r.Cells["ProductID"].Value;
                    else if (dgv.Columns.Contains("ProductId")) idObj = r.Cells["ProductId"].Value;
                    else if (dgv.Columns.Contains("ID")) idObj = r.Cells["ID"].Value;
                    else if (dgv.Columns.Contains("Id")) idObj = r.Cells["Id"].Value;

                    if (idObj != null && idObj != DBNull.Value)
                        idVal = idObj.ToString();

                    barcode = idVal ?? "";
                }

                // BaseAmount and TaxAmount are zero on the computed path, and HasDbAmounts tells
                // later code whether they can be used.
                list.Add(new CartItem
                {
                    Barcode = (barcode ?? "").Trim(),
                    Ref = (refCode ?? "").Trim(),
                    Name = name ?? "",
                    Qty = qty,
                    Price = price,
                    DiscRate = discPct,
                    TaxRate = taxPct,

                    LineReqAmount = lineaReq,
                    ReqPct = reqPct,

                    // IMPORTANTÍSIMO: Total de la línea SIN RE
                    LineTotalGross = Math.Round(lineTotalDbNoReq, 2, MidpointRounding.AwayFromZero),

                    // Base tax-exclusive con descuento (para tabla fiscal A4)
                    BaseAmount = hasDbAmounts ? lineSubtotalDbGross : 0m,
                    TaxAmount = hasDbAmounts ? lineTaxDb : 0m,
                    HasDbAmounts = hasDbAmounts
                });
            }

            return list;
        }

        /// <summary>
        /// Collapses lines that share barcode, name, price, discount, tax and REQ rate; Ref is not
        /// part of the key. A null list gives a new empty list, and a list of zero or one item is
        /// returned as the same instance. Example: rows of qty 1 and 2 with totals 9.99 and 19.98
        /// become one row of qty 3 and total 29.97.
        /// </summary>
        private static List<CartItem> MergeCartItems(List<CartItem> items)
        {
            if (items == null || items.Count <= 1) return items ?? new List<CartItem>();

            return items
                .GroupBy(it => new
                {
                    Barcode = (it.Barcode ?? "").Trim(),
                    Name = (it.Name ?? "").Trim(),
                    Price = it.Price,
                    Disc = it.DiscRate,
                    Tax = it.TaxRate,
                    Req = it.ReqPct
                })
                .Select(g =>
                {
                    // Grid amounts are summed only if every line in the group has them. Otherwise
                    // the merged line takes zeros and HasDbAmounts false, so partial sums are
                    // never shown as real amounts.
                    bool canSumDbAmounts = g.All(x => x.HasDbAmounts);
                    var first = g.First();
                    // Fields outside the group key, such as Ref, come from the first line in the
                    // group. GroupBy keeps groups in order of first appearance.
                    return new CartItem
                    {
                        Barcode = first.Barcode,
                        Ref = first.Ref,
                        Name = first.Name,
                        Qty = g.Sum(x => x.Qty),
                        Price = first.Price,
                        DiscRate = first.DiscRate,
                        TaxRate = first.TaxRate,
                        ReqPct = first.ReqPct,
                        LineReqAmount = g.Sum(x => x.LineReqAmount),
                        LineTotalGross = g.Sum(x => x.LineTotalGross),
                        HasDbAmounts = canSumDbAmounts,
                        BaseAmount = canSumDbAmounts ? g.Sum(x => x.BaseAmount) : 0m,
                        TaxAmount = canSumDbAmounts ? g.Sum(x => x.TaxAmount) : 0m
                    };
                })
                .ToList();
        }

        /// <summary>Devuelve el nombre de la primera columna existente, o null.</summary>
        private static string FindFirstColumn(DataGridView dgv, params string[] names)
        {
            // A null grid throws when Columns is read; the catch turns that into a null result,
            // which callers check with IsNullOrEmpty.
            try
            {
                foreach (var n in names)
                    if (dgv.Columns.Contains(n)) return n;
            }
            catch { }
            return null;
        }
    }
}
