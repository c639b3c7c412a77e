/*
 * Shows a small fixed dialog that displays the status of a CashDro cash payment: the amount due,
 * paid, change, remaining and a state line. A one-second timer keeps the Cancel button disabled
 * for five seconds and shows the countdown on the button. Callers push values through
 * UpdateAmounts and can also call MarkDone, MarkCancelled or MarkFailed directly. A state of "C"
 * or "F" closes the form through a reusable close timer. Cancel never closes the form itself; it
 * only sets CancelRequested and waits for the next reported state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 轻量 CashDro 状态窗：全白、简洁、方便收银员看清楚（不遮挡主窗体）。
    /// </summary>
    internal class FormCashDroStatus : Form
    {
        /// <summary>
        /// Fixed palette for the white background, main text, secondary grey text and the thin
        /// divider lines.
        /// </summary>
        private readonly Color BG = Color.White;
        private readonly Color TEXT = Color.Black;
        private readonly Color SUB = Color.FromArgb(120, 120, 120);
        private readonly Color LINE = Color.FromArgb(225, 225, 225);

        private Label lblTitle;
        private Label lblState;

        private Label vNeed;
        private Label vIn;
        private Label vOut;
        private Label vRemain;
        private Button btnCancel;

        /// <summary>
        /// Set only by the Cancel click and cleared by MarkCancelled; the form does not act on it
        /// beyond changing its labels.
        /// </summary>
        public bool CancelRequested { get; private set; }

        /// <summary>
        /// Seconds left before Cancel is enabled; StartCancelEnableCountdown resets it to 5 and
        /// each timer tick lowers it by one.
        /// </summary>
        private int _cancelCountdownSeconds = 5;

        /// <summary>
        /// Both timers are created on first use and then reused, so their Tick handlers are
        /// attached only once.
        /// </summary>
        private Timer _closeTimer;
        private Timer _cancelEnableTimer;
        /// <summary>
        /// Cancel caption without the countdown suffix, kept so the " (n)" part can be added and
        /// removed.
        /// </summary>
        private string _cancelBaseText;

        public FormCashDroStatus()
        {
            Text = "CashDro";
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            BackColor = BG;
            ClientSize = new Size(640, 420);

            // BuildUI must run first because StartCancelEnableCountdown returns early while
            // btnCancel is still null.
            BuildUI();
            StartCancelEnableCountdown();
        }

        private void BuildUI()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = BG,
                Padding = new Padding(22),
                ColumnCount = 1,
                RowCount = 7
            };

            // Rows from top to bottom hold the state line, title, spacer, 1 px divider, amount
            // grid, spacer and button. Inside 420 px minus 44 px of padding, the fixed rows use
            // 159 px, so the grid gets about 217 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));

            Controls.Add(root);

            lblState = new Label
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("cashdro.status_dash", "状态：-"),
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                ForeColor = SUB,
                TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(lblState, 0, 0);

            lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("cashdro.processing", "正在处理现金…"),
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                ForeColor = TEXT,
                TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(lblTitle, 0, 1);

            root.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = BG }, 0, 2);

            root.Controls.Add(new Panel { Dock = DockStyle.Fill, Height = 1, BackColor = LINE }, 0, 3);

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = BG,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(0, 8, 0, 0)
            };

            // The label column takes 55% and the value column takes 45%. Each of the four rows
            // gets a quarter of the grid height, about 52 px after the 8 px top padding.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));

            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            root.Controls.Add(grid, 0, 4);

            AddRow(grid, 0, Lang.TMulti("cashdro.amount_need", "应收金额"), out vNeed);
            AddRow(grid, 1, Lang.TMulti("cashdro.amount_paid", "已支付"), out vIn);
            AddRow(grid, 2, Lang.TMulti("cashdro.amount_change", "找零"), out vOut);
            AddRow(grid, 3, Lang.TMulti("cashdro.amount_remain", "剩余"), out vRemain);

            root.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = BG }, 0, 5);

            _cancelBaseText = Lang.TMulti("cashdro.btn_cancel", "取消");

            btnCancel = new Button
            {
                Dock = DockStyle.Fill,
                Text = _cancelBaseText + " (5)",
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                BackColor = BG,
                ForeColor = TEXT,
                FlatStyle = FlatStyle.Flat,
                Enabled = false // 倒计时结束前禁用，避免小埋手误触
            };
            btnCancel.FlatAppearance.BorderColor = LINE;
            btnCancel.FlatAppearance.BorderSize = 1;

            // Disables Cancel and switches the labels to the cancelling texts, but leaves the form
            // open until the backend reports its state.
            btnCancel.Click += (s, e) =>
            {
                if (!btnCancel.Enabled) return;
                // Stops the countdown so a late tick cannot put the " (n)" suffix back on the
                // button.
                if (_cancelEnableTimer != null) _cancelEnableTimer.Stop();
                CancelRequested = true;
                btnCancel.Enabled = false;
                btnCancel.Text = _cancelBaseText;
                lblTitle.Text = Lang.TMulti("cashdro.cancelling", Lang.TMulti("cashdro.cancelling", "正在取消…"));
                lblState.Text = Lang.TMulti("cashdro.status_cancelling", "状态：取消中");
                // 不关闭窗体，等待真实状态
            };
            root.Controls.Add(btnCancel, 0, 6);

            // Resets the four values, which AddRow also sets when it creates the labels.
            vNeed.Text = "€0.00";
            vIn.Text = "€0.00";
            vOut.Text = "€0.00";
            vRemain.Text = "€0.00";
        }

        private void StartCancelEnableCountdown()
        {
            _cancelCountdownSeconds = 5;
            if (btnCancel == null) return;
            btnCancel.Enabled = false;
            btnCancel.Text = _cancelBaseText + " (" + _cancelCountdownSeconds + ")";

            // Attaches the tick handler only once, so repeated calls do not stack handlers that
            // each lower the counter.
            if (_cancelEnableTimer == null)
            {
                _cancelEnableTimer = new Timer();
                _cancelEnableTimer.Interval = 1000;
                _cancelEnableTimer.Tick += (s, e) =>
                {
                    // Starting from 5, ticks one to four show (4) to (1). The fifth tick reaches
                    // 0, stops the timer and enables the button about five seconds after the
                    // start.
                    _cancelCountdownSeconds--;
                    if (_cancelCountdownSeconds <= 0)
                    {
                        _cancelEnableTimer.Stop();
                        // Leaves the button alone when cancel was already requested or the form
                        // has been disposed.
                        if (!CancelRequested && !IsDisposed)
                        {
                            btnCancel.Text = _cancelBaseText;
                            btnCancel.Enabled = true;
                        }
                    }
                    else
                    {
                        btnCancel.Text = _cancelBaseText + " (" + _cancelCountdownSeconds + ")";
                    }
                };
            }

            // Stopping before starting restarts the full one-second interval when the countdown is
            // already running.
            _cancelEnableTimer.Stop();
            _cancelEnableTimer.Start();
        }

        /// <summary>
        /// Puts one label and value pair in the given grid row. Each label sits in its own panel,
        /// which draws a divider line under it.
        /// </summary>
        private void AddRow(TableLayoutPanel grid, int row, string title, out Label valueLabel)
        {
            var t = new Label
            {
                Dock = DockStyle.Fill,
                Text = title,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                ForeColor = SUB,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 0, 0, 0)
            };

            valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "€0.00",
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                ForeColor = TEXT,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 2, 0)
            };

            var pL = new Panel { Dock = DockStyle.Fill, BackColor = BG };
            var pR = new Panel { Dock = DockStyle.Fill, BackColor = BG };

            pL.Controls.Add(t);
            pR.Controls.Add(valueLabel);

            pL.Paint += (s, e) =>
            {
                // Draws at Height - 1 so the line stays on the panel's last visible pixel row.
                using (var p = new Pen(LINE))
                    e.Graphics.DrawLine(p, 0, pL.Height - 1, pL.Width, pL.Height - 1);
            };
            pR.Paint += (s, e) =>
            {
                using (var p = new Pen(LINE))
                    e.Graphics.DrawLine(p, 0, pR.Height - 1, pR.Width, pR.Height - 1);
            };

            grid.Controls.Add(pL, 0, row);
            grid.Controls.Add(pR, 1, row);
        }

        public void UpdateAmounts(decimal need, decimal paidIn, decimal changeOut, string state)
        {
            // The remaining amount is clamped at zero, so need 10.00 and paid 12.00 show €0.00
            // here, while the change row shows changeOut.
            var remain = Math.Max(0m, need - paidIn);

            vNeed.Text = "€" + need.ToString("0.00");
            vIn.Text = "€" + paidIn.ToString("0.00");
            vOut.Text = "€" + changeOut.ToString("0.00");
            vRemain.Text = "€" + remain.ToString("0.00");

            // A null or blank state shows as "-". Other states are trimmed, so " f " is treated as
            // "F" below.
            var st = string.IsNullOrWhiteSpace(state) ? "-" : state.Trim();
            lblState.Text = Lang.TMulti("cashdro.status_prefix", Lang.TMulti("cashdro.status_prefix", "状态：")) + st;

            // "C" and "F" are handled as final states, compared without regard to case. Each
            // updates the labels and closes the form after 600 ms.
            if (string.Equals(st, "C", StringComparison.OrdinalIgnoreCase))
            {
                MarkCancelled();
                CloseLater(600);
            }
            else if (string.Equals(st, "F", StringComparison.OrdinalIgnoreCase))
            {
                MarkDone();
                CloseLater(600);
            }
            else
            {
                // For any other state the title follows CancelRequested, so a pending cancel stays
                // visible while amounts keep updating.
                if (CancelRequested)
                {
                    // 已点击取消，但后端还没返回“取消”状态，仍保持界面可见
                    lblTitle.Text = Lang.TMulti("cashdro.cancelling", Lang.TMulti("cashdro.cancelling", "正在取消…"));
                }
                else
                {
                    lblTitle.Text = Lang.TMulti("cashdro.processing", "正在处理现金…");
                }
            }
        }

        /// <summary>
        /// Leaves the state line as UpdateAmounts set it and only changes the title and the button.
        /// </summary>
        public void MarkDone()
        {
            if (_cancelEnableTimer != null) _cancelEnableTimer.Stop();
            lblTitle.Text = Lang.TMulti("cashdro.title_done", "完成");
            btnCancel.Text = _cancelBaseText;
            btnCancel.Enabled = false;
        }

        /// <summary>
        /// Clears CancelRequested after showing the cancelled texts, so the flag is false once
        /// cancellation is confirmed.
        /// </summary>
        public void MarkCancelled()
        {
            if (_cancelEnableTimer != null) _cancelEnableTimer.Stop();
            lblTitle.Text = Lang.TMulti("cashdro.title_cancelled", "已取消");
            lblState.Text = Lang.TMulti("cashdro.status_cancelled", "状态：已取消");
            btnCancel.Text = _cancelBaseText;
            btnCancel.Enabled = false;
            CancelRequested = false;
        }

        /// <summary>
        /// Enables Cancel straight away, without the countdown, and does not schedule a close.
        /// </summary>
        public void MarkFailed(string msg)
        {
            if (_cancelEnableTimer != null) _cancelEnableTimer.Stop();
            lblTitle.Text = Lang.TMulti("cashdro.title_failed", "失败");
            lblState.Text = Lang.TMulti("cashdro.error_prefix", "错误：") + msg;
            btnCancel.Text = _cancelBaseText;
            btnCancel.Enabled = true;
        }

        /// <summary>
        /// Closes the form after a delay, using one reused timer.
        /// </summary>
        public void CloseLater(int ms)
        {
            if (_closeTimer == null)
            {
                _closeTimer = new Timer();
                _closeTimer.Tick += (s, e) =>
                {
                    // Stops before Close so the handler runs only once per scheduled close.
                    _closeTimer.Stop();
                    Close();
                };
            }
            // Delays below 200 ms are raised to 200 ms, so CloseLater(50) waits 200 ms. Restarting
            // the timer means a second call replaces the earlier delay.
            _closeTimer.Interval = Math.Max(200, ms);
            _closeTimer.Stop();
            _closeTimer.Start();
        }
    }
}
