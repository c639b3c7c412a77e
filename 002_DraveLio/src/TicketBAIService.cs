/*
 * Sends a sale to the TicketBAI service as an invoice registration, or cancels one, using only
 * data read from SQL Server. SendInvoiceWithJson loads the shop settings, sales header, client and
 * detail lines. It checks that the line totals match the stored grand total, builds the request
 * JSON by hand, posts it with PostJsonToUrl and reads the reply with simple string scanning. The
 * resend and cancel entry points also write the outcome back into SalesHeader; plain sends do not.
 * Every path returns a result object instead of throwing, except the argument check in
 * CancelInvoiceBySalesNo.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Stateless apart from the process-wide ServicePointManager settings changed on each HTTP
    /// call. Each helper opens and disposes its own SqlConnection, so no connection is shared
    /// between steps.
    /// </summary>
    public static class TicketBAIService
    {
        /// <summary>
        /// These three URL properties read LocalSettings on every access, so a changed base URL
        /// applies to the next call without a restart. A fixed base address is used when the
        /// setting is absent, and each property appends its own endpoint path.
        /// </summary>
        private static string ApiUrlAltaFactura          => LocalSettings.Get("Fiscal", "TicketBAIApiUrl", "https://api.tbai.eu:5244") + "/factura/alta";
        private static string ApiUrlAnulacionFactura     => LocalSettings.Get("Fiscal", "TicketBAIApiUrl", "https://api.tbai.eu:5244") + "/factura/anulacion";
        private static string ApiUrlVerificacionPresencial => LocalSettings.Get("Fiscal", "TicketBAIApiUrl", "https://api.tbai.eu:5244") + "/verificacion_presencial";

        // =========================
        // ✅ NEW: DB-only API
        // =========================

        /// <summary>
        /// 一键发送（DB-only）：只传入订单号 salesNo。
        ///   - 简化（Factura Simplificada）：detalles 含 IVA
        ///   - 非简化（Factura Completa）：是否含 IVA 由客户 facturaconiva 决定；如需 REQ 则 destinatario 中 re=1
        /// </summary>
        public static TicketBAIFullResult SendInvoiceWithJson(string connStr, string salesNo)
        {
            // Starts as a failed result with Estado "INIT" and Tipo unknown. Every early return
            // below overwrites Estado with a specific code, so callers can tell why nothing was
            // sent.
            var full = new TicketBAIFullResult
            {
                TicketBAIResult = new TicketBAIResult
                {
                    Success = false,
                    Tipo = null,      // ✅允许未知
                    Estado = "INIT"
                },
                SentJson = null,
                RawResponse = null
            };

            // Any exception from the database helpers or JSON building is caught below and turned
            // into an "EXCEPTION" result, so this method does not throw.
            try
            {
                // An empty salesNo returns "ARG_ERR" here, while CancelInvoiceBySalesNo throws
                // ArgumentException for the same input.
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    full.TicketBAIResult.Estado = "ARG_ERR";
                    full.TicketBAIResult.ErrorMessage = "salesNo 不能为空";
                    return full;
                }

                // 1) 店铺设置
                var shop = LoadShopInfo(connStr);
                // A missing ShopInfo row is treated the same as a disabled flag, giving "SKIP"
                // rather than an error.
                if (shop == null || !shop.TicketBAIEnabled)
                {
                    full.TicketBAIResult.Estado = "SKIP";
                    full.TicketBAIResult.ErrorMessage = "TicketBAI 未启用";
                    return full;
                }

                // The user and password are written into the request as the titular nif and
                // codigo, so sending cannot proceed without both.
                if (string.IsNullOrWhiteSpace(shop.TicketBAIUser) || string.IsNullOrWhiteSpace(shop.TicketBAIPassword))
                {
                    full.TicketBAIResult.Estado = "CONFIG_ERR";
                    full.TicketBAIResult.ErrorMessage = "TicketBAI 设置错误";
                    return full;
                }

                // 2) 订单头
                var header = LoadSalesHeader(connStr, salesNo);
                // LoadSalesHeader returns null when no SalesHeader row matches the number.
                if (header == null)
                {
                    full.TicketBAIResult.Estado = "NO_SALES";
                    full.TicketBAIResult.ErrorMessage = "未找到该订单：" + salesNo;
                    return full;
                }

                // 3) 客户
                ClientInfo client = null;
                // A ClientID of zero or below leaves client null, which makes the invoice
                // simplified below.
                if (header.ClientID > 0) client = LoadClient(connStr, header.ClientID);

                // Simplified unless IsTicketBAICompleteClient accepts the client, which needs a
                // non-null client with name, CIF, verified flag, address, postal code, city and
                // province all present.
                bool isSimplified = !IsTicketBAICompleteClient(client);
                // Simplified invoices always carry IVA per line. A complete invoice carries IVA
                // only when the client's facturaconiva is set; otherwise BuildAltaFacturaJson
                // marks every line exempt.
                bool includeIvaMode = isSimplified || client == null || client.FacturaConIva;
                // REQ applies only to complete invoices whose client has facturaconReq set. It
                // changes both the total check below and the re flag in the destinatario block.
                bool includeReq = !isSimplified && client != null && client.FacturaConReq;
                full.TicketBAIResult.Tipo = isSimplified ? "Simplificada" : "Completa";

                // 4) 明细
                var details = LoadDetailsFromDb(connStr, header.SalesID);
                // No lines means nothing can be declared, so the request is never sent.
                if (details.Count == 0)
                {
                    full.TicketBAIResult.Estado = "NO_ITEMS";
                    full.TicketBAIResult.ErrorMessage = "订单明细为空或无法生成 TicketBAI 明细";
                    return full;
                }

                // The expected total is rebuilt from the lines. Each line is rounded to cents
                // before summing, then the sum is rounded again. For example, 3 × 1.3333 gives
                // 4.00 and 1 × 2.50 gives 2.50, so expectedGross is 6.50.
                decimal expectedGross = 0m;
                decimal reqTotal = 0m;
                for (int i = 0; i < details.Count; i++)
                {
                    // UnitPrice is LineTotal/Qty rounded to 4 places in SQL. Qty × UnitPrice can
                    // therefore differ slightly from LineTotal before rounding, and Round2 brings
                    // it back to cents.
                    expectedGross += Round2(details[i].Qty * details[i].UnitPrice);
                    reqTotal += Round2(details[i].ReqAmount);
                }
                expectedGross = Round2(expectedGross);
                reqTotal = Round2(reqTotal);
                // With REQ the expected total adds the REQ sum. For example, 6.50 + 0.26 gives
                // 6.76, which must equal the rounded GrandTotal.
                decimal expectedTotal = includeReq ? Round2(expectedGross + reqTotal) : expectedGross;
                var grand = Round2(header.GrandTotal);
                // A mismatch stops the send before any HTTP call and is returned as
                // "DATA_MISMATCH" with both figures in the message.
                if (grand != expectedTotal)
                {
                    full.TicketBAIResult.Estado = "DATA_MISMATCH";
                    full.TicketBAIResult.ErrorMessage = string.Format(
                        "数据不一致：SalesHeader.GrandTotal={0:0.00}，SalesDetail汇总={1}，Expected={2:0.00}",
                        header.GrandTotal,
                        includeReq
                            ? (expectedGross.ToString("0.00") + "+REQ " + reqTotal.ToString("0.00"))
                            : expectedGross.ToString("0.00"),
                        expectedTotal);
                    LogTicketBAIDetail(salesNo, null, full.TicketBAIResult.ErrorMessage, false, full.TicketBAIResult.Estado);
                    return full;
                }
                // Only when REQ applies, the header's REQtotal must also equal the summed LineaReq
                // values to the cent.
                if (includeReq && Round2(header.ReqTotal) != reqTotal)
                {
                    full.TicketBAIResult.Estado = "DATA_MISMATCH";
                    full.TicketBAIResult.ErrorMessage = string.Format(
                        "REQ 不一致：SalesHeader.REQtotal={0:0.00}，SalesDetail.LineaReq汇总={1:0.00}",
                        header.ReqTotal, reqTotal);
                    LogTicketBAIDetail(salesNo, null, full.TicketBAIResult.ErrorMessage, false, full.TicketBAIResult.Estado);
                    return full;
                }

                // 5) 构造 JSON
                // - 简化单：detalles 含 iva
                // - 非简化单：按客户设置含/不含 IVA；有 REQ 则 re=1
                string json = BuildAltaFacturaJson(shop, client, details, isSimplified, includeIvaMode, includeReq);
                // Kept before posting so that the exception handler can still log the JSON if the
                // HTTP step throws.
                full.SentJson = json;

                // 6) 发送（DB-only）
                var http = PostJson(shop, json);

                // When the server gave no body, as with a network exception or an empty reply, a
                // small JSON with estado and error is put in its place. RawResponse is then never
                // empty for later storage.
                string raw = !string.IsNullOrWhiteSpace(http.RawResponse)
                    ? http.RawResponse
                    : BuildErrorJson(http.Estado, http.ErrorMessage);

                full.RawResponse = raw;
                full.TicketBAIResult.RawResponse = raw;

                // These HTTP-level values are the final result for failed calls. On success they
                // are refined from the reply body below.
                full.TicketBAIResult.Estado = http.Estado;
                full.TicketBAIResult.Success = http.Success;
                full.TicketBAIResult.ErrorMessage = http.ErrorMessage;

                // Reply fields are read only from a 2xx reply. Error bodies leave Serie, Numero,
                // QR and the totals unset.
                if (http.Success && !string.IsNullOrEmpty(raw))
                {
                    string json2 = raw;

                    // Fields missing from the reply keep their earlier value: Tipo keeps the
                    // locally chosen type, and Estado keeps the HTTP-level Estado.
                    full.TicketBAIResult.Tipo   = ExtractJsonString(json2, "\"tipo\"")   ?? full.TicketBAIResult.Tipo;
                    full.TicketBAIResult.Estado = ExtractJsonString(json2, "\"estado\"") ?? http.Estado;

                    full.TicketBAIResult.Serie  = ExtractJsonString(json2, "\"serie\"");
                    full.TicketBAIResult.TBAI   = ExtractJsonString(json2, "\"tbai\"");
                    full.TicketBAIResult.Fecha  = ExtractJsonString(json2, "\"fecha\"");
                    full.TicketBAIResult.Hora   = ExtractJsonString(json2, "\"hora\"");

                    // ExtractJsonString returns the raw text between quotes without decoding
                    // escapes, so the escaped slashes of the JSON reply are turned back into plain
                    // slashes here.
                    var qr = ExtractJsonString(json2, "\"qr\"");
                    if (!string.IsNullOrEmpty(qr))
                    {
                        qr = qr.Replace("\\/", "/"); // ✅ 还原 URL
                    }
                    full.TicketBAIResult.QR = qr;

                    int numero;
                    // ExtractJsonNumber returns null when the key is absent. TryParse then fails
                    // and the nullable field stays unset, which UpdateSalesHeaderTicketBAI later
                    // stores as "keep the old value".
                    if (int.TryParse(ExtractJsonNumber(json2, "\"numero\""), NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
                        full.TicketBAIResult.Numero = numero;

                    decimal tot;
                    if (decimal.TryParse(ExtractJsonNumber(json2, "\"total\""), NumberStyles.Number, CultureInfo.InvariantCulture, out tot))
                        full.TicketBAIResult.Total = tot;

                    decimal totFinal;
                    if (decimal.TryParse(ExtractJsonNumber(json2, "\"total_final\""), NumberStyles.Number, CultureInfo.InvariantCulture, out totFinal))
                        full.TicketBAIResult.TotalFinal = totFinal;

                    // A 2xx reply is counted as success only when its estado is "Grabada" or "OK".
                    // Any other estado in a 2xx body leaves Success false.
                    full.TicketBAIResult.Success = string.Equals(full.TicketBAIResult.Estado, "Grabada", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(full.TicketBAIResult.Estado, "OK", StringComparison.OrdinalIgnoreCase); // PostJson's Estado for a reply without one
                }

                // This runs for both successful and failed HTTP calls. Only the early validation
                // returns and the exception path log separately.
                LogTicketBAIDetail(salesNo, json, http.RawResponse, full.TicketBAIResult.Success, full.TicketBAIResult.Estado);
                return full;
            }
            catch (Exception ex)
            {
                // SentJson stays set if the failure happened after JSON was built, so the caller
                // can still see what was being sent.
                full.TicketBAIResult.Success = false;
                full.TicketBAIResult.Estado = "EXCEPTION";
                full.TicketBAIResult.ErrorMessage = ex.Message;

                LogTicketBAIDetail(salesNo, full.SentJson, ex.ToString(), false, "EXCEPTION");
                Log("SendInvoiceWithJson(DB-only) 异常: " + ex, ex);
                return full;
            }
        }

        /// <summary>
        /// 兼容旧调用：仍传 5 参，但内部已改为 DB-only 流程。
        /// </summary>
        public static TicketBAIFullResult SendInvoiceWithJson(
            string connStr,
            DataGridView dgvCart,
            int clientId,
            string salesNo,
            DateTime docDate)
        {
            // Delegates to the salesNo-only overload, so the sale is always read back from the
            // database rather than from the caller's values.
            return SendInvoiceWithJson(connStr, salesNo);
        }

        /// <summary>
        /// 旧接口：只返回简要结果（保持你现有调用不改）
        /// </summary>
        public static TicketBAIResult SendInvoice(
            string connStr,
            DataGridView dgvCart,
            int clientId,
            string salesNo,
            DateTime docDate)
        {
            // Same flow as the full overload, returning only the summary part.
            var full = SendInvoiceWithJson(connStr, salesNo);
            return full.TicketBAIResult;
        }

        /// <summary>
        /// 手动重发只需要 connStr + salesNo（DB-only）
        /// </summary>
        public static TicketBAIFullResult ResendInvoiceBySalesNo(string connStr, string salesNo)
        {
            // The result is written back into SalesHeader only on this resend path. A failure in
            // that write is swallowed, and the in-memory result is still returned.
            var full = SendInvoiceWithJson(connStr, salesNo);

            // 重发时更新一次 header 状态
            try { UpdateSalesHeaderTicketBAI(connStr, salesNo, full); } catch { }

            return full;
        }

        /// <summary>
        /// Annulación de factura TicketBAI.
        /// Utiliza serie, número y fecha almacenados en SalesHeader.
        /// </summary>
        public static TicketBAIResult CancelInvoiceBySalesNo(string connStr, string salesNo)
        {
            // Unlike the send path, this check throws before the try block instead of returning a
            // result.
            if (string.IsNullOrWhiteSpace(salesNo))
                throw new ArgumentException("salesNo 不能为空", "salesNo");

            var result = new TicketBAIResult
            {
                Success = false,
                Estado = "INIT"
            };

            try
            {
                var shop = LoadShopInfo(connStr);
                if (shop == null || !shop.TicketBAIEnabled)
                {
                    return new TicketBAIResult { Success = false, Estado = "SKIP", ErrorMessage = "TicketBAI 未启用" };
                }
                if (string.IsNullOrWhiteSpace(shop.TicketBAIUser) || string.IsNullOrWhiteSpace(shop.TicketBAIPassword))
                {
                    return new TicketBAIResult { Success = false, Estado = "CONFIG_ERR", ErrorMessage = "TicketBAI 设置错误" };
                }

                // These defaults mean "not registered". The check after the query rejects them, so
                // a sale that was never registered cannot be cancelled.
                string serie = "";
                int numero = 0;
                string fecha = "";

                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    var cmd = new SqlCommand(@"
SELECT TOP 1
    ISNULL(TicketBAISerie,''),
    ISNULL(TicketBAINumero,0),
    ISNULL(TicketBAIFecha,''),
    SalesDateTime
FROM SalesHeader
WHERE SalesNo=@SalesNo;", conn);
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read())
                            throw new Exception("未找到该订单：" + salesNo);

                        // ISNULL in the query already replaces NULL with empty values. The
                        // IsDBNull checks are a second guard for the same case.
                        serie = r.IsDBNull(0) ? "" : (r.GetString(0) ?? "").Trim();
                        numero = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                        fecha = r.IsDBNull(2) ? "" : (r.GetString(2) ?? "").Trim();

                        // Si no hay fecha almacenada, usar la fecha de la venta
                        if (string.IsNullOrWhiteSpace(fecha))
                        {
                            // The fallback date uses the sale time formatted day-month-year, for
                            // example 05-03-2024. When SalesDateTime is NULL, the current time is
                            // used instead.
                            var sdt = r.IsDBNull(3) ? DateTime.Now : Convert.ToDateTime(r.GetValue(3));
                            fecha = sdt.ToString("dd-MM-yyyy");
                        }
                    }
                }

                // A missing serie, a numero of zero or below, or an empty fecha throws. The catch
                // below records this as "EXCEPTION" in SalesHeader.
                if (string.IsNullOrWhiteSpace(serie) || numero <= 0 || string.IsNullOrWhiteSpace(fecha))
                    throw new Exception("TicketBAI 发票缺少 serie/numero/fecha，无法注销。");

                string json = BuildCancelJson(shop, serie, numero, fecha);

                // Posts to the cancellation endpoint. Unlike the send path, Success here is taken
                // straight from the HTTP status, with no check on the reply's estado.
                var http = PostJsonToUrl(ApiUrlAnulacionFactura, json);

                // Same substitution as in the send path, so TicketBAIRespJson always receives some
                // JSON.
                result.RawResponse = !string.IsNullOrWhiteSpace(http.RawResponse)
                    ? http.RawResponse
                    : BuildErrorJson(http.Estado, http.ErrorMessage);

                result.Estado  = http.Estado;
                result.ErrorMessage = http.ErrorMessage;
                result.Success = http.Success;
                result.Serie   = serie;
                result.Numero  = numero;
                result.Fecha   = fecha;

                // Persistir respuesta en SalesHeader
                try
                {
                    // Only the status, the sent JSON and the reply are stored. The registration
                    // fields Serie, Numero and QR keep their values after a cancel.
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        var cmd = new SqlCommand(@"
UPDATE SalesHeader
SET TicketBAIEstado   = @Estado,
    TicketBAISentJson = @SentJson,
    TicketBAIRespJson = @RespJson,
    UpdateTime        = GETDATE()
WHERE SalesNo=@SalesNo;", conn);

                        cmd.Parameters.AddWithValue("@SalesNo",  salesNo);
                        cmd.Parameters.AddWithValue("@Estado",   result.Estado ?? "");
                        cmd.Parameters.AddWithValue("@SentJson", json ?? "");
                        cmd.Parameters.AddWithValue("@RespJson", result.RawResponse ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // El campo /resposta en BD no se pudo actualizar, pero el resultado
                    // sigue devuelto en memoria a quien llama.
                }

                LogTicketBAIDetail(salesNo, json, result.RawResponse, result.Success, result.Estado);

                return result;
            }
            catch (Exception ex)
            {
                // RawResponse here is built from the full exception text, not only the message, so
                // the stored reply keeps the stack trace.
                result.Success = false;
                result.Estado  = "EXCEPTION";
                result.ErrorMessage = ex.Message;
                result.RawResponse  = BuildErrorJson(result.Estado, ex.ToString());

                // Persistir excepción en BD
                try
                {
                    // This update leaves TicketBAISentJson untouched, so the JSON of the last
                    // successful write stays stored after a failed cancel.
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        var cmd = new SqlCommand(@"
UPDATE SalesHeader
SET TicketBAIEstado = @Estado,
    TicketBAIRespJson = @RespJson,
    UpdateTime        = GETDATE()
WHERE SalesNo=@SalesNo;", conn);

                        cmd.Parameters.AddWithValue("@SalesNo",  salesNo);
                        cmd.Parameters.AddWithValue("@Estado",   result.Estado);
                        cmd.Parameters.AddWithValue("@RespJson", result.RawResponse ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }

                LogTicketBAIDetail(salesNo, null, ex.ToString(), false, "EXCEPTION");
                Log("CancelInvoiceBySalesNo 异常: " + ex, ex);

                return result;
            }
        }

        // =========================
        // ✅ Helpers (DB-only)
        // =========================

        private class ShopInfo
        {
            /// <summary>
            /// Read from the first ShopInfo row by ShopID.
            /// </summary>
            public string StoreName;
            public string CIF;
            public bool TicketBAIEnabled;
            /// <summary>
            /// Sent as the titular nif in every request body.
            /// </summary>
            public string TicketBAIUser;
            /// <summary>
            /// Sent as the titular codigo in every request body; an empty value stops both send and
            /// cancel with "CONFIG_ERR".
            /// </summary>
            public string TicketBAIPassword;
        }

        /// <summary>
        /// Client data used both to decide between simplified and complete invoices and to fill the
        /// destinatario block.
        /// </summary>
        private class ClientInfo
        {
            public int ClientID;
            public string Name;
            public string CIF;
            public string Address;
            public string PostalCode;
            public string City;
            public string Province;
            /// <summary>
            /// Either the CountryID column or, when that is empty, a two-letter Pais value. An
            /// empty value is treated as domestic when building the JSON.
            /// </summary>
            public string CountryID;
            /// <summary>
            /// Defaults to true when the column is NULL, because the query applies ISNULL(...,1).
            /// </summary>
            public bool FacturaConIva;
            /// <summary>
            /// Defaults to false when the column is NULL, because the query applies ISNULL(...,0).
            /// </summary>
            public bool FacturaConReq;
            /// <summary>
            /// Filled from whichever verified column DetectVerifiedColumn finds. It is false when
            /// none exists, which makes every invoice simplified.
            /// </summary>
            public bool Verifactuverificado;
        }

        /// <summary>
        /// Header values used for the total check; SalesID links to the detail rows.
        /// </summary>
        private class SalesHeaderInfo
        {
            public int SalesID;
            public int ClientID;
            public decimal GrandTotal;
            /// <summary>
            /// Compared against the summed LineaReq only when REQ applies.
            /// </summary>
            public decimal ReqTotal;          // ✅ 用于对账 REQ 汇总
            public DateTime SalesDateTime;
        }

        /// <summary>
        /// One invoice line as read from SalesDetail, with NULL columns already turned into empty
        /// text or zero.
        /// </summary>
        private class DetailItem
        {
            public string Name;
            public decimal Qty;
            public decimal UnitPrice;
            public decimal TaxRate;   // ✅IVA
            public decimal ReqRate;   // ✅REQ 比例（SalesDetail.ReqRate）
            public decimal ReqAmount; // ✅REQ 金额（SalesDetail.LineaReq）
        }

        /// <summary>
        /// Returns null when ShopInfo has no rows. A NULL TicketBAIEnabled counts as disabled, and
        /// NULL text columns become empty strings.
        /// </summary>
        private static ShopInfo LoadShopInfo(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                var cmd = new SqlCommand(@"
SELECT TOP 1 StoreName, CIF,
       TicketBAIEnabled, TicketBAIUser, TicketBAIPassword
FROM ShopInfo
ORDER BY ShopID;", conn);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    return new ShopInfo
                    {
                        StoreName         = r["StoreName"]?.ToString() ?? "",
                        CIF               = r["CIF"]?.ToString() ?? "",
                        TicketBAIEnabled  = r["TicketBAIEnabled"] != DBNull.Value && Convert.ToBoolean(r["TicketBAIEnabled"]),
                        TicketBAIUser     = r["TicketBAIUser"]?.ToString() ?? "",
                        TicketBAIPassword = r["TicketBAIPassword"]?.ToString() ?? ""
                    };
                }
            }
        }

        /// <summary>
        /// Returns null when no row matches. NULL numeric columns become zero and a NULL
        /// SalesDateTime becomes the current time.
        /// </summary>
        private static SalesHeaderInfo LoadSalesHeader(string connStr, string salesNo)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                var cmd = new SqlCommand(@"
SELECT TOP 1 SalesID, ClientID, GrandTotal, ISNULL(REQtotal,0) AS REQtotal, SalesDateTime
FROM SalesHeader
WHERE SalesNo=@SalesNo;", conn);

                cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    return new SalesHeaderInfo
                    {
                        SalesID       = r["SalesID"] == DBNull.Value ? 0 : Convert.ToInt32(r["SalesID"]),
                        ClientID      = r["ClientID"] == DBNull.Value ? 0 : Convert.ToInt32(r["ClientID"]),
                        GrandTotal    = r["GrandTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["GrandTotal"]),
                        ReqTotal      = r["REQtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["REQtotal"]),
                        SalesDateTime = r["SalesDateTime"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["SalesDateTime"])
                    };
                }
            }
        }

        /// <summary>
        /// Returns null when the client id has no row. The calling code then treats the sale as a
        /// simplified invoice.
        /// </summary>
        private static ClientInfo LoadClient(string connStr, int clientId)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();

                // ✅ 兼容多种“已验证”列名拼写
                string verifiedCol = DetectVerifiedColumn(conn);

                // The verified column name is pasted into the SQL text in brackets.
                // DetectVerifiedColumn can only return one of three fixed names, and when none
                // exists a constant false is selected instead.
                var cmd = new SqlCommand(@"
SELECT TOP 1 ClientID,
       ISNULL(NombreES,'')      AS NombreES,
       ISNULL(CIF,'')           AS CIF,
       ISNULL(Domicilio,'')     AS Domicilio,
       ISNULL(CodigoPostal,'')  AS CodigoPostal,
       ISNULL(Poblacion,'')     AS Poblacion,
       ISNULL(Provincia,'')     AS Provincia,
       ISNULL(Pais,'')          AS Pais,
       ISNULL(CountryID,'')     AS CountryID,
       ISNULL(facturaconiva,1)  AS facturaconiva,
       ISNULL(facturaconReq,0)  AS facturaconReq" + (string.IsNullOrEmpty(verifiedCol) ? ", CAST(0 AS bit) AS Verificado " : ", ISNULL([" + verifiedCol + "],0) AS Verificado ") + @"
FROM Clients
WHERE ClientID=@ClientID;", conn);

                cmd.Parameters.AddWithValue("@ClientID", clientId);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    var countryID = (r["CountryID"]?.ToString() ?? "").Trim();
                    var pais      = (r["Pais"]?.ToString() ?? "").Trim();

                    // For example, CountryID empty with Pais "FR" gives "FR". A longer Pais value
                    // such as a full country name is ignored and CountryID stays empty.
                    if (string.IsNullOrWhiteSpace(countryID))
                    {
                        if (pais.Length == 2) countryID = pais;
                    }

                    return new ClientInfo
                    {
                        ClientID          = r["ClientID"] == DBNull.Value ? 0 : Convert.ToInt32(r["ClientID"]),
                        Name              = r["NombreES"]?.ToString() ?? "",
                        CIF               = r["CIF"]?.ToString() ?? "",
                        Address           = r["Domicilio"]?.ToString() ?? "",
                        PostalCode        = r["CodigoPostal"]?.ToString() ?? "",
                        City              = r["Poblacion"]?.ToString() ?? "",
                        Province          = r["Provincia"]?.ToString() ?? "",
                        CountryID         = countryID,
                        FacturaConIva     = r["facturaconiva"] == DBNull.Value || Convert.ToInt32(r["facturaconiva"]) == 1,
                        FacturaConReq     = r["facturaconReq"] != DBNull.Value && Convert.ToInt32(r["facturaconReq"]) == 1,
                        Verifactuverificado= ParseBoolish(r["Verificado"])
                    };
                }
            }
        }

        /// <summary>
        /// Returns the first of the three accepted column spellings that exists in the Clients
        /// table, in the order listed in the CASE, or null when none exists.
        /// </summary>
        private static string DetectVerifiedColumn(SqlConnection conn)
        {
            // 兼容：Verifatuverificado / Verifactuverificado / VerifactuVerificado
            using (var cmd = new SqlCommand(@"
SELECT TOP 1 COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME='Clients'
  AND COLUMN_NAME IN ('Verifatuverificado','Verifactuverificado','VerifactuVerificado')
ORDER BY CASE COLUMN_NAME
    WHEN 'Verifatuverificado' THEN 1
    WHEN 'Verifactuverificado' THEN 2
    WHEN 'VerifactuVerificado' THEN 3
    ELSE 99 END;", conn))
            {
                object o = cmd.ExecuteScalar();
                // ExecuteScalar returns null when the query finds no matching column.
                if (o == null || o == DBNull.Value) return null;
                return o.ToString();
            }
        }

        /// <summary>
        /// Reads a bit, number or text flag as a boolean; NULL gives false.
        /// </summary>
        private static bool ParseBoolish(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            // Convert.ToBoolean handles bit, numeric and "True"/"False" values. Text such as "1"
            // or "yes" makes it throw, and the fallback below accepts those instead.
            try { return Convert.ToBoolean(v); } catch { }
            var s = (v.ToString() ?? "").Trim().ToLowerInvariant();
            if (s == "1" || s == "true" || s == "yes") return true;
            return false;
        }

        /// <summary>
        /// All checks must pass for a complete invoice. Any blank field, an unverified flag or a
        /// null client falls back to simplified.
        /// </summary>
        private static bool IsTicketBAICompleteClient(ClientInfo client)
        {
            if (client == null) return false;
            if (string.IsNullOrWhiteSpace(client.Name)) return false;
            if (string.IsNullOrWhiteSpace(client.CIF)) return false;
            if (!client.Verifactuverificado) return false;
            if (string.IsNullOrWhiteSpace(client.Address)) return false;
            if (string.IsNullOrWhiteSpace(client.PostalCode)) return false;
            if (string.IsNullOrWhiteSpace(client.City)) return false;
            if (string.IsNullOrWhiteSpace(client.Province)) return false;
            return true;
        }

        /// <summary>
        /// ✅ 从 SalesDetail 生成 detalles
        ///
        /// 字段映射：
        ///   UnitPrice  = LineTotal / Qty  （保留 4 位小数）
        ///   TaxRate    = SalesDetail.TaxRate（IVA 税率）
        ///   ReqRate    = SalesDetail.ReqRate（REQ 比例）
        ///   ReqAmount  = SalesDetail.LineaReq（该行的 REQ 金额）
        /// </summary>
        private static System.Collections.Generic.List<DetailItem> LoadDetailsFromDb(string connStr, int salesId)
        {
            // Lines come back ordered by OrderNo then ProductID, and that order is kept in the
            // detalles array.
            var list = new System.Collections.Generic.List<DetailItem>();

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // A line with Qty 0 or NULL gets UnitPrice 0 instead of a division error. For
                // example, LineTotal 10.00 with Qty 3 gives 3.3333.
                var cmd = new SqlCommand(@"
SELECT
    ISNULL(ProductName,'') AS ProductName,
    CAST(ISNULL(Qty,0) AS decimal(18,4)) AS Qty,
    CAST(CASE WHEN ISNULL(Qty,0)=0 THEN 0 ELSE ROUND(ISNULL(LineTotal,0) / NULLIF(ISNULL(Qty,0),0), 4) END AS decimal(18,4)) AS UnitPrice,
    CAST(ISNULL(TaxRate,0) AS decimal(9,2)) AS TaxRate,
    CAST(ISNULL(ReqRate,0) AS decimal(9,4)) AS ReqRate,
    CAST(ISNULL(LineaReq,0) AS decimal(18,4)) AS LineaReq
FROM SalesDetail
WHERE SalesID=@SalesID
ORDER BY OrderNo, ProductID;", conn);

                cmd.Parameters.AddWithValue("@SalesID", salesId);

                using (var r = cmd.ExecuteReader())
                {
                    // Every row becomes a line, including zero-quantity rows. Only a sale with no
                    // rows at all is rejected by the caller.
                    while (r.Read())
                    {
                        list.Add(new DetailItem
                        {
                            Name      = r["ProductName"]?.ToString() ?? "",
                            Qty       = r["Qty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Qty"]),
                            UnitPrice = r["UnitPrice"] == DBNull.Value ? 0m : Convert.ToDecimal(r["UnitPrice"]),
                            TaxRate   = r["TaxRate"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TaxRate"]),
                            ReqRate   = r["ReqRate"] == DBNull.Value ? 0m : Convert.ToDecimal(r["ReqRate"]),
                            ReqAmount = r["LineaReq"] == DBNull.Value ? 0m : Convert.ToDecimal(r["LineaReq"])
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// 构造 alta JSON
        ///
        /// 规则：
        ///   - includeIva == true  → 根部 detalles_con_iva=1，每条 detalle 带 iva
        ///   - includeIva == false → 每条 detalle 标记 exenta（外国客户 E2 + Entrega，否则 E6）
        ///   - 非简化单写 destinatario；带 REQ 时写 re=1
        /// </summary>
        private static string BuildAltaFacturaJson(
            ShopInfo shop,
            ClientInfo client,
            System.Collections.Generic.List<DetailItem> details,
            bool isSimplified,
            bool includeIva,
            bool includeReq)
        {
            var sb = new StringBuilder();

            sb.Append("{");
            sb.Append("\"titular\":{");
            // The JSON is assembled by string concatenation. Every text value passes through E so
            // that quotes and backslashes in names or addresses do not break the structure.
            sb.Append("\"nif\":\"").Append(E(shop.TicketBAIUser)).Append("\",");
            sb.Append("\"codigo\":\"").Append(E(shop.TicketBAIPassword)).Append("\"");
            sb.Append("},");

            // destinatario（仅非简化单）
            if (!isSimplified && client != null)
            {
                sb.Append("\"destinatario\":{");
                sb.Append("\"nombre\":\"").Append(E(client.Name)).Append("\"");

                // A client is foreign when CountryID is present and not "ES", compared
                // case-insensitively. An empty CountryID counts as domestic.
                var countryID = (client.CountryID ?? "").Trim();
                bool isForeign = !string.IsNullOrEmpty(countryID) && !countryID.Equals("ES", StringComparison.OrdinalIgnoreCase);

                if (isForeign)
                {
                    if (!string.IsNullOrWhiteSpace(client.CIF))
                        sb.Append(",\"documento_extranjero\":\"").Append(E(client.CIF)).Append("\"");

                    // Foreign clients send the CIF as documento_extranjero together with this
                    // fixed document type code and their country code. Domestic clients send it as
                    // nif instead.
                    sb.Append(",\"tipo_documento_extranjero\":\"04\"");
                    sb.Append(",\"codigo_pais_extranjero\":\"").Append(E(countryID)).Append("\"");
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(client.CIF))
                        sb.Append(",\"nif\":\"").Append(E(client.CIF)).Append("\"");
                }

                if (!string.IsNullOrWhiteSpace(client.Address))
                    sb.Append(",\"domicilio\":\"").Append(E(client.Address)).Append("\"");
                if (!string.IsNullOrWhiteSpace(client.PostalCode))
                    sb.Append(",\"codigo_postal\":\"").Append(E(client.PostalCode)).Append("\"");
                if (!string.IsNullOrWhiteSpace(client.City))
                    sb.Append(",\"localidad\":\"").Append(E(client.City)).Append("\"");
                if (!string.IsNullOrWhiteSpace(client.Province))
                    sb.Append(",\"provincia\":\"").Append(E(client.Province)).Append("\"");

                // The REQ flag goes inside destinatario, so it only appears on complete invoices,
                // which matches how includeReq is computed by the caller.
                if (includeReq)
                    sb.Append(",\"re\":1");

                sb.Append("},");
            }

            // factura
            sb.Append("\"factura\":{");
            // This must match the Tipo set by the caller, because both come from the same
            // isSimplified value.
            sb.Append("\"tipo\":\"").Append(isSimplified ? "Simplificada" : "Completa").Append("\"");

            // ✅关键：发票需要带 IVA 时，根部写 detalles_con_iva=1
            if (includeIva)
                sb.Append(",\"detalles_con_iva\":1");

            sb.Append("},");

            // Recomputed outside the destinatario block because the exempt-line branch needs it
            // for every line.
            var clientCountry = client == null ? "" : (client.CountryID ?? "").Trim();
            bool isForeignClient = !string.IsNullOrEmpty(clientCountry) && !clientCountry.Equals("ES", StringComparison.OrdinalIgnoreCase);

            // detalles
            sb.Append("\"detalles\":[");
            for (int i = 0; i < details.Count; i++)
            {
                var d = details[i];
                if (i > 0) sb.Append(",");

                sb.Append("{");
                sb.Append("\"nombre\":\"").Append(E(d.Name)).Append("\",");
                // ToString without a culture follows the current culture, which may use a comma as
                // the decimal separator. The Replace forces a dot for JSON. The price is cut to 2
                // places here, so 3.3333 is sent as 3.33.
                sb.Append("\"precio_unidad\":").Append(d.UnitPrice.ToString("0.00").Replace(',', '.')).Append(",");
                // Quantities keep up to 4 decimals without trailing zeros, so 1.5000 is sent as
                // 1.5 and 3.0000 as 3.
                sb.Append("\"cantidad\":").Append(d.Qty.ToString("0.####").Replace(',', '.'));

                // With IVA, each line carries its own rate, so 21.00 is sent as 21 and 5.50 as
                // 5.5. Without IVA, every line gets the exempt fields instead, and the cause code
                // depends on whether the client is foreign.
                if (includeIva)
                {
                    // 每条 detalle 带 iva（取该行税率）
                    sb.Append(",\"iva\":").Append(d.TaxRate.ToString("0.##").Replace(',', '.'));
                }
                else
                {
                    // 严格免税 / Entrega de bienes 非 IVA 出口
                    if (isForeignClient)
                    {
                        sb.Append(",\"exenta\":1");
                        sb.Append(",\"causa_exenta\":\"E2\"");
                        sb.Append(",\"tipo_operacion_extranjero\":\"Entrega\"");
                    }
                    else
                    {
                        sb.Append(",\"exenta\":1");
                        sb.Append(",\"causa_exenta\":\"E6\"");
                    }
                }
                sb.Append("}");
            }
            sb.Append("]");

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Identifies the invoice to cancel only by serie, numero and fecha, with the same titular
        /// credentials as the registration request.
        /// </summary>
        private static string BuildCancelJson(ShopInfo shop, string serie, int numero, string fecha)
        {
            return
                "{" +
                "\"titular\":{" +
                    "\"nif\":\"" + E(shop.TicketBAIUser) + "\"," +
                    "\"codigo\":\"" + E(shop.TicketBAIPassword) + "\"" +
                "}," +
                "\"factura\":{" +
                    "\"serie\":\"" + E(serie) + "\"," +
                    "\"numero\":" + numero.ToString() + "," +
                    "\"fecha\":\"" + E(fecha) + "\"" +
                "}" +
                "}";
        }

        // ✅ DB-only 闭环：把返回结果写回 SalesHeader（供主界面/详情显示）
        private static void UpdateSalesHeaderTicketBAI(string connStr, string salesNo, TicketBAIFullResult result)
        {
            // A null result or a null summary means nothing is written.
            if (result == null || result.TicketBAIResult == null) return;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // Tipo, Estado, SentJson and RespJson are assigned without COALESCE, so a NULL
                // parameter clears the stored value instead of keeping it.
                var cmd = new SqlCommand(@"
UPDATE SalesHeader SET
    TicketBAISerie      = COALESCE(@Serie, TicketBAISerie),
    TicketBAINumero     = COALESCE(@Numero, TicketBAINumero),
    TicketBAIQR         = COALESCE(@QR, TicketBAIQR),
    TicketBAITBAI       = COALESCE(@TBAI, TicketBAITBAI),
    TicketBAITipo       = @Tipo,
    TicketBAIEstado     = @Estado,
    TicketBAIFecha      = COALESCE(@Fecha, TicketBAIFecha),
    TicketBAIHora       = COALESCE(@Hora, TicketBAIHora),
    TicketBAITotal      = COALESCE(@Total, TicketBAITotal),
    TicketBAITotalFinal = COALESCE(@TotalFinal, TicketBAITotalFinal),
    TicketBAISentJson   = @SentJson,
    TicketBAIRespJson   = @RespJson,
    UpdateTime          = GETDATE()
WHERE SalesNo = @SalesNo;", conn);

                cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                // Empty or missing values are passed as NULL. For the registration fields NULL keeps
                // the stored value, so a resend that fails leaves stored serie, number, QR and totals.
                cmd.Parameters.AddWithValue("@Serie", string.IsNullOrEmpty(result.TicketBAIResult.Serie) ? (object)DBNull.Value : (object)result.TicketBAIResult.Serie);
                cmd.Parameters.AddWithValue("@Numero", result.TicketBAIResult.Numero.HasValue ? (object)result.TicketBAIResult.Numero.Value : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@QR", string.IsNullOrEmpty(result.TicketBAIResult.QR) ? (object)DBNull.Value : (object)result.TicketBAIResult.QR);
                cmd.Parameters.AddWithValue("@TBAI", string.IsNullOrEmpty(result.TicketBAIResult.TBAI) ? (object)DBNull.Value : (object)result.TicketBAIResult.TBAI);
                cmd.Parameters.AddWithValue("@Tipo", string.IsNullOrEmpty(result.TicketBAIResult.Tipo) ? (object)DBNull.Value : (object)result.TicketBAIResult.Tipo);
                cmd.Parameters.AddWithValue("@Estado", string.IsNullOrEmpty(result.TicketBAIResult.Estado) ? (object)DBNull.Value : (object)result.TicketBAIResult.Estado);
                cmd.Parameters.AddWithValue("@Fecha", string.IsNullOrEmpty(result.TicketBAIResult.Fecha) ? (object)DBNull.Value : (object)result.TicketBAIResult.Fecha);
                cmd.Parameters.AddWithValue("@Hora", string.IsNullOrEmpty(result.TicketBAIResult.Hora) ? (object)DBNull.Value : (object)result.TicketBAIResult.Hora);
                cmd.Parameters.AddWithValue("@Total", result.TicketBAIResult.Total.HasValue ? (object)result.TicketBAIResult.Total.Value : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TotalFinal", result.TicketBAIResult.TotalFinal.HasValue ? (object)result.TicketBAIResult.TotalFinal.Value : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@SentJson", string.IsNullOrEmpty(result.SentJson) ? (object)DBNull.Value : (object)result.SentJson);
                cmd.Parameters.AddWithValue("@RespJson", string.IsNullOrEmpty(result.RawResponse) ? (object)DBNull.Value : (object)result.RawResponse);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Outcome of one HTTP call before the reply body is interpreted by the caller.
        /// </summary>
        private class HttpResult
        {
            public bool Success;
            public string Estado;
            public string RawResponse;
            public string ErrorMessage;
        }

        /// <summary>
        /// The shop argument is not used in the request; the registration URL comes from settings.
        /// </summary>
        private static HttpResult PostJson(ShopInfo shop, string json)
        {
            return PostJsonToUrl(ApiUrlAltaFactura, json);
        }

        /// <summary>
        /// Never throws. Configuration problems return "CONFIG_ERR", non-2xx statuses return
        /// "HTTP_" plus the code, and exceptions, including the 40-second timeout, return
        /// "HTTP_EX".
        /// </summary>
        private static HttpResult PostJsonToUrl(string url, string json)
        {
            // The starting state is a failure, so any path that does not reach a response keeps
            // Success false.
            var res = new HttpResult { Success = false, Estado = "HTTP_ERR", RawResponse = null, ErrorMessage = null };

            try
            {
                // Only a check that the URL starts with "http". A malformed URL past this point
                // surfaces as an "HTTP_EX" exception.
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    res.Estado = "CONFIG_ERR";
                    res.ErrorMessage = "TicketBAI URL 未配置";
                    return res;
                }

                // ✅新版：禁用 Expect: 100-continue（避免 .NET 默认副作用）
                ServicePointManager.Expect100Continue = false;
                // This changes the protocol setting for the whole process. Any exception from the
                // assignment is swallowed so the request still goes out with the existing setting.
                try
                {
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls |
                        SecurityProtocolType.Tls11 |
                        SecurityProtocolType.Tls12;
                }
                catch { }

                // A new handler and client are created and disposed on every call, so no
                // connection state carries over between requests.
                using (var handler = new HttpClientHandler())
                using (var http = new HttpClient(handler))
                {
                    // The async calls below are waited on synchronously, so the calling thread,
                    // typically the UI thread in this WinForms program, blocks for up to this
                    // long.
                    http.Timeout = TimeSpan.FromSeconds(40);
                    http.DefaultRequestHeaders.ExpectContinue = false;

                    http.DefaultRequestHeaders.Accept.Clear();
                    http.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // The body is sent as UTF-8 bytes. A null json is sent as an empty object.
                    using (var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json ?? "{}")))
                    {
                        content.Headers.ContentType =
                            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                        // A non-2xx status does not throw here; its body is still read and kept as
                        // RawResponse.
                        var resp = http.PostAsync(url, content).GetAwaiter().GetResult();
                        string respText = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        res.RawResponse = respText;

                        // ✅ HTTP 201 或其他 2xx 视为成功
                        res.Success = (resp.StatusCode == HttpStatusCode.Created) || resp.IsSuccessStatusCode;

                        // For example, a 401 reply gives "HTTP_401". A 2xx reply takes the estado
                        // from the body, or "OK" when the body has none.
                        res.Estado = !res.Success
                            ? ("HTTP_" + ((int)resp.StatusCode).ToString())
                            : (ExtractJsonString(respText, "\"estado\"") ?? "OK");

                        // ReasonPhrase is the status text of the HTTP reply, such as
                        // "Unauthorized".
                        res.ErrorMessage = res.Success ? null : (resp.ReasonPhrase);

                        Log(
                            "TicketBAI 请求完成: URL=" + url + " Estado=" + res.Estado +
                            "\r\n请求: " + json +
                            "\r\n响应: " + respText,
                            null
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text includes the exception type name, for example a task cancellation
                // on timeout. That text is also turned into RawResponse, so callers always get a
                // body.
                res.Success = false;
                res.Estado = "HTTP_EX";
                res.ErrorMessage = ex.GetType().FullName + ": " + ex.Message;
                res.RawResponse = BuildErrorJson(res.Estado, res.ErrorMessage);

                Log("调用 TicketBAI API 失败: " + ex, ex);
            }

            return res;
        }

        /// <summary>
        /// 自动构造 HTTP 错误响应（当 raw response 为空时使用）
        /// </summary>
        private static string BuildErrorJson(string estado, string error)
        {
            // Blank inputs get defaults, so the result is always a two-field object such as
            // {"estado":"HTTP_ERR","error":"(sin respuesta del servidor)"}.
            var safeEstado = string.IsNullOrWhiteSpace(estado) ? "HTTP_ERR" : estado;
            var safeError  = string.IsNullOrWhiteSpace(error)  ? "(sin respuesta del servidor)" : error;
            return "{\"estado\":\"" + E(safeEstado) + "\",\"error\":\"" + E(safeError) + "\"}";
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal; null or empty input gives an empty
        /// string.
        /// </summary>
        private static string E(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled before quotes are escaped. In the reverse order, the
            // backslash added before each quote would itself be doubled, so a"b would become a\\"b
            // instead of a\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Rounds halves away from zero: 2.345 gives 2.35, where the default banker's rounding
        /// would give 2.34.
        /// </summary>
        private static decimal Round2(decimal v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        // ====== 简单 JSON 提取（不依赖第三方 JSON 库）======
        private static string ExtractJsonString(string json, string keyWithQuotes)
        {
            // keyWithQuotes 形如 "\"estado\""
            if (string.IsNullOrEmpty(json)) return null;

            // The key is matched case-insensitively at its first occurrence anywhere in the text,
            // including inside nested objects. With the quotes included in the key, "total" does
            // not match "total_final".
            int k = json.IndexOf(keyWithQuotes, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return null;

            int colon = json.IndexOf(':', k);
            if (colon < 0) return null;

            int i = colon + 1;
            // 跳过空白 & 引号
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            // Only quoted values are returned. A number, null, object or array after the colon
            // gives null.
            if (i >= json.Length || json[i] != '"') return null;
            i++;

            int start = i;
            while (i < json.Length && json[i] != '"') i++;
            // The value ends at the next double quote, with no unescaping. An empty string value
            // such as "" gives null rather than an empty string.
            if (i <= start) return null;

            return json.Substring(start, i - start);
        }

        /// <summary>
        /// Returns the digits, dots and minus signs after the key, or null. Callers parse the text
        /// with the invariant culture.
        /// </summary>
        private static string ExtractJsonNumber(string json, string keyWithQuotes)
        {
            // keyWithQuotes 形如 "\"numero\""
            if (string.IsNullOrEmpty(json)) return null;

            int k = json.IndexOf(keyWithQuotes, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return null;

            int colon = json.IndexOf(':', k);
            if (colon < 0) return null;

            // Quotes are skipped along with whitespace, so a number sent as a string, such as
            // "12", is also accepted.
            int i = colon + 1;
            while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == '"')) i++;

            int start = i;
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.' || json[i] == '-')) i++;
            // A value with no leading digit, dot or minus, such as null, gives null, so the
            // caller's TryParse fails and the field stays unset.
            if (i <= start) return null;

            return json.Substring(start, i - start);
        }

        // 当前不输出日志
        private static void LogTicketBAIDetail(string salesNo, string sentJson, string respJson, bool success, string estado)
        {
        }

        private static void Log(string msg, Exception ex = null)
        {
        }
    }
}
