/*
 * Renders one A4 page of a sale document and estimates how many pages a sale will need.
 * PrintA4SalesPage is called once per page, with the item cursor and render phase passed by ref.
 * On each call it draws the shop, client and QR header, the document line, as many detail rows as
 * fit, then the totals block, the tax breakdown and the footer. Whenever the next block does not
 * fit, it sets e.HasMorePages and returns early. CalcGiftA4TotalPages does not call the renderer;
 * it counts pages from fixed layout heights so the page number total can be known before printing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Xml.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    // =================== A4 PRINT HELPERS (compruebe / COPIA) ===================
    public static partial class A4PrintService
    {
        /// <summary>
        /// Draws one page, resuming from the state left by the previous call. currentRow is the
        /// index of the next item to print, and renderPhase is 0 while rows and totals are still
        /// pending, or 1 when only the tax table and footer remain. The caller must pass the same
        /// variables back on every page of one job. Each early return sets e.HasMorePages to true
        /// and draws the page number. The final page resets renderPhase to 0 and sets HasMorePages
        /// to false.
        /// </summary>
        private static void PrintA4SalesPage(
            System.Drawing.Printing.PrintPageEventArgs e,
            string connStr,
            ShopInfo shop,
            ClientInfo client,
            FiscalInfo fiscal,
            List<CartItem> items,
            List<TaxSumRow> taxSums,
            ref int currentRow,
            decimal discRate, decimal discAmount,
            decimal cash, decimal card, decimal other, decimal change,
            string cashier, string salesNo, DateTime saleTime,
            decimal total,
            string[] extraFooterLines,
            int pageNo, int totalPages,
            bool isFullTemplate,
            ref int renderPhase)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // The using blocks wrap the whole body, so every font, pen and brush is disposed at
            // the end of the page, including on the early returns.
            using (Font font14b = new Font("Arial", 14, FontStyle.Bold))
            using (Font font10 = new Font("Arial", 10, FontStyle.Regular))
            using (Font font10b = new Font("Arial", 10, FontStyle.Bold))
            using (Font font9 = new Font("Arial", 9, FontStyle.Regular))
            using (Font font9b = new Font("Arial", 9, FontStyle.Bold))
            using (Pen penBlue = new Pen(Blue, 2))
            using (SolidBrush brushBlue = new SolidBrush(Blue))
            using (SolidBrush brushLight = new SolidBrush(LightBlue))
            {
                // All positions are measured from the printer margin rectangle, so changing the
                // page margins moves the whole layout.
                int width = e.MarginBounds.Width;
                int left = e.MarginBounds.Left;
                int top = e.MarginBounds.Top;

                // Columns widths (based on your mockups)
                Rectangle colLeft, colCenter, colRight;

                // A client counts only when it has a non-blank name; a client object with other
                // fields but no name is treated as absent.
                bool hasClient = client != null && !String.IsNullOrWhiteSpace(client.Nombre);

                // En impresión normal mantenemos la cabecera original.
                // En página completa solo añadimos el cliente cuando exista.
                bool centerUsesClient = isFullTemplate || hasClient;

                // There are two header layouts: two columns for a normal page without a client,
                // and three columns otherwise. Every column is 120 units tall.
                if (!isFullTemplate && !hasClient)
                {
                    // Normal sin cliente:
                    // izquierda = tienda grande
                    // derecha = logo
                    int izquierda = (int)(width * 0.70);
                    // Example: a width of 700 gives 490 for the shop column and 210 for the right
                    // column. The right column takes the remainder, so rounding never leaves a
                    // gap.
                    int derecha = width - izquierda;

                    colLeft   = new Rectangle(left, top, izquierda, 120);
                    // With no centre column, the QR later falls back to colRight.
                    colCenter = Rectangle.Empty;
                    colRight  = new Rectangle(left + izquierda, top, derecha, 120);
                }
                else
                {
                    // Full o normal con cliente:
                    // centro = datos del cliente
                    int izquierda = (int)(width * 0.40);
                    // Example: a width of 700 gives izquierda 280, derecha 231 and centro 189.
                    int derecha = (int)(width * 0.33);
                    int centro = width - izquierda - derecha;

                    colLeft   = new Rectangle(left, top, izquierda, 120);
                    // colCenter is built with the 33 percent width and colRight with the
                    // remainder, so with a width of 700 the centre column is 231 wide and the
                    // right one 189.
                    colCenter = new Rectangle(left + izquierda, top, derecha, 120);
                    colRight  = new Rectangle(left + izquierda + derecha, top, centro, 120);
                }
                // ---- Left: shop info ----
                int leftY = colLeft.Top;
                // Each shop line advances leftY by a fixed step: 24 after the name and 16 after
                // the others. Blank optional fields are skipped and take no space. leftY is not
                // used for the separator below, which relies on colLeft.Bottom instead.
                DrawTextLine(g, shop.StoreName, font14b, Brushes.Black, colLeft.Left, leftY); leftY += 24;
                if (!String.IsNullOrWhiteSpace(shop.StoreName2))
                {
                    DrawTextLine(g, shop.StoreName2, font10b, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }
                if (!String.IsNullOrWhiteSpace(shop.CIF))
                {
                    DrawTextLine(g, RT("receipt.label.cif", "CIF:") + " " + shop.CIF, font10, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }
                if (!String.IsNullOrWhiteSpace(shop.Address))
                {
                    DrawTextLine(g, shop.Address, font10, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }
                // Post code, city and province are joined with single spaces and trimmed, so a
                // shop with only a city prints just that. A double space remains when a middle
                // part is empty.
                var line2 = (shop.PostCode + " " + shop.City + " " + shop.Province).Trim();
                if (!String.IsNullOrWhiteSpace(line2))
                {
                    DrawTextLine(g, line2, font10, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }
                if (!String.IsNullOrWhiteSpace(shop.Phone))
                {
                    DrawTextLine(g, RT("receipt.label.phone", "Tel:") + " " + shop.Phone, font10, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }
                if (!String.IsNullOrWhiteSpace(shop.Email))
                {
                    // The Email label is a literal and does not go through RT, unlike the CIF and
                    // phone labels.
                    DrawTextLine(g, "Email: " + shop.Email, font10, Brushes.Black, colLeft.Left, leftY); leftY += 16;
                }

                // ---- Right column: client ----
                int centerBottom = colRight.Bottom;

                // The client block is drawn into colRight. centerBottom starts at colRight.Bottom
                // and is replaced by the block's final y, so the separator sits under whichever
                // ends lower, the shop column or the client block.
                if (centerUsesClient)
                {
                    int cY = colRight.Top;

                    // cr is a 16-unit strip inset by 10 on each side. Its Y is moved to cY before
                    // each entry, and the value returned by DrawRightTextLineWrap is added to cY,
                    // so a wrapped entry pushes the next one down.
                    Rectangle cr = new Rectangle(colRight.Left + 10, cY, colRight.Width - 20, 16);
                    cY += DrawRightTextLineWrap(
                        g,
                        RT("a4.label.client_data", "Datos Cliente"),
                        font9b,
                        Brushes.Black,
                        cr,
                        16);

                    if (client != null && !String.IsNullOrWhiteSpace(client.Nombre))
                    {
                        cr.Y = cY;
                        cY += DrawRightTextLineWrap(g, client.Nombre, font10b, Brushes.Black, cr, 16);

                        if (!String.IsNullOrWhiteSpace(client.CIF))
                        {
                            cr.Y = cY;
                            cY += DrawRightTextLineWrap(g, client.CIF, font10, Brushes.Black, cr, 16);
                        }
                        else
                        {
                            // A blank field still advances 16 units, so CIF, phone, address and
                            // locality keep the same slots whether or not the earlier fields are
                            // present.
                            cY += 16;
                        }

                        if (!String.IsNullOrWhiteSpace(client.Telefono))
                        {
                            cr.Y = cY;
                            cY += DrawRightTextLineWrap(g, client.Telefono, font10, Brushes.Black, cr, 16);
                        }
                        else
                        {
                            cY += 16;
                        }

                        if (!String.IsNullOrWhiteSpace(client.Direccion))
                        {
                            cr.Y = cY;
                            cY += DrawRightTextLineWrap(g, client.Direccion, font10, Brushes.Black, cr, 16);
                        }
                        else
                        {
                            cY += 16;
                        }

                        // Non-blank parts are trimmed and joined with commas. For example, post
                        // code 28001, an empty city, province Madrid and a null country give
                        // "28001, Madrid".
                        string hgLine = string.Join(", ",
                            new[] {
                                (client.PostCode ?? "").Trim(),
                                (client.Ciudad ?? "").Trim(),
                                (client.Provincia ?? "").Trim(),
                                (client.Pais ?? "").Trim()
                            }.Where(v => !String.IsNullOrWhiteSpace(v)));

                        if (!String.IsNullOrWhiteSpace(hgLine))
                        {
                            cr.Y = cY;
                            cY += DrawRightTextLineWrap(g, hgLine, font10, Brushes.Black, cr, 16);
                        }
                        else
                        {
                            cY += 16;
                        }
                    }
                    else if (isFullTemplate)
                    {
                        // This branch can only be reached by the full template without a client,
                        // since a normal page gets into the client block only when a name exists.
                        cY += DrawRightTextLineWrap(
                            g,
                            RT("a4.label.no_client", "(Sin cliente)"),
                            font10,
                            Brushes.Black,
                            new Rectangle(colRight.Left + 10, cY, colRight.Width - 20, 16),
                            16);
                    }

                    centerBottom = cY;
                }

                // ---- QR centrado (columna central si hay cliente, derecha si no) ----
                Rectangle rightArea = (isFullTemplate || hasClient) ? colCenter : colRight;
                // The QR is drawn only when the fiscal data carries a non-blank QrUrl; without
                // one, the QR column stays empty.
                string qrUrl = (fiscal != null && !String.IsNullOrWhiteSpace(fiscal.QrUrl)) ? fiscal.QrUrl : null;

                if (!String.IsNullOrEmpty(qrUrl))
                {
                    // The bitmap is scaled when drawn, so its own pixel size does not set the
                    // printed size.
                    using (System.Drawing.Bitmap qr = BuildQrBitmap(qrUrl, 6))
                    {
                        // When room allows, the QR side leaves 42 units below it for the caption;
                        // if that makes it smaller than 60, the caption space is given up.
                        // Example: a 189 by 120 area gives min(179, 78) = 78. A 60-wide area gives
                        // 50, which is below 60, so the size becomes min(54, 110) = 54.
                        int qrSize = Math.Min(rightArea.Width - 10, rightArea.Height - 42);

                        if (qrSize < 60)
                        {
                            qrSize = Math.Min(rightArea.Width - 6, rightArea.Height - 10);
                        }

                        // The QR is centred horizontally and placed 5 units below the column top.
                        int qrX = rightArea.Left + (rightArea.Width - qrSize) / 2;
                        int qrY = rightArea.Top + 5;

                        g.DrawImage(qr, qrX, qrY, qrSize, qrSize);

                        // TicketBAI: QR arriba y cadena centrada debajo.
                        string label;
                        // Source is compared case-insensitively. TicketBAI prints its code on one
                        // shrunk line, while other sources print QrLabel or a localized default
                        // caption.
                        bool isTicketBai = fiscal != null
                            && String.Equals(fiscal.Source, "TICKETBAI", StringComparison.OrdinalIgnoreCase);
                        if (isTicketBai)
                        {
                            label = (fiscal.TicketBAITBAI ?? "").Trim();
                            // The caption font is one point smaller than font9 but never below 6
                            // points, and it is fitted to one line in an 18-unit box under the QR.
                            DrawCenteredOneLineFit(g, label,
                                new Font(font9.FontFamily, Math.Max(6f, font9.Size - 1f), font9.Style),
                                Brushes.Black,
                                new Rectangle(rightArea.Left + 2, qrY + qrSize + 4, rightArea.Width - 4, 18));
                        }
                        else
                        {
                            label = (fiscal == null ? "" : (fiscal.QrLabel ?? "")).Trim();
                            if (String.IsNullOrWhiteSpace(label))
                                label = RT("a4.fiscal.aeat_qr", "Factura verificable en la sede\nelectronica de la AEAT");
                            // The caption box is 4 units wider than the area and 62 units tall,
                            // leaving room for a multi-line caption below the QR.
                            DrawMultilineCentered(g, label, font9, Brushes.Black,
                                new Rectangle(rightArea.Left - 2, qrY + qrSize + 2, rightArea.Width + 4, 62));
                        }
                        
                    }
                }

                // ---- Line under header ----
                top = Math.Max(colLeft.Bottom, centerBottom) + 10;

                // The separator sits 10 units below the lower of the shop column bottom and the
                // client block end; the QR block does not enter this height.
                g.DrawLine(penBlue, left, top, left + width, top);
                top += 12;
// ---- Document + datos básicos ----
                string docType = GetPrintedDocTypeText(connStr, salesNo);
                // The document type and number come from helpers given connStr and salesNo, and
                // these are called again on every page.
                string facturaNoText = GetPrintedFacturaNoLikeTicket(connStr, salesNo);

                

                // The info line puts the document number at the left, the date at 42 percent of
                // the width and the right-aligned cashier in the last 26 percent, all on the same
                // y.
                DrawTextLine(g, docType + " " + RT("a4.label.number_short", "Nº") + ": " + facturaNoText, font10b, Brushes.Black, left, top);
                DrawTextLine(
    g,
    RT("receipt.label.date", "Fecha") + ": " + saleTime.ToString("dd-MM-yyyy HH:mm:ss"),
    font10b,
    Brushes.Black,
    left + (int)(width * 0.42),
    top);
                DrawRightTextLine(g, RT("receipt.label.cashier", "Cajero") + ": " + cashier, font10b, Brushes.Black,
                    new Rectangle(left + (int)(width * 0.74), top, width - (int)(width * 0.74), 18));
                
                top += 22;

                // ---- Table header (sin caja / fondo) ----
                int tblLeft = left;
                int tblWidth = width;
                // These are the header and row heights; rowH is also used later by the tax table
                // rows.
                int headerH = 32;
                int rowH = 22;

                // The detail columns depend on the page width and the shop's tax name, and their
                // Key values drive the cell switch below.
                ColDef[] detailCols = BuildDetailColsForPage(tblWidth, shop.TaxName);

                // ---- Header tabla (solo pintar / reservar espacio en la primera fase de la página) ----
                if (renderPhase == 0)
                {
                    
                    // The table header is drawn only in phase 0, so a page that carries only the
                    // tax table skips it and the space it would take.
                    Rectangle headerRect = new Rectangle(tblLeft, top, tblWidth, headerH);
                    g.FillRectangle(brushBlue, headerRect);

                    int xx = tblLeft;
                    for (int k = 0; k < detailCols.Length; k++)
                    {
                        var c = detailCols[k];
                        Rectangle r = new Rectangle(xx, top, c.Width, headerH);
                        DrawCellTextWrap(g, c.Title, font9b, Brushes.White, r, c.Align);
                        xx += c.Width;
                    }

                    top += headerH;
                }


                int rh = 16;
                // bottomLimit is the lowest y for rows when the totals move to a later page; 16
                // units stay free for the page number.
                int bottomLimit = e.MarginBounds.Bottom - rh;
                // --- Bloque inferior reservado por fases para que el total/impuestos
                // aparezcan en la misma página y, si no caben, salten por completo sin
                // recolocar las filas de detalle.
                int summaryReserve = CalcA4SummaryReserveHeight();
                // The tax-footer reserve grows with the number of tax rows, and a null taxSums
                // counts as zero rows here.
                int taxFooterReserve = CalcA4TaxFooterReserveHeight((taxSums != null) ? taxSums.Count : 0);
                int bottomReserve = summaryReserve + taxFooterReserve;
                // Filas de detalle: 22 px según maqueta oficial
                int itemRowH = 22;

                int remainingRows = items.Count - currentRow;
                int maxRows = 0;

                // Espacio disponible para filas, descontando la franja inferior reservada
                // y eliminando el antiguo hueco extremo de 16 px que podía desbordar la tabla.
                int bottomReserveTop = e.MarginBounds.Bottom - bottomReserve - rh;

                if (itemRowH > 0)
                {
                    // Example: a margin bottom of 1069, a bottomReserve of 300 and rh of 16 give
                    // bottomReserveTop 753; with top at 300, maxRows = 453 / 22 = 20.
                    maxRows = (bottomReserveTop - top) / itemRowH;
                }

                if (maxRows < 0) maxRows = 0;

                // If all remaining rows fit above the reserve, rows stop there so the totals can
                // follow on the same page. Otherwise rows fill down to bottomLimit and the totals
                // go to a later page. With 15 rows left in the example the limit is 753; with 40
                // it is 1053.
                int summaryBottomLimit =
                    (remainingRows <= maxRows)
                    ? bottomReserveTop
                    : bottomLimit;

                // Las filas se pintan en la fase 0. En llamadas posteriores se conserva
                // el estado ref actual y no se vuelven a pintar, independientemente de
                // cuándo refresque Windows la vista previa.
                // ---- Detail rows ----
                if (renderPhase == 0)
                {
                    // currentRow is advanced in place, so after an early return the next page
                    // resumes with the first item that did not fit.
                    while (currentRow < items.Count)
                {
                    // A row that would cross the limit ends the page. The table is closed with a
                    // line, and control returns with renderPhase still 0.
                    if (top + itemRowH > summaryBottomLimit)
                    {
                        g.DrawLine(penBlue, tblLeft, top, tblLeft + tblWidth, top);
                        e.HasMorePages = true;
                        DrawPageNo(g, e.MarginBounds, rh, pageNo, totalPages, font9b);
                        return;
                    }

                    var it = items[currentRow];
                    // Zebra
                    if ((currentRow % 2) == 1)
                    {
                        // Shading follows the global item index, so the alternation continues
                        // unbroken across pages.
                        g.FillRectangle(brushLight,
                            new Rectangle(tblLeft, top, tblWidth, itemRowH));
                    }

                    int xx2 = tblLeft;
                    for (int k = 0; k < detailCols.Length; k++)
                    {
                        var c = detailCols[k];
                        Rectangle r = new Rectangle(xx2, top, c.Width, itemRowH);

                        string txt = "";
                        // A column key not listed here leaves its cell empty.
                        switch (c.Key)
                        {
                            case "Barcode": txt = ShortA4Barcode(it.Barcode); break;
                            case "Ref": txt = it.Ref ?? ""; break;
                            case "Name": txt = it.Name ?? ""; break;
                            case "Price": txt = it.Price.ToString("0.00"); break;
                            // Quantity prints up to three decimals and drops trailing zeros; for
                            // example, 2.500 prints as 2.5.
                            case "Qty": txt = it.Qty.ToString("0.###"); break;
                            case "Disc": txt = it.DiscRate.ToString("0.##"); break;
                            case "Iva": txt = it.TaxRate.ToString("0.##"); break;
                            case "ReqPct": txt = it.ReqPct.ToString("0.##"); break;
                            case "Sub": txt = it.LineTotalGross.ToString("0.00"); break;
                        }

                        // Barcodes are shortened and forced onto one line; all other cells use
                        // DrawCellText.
                        if (c.Key == "Barcode")
                            DrawCellTextFitOneLine(g, txt, font9, Brushes.Black, r, c.Align);
                        else
                            DrawCellText(g, txt, font9, Brushes.Black, r, c.Align);
                        xx2 += c.Width;
                    }

                    top += itemRowH;
                    currentRow++;
                } // fin while
                }

                // This closing line and the 18-unit gap are drawn in phase 1 too, even though no
                // rows were drawn on that page.
                g.DrawLine(penBlue, tblLeft, top, tblLeft + tblWidth, top);
                top += 18;

                // --- Si no cabe el bloque SUBTOTAL/REQ/DESCUENTO/TOTAL + desglose,
                // saltar completo a una página nueva. Así no se mezcla el total con
                // la última fila parcial de la tabla.
                int summaryReserveNow = CalcA4SummaryReserveHeight();
                // If the totals block does not fit below the rows, a new page starts, still in
                // phase 0. On that page the table header is drawn again, the row loop does nothing
                // because every item is already printed, and the totals follow.
                if (renderPhase == 0 && top + summaryReserveNow > e.MarginBounds.Bottom - rh)
                {
                    e.HasMorePages = true;
                    DrawPageNo(g, e.MarginBounds, rh, pageNo, totalPages, font9b);
                    return;
                }
                // --- TOTAL ALINEADO CON COLUMNA ---
                if (renderPhase == 0)
                {
                    // The subtotal is recomputed from the items and rounded half away from zero,
                    // while the TOTAL line prints the total argument as given.
                    decimal subTotal = Math.Round(items.Sum(it => it.LineTotalGross), 2, MidpointRounding.AwayFromZero);
                    decimal totalArt;
                    // An exception while summing quantities, such as an overflow, prints 0 instead
                    // of stopping the page.
                    try { totalArt = items.Sum(it => it.Qty); } catch { totalArt = 0; }

                    int barLeft2 = left + (int)(width * 0.62);
                    // The totals column starts at 62 percent of the width. Its nominal 88-unit
                    // height is not used; the real height is measured from y3.
                    Rectangle totalBar = new Rectangle(barLeft2, top, left + width - barLeft2, 88);

                    // ===================== TOTAL TARIFA REQ =====================
                    
                    decimal totalReq;
                    // A null taxSums makes Sum throw, and the catch turns that into 0.
                    try { totalReq = Math.Round(taxSums.Sum(t => t.ReqAmount), 2, MidpointRounding.AwayFromZero); } catch { totalReq = 0; }

                    // ===================== SUBTOTAL =====================
                    int y3 = totalBar.Top;
                    int lineH = 18;

                    DrawRightTextLine(
                        g,
                        RT("a4.label.subtotal_upper", "SUBTOTAL") + ": " + subTotal.ToString("0.00"),
                        font10b,
                        Brushes.Black,
                        new Rectangle(totalBar.Left, y3, totalBar.Width, lineH));

                    y3 += lineH;

                    // ===================== REQ =====================
                    if (totalReq != 0)
                    {
                        // The REQ and DESCUENTO lines appear only when their amounts are nonzero,
                        // each taking another 18 units.
                        DrawRightTextLine(
                            g,
                            "+" + RT("a4.label.req_upper", "REQ") + ": " + totalReq.ToString("0.00"),
                            font10b,
                            Brushes.Black,
                            new Rectangle(totalBar.Left, y3, totalBar.Width, lineH));

                        y3 += lineH;
                    }

                    // ===================== DESCUENTO =====================
                    if (discAmount != 0)
                    {
                        // The minus sign is part of the label text, and discAmount is formatted as
                        // passed.
                        DrawRightTextLine(
                            g,
                            RT("a4.label.discount_upper", "DESCUENTO") + ": -" + discAmount.ToString("0.00"),
                            font10b,
                            Brushes.Black,
                            new Rectangle(totalBar.Left, y3, totalBar.Width, lineH));

                        y3 += lineH;
                    }

                    // ===================== TOTAL ARTÍCULO =====================
                    DrawRightTextLine(
                        g,
                        RT("a4.label.total_article", "Total Articulo") + ": " + totalArt.ToString("0.##"),
                        font10b,
                        Brushes.Black,
                        new Rectangle(totalBar.Left, y3, totalBar.Width, lineH));

                    y3 += lineH;

                    // ===================== TOTAL =====================
                    using (Font fontTotal = new Font("Arial", 14, FontStyle.Bold))
                    {
                        // TOTAL uses a 14-point bold font in a 24-unit box, and y3 then advances
                        // 30.
                        DrawRightTextLine(
                            g,
                            RT("a4.label.total_upper", "TOTAL") + ": " + total.ToString("0.00"),
                            fontTotal,
                            Brushes.Black,
                            new Rectangle(totalBar.Left, y3 + 2, totalBar.Width, 24));
                    }

                    y3 += 30;

                    // ===================== OBSERVACIONES =====================
                    string remark = GetSalesRemark(connStr, salesNo);

                    // The remark is fetched with connStr and salesNo and printed on one fitted
                    // line across the full width, below the totals column.
                    if (!String.IsNullOrWhiteSpace(remark))
                    {
                        DrawCellTextFitOneLine(
                            g,
                            RT("a4.label.observations", "Observaciones") + ": " + remark,
                            font9b,
                            Brushes.Black,
                            new Rectangle(left, y3, width, 18),
                            StringAlignment.Near);

                        y3 += 22;
                    }
                    else
                    {
                        y3 += 4;
                    }

                    int totalBlockH = y3 - totalBar.Top;
                    // Since totalBlockH is y3 minus totalBar.Top, this places top 6 units below
                    // the last totals line.
                    top = Math.Max(top, totalBar.Top + totalBlockH + 6);
                    // If the tax table and footer no longer fit, renderPhase becomes 1. The next
                    // page then skips the table header, rows and totals and starts the tax table
                    // just below the info line.
                    if (top + taxFooterReserve > e.MarginBounds.Bottom - rh)
                    {
                        renderPhase = 1;
                        e.HasMorePages = true;
                        DrawPageNo(g, e.MarginBounds, rh, pageNo, totalPages, font9b);
                        return;
                    }

                    top += 10; // separación suave
                }
// Impuestos titles

                // --- Cabecera impuestos (fondo azul) ---
                ColDef[] taxCols = BuildTaxCols(shop.TaxName);
                // From here on, the tax table is drawn in both phases. BuildTaxCols must return at
                // least six columns, because indexes 0 to 5 are used.
                int taxTblTop = top;
                int taxTblHeaderH = 32;

                Rectangle taxHeaderRect = new Rectangle(left, taxTblTop, width, taxTblHeaderH);
                g.FillRectangle(brushBlue, taxHeaderRect);

                int xxx = left;
                for (int k = 0; k < taxCols.Length; k++)
                {
                    var c = taxCols[k];
                    Rectangle r = new Rectangle(xxx, taxTblTop, c.Width, taxTblHeaderH);
                    DrawCellTextWrap(g, c.Title, font9b, Brushes.White, r, c.Align);
                    xxx += c.Width;
                }

                top = taxTblTop + taxTblHeaderH;

                // IVA rows
                foreach (var r in taxSums)
                {
                    xxx = left;

                    // Each tax row prints the rate, base, tax, REQ percent, REQ amount and
                    // operation amount in column order.
                    DrawCellText(g, r.TaxRate.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[0].Width, rowH), taxCols[0].Align); xxx += taxCols[0].Width;

                    DrawCellText(g, r.BaseAmount.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[1].Width, rowH), taxCols[1].Align); xxx += taxCols[1].Width;

                    DrawCellText(g, r.TaxAmount.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[2].Width, rowH), taxCols[2].Align); xxx += taxCols[2].Width;

                    DrawCellText(g, r.ReqPct.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[3].Width, rowH), taxCols[3].Align); xxx += taxCols[3].Width;

                    DrawCellText(g, r.ReqAmount.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[4].Width, rowH), taxCols[4].Align); xxx += taxCols[4].Width;

                    // The operation amount is gross plus REQ, rounded to two places half away from
                    // zero; for example, 121.00 + 5.20 = 126.20.
                    decimal importOperacion = Math.Round(r.GrossAmount + r.ReqAmount, 2, MidpointRounding.AwayFromZero);
                    DrawCellText(g, importOperacion.ToString("0.00"), font9, Brushes.Black,
                        new Rectangle(xxx, top, taxCols[5].Width, rowH), taxCols[5].Align);

                    top += rowH;
                }

                // --- TOTAL / IMPUESTOS / REQ / IMPORTE OPERACIÓN ---
                decimal totalBase = taxSums.Sum(it => it.BaseAmount);
                decimal totalTax = taxSums.Sum(it => it.TaxAmount);
                decimal totalReq2 = taxSums.Sum(it => it.ReqAmount);
                // The totals are plain sums of the row values. The operation total adds unrounded
                // gross and REQ, so it can differ by a cent from the sum of the printed row
                // amounts.
                decimal totalOperacion = taxSums.Sum(it => it.GrossAmount + it.ReqAmount);

                // Línea separadora
                g.DrawLine(penBlue, left, top, left + width, top);
                top += 2;
                xxx = left;

                DrawCellText(
    g,
    RT("a4.label.total_upper", "TOTAL"),
    font9b,
    Brushes.Black,
    new Rectangle(xxx, top, taxCols[0].Width, rowH),
    StringAlignment.Center);
                xxx += taxCols[0].Width;

                DrawCellText(g, totalBase.ToString("0.00"), font9b, Brushes.Black,
                    new Rectangle(xxx, top, taxCols[1].Width, rowH), StringAlignment.Far);
                xxx += taxCols[1].Width;

                DrawCellText(g, totalTax.ToString("0.00"), font9b, Brushes.Black,
                    new Rectangle(xxx, top, taxCols[2].Width, rowH), StringAlignment.Far);
                xxx += taxCols[2].Width;

                // The REQ percent column has no total, so its cell is left blank.
                DrawCellText(g, "", font9b, Brushes.Black,
                    new Rectangle(xxx, top, taxCols[3].Width, rowH), StringAlignment.Center);
                xxx += taxCols[3].Width;

                DrawCellText(g, totalReq2.ToString("0.00"), font9b, Brushes.Black,
                    new Rectangle(xxx, top, taxCols[4].Width, rowH), StringAlignment.Far);
                xxx += taxCols[4].Width;

                DrawCellText(g, totalOperacion.ToString("0.00"), font9b, Brushes.Black,
                    new Rectangle(xxx, top, taxCols[5].Width, rowH), StringAlignment.Far);

                top += rowH + 10;

                // --- Footer message final (se respeta el mensaje elegido en Settings) ---
                // Mantenemos una zona inferior estable. Se elimina la facturación/AEAT
                // duplicada y no se imprime ningún mensaje adicional fijo bajo el pie.
                int endY = top;
                int minEndBlockHeight = 78; // espacio mínimo para pie de mensaje, sin duplicar QR/facturación
                // If the tax table ends lower than 78 units above the margin bottom, the footer
                // block is moved up to start at that point, so it stays inside the margins.
                if (endY + minEndBlockHeight > e.MarginBounds.Bottom)
                    endY = e.MarginBounds.Bottom - minEndBlockHeight;

                g.DrawLine(penBlue, left, endY, left + width, endY);
                endY += 8;

                // Pie elegido en Settings según la plantilla (ticket o factura).
                string footerToPrint = shop.FooterTicket;
                // The invoice footer is used for the full template and the ticket footer
                // otherwise. If the chosen footer is blank the other is tried, and nothing prints
                // when both are blank.
                if (isFullTemplate)
                    footerToPrint = shop.FooterInvoice;

                if (String.IsNullOrWhiteSpace(footerToPrint))
                    footerToPrint = isFullTemplate ? shop.FooterTicket : shop.FooterInvoice;

                if (!String.IsNullOrWhiteSpace(footerToPrint))
                {
                    // The footer text is wrapped and centred in a 60-unit box under the separator.
                    DrawWrappedCenteredText(
                        g,
                        footerToPrint,
                        font9b,
                        Brushes.Black,
                        new Rectangle(left, endY, width, 60));
                }

                DrawPageNo(g, e.MarginBounds, rh, pageNo, totalPages, font9b);

                // Resetting the phase and clearing HasMorePages marks the document as finished;
                // currentRow is left at items.Count.
                renderPhase = 0;
                e.HasMorePages = false;
            }
        }

        // --- GIFT!: Cálculo de páginas totales para A4 similar a ticket (sin maqueta) ---
        // No alteramos PrintA4SalesPage(). Esto solo estima cuántas páginas saldrán
        // para poder numerar "Pág X de Y" de forma estable igual que en ticket.
        private static int CalcGiftA4TotalPages(PrintDocument doc, int itemCount)
        {
            // Pages are estimated from fixed heights rather than measured text: a 39-unit top
            // margin, a 130-unit header, 66 units for the separator, info line and table header,
            // 22 per row, and 90 kept free at the bottom.
            try
            {
                using (Bitmap bmp = new Bitmap(1200, 1600))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Rectangle b = doc.DefaultPageSettings.Bounds;

                    // Geometría estable basada en el layout actual:
                    // top inicial + header grande + línea + línea fecha + cabecera tabla + page no.
                    int marginTop = 39;
                    int headerBlockH = 130;
                    int afterHeaderLinesH = 12 + 22 + 32;
                    int rowH = 22;
                    int taxRowH = 16;
                    int bottomReserve = 74 + taxRowH;
                    // Example: a Bounds height of 1169 gives bottomLimit 1169 - 39 - 90 = 1040,
                    // and rows per page (1040 - 235) / 22 = 36.
                    int bottomLimit = b.Height - 39 - bottomReserve;

                    int rowsPerPage = Math.Max(1, (bottomLimit - (marginTop + headerBlockH + afterHeaderLinesH)) / rowH);
                    // With 36 rows per page, 80 items give ceil(80 / 36) = 3 pages. Zero items
                    // still count as one page.
                    int totalPages = Math.Max(1, (int)Math.Ceiling((double)itemCount / (double)rowsPerPage));

                    return totalPages;
                }
            }
            catch
            {
                // Any failure while reading the page settings falls back to a single page.
                return 1;
            }
        }
    }
    // =================== FIN A4 PRINT HELPERS ===================



}
