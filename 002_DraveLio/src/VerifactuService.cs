/*
 * Sends a sale to the Verifactu API as a simplified (F2) or full (F1) invoice. It can also resend
 * a sale and write the outcome back to SalesHeader, or cancel a sale. All amounts come from the
 * database, not from the UI. SendInvoiceWithJson loads the shop settings, the sale header, the
 * optional client and the per-rate tax groups, then checks that the grouped totals agree with the
 * header. It then builds the JSON by hand, posts it through PostJson and reads serie, numero and
 * QR out of the response text. SendInvoiceWithJson does not throw; each failing stage sets a
 * status code in Estado and returns early. Cancellation reads the serie and numero stored on
 * SalesHeader, which the resend path writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Static and stateless: every call opens its own SQL connections and its own HttpClient, so
    /// calls share no state beyond the database and settings.
    /// </summary>
    public static class VerifactuService
    {
        /// <summary>
        /// Expression-bodied, so the setting is read again on every access and a changed value
        /// applies to the next request.
        /// </summary>
        private static string ApiUrl => LocalSettings.Get("Fiscal", "VerifactuApiUrl", "https://api.verifac.es:5244/v2/");

        // ⚙️ 数据来源：DB-only
        // 1) SalesHeader：GrandTotal/REQtotal/Verifactu* 落库
        // 2) SalesDetail：逐行税务字段（TaxRate/LineTax/ReqRate/LineaReq）落库
        // 3) 这里按 TaxRate 分组统计 Base/IVA/REQ/Total，禁止依赖页面 cart 值（避免异常对象/页面捞值失败）
        public static VerifactuFullResult SendInvoiceWithJson(string connStr, string salesNo)
        {
            // Estado starts at INIT and is overwritten by whichever stage ends the call: ARG_ERR,
            // SKIP, CONFIG_ERR, NO_SALES, NO_ITEMS, DATA_MISMATCH, the HTTP status from PostJson,
            // or EXCEPTION.
            var full = new VerifactuFullResult { VerifactuResult = new VerifactuResult { Success = false, Tipo = null, Estado = "INIT", Serie = null, Numero = null, QR = null, RawResponse = null, ErrorMessage = null }, SentJson = null, RawResponse = null };

            try
            {
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    full.VerifactuResult.Estado = "ARG_ERR";
                    full.VerifactuResult.ErrorMessage = "salesNo 不能为空";
                    return full;
                }

                var shop = LoadShopInfo(connStr);
                // LoadShopInfo returns null both when ShopInfo is empty and when the query fails,
                // so a database error here shows up as SKIP rather than EXCEPTION.
                if (shop == null || !shop.VerifactuEnabled)
                {
                    full.VerifactuResult.Estado = "SKIP";
                    full.VerifactuResult.ErrorMessage = "Verifactu 未启用";
                    return full;
                }
                // VerifactuUser is sent as the emisor nif and in the Basic auth header, so a blank
                // user or blank CIF stops before any request is built.
                if (string.IsNullOrWhiteSpace(shop.CIF) || string.IsNullOrWhiteSpace(shop.VerifactuUser))
                {
                    full.VerifactuResult.Estado = "CONFIG_ERR";
                    full.VerifactuResult.ErrorMessage = "Verifactu设置错误";
                    return full;
                }

                // LoadSalesHeader does not catch its own errors; a failing query jumps to the
                // EXCEPTION handler below.
                var hdr = LoadSalesHeader(connStr, salesNo);
                if (hdr == null)
                {
                    full.VerifactuResult.Estado = "NO_SALES";
                    full.VerifactuResult.ErrorMessage = "未找到该订单：" + salesNo;
                    return full;
                }

                ClientInfo client = null;
                // ClientID 0 (NULL in the table) means no client is loaded, which makes the
                // invoice F2. LoadClient also returns null on a query failure, which gives the
                // same F2 result.
                if (hdr.ClientID > 0) client = LoadClient(connStr, hdr.ClientID);

                // 是否简化发票（F2）：客户无CIF 或 未验证
                bool isSimplified = (client == null) || string.IsNullOrWhiteSpace(client.CIF) || !client.Verifactuverificado;
                // Set before the request so the caller sees the intended type even when sending
                // fails. After a successful response it is replaced by the tipo read from the
                // response.
                full.VerifactuResult.Tipo = isSimplified ? "F2" : "F1";

                // ✅ F1(完全发票)时 REQ 要按客户设定 facturaconReq 决定是否计入
                bool includeReqForFull = !isSimplified && client != null && client.FacturaConReq;

                // ✅ 从 SalesDetail 按税率分组统计（DB 回算）
                var taxGroups = LoadTaxGroupsFromDb(connStr, hdr.SalesID, includeReqForFull);
                // An empty list means SalesDetail has no rows for this SalesID, since the grouping
                // query yields one row per distinct rate.
                if (taxGroups.Count == 0)
                {
                    full.VerifactuResult.Estado = "NO_ITEMS";
                    full.VerifactuResult.ErrorMessage = "订单明细为空或无法统计税额";
                    return full;
                }

                // ---------- 一致性校验（防止再次出现 21/10 显示但发送 0） ----------
                decimal sumTotal = 0m;
                // Each group total was rounded to two decimals in LoadTaxGroupsFromDb, and the sum
                // is rounded again so the comparison below is exact decimal equality.
                decimal sumReq = 0m;
                for (int i = 0; i < taxGroups.Count; i++)
                {
                    sumTotal += taxGroups[i].Total;   // Total = Base+IVA+REQ（REQ 取决于 includeReqForFull）
                    sumReq += taxGroups[i].Req;
                }
                sumTotal = Round2(sumTotal);
                sumReq = Round2(sumReq);

                // Example: GrandTotal 126.20 with REQtotal 5.20. F1 with REQ expects 126.20.
                // Otherwise REQ was stripped from the groups, so the expected total is 121.00,
                // which must equal one 21% group of base 100.00 plus IVA 21.00.
                decimal expectedTotal = includeReqForFull ? Round2(hdr.GrandTotal)
                                                         : Round2(hdr.GrandTotal - hdr.ReqTotal);

                // A mismatch of even 0.01 blocks the send. Nothing is posted, and SentJson stays
                // null.
                if (expectedTotal != sumTotal)
                {
                    full.VerifactuResult.Estado = "DATA_MISMATCH";
                    full.VerifactuResult.ErrorMessage =
                        $"数据不一致：ExpectedTotal={expectedTotal:0.00}，SalesDetail汇总={sumTotal:0.00}";
                    LogVerifactuDetail(salesNo, null, full.VerifactuResult.ErrorMessage, false, full.VerifactuResult.Estado);
                    return full;
                }

                // ✅ 简化发票时，sumReq 应为 0（includeReqForFull=false）
                if (includeReqForFull)
                {
                    // Only checked when REQ is included; in that case the per-group LineaReq sums
                    // must match the header REQtotal exactly, e.g. 5.20 against 5.20.
                    decimal expectedReq = Round2(hdr.ReqTotal);
                    if (expectedReq != sumReq)
                    {
                        full.VerifactuResult.Estado = "DATA_MISMATCH";
                        full.VerifactuResult.ErrorMessage =
                            $"数据不一致：SalesHeader.REQtotal={hdr.ReqTotal:0.00}，" +
                            $"SalesDetail REQ汇总={sumReq:0.00}（请先修复落库/四舍五入口径）";
                        LogVerifactuDetail(salesNo, null, full.VerifactuResult.ErrorMessage, false, full.VerifactuResult.Estado);
                        return full;
                    }
                }
                // --------------------------------------------------------------------

                string json = isSimplified
                    ? BuildSimplifiedJson(shop, taxGroups)
                    : BuildFullJson(shop, client, taxGroups, salesNo);

                // Stored before posting so the exception handler can still log what was sent if
                // PostJson or the parsing fails.
                full.SentJson = json;

                // PostJson catches its own exceptions and reports them as HTTP_EX, so this line
                // does not throw for network errors.
                var http = PostJson(shop, json);
                full.RawResponse = http.RawResponse;
                full.VerifactuResult.RawResponse = http.RawResponse;

                full.VerifactuResult.Estado = http.Estado;
                full.VerifactuResult.Success = http.Success;
                full.VerifactuResult.ErrorMessage = http.ErrorMessage;

                // The response is not parsed as JSON. Each value is found by searching the raw
                // text for the first occurrence of its quoted key.
                if (http.Success && !string.IsNullOrEmpty(http.RawResponse))
                {
                    string raw = http.RawResponse;
                    // A successful response without a tipo key sets Tipo to null, replacing the
                    // F1/F2 value set earlier.
                    full.VerifactuResult.Tipo = ExtractJsonString(raw, "\"tipo\"");
                    full.VerifactuResult.Serie = ExtractJsonString(raw, "\"serie\"");

                    string qr = ExtractJsonString(raw, "\"qr\"");
                    // Turns the escaped slashes a JSON serializer may emit, as in "https:\/\/",
                    // back into plain slashes.
                    if (!string.IsNullOrEmpty(qr)) qr = qr.Replace("\\/", "/");
                    full.VerifactuResult.QR = qr;

                    int num;
                    // ExtractJsonNumber accepts the number quoted or unquoted. A value containing
                    // a dot fails int.TryParse, and Numero then stays null.
                    string numStr = ExtractJsonNumber(raw, "\"numero\"");
                    if (int.TryParse(numStr, out num)) full.VerifactuResult.Numero = num;
                }

                LogVerifactuDetail(salesNo, json, http.RawResponse, full.VerifactuResult.Success, full.VerifactuResult.Estado);
                return full;
            }
            catch (Exception ex)
            {
                full.VerifactuResult.Success = false;
                full.VerifactuResult.Estado = "EXCEPTION";
                full.VerifactuResult.ErrorMessage = ex.Message;
                LogVerifactuDetail(salesNo, full.SentJson, ex.ToString(), false, "EXCEPTION");
                Log("SendInvoiceWithJson(DB-only) 异常: " + (ex == null ? null : ex.ToString()), ex);
                return full;
            }
        }

        // 兼容旧签名：忽略 UI 捞到的值；仍以 DB 为准（避免异常对象导致无法转换）
        public static VerifactuFullResult SendInvoiceWithJson(
            string connStr,
            DataGridView dgvCart,
            int clientId,
            string salesNo,
            DateTime docDate)
        {
            // Legacy overload: dgvCart, clientId and docDate are ignored, and client and date come
            // from SalesHeader.
            return SendInvoiceWithJson(connStr, salesNo);
        }

        /// <summary>
        /// Same as the DB-only send but returns only the inner result, dropping SentJson and the
        /// outer RawResponse.
        /// </summary>
        public static VerifactuResult SendInvoice(
            string connStr,
            DataGridView dgvCart,
            int clientId,
            string salesNo,
            DateTime docDate)
        {
            return SendInvoiceWithJson(connStr, salesNo).VerifactuResult;
        }

        // ⚙️ 补传（按 SalesNo）并落库到 SalesHeader 的 Verifactu 字段
        public static VerifactuFullResult ResendInvoiceBySalesNo(string connStr, string salesNo)
        {
            // 补传也必须 DB-only
            var full = SendInvoiceWithJson(connStr, salesNo);

            // Unlike SendInvoiceWithJson, this is the path that persists the outcome, so a plain
            // send leaves the SalesHeader Verifactu columns untouched.
            try
            {
                // This runs for every outcome, including SKIP, DATA_MISMATCH and HTTP errors. A
                // resend that returns no serie, numero or QR keeps any values already stored on
                // the sale.
                UpdateSalesHeaderVerifactu(connStr, salesNo, full);
            }
            catch
            {
                // 保留兼容：即使落库失败，也先把发送结果返回给调用方展示
            }

            // The result is returned whether or not the database update succeeded; a failed update
            // leaves no trace in the result.
            return full;
        }

        // ===== 作废（通过 SalesNo） =====
        public static VerifactuResult CancelInvoiceBySalesNo(string connStr, string salesNo)
        {
            // Unlike the send path, this method throws for a blank salesNo and for a sale that is
            // not found, instead of returning a status.
            if (string.IsNullOrWhiteSpace(salesNo)) throw new ArgumentException("salesNo 不能为空", "salesNo");
            var shop = LoadShopInfo(connStr);
            if (shop == null || !shop.VerifactuEnabled)
                return new VerifactuResult { Success = false, Estado = "SKIP", ErrorMessage = "Verifactu 未启用" };
            if (string.IsNullOrWhiteSpace(shop.CIF) || string.IsNullOrWhiteSpace(shop.VerifactuUser))
                return new VerifactuResult { Success = false, Estado = "CONFIG_ERR", ErrorMessage = "Verifactu设置错误" };

            // serie and numero must have been stored by an earlier successful resend; the SELECT
            // turns NULL into '' and 0, which the check below rejects.
            string serie = "";
            int numero = 0;
            // Used only when SalesDateTime is NULL, in which case the cancel request carries
            // today's date.
            DateTime saleTime = DateTime.Now;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();

                var cmd = new SqlCommand(@"
SELECT TOP 1
    ISNULL(VerifactuSerie,''),
    ISNULL(VerifactuNumero,0),
    SalesDateTime
FROM SalesHeader
WHERE SalesNo=@SalesNo;", conn);
                cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) throw new Exception("未找到该订单：" + salesNo);
                    serie = rd.IsDBNull(0) ? "" : rd.GetString(0);
                    numero = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1));
                    if (!rd.IsDBNull(2)) saleTime = rd.GetDateTime(2);
                }
            }

            // NO_VERIFACTU means the sale was never registered with a serie and numero, so there
            // is nothing to cancel and no request is sent.
            if (string.IsNullOrWhiteSpace(serie) || numero <= 0)
                return new VerifactuResult { Success = false, Estado = "NO_VERIFACTU", ErrorMessage = "缺少 VerifactuSerie/Numero" };

            // Identifies the invoice by serie, numero and the sale date formatted as dd-MM-yyyy,
            // e.g. 05-03-2024.
            var json = BuildCancelJson(shop, serie, numero, saleTime);
            var http = PostJson(shop, json);

            var result = new VerifactuResult
            {
                Success = http.Success,
                Estado = http.Estado,
                RawResponse = http.RawResponse,
                ErrorMessage = http.ErrorMessage
            };

            // 可选：落库一个“作废状态”
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    var up = new SqlCommand(@"
UPDATE SalesHeader SET
    VerifactuEstado   = @Estado,
    VerifactuSentJson = @Sent,
    VerifactuRespJson = @Resp,
    VerifactuQR       = CASE WHEN @Estado='ANULADO' THEN NULL ELSE VerifactuQR END,
    UpdateTime        = GETDATE()
WHERE SalesNo=@SalesNo;", conn);

                    up.Parameters.AddWithValue("@SalesNo", salesNo);
                    // A 2xx reply stores ANULADO, and only then is the QR cleared. A failure
                    // stores the HTTP state, e.g. HTTP_404 or HTTP_EX, and keeps the QR.
                    up.Parameters.AddWithValue("@Estado", http.Success ? "ANULADO" : (http.Estado ?? "HTTP_ERR"));
                    up.Parameters.AddWithValue("@Sent", json ?? "");
                    up.Parameters.AddWithValue("@Resp", http.RawResponse ?? "");
                    up.ExecuteNonQuery();
                }
            }
            catch { }

            // Any failure of the status update is swallowed, so the returned result reflects only
            // the HTTP call.
            return result;
        }

        // ---------- DB 读取 ----------
        private sealed class SalesHeaderInfo
        {
            /// <summary>
            /// Filled by LoadSalesHeader, which maps NULL ClientID, GrandTotal and REQtotal to 0.
            /// </summary>
            public int SalesID;
            public int ClientID;
            public DateTime SalesDateTime;
            public decimal GrandTotal;
            public decimal ReqTotal;     // REQ 汇总
        }

        /// <summary>
        /// The first ShopInfo row by ShopID. VerifactuUser doubles as the emisor nif and the Basic
        /// auth user, and VerifactuPassword doubles as the emisor codigo and the Basic auth
        /// password.
        /// </summary>
        private sealed class ShopInfo
        {
            public string CIF;
            public string StoreName;
            public bool VerifactuEnabled;
            public string VerifactuUser;
            public string VerifactuPassword;
        }

        /// <summary>
        /// Verifactuverificado and CIF together decide F1 versus F2, and FacturaConReq decides
        /// whether REQ amounts are included for F1.
        /// </summary>
        private sealed class ClientInfo
        {
            public string Name;
            public string CIF;
            public string CountryID;
            public bool FacturaConReq;
            public bool Verifactuverificado;
        }

        /// <summary>
        /// One row of the per-rate aggregation. Total includes REQ only when REQ is included,
        /// otherwise it is Base + Iva.
        /// </summary>
        private sealed class TaxGroup
        {
            public decimal Rate;       // TaxRate
            public decimal Base;       // Base = Sum(LineSubtotal)
            public decimal Iva;        // IVA  = Sum(LineTax)
            public decimal ReqRate;    // REQ rate（同税率分组若有多个ReqRate，取最大）
            public decimal Req;        // REQ  = Sum(LineaReq)
            public decimal Total;      // Total= Sum(LineSubtotal+LineTax+LineaReq)
        }

        /// <summary>
        /// Returns null when no row matches; the caller maps that to NO_SALES. Query errors
        /// propagate.
        /// </summary>
        private static SalesHeaderInfo LoadSalesHeader(string connStr, string salesNo)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                var cmd = new SqlCommand(@"
SELECT TOP 1
    SalesID,
    ISNULL(ClientID,0) AS ClientID,
    ISNULL(SalesDateTime, GETDATE()) AS SalesDateTime,
    ISNULL(GrandTotal,0) AS GrandTotal,
    ISNULL(REQtotal,0) AS REQtotal
FROM SalesHeader
WHERE SalesNo=@SalesNo;", conn);
                cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                using (var rd = cmd.ExecuteReader())
                {
                    // TOP 1 without ORDER BY: if several rows share a SalesNo, which one is read
                    // is up to the server.
                    if (!rd.Read()) return null;
                    return new SalesHeaderInfo
                    {
                        SalesID = Convert.ToInt32(rd["SalesID"]),
                        ClientID= Convert.ToInt32(rd["ClientID"]),
                        SalesDateTime = rd["SalesDateTime"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(rd["SalesDateTime"]),
                        GrandTotal = rd["GrandTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["GrandTotal"]),
                        ReqTotal   = rd["REQtotal"]   == DBNull.Value ? 0m : Convert.ToDecimal(rd["REQtotal"])
                    };
                }
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller cannot tell a failed query from a missing
        /// row.
        /// </summary>
        private static ShopInfo LoadShopInfo(string connStr)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    var cmd = new SqlCommand(@"
SELECT TOP 1 StoreName, CIF,
       VerifactuEnabled, VerifactuUser, VerifactuPassword
FROM ShopInfo
ORDER BY ShopID;", conn);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new ShopInfo
                            {
                                StoreName = reader["StoreName"]?.ToString() ?? "",
                                CIF = reader["CIF"]?.ToString() ?? "",
                                VerifactuEnabled = reader["VerifactuEnabled"] != DBNull.Value && Convert.ToBoolean(reader["VerifactuEnabled"]),
                                VerifactuUser = reader["VerifactuUser"]?.ToString() ?? "",
                                VerifactuPassword = reader["VerifactuPassword"]?.ToString() ?? ""
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("读取 ShopInfo 失败：" + ex.Message, ex);
            }
            return null;
        }

        private static ClientInfo LoadClient(string connStr, int clientId)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    // Looked up on the same open connection before the main query. The result is
                    // null when none of the candidate columns exists.
                    var verifiedColumn = GetClientVerifiedColumn(conn);

                    // The column name is spliced into the SQL text in brackets. It can only be one
                    // of the three fixed names returned by GetClientVerifiedColumn. Without one, a
                    // constant 0 is selected, so every client reads as unverified and gets F2.
                    var cmd = new SqlCommand(@"
SELECT
    NombreES,
    CIF,
    CountryID,
    facturaconReq," +
                        (string.IsNullOrWhiteSpace(verifiedColumn)
                            ? @"
    CAST(0 AS int) AS Verificado
FROM Clients
WHERE ClientID = @ClientID"
                            : $@"
    [{verifiedColumn}] AS Verificado
FROM Clients
WHERE ClientID = @ClientID")
                    , conn);

                    cmd.Parameters.AddWithValue("@ClientID", clientId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // FacturaConReq is true only when facturaconReq converts to exactly 1.
                            // NULL or any other value means false.
                            return new ClientInfo
                            {
                                Name = reader["NombreES"]?.ToString() ?? "",
                                CIF = reader["CIF"]?.ToString() ?? "",
                                CountryID = reader["CountryID"]?.ToString() ?? "",
                                FacturaConReq = reader["facturaconReq"] != DBNull.Value && Convert.ToInt32(reader["facturaconReq"]) == 1,
                                Verifactuverificado = ParseBoolish(reader["Verificado"])
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("读取客户信息失败：" + ex.Message, ex);
            }

            return null;
        }

        /// <summary>
        /// Names are checked in a fixed preference order, so if more than one spelling exists,
        /// Verifatuverificado wins. The filter is on TABLE_NAME only, so a Clients table in any
        /// schema matches.
        /// </summary>
        private static string GetClientVerifiedColumn(SqlConnection conn)
        {
            // 兼容不同拼写（你库里可能是 Verifatuverificado / Verifactuverificado / VerifactuVerificado）
            try
            {
                var sql = @"
SELECT TOP 1 COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME='Clients'
  AND COLUMN_NAME IN ('Verifatuverificado','Verifactuverificado','VerifactuVerificado')
ORDER BY CASE COLUMN_NAME
    WHEN 'Verifatuverificado' THEN 1
    WHEN 'Verifactuverificado' THEN 2
    WHEN 'VerifactuVerificado' THEN 3
    ELSE 99 END;";

                using (var cmd = new SqlCommand(sql, conn))
                {
                    var v = cmd.ExecuteScalar();
                    return (v == null || v == DBNull.Value) ? null : v.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts a bit or bool column, a numeric column or a text column. Only values equal to 1,
        /// or the listed yes-words, are true.
        /// </summary>
        private static bool ParseBoolish(object v)
        {
            if (v == null || v == DBNull.Value) return false;

            if (v is bool) return (bool)v;

            try
            {
                // Numbers and numeric strings go through Convert.ToInt32, so "1" is true. Text
                // such as "true" throws a FormatException here and is handled in the catch.
                return Convert.ToInt32(v) == 1;
            }
            catch
            {
                var s = v.ToString().Trim();
                if (s.Length == 0) return false;
                s = s.ToLowerInvariant();
                // Matching is case-insensitive after trimming, e.g. " SÍ " becomes "sí" and is
                // true. Any word not in the list is false.
                if (s == "1" || s == "true" || s == "yes" || s == "si" || s == "sí") return true;
                if (s == "0" || s == "false" || s == "no") return false;
                return false;
            }
        }

        // ---------- DB 汇总：按 TaxRate 分组 ----------
        private static List<TaxGroup> LoadTaxGroupsFromDb(string connStr, int salesId, bool includeReq)
        {
            var list = new List<TaxGroup>();
            using (var conn = new SqlConnection(connStr))
            {
                // Amounts are summed and rounded to two decimals in SQL. Rates are cast to
                // decimal(9,2), so 21 and 21.00 fall into one group. Groups come back in ascending
                // rate order, which is the order of the desglose array.
                conn.Open();
                // GROUP BY 使用与 SELECT 完全一致的表达式 CAST(ISNULL(...)) 而非列别名
                var cmd = new SqlCommand(@"
SELECT
    CAST(ISNULL(TaxRate,0) AS decimal(9,2)) AS Rate,
    ROUND(SUM(ISNULL(LineSubtotal,0)), 2) AS BaseAmount,
    ROUND(SUM(ISNULL(LineTax,0)), 2) AS IvaAmount,
    ROUND(SUM(ISNULL(LineaReq,0)), 2) AS ReqAmount,
    MAX(CAST(ISNULL(ReqRate,0) AS decimal(9,2))) AS ReqRate,
    ROUND(SUM(ISNULL(LineSubtotal,0) + ISNULL(LineTax,0) + ISNULL(LineaReq,0)), 2) AS TotalAmount
FROM SalesDetail
WHERE SalesID=@SalesID
GROUP BY CAST(ISNULL(TaxRate,0) AS decimal(9,2))
ORDER BY CAST(ISNULL(TaxRate,0) AS decimal(9,2));", conn);
                // REQ rate is taken as MAX within the group because REQ is grouped by TaxRate
                // only; lines with the same IVA rate but different REQ rates merge.
                cmd.Parameters.AddWithValue("@SalesID", salesId);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var g = new TaxGroup();

                        g.Rate = rd["Rate"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Rate"]);
                        g.Base = rd["BaseAmount"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["BaseAmount"]);
                        g.Iva  = rd["IvaAmount"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["IvaAmount"]);
                        g.Req  = rd["ReqAmount"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["ReqAmount"]);
                        g.ReqRate = rd["ReqRate"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ReqRate"]);
                        g.Total = rd["TotalAmount"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["TotalAmount"]);

                        // ✅ 简化发票（Clients 未验证）不计入 REQ：直接把 Total 重算为 Base+Iva
                        if (!includeReq)
                        {
                            // For F2 and for F1 clients without facturaconReq, REQ is zeroed here.
                            // Example: base 100.00, IVA 21.00, REQ 5.20 gives Total 121.00 instead
                            // of 126.20.
                            g.Req = 0m;
                            g.ReqRate = 0m;
                            g.Total = Round2(g.Base + g.Iva);
                        }
                        else
                        {
                            // TotalAmount is rounded from the summed line values, not from the
                            // rounded Base, Iva and Req, so it can differ by 0.01 from their sum.
                            g.Total = Round2(g.Total);
                        }

                        g.Base = Round2(g.Base);
                        g.Iva  = Round2(g.Iva);
                        g.Req  = Round2(g.Req);
                        g.ReqRate = Round2(g.ReqRate);

                        list.Add(g);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// AwayFromZero rounds 2.345 to 2.35, where the default banker's rounding would give 2.34;
        /// SQL ROUND also rounds halves away from zero, so both sides agree.
        /// </summary>
        private static decimal Round2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        // ---------- JSON 构造（保持你原逻辑，只把输入换成 DB 分组） ----------
        private static string BuildSimplifiedJson(
            ShopInfo shop,
            List<TaxGroup> taxGroups)
        {
            // The JSON is assembled by string concatenation; text values go through E for quote
            // and backslash escaping.
            var sb = new StringBuilder();
            sb.Append("{");

            // 发行者
            sb.Append("\"emisor\":{");
            // Emisor nif and codigo carry the shop's VerifactuUser and VerifactuPassword, the same
            // pair used for the Basic auth header.
            sb.Append("\"nif\":\"").Append(E(shop.VerifactuUser)).Append("\",");
            sb.Append("\"codigo\":\"").Append(E(shop.VerifactuPassword)).Append("\"");
            sb.Append("},");

            // 操作类型 + 发票类型
            sb.Append("\"operacion\":\"alta_factura\",");
            sb.Append("\"tipo\":\"F2\",");

            // 税额分组（按 SalesDetail.TaxRate 聚合）
            sb.Append("\"desglose\":[");
            for (int i = 0; i < taxGroups.Count; i++)
            {
                var g = taxGroups[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.Append("\"regimen\":\"01\","); // 一般/标准课税（你原本就是 01）
                sb.Append("\"calificacion\":\"S1\",");
                // 若该分组税率为0，标记为免税并给出免税原因
                if (g.Rate <= 0m)
                    sb.Append("\"causa_exenta\":\"10\",");
                // "0.00" formats with the current culture and the comma is then swapped for a dot,
                // e.g. 1234.5 becomes "1234,50" under es-ES and is sent as 1234.50. No thousands
                // separator is produced by this format.
                sb.Append("\"base\":").Append(g.Base.ToString("0.00").Replace(',', '.')).Append(",");
                sb.Append("\"tipo_iva\":").Append(g.Rate.ToString("0.00").Replace(',', '.')).Append(",");
                sb.Append("\"cuota_iva\":").Append(g.Iva.ToString("0.00").Replace(',', '.')).Append(",");
                sb.Append("\"suma_total\":").Append(g.Total.ToString("0.00").Replace(',', '.'));
                sb.Append("}");
            }
            sb.Append("]");   // 关闭 desglose 数组

            sb.Append("}");   // 关闭根对象
            return sb.ToString();
        }

        /// <summary>
        /// Unlike the F2 body, tipo is nested inside a factura object, and each desglose item
        /// carries total plus optional REQ fields instead of suma_total.
        /// </summary>
        private static string BuildFullJson(
            ShopInfo shop,
            ClientInfo client,
            List<TaxGroup> taxGroups,
            string salesNo)
        {
            var sb = new StringBuilder();
            sb.Append("{");

            // 发行者
            sb.Append("\"emisor\":{");
            sb.Append("\"nif\":\"").Append(E(shop.VerifactuUser)).Append("\",");
            sb.Append("\"codigo\":\"").Append(E(shop.VerifactuPassword)).Append("\"");
            sb.Append("},");

            // 操作类型 + 发票类型（原有）
            sb.Append("\"operacion\":\"alta_factura\",");
            sb.Append("\"factura\":{");
            sb.Append("\"tipo\":\"F1\""); // 完全發票
            sb.Append("},");

            // 聯絡客戶方（接收人）
            // 只要存在 CIF，就输出 destinatario
            if (client != null && !string.IsNullOrWhiteSpace(client.CIF))
            {
                                // The caller builds F1 only when the client CIF is non-blank, so
                                // this block is written for every F1 invoice it produces.
                                sb.Append("\"destinatario\":{");

                var country = (client.CountryID ?? "").Trim();
                // A blank CountryID counts as Spain, so clients with no country get the domestic
                // nif form.
                bool isSpain = string.IsNullOrEmpty(country) || country.Equals("ES", StringComparison.OrdinalIgnoreCase);

                if (!isSpain)
                {
                    // 境外交易：nombre + codigo_pais + 證件（不輸出西班牙 nif）
                    sb.Append("\"nombre\":\"").Append(E(client.Name)).Append("\"");
                    sb.Append(",\"codigo_pais\":\"").Append(E(country)).Append("\"");
                    // Abroad, the CIF is sent as documento with tipo_documento "04" and
                    // codigo_pais set to CountryID.
                    sb.Append(",\"tipo_documento\":\"04\"");
                    sb.Append(",\"documento\":\"").Append(E(client.CIF)).Append("\"");
                }
                else
                {
                    // 國內交易：保持原樣
                    sb.Append("\"nif\":\"").Append(E(client.CIF)).Append("\",");
                    sb.Append("\"nombre\":\"").Append(E(client.Name)).Append("\"");
                }

                sb.Append("},");
            }

            // 稅額分組（按 SalesDetail.TaxRate 聚合）
            sb.Append("\"desglose\":[");
            for (int i = 0; i < taxGroups.Count; i++)
            {
                var g = taxGroups[i];
                if (i > 0) sb.Append(",");

                // ✅ REQ 应以“该税率分组是否含REQ”为准（关键修复点）
                // 你之前用的是 hdr.ReqTotal>0 => 导致 21% 也被当成 REQ 税率 18 发给 VeriFactu
                bool hasReqInThisGroup = (g.ReqRate > 0m) || (g.Req > 0m);

                sb.Append("{");
                // Regimen 18 is chosen per group when that group has a REQ rate or amount.
                // Otherwise it is 01.
                sb.Append("\"regimen\":\"").Append(hasReqInThisGroup ? "18" : "01").Append("\",");
                sb.Append("\"calificacion\":\"S1\",");

                // 拉 VeriFactu：base 必须是「不含 IVA」的表面金额 = 宝宝面板 LineSubtotal 汇总
                decimal baseAmount = g.Base;
                decimal ivaAmount  = g.Iva;
                decimal reqAmount  = g.Req;

                // total = base + cuota_iva
                decimal totalAmount = baseAmount + ivaAmount;

                // total here is base + IVA even when REQ applies; REQ goes only into cuota_re.
                // Example: base 100.00, IVA 21.00, REQ 5.20 sends total 121.00 and cuota_re 5.20.
                sb.Append("\"base\":").Append(baseAmount.ToString("0.00").Replace(',', '.')).Append(",");
                sb.Append("\"total\":").Append(totalAmount.ToString("0.00").Replace(',', '.')).Append(",");
                sb.Append("\"tipo_iva\":").Append(g.Rate.ToString("0.00").Replace(',', '.'));
                sb.Append(",\"cuota_iva\":").Append(ivaAmount.ToString("0.00").Replace(',', '.'));
                // Without this condition a group with no REQ would still get tipo_re and cuota_re.
                if (hasReqInThisGroup)
                {
                    // 按你的需求放宽为“有REQ就输出recargo”
                    sb.Append(",\"tipo_re\":").Append(g.ReqRate.ToString("0.00").Replace(',', '.'));
                    sb.Append(",\"cuota_re\":").Append(reqAmount.ToString("0.00").Replace(',', '.'));
                }
                sb.Append("}");
            }
            sb.Append("]");

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the anula_factura body. It carries no amounts, only the emisor credentials and
        /// the serie, numero and date of the registered invoice.
        /// </summary>
        private static string BuildCancelJson(ShopInfo shop, string serie, int numero, DateTime saleTime)
        {
            var fecha = saleTime.ToString("dd-MM-yyyy");
            return
                "{" +
                "\"emisor\":{" +
                "\"nif\":\"" + E(shop.VerifactuUser) + "\"," +
                "\"codigo\":\"" + E(shop.VerifactuPassword) + "\"" +
                "}," +
                "\"operacion\":\"anula_factura\"," +
                "\"factura\":{" +
                "\"serie\":\"" + E(serie) + "\"," +
                "\"numero\":" + numero.ToString() + "," +
                "\"fecha\":\"" + fecha + "\"" +
                "}" +
                "}";
        }

        private static string E(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only backslashes and double quotes are escaped, backslashes first so the ones added
            // for quotes are not doubled again, e.g. a"b\ becomes a\"b\\.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void UpdateSalesHeaderVerifactu(string connStr, string salesNo, VerifactuFullResult result)
        {
            // Estado, SentJson and RespJson are overwritten outright, so a SKIP or DATA_MISMATCH
            // outcome replaces a previous sent and response JSON with NULL.
            if (result == null || result.VerifactuResult == null) return;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                var cmd = new SqlCommand(@"
UPDATE SalesHeader SET
    VerifactuSerie    = COALESCE(@Serie, VerifactuSerie),
    VerifactuNumero   = COALESCE(@Numero, VerifactuNumero),
    VerifactuQR       = COALESCE(@QR, VerifactuQR),
    VerifactuEstado   = @Estado,
    VerifactuSentJson = @SentJson,
    VerifactuRespJson = @RespJson,
    UpdateTime        = GETDATE()
WHERE SalesNo = @SalesNo;", conn);

                cmd.Parameters.AddWithValue("@SalesNo",    salesNo);
                // Empty values are passed as NULL. For Serie, Numero and QR the COALESCE then keeps
                // the stored value.
                cmd.Parameters.AddWithValue("@Serie",      string.IsNullOrEmpty(result.VerifactuResult.Serie) ? DBNull.Value : (object)result.VerifactuResult.Serie);
                // Numero is null unless a successful response held an integer numero, so failed
                // sends keep the stored number.
                cmd.Parameters.AddWithValue("@Numero",     result.VerifactuResult.Numero.HasValue ? (object)result.VerifactuResult.Numero.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@QR",         string.IsNullOrEmpty(result.VerifactuResult.QR) ? DBNull.Value : (object)result.VerifactuResult.QR);
                cmd.Parameters.AddWithValue("@Estado",     string.IsNullOrEmpty(result.VerifactuResult.Estado) ? DBNull.Value : (object)result.VerifactuResult.Estado);
                cmd.Parameters.AddWithValue("@SentJson",   string.IsNullOrEmpty(result.SentJson) ? DBNull.Value : (object)result.SentJson);
                cmd.Parameters.AddWithValue("@RespJson",   string.IsNullOrEmpty(result.RawResponse) ? DBNull.Value : (object)result.RawResponse);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Estado is OK for a 2xx reply, HTTP_ plus the status code otherwise (e.g. HTTP_401), or
        /// HTTP_EX when the call threw. ErrorMessage is set only in the HTTP_EX case.
        /// </summary>
        private sealed class HttpResult
        {
            public bool   Success;
            public string Estado;
            public string RawResponse;
            public string ErrorMessage;
        }

        /// <summary>
        /// Blocks the calling thread until the response body is read, because both async calls are
        /// waited on with GetAwaiter().GetResult().
        /// </summary>
        private static HttpResult PostJson(ShopInfo shop, string json)
        {
            var result = new HttpResult
            {
                Success = false,
                Estado = "HTTP_ERR",
                RawResponse = null,
                ErrorMessage = null
            };

            try
            {
                using (var handler = new HttpClientHandler())
                using (var client = new HttpClient(handler))
                {
                    // The POST goes to the relative URI "", so the request targets the configured
                    // base address itself.
                    client.BaseAddress = new Uri(ApiUrl);

                    // The Basic header is added only when both user and password are non-blank;
                    // otherwise the request carries credentials only inside the JSON body.
                    if (!string.IsNullOrWhiteSpace(shop.VerifactuUser) && !string.IsNullOrWhiteSpace(shop.VerifactuPassword))
                    {
                        string auth = shop.VerifactuUser + ":" + shop.VerifactuPassword;
                        string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
                    }

                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var resp = client.PostAsync("", content).GetAwaiter().GetResult();

                    string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    result.RawResponse = raw;

                    // A non-2xx reply still returns the response body in RawResponse, but
                    // ErrorMessage stays null.
                    result.Success = resp.IsSuccessStatusCode;
                    result.Estado = resp.IsSuccessStatusCode ? "OK" : ("HTTP_" + ((int)resp.StatusCode).ToString());

                    Log("Verifactu 请求完成: Estado=" + result.Estado + "\r\n请求: " + json + "\r\n响应: " + raw, null);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Timeouts, DNS failures and an invalid ApiUrl all end here, with RawResponse left
                // null.
                result.Success = false;
                result.Estado = "HTTP_EX";
                result.ErrorMessage = ex.Message;
                Log("调用 Verifactu API 失败: " + (ex == null ? null : ex.ToString()), ex);
                return result;
            }
        }

        /// <summary>
        /// Takes the first case-insensitive match of the quoted key anywhere in the text, nested
        /// objects included, and returns the characters up to the next double quote.
        /// </summary>
        private static string ExtractJsonString(string json, string keyWithQuotes)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int pos = json.IndexOf(keyWithQuotes, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) return null;

            // The colon is searched from the key's position, so the value read is the one after
            // the first colon that follows the key.
            pos = json.IndexOf(':', pos);
            if (pos < 0) return null;
            pos++;
            while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
            // Returns null if the value is not a string, e.g. a number or null.
            if (pos >= json.Length || json[pos] != '"') return null;
            pos++;
            int start = pos;
            while (pos < json.Length && json[pos] != '"') pos++;
            // An empty string value "" also yields null, so callers cannot tell it from a missing
            // key.
            if (pos <= start) return null;
            return json.Substring(start, pos - start);
        }

        /// <summary>
        /// Skips whitespace and an opening quote, so both "numero":42 and "numero":"42" give "42".
        /// Only digits and dots are collected, so a leading minus sign yields null.
        /// </summary>
        private static string ExtractJsonNumber(string json, string keyWithQuotes)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int pos = json.IndexOf(keyWithQuotes, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) return null;

            pos = json.IndexOf(':', pos);
            if (pos < 0) return null;
            pos++;
            while (pos < json.Length && (char.IsWhiteSpace(json[pos]) || json[pos] == '"')) pos++;
            // Collection stops at the first character that is neither a digit nor a dot, e.g. 42}
            // gives "42".
            int start = pos;
            while (pos < json.Length && (char.IsDigit(json[pos]) || json[pos] == '.')) pos++;
            if (pos <= start) return null;
            return json.Substring(start, pos - start);
        }

        private static void LogVerifactuDetail(string salesNo, string sentJson, string respJson, bool success, string estado)
        {
        }

        private static void Log(string msg, Exception ex = null)
        {
        }
    }
}
