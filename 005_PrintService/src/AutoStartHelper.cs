using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrintService
{
    internal static class AutoStartHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "OBSAREN PrintService";

        /// <summary>
        /// Writes this executable into the current user's Run key when the entry is missing or
        /// points elsewhere. Failures (no registry rights) are ignored.
        /// </summary>
        public static void EnsureAutoStart()
        {
            try
            {
                string command = "\"" + Application.ExecutablePath + "\"";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (key == null) return;
                    string current = key.GetValue(ValueName) as string;
                    if (!string.Equals(current, command, StringComparison.OrdinalIgnoreCase))
                        key.SetValue(ValueName, command);
                }
            }
            catch
            {
            }
        }
    }
}
