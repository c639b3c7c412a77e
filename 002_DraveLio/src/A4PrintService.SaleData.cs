/*
 * Reads sales, payment, fiscal-registration and shop data from a SQL Server database and shapes it
 * for A4 printing, as one part of the static A4PrintService class. Most readers open their own
 * connection from a connection string, query by SalesNo, and turn any exception into a fallback
 * value (null, 0 or an empty string), so callers get a default rather than an exception.
 * GetFiscalInfo chooses among three fiscal-record readers from the shop's FiscalMode and tax
 * flags, trying them in a fixed order until one returns data. GetOrderDetails probes SalesDetail's
 * columns through the cached ColumnExists before building its SELECT, so different table layouts
 * yield the same twelve grid columns. BuildTaxSummary groups cart lines by tax rate, and the
 * remaining helpers read printer settings and clean shop text before it is rendered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QRCoder;
using System.Numerics;
using System.Data.SqlClient;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        // ==========================================================
        // ✅ BUILD TAX SUMMARY
        // ==========================================================
        private static List<TaxSumRow> BuildTaxSummary(List<CartItem> items)
        {
            // Builds one summary row per distinct TaxRate value across the cart lines. Per-line
            // base and tax are rounded to cents before they are added, and the totals are rounded
            // once more at the end.
            var dict = new Dictionary<decimal, TaxSumRow>();
            foreach (var it in items)
            {
                var tr = it.TaxRate;
                // Rounding each line to cents before summing makes the row totals match what the
                // individual printed lines show, rather than a sum of unrounded fractions.
                decimal baseAmt = Math.Round(it.BaseAmount, 2, MidpointRounding.AwayFromZero);
                decimal taxAmt = Math.Round(it.TaxAmount, 2, MidpointRounding.AwayFromZero);

                // Lines without stored database amounts that carry a gross total but zero base and
                // zero tax have the split rebuilt from the rate. For example, gross 12.10 at 21%
                // gives factor 1.21, base 10.00 and tax 2.10.
                if (!it.HasDbAmounts)
                {
                    decimal gross = Math.Round(it.LineTotalGross, 2, MidpointRounding.AwayFromZero);

                    if (gross != 0m && baseAmt == 0m && taxAmt == 0m)
                    {
                        if (tr > 0m)
                        {
                            decimal factor = 1m + (tr / 100m);
                            if (factor != 0m)
                            {
                                // Tax is taken as gross minus the unrounded base, so the two parts
                                // add up exactly to gross before rounding. For example, gross
                                // 10.00 at 21% gives base 8.2644… and tax 1.7355…, which round to
                                // 8.26 and 1.74 and still total 10.00.
                                decimal bx = gross / factor;
                                decimal tx = gross - bx;
                                baseAmt = Math.Round(bx, 2, MidpointRounding.AwayFromZero);
                                taxAmt = Math.Round(tx, 2, MidpointRounding.AwayFromZero);
                            }
                        }
                        else
                        {
                            // With a zero or negative rate the whole gross counts as base and no
                            // tax is split out.
                            baseAmt = gross;
                            taxAmt = 0m;
                        }
                    }
                }

                // The first line seen at a given rate creates that rate's row, and later lines at
                // the same rate add into it.
                if (!dict.TryGetValue(tr, out var row))
                {
                    row = new TaxSumRow { TaxRate = tr };
                    dict[tr] = row;
                }
                // ReqPct keeps the largest surcharge percentage among the lines at this rate
                // instead of summing it, so the row shows a rate rather than an accumulated
                // figure.
                if (it.ReqPct > row.ReqPct)
                    row.ReqPct = it.ReqPct;

                row.BaseAmount += baseAmt;
                row.TaxAmount += taxAmt;
                // ReqAmount and GrossAmount add the raw line values, not the rounded gross used
                // above. Rounding for these happens only once the loop ends.
                row.ReqAmount += it.LineReqAmount;
                row.GrossAmount += it.LineTotalGross;
            }

            // Rows come out in ascending rate order, for example 0, 4, 10, 21, whatever order the
            // cart lines arrived in.
            var list = dict.Values.OrderBy(r => r.TaxRate).ToList();

            foreach (var r in list)
            {
                // Final rounding to cents, away from zero, for every stored total and for the
                // surcharge percentage.
                r.BaseAmount = Math.Round(r.BaseAmount, 2, MidpointRounding.AwayFromZero);
                r.TaxAmount = Math.Round(r.TaxAmount, 2, MidpointRounding.AwayFromZero);
                r.ReqAmount = Math.Round(r.ReqAmount, 2, MidpointRounding.AwayFromZero);
                r.GrossAmount = Math.Round(r.GrossAmount, 2, MidpointRounding.AwayFromZero);
                r.ReqPct = Math.Round(r.ReqPct, 2, MidpointRounding.AwayFromZero);
            }

            return list;
        }

        /// <summary>
        /// Reads FiscalMode from the first ShopInfo row and treats NULL as 0. Any failure, such as
        /// an unreachable server or a missing column, also gives 0, so GetFiscalInfo then falls
        /// through to its flag-based branch.
        /// </summary>
        private static int GetShopFiscalMode(string connStr)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 ISNULL(FiscalMode,0) FROM ShopInfo", conn))
                    {
                        object val = cmd.ExecuteScalar();
                        // ExecuteScalar returns null when there is no row and DBNull when the
                        // value is NULL. Both map to mode 0.
                        return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads the Verifactu series, number and QR value stored on the sale's header. A
        /// FiscalInfo comes back only when there is usable data. A missing sale, an empty record or
        /// any exception gives null, which lets GetFiscalInfo move on to the next source.
        /// </summary>
        private static FiscalInfo GetVerifactuInfo(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
SELECT VerifactuSerie, VerifactuNumero, VerifactuQR
FROM SalesHeader
WHERE SalesNo = @SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                string serie   = rdr["VerifactuSerie"]  == DBNull.Value ? "" : rdr["VerifactuSerie"].ToString().Trim();
                                string numero  = rdr["VerifactuNumero"] == DBNull.Value ? "" : rdr["VerifactuNumero"].ToString().Trim();
                                string qrUrl   = rdr["VerifactuQR"]     == DBNull.Value ? "" : rdr["VerifactuQR"].ToString().Trim();
                                // A record counts as present if it has a QR value, or both a
                                // series and a number. For example, series "A" with an empty
                                // number and no QR gives null.
                                if (!string.IsNullOrWhiteSpace(qrUrl) || (!string.IsNullOrWhiteSpace(serie) && !string.IsNullOrWhiteSpace(numero)))
                                    return new FiscalInfo {
                                        Source        = "VERIFACTU",
                                        Serie         = serie,
                                        Numero        = numero,
                                        QrUrl         = qrUrl,
                                        TicketBAITBAI = "",
                                        QrLabel       = RT("a4.fiscal.aeat_qr_one", "Factura verificable en la sede electronica de la AEAT"),
                                        VerifyText    = ""
                                    };
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the TicketBAI series, number, QR value and TBAI identifier from the sale's header.
        /// It applies the same presence rule as the Verifactu reader and returns null for no data
        /// or on error.
        /// </summary>
        private static FiscalInfo GetTicketBAIInfo(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
SELECT TicketBAISerie, TicketBAINumero, TicketBAIQR, TicketBAITBAI
FROM SalesHeader
WHERE SalesNo = @SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                string serie  = rdr["TicketBAISerie"]  == DBNull.Value ? "" : rdr["TicketBAISerie"].ToString().Trim();
                                string numero = rdr["TicketBAINumero"] == DBNull.Value ? "" : rdr["TicketBAINumero"].ToString().Trim();
                                string qrUrl  = rdr["TicketBAIQR"]     == DBNull.Value ? "" : rdr["TicketBAIQR"].ToString().Trim();
                                string tbai   = rdr["TicketBAITBAI"]   == DBNull.Value ? "" : rdr["TicketBAITBAI"].ToString().Trim();
                                // Unlike the Verifactu result, the printed label here is the TBAI
                                // identifier text itself, which may be empty when only series and
                                // number exist.
                                if (!string.IsNullOrWhiteSpace(qrUrl)
                                    || (!string.IsNullOrWhiteSpace(serie) && !string.IsNullOrWhiteSpace(numero)))
                                    return new FiscalInfo {
                                        Source        = "TICKETBAI",
                                        Serie         = serie,
                                        Numero        = numero,
                                        QrUrl         = qrUrl,
                                        TicketBAITBAI = tbai,
                                        QrLabel       = tbai,
                                        VerifyText    = ""
                                    };
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the newest non-cancelled FiscalInvoiceRecord for the sale, meaning the highest
        /// RecordID. A NULL IsCancelled counts as not cancelled. Unlike the header readers, any
        /// matching row produces a result even when its fields are empty, and fallbacks fill the
        /// gaps.
        /// </summary>
        private static FiscalInfo GetNoVeriFactuInfo(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 ISNULL(Serie,'') AS Serie, Numero AS Numero, ISNULL(FacturaNo,'') AS FacturaNo, QRContent, VerifyText
FROM FiscalInvoiceRecord
WHERE SalesNo = @SalesNo
  AND ISNULL(IsCancelled,0)=0
ORDER BY RecordID DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                string serie = rdr["Serie"] == DBNull.Value ? "" : rdr["Serie"].ToString().Trim();
                                string numero = rdr["Numero"] == DBNull.Value ? "" : rdr["Numero"].ToString().Trim();
                                string facturaNo = rdr["FacturaNo"] == DBNull.Value ? "" : rdr["FacturaNo"].ToString().Trim();
                                string qrUrl = rdr["QRContent"] == DBNull.Value ? "" : rdr["QRContent"].ToString().Trim();
                                string verifyText = rdr["VerifyText"] == DBNull.Value ? "" : rdr["VerifyText"].ToString().Trim();
                                // Fallbacks are applied in this order: Serie becomes "NVF" when
                                // blank, Numero falls back to FacturaNo, and the label uses
                                // VerifyText or else a fixed Spanish sentence.
                                return new FiscalInfo
                                {
                                    Source = "NoVeriFactu",
                                    Serie = !string.IsNullOrWhiteSpace(serie) ? serie : "NVF",
                                    Numero = !string.IsNullOrWhiteSpace(numero) ? numero : facturaNo,
                                    QrUrl = qrUrl,
                                    TicketBAITBAI = "",
                                    QrLabel = !string.IsNullOrWhiteSpace(verifyText) ? verifyText : "Emitida en modo NoVeriFactu",
                                    VerifyText = verifyText
                                };
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Picks which fiscal record to print. Mode 3 tries NoVeriFactu, then TicketBAI, then
        /// Verifactu. Mode 4 tries Verifactu, then TicketBAI. Any other mode follows the shop's tax
        /// flags. Each reader opens its own connection, so one call can reach the database up to
        /// five times. Null means no source had data.
        /// </summary>
        private static FiscalInfo GetFiscalInfo(string connStr, string salesNo)
        {
            try
            {
                int fiscalMode = GetShopFiscalMode(connStr);

                bool verifactuEnabled = false;
                bool tbaiEnabled      = false;
                // The flags start false and are only consulted when fiscalMode is neither 3 nor 4.
                GetShopTaxEnabledDb(connStr, out verifactuEnabled, out tbaiEnabled);

                if (fiscalMode == 3)
                {
                    var nvf = GetNoVeriFactuInfo(connStr, salesNo);
                    if (nvf != null) return nvf;

                    var tbai = GetTicketBAIInfo(connStr, salesNo);
                    if (tbai != null) return tbai;

                    return GetVerifactuInfo(connStr, salesNo);
                }
                else if (fiscalMode == 4)
                {
                    var vf = GetVerifactuInfo(connStr, salesNo);
                    if (vf != null) return vf;
                    var tbai2 = GetTicketBAIInfo(connStr, salesNo);
                    if (tbai2 != null) return tbai2;
                    return null;
                }
                else
                {
                    // When both flags are set, Verifactu is checked first because its flag is
                    // tested first, and TicketBAI is only the fallback.
                    if (verifactuEnabled)
                    {
                        var vf = GetVerifactuInfo(connStr, salesNo);
                        if (vf != null) return vf;
                        return GetTicketBAIInfo(connStr, salesNo);
                    }
                    else if (tbaiEnabled)
                    {
                        var tb = GetTicketBAIInfo(connStr, salesNo);
                        if (tb != null) return tb;
                        return GetVerifactuInfo(connStr, salesNo);
                    }
                    else
                    {
                        // Sin flags activos — mostrar lo que haya en BD
                        var tb = GetTicketBAIInfo(connStr, salesNo);
                        if (tb != null) return tb;
                        return GetVerifactuInfo(connStr, salesNo);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs two queries on one connection. The first reads SalesID and the order discount from
        /// the header, and the second totals the sale's payments by method. Null comes back when
        /// the sale is missing, its SalesID is zero or negative, or anything throws.
        /// </summary>
        private static OrderInfo GetOrderInfo(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();

                    decimal orderDiscount = 0m;
                    int salesId = 0;

                    using (var cmdH = new System.Data.SqlClient.SqlCommand(@"
SELECT SalesID, DiscountRate
FROM SalesHeader
WHERE SalesNo=@SalesNo", conn))
                    {
                        cmdH.Parameters.AddWithValue("@SalesNo", salesNo);

                        // SingleRow limits the reader to the first header row, even if several
                        // share the same SalesNo.
                        using (var rdrH = cmdH.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (rdrH.Read())
                            {
                                salesId = rdrH["SalesID"] == DBNull.Value ? 0 : Convert.ToInt32(rdrH["SalesID"]);
                                orderDiscount = rdrH["DiscountRate"] == DBNull.Value ? 0m : Convert.ToDecimal(rdrH["DiscountRate"]);
                            }
                        }
                    }

                    // A missing header leaves salesId at 0, so no payment query runs and the
                    // caller gets null rather than an all-zero OrderInfo.
                    if (salesId <= 0) return null;

                    decimal cash = 0m, card = 0m, other = 0m;

                    using (var cmdP = new System.Data.SqlClient.SqlCommand(@"
SELECT PayMethodID, Amount
FROM SalesPayment
WHERE SalesID=@SalesID", conn))
                    {
                        cmdP.Parameters.AddWithValue("@SalesID", salesId);

                        using (var rp = cmdP.ExecuteReader())
                        {
                            while (rp.Read())
                            {
                                int pm = rp["PayMethodID"] == DBNull.Value ? 0 : Convert.ToInt32(rp["PayMethodID"]);
                                decimal amt = rp["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(rp["Amount"]);

                                // Method 1 is added to Cash and method 2 to Card. Every other id,
                                // including a NULL that was read as 0, goes to Other. For example,
                                // rows (1, 20), (2, 15) and (5, 5) give cash 20, card 15 and other
                                // 5.
                                if (pm == 1) cash += amt;
                                else if (pm == 2) card += amt;
                                else other += amt;
                            }
                        }
                    }

                    return new OrderInfo
                    {
                        OrderDiscountRate = orderDiscount,
                        Cash = cash,
                        Card = card,
                        Other = other
                    };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the sale's trimmed Remark, or an empty string for blank inputs, a missing sale,
        /// NULL or any error. Blank inputs return before any connection is opened.
        /// </summary>
        private static string GetSalesRemark(string connStr, string salesNo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(connStr) || string.IsNullOrWhiteSpace(salesNo))
                    return "";

                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 ISNULL(Remark, '')
FROM SalesHeader
WHERE SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object val = cmd.ExecuteScalar();
                        return val == null || val == DBNull.Value ? "" : val.ToString().Trim();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Treats null, blank, "sistema" and "system" as placeholders, ignoring case and
        /// surrounding spaces. For example, "  Sistema " counts as a placeholder.
        /// </summary>
        private static bool IsSystemCashierPlaceholder(string cashier)
        {
            string c = (cashier ?? "").Trim().ToLowerInvariant();
            return c == "" || c == "sistema" || c == "system";
        }

        /// <summary>
        /// Returns the display name of the user who recorded the sale, preferring FullName and
        /// falling back to LoginName. The LEFT JOIN makes a sale with no matching user yield an
        /// empty name instead of no row, and every failure path ends in an empty string.
        /// </summary>
        private static string GetOriginalCashier(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();

                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
SELECT TOP 1
    CASE
        WHEN ISNULL(U.FullName,'') <> '' THEN U.FullName
        ELSE ISNULL(U.LoginName,'')
    END
FROM SalesHeader H
LEFT JOIN Users U ON H.UserID = U.UserID
WHERE H.SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object val = cmd.ExecuteScalar();
                        string c = val == null || val == DBNull.Value ? "" : val.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(c))
                            return c;
                    }
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// For reprints, the user stored on the sale wins over the cashier passed in. The passed
        /// value is used only when no stored name is found, trimmed and with null turned into "".
        /// For example, no stored user and " caja1 " gives "caja1".
        /// </summary>
        private static string ResolveReprintCashier(string connStr, string salesNo, string cashier)
        {
            try
            {
                string originalCashier = GetOriginalCashier(connStr, salesNo);
                if (!string.IsNullOrWhiteSpace(originalCashier))
                    return originalCashier;
            }
            catch { }

            return (cashier ?? "").Trim();
        }

        /// <summary>
        /// Counts INFORMATION_SCHEMA column matches by table and column name only, so a table of
        /// that name in any schema counts. An error gives false. It uses the caller's open
        /// connection and leaves it open.
        /// </summary>
        private static bool HasColumn(SqlConnection conn, string tableName, string columnName)
        {
            try
            {
                string sql = @"
SELECT COUNT(1)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME=@T AND COLUMN_NAME=@C";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@T", tableName);
                    cmd.Parameters.AddWithValue("@C", columnName);
                    int cnt = Convert.ToInt32(cmd.ExecuteScalar());
                    return cnt > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the sale's SalesDateTime. A missing sale, a NULL value or any error gives null.
        /// </summary>
        private static DateTime? GetSalesTime(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT SalesDateTime FROM SalesHeader WHERE SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object val = cmd.ExecuteScalar();
                        if (val == null || val == DBNull.Value) return null;
                        return Convert.ToDateTime(val);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the sale's ClientID. Zero covers a missing sale, a NULL client and any error
        /// alike, so callers cannot tell these apart.
        /// </summary>
        private static int GetSalesClientId(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT ClientID FROM SalesHeader WHERE SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object val = cmd.ExecuteScalar();
                        if (val == null || val == DBNull.Value) return 0;
                        return Convert.ToInt32(val);
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Loads a sale's detail lines into a new, unbound DataGridView with twelve fixed columns.
        /// It resolves SalesID, probes which SalesDetail columns exist, builds a SELECT that
        /// aliases whatever is present to fixed names, fills a DataTable and copies each row over.
        /// It returns null for a missing sale, missing required columns, no lines or any error.
        /// </summary>
        private static DataGridView GetOrderDetails(string connStr, string salesNo)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    int salesId = 0;
                    using (var cmd = new SqlCommand(
                        "SELECT SalesID FROM SalesHeader WHERE SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object val = cmd.ExecuteScalar();
                        salesId = (val == null || val == DBNull.Value) ? 0 : Convert.ToInt32(val);
                    }
                    if (salesId <= 0) return null;

                    // Each probe goes through ColumnExists, so repeated calls hit the cache
                    // instead of the database.
                    bool hasReqCol = ColumnExists(conn, "SalesDetail", "LineaReq");
                    bool hasLineSubtotal = ColumnExists(conn, "SalesDetail", "LineSubtotal");
                    bool hasLineTax      = ColumnExists(conn, "SalesDetail", "LineTax");
                    bool hasLineTotal    = ColumnExists(conn, "SalesDetail", "LineTotal");
                    bool hasBarcode      = ColumnExists(conn, "SalesDetail", "Barcode");
                    bool hasRef          = ColumnExists(conn, "SalesDetail", "Ref");

                    bool hasUnitPrice  = ColumnExists(conn, "SalesDetail", "UnitPrice");
                    bool hasDiscount   = ColumnExists(conn, "SalesDetail", "DiscountRate");
                    bool hasTaxRate    = ColumnExists(conn, "SalesDetail", "TaxRate");
                    bool hasReqRate    = ColumnExists(conn, "SalesDetail", "ReqRate");
                    bool hasProdName   = ColumnExists(conn, "SalesDetail", "ProductName");

                    // Each of these picks the first existing name among two alternatives, for
                    // example Qty before Quantity. Null means neither column exists.
                    string qtyCol   = ColumnExists(conn, "SalesDetail", "Qty") ? "Qty"
                                    : (ColumnExists(conn, "SalesDetail", "Quantity") ? "Quantity" : null);

                    string priceCol = hasUnitPrice ? "UnitPrice"
                                    : (ColumnExists(conn, "SalesDetail", "Price") ? "Price" : null);

                    string discCol  = hasDiscount ? "DiscountRate"
                                    : (ColumnExists(conn, "SalesDetail", "Discount") ? "Discount" : null);

                    string taxCol   = hasTaxRate ? "TaxRate"
                                    : (ColumnExists(conn, "SalesDetail", "Tax") ? "Tax" : null);

                    string prodCol  = hasProdName ? "ProductName"
                                    : (ColumnExists(conn, "SalesDetail", "Name") ? "Name" : null);

                    // Quantity, price and product name are required. Discount and tax may be
                    // absent, and the SQL then uses a literal 0 for them.
                    if (qtyCol == null || priceCol == null || prodCol == null)
                        return null;

                    // The names interpolated into this SQL come only from the fixed literal
                    // alternatives chosen above, while SalesID is passed as a parameter. Absent
                    // optional columns become typed constants, so the result always has the same
                    // twelve aliases. Rows are ordered by OrderNo when it exists and otherwise by
                    // product name.
                    string sql = $@"
SELECT 
    {prodCol} AS ProductName,
    {qtyCol}  AS Qty,
    {priceCol} AS Price,
    ISNULL({(discCol ?? "0")},0) AS Discount,
    ISNULL({(taxCol ?? "0")},0) AS Tax,
    {(hasReqRate ? "ISNULL(ReqRate,0)" : "CAST(0 AS decimal(18,2))")} AS ReqRate,
    {(hasReqCol ? "ISNULL(LineaReq,0)" : "CAST(0 AS decimal(18,2))")} AS LineaReq,
    {(hasBarcode ? "ISNULL(Barcode,'')" : "CAST('' AS nvarchar(50))")} AS Barcode,
    {(hasRef ? "ISNULL(Ref,'')" : "CAST('' AS nvarchar(50))")} AS Ref,
    {(hasLineSubtotal ? "ISNULL(LineSubtotal,0)" : "CAST(0 AS decimal(18,2))")} AS LineSubtotal,
    {(hasLineTax      ? "ISNULL(LineTax,0)"      : "CAST(0 AS decimal(18,2))")} AS LineTax,
    {(hasLineTotal    ? "ISNULL(LineTotal,0)"    : "CAST(0 AS decimal(18,2))")} AS LineTotal
FROM SalesDetail
WHERE SalesID=@SalesID
ORDER BY {(ColumnExists(conn,"SalesDetail","OrderNo") ? "OrderNo" : prodCol)}
";

                    var dt = new System.Data.DataTable();
                    using (var da = new SqlDataAdapter(sql, conn))
                    {
                        da.SelectCommand.Parameters.AddWithValue("@SalesID", salesId);
                        da.Fill(dt);
                    }

                    // A sale with no detail lines gives null rather than an empty grid.
                    if (dt.Rows.Count == 0) return null;

                    // The grid is built in memory and never shown. Column names must stay in the
                    // same order as the values passed to Rows.Add below, because that call fills
                    // cells by position.
                    var grid = new DataGridView();
                    grid.Columns.Add("ProductName", "ProductName");
                    grid.Columns.Add("Qty", "Qty");
                    grid.Columns.Add("Price", "Price");
                    grid.Columns.Add("Discount", "Discount");
                    grid.Columns.Add("Tax", "Tax");
                    grid.Columns.Add("ReqRate", "ReqRate");
                    grid.Columns.Add("LineaReq", "LineaReq");
                    grid.Columns.Add("LineSubtotal", "LineSubtotal");
                    grid.Columns.Add("LineTax", "LineTax");
                    grid.Columns.Add("LineTotal", "LineTotal");
                    grid.Columns.Add("Barcode", "Barcode");
                    grid.Columns.Add("Ref", "Ref");

                    foreach (DataRow r in dt.Rows)
                    {
                        // NULL numerics become 0m. For the text columns, DBNull.ToString() gives
                        // an empty string, so a NULL name prints blank.
                        grid.Rows.Add(
                            r["ProductName"]?.ToString() ?? "",
                            r["Qty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Qty"]),
                            r["Price"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Price"]),
                            r["Discount"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Discount"]),
                            r["Tax"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Tax"]),
                            r["ReqRate"] == DBNull.Value ? 0m : Convert.ToDecimal(r["ReqRate"]),
                            r["LineaReq"] == DBNull.Value ? 0m : Convert.ToDecimal(r["LineaReq"]),
                            r["LineSubtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["LineSubtotal"]),
                            r["LineTax"]      == DBNull.Value ? 0m : Convert.ToDecimal(r["LineTax"]),
                            r["LineTotal"]    == DBNull.Value ? 0m : Convert.ToDecimal(r["LineTotal"]),
                            r["Barcode"]?.ToString() ?? "",
                            r["Ref"]?.ToString() ?? ""
                        );
                    }

                    return grid;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Answers whether a user table (sys.objects type 'U', so not views) has the column.
        /// Results are cached under "table.column" in a shared dictionary that is guarded by a
        /// lock. The lock is not held during the query, so two threads may both query, and each
        /// writes the same answer. On error the method returns false without caching it, so a later
        /// call tries again.
        /// </summary>
        private static bool ColumnExists(SqlConnection conn, string tableName, string colName)
        {
            string cacheKey = tableName + "." + colName;

            try
            {
                lock (_columnExistsLock)
                {
                    if (_columnExistsCache.TryGetValue(cacheKey, out bool cachedResult))
                        return cachedResult;
                }

                bool exists = false;

                string sql = @"
SELECT 1
FROM sys.columns c
JOIN sys.objects o ON c.object_id=o.object_id
WHERE o.type='U' AND o.name=@T AND c.name=@C";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@T", tableName);
                    cmd.Parameters.AddWithValue("@C", colName);

                    object v = cmd.ExecuteScalar();
                    exists = v != null && v != DBNull.Value;
                }

                lock (_columnExistsLock)
                {
                    _columnExistsCache[cacheKey] = exists;
                }

                return exists;
            }
            catch
            {
                return false;
            }
        }
        private static string GetA4PrinterName()
        {
            try
            {
                // A4 printing is enabled only when the Checkout/PrintA4 setting is exactly 1, and
                // any other value gives null before the printer name is read.
                int print = LocalSettings.GetInt("Checkout", "PrintA4", 0);
                if (print != 1) return null;

                // A blank or missing A4Printer setting also gives null, so callers treat no name
                // as "do not print".
                string printer = LocalSettings.Get("Printer", "A4Printer", "").Trim();
                if (string.IsNullOrWhiteSpace(printer)) return null;

                return printer;
            }
            catch { return null; }
        }

        /// <summary>
        /// Budget documents use BudgetPrinter, falling back to A4Printer when that is blank. Unlike
        /// GetA4PrinterName, the PrintA4 switch is not checked here.
        /// </summary>
        private static string GetBudgetA4PrinterName()
        {
            try
            {
                string printer = LocalSettings.Get("Printer", "BudgetPrinter", "").Trim();
                if (string.IsNullOrWhiteSpace(printer))
                    printer = LocalSettings.Get("Printer", "A4Printer", "").Trim();

                if (string.IsNullOrWhiteSpace(printer)) return null;
                return printer;
            }
            catch { return null; }
        }

        /// <summary>
        /// Cleans every text field of a loaded shop record in place and then applies defaults. The
        /// receipt language defaults to "es" and becomes the current receipt language, the currency
        /// to "€" and the tax name to "IVA". Defaults are applied after cleaning, so a value made
        /// only of whitespace or control characters also gets its default.
        /// </summary>
        private static void SanitizeShopInfo(ShopInfo shop)
        {
            if (shop == null) return;
            shop.StoreName = CleanA4Text(shop.StoreName);
            shop.StoreName2 = CleanA4Text(shop.StoreName2);
            shop.CIF = CleanA4Text(shop.CIF);
            shop.Address = CleanA4Text(shop.Address);
            shop.City = CleanA4Text(shop.City);
            shop.Province = CleanA4Text(shop.Province);
            shop.PostCode = CleanA4Text(shop.PostCode);
            shop.Phone = CleanA4Text(shop.Phone);
            shop.Email = CleanA4Text(shop.Email);
            shop.ReceiptLanguage = CleanA4Text(shop.ReceiptLanguage);
            if (string.IsNullOrWhiteSpace(shop.ReceiptLanguage)) shop.ReceiptLanguage = "es";
            SetCurrentReceiptLanguage(shop.ReceiptLanguage);
            shop.FooterTicket = CleanA4Text(shop.FooterTicket);
            shop.FooterInvoice = CleanA4Text(shop.FooterInvoice);
            shop.FooterVale = CleanA4Text(shop.FooterVale);
            shop.FooterQuotation = CleanA4Text(shop.FooterQuotation);
            shop.CurrencySymbol = CleanA4Text(shop.CurrencySymbol);
            shop.TaxName = CleanA4Text(shop.TaxName);

            if (string.IsNullOrWhiteSpace(shop.CurrencySymbol)) shop.CurrencySymbol = "€";
            if (string.IsNullOrWhiteSpace(shop.TaxName)) shop.TaxName = "IVA";
        }

        private static string CleanA4Text(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
                    continue;

                if (char.IsSurrogate(c))
                {
                    // A valid high/low pair is copied together and the index skips the low half. A
                    // lone half of either kind falls through to the continue and is dropped.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append(c);
                        sb.Append(text[i + 1]);
                        i++;
                    }
                    continue;
                }

                sb.Append(c);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Fills a new ShopInfo by trying the row with ShopID=1 and, if that attempt reports
        /// failure, the row with Id=1 on the same connection. Any exception leaves whatever was
        /// filled so far, and the language default is still applied.
        /// </summary>
        private static ShopInfo LoadShopInfo(string connStr)
        {
            var s = new ShopInfo();

            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    if (TryLoadShopInfo(conn, "SELECT TOP 1 * FROM ShopInfo WHERE ShopID=1", s))
                        return s;

                    TryLoadShopInfo(conn, "SELECT TOP 1 * FROM ShopInfo WHERE Id=1", s);
                }
            }
            catch { }

            // Runs on every path except the early success return above, so a failed load still
            // sets "es" as the current receipt language.
            if (string.IsNullOrWhiteSpace(s.ReceiptLanguage)) s.ReceiptLanguage = "es";
            SetCurrentReceiptLanguage(s.ReceiptLanguage);
            return s;
        }
    }
}
