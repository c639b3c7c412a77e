/*
 * Creates a voucher from a dialog: it checks and rounds the amount, makes a unique code, inserts
 * the voucher as unused and tied to no sale, then prints a ticket. Saving and printing are
 * separate steps. A save failure stops everything and keeps the dialog open. A print failure is
 * only reported, because the row already exists, so the dialog still closes with OK.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 新建 VALE（代金券）：写入表 Vale 并打印小票
    /// </summary>
    public class FormValeCreate : Form
    {
        private readonly string _connStr;

        private TextBox txtAmount, txtRazon, txtRemark;
        private Button btnSave, btnCancel;

        public FormValeCreate(string connStr)
        {
            _connStr = connStr;
            BuildUI();
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
        }

        private void BuildUI()
        {
            this.Text = Lang.TMulti("vale.create_title", "新建 VALE");
            this.Size = new Size(440, 300);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            txtAmount = AddRow(Lang.TMulti("vale.amount", "金额"), 25);
            txtRazon = AddRow(Lang.TMulti("vale.razon", "原因"), 65);
            txtRemark = AddRow(Lang.TMulti("vale.remark", "备注"), 105);

            btnSave = new Button { Text = Lang.TMulti("common.save", "保存"), Size = new Size(100, 34), Location = new Point(170, 170) };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Size = new Size(100, 34), Location = new Point(280, 170), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }

        private TextBox AddRow(string label, int y)
        {
            this.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(25, y + 3) });
            TextBox t = new TextBox { Location = new Point(140, y), Width = 240, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(t);
            return t;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            decimal amount;
            // A comma is taken as the decimal point, so "12,5" reads as 12.5. Text that does not
            // parse, zero and negative amounts are rejected, and there is no upper limit.
            if (!decimal.TryParse(txtAmount.Text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                MessageBox.Show(Lang.TMulti("vale.amount_required", "请输入大于 0 的金额！"), Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAmount.Focus();
                return;
            }
            // Rounds to cents, with halves going away from zero: 10.005 becomes 10.01 and 10.004
            // becomes 10.00. This rounded value is both stored and printed.
            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            // Declared outside the try so the print step after it can use the code that was saved.
            string code;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // The code is made on the same open connection, just before the insert.
                    code = NewValeCode(conn);
                    // SalesID NULL and IsUsed 0 store the voucher as not tied to any sale and not
                    // yet used. CreateTime comes from the database server's clock.
                    SqlCommand cmd = new SqlCommand(@"
INSERT INTO Vale (SalesID, Amount, ValeCode, CreateTime, IsUsed, Remark, Razon, UserName)
VALUES (NULL, @amount, @code, GETDATE(), 0, @remark, @razon, @user);", conn);
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@remark", txtRemark.Text.Trim());
                    cmd.Parameters.AddWithValue("@razon", txtRazon.Text.Trim());
                    // A null user name is stored as an empty string.
                    cmd.Parameters.AddWithValue("@user", CurrentUser.FullName ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("vale.save_fail", "保存失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here skips printing and keeps the dialog open.
                return;
            }

            try
            {
                // The ticket gets the code, the rounded amount and the remark. The reason is only
                // stored.
                ReceiptPrintService.PrintVale(_connStr, code, amount, txtRemark.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("vale.print_fail", "打印失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Also reached after a print failure, since the voucher is already saved.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// 券号：yyMMdd + 6 位随机数字（可扫码），与已有券号不重复
        /// </summary>
        private static string NewValeCode(SqlConnection conn)
        {
            Random rnd = new Random();
            // Keeps drawing codes until one is not found in Vale, with one COUNT query per try and
            // no limit on tries.
            while (true)
            {
                // Gives 12 digits: six from today's date, then a random number from 0 to 999999
                // padded to six digits, so 42 becomes 000042.
                string code = DateTime.Now.ToString("yyMMdd") + rnd.Next(0, 1000000).ToString("000000");
                SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM Vale WHERE ValeCode=@code", conn);
                cmd.Parameters.AddWithValue("@code", code);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    return code;
            }
        }
    }
}
