/*
 * Reads and writes string, int and bool values in an INI file in the executable's folder through
 * the Win32 GetPrivateProfileString and WritePrivateProfileString calls. Integers are stored as
 * decimal text and booleans as 1 or 0. The path is resolved again on every call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DraveLio
{
    /// <summary>
    /// 本地 INI 配置（程序目录下的 Local_Settings.ini）
    /// </summary>
    public static class LocalSettings
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
            string section, string key, string defaultValue,
            StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(
            string section, string key, string value, string filePath);

        /// <summary>
        /// 在程序目录查找 Local_Settings.ini；
        /// 若不存在：返回 程序目录/Local_Settings.ini 作为默认写入路径
        /// </summary>
        private static string IniPath
        {
            get
            {
                return ResolveIniPath();
            }
        }

        /// <summary>
        /// Returns Local_Settings.ini in the application base directory whether or not it exists;
        /// the first Set creates the file through WritePrivateProfileString.
        /// </summary>
        private static string ResolveIniPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            string p1 = Path.Combine(baseDir, "Local_Settings.ini");
            string p2 = Path.Combine(baseDir, "Local_Settings.ini");

            string bd1 = Path.Combine(baseDir, "Local_Settings.ini");

            if (File.Exists(p1)) return p1;
            if (File.Exists(p2)) return p2;
            if (File.Exists(bd1)) return bd1;
            return p1; // 默认：写 DraveLio.exe 同目录的 Local_Settings.ini
        }

        public static string Get(string section, string key, string defaultValue = "")
        {
            // A missing file or key yields defaultValue, and values longer than 1023 characters
            // come back cut to fit this fixed buffer.
            StringBuilder sb = new StringBuilder(1024);
            GetPrivateProfileString(section, key, defaultValue, sb, sb.Capacity, IniPath);
            return sb.ToString();
        }

        public static int GetInt(string section, string key, int defaultValue = 0)
        {
            int v;
            // A stored value that is not an integer, such as "yes", falls back to defaultValue
            // rather than throwing.
            return int.TryParse(Get(section, key, defaultValue.ToString()), out v) ? v : defaultValue;
        }

        public static bool GetBool(string section, string key, bool defaultValue = false)
        {
            // Only 1 reads as true and 2 reads as false, while non-numeric text such as "true"
            // falls back to the default.
            return GetInt(section, key, defaultValue ? 1 : 0) == 1;
        }

        public static void Set(string section, string key, string value)
        {
            // Null is written as an empty string, so the key stays present with no value instead
            // of being removed.
            WritePrivateProfileString(section, key, value ?? "", IniPath);
        }

        public static void Set(string section, string key, int value)
        {
            Set(section, key, value.ToString());
        }

        public static void Set(string section, string key, bool value)
        {
            Set(section, key, value ? "1" : "0");
        }
    }
}
