/*
 * A modal weighing dialog shows a scale reading with a stable or settling status, and can close
 * itself after a countdown, plus Graphics helpers that fill or outline rounded rectangles. The
 * caller pushes readings through SetWeight and SetStatus, then may call AutoCloseOk to arm a
 * shared WinForms timer. That timer counts down, sets DialogResult and closes the form.
 * OnFormClosed stops and disposes the timer. The extension methods build a rounded path in
 * RoundedRect and dispose it after one fill or draw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>称重对话框：显示电子秤重量与稳定状态，可定时自动确认。</summary>
    public class FormWeighAuto : Form
    {
        private readonly Label _lblTitle;
        private readonly Label _lblWeight;
        private readonly Label _lblHint;
        /// <summary>
        /// Created lazily on the first delayed AutoClose and reused by later calls until the form
        /// closes.
        /// </summary>
        private System.Windows.Forms.Timer _autoTimer;
        /// <summary>
        /// Milliseconds still to wait, reduced by the timer interval on each tick.
        /// </summary>
        private int _autoMsLeft;
        private DialogResult _autoResult = DialogResult.OK;

        public FormWeighAuto()
        {
            Text = Lang.TMulti("kb_auto_069", "称重");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 220);
            Font = new Font("Microsoft YaHei", 10f);

            _lblTitle = new Label
            {
                Text = Lang.TMulti("kb_auto_070", "正在称重…"),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 48,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold)
            };
            // With Dock set to Top, the z-order sets how the three labels stack; it is fixed once
            // all three are added.
            Controls.Add(_lblTitle);

            _lblWeight = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 78,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 26f, FontStyle.Bold),
                Text = "--.--"
            };
            Controls.Add(_lblWeight);

            _lblHint = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 32,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = Lang.TMulti("kb_auto_071", "放稳后将自动确认")
            };
            Controls.Add(_lblHint);
            // Docked controls are laid out from the back of the z-order, so these two calls stack
            // the labels top to bottom as title, weight, then hint.
            _lblTitle.SendToBack();
            _lblHint.BringToFront();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_autoTimer != null)
                {
                    _autoTimer.Stop();
                    // Unhooking and disposing here means no pending tick can set DialogResult or
                    // call Close on a closed form. Nulling it lets a later AutoClose build a fresh
                    // timer.
                    _autoTimer.Tick -= new EventHandler(AutoTimer_Tick);
                    _autoTimer.Dispose();
                    _autoTimer = null;
                }
            }
            catch { }

            base.OnFormClosed(e);
        }

        public void SetWeight(decimal? kg, bool stable, string rawText = null)
        {
            // Three decimals always, so 1.2 kg shows as "1.200 kg". A null reading shows the
            // placeholder.
            if (kg.HasValue)
                _lblWeight.Text = kg.Value.ToString("0.000") + " kg";
            else
                _lblWeight.Text = "--.--";

            // Only the labels change here. Closing still needs a separate AutoCloseOk call from
            // the caller.
            if (stable)
            {
                _lblTitle.Text = Lang.TMulti("kb_auto_072", "重量稳定");
                _lblHint.Text = Lang.TMulti("kb_auto_073", "即将自动确认…");
            }
            else
            {
                _lblTitle.Text = Lang.TMulti("kb_auto_070", "正在称重…");
                _lblHint.Text = Lang.TMulti("kb_auto_074", "请放稳商品");
            }
        }

        public void SetStatus(string text)
        {
            // The next SetWeight call overwrites this hint text.
            _lblHint.Text = text ?? "";
        }

        public void AutoCloseOk(int milliseconds)
        {
            AutoClose(milliseconds, DialogResult.OK);
        }

        private void AutoClose(int milliseconds, DialogResult result)
        {
            // A zero or negative delay closes the form at once without creating the timer. Errors
            // from either step are swallowed.
            if (milliseconds <= 0)
            {
                try { this.DialogResult = result; } catch { }
                try { Close(); } catch { }
                return;
            }

            // A repeat call before expiry restarts the countdown with the new delay and result.
            _autoResult = result;
            _autoMsLeft = milliseconds;
            if (_autoTimer == null)
            {
                _autoTimer = new System.Windows.Forms.Timer();
                _autoTimer.Interval = 100;
                _autoTimer.Tick += new EventHandler(AutoTimer_Tick);
            }
            _autoTimer.Start();
        }

        private void AutoTimer_Tick(object sender, EventArgs e)
        {
            // The countdown moves in 100 ms steps, so the delay rounds up. For 250 ms the
            // remaining time goes 150, 50, -50, and the form closes on the third tick, about 300
            // ms.
            _autoMsLeft -= _autoTimer.Interval;
            if (_autoMsLeft <= 0)
            {
                _autoTimer.Stop();
                try { this.DialogResult = _autoResult; } catch { }
                try { Close(); } catch { }
            }
        }
    }

    public static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle bounds, int cornerRadius)
        {
            using (GraphicsPath path = RoundedRect(bounds, cornerRadius))
            {
                graphics.FillPath(brush, path);
            }
        }

        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, Rectangle bounds, int cornerRadius)
        {
            using (GraphicsPath path = RoundedRect(bounds, cornerRadius))
            {
                graphics.DrawPath(pen, path);
            }
        }

        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // For bounds (0,0,100,40) and radius 8, the 16×16 corner arcs sit at (0,0), (84,0),
            // (84,24) and (0,24). They are traced clockwise from the top-left corner, and
            // CloseFigure joins the straight edges.
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            // A zero radius yields a plain rectangle path instead of zero-size arcs.
            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            path.AddArc(arc, 180f, 90f);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = bounds.Left;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
