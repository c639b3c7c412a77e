/*
 * Reads and writes local settings in two file layouts. LocalSettingsManager treats
 * Local_Settings.ini as flat Section_Key=value lines at a path relative to the process's current
 * directory. IniFile calls the Win32 GetPrivateProfileString and WritePrivateProfileString
 * functions on a caller-given path that uses [Section] headers. A value written through one class
 * is stored in a layout the other class does not read.
 */
using DA;
using DraveLio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DraveLio
{
    public static class LocalSettingsManager
    {
        /// <summary>
        /// A relative path is resolved against the current working directory at each access, and
        /// that directory need not be the program folder.
        /// </summary>
        private static readonly string SettingsPath = "Local_Settings.ini";

        /// <summary>
        /// Returns the value of the first line whose text before the first '=' equals section_key,
        /// ignoring case and surrounding spaces. For example, "Backup_AutoBackupDays = 3" yields
        /// "3". Values may contain further '=' characters. A missing file, no match or any read
        /// error gives defaultValue.
        /// </summary>
        public static string Get(string section, string key, string defaultValue)
        {
            try
            {
                if (!File.Exists(SettingsPath)) return defaultValue;

                // 使用常规方式直接读取键值对，绕过路径中 $ 对底层 Win32 API 的干扰
                string[] lines = File.ReadAllLines(SettingsPath);
                string compositeKeyToSearch = section + "_" + key;

                foreach (string line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line) && line.Contains("="))
                    {
                        int eqIdx = line.IndexOf("=", StringComparison.Ordinal);
                        string lineKey = line.Substring(0, eqIdx).Trim();
                        string lineVal = line.Substring(eqIdx + 1).Trim();

                        if (lineKey.Equals(compositeKeyToSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            return lineVal;
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        public static int GetInt(string section, string key, int defaultValue)
        {
            string val = Get(section, key, defaultValue.ToString());
            // A stored value that is not a 32-bit integer, such as "abc" or one out of range,
            // gives defaultValue.
            if (int.TryParse(val, out int result)) return result;
            return defaultValue;
        }

        /// <summary>
        /// Rewrites the whole file. Existing key=value lines are loaded into a case-insensitive
        /// dictionary, where a later duplicate key overwrites an earlier one. The target key is
        /// then set and every entry is written back as key=value. Lines without '=' are not carried
        /// over, and any error is swallowed.
        /// </summary>
        public static void Set(string section, string key, string value)
        {
            try
            {
                var currentSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // 1. 读取现有的所有行并解析到字典
                if (File.Exists(SettingsPath))
                {
                    foreach (string line in File.ReadAllLines(SettingsPath))
                    {
                        if (!string.IsNullOrWhiteSpace(line) && line.Contains("="))
                        {
                            int eqIdx = line.IndexOf("=", StringComparison.Ordinal);
                            string k = line.Substring(0, eqIdx).Trim();
                            string v = line.Substring(eqIdx + 1).Trim();
                            currentSettings[k] = v;
                        }
                    }
                }

                // 2. 更新或添加目标键值
                string compositeKeyToSave = section + "_" + key;
                currentSettings[compositeKeyToSave] = value;

                // 3. 将所有数据写回硬盘
                using (StreamWriter sw = new StreamWriter(SettingsPath, false))
                {
                    foreach (var kvp in currentSettings)
                    {
                        sw.WriteLine(kvp.Key + "=" + kvp.Value);
                    }
                }
            }
            catch { }
        }

        public static void Set(string section, string key, int value)
        {
            Set(section, key, value.ToString());
        }
    }

    public static class IniFile
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string defaultValue,
            System.Text.StringBuilder retVal,
            int size,
            string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(
            string section,
            string key,
            string value,
            string filePath);

        /// <summary>
        /// Values longer than the 2048-character buffer come back truncated. A missing key or file
        /// yields defaultValue from the API itself; the catch only covers a failure of the call.
        /// When filePath has no directory part, the profile functions look in the Windows
        /// directory, and CheckAutoBackup passes an absolute path.
        /// </summary>
        public static string ReadString(string filePath, string section, string key, string defaultValue = "")
        {
            try
            {
                var sb = new System.Text.StringBuilder(2048);
                GetPrivateProfileString(section, key, defaultValue, sb, sb.Capacity, filePath);
                return sb.ToString();
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int ReadInt(string filePath, string section, string key, int defaultValue = 0)
        {
            string v = ReadString(filePath, section, key, defaultValue.ToString());
            int n;
            // Non-numeric or out-of-range text falls back to defaultValue.
            return int.TryParse(v, out n) ? n : defaultValue;
        }

        public static void WriteString(string filePath, string section, string key, string value)
        {
            // A null value is turned into an empty string, so the key is written with an empty
            // value instead of being deleted. The API's boolean result is ignored, so a failed
            // write goes unnoticed.
            try { WritePrivateProfileString(section, key, value ?? "", filePath); }
            catch { }
        }

        public static void WriteInt(string filePath, string section, string key, int value)
        {
            WriteString(filePath, section, key, value.ToString());
        }
    }
}
