/*
 * Builds a database connection string from a key=value file named dbconfig. The file is looked for
 * in the application base directory, then that directory's parent, then the next one up. The
 * Server, Database, User and Password lines are read, and the password is decoded: first by
 * AES-CBC decryption with a fixed key, then as plain Base64, and otherwise as the raw text. A
 * missing file, a missing field or any exception gives null rather than an error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuareMex
{
    /// <summary>dbconfig 路径与解密</summary>
    public static class DbConfig
    {
        private const string ConfigFileName = "dbconfig";
        /// <summary>
        /// Set once in the static constructor and shared by every decryption call.
        /// </summary>
        private static readonly byte[] aesKey;
        private static readonly byte[] aesIV;

        static DbConfig()
        {
            aesKey = Encoding.UTF8.GetBytes("PLACEHOLDER_DBCONFIG_AES_KEY_32B");
            aesIV = new byte[16];
            // The IV is the first 16 bytes of the key, so the key text must encode to at least 16
            // bytes or Array.Copy throws.
            Array.Copy(aesKey, 0, aesIV, 0, 16);
        }

        public static string GetConnectionString()
        {
            // Discards the path that was searched; callers that report where the file was expected
            // use the overload.
            return GetConnectionString(out _);
        }

        public static string GetConnectionString(out string triedPath)
        {
            triedPath = "";
            string path = FindDbConfigPath(out triedPath);
            // When no candidate exists, null is returned and triedPath still names the
            // base-directory candidate.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                string server = "", database = "", user = "", pwdEncrypted = "";
                foreach (string line in lines)
                {
                    string t = (line ?? "").Trim();
                    if (t.Length == 0) continue;
                    // A key must be followed directly by '=', so a line like "ServerName=x" is not
                    // taken as Server. Unknown lines are ignored, and a repeated key keeps its
                    // last value.
                    if (StartsWithKey(t, "Server")) server = GetValue(t);
                    else if (StartsWithKey(t, "Database")) database = GetValue(t);
                    else if (StartsWithKey(t, "User")) user = GetValue(t);
                    else if (StartsWithKey(t, "Password")) pwdEncrypted = GetValue(t);
                }
                // All four fields are required; a blank one makes the whole result null.
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(database) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pwdEncrypted))
                    return null;
                string pwd = DecryptPasswordSafe(pwdEncrypted);
                if (string.IsNullOrEmpty(pwd)) return null;
                // The four file values go in as written, followed by MARS and a 15-second
                // connection timeout.
                return "Server=" + server + ";Database=" + database + ";User Id=" + user + ";Password=" + pwd + ";MultipleActiveResultSets=True;Connection Timeout=15;";
            }
            catch { return null; }
        }

        /// <summary>查找 dbconfig 路径。当前目录、高一级、再高一级。</summary>
        private static string FindDbConfigPath(out string triedPath)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string cfgCurrent = Path.Combine(dir, ConfigFileName);
            string cfgParent = null, cfgGrandParent = null;
            try
            {
                // Errors while resolving parents are swallowed and leave those candidates null, so
                // only the base directory is then tried.
                DirectoryInfo p = Directory.GetParent(dir);
                if (p != null) cfgParent = Path.Combine(p.FullName, ConfigFileName);
                DirectoryInfo gp = p != null ? Directory.GetParent(p.FullName) : null;
                if (gp != null) cfgGrandParent = Path.Combine(gp.FullName, ConfigFileName);
            }
            catch { }

            triedPath = cfgCurrent;
            if (File.Exists(cfgCurrent)) { triedPath = cfgCurrent; return cfgCurrent; }
            if (!string.IsNullOrEmpty(cfgParent) && File.Exists(cfgParent)) { triedPath = cfgParent; return cfgParent; }
            if (!string.IsNullOrEmpty(cfgGrandParent) && File.Exists(cfgGrandParent)) { triedPath = cfgGrandParent; return cfgGrandParent; }

            return null;
        }

        private static bool StartsWithKey(string line, string key)
        {
            return line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetValue(string line)
        {
            int i = line.IndexOf('=');
            // Everything after the first '=' is the value, so values may contain '='. For example,
            // "Password=ab==" gives "ab==".
            return i < 0 ? "" : line.Substring(i + 1).Trim();
        }

        private static string DecryptPasswordSafe(string cipherText)
        {
            if (string.IsNullOrWhiteSpace(cipherText)) return null;
            string s = cipherText.Trim().Replace("\r", "").Replace("\n", "");
            // Spaces become '+', since '+' is a Base64 character and a space is not.
            if (s.Contains(" ")) s = s.Replace(" ", "+");
            // AES decryption is tried first. If it yields nothing, the text is decoded as plain
            // Base64 to UTF-8. If that throws or yields empty text, the cleaned input itself is
            // returned.
            string decrypted = DecryptWithAESRelaxed(s);
            if (!string.IsNullOrEmpty(decrypted)) return decrypted;
            try
            {
                byte[] bytes = Convert.FromBase64String(FixBase64Padding(s));
                string plain = Encoding.UTF8.GetString(bytes);
                if (!string.IsNullOrEmpty(plain)) return plain;
            }
            catch { }
            return s;
        }

        private static string FixBase64Padding(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // For example, a length of 10 gives m=2, so two '=' are added to reach 12.
            int m = s.Length % 4;
            return m == 0 ? s : s.PadRight(s.Length + (4 - m), '=');
        }

        private static string DecryptWithAESRelaxed(string cipherText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cipherText)) return null;
                string base64 = cipherText.Trim().Replace("\r", "").Replace("\n", "");
                if (base64.Contains(" ")) base64 = base64.Replace(" ", "+");
                base64 = FixBase64Padding(base64);
                byte[] bytes;
                try { bytes = Convert.FromBase64String(base64); }
                catch { return null; }
                if (bytes == null || bytes.Length == 0) return null;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = aesKey;
                    aes.IV = aesIV;
                    aes.Mode = CipherMode.CBC;
                    // These settings must match the ones used to encrypt. With a wrong key or
                    // mode, unpadding usually throws, and the outer catch turns that into null.
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                    {
                        string plain = sr.ReadToEnd();
                        return string.IsNullOrEmpty(plain) ? null : plain;
                    }
                }
            }
            catch { return null; }
        }
    }
}
