/*
 * Reads shop-level fiscal flags from ShopInfo and writes TicketBAI outcomes onto a SalesHeader
 * row. Each method opens and disposes its own SqlConnection from the given string, so calls share
 * no state. The flag readers and the error writer swallow exceptions, returning false or doing
 * nothing, while the full-result writer lets database exceptions reach the caller.
 */
using System;
using System.Data.SqlClient;

namespace DraveLio
{
    public static class FiscalTaxHelper
    {
        // ═══════════════════════════════════════════
        // FLAGS — leer de ShopInfo
        // ═══════════════════════════════════════════

        public static bool GetShopVerifactuEnabled(string connStr)
        {
            try
            {
                using (var con = new SqlConnection(connStr))
                {
                    con.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 ISNULL(VerifactuEnabled,0) FROM ShopInfo", con))
                    {
                        // ISNULL turns a NULL column into 0. With no ShopInfo row, ExecuteScalar
                        // gives null and Convert.ToInt32 turns that into 0. Only the value 1
                        // counts as enabled, so 2 also returns false.
                        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Works like the Verifactu reader against the TicketBAIEnabled column, including false on
        /// a missing row or any exception.
        /// </summary>
        public static bool GetShopTicketBAIEnabled(string connStr)
        {
            try
            {
                using (var con = new SqlConnection(connStr))
                {
                    con.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 ISNULL(TicketBAIEnabled,0) FROM ShopInfo", con))
                    {
                        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    }
                }
            }
            catch { return false; }
        }

        // ═══════════════════════════════════════════
        // UPDATE TICKETBAI COLUMNS ON SALESHEADER
        // ═══════════════════════════════════════════

        public static void UpdateSalesHeaderTicketBAIWithJson(string connStr, int saleId, TicketBAIFullResult result)
        {
            // A null result leaves the row untouched. There is no try/catch below, so connection
            // or SQL errors propagate.
            if (result == null) return;

            using (var con = new SqlConnection(connStr))
            {
                con.Open();
                using (var cmd = new SqlCommand(@"
UPDATE SalesHeader SET
    TicketBAISerie      = @Serie,
    TicketBAINumero     = @Numero,
    TicketBAIQR         = @QR,
    TicketBAITBAI       = @TBAI,
    TicketBAITipo       = @Tipo,
    TicketBAIEstado     = @Estado,
    TicketBAIFecha      = @Fecha,
    TicketBAIHora       = @Hora,
    TicketBAITotal      = @Total,
    TicketBAITotalFinal = @TotalFinal,
    TicketBAISentJson   = @SentJson,
    TicketBAIRespJson   = @RespJson,
    UpdateTime          = GETDATE()
WHERE SalesID = @SID;", con))
                {
                    // An empty string or a null TicketBAIResult writes DBNull, so the column is
                    // cleared rather than kept. If TicketBAIResult is null, all ten fiscal columns
                    // become NULL, while the JSON columns are still filled when present.
                    cmd.Parameters.AddWithValue("@Serie", !string.IsNullOrEmpty(result.TicketBAIResult?.Serie) ? (object)result.TicketBAIResult.Serie : DBNull.Value);
                    // With a null TicketBAIResult, `?.` yields a null bool?, which is not `==
                    // true`. That case takes the DBNull branch instead of dereferencing.
                    cmd.Parameters.AddWithValue("@Numero", result.TicketBAIResult?.Numero.HasValue == true ? (object)result.TicketBAIResult.Numero.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@QR", !string.IsNullOrEmpty(result.TicketBAIResult?.QR) ? (object)result.TicketBAIResult.QR : DBNull.Value);
                    cmd.Parameters.AddWithValue("@TBAI", !string.IsNullOrEmpty(result.TicketBAIResult?.TBAI) ? (object)result.TicketBAIResult.TBAI : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Tipo", !string.IsNullOrEmpty(result.TicketBAIResult?.Tipo) ? (object)result.TicketBAIResult.Tipo : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Estado", !string.IsNullOrEmpty(result.TicketBAIResult?.Estado) ? (object)result.TicketBAIResult.Estado : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Fecha", !string.IsNullOrEmpty(result.TicketBAIResult?.Fecha) ? (object)result.TicketBAIResult.Fecha : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Hora", !string.IsNullOrEmpty(result.TicketBAIResult?.Hora) ? (object)result.TicketBAIResult.Hora : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Total", result.TicketBAIResult?.Total.HasValue == true ? (object)result.TicketBAIResult.Total.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@TotalFinal", result.TicketBAIResult?.TotalFinal.HasValue == true ? (object)result.TicketBAIResult.TotalFinal.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@SentJson", !string.IsNullOrEmpty(result.SentJson) ? (object)result.SentJson : DBNull.Value);
                    cmd.Parameters.AddWithValue("@RespJson", !string.IsNullOrEmpty(result.RawResponse) ? (object)result.RawResponse : DBNull.Value);
                    // An unknown SalesID updates zero rows without raising an error.
                    cmd.Parameters.AddWithValue("@SID", saleId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void UpdateSalesHeaderTicketBAIError(string connStr, int saleId, string errorMessage)
        {
            // Any failure is swallowed so that recording an error never interrupts the caller.
            try
            {
                using (var con = new SqlConnection(connStr))
                {
                    con.Open();
                    using (var cmd = new SqlCommand(@"
UPDATE SalesHeader SET
    TicketBAIEstado     = @Estado,
    TicketBAIRespJson   = @ErrorJson,
    UpdateTime          = GETDATE()
WHERE SalesID = @SID;", con))
                    {
                        // Only the state, response JSON and UpdateTime change, so the series,
                        // number, QR and other TicketBAI columns keep earlier values.
                        cmd.Parameters.AddWithValue("@Estado", "ERROR");
                        // Builds the JSON by string concatenation, escaping only double quotes,
                        // and turns a null message into "". For example, bad "x" becomes
                        // {"error":"bad \"x\"","timestamp":"yyyy-MM-dd HH:mm:ss"} using local
                        // time.
                        cmd.Parameters.AddWithValue("@ErrorJson", "{\"error\":\"" + (errorMessage ?? "").Replace("\"", "\\\"") + "\",\"timestamp\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"}");
                        cmd.Parameters.AddWithValue("@SID", saleId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* no bloquear */ }
        }
    }
}
