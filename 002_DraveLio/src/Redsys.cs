/*
 * Connects the till to a card terminal through a native DLL, with its settings read from the
 * [redsys] section of an INI file beside the executable. PayOrRefundWithStatus checks the Enabled
 * flag and runs Init, which initializes the DLL once under _initLock. It then calls the pay or
 * refund function and, when the call returns -2, asks for the final status with a query. The
 * tagged response text is parsed into a PayResult. Init failures, call exceptions and finished
 * operations are appended as " | "-separated key=value lines to log/redsys.log.
 * TryGetReceiptFooterLinesForSalesNo scans that log backwards to rebuild receipt lines, and
 * CancelCurrentOperation interrupts a blocking call and clears the init flag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace DraveLio
{
    /// <summary>
    /// Redsys 本地卡机桥接（通过 dllTpvpcLatente.dll 连接刷卡机）。
    /// 配置来自程序根目录的 Local_Settings.ini [redsys]。
    /// </summary>
    public static class Redsys
    {
        /// <summary>
        /// The INI file is looked up in the AppDomain base directory, not the current working
        /// directory.
        /// </summary>
        private const string IniFileName = "Local_Settings.ini";
        private const string IniSection = "redsys";

        // ============================================================
        //  返回结果
        // ============================================================
        public class PayResult
        {
            /// <summary>
            /// Holds the DLL's return value or a local negative code: -99900 not enabled, -99902
            /// operation call threw, -99910/-99911 settings missing, -99912 init call threw, -99921
            /// status query threw.
            /// </summary>
            public int ReturnCode { get; set; }
            /// <summary>
            /// True only when the native call returned 0; Authorized is decided separately from the
            /// result text, so a call can succeed and still be declined.
            /// </summary>
            public bool SuccessCall { get; set; }
            public bool Authorized { get; set; }
            public string ErrorMessage { get; set; }

            // ---- 用于【打印凭条】与【日志】 ----
            public string TipoOperacion { get; set; }   // PAGO / DEVOLUCION
            public string Comercio { get; set; }
            public string Terminal { get; set; }
            public string Pedido { get; set; }
            /// <summary>
            /// TryGetReceiptFooterLinesForSalesNo searches the log for this value; it is set by
            /// LogTransactionBySalesNo or from a pedidoBase tag in the response.
            /// </summary>
            public string PedidoBase { get; set; }
            public string Importe { get; set; }         // 正数字符串 xx.xx
            public string FechaOperacion { get; set; }
            public string ResultadoText { get; set; }

            // 卡号（可能带掩码）与末4位
            public string Tarjeta { get; set; }
            /// <summary>
            /// This is the only card data written to the log, prefixed with "****".
            /// </summary>
            public string CardLast4 { get; set; }

            // 原始返回（XML 或文本）
            public string RawXml { get; set; }
        }

        // ============================================================
        //  dllTpvpcLatente.dll 原生调用
        // ============================================================
        [DllImport("dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int fnDllIniTpvpcLatente(
            string comercio,
            string terminal,
            string claveFirma,
            string confPuerto,
            string version
        );

        /// <summary>
        /// Interrupts an operation that is blocked inside the DLL; CancelCurrentOperation calls it.
        /// </summary>
        [DllImport("dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int fnDllParaTpvpcLatente();

        /// <summary>
        /// The DLL writes its response into outXml, bounded by outLen; callers pass the builder's
        /// Capacity.
        /// </summary>
        [DllImport("dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int fnDllOperPinPad(
            string importe,      // 正数，如 "12.50"
            string factura,
            string tipoOperacion,// "PAGO"/"DEVOLUCION"
            StringBuilder outXml,
            int outLen
        );

        // 按原单退款接口
        [DllImport("dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int fnDllOperComContable(
            string cNumPedido,
            string cRTSOriginal,
            string cImporte,
            string cFactura,
            string cTipoOper,
            StringBuilder cXMLResp,
            int iTamMaxResp
        );

        /// <summary>
        /// Asks for the final state of an operation by factura and time; it is called only after an
        /// operation returns -2.
        /// </summary>
        [DllImport("dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int fnDllOperConsulta(
            string factura,
            string fecha,         // "yyyy-MM-dd HH:mm:ss"
            string tipoOperacion, // "PAGO"/"DEVOLUCION"
            StringBuilder outXml,
            int outLen
        );

        // ============================================================
        //  入口检查
        // ============================================================
        public static bool IsEnabled()
        {
            // Any failure while reading the INI counts as disabled; ReadIniValue returns "" rather
            // than null when the key is absent.
            try
            {
                var v = ReadIniValue(IniSection, "Enabled");
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ============================================================
        //  外部中断 / 取消
        // ----------------------------------------------------------------
        //    1. 调用 fnDllParaTpvpcLatente() 打断当前阻塞中的操作；
        //    2. 把 _inited 置为 false，强制下一次支付重新走 Init。
        // ============================================================
        public static void CancelCurrentOperation()
        {
            // The stop call is made outside the lock, so it can run while another thread waits
            // inside the DLL; the finally block clears _inited even if the DLL throws.
            try { fnDllParaTpvpcLatente(); } catch { /* 没有在跑的操作时可能抛异常 */ }
            finally
            {
                lock (_initLock) { _inited = false; }
            }
        }

        // ============================================================
        //  支付 / 退款（路由）
        //  - total >= 0 => PAGO
        //  - total < 0  => DEVOLUCION（退款）
        // ============================================================
        public static PayResult PayOrRefund(decimal total, string factura)
        {
            // 兼容旧调用：无状态回调
            return PayOrRefundWithStatus(total, factura, null);
        }

        /// <summary>
        /// onStatus receives progress messages in order: init, waiting, refund-by-original, timeout
        /// query, confirming. S swallows exceptions from the callback, so a failing UI handler
        /// cannot abort the payment.
        /// </summary>
        public static PayResult PayOrRefundWithStatus(decimal total, string factura, Action<string> onStatus)
        {
            void S(string x)
            {
                try { onStatus?.Invoke(x); } catch { }
            }

            var r = new PayResult();
            // The sign of total picks the operation: -12.5 becomes DEVOLUCION with Importe
            // "12.50", and zero counts as PAGO.
            var isRefund = total < 0m;
            r.TipoOperacion = isRefund ? "DEVOLUCION" : "PAGO";

            if (!IsEnabled())
            {
                r.ReturnCode = -99900;
                r.SuccessCall = false;
                r.Authorized = false;
                r.ErrorMessage = Lang.TMulti("redsys.not_enabled", "Redsys 未启用。");
                return r;
            }

            decimal amount = Math.Abs(total);
            // The invariant culture forces a dot as the decimal separator, and the value is
            // rounded to two places: 3.456 becomes "3.46" on every locale.
            var impPos = amount.ToString("0.00", CultureInfo.InvariantCulture);
            r.Importe = impPos;

            // ---- factura 规范化 ----
            factura = (factura ?? "").Trim();
            // Longer numbers keep only their first 20 characters.
            if (factura.Length > 20) factura = factura.Substring(0, 20);

            // ---- Init ----
            S(Lang.TMulti("redsys.init", "正在初始化刷卡机…"));
            // Init returns 0 at once when already initialized, so only the first payment, or the
            // first after a reset, calls the DLL's init. comercio and terminal are filled even
            // when init fails, so the failure log carries them.
            int code = Init(out var comercio, out var terminal);
            r.Comercio = comercio;
            r.Terminal = terminal;
            if (code != 0)
            {
                r.ReturnCode = code;
                r.SuccessCall = false;
                r.Authorized = false;
                r.ErrorMessage = Lang.TMulti("redsys.init_fail_code", "Redsys 初始化失败，返回码：") + code;
                Log(r, "INIT_FAIL");
                return r;
            }

            // ---- Oper ----
            S(isRefund ? Lang.TMulti("redsys.wait_refund", "等待客户确认退款…") : Lang.TMulti("redsys.wait_pay", "等待客户刷卡/插卡/挥卡…"));
            // Its capacity, 8192, is passed to the DLL as the maximum response length.
            var xml = new StringBuilder(8192);
            try
            {
                // 退款：单号不超过 12 位时按原单退款接口，否则走 PinPad
                if (isRefund
                    && !string.IsNullOrWhiteSpace(factura)
                    && factura.Trim().Length <= 12)
                {
                    S(Lang.TMulti("redsys.refund_original", "按原单号退款…"));
                    // Refunds whose factura is 1–12 characters go through the original-order
                    // function with an empty RTS. For example, "A123" takes this path, while an
                    // empty factura or a 15-character one goes to the PinPad with DEVOLUCION.
                    code = fnDllOperComContable(
                        cNumPedido: factura,
                        cRTSOriginal: "",
                        cImporte: impPos,    // 正数
                        cFactura: factura,
                        cTipoOper: "DEVOLUCION",
                        cXMLResp: xml,
                        iTamMaxResp: xml.Capacity);
                }
                else
                {
                    // Payments, and refunds with an empty or longer factura, go to the PinPad.
                    code = fnDllOperPinPad(impPos, factura, r.TipoOperacion, xml, xml.Capacity);
                }
            }
            catch (Exception ex)
            {
                r.ReturnCode = -99902;
                r.SuccessCall = false;
                r.Authorized = false;
                r.ErrorMessage = Lang.TMulti("redsys.call_exception", "Redsys 调用异常：") + ex.Message;
                Log(r, "EXCEPTION");
                return r;
            }

            // These are set before parsing because FillFromXmlOrText reads SuccessCall and
            // ReturnCode.
            r.ReturnCode = code;
            r.SuccessCall = (code == 0);
            r.RawXml = xml?.ToString() ?? "";

            // 返回非0时重置初始化状态，下一笔重新 Init
            if (code != 0)
            {
                // Any nonzero return forces the next operation to re-initialize.
                lock (_initLock) { _inited = false; }
            }

            // ---------------- 超时兜底：查询最终状态 ----------------
            if (code == -2)
            {
                S(Lang.TMulti("redsys.timeout_query", "通讯超时，正在查询最终结果…"));
                // The query uses the current time. Its result replaces code and XML only when it
                // returned non-blank text; otherwise the -2 result stands. Comercio and Terminal
                // keep the INI values first.
                var q = QueryByFactura(factura, DateTime.Now, r.TipoOperacion);
                if (q != null && !string.IsNullOrWhiteSpace(q.RawXml))
                {
                    // 用查询结果覆盖超时结果
                    r.ReturnCode = q.ReturnCode;
                    r.SuccessCall = q.SuccessCall;
                    r.RawXml = q.RawXml;
                    r.Comercio = FirstNonEmpty(r.Comercio, q.Comercio);
                    r.Terminal = FirstNonEmpty(r.Terminal, q.Terminal);
                }
            }

            // ---- 解析输出 ----
            S(Lang.TMulti("redsys.confirming", "正在确认结果…"));
            // Parsing runs after the optional override, so the fields come from whichever response
            // won.
            FillFromXmlOrText(r);

            // 1) 补金额
            if (string.IsNullOrWhiteSpace(r.Importe))
                r.Importe = impPos;

            // 2) 结果文本兜底
            if (string.IsNullOrWhiteSpace(r.ResultadoText))
            {
                // The fallback text follows Authorized, which FillFromXmlOrText may already have
                // set from the raw response.
                r.ResultadoText = r.Authorized ? Lang.TMulti("redsys.result_authorized", "Autorizada") : Lang.TMulti("redsys.result_not_authorized", "No autorizada");
            }

            // 3) 未授权时补错误信息
            if (!r.Authorized && string.IsNullOrWhiteSpace(r.ErrorMessage))
            {
                // When the call itself failed, FillFromXmlOrText has usually set ErrorMessage
                // already, so this branch mainly covers a successful call that was not authorized.
                if (!string.IsNullOrWhiteSpace(r.ResultadoText))
                    r.ErrorMessage = r.ResultadoText;
                else
                    r.ErrorMessage = Lang.TMulti("redsys.not_authorized_or_cancelled", "交易未授权/已取消");
            }

            Log(r, isRefund ? "REFUND" : "PAY");
            return r;
        }
        /// <summary>
        /// The header line always comes first. Every other line is added only when its field is
        /// non-blank, in a fixed order. Returns null for null input.
        /// </summary>
        public static string[] BuildReceiptFooterLines(PayResult r)
        {
            if (r == null) return null;

            var lines = new List<string>();
            lines.Add(Lang.TMulti("redsys.receipt_header", "——— TARJETA / VISA ———"));

            if (!string.IsNullOrWhiteSpace(r.CardLast4))
                lines.Add(Lang.TMulti("redsys.receipt_card", "Tarjeta: **** ") + r.CardLast4);

            if (!string.IsNullOrWhiteSpace(r.Comercio))
                lines.Add(Lang.TMulti("redsys.receipt_comercio", "Comercio: ") + r.Comercio);

            if (!string.IsNullOrWhiteSpace(r.Terminal))
                lines.Add(Lang.TMulti("redsys.receipt_terminal", "Terminal: ") + r.Terminal);

            if (!string.IsNullOrWhiteSpace(r.Pedido))
                lines.Add(Lang.TMulti("redsys.receipt_pedido", "Pedido:   ") + r.Pedido);

            if (!string.IsNullOrWhiteSpace(r.Importe))
                lines.Add(Lang.TMulti("redsys.receipt_importe", "Importe:  ") + r.Importe);

            if (!string.IsNullOrWhiteSpace(r.FechaOperacion))
                lines.Add(Lang.TMulti("redsys.receipt_fecha", "Fecha:    ") + r.FechaOperacion);

            if (!string.IsNullOrWhiteSpace(r.ResultadoText))
                lines.Add(Lang.TMulti("redsys.receipt_estado", "Estado:   ") + r.ResultadoText);

            return lines.ToArray();
        }
        /// <summary>
        /// Overwrites PedidoBase and Importe on the caller's object and then appends a PAY line. If
        /// PayOrRefundWithStatus already logged this result, the log gains a second line, and only
        /// this one carries pedidoBase.
        /// </summary>
        public static void LogTransactionBySalesNo(string salesNo, decimal amount, PayResult r)
        {
            if (r == null) return;

            try
            {
                // 按销售单号记录 pedidoBase 与 importe
                r.PedidoBase = (salesNo ?? "");
                // The sign is kept: -12.5 becomes "-12.50", unlike the positive Importe set by
                // PayOrRefundWithStatus.
                r.Importe = amount.ToString("0.00", CultureInfo.InvariantCulture);
            }
            catch { }

            // 写入日志
            Log(r, "PAY");
        }

        /// <summary>
        /// 按 pedidoBase= 查找 Redsys 日志，生成可直接打印的 Redsys 凭条行。
        /// </summary>
        public static string[] TryGetReceiptFooterLinesForSalesNo(string salesNo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(salesNo)) return null;

                // This is the same path that Log writes to.
                string logPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "redsys.log");
                if (!File.Exists(logPath)) return null;

                var lines = File.ReadAllLines(logPath, Encoding.UTF8);

                // The scan runs from the end, so the newest matching line wins.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string line = lines[i] ?? "";
                    // The match is a case-insensitive substring search, so a salesNo that is a
                    // prefix of a longer logged number also matches that line.
                    if (line.IndexOf("pedidoBase=" + salesNo, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var r = ParseLogLineToPayResult(line);
                    // If the first matching line fails to parse, the search ends with null instead
                    // of trying older lines.
                    if (r == null) return null;

                    return BuildReceiptFooterLines(r);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reverses Log's line format back into a PayResult; returns null for blank input or on any
        /// exception.
        /// </summary>
        private static PayResult ParseLogLineToPayResult(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;

            try
            {
                var r = new PayResult();
                // 日志用 " | " 分隔 key=value
                string[] parts = line.Split(new string[] { " | " }, StringSplitOptions.None);

                foreach (var part0 in parts)
                {
                    var part = (part0 ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    int eq = part.IndexOf('=');
                    // Parts with no '=' or with an empty key (eq == 0) are ignored.
                    if (eq <= 0) continue;

                    string key = part.Substring(0, eq).Trim();
                    string val = part.Substring(eq + 1).Trim();

                    if (key.Equals("code", StringComparison.OrdinalIgnoreCase))
                    {
                        int code = 0;
                        if (int.TryParse(val, out code)) r.ReturnCode = code;
                        // Log writes ok= after code=, so the ok value overrides the SuccessCall
                        // set here.
                        r.SuccessCall = (code == 0);
                    }
                    else if (key.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    {
                        r.SuccessCall = (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (key.Equals("tipo", StringComparison.OrdinalIgnoreCase))
                    {
                        r.TipoOperacion = val;
                    }
                    else if (key.Equals("comercio", StringComparison.OrdinalIgnoreCase))
                    {
                        r.Comercio = val;
                    }
                    else if (key.Equals("terminal", StringComparison.OrdinalIgnoreCase))
                    {
                        r.Terminal = val;
                    }
                    else if (key.Equals("pedido", StringComparison.OrdinalIgnoreCase))
                    {
                        r.Pedido = val;
                    }
                    else if (key.Equals("pedidoBase", StringComparison.OrdinalIgnoreCase))
                    {
                        r.PedidoBase = val;
                    }
                    else if (key.Equals("importe", StringComparison.OrdinalIgnoreCase))
                    {
                        r.Importe = val;
                    }
                    else if (key.Equals("fechaOp", StringComparison.OrdinalIgnoreCase))
                    {
                        r.FechaOperacion = val;
                    }
                    else if (key.Equals("tarjeta", StringComparison.OrdinalIgnoreCase))
                    {
                        // 只保留末4位数字
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            string digits = "";
                            // The log stores "****1234", so the stars drop out. An empty CardLast4
                            // was logged as "****", which yields no digits and leaves CardLast4
                            // null.
                            foreach (char c in val) if (Char.IsDigit(c)) digits += c;
                            if (digits.Length >= 4) r.CardLast4 = digits.Substring(digits.Length - 4);
                        }
                    }
                    else if (key.Equals("resultado", StringComparison.OrdinalIgnoreCase))
                    {
                        r.ResultadoText = val;
                        r.Authorized = (val.IndexOf("autoriz", StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                }

                // 兜底：Authorized
                if (!r.Authorized && !string.IsNullOrWhiteSpace(r.ResultadoText))
                    r.Authorized = (r.ResultadoText.IndexOf("autoriz", StringComparison.OrdinalIgnoreCase) >= 0);

                return r;
            }
            catch
            {
                return null;
            }
        }

        // -----------------------------

        private static int Init(out string comercio, out string terminal)
        {
            // 从 INI 读取参数
            comercio = ReadIniValue(IniSection, "Comercio");
            // The out values are assigned before validation, so callers get them even when -99910
            // or -99911 is returned.
            terminal = ReadIniValue(IniSection, "Terminal");
            var clave = ReadIniValue(IniSection, "ClaveFirma");
            var conf = ReadIniValue(IniSection, "ConfPuerto");
            var ver = ReadIniValue(IniSection, "Version");

            conf = conf ?? "";
            ver = ver ?? "";

            // The settings checks run before the lock, and failing them leaves _inited unchanged.
            if (string.IsNullOrWhiteSpace(comercio) || string.IsNullOrWhiteSpace(terminal))
                return -99910; // 本地参数缺失
            if (string.IsNullOrWhiteSpace(clave))
                return -99911; // 本地参数缺失

            lock (_initLock)
            {
                // 已初始化则直接返回；加锁防止并发 Init
                if (_inited) return 0;

                int code = 0;
                try
                {
                    code = fnDllIniTpvpcLatente(
                        comercio.Trim(),
                        terminal.Trim(),
                        clave.Trim(),
                        conf.Trim(),
                        ver.Trim()
                    );
                }
                catch
                {
                    code = -99912; // dll调用失败
                }

                // _inited becomes true only on a 0 return; a failed or throwing init leaves it
                // false, so the next call retries.
                _inited = (code == 0);
                return code;
            }
        }

        private static PayResult QueryByFactura(string factura, DateTime now, string tipoOperacion)
        {
            var r = new PayResult();
            r.TipoOperacion = tipoOperacion;

            var xml = new StringBuilder(8192);
            // The format matches what fnDllOperConsulta expects.
            string fecha = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            int code;
            try
            {
                code = fnDllOperConsulta(factura, fecha, tipoOperacion, xml, xml.Capacity);
            }
            catch (Exception ex)
            {
                r.ReturnCode = -99921;
                r.SuccessCall = false;
                r.Authorized = false;
                r.ErrorMessage = Lang.TMulti("redsys.consulta_exception", "Consulta 异常：") + ex.Message;
                return r;
            }

            r.ReturnCode = code;
            r.SuccessCall = (code == 0);
            r.RawXml = xml?.ToString() ?? "";

            FillFromXmlOrText(r);

            return r;
        }

        /// <summary>
        /// For each field, a non-blank existing value wins. Otherwise the first non-blank tag in
        /// the listed order fills it, trimmed; fields that are absent end as "".
        /// </summary>
        private static void FillFromXmlOrText(PayResult r)
        {
            string raw = r.RawXml ?? "";

            // ---- XML 常见字段（兜底） ----
            r.Comercio = FirstNonEmpty(r.Comercio, GetTag(raw, "comercio"), GetTag(raw, "Comercio"), GetTag(raw, "MERCHANT"), GetTag(raw, "merchant"));
            r.Terminal = FirstNonEmpty(r.Terminal, GetTag(raw, "terminal"), GetTag(raw, "Terminal"), GetTag(raw, "TERMINAL"));
            r.Pedido = FirstNonEmpty(r.Pedido, GetTag(raw, "pedido"), GetTag(raw, "Pedido"), GetTag(raw, "order"), GetTag(raw, "ORDER"));
            r.PedidoBase = FirstNonEmpty(r.PedidoBase, GetTag(raw, "pedidoBase"), GetTag(raw, "PedidoBase"), GetTag(raw, "baseOrder"));
            r.Importe = FirstNonEmpty(r.Importe, GetTag(raw, "importe"), GetTag(raw, "Importe"), GetTag(raw, "amount"), GetTag(raw, "AMOUNT"));
            r.FechaOperacion = FirstNonEmpty(r.FechaOperacion, GetTag(raw, "fechaOp"), GetTag(raw, "FechaOp"), GetTag(raw, "fechaOperacion"), GetTag(raw, "FechaOperacion"), GetTag(raw, "date"), GetTag(raw, "DATE"));
            r.ResultadoText = FirstNonEmpty(r.ResultadoText, GetTag(raw, "resultado"), GetTag(raw, "Resultado"), GetTag(raw, "result"), GetTag(raw, "RESULT"));

            // ---- 卡号（尾4打印用）----
            r.Tarjeta = FirstNonEmpty(r.Tarjeta,
                GetTag(raw, "tarjeta"), GetTag(raw, "Tarjeta"),
                GetTag(raw, "pan"), GetTag(raw, "PAN"),
                GetTag(raw, "maskedPan"), GetTag(raw, "MaskedPAN"),
                GetTag(raw, "cardNumber"), GetTag(raw, "CardNumber"),
                GetTag(raw, "NUM_TARJETA"), GetTag(raw, "NUMTARJETA")
            );
            // CardLast4 is always recomputed from Tarjeta, and becomes "" when there are fewer
            // than 4 digits.
            r.CardLast4 = ExtractLast4(r.Tarjeta);

            // ---- 是否授权 ----
            if (!string.IsNullOrWhiteSpace(r.ResultadoText))
            {
                var t = r.ResultadoText.Trim().ToLowerInvariant();
                // Negative words are checked first because "no autorizada" also contains
                // "autoriz". "Denegada" gives false, "Autorizada" gives true, and any other text
                // leaves Authorized unchanged.
                if (t.Contains("no autoriz") || t.Contains("deneg") || t.Contains("rechaz") || t.Contains("cancel")) r.Authorized = false;
                else if (t.Contains("autoriz")) r.Authorized = true;
            }
            else
            {
                // With no result text, "autoriz" anywhere in the raw response sets Authorized to
                // true.
                if (raw.ToLowerInvariant().Contains("autoriz")) r.Authorized = true;
            }

            // This only fills an empty message and only when the call failed, e.g. "…返回码：-2".
            if (!r.SuccessCall && string.IsNullOrWhiteSpace(r.ErrorMessage))
                r.ErrorMessage = Lang.TMulti("redsys.return_code", "Redsys 返回码：") + r.ReturnCode;
        }

        // ============================================================
        //  INI 读取 & 工具函数
        // ============================================================
        private static string ReadIniValue(string section, string key)
        {
            // Rereads the file with Windows-1252 on every call and skips ; and # comment lines.
            // Inside the matching section the first matching key wins, with names compared
            // case-insensitively. A missing file, a missing key or any error all give "".
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IniFileName);
                if (!File.Exists(path)) return "";

                var currentSection = "";
                var lines = File.ReadAllLines(path, Encoding.GetEncoding(1252));
                foreach (var raw in lines)
                {
                    var line = (raw ?? "").Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith(";") || line.StartsWith("#")) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // A repeated section header reopens that section, so its keys can appear
                        // in several blocks.
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    if (!currentSection.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;

                    var idx = line.IndexOf('=');
                    if (idx <= 0) continue;
                    var k = line.Substring(0, idx).Trim();
                    if (!k.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;

                    return line.Substring(idx + 1).Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Plain substring lookup: it finds only the first exact "&lt;tag&gt;" with no attributes,
        /// ignoring case, and returns the trimmed inner text. For example, "&lt;importe&gt; 12.50
        /// &lt;/importe&gt;" gives "12.50"; a missing open or close tag gives "".
        /// </summary>
        private static string GetTag(string xml, string tag)
        {
            if (string.IsNullOrWhiteSpace(xml) || string.IsNullOrWhiteSpace(tag)) return "";
            var open = "<" + tag + ">";
            var close = "</" + tag + ">";

            var i = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i += open.Length;

            var j = xml.IndexOf(close, i, StringComparison.OrdinalIgnoreCase);
            if (j < 0) return "";

            return xml.Substring(i, j - i).Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or "" if there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string[] arr)
        {
            if (arr == null) return "";
            foreach (var s in arr)
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return "";
        }

        /// <summary>
        /// Example: "4111********1234" keeps the digits "41111234" and returns "1234"; fewer than 4
        /// digits returns "".
        /// </summary>
        private static string ExtractLast4(string card)
        {
            if (string.IsNullOrWhiteSpace(card)) return "";
            // 只留数字
            var sb = new StringBuilder();
            foreach (var c in card)
                if (char.IsDigit(c)) sb.Append(c);

            var digits = sb.ToString();
            if (digits.Length < 4) return "";
            return digits.Substring(digits.Length - 4, 4);
        }

        /// <summary>
        /// _inited is shared by Init, CancelCurrentOperation and the post-call reset, and every
        /// read and write happens under this lock.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _inited = false;

        /// <summary>
        /// Serializes appends from threads in this process so log lines do not interleave.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Creates the log folder if needed. The keys and order must stay in step with
        /// ParseLogLineToPayResult. ok is "1" only when SuccessCall is true, and every error is
        /// swallowed, so logging never breaks a payment.
        /// </summary>
        private static void Log(PayResult r, string tag)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
                string logDir = Path.Combine(baseDir, "log");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, "redsys.log");

                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                string sent = (r != null && r.SuccessCall) ? "1" : "0";

                string line =
                    ts + " | " + tag +
                    " | code=" + (r != null ? r.ReturnCode.ToString() : "") +
                    " | ok=" + sent +
                    " | tipo=" + (r != null ? r.TipoOperacion : "") +
                    " | comercio=" + (r != null ? r.Comercio : "") +
                    " | terminal=" + (r != null ? r.Terminal : "") +
                    " | pedido=" + (r != null ? r.Pedido : "") +
                    " | pedidoBase=" + (r != null ? r.PedidoBase : "") +
                    " | importe=" + (r != null ? r.Importe : "") +
                    " | fechaOp=" + (r != null ? r.FechaOperacion : "") +
                    " | tarjeta=" + (r != null ? ("****" + r.CardLast4) : "") +
                    " | resultado=" + (r != null ? r.ResultadoText : "") +
                    Environment.NewLine;

                lock (_logLock)
                {
                    File.AppendAllText(logFile, line, Encoding.UTF8);
                }
            }
            catch { }
        }

    }
}
