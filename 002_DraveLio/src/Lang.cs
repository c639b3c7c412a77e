/*
 * Keeps one language's text table in shared static state. Load swaps in a freshly parsed table and
 * code, and TMulti reads that table, first loading the current code (cn unless Load was called) if
 * no table exists yet. A missing or unreadable file leaves the table empty, so every lookup falls
 * back to the caller's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DraveLio
{
    /// <summary>
    /// 界面多语言：读取 lang\&lt;code&gt;.ini（key=value，与 lang\receipt.&lt;code&gt;.ini 同格式），
    /// 找不到 key 时返回调用处给出的默认文字。
    /// </summary>
    public static class Lang
    {
        private static string _code = "cn";
        private static Dictionary<string, string> _dict;

        /// <summary>切换语言（cn / es / en），重新读取语言文件</summary>
        public static void Load(string code)
        {
            // A null or blank code becomes cn. Case and surrounding spaces are ignored, so " ES "
            // loads es.ini.
            code = (code ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0) code = "cn";

            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", code + ".ini");
                if (File.Exists(file))
                {
                    string[] lines;
                    try { lines = File.ReadAllLines(file, new UTF8Encoding(false)); }
                    catch { lines = File.ReadAllLines(file, Encoding.Default); }

                    foreach (string raw in lines)
                    {
                        string line = (raw ?? "").Trim();
                        // Section headers are skipped but not tracked, so keys from every section
                        // share one table and a later duplicate overwrites an earlier one.
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) continue;

                        int idx = line.IndexOf('=');
                        // idx <= 0 drops lines with no '=' and lines that start with '='.
                        if (idx <= 0) continue;

                        string k = line.Substring(0, idx).Trim();
                        if (k.Length == 0) continue;
                        // A literal backslash-n in the value becomes a real line break.
                        dict[k] = line.Substring(idx + 1).Trim().Replace("\\n", "\n");
                    }
                }
            }
            catch
            {
            }

            // The table is swapped in only once it is fully built.
            _dict = dict;
            _code = code;
        }

        /// <summary>当前语言的文字；没有该 key（或为空）时返回 fallback</summary>
        public static string TMulti(string key, string fallback)
        {
            try
            {
                if (_dict == null) Load(_code);
                string val;
                if (key != null && _dict.TryGetValue(key, out val) && !string.IsNullOrEmpty(val))
                    return val;
            }
            catch
            {
            }
            return fallback ?? "";
        }

        public static string T(string key, string fallback)
        {
            return TMulti(key, fallback);
        }
    }
}
