/*
 * Loads shop settings and a single client record from SQL Server, and draws the text and QR pieces
 * of an A4 print page with GDI+. The reader helpers SafeStr and SafeInt return a default value
 * when a column is missing, null or unreadable, so the loaders cope with schemas that lack some
 * columns. TryLoadShopInfo fills a caller-supplied ShopInfo and passes the receipt language to
 * SetCurrentReceiptLanguage while it loads. GetClientInfo tries lists of alternative column names
 * to build a ClientInfo. The drawing helpers differ in how they handle overflow: some wrap, some
 * clip with an ellipsis, and some shrink the font until the text fits on one line.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using QRCoder;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        /// <summary>
        /// Uses the caller's connection without opening or closing it, so it must already be open.
        /// Otherwise ExecuteReader throws, and the catch turns that into false. It writes into the
        /// ShopInfo that is passed in and returns false when there is no row or anything throws.
        /// Fields assigned before a failure keep their values.
        /// </summary>
        private static bool TryLoadShopInfo(SqlConnection conn, string sql, ShopInfo shop)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // Only the first row is used. CommandBehavior.SingleRow lets the provider stop
                    // after it.
                    if (!rd.Read()) return false;

                    shop.StoreName = SafeStr(rd, "StoreName");
                    shop.StoreName2 = SafeStr(rd, "StoreName2");
                    shop.CIF = SafeStr(rd, "CIF");
                    shop.Address = SafeStr(rd, "Address");
                    shop.City = SafeStr(rd, "City");
                    shop.Province = SafeStr(rd, "Province");
                    shop.PostCode = SafeStr(rd, "PostCode");
                    shop.Phone = SafeStr(rd, "Phone");
                    shop.Email = SafeStr(rd, "Email");
                    shop.ReceiptLanguage = SafeStr(rd, "ReceiptLanguage");
                    // A missing or blank language falls back to "es" before it is applied. The
                    // same pattern gives "€" for the currency and "IVA" for the tax name below.
                    if (string.IsNullOrWhiteSpace(shop.ReceiptLanguage))
                        shop.ReceiptLanguage = "es";
                    SetCurrentReceiptLanguage(shop.ReceiptLanguage);

                    shop.FooterTicket = SafeStr(rd, "FooterTicket");
                    shop.FooterInvoice = SafeStr(rd, "FooterInvoice");
                    shop.FooterVale = SafeStr(rd, "FooterVale");
                    shop.FooterQuotation = SafeStr(rd, "FooterQuotation");

                    // Moneda y etiqueta IVA/IGIC
                    shop.CurrencySymbol = SafeStr(rd, "CurrencySymbol");
                    if (string.IsNullOrWhiteSpace(shop.CurrencySymbol))
                        shop.CurrencySymbol = "€";

                    shop.TaxName = SafeStr(rd, "TaxName");
                    if (string.IsNullOrWhiteSpace(shop.TaxName))
                        shop.TaxName = "IVA"; // fallback
                    // BudgetMode defaults to 1 when the column is absent, null or unconvertible.
                    // Each copies flag is true only when the column converts to exactly 1, so 2
                    // gives false. A bit column holding true converts to 1 through SafeInt's bool
                    // branch.
                    shop.BudgetMode = SafeInt(rd, "BudgetMode", 1);
                    shop.PrintTicketA4TwoCopies = SafeInt(rd, "PrintTicketA4TwoCopies", 0) == 1;
                    shop.PrintInvoiceA4TwoCopies = SafeInt(rd, "PrintInvoiceA4TwoCopies", 0) == 1;
                    shop.PrintQuotationA4TwoCopies = SafeInt(rd, "PrintQuotationA4TwoCopies", 0) == 1;

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens and disposes its own connection. It returns null both when the client is not found
        /// and when any error occurs, so callers cannot tell the two apart.
        /// </summary>
        private static ClientInfo GetClientInfo(string connStr, int clientId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    // The id is passed as a parameter rather than concatenated into the SQL.
                    string sql = "SELECT TOP 1 * FROM Clients WHERE ClientID=@ClientID";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ClientID", clientId);
                        using (SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (!rd.Read()) return null;

                            // Nombre preferente NombreES (si lo tienes así), si no "Nombre"
                            string nombre = FirstNonEmpty(rd, "NombreES", "Nombre", "NombreCn", "NombreCN", "Name", "RazonSocial", "Razon_Social");

                            // Each list is checked in order of priority, and the first non-blank
                            // value wins. If Telefono is blank and Movil is set, Movil is used.
                            // Missing columns cost nothing because SafeStr returns "" for them.
                            // Fields with no match become "" rather than null.
                            string cif = FirstNonEmpty(rd, "CIF", "NIF", "VAT", "NumeroIva", "NumeroIVA");

                            // *** TELÉFONO de contacto ***
                            string tel = FirstNonEmpty(rd, 
                                "Telefono", "Teléfono", "Telefono1", "Movil", "Móvil", 
                                "Phone", "Mobile", "TelefonoContacto");

                            // Dirección / Ciudad / Provincia / PostCode / Pais
                            string dir = FirstNonEmpty(rd, "Domicilio", "Direccion", "Dirección", "Address");
                            string poblacion = FirstNonEmpty(rd, "Poblacion", "Población", "Ciudad", "City");
                            string provincia = FirstNonEmpty(rd, "Provincia", "Province");
                            string postcode = FirstNonEmpty(rd, "PostCode", "CodigoPostal", "CódigoPostal", "CP");
                            string pais = FirstNonEmpty(rd, "Pais", "País", "Country");

                            string email = FirstNonEmpty(rd, "Email", "Correo", "Mail", "E_mail", "E-mail");

                            return new ClientInfo()
                            {
                                Nombre = nombre,
                                CIF = cif,
                                Telefono = tel,
                                Direccion = dir,
                                Ciudad = poblacion,
                                Provincia = provincia,
                                PostCode = postcode,
                                Pais = pais,
                                Email = email
                            };
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first value that is not whitespace, untrimmed, or "" when every listed
        /// column is missing or blank.
        /// </summary>
        private static string FirstNonEmpty(SqlDataReader rd, params string[] cols)
        {
            foreach (string c in cols)
            {
                string v = SafeStr(rd, c);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return "";
        }

        /// <summary>
        /// Draws at a point with no bounding rectangle, so long text neither wraps nor clips. Only
        /// null or empty text is skipped.
        /// </summary>
        private static void DrawTextLine(Graphics g, string text, Font f, Brush br, int x, int y)
        {
            if (string.IsNullOrEmpty(text)) return;
            g.DrawString(text, f, br, x, y);
        }

        // =========================================================
        // 1) DERECHA con WRAP: devuelve altura real usada
        // =========================================================
        private static void DrawRightTextLine(Graphics g, string text, Font f, Brush br, Rectangle rc)
        {
            // Right-aligns and wraps within rc.Width. Because FormatFlags is left empty and NoClip
            // is not set, lines past rc.Height are clipped, and nothing is returned.
            if (text == null) text = "";

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Far;
                sf.LineAlignment = StringAlignment.Near;
                sf.Trimming = StringTrimming.None;

                // ✅ Ya no forzamos NoWrap: queremos WRAP en 2 líneas
                // (deja FormatFlags vacío)
                Rectangle r = new Rectangle(rc.X, rc.Y, rc.Width, rc.Height);
                g.DrawString(text, f, br, r, sf);
            }
        }

        /// <summary>
        /// Measures the wrapped text at rc.Width and rounds the height up. It then raises the
        /// height to at least minHeight, draws into a rectangle of that height (ignoring rc.Height)
        /// and returns it so the caller can move down. A measured 29.3 becomes 30, and 12.1 becomes
        /// 13, then 16.
        /// </summary>
        private static int DrawRightTextLineWrap(Graphics g, string text, Font f, Brush br, Rectangle rc, int minHeight = 16)
        {
            if (text == null) text = "";
            if (minHeight <= 0) minHeight = 16;

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Far;
                sf.LineAlignment = StringAlignment.Near;
                sf.Trimming = StringTrimming.None; // 👈 importante: no cortar

                SizeF sz = g.MeasureString(text, f, rc.Width, sf);
                int h = (int)Math.Ceiling(sz.Height);
                if (h < minHeight) h = minHeight;

                Rectangle r = new Rectangle(rc.X, rc.Y, rc.Width, h);
                g.DrawString(text, f, br, r, sf);

                return h;
            }
        }

        /// <summary>
        /// Draws "page/total" right-aligned in a strip pageNoH tall at the bottom of the margin
        /// bounds. Out-of-range inputs are clamped, so pageNo 0 with totalPages 0 prints "1/1". Any
        /// exception is swallowed, so a failed page number does not stop the page from printing.
        /// </summary>
        private static void DrawPageNo(Graphics g, Rectangle marginBounds, int pageNoH, int pageNo, int totalPages, Font f)
        {
            try
            {
                if (pageNoH <= 0) pageNoH = 16;
                if (totalPages <= 0) totalPages = 1;
                if (pageNo <= 0) pageNo = 1;

                string t = pageNo.ToString() + "/" + totalPages.ToString();

                Rectangle r = new Rectangle(
                    marginBounds.Left,
                    marginBounds.Bottom - pageNoH,
                    marginBounds.Width,
                    pageNoH
                );

                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Far;      // derecha
                    sf.LineAlignment = StringAlignment.Center;
                    g.DrawString(t, f, Brushes.Black, r, sf);
                }
            }
            catch { }
        }

        // =========================================================
        // 2) Celdas: texto en 1 línea RECORTADO (más rápido)
        // =========================================================
        private static void DrawCellText(Graphics g, string text, Font f, Brush br, Rectangle rc, StringAlignment align)
        {
            // Draws a single line, centred vertically, with 3 px of padding on each side. Text
            // that overflows ends in "…" instead of wrapping.
            if (text == null) text = "";

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = align;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;

                Rectangle r = new Rectangle(rc.X + 3, rc.Y, rc.Width - 6, rc.Height);
                g.DrawString(text, f, br, r, sf);
            }
        }


        // ✅ Celda con WRAP (sin cortar texto). La fila de tabla se adapta por su altura.
        private static void DrawCellTextWrap(Graphics g, string text, Font f, Brush br, Rectangle rc, StringAlignment align)
        {
            // Wraps within an area inset 3 px horizontally and 2 px vertically. It does not
            // measure anything, so the caller must size rc to fit. Text beyond that area is
            // clipped.
            if (text == null) text = "";

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = align;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.None;     // ✅ no corta
                sf.FormatFlags = 0; // wrap

                Rectangle r = new Rectangle(rc.X + 3, rc.Y + 2, rc.Width - 6, rc.Height - 4);
                g.DrawString(text, f, br, r, sf);
            }
        }

        // Acorta barcodes largos SOLO para lectura/impresión, sin cambiar el valor real.
        private static string ShortA4Barcode(string barcode)
        {
            // Values of 24 characters or fewer are returned trimmed but unchanged. Longer ones
            // keep the first 12 and last 9 characters around "...", which always gives 24
            // characters. A 30-character code shows characters 1–12, "...", then 22–30.
            barcode = (barcode ?? "").Trim();
            if (barcode.Length <= 24) return barcode;
            string start = barcode.Substring(0, 12);
            string end = barcode.Substring(barcode.Length - 9);
            return start + "..." + end;
        }

        // ✅ Una línea, pero reduce fuente si no cabe. No corta con puntos suspensivos.
        private static void DrawCellTextFitOneLine(Graphics g, string text, Font f, Brush br, Rectangle rc, StringAlignment align)
        {
            if (text == null) text = "";
            float currentSize = f.Size;
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = align;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.None;
                sf.FormatFlags = StringFormatFlags.NoWrap;

                // fontToUse starts as the caller's font. If f.Size is already below 6 the loop
                // never runs, and the finally block does not dispose a font it does not own.
                Font fontToUse = f;
                try
                {
                    while (currentSize >= 6f)
                    {
                        fontToUse = new Font(f.FontFamily, currentSize, f.Style);
                        SizeF sz = g.MeasureString(text, fontToUse, PointF.Empty, sf);
                        // The width is measured as one unwrapped line but compared with rc.Width - 6
                        // because the text is drawn with a 3 px inset on each side. Sizes drop in
                        // 0.5 pt steps and stop at 6 pt. A 9 pt font tries 9, 8.5, … down to 6,
                        // and at that floor it draws even if the text still does not fit, so the
                        // rectangle can clip it. A font already under 6 pt is used unchanged.
                        if (sz.Width <= rc.Width - 6 || currentSize - 0.5f < 6f) break;
                        currentSize -= 0.5f;
                        // The rejected size is disposed before the next try. Only the font that is
                        // finally kept reaches the finally block.
                        fontToUse.Dispose();
                    }

                    Rectangle r = new Rectangle(rc.X + 3, rc.Y, rc.Width - 6, rc.Height);
                    g.DrawString(text, fontToUse, br, r, sf);
                }
                finally
                {
                    if (!ReferenceEquals(fontToUse, f)) fontToUse.Dispose();
                }
            }
        }



        /// <summary>
        /// Centred horizontally and anchored to the top. It wraps within rc and honours embedded
        /// line breaks. Null or empty text draws nothing.
        /// </summary>
        private static void DrawMultilineCentered(Graphics g, string text, Font f, Brush br, Rectangle rc)
        {
            if (string.IsNullOrEmpty(text)) return;

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Near;
                sf.Trimming = StringTrimming.None;
                sf.FormatFlags = 0;

                g.DrawString(text, f, br, rc, sf);
            }
        }

        /// <summary>
        /// Works like DrawCellTextFitOneLine but with a 5.5 pt floor and 2 px margins, checked as
        /// rc.Width - 4. It measures without the StringFormat and draws into the full rc, centred
        /// both ways. An 8 pt font tries 8, 7.5, … down to 5.5 and then draws whatever results.
        /// Whitespace-only text is skipped.
        /// </summary>
        private static void DrawCenteredOneLineFit(Graphics g, string text, Font f, Brush br, Rectangle rc)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            float currentSize = f.Size;
            Font fontToUse = f;

            try
            {
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Trimming = StringTrimming.None;
                    sf.FormatFlags = StringFormatFlags.NoWrap;

                    while (currentSize >= 5.5f)
                    {
                        fontToUse = new Font(f.FontFamily, currentSize, f.Style);
                        SizeF sz = g.MeasureString(text, fontToUse);

                        if (sz.Width <= rc.Width - 4 || currentSize - 0.5f < 5.5f)
                            break;

                        currentSize -= 0.5f;
                        fontToUse.Dispose();
                    }

                    g.DrawString(text, fontToUse, br, rc, sf);
                }
            }
            finally
            {
                if (!ReferenceEquals(fontToUse, f))
                    fontToUse.Dispose();
            }
        }

        private static void DrawWrappedCenteredText(Graphics g, string text, Font font, Brush brush, Rectangle rect)
        {
            // Whitespace-only text draws nothing. StringTrimming.Word ends the last visible line
            // at a word boundary when the text is taller than rect.
            if (string.IsNullOrWhiteSpace(text)) return;

            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Near;
                sf.Trimming = StringTrimming.Word;
                g.DrawString(text, font, brush, rect, sf);
            }
        }

        /// <summary>
        /// Uses ECC level Q, which can recover about a quarter of damaged modules. Each module is
        /// pixelsPerModule pixels square, and no quiet zone is drawn, so the caller must leave
        /// white space around the image. The returned Bitmap belongs to the caller, who must
        /// dispose it.
        /// </summary>
        private static Bitmap BuildQrBitmap(string text, int pixelsPerModule)
        {
            using (QRCodeGenerator gen = new QRCodeGenerator())
            using (QRCodeData qrData = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qr = new QRCode(qrData))
                return qr.GetGraphic(pixelsPerModule, Color.Black, Color.White, false);
        }

        /// <summary>
        /// Null, DBNull and unparseable values give 0. The value is converted through ToString and
        /// parsed with the current culture, so boxed decimals round-trip consistently. Strings
        /// formatted for another culture may parse differently.
        /// </summary>
        private static decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            decimal d;
            if (decimal.TryParse(v.ToString(), out d)) return d;
            return 0m;
        }

        /// <summary>
        /// Returns null for a null row, a row not attached to a grid, an unknown column or any
        /// exception. Combined with ToDecimal, a missing cell reads as 0.
        /// </summary>
        private static object GetCell(DataGridViewRow row, string colName)
        {
            try
            {
                if (row == null) return null;
                if (row.DataGridView == null) return null;
                if (!row.DataGridView.Columns.Contains(colName)) return null;
                return row.Cells[colName].Value;
            }
            catch { return null; }
        }

        private static string SafeStr(SqlDataReader rd, string col)
        {
            try
            {
                // GetOrdinal throws for an unknown column name, and the catch turns that into "".
                // Non-string values are converted with ToString in the current culture.
                int ord = rd.GetOrdinal(col);
                if (ord < 0) return "";
                if (rd.IsDBNull(ord)) return "";
                return rd.GetValue(ord).ToString();
            }
            catch { return ""; }
        }

        private static int SafeInt(SqlDataReader rd, string col, int defaultValue)
        {
            try
            {
                int ord = rd.GetOrdinal(col);
                if (ord < 0) return defaultValue;
                if (rd.IsDBNull(ord)) return defaultValue;

                object val = rd.GetValue(ord);
                if (val == null || val == DBNull.Value) return defaultValue;

                int i;
                // Tries the text form first, so "1" gives 1. A bit column's "True" fails the parse
                // and is handled by the bool branch.
                if (int.TryParse(val.ToString(), out i)) return i;

                if (val is bool) return ((bool)val) ? 1 : 0;

                // Catches numeric types whose text form is not an integer, such as decimal 2.0,
                // which Convert.ToInt32 turns into 2. Overflow or format errors fall through to
                // defaultValue.
                return Convert.ToInt32(val);
            }
            catch { return defaultValue; }
        }
    }
}
