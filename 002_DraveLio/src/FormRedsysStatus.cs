/*
 * Shows a fixed, topmost wait window with a marquee progress bar, a message line and a cancel
 * button while a Redsys operation runs. Callers on any thread can change the message, disable
 * cancelling or schedule closing; each of these returns early once the form is disposed and
 * otherwise moves itself onto the UI thread with BeginInvoke. Pressing cancel sets CancelRequested
 * for callers to check, starts Redsys.CancelCurrentOperation on a background task without waiting
 * for it, and closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>고객 대기형(상태/진행) 작은 창</summary>
    public class FormRedsysStatus : Form
    {
        private Label lblTitle;
        private Label lblMsg;
        private ProgressBar bar;
        private Button btnCancel;

        /// <summary>
        /// Set only by the cancel button and never reset, so the caller can still read it after the
        /// window has closed.
        /// </summary>
        public bool CancelRequested { get; private set; } = false;

        public FormRedsysStatus()
        {
            BuildUI();
            // 창 아이콘
            Icon = new Icon(new MemoryStream(Properties.Resources.logo));
        }

        private void BuildUI()
        {
            // [i18n] 창 UI (제목/문구/취소버튼)
            Text = Lang.TMulti("redsys.ui_title", "刷卡");

            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box the title bar offers no close button, leaving the cancel button
            // or CloseLater to close the window.
            ControlBox = false;
            Width = 420; Height = 230;

            TopMost = true;

            lblTitle = new Label()
            {
                Text = Lang.TMulti("redsys.ui_header", "刷卡操作"),
                Font = new Font("Microsoft YaHei", 12, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 45, TextAlign = ContentAlignment.MiddleCenter
            };
            lblMsg = new Label()
            {
                Text = Lang.TMulti("redsys.ui_hint", "请客户在刷卡机上操作…"),
                Font = new Font("Microsoft YaHei", 10),
                Dock = DockStyle.Top, Height = 70, TextAlign = ContentAlignment.MiddleCenter
            };
            bar = new ProgressBar()
            {
                Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = 18
            };

            btnCancel = new Button()
            {
                Text = Lang.TMulti("redsys.ui_cancel", "取消交易"),
                Dock = DockStyle.Bottom,
                Height = 44
            };
            btnCancel.Click += (s, e) =>
            {
                CancelRequested = true;
                // Disabling the button first keeps a second click from starting another cancel
                // task.
                btnCancel.Enabled = false;
                // 背景執行，直接停止交易，不等回應
                try
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try { Redsys.CancelCurrentOperation(); } catch { }
                    });
                }
                catch { }
                try { this.Close(); } catch { }
            };

            Panel p = new Panel() { Dock = DockStyle.Fill, Padding = new Padding(16) };
            // Docked controls are laid out from the last one added, so adding the title last puts
            // it at the top, then the message, then the bar.
            p.Controls.Add(btnCancel);
            p.Controls.Add(bar);
            p.Controls.Add(lblMsg);
            p.Controls.Add(lblTitle);
            Controls.Add(p);
        }

        public void SetStatus(string msg)
        {
            if (this.IsDisposed) return;
            // BeginInvoke queues the call and returns at once, so the calling thread never waits
            // for the label update.
            if (this.InvokeRequired) { this.BeginInvoke((Action)(() => SetStatus(msg))); return; }
            try { if (lblMsg != null) lblMsg.Text = msg; } catch { }
        }

        public void DisableCancel()
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke((Action)DisableCancel); return; }
            btnCancel.Enabled = false;
        }

        public void CloseLater(int milliseconds)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke((Action)(() => CloseLater(milliseconds))); return; }
            var t = new System.Windows.Forms.Timer();
            // Clamped to at least 200 ms: CloseLater(0) waits 200 ms, CloseLater(1500) waits 1500
            // ms.
            t.Interval = Math.Max(200, milliseconds);
            // The timer stops and disposes itself on its first tick, so the close runs only once.
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); try { Close(); } catch { } };
            t.Start();
        }
    }
}
