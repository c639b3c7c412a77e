/*
 * Decides at startup whether the program may keep running. It builds a device identifier and a
 * semicolon-joined summary of the first ShopInfo row, sends both in one GET request to a remote
 * verification page, and reads an estado number out of the returned HTML. Only an estado of 2 ends
 * the process. Any other number, a missing number, a timeout or an exception lets startup
 * continue. The registry and volume-serial helpers turn every failure into an empty string in the
 * same way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace DraveLio
{
    internal static class LicenseGuard
    {
        // ================ 配置 ================
        private const string ApiUrl = "http://erp.vendor.example/verifi_informe.asp"; // 必须 GET

        /// <summary>
        /// Declared with the Unicode charset, so the two StringBuilder buffers are filled as wide
        /// strings. The buffer sizes are passed separately as character counts.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            System.Text.StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            System.Text.StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// The steps run in a fixed order: device id, shop summary, then the remote call. The
        /// summary opens a SQL connection with connStr, so an exception there or in GetDeviceUuid
        /// lands in the empty catch and no request is sent at all.
        /// </summary>
        public static void CheckOrExit(string connStr)
        {
            try
            {
                // ✅ 使用稳定机器码
                string uuid = GetDeviceUuid();

                // 组合 ShopInfo 里的关键信息
                string tiendainfo = BuildShopInfoSummary(connStr);
                // 2 = 已停用
                int? api = CallApiAndGetEstado(uuid, tiendainfo);
                // A null result means the server was unreachable, the page was empty or no estado
                // was found. It is treated like any value other than 2, so the program keeps
                // running.
                if (api.HasValue && api.Value == 2)
                {
                    // 停用/过期禁止使用（立即结束进程）
                    Environment.FailFast("DISABLED");
                    // FailFast terminates the process at once, without running this catch or any
                    // finally block further up, so this return is never reached.
                    return;
                }
            }
            catch
            {
                // 任何异常都不影响正常使用（宁可放行也不要误杀）
            }
        }

        internal static string GetDeviceUuid()
        {
            // 底层使用 DeviceFingerprint
            return DeviceFingerprint.GetStableDeviceId();
        }

        /// <summary>
        /// Registry.GetValue returns the supplied default "" when the value is missing, and null
        /// when the key itself does not exist, so both cases end as "". Any exception, such as
        /// denied access, also gives "".
        /// </summary>
        private static string ReadReg(string keyPath, string valueName)
        {
            try
            {
                object v = Microsoft.Win32.Registry.GetValue(keyPath, valueName, "");
                if (v == null) return "";
                return v.ToString().Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Formats the system drive's volume serial as eight uppercase hex digits. A serial of
        /// 0x00ABCDEF becomes "00ABCDEF", with the leading zeros kept.
        /// </summary>
        private static string GetSystemVolumeSerial()
        {
            try
            {
                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory); // 一般是 C:\
                uint serial, maxLen, flags;
                var name = new System.Text.StringBuilder(261);
                var fs = new System.Text.StringBuilder(261);
                // A false result means the native call failed, and it is reported as an empty
                // string rather than an error.
                bool ok = GetVolumeInformation(root, name, name.Capacity, out serial, out maxLen, out flags, fs, fs.Capacity);
                if (!ok) return "";
                return serial.ToString("X8");
            }
            catch
            {
                return "";
            }
        }
// ================ 构造 tiendainfo（把 ShopInfo 所有列拼起来） ================
        // 规则：
        // - key=value，用 ; 分隔
        // - 过滤掉 NULL/空字符串
        // - 对 API 不需要的云端同步字段可以忽略（ShopID/FooterText）
        private static string BuildShopInfoSummary(string connStr)
        {
            // There is no catch here, so a failed Open or query propagates to CheckOrExit, which
            // swallows it and skips the remote call.
            using (SqlConnection c = new SqlConnection(connStr))
            {
                c.Open();
                // Only the row with ShopID 1 is read. If that row is missing, the method returns
                // "" and no shop information reaches the request.
                string sql = "SELECT TOP 1 * FROM ShopInfo WHERE ShopID=1;";
                using (SqlCommand cmd = new SqlCommand(sql, c))
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    if (dt.Rows.Count == 0) return "";

                    var row = dt.Rows[0];
                    var parts = new System.Collections.Generic.List<string>();
                    // The comparison ignores case, so a column named shopid or FOOTERTEXT is
                    // skipped as well.
                    var ignore = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "ShopID","FooterText"
                    };

                    // Pairs follow the column order returned by SELECT *. For example, Name "Bar",
                    // Nif "B123" and Open true produce "Name=Bar;Nif=B123;Open=1", with NULL and
                    // blank columns left out.
                    foreach (DataColumn col in dt.Columns)
                    {
                        if (ignore.Contains(col.ColumnName)) continue;
                        object o = row[col];
                        if (o == null || o == DBNull.Value) continue;
                        string v;
                        // Dates use a fixed format and booleans become 1 or 0. Other values go
                        // through Convert.ToString, which applies the current culture, so a
                        // decimal separator depends on the machine's settings.
                        if (o is DateTime) v = ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss");
                        else if (o is bool) v = ((bool)o) ? "1" : "0";
                        else v = Convert.ToString(o);
                        // Trimming happens before the emptiness test, so a whitespace-only value
                        // is dropped like an empty one.
                        v = (v ?? "").Trim();
                        if (v.Length == 0) continue;
                        parts.Add(col.ColumnName + "=" + v);
                    }
                    return string.Join(";", parts);
                }
            }
        }

        // ================ 调用 API ================
        // API：http://erp.vendor.example/verifi_informe.asp?uuid=xxx&tiendainfo=yyy
        // 返回 HTML：从中解析 estado=数字
        private static int? CallApiAndGetEstado(string uuid, string tiendaInfo)
        {
            // The outer catch turns any failure into null, including the timeouts below, a DNS
            // error or a refused connection.
            try
            {
                try
                {
                    // This changes the protocol setting for the whole process, not just this
                    // request. A platform that rejects the value is ignored.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                catch { }

                // EscapeDataString percent-encodes the ';' and '=' characters of the summary, so
                // the whole summary stays inside the single tiendainfo parameter.
                string uuidEnc = Uri.EscapeDataString(uuid ?? "");
                string infoEnc = Uri.EscapeDataString(tiendaInfo ?? "");
                string url = ApiUrl + "?uuid=" + uuidEnc + "&tiendainfo=" + infoEnc;

                using (HttpClient http = new HttpClient())
                {
                    // The client timeout and the cancellation token are both four seconds, and
                    // whichever fires first ends the wait with an exception that becomes null.
                    http.Timeout = TimeSpan.FromSeconds(4);
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4)))
                    {
                        // The call blocks the calling thread, which is the startup thread here.
                        // The status code is not examined, so any returned body, including an
                        // error page, is searched for estado.
                        HttpResponseMessage resp = http.GetAsync(url, cts.Token).GetAwaiter().GetResult();
                        if (resp == null) return null;

                        string html = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (string.IsNullOrWhiteSpace(html)) return null;

                        // Only the first match counts and case is ignored. "Estado = 2" yields 2,
                        // while "estado=abc" does not match and yields null.
                        Match m = Regex.Match(html, @"estado\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                        if (!m.Success) return null;

                        int estado;
                        // TryParse fails on digit runs too large for an int, such as 99999999999,
                        // and that case also returns null.
                        if (int.TryParse(m.Groups[1].Value, out estado)) return estado;
                        return null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
