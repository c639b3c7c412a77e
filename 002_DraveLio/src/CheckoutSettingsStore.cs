/*
 * Keeps two checkout print flags in static fields and stores them in the Checkout section of
 * Local_Settings.ini next to the executable through LocalIni; Load reads them and Save writes
 * them.
 */
using System.IO;

namespace DraveLio
{
    public static class CheckoutSettingsStore
    {
        private const string Section = "Checkout";

        private static string IniPath =>
            Path.Combine(System.Windows.Forms.Application.StartupPath, "Local_Settings.ini");

        public static bool PrintTicket = true;
        public static bool PrintA4 = false;

        public static void Load()
        {
            // Only a stored value of exactly 1 counts as true; when a key is missing, the ticket
            // is printed and the A4 copy is not.
            PrintTicket = LocalIni.ReadInt(IniPath, Section, "PrintTicket", 1) == 1;
            PrintA4 = LocalIni.ReadInt(IniPath, Section, "PrintA4", 0) == 1;
        }

        public static void Save()
        {
            LocalIni.WriteString(IniPath, Section, "PrintTicket", PrintTicket ? "1" : "0");
            LocalIni.WriteString(IniPath, Section, "PrintA4", PrintA4 ? "1" : "0");
        }
    }
}
