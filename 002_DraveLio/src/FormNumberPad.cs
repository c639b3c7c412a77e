/*
 * Modal numeric keypad dialog that collects a decimal from a 4×4 on-screen keypad or the keyboard,
 * and hands it back through Value when the dialog closes with OK. The constructor stores the sign
 * and decimal options, builds the display, error label and button grid, then fills the display
 * with the default text. Keypad clicks go through KeyButton_Click to small editing helpers that
 * rewrite the display text and move the caret to its end. Return, Escape, Backspace and Delete are
 * handled by the two KeyDown handlers. Every accept path ends in OnOk, which validates, may ask
 * for confirmation, and only then sets Value and closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormNumberPad : Form
    {
        private TextBox txtDisplay;
        private Label lblError;
        private TableLayoutPanel grid;
        private Button btnOK;

        /// <summary>
        /// When false, the "-" key is disabled and OnOk rejects negative results, so a minus sign
        /// typed on the keyboard still cannot get through.
        /// </summary>
        private bool _allowNegative;
        /// <summary>
        /// When false, HandleDotInput ignores the "." key; a dot typed on the keyboard is not
        /// blocked here and is left to OnOk's parse.
        /// </summary>
        private bool _allowDecimal;

        /// <summary>
        /// Set only by OnOk after validation succeeds; on Cancel or Escape it keeps its default of
        /// 0.
        /// </summary>
        public decimal Value { get; private set; }
        /// <summary>
        /// Exposes the OK button built in InitializeUI, which is null until that method has run.
        /// </summary>
        public Button OkButton => this.btnOK;

        // 主题色
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _accentColor = Color.FromArgb(52, 199, 89);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _darkColor = Color.FromArgb(28, 28, 30);
        private readonly Color _whiteColor = Color.White;
        private readonly Color _borderColor = Color.FromArgb(229, 229, 234);
        private readonly Color _lightHover = Color.FromArgb(245, 245, 247);
        private readonly Color _backgroundColor = Color.FromArgb(249, 249, 249);

        private readonly Font _fontRegular = new Font("Segoe UI", 12);
        private readonly Font _fontMedium = new Font("Segoe UI", 14);
        private readonly Font _fontBold = new Font("Segoe UI", 16, FontStyle.Bold);
        private readonly Font _fontDisplay = new Font("Segoe UI", 28, FontStyle.Bold);

        /// <summary>
        /// selectAllOnShow adds a Shown handler that focuses the display and selects its text, on
        /// top of the same steps in OnShown.
        /// </summary>
        public FormNumberPad(string title, string defaultText, bool allowNegative = false, bool allowDecimal = true, bool selectAllOnShow = false)
        {
            _allowNegative = allowNegative;
            _allowDecimal = allowDecimal;

            Text = title;
            Width = 500;
            Height = 650;

            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = _backgroundColor;
            Padding = new Padding(25);
            KeyPreview = true;
            ShowInTaskbar = false;

            this.DoubleBuffered = true;

            InitializeUI();

            // A null default becomes an empty display, which OnOk would reject as an invalid
            // number.
            txtDisplay.Text = defaultText ?? "";
            txtDisplay.SelectAll();
            if (selectAllOnShow) Shown += (s, e) => { txtDisplay.Focus(); txtDisplay.SelectAll(); };

            // 设置表单图标
            try
            {
                // The icon is built from the logo resource bytes; any failure is swallowed, so a
                // bad resource leaves the default icon instead of breaking the dialog.
                using (var ms = new System.IO.MemoryStream(Properties.Resources.logo))
                {
                    this.Icon = new System.Drawing.Icon(ms);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the white panel, the display with its underline, the error label and the keypad
        /// grid, then wires the key handlers.
        /// </summary>
        private void InitializeUI()
        {
            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(20)
            };
            this.Controls.Add(mainPanel);

            // The display is editable, so keyboard text goes in unfiltered and OnOk parses
            // whatever it holds. Its width is the panel's client width less 40, and the Left below
            // centers it by halving the leftover width.
            txtDisplay = new TextBox
            {
                Top = 10,
                Width = mainPanel.ClientSize.Width - 40,
                Height = 80,
                TextAlign = HorizontalAlignment.Right,
                Font = _fontDisplay,
                BackColor = _whiteColor,
                ForeColor = _darkColor,
                BorderStyle = BorderStyle.None,
                ReadOnly = false
            };
            txtDisplay.Left = (mainPanel.ClientSize.Width - txtDisplay.Width) / 2;

            // A one-pixel panel placed at the display's bottom edge gives the underline that
            // BorderStyle.None would otherwise leave out.
            var lineBorder = new Panel
            {
                Top = txtDisplay.Bottom,
                Left = txtDisplay.Left,
                Width = txtDisplay.Width,
                Height = 1,
                BackColor = _borderColor
            };

            lblError = new Label
            {
                Top = txtDisplay.Bottom + 15,
                Width = mainPanel.ClientSize.Width - 40,
                Height = 25,
                ForeColor = _dangerColor,
                Font = new Font("Segoe UI", 10),
                Text = "",
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblError.Left = (mainPanel.ClientSize.Width - lblError.Width) / 2;

            mainPanel.Controls.Add(txtDisplay);
            mainPanel.Controls.Add(lineBorder);
            mainPanel.Controls.Add(lblError);

            // Four rows and four columns at 25 percent each give sixteen equal cells, one for each
            // entry in the layout array.
            grid = new TableLayoutPanel
            {
                Top = lblError.Bottom + 25,
                Width = mainPanel.ClientSize.Width - 40,
                Height = 420,
                ColumnCount = 4,
                RowCount = 4,
                BackColor = Color.Transparent,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                Padding = new Padding(0)
            };
            grid.Left = (mainPanel.ClientSize.Width - grid.Width) / 2;

            for (int i = 0; i < 4; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            }

            // The cancel label comes from Lang.TMulti with a fallback. The same call is repeated
            // in CreateMinimalButton and KeyButton_Click, and the button is recognized as cancel
            // only while those calls return equal strings.
            string[,] layout = {
                { "7", "8", "9", "C" },
                { "4", "5", "6", "←" },
                { "1", "2", "3", "-" },
                { "0", ".", Lang.TMulti("common.cancel", "取消"), "OK" }
            };

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    string text = layout[row, col];

                    Button btn = CreateMinimalButton(text);

                    if (text == "OK")
                    {
                        btnOK = btn;
                        // DialogResult None keeps a click on OK from closing the form by itself,
                        // so the dialog closes only through OnOk after validation.
                        btn.DialogResult = DialogResult.None;
                    }
                    else if (text == Lang.TMulti("common.cancel", "取消"))
                    {
                        btn.DialogResult = DialogResult.Cancel;
                    }
                    else if (text == "-" && !_allowNegative)
                    {
                        // Disabling the minus key also makes KeyButton_Click return early for it;
                        // the grey text marks it as unavailable.
                        btn.Enabled = false;
                        btn.ForeColor = Color.FromArgb(200, 200, 200);
                    }

                    grid.Controls.Add(btn, col, row);
                }
            }

            mainPanel.Controls.Add(grid);

            if (btnOK != null)
            {
                // With OK as AcceptButton, pressing Return can also reach OnOk through a click on
                // this button.
                AcceptButton = btnOK;
            }

            txtDisplay.KeyDown += TxtDisplay_KeyDown;
            // Selecting all on focus means the next keypad press replaces the whole value, because
            // the input helpers clear the text whenever anything is selected.
            txtDisplay.GotFocus += (s, e) => { txtDisplay.SelectAll(); };
            this.KeyDown += FormNumberPad_KeyDown;
        }

        /// <summary>
        /// Styles one keypad button: regular keys get the neutral palette, OK is green, cancel is
        /// red, and C, ← and - are grey. Every button shares KeyButton_Click.
        /// </summary>
        private Button CreateMinimalButton(string text)
        {
            Font btnFont = _fontMedium;
            if (text == "OK" || text == Lang.TMulti("common.cancel", "取消"))
            {
                // OK and cancel each get a new bold 14-point font instead of the shared medium
                // font.
                btnFont = new Font("Segoe UI", 14, FontStyle.Bold);
            }

            Button btn = new Button
            {
                Text = text,
                Font = btnFont,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 248, 248),
                ForeColor = _darkColor,
                Tag = text,
                Margin = new Padding(6, 8, 6, 8),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };

            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = _borderColor;
            btn.FlatAppearance.MouseOverBackColor = _lightHover;
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(235, 235, 235);

            if (text == "OK")
            {
                btn.ForeColor = _accentColor;
                btn.FlatAppearance.BorderColor = _accentColor;
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 250, 240);
            }
            else if (text == Lang.TMulti("common.cancel", "取消"))
            {
                btn.ForeColor = _dangerColor;
                btn.FlatAppearance.BorderColor = _dangerColor;
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 240, 240);
            }
            else if (text == "C" || text == "←" || text == "-")
            {
                btn.ForeColor = Color.FromArgb(142, 142, 147);
                btn.FlatAppearance.BorderColor = _borderColor;
            }

            btn.Click += KeyButton_Click;

            return btn;
        }

        /// <summary>
        /// Return and Escape here mirror the form-level handler. Backspace and Delete are taken
        /// over so they always edit at the end of the text or clear it, wherever the caret is.
        /// </summary>
        private void TxtDisplay_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    e.Handled = true;
                    OnOk();
                    break;

                case Keys.Escape:
                    e.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                    break;

                case Keys.Back:
                    e.Handled = true;
                    HandleBackspace();
                    break;

                // Delete clears the entire value rather than one character, matching the C key.
                case Keys.Delete:
                    e.Handled = true;
                    txtDisplay.Text = "";
                    txtDisplay.SelectionStart = 0;
                    break;
            }
        }

        /// <summary>
        /// KeyPreview lets this handler see keys before focused controls. It acts on Return and
        /// Escape only when the event is not yet marked handled, then marks it so nothing else
        /// processes it.
        /// </summary>
        private void FormNumberPad_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    if (!e.Handled)
                    {
                        e.Handled = true;
                        OnOk();
                    }
                    break;

                case Keys.Escape:
                    if (!e.Handled)
                    {
                        e.Handled = true;
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }
                    break;
            }
        }

        /// <summary>
        /// Appends one digit at the end of the text, wherever the caret is.
        /// </summary>
        private void HandleDigitInput(string digit)
        {
            lblError.Text = "";

            // Any selection, not only a full one, clears the whole text first. Example: with "12"
            // shown and just "2" selected, pressing 5 gives "5", not "15".
            if (txtDisplay.SelectionLength == txtDisplay.Text.Length || txtDisplay.SelectionLength > 0)
            {
                txtDisplay.Text = "";
            }

            txtDisplay.Text += digit;
            txtDisplay.SelectionStart = txtDisplay.Text.Length;
        }

        private void HandleDotInput()
        {
            lblError.Text = "";
            if (!_allowDecimal) return;

            if (txtDisplay.SelectionLength == txtDisplay.Text.Length || txtDisplay.SelectionLength > 0)
            {
                txtDisplay.Text = "";
            }

            // At most one dot is allowed, and a second press does nothing. Because clearing
            // happens first, pressing "." with "1.5" selected gives ".".
            if (!txtDisplay.Text.Contains("."))
            {
                txtDisplay.Text += ".";
                txtDisplay.SelectionStart = txtDisplay.Text.Length;
            }
        }

        /// <summary>
        /// Toggles the sign: "" becomes "-", "12" becomes "-12", and "-12" becomes "12". A
        /// selection clears the text first, so a selected "12" becomes "-".
        /// </summary>
        private void HandleMinusInput()
        {
            lblError.Text = "";
            if (!_allowNegative) return;

            if (txtDisplay.SelectionLength == txtDisplay.Text.Length || txtDisplay.SelectionLength > 0)
            {
                txtDisplay.Text = "";
            }

            if (string.IsNullOrEmpty(txtDisplay.Text))
            {
                txtDisplay.Text = "-";
            }
            else if (txtDisplay.Text.StartsWith("-"))
            {
                txtDisplay.Text = txtDisplay.Text.Substring(1);
            }
            else
            {
                txtDisplay.Text = "-" + txtDisplay.Text;
            }

            txtDisplay.SelectionStart = txtDisplay.Text.Length;
        }

        /// <summary>
        /// Drops the last character wherever the caret is; empty text is left unchanged.
        /// </summary>
        private void HandleBackspace()
        {
            lblError.Text = "";

            if (!string.IsNullOrEmpty(txtDisplay.Text))
            {
                txtDisplay.Text = txtDisplay.Text.Substring(0, txtDisplay.Text.Length - 1);
                txtDisplay.SelectionStart = txtDisplay.Text.Length;
            }
        }

        /// <summary>
        /// Dispatches a keypad click by the button's text. Digits, dot and minus go to the input
        /// helpers and return. Other keys fall through to the switch and then move the caret to the
        /// end.
        /// </summary>
        private void KeyButton_Click(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            // The enabled check stops the minus key when negatives are off.
            if (btn == null || !btn.Enabled) return;

            string text = btn.Text;
            lblError.Text = "";

            // This is a substring test, which works because every keypad label checked here is a
            // single character.
            bool isDigit = "0123456789".Contains(text);
            bool isDot = (text == ".");
            bool isMinus = (text == "-");

            if (isDigit || isDot || isMinus)
            {
                if (isDot) HandleDotInput();
                else if (isMinus) HandleMinusInput();
                else HandleDigitInput(text);
                return;
            }
            else
            {
                switch (text)
                {
                    case "C":
                        txtDisplay.Text = "";
                        txtDisplay.SelectionStart = 0;
                        AnimateButton(btn);
                        break;

                    case "←":
                        if (!string.IsNullOrEmpty(txtDisplay.Text))
                        {
                            // Unlike HandleBackspace, this does not reset the caret itself; the
                            // assignment after the switch does it.
                            txtDisplay.Text = txtDisplay.Text.Substring(0, txtDisplay.Text.Length - 1);
                        }
                        AnimateButton(btn);
                        break;

                    case "OK":
                        OnOk();
                        break;

                    default:
                        // The cancel label is localized, so it cannot be a constant case label and
                        // is compared here instead.
                        if (text == Lang.TMulti("common.cancel", "取消"))
                        {
                            DialogResult = DialogResult.Cancel;
                            Close();
                        }
                        break;
                }
            }

            txtDisplay.SelectionStart = txtDisplay.Text.Length;
        }

        /// <summary>
        /// Flashes the button in the hover color for about 100 ms. The one-shot timer restores the
        /// saved color, then stops and disposes itself on its first tick.
        /// </summary>
        private void AnimateButton(Button btn)
        {
            Color originalColor = btn.BackColor;
            btn.BackColor = _lightHover;

            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                btn.BackColor = originalColor;
                timer.Stop();
                timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>
        /// Validation runs in a fixed order: empty or whitespace, a lone "-" or ".", text that does
        /// not parse, a negative value when not allowed, and a declined large-value confirmation.
        /// Each failure shows a message, refocuses the display and selects all, so the next key
        /// press replaces the bad input.
        /// </summary>
        private void OnOk()
        {
            if (string.IsNullOrWhiteSpace(txtDisplay.Text) || txtDisplay.Text == "-" || txtDisplay.Text == ".")
            {
                lblError.Text = Lang.TMulti("numpad.err_invalid_number", "请输入有效数字");
                txtDisplay.Focus();
                txtDisplay.SelectAll();
                return;
            }

            // The keypad always inserts ".", so it is swapped for the current culture's decimal
            // separator before parsing. Example: where the separator is ",", "12.5" becomes "12,5"
            // and parses to 12.5. NumberStyles.Number also accepts group separators, surrounding
            // whitespace and a leading or trailing sign.
            if (!decimal.TryParse(txtDisplay.Text.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal result))
            {
                lblError.Text = Lang.TMulti("numpad.err_format", "数字格式不正确");
                txtDisplay.Focus();
                txtDisplay.SelectAll();
                return;
            }

            if (!_allowNegative && result < 0)
            {
                lblError.Text = Lang.TMulti("numpad.err_no_negative", "此处不允许负数");
                txtDisplay.Focus();
                txtDisplay.SelectAll();
                return;
            }

            // The check is strictly greater than 1000 by absolute value, so 1000 passes silently
            // while 1000.5 or -1500 asks first. The message shows at most three decimals, and No
            // is the default button.
            if (Math.Abs(result) > 1000)
            {
                var confirm = MessageBox.Show(
                    string.Format(Lang.TMulti("numpad.big_confirm_msg", "当前输入的数值为 {0}，数量或金额较大。\n\n是否确认使用这个数值？"), result.ToString("0.###")),
                    Lang.TMulti("numpad.big_confirm_title", "大数值确认"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (confirm != DialogResult.Yes)
                {
                    lblError.Text = Lang.TMulti("numpad.big_cancelled", "已取消，请重新输入");
                    txtDisplay.Focus();
                    txtDisplay.SelectAll();
                    return;
                }
            }

            // Value is assigned before DialogResult is set, so callers that read it after
            // ShowDialog returns OK see the validated number.
            Value = result;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Focusing and selecting after the form is shown lets the first key press overwrite the
        /// default text.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            txtDisplay.Focus();
            txtDisplay.SelectAll();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel rectangle in the border color, using the form's outer Width and
            // Height minus one.
            using (Pen borderPen = new Pen(_borderColor, 1))
            {
                e.Graphics.DrawRectangle(borderPen, 0, 0, this.Width - 1, this.Height - 1);
            }
        }
    }
}
