/*
 * Starts the updater window with auto mode on when any argument equals "--auto" in any letter
 * case; WinForms requires the STA thread attribute.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace QuareMex
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {

            bool autoMode = args != null && args.Any(a => string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdater(autoMode));
        }
    }
}
