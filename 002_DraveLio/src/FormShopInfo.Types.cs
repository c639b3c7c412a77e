/*
 * Nested helpers for the shop info form. The first reads stored activation settings, the second
 * builds a hashed hardware fingerprint, and the rest are small enums and a display item for
 * receipt languages. IsActivated counts only as activated when the "Activated" setting equals "1"
 * and a non-blank bound UUID is stored. GetDeviceUuid joins CPU registry values, the system volume
 * serial and the machine GUID, then hashes them with SHA-256 into lowercase hex. The helpers
 * behind it return empty strings on failure, so a missing part weakens the fingerprint instead of
 * throwing.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        private static partial class LicenseStateMini
        {
            public static bool IsActivated()
            {
                try
                {
                    string activated = (LocalSettings.Get(SECTION, "Activated", "0") ?? "0");
                    bool activatedFlag = activated == "1";
                    string bindUuid = (LocalSettings.Get(SECTION, "BindUuid", "") ?? "").Trim();
                    // Both conditions are required: Activated "1" with an empty or whitespace
                    // BindUuid returns false, and any exception while reading settings also yields
                    // false.
                    return activatedFlag && bindUuid.Length > 0;
                }
                catch { return false; }
            }
        }

        private static class DeviceIdHelper
        {
            /// <summary>
            /// With CharSet.Unicode the call binds to the wide-character form, which matches the
            /// StringBuilder buffers passed below.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool GetVolumeInformation(
                string lpRootPathName,
                StringBuilder lpVolumeNameBuffer,
                int nVolumeNameSize,
                out uint lpVolumeSerialNumber,
                out uint lpMaximumComponentLength,
                out uint lpFileSystemFlags,
                StringBuilder lpFileSystemNameBuffer,
                int nFileSystemNameSize);

            private static string ReadReg(string keyPath, string valueName)
            {
                try
                {
                    // Registry.GetValue gives null when the key is absent and the default "" when
                    // only the value is missing, so both cases end as an empty string.
                    object v = Microsoft.Win32.Registry.GetValue(keyPath, valueName, "");
                    return v == null ? "" : v.ToString().Trim();
                }
                catch
                {
                    return "";
                }
            }

            private static string GetSystemVolumeSerial()
            {
                try
                {
                    // Takes the drive root of the system directory, for example "C:\" from
                    // "C:\Windows\system32", so the serial belongs to the Windows volume.
                    string root = Path.GetPathRoot(Environment.SystemDirectory);
                    uint serial, maxComp, flags;

                    StringBuilder volumeNameBuffer = new StringBuilder(261);
                    StringBuilder fsNameBuffer = new StringBuilder(261);

                    bool ok = GetVolumeInformation(
                        root,
                        volumeNameBuffer,
                        volumeNameBuffer.Capacity,
                        out serial,
                        out maxComp,
                        out flags,
                        fsNameBuffer,
                        fsNameBuffer.Capacity);

                    // X8 pads to eight uppercase hex digits, so serial 0x1A2B becomes "00001A2B";
                    // a failed call gives "".
                    return ok ? serial.ToString("X8") : "";
                }
                catch
                {
                    return "";
                }
            }

            public static string GetDeviceUuid()
            {
                string machineGuid = ReadReg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
                string cpuName = ReadReg(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
                string cpuId = ReadReg(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier");
                string volumeSerial = GetSystemVolumeSerial();

                // The part order and the "|" separators are part of the fingerprint, and changing
                // either changes every computed device UUID.
                string raw =
                    (cpuName ?? "").Trim() + "|" +
                    (cpuId ?? "").Trim() + "|" +
                    (volumeSerial ?? "").Trim() + "|" +
                    (machineGuid ?? "").Trim();

                if (string.IsNullOrWhiteSpace(raw) || raw == "||") raw = Environment.MachineName;

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    StringBuilder hex = new StringBuilder(bytes.Length * 2);
                    // Each of the 32 hash bytes becomes two lowercase hex digits, which gives a
                    // 64-character identifier.
                    foreach (byte b in bytes) hex.Append(b.ToString("x2"));
                    return hex.ToString();
                }
            }
        }

        private enum SmsSceneTab
        {
            Sale = 0,
            Points = 1,
            Booking = 2,
            Marketing = 3,
            BudgetPrint = 4
        }

        private enum PrintDocTab
        {
            Ticket = 0,
            Invoice = 1,
            Vale = 2,
            Quotation = 3
        }

        /// <summary>
        /// ToString returns Name, so a list control shows the readable name while Code stays
        /// available on the selected item.
        /// </summary>
        private class ReceiptLanguageItem
        {
            public ReceiptLanguageItem(string code, string name)
            {
                Code = code;
                Name = name;
            }

            public string Code { get; private set; }
            public string Name { get; private set; }
            public override string ToString() => Name;
        }
    }
}
