/*
 * Modal dialog that asks for one piece of free text under a prompt and returns it trimmed. The
 * static ShowDialog builds the form, shows it modally and returns InputText only when the dialog
 * ends with OK. BtnOk_Click fills InputText as the OK button is clicked, so cancelling by button,
 * Escape or the close box returns null.
 */
#nullable disable
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormTextInput : Form
    {
        private Label lblPrompt;
        private TextBox txtInput;
        private Button btnOk, btnCancel;

        /// <summary>
        /// Set only by BtnOk_Click, so it stays null unless OK was clicked.
        /// </summary>
        public string InputText { get; private set; }

        // ================= 苹果风配色 =================
        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);    // 系统背景灰
        private readonly Color _cardColor = Color.White;                    // 卡片白
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255); // Apple Blue
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);  // destructive
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _headerTextColor = Color.FromArgb(44, 44, 46); // 深灰字

        /// <summary>
        /// defaultValue is placed in the text box, so the user can edit an existing value.
        /// </summary>
        public FormTextInput(string title, string prompt, string defaultValue)
        {
            Text = title;
            Width = 500;
            Height = 230;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; // 固定对话框，苹果风
            MaximizeBox = false;
            MinimizeBox = false;

            Font = new Font("Microsoft YaHei", 10F);
            BackColor = _bgColor;

            BuildUI(prompt, defaultValue);
        }

        private void BuildUI(string prompt, string defaultValue)
        {
            lblPrompt = new Label
            {
                Left = 20,
                Top = 20,
                Width = 460,
                Text = prompt,
                ForeColor = _headerTextColor,
                Font = new Font("Microsoft YaHei", 9.5F, FontStyle.Regular)
            };

            // The box is multiline but AcceptsReturn keeps its default of false, so Enter triggers
            // the AcceptButton instead of starting a new line.
            txtInput = new TextBox
            {
                Left = 20,
                Top = 50,
                Width = 460,
                Height = 80,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = defaultValue,
                Font = new Font("Microsoft YaHei", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = _cardColor
            };

            // The button's DialogResult ends the modal loop after its Click handler has stored
            // InputText.
            btnOk = new Button
            {
                Text = Lang.TMulti("common.ok", "确定"),
                Left = 180,
                Top = 155,
                Width = 90,
                Height = 32,
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = _cardColor,
                ForeColor = _primaryColor
            };
            btnOk.FlatAppearance.BorderSize = 1;
            btnOk.FlatAppearance.BorderColor = _primaryColor;
            btnOk.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnOk.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);
            btnOk.Click += BtnOk_Click;

            btnCancel = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Left = 290,
                Top = 155,
                Width = 90,
                Height = 32,
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = _cardColor,
                ForeColor = _headerTextColor
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = _borderColor;
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnCancel.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);

            Controls.Add(lblPrompt);
            Controls.Add(txtInput);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // ESC 关闭支持
            KeyPreview = true;
            // Sets Cancel explicitly before closing, so Escape is reported as a cancel and
            // ShowDialog returns null.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Whitespace-only input becomes an empty string, not null, so callers can tell an
            // empty OK from a cancel.
            InputText = txtInput.Text.Trim();
        }

        // ================= 工具方法 =================

        public static string ShowDialog(string title, string prompt, string defaultValue = "")
        {
            // The using block disposes the dialog after InputText has been read from it.
            using (var dlg = new FormTextInput(title, prompt, defaultValue))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    return dlg.InputText;
            }
            // null means the dialog was cancelled or closed without OK.
            return null;
        }
    }
}
