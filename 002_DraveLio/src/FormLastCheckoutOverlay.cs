/*
 * Shows the totals of the last checkout in a borderless, always-on-top window that does not take
 * focus from the main screen. The constructor builds eight fixed labels once, in title and value
 * pairs. A caller fills the values with SetDisplayData and then calls ShowOverlay, which centres
 * the window over the owner's client area and either shows it or brings it forward. A Paint
 * handler draws the thin grey frame, since the window has no border of its own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 展示「上单」结账信息的覆盖层，盖在主界面之上。
    /// 不抢用户焦点（不可激活）。
    /// </summary>
    public class FormLastCheckoutOverlay : Form
    {
        /// <summary>
        /// Win32 extended styles: no-activate keeps clicks on the overlay from taking focus away
        /// from the main window, and tool window keeps it out of the Alt+Tab list.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        private Label lblTotalTitle;
        private Label lblTotalValue;
        private Label lblPayTitle;
        private Label lblPayValue;
        private Label lblRecvTitle;
        private Label lblRecvValue;
        private Label lblChangeTitle;
        private Label lblChangeValue;

        public FormLastCheckoutOverlay()
        {
            InitializeUI();
        }

        /// <summary>
        /// Makes Show display the window without activating it, matching the no-activate style set
        /// in CreateParams.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The styles are OR'd onto the base styles so that those already set by WinForms
                // are kept.
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        private void InitializeUI()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.BackColor = Color.White;
            this.ClientSize = new Size(414, 240);
            this.Padding = new Padding(1);
            // Double buffering cuts flicker when the labels and the border are repainted.
            this.DoubleBuffered = true;

            // Layout: titles sit in a left column at x=24, and values are right-aligned in a box
            // from x=160 to 388, which leaves a 26px right margin in the 414px-wide client area.
            // Rows start near y=24, 72, 118 and 168.
            lblTotalTitle = new Label
            {
                AutoSize = false,
                Location = new Point(24, 24),
                Size = new Size(110, 22),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = Lang.TMulti("kb_overlay_008","上单总额")
            };
            lblTotalValue = new Label
            {
                AutoSize = false,
                Location = new Point(160, 18),
                Size = new Size(228, 30),
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 53, 69),
                TextAlign = ContentAlignment.MiddleRight
            };

            lblPayTitle = new Label
            {
                AutoSize = false,
                Location = new Point(24, 72),
                Size = new Size(110, 22),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = Lang.TMulti("kb_overlay_009","结账方式")
            };
            lblPayValue = new Label
            {
                AutoSize = false,
                Location = new Point(160, 68),
                Size = new Size(228, 26),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 32, 32),
                TextAlign = ContentAlignment.MiddleRight
            };

            lblRecvTitle = new Label
            {
                AutoSize = false,
                Location = new Point(24, 118),
                Size = new Size(110, 22),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = Lang.TMulti("kb_overlay_012","实收金额")
            };
            lblRecvValue = new Label
            {
                AutoSize = false,
                Location = new Point(160, 110),
                Size = new Size(228, 38),
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 32, 32),
                TextAlign = ContentAlignment.MiddleRight
            };

            lblChangeTitle = new Label
            {
                AutoSize = false,
                Location = new Point(24, 168),
                Size = new Size(110, 22),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = Lang.TMulti("kb_overlay_010","找零金额")
            };
            lblChangeValue = new Label
            {
                AutoSize = false,
                Location = new Point(160, 162),
                Size = new Size(228, 30),
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 122, 255),
                TextAlign = ContentAlignment.MiddleRight
            };

            this.Controls.Add(lblTotalTitle);
            this.Controls.Add(lblTotalValue);
            this.Controls.Add(lblPayTitle);
            this.Controls.Add(lblPayValue);
            this.Controls.Add(lblRecvTitle);
            this.Controls.Add(lblRecvValue);
            this.Controls.Add(lblChangeTitle);
            this.Controls.Add(lblChangeValue);

            // The form has no border style, so this handler draws the only visible edge.
            this.Paint += FormLastCheckoutOverlay_Paint;
        }

        private void FormLastCheckoutOverlay_Paint(object sender, PaintEventArgs e)
        {
            using (Pen borderPen = new Pen(Color.FromArgb(220, 220, 220), 1))
            {
                // Width-1 and Height-1 keep the 1px pen inside the client area. With 414x240 the
                // rectangle spans pixels 0 to 413 and 0 to 239.
                e.Graphics.DrawRectangle(borderPen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }

        public void SetDisplayData(decimal total, string paymentSummary, string receivedSummary, string changeSummary)
        {
            // The fixed format always gives two decimals, so 12.5 shows as "12.50". The separator
            // follows the current culture.
            lblTotalValue.Text = total.ToString("0.00");
            // Blank or whitespace-only summaries get a fallback instead of an empty label. Payment
            // falls back to a localized text, while received and change fall back to "0.00".
            lblPayValue.Text = string.IsNullOrWhiteSpace(paymentSummary) ? Lang.TMulti("kb_overlay_001", "未知") : paymentSummary;
            lblRecvValue.Text = string.IsNullOrWhiteSpace(receivedSummary) ? "0.00" : receivedSummary;
            lblChangeValue.Text = string.IsNullOrWhiteSpace(changeSummary) ? "0.00" : changeSummary;
        }

        public void ShowOverlay(Form owner)
        {
            // With a missing or disposed owner the call does nothing, so the overlay keeps its old
            // position and visibility.
            if (owner == null || owner.IsDisposed) return;

            Rectangle ownerScreen = owner.RectangleToScreen(owner.ClientRectangle);
            // Centring example: a client area 1024 wide and an overlay 414 wide give an offset of
            // (1024-414)/2 = 305. If the owner is narrower than the overlay, Max clamps the offset
            // to 0 and the left edges line up.
            int left = ownerScreen.Left + Math.Max(0, (ownerScreen.Width - this.Width) / 2);
            int top = ownerScreen.Top + Math.Max(0, (ownerScreen.Height - this.Height) / 2);
            this.Location = new Point(left, top);

            if (!this.Visible)
            {
                // Show(owner) makes it an owned window of the main form, so it stays above that
                // form.
                this.Show(owner);
            }
            else
            {
                // When it is already visible, the overlay is only moved and raised, with no second
                // Show.
                this.BringToFront();
            }
        }
    }
}
