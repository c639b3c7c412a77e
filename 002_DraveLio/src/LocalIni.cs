/*
 * Wraps the Win32 private profile functions for reading and writing INI values. The read helpers
 * fall back to a caller default, and ReadInt parses the text that ReadString returns.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DraveLio
{
    internal static class LocalIni
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string def,
            StringBuilder retVal,
            int size,
            string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(
            string section,
            string key,
            string val,
            string filePath);

        public static string ReadString(string iniPath, string section, string key, string def)
        {
            // Values longer than this buffer come back cut to its size.
            var sb = new StringBuilder(2048);
            GetPrivateProfileString(section, key, def ?? "", sb, sb.Capacity, iniPath);
            return sb.ToString();
        }

        public static int ReadInt(string iniPath, string section, string key, int def)
        {
            var s = ReadString(iniPath, section, key, def.ToString());
            // Text that is not a number, such as "yes", yields def; a missing key also yields def,
            // because def's own text comes back.
            return int.TryParse(s, out var v) ? v : def;
        }

        public static void WriteString(string iniPath, string section, string key, string val)
        {
            // A null value is written as an empty string.
            WritePrivateProfileString(section, key, val ?? "", iniPath);
        }
    }
}
