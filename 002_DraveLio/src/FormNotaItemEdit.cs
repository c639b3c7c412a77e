/*
 * Shows a dialog that adds or edits one row of dbo.NotaItem. The constructor stores the connection
 * string, the optional record id, the category and the user name, then lays out fixed-position
 * fields. When an id is given, the caller runs LoadData before showing the form so that the fields
 * are filled from the stored row. BtnSave_Click checks the title and the amount, then either
 * UPDATEs the row by id or INSERTs a new one under the category and user. On success it closes
 * with DialogResult.OK; a database error is shown in a message box and the dialog stays open.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 备忘录记录：新增 / 编辑（表 dbo.NotaItem）。编辑时由调用方先调用 LoadData()
    /// </summary>
    public class FormNotaItemEdit : Form
    {
        private readonly string _connStr;
        /// <summary>
        /// Null means a new record: the window title, LoadData and the save all branch on HasValue.
        /// </summary>
        private readonly int? _notaId;
        /// <summary>
        /// Used only by the INSERT; an edit leaves the stored CategoryID unchanged.
        /// </summary>
        private readonly int _categoryId;
        /// <summary>
        /// Written to OurSide on insert only; a null name becomes an empty string in the
        /// constructor.
        /// </summary>
        private readonly string _userName;

        private DateTimePicker dtDate;
        private TextBox txtTitle, txtParty, txtAmount, txtContent;
        private Button btnSave, btnCancel;

        public FormNotaItemEdit(string connStr, int? notaId, int categoryId, string userName)
        {
            _connStr = connStr;
            _notaId = notaId;
            _categoryId = categoryId;
            _userName = userName ?? "";

            BuildUI();
            this.Text = _notaId.HasValue ? Lang.TMulti("nota.btn.edit", "编辑") : Lang.TMulti("nota.btn.add", "＋ 新增");
        }

        private void BuildUI()
        {
            this.Size = new Size(520, 440);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            AddLabel(Lang.TMulti("nota.col.date", "日期"), 20);
            // The Short format shows only the date, and the save also drops the time with .Date.
            dtDate = new DateTimePicker { Location = new Point(130, 20), Width = 200, Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtDate);

            txtTitle = AddText(Lang.TMulti("nota.col.title", "名称"), 60, 340);
            txtParty = AddText(Lang.TMulti("nota.col.party", "电话"), 100, 200);
            txtAmount = AddText(Lang.TMulti("nota.col.amount", "金额"), 140, 120);

            AddLabel(Lang.TMulti("nota.col.content", "内容"), 180);
            txtContent = new TextBox { Location = new Point(130, 180), Size = new Size(340, 130), Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(txtContent);

            btnSave = new Button { Text = Lang.TMulti("common.save", "保存"), Size = new Size(100, 34), Location = new Point(260, 330) };
            btnSave.Click += BtnSave_Click;
            // Setting DialogResult on the button and assigning it as CancelButton lets both Cancel
            // and Escape close the form with Cancel without a click handler.
            btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Size = new Size(100, 34), Location = new Point(370, 330), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);
            this.CancelButton = btnCancel;
        }

        private void AddLabel(string text, int y)
        {
            // The y + 3 offset lowers the label slightly so its text lines up with the box placed
            // at the same y.
            this.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(25, y + 3) });
        }

        private TextBox AddText(string label, int y, int width)
        {
            AddLabel(label, y);
            // Every input starts at x=130, which keeps the labels at x=25 in a column of their
            // own.
            TextBox t = new TextBox { Location = new Point(130, y), Width = width, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// 读取要编辑的记录；记录不存在（或读取失败）返回 false
        /// </summary>
        public bool LoadData()
        {
            // A new record has nothing to load, so it counts as success and the fields keep their
            // defaults.
            if (!_notaId.HasValue) return true;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("SELECT NotaDate, Title, Party, Amount, Content FROM dbo.NotaItem WHERE NotaID=@id;", conn);
                    cmd.Parameters.AddWithValue("@id", _notaId.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // No row for the id returns false, and the caller decides how to react.
                        if (!rd.Read()) return false;
                        // A NULL date leaves the picker at its current value.
                        if (rd["NotaDate"] != DBNull.Value) dtDate.Value = Convert.ToDateTime(rd["NotaDate"]);
                        txtTitle.Text = Convert.ToString(rd["Title"]);
                        txtParty.Text = Convert.ToString(rd["Party"]);
                        // The amount is shown with two decimals and a '.' separator whatever the
                        // culture, so 12.5 appears as "12.50"; the save parses this form back.
                        txtAmount.Text = rd["Amount"] == DBNull.Value ? "" : Convert.ToDecimal(rd["Amount"]).ToString("0.00", CultureInfo.InvariantCulture);
                        txtContent.Text = Convert.ToString(rd["Content"]);
                        return true;
                    }
                }
            }
            catch
            {
                // Any exception, such as a failed connection, also returns false, so the caller
                // cannot tell it apart from a missing row.
                return false;
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            string title = txtTitle.Text.Trim();
            if (title.Length == 0)
            {
                MessageBox.Show(Lang.TMulti("nota.msg.title_required", "名称不能为空！"), Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtTitle.Focus();
                return;
            }

            // 金额可不填；填了必须是数字（小数点或逗号）
            decimal amount = 0m;
            // Commas become dots, so "12,50" and "12.50" both parse as 12.50 under the invariant
            // culture. A value like "1,234.5" turns into "1.234.5" and is rejected.
            string amountText = txtAmount.Text.Trim().Replace(',', '.');
            // An empty box skips parsing and leaves amount at 0, but the save then stores NULL
            // rather than 0.
            if (amountText.Length > 0 && !decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                MessageBox.Show(Lang.TMulti("nota.msg.amount_invalid", "金额格式不正确！"), Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAmount.Focus();
                return;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd;
                    if (_notaId.HasValue)
                    {
                        cmd = new SqlCommand(@"
UPDATE dbo.NotaItem SET NotaDate=@date, Title=@title, Party=@party, Amount=@amount, Content=@content
WHERE NotaID=@id;", conn);
                        cmd.Parameters.AddWithValue("@id", _notaId.Value);
                    }
                    else
                    {
                        // OurSide 记录经办人（列表“操作员”列）
                        cmd = new SqlCommand(@"
INSERT INTO dbo.NotaItem (CategoryID, NotaDate, Title, Party, Amount, OurSide, Content, CreateTime)
VALUES (@cid, @date, @title, @party, @amount, @user, @content, GETDATE());", conn);
                        cmd.Parameters.AddWithValue("@cid", _categoryId);
                        cmd.Parameters.AddWithValue("@user", _userName);
                    }
                    // Only the date part is stored; the picker's time of day is discarded.
                    cmd.Parameters.AddWithValue("@date", dtDate.Value.Date);
                    cmd.Parameters.AddWithValue("@title", title);
                    cmd.Parameters.AddWithValue("@party", txtParty.Text.Trim());
                    cmd.Parameters.AddWithValue("@amount", amountText.Length > 0 ? (object)amount : DBNull.Value);
                    cmd.Parameters.AddWithValue("@content", txtContent.Text.Trim());
                    cmd.ExecuteNonQuery();
                }

                // OK tells the caller the table changed; on failure the catch leaves the typed
                // values in place for another try.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("nota.msg.save_fail", "保存失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
