/*
 * Shows placeholder text in an empty TextBox by sending the native cue-banner message to its
 * window handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraveLio
{
    internal static class WinFormsCueBanner
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, string lParam);

        public static void SetCue(TextBox tb, string text)
        {
            if (tb == null) return;
            // SendMessage needs an existing handle, and CreateControl forces one so a banner can
            // be set before the form is shown.
            if (!tb.IsHandleCreated) tb.CreateControl();
            SendMessage(tb.Handle, EM_SETCUEBANNER, 0, text ?? "");
        }
    }
}
