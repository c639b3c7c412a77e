/*
 * Reads three printer names from the Printer section of Local_Settings.ini into static fields,
 * once per process; an empty string means no printer is set.
 */
using System.IO;

namespace DraveLio
{
    public static class PrinterSettingsStore
    {
        public static string TicketPrinter = "";
        public static string ReportPrinter = "";
        public static string A4Printer = "";

        private static bool _loaded = false;
        private const string Section = "Printer";

        private static string IniPath =>
            Path.Combine(System.Windows.Forms.Application.StartupPath, "Local_Settings.ini");

        public static void Load()
        {
            // Later calls return at once, so edits to the file after the first Load are not read.
            if (_loaded) return;
            _loaded = true;

            // ReadString 可以直接返回空串代表没配置（不影响逻辑）
            TicketPrinter = LocalIni.ReadString(IniPath, Section, "TicketPrinter", "");
            ReportPrinter = LocalIni.ReadString(IniPath, Section, "reportprinter", "");
            A4Printer = LocalIni.ReadString(IniPath, Section, "A4Printer", "");
        }
    }
}
