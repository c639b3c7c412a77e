/*
 * Reads the Key=Value settings in PrintTemplate.ini beside the program into one process-wide
 * dictionary and returns them with defaults that callers supply. Get loads the file on first use,
 * Reload reads it again, and GetFloat parses numbers through Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrintService
{
    /// <summary>
    /// Kitchen ticket template values (Key=Value lines of PrintTemplate.ini in the application
    /// folder, as written by PrintTemplateEditor). Read once and kept until Reload.
    /// </summary>
    internal static class PrintTemplateCache
    {
        private const string FileName = "PrintTemplate.ini";
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _values;

        public static void Reload()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int i = line.IndexOf('=');
                    // Skips blank lines, lines with no key before '=', ';' comment lines and '['
                    // section headers.
                    if (i <= 0 || line.StartsWith(";") || line.StartsWith("[")) continue;
                    // Keys match case-insensitively, and a later duplicate key replaces an earlier
                    // one.
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            // The whole new dictionary is swapped in under the lock, so Get sees either the old
            // set or the new one, never a half-read file.
            lock (_lock) _values = values;
        }

        public static string Get(string key, string defaultValue)
        {
            if (_values == null)
            {
                // A broken file leaves the defaults in place rather than stopping the print.
                try { Reload(); } catch { lock (_lock) _values = new Dictionary<string, string>(); }
            }
            string value;
            // A blank value counts as missing, so the default is returned.
            lock (_lock) return _values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            float f;
            // Parsing uses the invariant culture, so a dot is the decimal point. Zero, negative or
            // unparsable text such as "0" or "abc" gives the default.
            return float.TryParse(Get(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) && f > 0 ? f : defaultValue;
        }
    }
}
