/*
 * Builds a hardware-derived device ID by reading CPU, board and system-disk identifiers through
 * WMI, joining them into one labeled string and hashing it with SHA-256 into 64 uppercase hex
 * characters. Each source turns missing or blank data into a "LABEL_EMPTY" marker, so a hash is
 * still produced when only part of the data is readable. The disk lookup follows WMI associations
 * from the system drive letter to its partition and then to its physical drive, and otherwise
 * falls back to a plain Win32_DiskDrive query. An exception in the outer method returns a string
 * of 64 '0' characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DraveLio
{
    internal static class DeviceFingerprint
    {
        public static string GetStableDeviceId()
        {
            try
            {
                string cpu = GetCpuId();
                string board = GetBoardId();
                string disk = GetSystemDiskId();

                // Uppercasing the joined string means case differences in WMI values do not change
                // the hash.
                string raw = ("CPU=" + cpu + "|BOARD=" + board + "|DISK=" + disk).Trim().ToUpperInvariant();
                raw = new string(raw.Where(ch => ch >= 32 && ch <= 126).ToArray()); // keep printable
                // Removing spaces means differences in space padding inside WMI values do not
                // change the hash.
                raw = raw.Replace(" ", "");

                using (SHA256 sha = SHA256.Create())
                {
                    // After filtering, the string holds only ASCII, so its UTF-8 bytes match the
                    // ASCII bytes.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    return BytesToHex(h); // 64 hex
                }
            }
            catch
            {
                // Returns the same length as a real hash (64 chars).
                return new string('0', 64);
            }
        }

        private static string GetCpuId()
        {
            // Prefer ProcessorId, fallback to several fields
            string cpu = WmiGetFirstNonEmpty("SELECT ProcessorId, UniqueId, Name FROM Win32_Processor",
                                             new string[] { "ProcessorId", "UniqueId", "Name" });
            // The first processor's ProcessorId is used if it passes IsBadSerial; otherwise its
            // UniqueId, then its Name, then the next processor.
            return NormalizeId(cpu, "CPU");
        }

        private static string GetBoardId()
        {
            // Win32_ComputerSystemProduct: UUID
            // Win32_BaseBoard: SerialNumber (vendor dependent)
            string uuid = WmiGetFirstNonEmpty("SELECT UUID FROM Win32_ComputerSystemProduct",
                                              new string[] { "UUID" });

            // If both lookups return null, the joined value is "|", which is not blank, so
            // NormalizeId returns "|" rather than "BOARD_EMPTY".
            string board = WmiGetFirstNonEmpty("SELECT SerialNumber, Product FROM Win32_BaseBoard",
                                               new string[] { "SerialNumber", "Product" });

            // Combine both identifiers
            return NormalizeId(uuid + "|" + board, "BOARD");
        }

        private static string GetSystemDiskId()
        {
            // Identify the physical disk that backs the Windows system drive (usually C:)
            string sysRoot = Path.GetPathRoot(Environment.SystemDirectory); // "C:\"
            // When the path root is blank, "C:\" is used.
            if (string.IsNullOrWhiteSpace(sysRoot)) sysRoot = "C:\\";

            // Win32_LogicalDisk.DeviceID = "C:"
            string logicalDeviceId = sysRoot.TrimEnd('\\'); // "C:"

            try
            {
                // 1) get Win32_DiskPartition object associated with the logical disk
                string partitionDeviceId = WmiAssocGetFirstNonEmpty(
                    "Win32_LogicalDisk.DeviceID='" + EscapeWmiString(logicalDeviceId) + "'",
                    "Win32_LogicalDiskToPartition",
                    "Win32_DiskPartition",
                    new string[] { "DeviceID" }
                );

                if (!string.IsNullOrWhiteSpace(partitionDeviceId))
                {
                    // 2) get Win32_DiskDrive object associated with that partition
                    string diskDriveDeviceId = WmiAssocGetFirstNonEmpty(
                        "Win32_DiskPartition.DeviceID='" + EscapeWmiString(partitionDeviceId) + "'",
                        "Win32_DiskDriveToDiskPartition",
                        "Win32_DiskDrive",
                        new string[] { "DeviceID" }
                    );

                    // 3) fetch serial-like identifiers from physical drive
                    if (!string.IsNullOrWhiteSpace(diskDriveDeviceId))
                    {
                        // Takes the first non-blank, non-placeholder value among SerialNumber,
                        // PNPDeviceID, Model and Size.
                        string serial = WmiGetFirstNonEmpty(
                            "SELECT SerialNumber, PNPDeviceID, Model, Size FROM Win32_DiskDrive WHERE DeviceID='" + EscapeWmiString(diskDriveDeviceId) + "'",
                            new string[] { "SerialNumber", "PNPDeviceID", "Model", "Size" }
                        );

                        // Win32_PhysicalMedia keyed by Tag = DiskDrive.DeviceID (preferred when present)
                        string serial2 = WmiGetFirstNonEmpty(
                            "SELECT SerialNumber, Tag FROM Win32_PhysicalMedia WHERE Tag='" + EscapeWmiString(diskDriveDeviceId) + "'",
                            new string[] { "SerialNumber" }
                        );

                        // The Win32_PhysicalMedia serial wins when present; otherwise the
                        // Win32_DiskDrive value is used, and a null from both becomes
                        // "DISK_EMPTY".
                        string chosen = !string.IsNullOrWhiteSpace(serial2) ? serial2 : serial;
                        return NormalizeId(chosen, "DISK");
                    }
                }
            }
            catch { }

            // Fallback: just take the first Win32_DiskDrive serial-like id
            string fallback = WmiGetFirstNonEmpty(
                "SELECT SerialNumber, PNPDeviceID, Model, Size FROM Win32_DiskDrive ORDER BY Index",
                new string[] { "SerialNumber", "PNPDeviceID", "Model", "Size" }
            );
            // A null or blank result becomes "DISK_EMPTY".
            return NormalizeId(fallback, "DISK");
        }

        // --------------------------
        // WMI helpers
        // --------------------------

        private static string WmiGetFirstNonEmpty(string query, string[] propsByPriority)
        {
            // Objects are scanned in the order WMI returns them, and within each object the
            // properties are tried by priority. A value is accepted only if it is non-blank and
            // not rejected by IsBadSerial. A failed query returns null.
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        foreach (string p in propsByPriority)
                        {
                            object v = null;
                            // Reading a property the object lacks throws; swallowing the error
                            // lets the next property be tried.
                            try { v = mo[p]; } catch { }
                            string s = v == null ? null : Convert.ToString(v);
                            if (!string.IsNullOrWhiteSpace(s) && !IsBadSerial(s))
                                return s;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// ASSOCIATORS OF {SourcePath} WHERE AssocClass=... ResultClass=...
        /// </summary>
        private static string WmiAssocGetFirstNonEmpty(string sourcePath, string assocClass, string resultClass, string[] propsByPriority)
        {
            try
            {
                // For the system drive this yields "ASSOCIATORS OF
                // {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition
                // ResultClass=Win32_DiskPartition".
                string q =
                    "ASSOCIATORS OF {" + sourcePath + "} " +
                    "WHERE AssocClass=" + assocClass + " ResultClass=" + resultClass;

                using (var searcher = new ManagementObjectSearcher(q))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        foreach (string p in propsByPriority)
                        {
                            object v = null;
                            try { v = mo[p]; } catch { }
                            string s = v == null ? null : Convert.ToString(v);
                            // Unlike WmiGetFirstNonEmpty, this accepts any non-blank value without
                            // the IsBadSerial check.
                            if (!string.IsNullOrWhiteSpace(s)) return s;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static bool IsBadSerial(string s)
        {
            if (s == null) return true;
            // Values are compared after trimming and uppercasing, so " 0 " counts as a
            // placeholder.
            string t = s.Trim().ToUpperInvariant();
            if (t == "" || t == "0" || t == "0000000000000000" || t == "00000000-0000-0000-0000-000000000000") return true;

            // Common placeholder values
            if (t.Contains("TO BE FILLED BY O.E.M")) return true;

            return false;
        }

        private static string NormalizeId(string s, string label)
        {
            if (string.IsNullOrWhiteSpace(s)) return label + "_EMPTY";
            // Keeps only ASCII 32–126 and then trims: "  AB12 \t" becomes "AB12".
            string x = new string(s.Where(ch => ch >= 32 && ch <= 126).ToArray());
            x = x.Trim();

            x = x.Replace("\r", "").Replace("\n", "").Replace("\t", "");

            // A value made only of control characters or spaces ends up blank and is reported as
            // "LABEL_EMPTY".
            if (string.IsNullOrWhiteSpace(x)) return label + "_EMPTY";
            return x;
        }

        private static string EscapeWmiString(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled and single quotes doubled, so "a'b" becomes "a''b".
            return s.Replace("\\", "\\\\").Replace("'", "''");
        }

        private static string BytesToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // "X2" writes each byte as two uppercase hex digits, so 32 SHA-256 bytes give 64
            // characters.
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("X2"));
            return sb.ToString();
        }
    }
}
