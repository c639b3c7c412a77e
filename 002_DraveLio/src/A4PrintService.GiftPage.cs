/*
 * Draws one A4 page of a gift document and works out which document number to print on it.
 * PrintA4GiftPage lays out a shop header and an optional fiscal QR with its caption. It then
 * prints a line with the document number, date and cashier, followed by an item table starting at
 * currentRow. It either asks for another page or closes with footer text and a page number. The
 * caller owns currentRow, which carries over between print-page events so each page resumes where
 * the previous one stopped. When no gift number is supplied, GetPrintedFacturaNoLikeTicket tries a
 * fixed chain of database lookups, each returning empty or zero on failure, and finally falls back
 * to the sales key itself.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Management;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Linq;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        /// <summary>
        /// Imprime una página A4 del documento regalo.
        /// </summary>
        private static void PrintA4GiftPage(
          PrintPageEventArgs e,
          string connStr,
          ShopInfo shop,
          FiscalInfo fiscal,
          List<CartItem> items,
          ref int currentRow,
          string cashier,
          string salesNo,
          DateTime saleTime,
          string giftNo,
          int pageNo,
          int totalPages)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.HighQuality;
            // A null list is replaced by an empty one, so the table loop draws no rows and the
            // page goes straight to the closing block and ends the job.
            if (items == null) items = new List<CartItem>();

            // Every font, pen and brush is created for this page and disposed when the page method
            // returns, including on the early return for a page break.
            using (Font fTitle = new Font("Arial", 14, FontStyle.Bold))
            using (Font fText = new Font("Arial", 10, FontStyle.Regular))
            using (Font fText2 = new Font("Arial", 10, FontStyle.Bold))
            using (Font fSmall = new Font("Arial", 9, FontStyle.Regular))
            using (Font fSmall2 = new Font("Arial", 9, FontStyle.Bold))
            using (Pen borderPen = new Pen(Blue, 2))
            using (SolidBrush headerBrush = new SolidBrush(Blue))
            using (SolidBrush zebraBrush = new SolidBrush(LightBlue))
            {
                int usableWidth = e.MarginBounds.Width;
                int x = e.MarginBounds.Left;
                int y = e.MarginBounds.Top;

                // The header is split 70/30, and the right part takes the remainder so rounding
                // loses no pixels; for example, usableWidth 650 gives a left width of 455 and a
                // right width of 195.
                int headerLeftWidth = (int)(usableWidth * 0.70);
                int headerRightWidth = usableWidth - headerLeftWidth;

                // Both header boxes are a fixed 120 pixels high, and the body below starts from
                // rcLeft.Bottom however many shop lines were actually drawn.
                Rectangle rcLeft = new Rectangle(x, y, headerLeftWidth, 120);
                Rectangle rcRight = new Rectangle(x + headerLeftWidth, y, headerRightWidth, 120);

                // my moves down 24 after the title and 16 after each optional line, and blank
                // fields are skipped without leaving a gap; title, CIF, address and phone end at
                // Top+72.
                int my = rcLeft.Top;

                DrawTextLine(g, shop.StoreName, fTitle, Brushes.Black, rcLeft.Left, my);
                my += 24;

                if (!string.IsNullOrWhiteSpace(shop.StoreName2))
                {
                    DrawTextLine(g, shop.StoreName2, fText2, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }
                if (!string.IsNullOrWhiteSpace(shop.CIF))
                {
                    DrawTextLine(g, RT("receipt.label.cif", "CIF:") + " " + shop.CIF, fText, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }
                if (!string.IsNullOrWhiteSpace(shop.Address))
                {
                    DrawTextLine(g, shop.Address, fText, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }
                // Postcode, city and province are joined with spaces and trimmed, so when all
                // three are empty the line is blank and skipped.
                string addr2 = (shop.PostCode + " " + shop.City + " " + shop.Province).Trim();
                if (!string.IsNullOrWhiteSpace(addr2))
                {
                    DrawTextLine(g, addr2, fText, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }
                if (!string.IsNullOrWhiteSpace(shop.Phone))
                {
                    DrawTextLine(g, RT("receipt.label.phone", "Tel:") + " " + shop.Phone, fText, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }
                if (!string.IsNullOrWhiteSpace(shop.Email))
                {
                    DrawTextLine(g, "Email: " + shop.Email, fText, Brushes.Black, rcLeft.Left, my);
                    my += 16;
                }

                // The QR block is drawn only when fiscal info exists and carries a non-blank
                // QrUrl; without it the right header box stays empty.
                string qrUrl = (fiscal != null && !string.IsNullOrWhiteSpace(fiscal.QrUrl)) ? fiscal.QrUrl : null;
                if (!string.IsNullOrEmpty(qrUrl))
                {
                    using (Bitmap qr = BuildQrBitmap(qrUrl, 6))
                    {
                        // The QR square gets the box width less 10 and leaves 42 pixels below for
                        // the caption; with a 195x120 box that is min(185, 78) = 78. Only a box
                        // narrower than 70 drops under 60, and then the caption room is given up
                        // for min(width-6, 110).
                        int size = Math.Min(rcRight.Width - 10, rcRight.Height - 42);
                        if (size < 60) size = Math.Min(rcRight.Width - 6, rcRight.Height - 10);
                        // The square is centred horizontally in the right box and placed 5 pixels
                        // below its top, and the caption below is positioned from qy + size.
                        int qx = rcRight.Left + (rcRight.Width - size) / 2;
                        int qy = rcRight.Top + 5;
                        g.DrawImage(qr, qx, qy, size, size);
                        // A TicketBAI source is matched case-insensitively. Its caption is the
                        // trimmed TicketBAITBAI value, fitted on one line in an 18-pixel strip,
                        // using a font one point below fSmall but never under 6 points.
                        if (fiscal != null && string.Equals(fiscal.Source, "TICKETBAI", StringComparison.OrdinalIgnoreCase))
                        {
                            string tbNoHdr = (fiscal.TicketBAITBAI ?? "").Trim();
                            Font fHdrTb = new Font(fSmall.FontFamily, Math.Max(6f, fSmall.Size - 1f), fSmall.Style);
                            DrawCenteredOneLineFit(g, tbNoHdr, fHdrTb, Brushes.Black,
                                new Rectangle(rcRight.Left + 2, qy + size + 4, rcRight.Width - 4, 18));
                        }
                        else
                        {
                            // Other sources show QrLabel, or the localized AEAT text when it is
                            // blank. Newlines are turned into CRLF before the text is drawn
                            // centred in a 62-high box that extends 2 pixels past each side.
                            string vfLab = fiscal == null ? "" : (fiscal.QrLabel ?? "");
                            string vfTrim = vfLab.Trim();
                            if (string.IsNullOrWhiteSpace(vfTrim))
                                vfTrim = RT("a4.fiscal.aeat_qr_one", "Factura verificable en la sede electronica de la AEAT");
                            DrawMultilineCentered(
                                g,
                                vfTrim.Replace("\n", "\r\n"),
                                fSmall,
                                Brushes.Black,
                                new Rectangle(rcRight.Left - 2, qy + size + 2, rcRight.Width + 4, 62));
                        }
                    }
                }
                // The body begins 10 pixels below the fixed 120-pixel header box and is marked off
                // by a full-width rule.
                y = rcLeft.Bottom + 10;
                g.DrawLine(borderPen, x, y, x + usableWidth, y);
                y += 12;

                // An explicit giftNo wins; otherwise the number is resolved from the database
                // through GetPrintedFacturaNoLikeTicket, which runs again on every page printed.
                string giftDocLine = RT("a4.label.gift_document", "Documento regalo") + ": " +
                    (string.IsNullOrWhiteSpace(giftNo) ? GetPrintedFacturaNoLikeTicket(connStr, salesNo) : giftNo);
                DrawTextLine(g, giftDocLine, fText2, Brushes.Black, x, y);
                // The date sits at 42% of the width and the cashier is right-aligned in the last
                // 26%; with usableWidth 650 the date starts at x+273 and the cashier box spans
                // x+481 with width 169.
                DrawTextLine(g, RT("receipt.label.date", "Fecha") + ": " + saleTime.ToString("dd-MM-yyyy HH:mm:ss"), fText2,
                    Brushes.Black, x + (int)(usableWidth * 0.42), y);
                DrawRightTextLine(g, RT("receipt.label.cashier", "Cajero") + ": " + cashier, fText2,
                    Brushes.Black, new Rectangle(x + (int)(usableWidth * 0.74), y, usableWidth - (int)(usableWidth * 0.74), 18));
                y += 22;

                // Column widths and titles come from BuildDetailColsForGiftSimple, and the header
                // cells are placed left to right by adding each width, so the row loop must
                // advance its x the same way.
                ColDef[] cols = BuildDetailColsForGiftSimple(usableWidth);

                int rowH2 = 22;
                int headerH2 = 32;

                Rectangle hdrRect2 = new Rectangle(x, y, usableWidth, headerH2);
                g.FillRectangle(headerBrush, hdrRect2);

                int hx2 = x;
                for (int i = 0; i < cols.Length; i++)
                {
                    ColDef c = cols[i];
                    Rectangle rc = new Rectangle(hx2, y, c.Width, headerH2);
                    DrawCellTextWrap(g, c.Title, fSmall2, Brushes.White, rc, c.Align);
                    hx2 += c.Width;
                }
                y += headerH2;

                int pad2 = 16;
                // Rows must end above the bottom margin less 90 pixels, which keeps room for the
                // page number; with MarginBounds.Bottom at 1069 the limit is 979.
                int bottomLimit2 = e.MarginBounds.Bottom - (pad2 + 74);

                while (currentRow < items.Count)
                {
                    // At a page break currentRow is not advanced, so the next page starts with
                    // this same item. The closing rules and footer appear only on the last page.
                    if (y + rowH2 > bottomLimit2)
                    {
                        e.HasMorePages = true;
                        DrawPageNo(g, e.MarginBounds, pad2, pageNo, totalPages, fSmall2);
                        return;
                    }

                    // Shading uses the absolute item index rather than the row position on the
                    // page, so the alternation continues unbroken across pages.
                    if (currentRow % 2 == 1)
                        g.FillRectangle(zebraBrush, new Rectangle(x, y, usableWidth, rowH2));

                    var it = items[currentRow];

                    int rx2 = x;
                    for (int c = 0; c < cols.Length; c++)
                    {
                        ColDef cd = cols[c];
                        Rectangle cellRc = new Rectangle(rx2, y, cd.Width, rowH2);

                        string val = "";
                        // Only the Barcode, Name and Qty keys fill a value, and a column with any
                        // other key is drawn blank.
                        switch (cd.Key)
                        {
                            case "Barcode":
                                // The barcode falls back to Ref when blank and is shortened by
                                // ShortA4Barcode. It is the only cell forced onto one line by
                                // fitting.
                                string bc = !string.IsNullOrWhiteSpace(it.Barcode) ? it.Barcode : it.Ref;
                                val = ShortA4Barcode(bc);
                                break;
                            case "Name":
                                val = it.Name;
                                break;
                            case "Qty":
                                // The format "0.###" drops trailing zeros and rounds to three
                                // decimals, so 3 prints as "3", 2.5 as "2.5" and 1.23456 as
                                // "1.235".
                                val = it.Qty.ToString("0.###");
                                break;
                        }
                        if (cd.Key == "Barcode")
                            DrawCellTextFitOneLine(g, val, fSmall, Brushes.Black, cellRc, cd.Align);
                        else
                            DrawCellText(g, val, fSmall, Brushes.Black, cellRc, cd.Align);
                        rx2 += cd.Width;
                    }

                    // A row is counted only after all its cells are drawn, so currentRow always
                    // points at the first item not yet printed.
                    y += rowH2;
                    currentRow++;
                }

                // Reaching this point means every item fits, so the table is closed with a rule
                // and the final block follows.
                g.DrawLine(borderPen, x, y, x + usableWidth, y);
                y += 10;

                // Both branches leave preferredCloseY equal to y: y=900 with a maximum of 991
                // stays 900, and y=1000 gives Max(1000, 991) = 1000. The second rule therefore
                // lands 10 pixels under the table rule.
                int noPriceCloseH = 78;
                int preferredCloseY = y;
                int maxCloseY = e.MarginBounds.Bottom - noPriceCloseH;
                if (preferredCloseY > maxCloseY) preferredCloseY = Math.Max(y, maxCloseY);
                y = preferredCloseY;
                g.DrawLine(borderPen, x, y, x + usableWidth, y);
                y += 8;

                // FooterTicket is preferred and FooterInvoice is used when it is blank. If both
                // are blank no footer is drawn, and a drawn footer is limited to a 60-high box.
                string closeText = shop.FooterTicket;
                if (string.IsNullOrWhiteSpace(closeText)) closeText = shop.FooterInvoice;
                if (!string.IsNullOrWhiteSpace(closeText))
                {
                    DrawWrappedCenteredText(g, closeText, fSmall2, Brushes.Black, new Rectangle(x, y, usableWidth, 60));
                }

                // The last page gets its page number, and HasMorePages=false ends the print job
                // with currentRow equal to items.Count.
                DrawPageNo(g, e.MarginBounds, pad2, pageNo, totalPages, fSmall2);
                e.HasMorePages = false;
                return;
            }
        }

        /// <summary>
        /// Reads the first ShopInfo row, and each flag is true only when its stored value is
        /// exactly 1, with NULL counted as 0. With no row both flags stay false and true is still
        /// returned, while any exception returns false with both flags false.
        /// </summary>
        private static bool GetShopTaxEnabledDb(string connStr, out bool ticketBaiEnabled, out bool verifactuEnabled)
        {
            ticketBaiEnabled = false;
            verifactuEnabled = false;
            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"SELECT TOP 1 ISNULL(TicketBAIEnabled,0), ISNULL(VerifactuEnabled,0) FROM ShopInfo";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (rd.Read())
                        {
                            ticketBaiEnabled = Convert.ToInt32(rd.GetValue(0)) == 1;
                            verifactuEnabled = Convert.ToInt32(rd.GetValue(1)) == 1;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Trims the value and turns null, blank, "0" and "-0" into "", so callers can treat a zero
        /// number as missing; for example " 0 " becomes "".
        /// </summary>
        private static string NormalizeDocNo(string s)
        {
            s = (s ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (s == "0") return "";
            if (s == "-0") return "";
            return s;
        }
        /// <summary>
        /// The key matches either SalesNo or SalesID read as text. Serie and Numero are joined with
        /// no separator, so serie "A" and numero 15 give "A15", while a number of 0 or less, no
        /// row, or any error gives "".
        /// </summary>
        private static string GetSalesVerifactuNoDb(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return "";
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1
    LTRIM(RTRIM(ISNULL(VerifactuSerie,''))) AS Serie,
    ISNULL(VerifactuNumero,0) AS Numero
FROM SalesHeader
WHERE SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (!rd.Read()) return "";
                            string s = rd["Serie"] == DBNull.Value ? "" : rd["Serie"].ToString().Trim();
                            int n = rd["Numero"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Numero"]);
                            if (n <= 0) return "";
                            return NormalizeDocNo(s + n.ToString());
                        }
                    }
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// Works like the Verifactu lookup but reads the TicketBAI serie and number columns of
        /// SalesHeader, with the same joining, zero handling and error result.
        /// </summary>
        private static string GetSalesTicketBaiNoDb(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return "";
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1
    LTRIM(RTRIM(ISNULL(TicketBAISerie,''))) AS Serie,
    ISNULL(TicketBAINumero,0) AS Numero
FROM SalesHeader
WHERE SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (!rd.Read()) return "";
                            string s = rd["Serie"] == DBNull.Value ? "" : rd["Serie"].ToString().Trim();
                            int n = rd["Numero"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Numero"]);
                            if (n <= 0) return "";
                            return NormalizeDocNo(s + n.ToString());
                        }
                    }
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// Takes the newest non-cancelled FiscalInvoiceRecord by RecordID. Serie plus Numero is
        /// used only when the serie is non-blank and the number positive; otherwise the stored
        /// FacturaNo is used, so a blank serie with FacturaNo "F-7" returns "F-7".
        /// </summary>
        private static string GetSalesNoVeriFactuNoDb(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return "";
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1
    LTRIM(RTRIM(ISNULL(Serie,''))) AS Serie,
    ISNULL(Numero,0) AS Numero,
    LTRIM(RTRIM(ISNULL(FacturaNo,''))) AS FacturaNo
FROM FiscalInvoiceRecord
WHERE (SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K)
  AND ISNULL(IsCancelled,0)=0
ORDER BY RecordID DESC;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (!rd.Read()) return "";
                            string s = rd["Serie"] == DBNull.Value ? "" : rd["Serie"].ToString().Trim();
                            int n = rd["Numero"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Numero"]);
                            string f = rd["FacturaNo"] == DBNull.Value ? "" : rd["FacturaNo"].ToString().Trim();
                            if (!string.IsNullOrWhiteSpace(s) && n > 0)
                                return NormalizeDocNo(s + n.ToString());
                            return NormalizeDocNo(f);
                        }
                    }
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// ExecuteScalar returns null when no row matches, and both null and DBNull become ""
        /// before normalization.
        /// </summary>
        private static string GetSalesInternalFacturaNoDb(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return "";
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1
    LTRIM(RTRIM(ISNULL(FacturaNo,''))) AS No
FROM SalesHeader
WHERE SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        object o = cmd.ExecuteScalar();
                        return NormalizeDocNo(o == null || o == DBNull.Value ? "" : o.ToString());
                    }
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// TipoFactura is prefixed directly onto FacturaNo, so "T" and "12" give "T12". Both blank,
        /// or a bare "0", normalize to "".
        /// </summary>
        private static string GetSalesInternalFacturaNoWithTipoDb(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return "";
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1
    LTRIM(RTRIM(ISNULL(TipoFactura,''))) AS TipoFactura,
    LTRIM(RTRIM(ISNULL(FacturaNo,''))) AS FacturaNo
FROM SalesHeader
WHERE SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (!rd.Read()) return "";
                            string tipo = rd["TipoFactura"] == DBNull.Value ? "" : rd["TipoFactura"].ToString().Trim();
                            string no = rd["FacturaNo"] == DBNull.Value ? "" : rd["FacturaNo"].ToString().Trim();
                            return NormalizeDocNo(tipo + no);
                        }
                    }
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns 0 for a blank key, a missing row, a NULL type or any error, so callers cannot
        /// tell a failed lookup from a stored 0.
        /// </summary>
        private static int GetSalesDocType(string connStr, string salesNoOrId)
        {
            try
            {
                string key = (salesNoOrId ?? "").Trim();
                if (key == "") return 0;
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string q = @"
SELECT TOP 1 ISNULL(SalesDocType,0)
FROM SalesHeader
WHERE SalesNo=@K OR CAST(SalesID AS nvarchar(20))=@K;";
                    using (SqlCommand cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@K", key);
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return 0;
                        return Convert.ToInt32(o);
                    }
                }
            }
            catch { return 0; }
        }
        /// <summary>
        /// Type 1 maps to the delivery-note label and type 2 to the invoice label, and every other
        /// value falls back to the simplified-invoice label.
        /// </summary>
        private static string GetPrintedDocTypeText(string connStr, string salesNoOrId)
        {
            try
            {
                int dt = GetSalesDocType(connStr, salesNoOrId);
                if (dt == 1) return RT("a4.doc.delivery_note", "Albarán");
                if (dt == 2) return RT("receipt.doc.invoice", "Factura");
                return RT("receipt.doc.simplified_invoice", "Factura simplificada");
            }
            catch { return RT("receipt.doc.simplified_invoice", "Factura simplificada"); }
        }
        /// <summary>
        /// Only type 2 counts as a full invoice; 0 from a failed lookup reads as not full.
        /// </summary>
        private static bool IsFullInvoiceDocument(string connStr, string salesNoOrId)
        {
            return GetSalesDocType(connStr, salesNoOrId) == 2;
        }
        /// <summary>
        /// Each lookup returns "" on failure, so an empty result passes to the next step in this
        /// order. Mode 3 reads FiscalInvoiceRecord and mode 4 the Verifactu columns. Then come the
        /// TicketBAI and Verifactu flags, and then the prefixed internal number, but only with both
        /// flags off and a mode other than 3 or 4. The plain FacturaNo follows, and the key itself
        /// comes last.
        /// </summary>
        private static string GetPrintedFacturaNoLikeTicket(string connStr, string salesNoOrId)
        {
            string key = (salesNoOrId ?? "").Trim();
            if (key == "") return "";
            // A type-1 sale prints its own key and skips every invoice-number lookup.
            if (GetSalesDocType(connStr, key) == 1) return key;
            int mode = GetShopFiscalMode(connStr);
            bool ticketBaiEnabled;
            bool verifactuEnabled;
            // The success result is not read; if the shop read fails, both flags stay false and
            // only the mode and internal-number steps can apply.
            GetShopTaxEnabledDb(connStr, out ticketBaiEnabled, out verifactuEnabled);
            if (mode == 3)
            {
                string no4v = GetSalesNoVeriFactuNoDb(connStr, key);
                if (!string.IsNullOrWhiteSpace(no4v)) return no4v.Trim();
            }
            if (mode == 4)
            {
                string no5v = GetSalesVerifactuNoDb(connStr, key);
                if (!string.IsNullOrWhiteSpace(no5v)) return no5v.Trim();
            }
            if (ticketBaiEnabled)
            {
                string no = GetSalesTicketBaiNoDb(connStr, key);
                if (!string.IsNullOrWhiteSpace(no)) return no.Trim();
            }
            if (verifactuEnabled)
            {
                string no2 = GetSalesVerifactuNoDb(connStr, key);
                if (!string.IsNullOrWhiteSpace(no2)) return no2.Trim();
            }
            // Example: mode 0, both flags off, TipoFactura blank and FacturaNo "0" gives "0" here,
            // which normalizes to "". The plain lookup also gives "", so the key is printed.
            if (!ticketBaiEnabled && !verifactuEnabled && mode != 3 && mode != 4)
            {
                string no3 = GetSalesInternalFacturaNoWithTipoDb(connStr, key);
                if (!string.IsNullOrWhiteSpace(no3)) return no3.Trim();
            }
            string no4 = GetSalesInternalFacturaNoDb(connStr, key);
            if (!string.IsNullOrWhiteSpace(no4)) return no4.Trim();
            return key;
        }
    }
}
