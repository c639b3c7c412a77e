/*
 * Shows a fixed, topmost dialog that reports the progress of a cash payment. The constructor
 * builds a title, a two-column table of caption and value rows with a marquee progress bar, and a
 * Cancel button, then fills in the total. Callers then report progress with UpdateStatus and close
 * the dialog after a delay with CloseLater. Both methods can be called from any thread, because
 * they move onto the UI thread with BeginInvoke.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace DraveLio
{
    public class FormCheckoutStatus : Form
    {
        private readonly Label lblTotal;
        private readonly Label lblPaid;
        private readonly Label lblChange;
        private readonly Label lblState;
        private readonly ProgressBar pb;
        /// <summary>
        /// Holds the pending delayed-close timer, or null; CloseLater replaces it, so only the
        /// latest request closes the form.
        /// </summary>
        private System.Windows.Forms.Timer _closeTimer;

        public FormCheckoutStatus(decimal total)
        {
            Text = Lang.TMulti("cashdro.title", "现金收款（CashDro）");
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;

            ClientSize = new System.Drawing.Size(400, 300);
            Font = new System.Drawing.Font("Microsoft YaHei", 10f);

            var fontTitle = new System.Drawing.Font("Microsoft YaHei", 12f, System.Drawing.FontStyle.Bold);
            var fontBoldSmall = new System.Drawing.Font("Microsoft YaHei", 10f, System.Drawing.FontStyle.Bold);
            var fontValue = new System.Drawing.Font("Microsoft YaHei", 11f, System.Drawing.FontStyle.Regular);

            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = fontTitle,
                Text = Lang.TMulti("cashdro.put_cash", "请在 CashDro 投入现金")
            };
            Controls.Add(title);

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 10, 18, 10),
                ColumnCount = 2,
                RowCount = 5
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Rows 0 to 3 are 38 px high for the caption and value pairs, and row 4 is 44 px high
            // for the progress bar, which spans both columns.
            for (int i = 0; i < 5; i++)
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 4 ? 44f : 38f));

            Controls.Add(table);
            // Bringing the Fill-docked table to the front makes docking lay it out last, so it
            // takes only the space left by the top title and the bottom button panel.
            table.BringToFront();

            lblTotal = AddRow(table, 0, Lang.TMulti("cashdro.total", "总金额："), fontBoldSmall, fontValue);
            lblPaid = AddRow(table, 1, Lang.TMulti("cashdro.paid", "已收："), fontBoldSmall, fontValue);
            lblChange = AddRow(table, 2, Lang.TMulti("cashdro.change", "找零："), fontBoldSmall, fontValue);
            lblState = AddRow(table, 3, Lang.TMulti("cashdro.state", "状态："), fontBoldSmall, fontValue);

            pb = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25
            };
            table.Controls.Add(pb, 0, 4);
            table.SetColumnSpan(pb, 2);

            var panelBtns = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                Padding = new Padding(12, 8, 12, 10)
            };
            Controls.Add(panelBtns);

            var btn = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Dock = DockStyle.Right,
                Width = 90,
                Height = 34
            };
            btn.Click += (s, e) =>
            {
                // Setting DialogResult first tells a ShowDialog caller that the payment was
                // cancelled.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            panelBtns.Controls.Add(btn);

            // Amounts show two decimals and a euro sign, so 12.5 becomes "12.50 €"; paid and
            // change start at zero.
            lblTotal.Text = total.ToString("0.00") + " €";
            lblPaid.Text = "0.00 €";
            lblChange.Text = "0.00 €";
            lblState.Text = Lang.TMulti("cashdro.waiting", "等待 CashDro…");
        }

        /// <summary>
        /// Puts a caption label in column 0 and a right-aligned value label, starting as "-", in
        /// column 1 of the given row. It returns the value label so the form can update it later.
        /// </summary>
        private static Label AddRow(TableLayoutPanel t, int row, string key, Font keyFont, Font valFont)
        {
            var k = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = keyFont,
                Text = key
            };

            var v = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Font = valFont,
                Text = "-"
            };

            t.Controls.Add(k, 0, row);
            t.Controls.Add(v, 1, row);
            return v;
        }

        public void UpdateStatus(decimal paid, decimal change, string state)
        {
            // Calls that arrive after the form is disposed do nothing.
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                // Runs the same call again on the UI thread without waiting for it.
                BeginInvoke(new Action(() => UpdateStatus(paid, change, state)));
                return;
            }

            lblPaid.Text = paid.ToString("0.00") + " €";
            lblChange.Text = change.ToString("0.00") + " €";
            // A null or blank state is shown as "-".
            lblState.Text = string.IsNullOrWhiteSpace(state) ? "-" : state;

            // The marquee stops and the bar shows full when the state is "F" in any case, or
            // contains the localized done or cancel word. A null state makes the ?. comparisons
            // false.
            if (string.Equals(state, "F", StringComparison.OrdinalIgnoreCase)
                || state?.IndexOf(Lang.TMulti("cashdro.done_word", "完成"), StringComparison.OrdinalIgnoreCase) >= 0
                || state?.IndexOf(Lang.TMulti("cashdro.cancel_word", "取消"), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pb.Style = ProgressBarStyle.Blocks;
                pb.Value = 100;
            }
        }

        public void CloseLater(int ms = 800)
        {
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => CloseLater(ms)));
                return;
            }

            // Any earlier timer is stopped and disposed, so repeated calls restart the countdown
            // and do not stack closes.
            if (_closeTimer != null)
            {
                _closeTimer.Stop();
                _closeTimer.Dispose();
                _closeTimer = null;
            }

            _closeTimer = new System.Windows.Forms.Timer();
            // The delay is at least 50 ms, so CloseLater(0) waits 50 ms.
            _closeTimer.Interval = Math.Max(50, ms);
            _closeTimer.Tick += (s, e) =>
            {
                // The timer fires once: it disposes itself before closing the form, and any
                // exception from Close is swallowed.
                _closeTimer.Stop();
                _closeTimer.Dispose();
                _closeTimer = null;
                try { Close(); } catch { }
            };
            _closeTimer.Start();
        }
    }
}
