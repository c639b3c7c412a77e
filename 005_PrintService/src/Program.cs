/*
 * Entry point: runs the tray context's message loop until it exits.
 */
using System;
using System.Windows.Forms;

namespace PrintService
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new TrayAppContext());
        }
    }
}
