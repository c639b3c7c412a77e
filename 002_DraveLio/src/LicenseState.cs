/*
 * Keeps a device-bound license. Activation and refresh POST the device id, a code and the product
 * name as a form to a fixed server, and pull fields out of the JSON reply with regular
 * expressions. They check that the returned uuid matches this device and that the expiry date has
 * not passed. They then write the fields as JSON, AES-encrypted and Base64-encoded, to license.key
 * beside the executable. Key and IV both come from the device id, so a file read under another id
 * either fails to decrypt or fails the uuid check. GetInfo and IsValid only touch the local file,
 * while refresh reuses the stored code and deletes the file when the server rejects it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace DraveLio
{
    /// <summary>
    /// 授权状态：
    /// - 用设备 UUID 派生 AES 密钥与 IV，对 license.key 内容加解密
    /// - 在线激活：POST uuid、code、product
    /// - 在线刷新：POST uuid、code（从本地读取）、product
    /// - 返回字段：ok, error/msg, product, code, uuid, expire, features
    /// </summary>
    internal static class LicenseState
    {
        private const string SERVER_URL = "https://erp.vendor.example/license_activate.asp";
        /// <summary>
        /// Sent as the product form field, and used as the fallback when the reply or the saved
        /// JSON lacks "product".
        /// </summary>
        private const string PRODUCT_NAME = "DraveLio";

        // license.key 存放在程序目录
        private const string KEY_FILE_NAME = "license.key";

        /// <summary>
        /// Every encrypt, decrypt and uuid comparison goes through this value, so it must stay the
        /// same between saving and loading license.key or the saved file can no longer be read.
        /// </summary>
        public static string GetDeviceUuid()
        {
            return DeviceFingerprint.GetStableDeviceId();
        }

        #region 对外：读/验/清

        /// <summary>
        /// Returns null when the file is missing, blank, not Base64 or undecryptable. Keys absent
        /// from the decrypted JSON come back null, except Product, which falls back to the product
        /// name. Device and expiry are not checked here.
        /// </summary>
        public static LicenseInfo GetInfo()
        {
            string json;
            if (!TryLoadKey(out json)) return null;

            LicenseInfo li;
            if (!TryParseSavedJson(json, out li)) return null;
            return li;
        }

        /// <summary>
        /// Same result as IsValid, with no network call.
        /// </summary>
        public static bool IsActivated()
        {
            return IsValid();
        }

        /// <summary>
        /// A decrypted license counts only when its stored uuid equals the current device id
        /// ignoring case and its expiry parses and is today or later; any exception gives false.
        /// </summary>
        public static bool IsValid()
        {
            try
            {
                string json;
                if (!TryLoadKey(out json)) return false;

                LicenseInfo li;
                if (!TryParseSavedJson(json, out li)) return false;

                string uuid = GetDeviceUuid();
                if (!string.Equals(li.Uuid ?? "", uuid, StringComparison.OrdinalIgnoreCase))
                    return false;

                DateTime exp;
                // Only the first eight digits of the stored expiry matter, and a missing or
                // unparsable date makes the license invalid rather than unlimited; an expiry equal
                // to today's date passes, and the next day it fails.
                if (!TryParseDateFlexible(li.ExpireDate, out exp)) return false;

                // 允许“今日到期”仍有效，到期后第二天失效
                if (DateTime.Now.Date > exp.Date) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing file is skipped and any IO error is swallowed, so callers cannot tell whether
        /// the file was removed.
        /// </summary>
        public static void ClearLicense()
        {
            try
            {
                string keyPath = GetKeyPath();
                if (File.Exists(keyPath))
                    File.Delete(keyPath);
            }
            catch { }
        }

        #endregion

        #region 对外：在线授权

        /// <summary>
        /// Always sets message, either to a localized text or to the server's error/msg text.
        /// Returns true only after the reply says ok, is bound to this device, carries a parsable
        /// unexpired date, and license.key has been written.
        /// </summary>
        public static bool ActivateOnline(string code, out string message)
        {
            // Default message for failure paths that do not set their own.
            message = Lang.TMulti("lic.msg_activate_fail", "激活失败");

            try
            {
                if (string.IsNullOrWhiteSpace(code))
                {
                    message = Lang.TMulti("lic.msg_enter_code", "请输入注册码");
                    return false;
                }

                string uuid = GetDeviceUuid();
                // Each value is percent-encoded by Uri.EscapeDataString so an & or = inside a code
                // cannot split the form fields; the code is trimmed here and in the fallback
                // below.
                string post = "uuid=" + Url(uuid)
                            + "&code=" + Url(code.Trim())
                            + "&product=" + Url(PRODUCT_NAME);
                string resp = HttpPost(SERVER_URL, post);

                if (string.IsNullOrWhiteSpace(resp))
                {
                    message = Lang.TMulti("lic.msg_no_response", "服务器无响应");
                    return false;
                }

                // ok is compared as text; JsonGet returns "true" for both a bare true and a quoted
                // "true".
                string ok = JsonGet(resp, "ok");
                if (!string.Equals(ok, "true", StringComparison.OrdinalIgnoreCase))
                {
                    // The server's error text, then its msg text, is shown as-is; only when both
                    // are blank does the localized fallback appear.
                    string err = JsonGet(resp, "error");
                    if (string.IsNullOrWhiteSpace(err)) err = JsonGet(resp, "msg");
                    message = string.IsNullOrWhiteSpace(err) ? Lang.TMulti("lic.msg_activate_fail", "激活失败") : err;
                    return false;
                }

                LicenseInfo li = new LicenseInfo();
                // Missing reply fields fall back to local values. expire falls back to an empty
                // string, which then fails the date check below. The registration date is always
                // today's local date.
                li.Product = JsonGet(resp, "product") ?? PRODUCT_NAME;
                li.Code = JsonGet(resp, "code") ?? code.Trim();
                li.Uuid = JsonGet(resp, "uuid") ?? uuid;
                li.ExpireDate = JsonGet(resp, "expire") ?? "";
                li.RegisterDate = DateTime.Now.ToString("yyyy-MM-dd");
                li.Features = JsonGet(resp, "features") ?? "";

                // 校验 uuid 必须匹配
                if (!string.Equals(li.Uuid ?? "", uuid, StringComparison.OrdinalIgnoreCase))
                {
                    message = Lang.TMulti("lic.msg_uuid_mismatch", "授权绑定设备不匹配");
                    return false;
                }

                // expire 必须可解析
                DateTime exp;
                if (!TryParseDateFlexible(li.ExpireDate, out exp))
                {
                    message = Lang.TMulti("lic.msg_expire_format_err", "到期日期格式错误");
                    return false;
                }
                // Same rule as IsValid: an expiry equal to today is still accepted.
                if (DateTime.Now.Date > exp.Date)
                {
                    message = Lang.TMulti("lic.msg_expired", "授权已过期");
                    return false;
                }

                // 保存到 license.key（加密）
                SaveKey(BuildSaveJson(li));

                message = Lang.TMulti("lic.msg_activate_ok", "激活成功");
                return true;
            }
            catch (WebException)
            {
                // Connection failures, timeouts and non-success HTTP statuses surface as
                // WebException from GetRequestStream or GetResponse, so no error body from the
                // server is read.
                message = Lang.TMulti("lic.msg_net_cant_connect", "网络错误：无法连接服务器");
                return false;
            }
            catch (Exception ex)
            {
                // Other failures, including a failed write of license.key, report the exception
                // message after a localized prefix.
                message = Lang.TMulti("lic.msg_activate_fail_prefix", "激活失败：") + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 刷新：提交 uuid + code（自动从本地读取），服务器返回状态并更新 license.key
        /// </summary>
        public static bool RefreshOnline(out string message)
        {
            message = "";
            try
            {
                // Needs a stored, decryptable license with a non-empty code; the stored uuid is
                // not compared here, and only the current device id is sent.
                LicenseInfo li = GetInfo();
                if (li == null || string.IsNullOrWhiteSpace(li.Code))
                {
                    message = Lang.TMulti("lic.msg_not_registered", "未注册");
                    return false;
                }

                string uuid = GetDeviceUuid();
                string post = "uuid=" + Url(uuid)
                            + "&code=" + Url(li.Code.Trim())
                            + "&product=" + Url(PRODUCT_NAME);
                string resp = HttpPost(SERVER_URL, post);

                if (string.IsNullOrWhiteSpace(resp))
                {
                    message = Lang.TMulti("lic.msg_no_response", "服务器无响应");
                    return false;
                }

                string ok = JsonGet(resp, "ok");
                if (!string.Equals(ok, "true", StringComparison.OrdinalIgnoreCase))
                {
                    string err = JsonGet(resp, "error");
                    if (string.IsNullOrWhiteSpace(err)) err = JsonGet(resp, "msg");
                    message = string.IsNullOrWhiteSpace(err) ? Lang.TMulti("lic.msg_invalid", "授权无效") : err;
                    ClearLicense(); // 认证失败清空本地授权
                    return false;
                }

                // 更新 expire
                li.Product = JsonGet(resp, "product") ?? PRODUCT_NAME;
                // Unlike activation, missing reply fields keep the stored values, so a reply
                // carrying only ok:true rewrites the file with the old expiry.
                li.Code = JsonGet(resp, "code") ?? li.Code;
                li.Uuid = JsonGet(resp, "uuid") ?? uuid;
                li.ExpireDate = JsonGet(resp, "expire") ?? li.ExpireDate;
                li.Features = JsonGet(resp, "features") ?? li.Features;

                // 注册日期若旧文件为空则补当前日期
                if (string.IsNullOrWhiteSpace(li.RegisterDate))
                    li.RegisterDate = DateTime.Now.ToString("yyyy-MM-dd");

                // uuid 不匹配直接失败并清空
                if (!string.Equals(li.Uuid ?? "", uuid, StringComparison.OrdinalIgnoreCase))
                {
                    message = Lang.TMulti("lic.msg_uuid_mismatch", "授权绑定设备不匹配");
                    ClearLicense();
                    return false;
                }

                DateTime exp;
                // An unparsable date and a past date are treated alike: both report expired and
                // delete the file.
                if (!TryParseDateFlexible(li.ExpireDate, out exp) || DateTime.Now.Date > exp.Date)
                {
                    message = Lang.TMulti("lic.msg_expired", "授权已过期");
                    ClearLicense();
                    return false;
                }

                SaveKey(BuildSaveJson(li));
                message = Lang.TMulti("lic.msg_ok", "OK");
                return true;
            }
            catch (WebException)
            {
                // Network failures leave license.key untouched. The file is deleted only on a
                // rejecting reply, a uuid mismatch, or an expired or unparsable date.
                message = Lang.TMulti("lic.msg_net_err", "网络错误");
                return false;
            }
            catch (Exception ex)
            {
                // Unlike activation, the raw exception message is returned without a localized
                // prefix.
                message = ex.Message;
                return false;
            }
        }

        #endregion

        #region license.key 文件加密加载/保存

        private static string GetKeyPath()
        {
            // Uses the AppDomain base directory, so the file follows the executable's folder
            // rather than the working directory.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(dir, KEY_FILE_NAME);
        }

        /// <summary>
        /// Overwrites any existing file; write errors propagate, and in both online methods they
        /// end in the general catch.
        /// </summary>
        private static void SaveKey(string plainJson)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainJson ?? "");
            byte[] encrypted = AesEncrypt(plain, GetDeviceUuid());
            string b64 = Convert.ToBase64String(encrypted);

            File.WriteAllText(GetKeyPath(), b64, Encoding.UTF8);
        }

        /// <summary>
        /// Returns false for a missing file, a blank file, bad Base64, a failed decryption such as
        /// a file written under another device id, or whitespace-only text after decoding; it never
        /// throws.
        /// </summary>
        private static bool TryLoadKey(out string plainJson)
        {
            plainJson = null;
            try
            {
                string keyPath = GetKeyPath();
                if (!File.Exists(keyPath)) return false;

                string b64 = File.ReadAllText(keyPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(b64)) return false;

                byte[] enc = Convert.FromBase64String(b64.Trim());
                byte[] plain = AesDecrypt(enc, GetDeviceUuid());
                plainJson = Encoding.UTF8.GetString(plain);
                return !string.IsNullOrWhiteSpace(plainJson);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// AES-CBC with PKCS7 padding always adds padding, so the output is the input rounded up to
        /// the next 16-byte block: 0 bytes give 16 and 16 bytes give 32.
        /// </summary>
        private static byte[] AesEncrypt(byte[] plain, string uuid)
        {
            byte[] key;
            byte[] iv;
            DeriveAes(uuid, out key, out iv);

            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(plain, 0, plain.Length);
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Mirrors AesEncrypt with the same derived key and IV; a wrong key usually shows up as a
        /// padding exception from FlushFinalBlock, which TryLoadKey catches.
        /// </summary>
        private static byte[] AesDecrypt(byte[] enc, string uuid)
        {
            byte[] key;
            byte[] iv;
            DeriveAes(uuid, out key, out iv);

            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(enc, 0, enc.Length);
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The key is the 32-byte SHA-256 of one prefixed uuid, giving AES-256, and the IV is the
        /// 16-byte MD5 of another, matching the AES block size. Both are fixed per device, so the
        /// same JSON always encrypts to the same bytes.
        /// </summary>
        private static void DeriveAes(string uuid, out byte[] key, out byte[] iv)
        {
            // key: SHA256(种子)，iv: MD5(种子)
            string keySeed = "LICENSE-KEY-SALT-PLACEHOLDER|" + uuid;
            string ivSeed = "LICENSE-IV-SALT-PLACEHOLDER|" + uuid;

            using (SHA256 sha = SHA256.Create())
            {
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(keySeed));
            }
            using (MD5 md5 = MD5.Create())
            {
                iv = md5.ComputeHash(Encoding.UTF8.GetBytes(ivSeed));
            }
        }

        /// <summary>
        /// All six values are written as JSON strings with backslash and double quote escaped; the
        /// registration date goes under the key reg, which TryParseSavedJson reads back.
        /// </summary>
        private static string BuildSaveJson(LicenseInfo li)
        {
            // 存储需要的数据（加密后写磁盘）
            return "{"
                 + "\"product\":\"" + JsonEscape(li.Product ?? PRODUCT_NAME) + "\","
                 + "\"code\":\"" + JsonEscape(li.Code ?? "") + "\","
                 + "\"uuid\":\"" + JsonEscape(li.Uuid ?? "") + "\","
                 + "\"expire\":\"" + JsonEscape(li.ExpireDate ?? "") + "\","
                 + "\"reg\":\"" + JsonEscape(li.RegisterDate ?? "") + "\","
                 + "\"features\":\"" + JsonEscape(li.Features ?? "") + "\""
                 + "}";
        }

        /// <summary>
        /// Any non-blank text yields true, with missing keys left null and Product falling back to
        /// the product name; device and expiry checks happen in IsValid and the online methods.
        /// </summary>
        private static bool TryParseSavedJson(string json, out LicenseInfo li)
        {
            li = null;
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return false;

                li = new LicenseInfo();
                li.Product = JsonGet(json, "product") ?? PRODUCT_NAME;
                li.Code = JsonGet(json, "code");
                li.Uuid = JsonGet(json, "uuid");
                li.ExpireDate = JsonGet(json, "expire");
                li.RegisterDate = JsonGet(json, "reg");
                li.Features = JsonGet(json, "features");

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region HTTP POST form / 解析 JSON（不依赖第三方库）

        /// <summary>
        /// Sends the form as UTF-8 with 10-second connect and read/write timeouts and reads the
        /// whole body as UTF-8; exceptions, including WebException, go to the caller.
        /// </summary>
        private static string HttpPost(string url, string postData)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.ContentType = "application/x-www-form-urlencoded";

            byte[] data = Encoding.UTF8.GetBytes(postData ?? "");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Null becomes an empty value instead of throwing.
        /// </summary>
        private static string Url(string s) => Uri.EscapeDataString(s ?? "");

        /// <summary>
        /// Finds the first "key": match anywhere in the text, case-insensitive and regardless of
        /// nesting. A quoted value comes back through Regex.Unescape, and a bare true, false or
        /// null comes back as that text, so JSON null becomes "null" rather than a C# null.
        /// Numbers, a missing key or a regex error give null; for example {"ok":true} with key ok
        /// gives "true".
        /// </summary>
        private static string JsonGet(string json, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;

                // "key":"value"
                Match m = Regex.Match(
                    json,
                    "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(.*?)\"",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline
                    );
                if (m.Success)
                    return Regex.Unescape(m.Groups[1].Value);

                // "key":true/false/null
                Match m2 = Regex.Match(
                    json,
                    "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false|null)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline
                    );
                if (m2.Success)
                    return m2.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Null becomes empty. Backslashes are doubled before quotes are escaped, so the backslash
        /// added for a quote is not doubled again.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        #endregion

        #region 日期解析：兼容 yyyy-MM-dd / yyyyMMdd / yyyy/MM/dd 等

        /// <summary>
        /// Keeps only the digits and reads the first eight as yyyyMMdd, so yyyy-MM-ddTHH:mm:ss,
        /// yyyy/MM/dd and yyyyMMddHHmmss all give the same day and the time part is dropped. A
        /// one-digit month as in yyyy-M-dd leaves seven digits and fails. Day-first text gives an
        /// impossible month, which throws inside DateTime and returns false with dt at MinValue.
        /// </summary>
        private static bool TryParseDateFlexible(string s, out DateTime dt)
        {
            dt = DateTime.MinValue;
            try
            {
                if (string.IsNullOrWhiteSpace(s)) return false;

                // 只保留数字
                string digits = Regex.Replace(s, "[^0-9]", "");
                if (digits.Length >= 8)
                {
                    // 常见：2026-01-28T23:59:59 / 20260128 / 20260128235959
                    digits = digits.Substring(0, 8); // yyyyMMdd
                }
                if (digits.Length < 8) return false;

                int y = int.Parse(digits.Substring(0, 4));
                int m = int.Parse(digits.Substring(4, 2));
                int d = int.Parse(digits.Substring(6, 2));
                dt = new DateTime(y, m, d);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region MachineGuid（无注册表时返回 null）

        /// <summary>
        /// Reads MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography; a missing key or value, or
        /// any access failure, returns null.
        /// </summary>
        private static string GetMachineGuidSafe()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (key == null) return null;
                    object v = key.GetValue("MachineGuid");
                    return v == null ? null : Convert.ToString(v);
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region HEX 工具

        /// <summary>
        /// Gives uppercase hex, two characters per byte, so {0x0A, 0xFF} gives "0AFF"; a null array
        /// throws.
        /// </summary>
        private static string BytesToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++)
                sb.Append(b[i].ToString("X2"));
            return sb.ToString();
        }

        #endregion
        
        #region LicenseInfo 类
        /// <summary>
        /// Every field is a nullable string, and the dates are kept as text and parsed only when
        /// checked.
        /// </summary>
        public sealed class LicenseInfo

        {

            public string Product;

            public string Code;

            public string Uuid;

            public string ExpireDate;

            public string RegisterDate;

            public string Features;

        }
        #endregion
    }
}
