using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 触屏模式（Modopantalla=1）：双击任意文本框时打开系统屏幕键盘（osk.exe）。
    /// </summary>
    internal static class KeyboardDoubleClickInstaller
    {
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            Application.AddMessageFilter(new DoubleClickFilter());
        }

        private sealed class DoubleClickFilter : IMessageFilter
        {
            private const int WM_LBUTTONDBLCLK = 0x0203;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_LBUTTONDBLCLK && Control.FromHandle(m.HWnd) is TextBoxBase)
                {
                    // Where there is no on-screen keyboard (or it cannot start) nothing happens.
                    try { Process.Start("osk.exe"); } catch { }
                }
                // The double-click still reaches the text box.
                return false;
            }
        }
    }
}
