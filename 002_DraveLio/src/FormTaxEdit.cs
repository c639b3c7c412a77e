/*
 * Shows a dialog that creates or edits one row of table iva: the rate name, the rate and Req
 * percentages, and the default flag. When an id is given, the constructor reads that row into the
 * fields. Save checks the name and both percentages, then runs one transaction. The transaction
 * updates or inserts the row, gets the row's id back, and, when the default box is ticked, clears
 * IsDefault on every other row before committing. The dialog closes with OK only after a
 * successful commit.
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
    /// 新增 / 编辑税率（表 iva：tipo、iva、req、IsDefault）
    /// </summary>
    public class FormTaxEdit : Form
    {
        private readonly string _connStr;
        /// <summary>
        /// Null means a new row. Otherwise it holds the ivaid being edited, which picks UPDATE over
        /// INSERT and makes the constructor call LoadData.
        /// </summary>
        private readonly int? _id;

        private TextBox txtName, txtRate, txtReq;
        private CheckBox chkDefault;
        private Button btnSave, btnCancel;

        public FormTaxEdit(string connStr, int? id)
        {
            _connStr = connStr;
            _id = id;

            // BuildUI must run first because LoadData writes into the text boxes and check box it
            // creates.
            BuildUI();
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            this.Text = _id.HasValue ? Lang.TMulti("tax.edit_title", "编辑税率") : Lang.TMulti("tax.new_title", "新增税率");

            if (_id.HasValue)
                LoadData();
        }

        private void BuildUI()
        {
            this.Size = new Size(420, 300);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            this.KeyPreview = true;
            // KeyPreview lets the form see Esc even while a text box has focus, so Esc closes the
            // dialog without saving.
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            txtName = AddRow(Lang.TMulti("tax.col_name", "税率名称"), 25);
            txtRate = AddRow(Lang.TMulti("tax.col_rate", "税率(%)"), 65);
            txtReq = AddRow(Lang.TMulti("tax.col_req", "Req(%)"), 105);
            // New rows start with Req 0, and LoadData overwrites it when editing.
            txtReq.Text = "0";

            chkDefault = new CheckBox
            {
                Text = Lang.TMulti("tax.col_default", "默认"),
                AutoSize = true,
                Location = new Point(150, 145)
            };
            this.Controls.Add(chkDefault);

            btnSave = new Button { Text = Lang.TMulti("common.save", "保存"), Size = new Size(100, 34), Location = new Point(150, 190) };
            btnSave.Click += BtnSave_Click;
            // The Cancel button's DialogResult closes the modal dialog by itself. Save has none,
            // so a failed check leaves the dialog open.
            btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Size = new Size(100, 34), Location = new Point(260, 190), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Puts a label at x 25, set 3 pixels below row y, and a 220-wide text box at x 150. It
        /// returns the box so the caller can keep a reference to it.
        /// </summary>
        private TextBox AddRow(string label, int y)
        {
            this.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(25, y + 3) });
            TextBox t = new TextBox { Location = new Point(150, y), Width = 220, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(t);
            return t;
        }

        private void LoadData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("SELECT tipo, iva, req, IsDefault FROM iva WHERE ivaid = @id", conn);
                    cmd.Parameters.AddWithValue("@id", _id.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // If no row has this id, the fields keep the values BuildUI gave them.
                        if (!rd.Read()) return;
                        txtName.Text = rd["tipo"] == DBNull.Value ? "" : rd["tipo"].ToString();
                        // The invariant "0.##" format drops trailing zeros and always uses a
                        // point: 21.00 shows as "21" and 5.20 as "5.2". A NULL shows as "0".
                        txtRate.Text = rd["iva"] == DBNull.Value ? "0" : Convert.ToDecimal(rd["iva"]).ToString("0.##", CultureInfo.InvariantCulture);
                        txtReq.Text = rd["req"] == DBNull.Value ? "0" : Convert.ToDecimal(rd["req"]).ToString("0.##", CultureInfo.InvariantCulture);
                        // A NULL IsDefault counts as not default.
                        chkDefault.Checked = rd["IsDefault"] != DBNull.Value && Convert.ToBoolean(rd["IsDefault"]);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is only reported, and the dialog stays open with whatever fields
                // were already filled.
                MessageBox.Show(string.Format(Lang.TMulti("tax.load_fail", "读取税率失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 小数点和逗号都接受（12,5 与 12.5 相同）
        /// </summary>
        private static bool TryParsePercent(string text, out decimal value)
        {
            // Trims, turns commas into points, then parses with the invariant culture: " 12,5 "
            // becomes "12.5", which is 12.5. Null is read as empty and fails. Values outside 0 to
            // 100 inclusive, such as -1 or 100.5, also fail.
            return decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                && value >= 0 && value <= 100;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // The name is trimmed before the check and before it is stored, so a name of only
            // spaces is rejected.
            string name = txtName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(Lang.TMulti("tax.name_required", "税率名称不能为空！"), Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }

            decimal rate, req;
            // A blank Req counts as 0, but a blank rate fails. Either failure shows the same
            // message and focuses the rate box.
            if (!TryParsePercent(txtRate.Text, out rate) || !TryParsePercent(string.IsNullOrWhiteSpace(txtReq.Text) ? "0" : txtReq.Text, out req))
            {
                MessageBox.Show(Lang.TMulti("tax.rate_invalid", "税率必须是 0 到 100 之间的数字！"), Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtRate.Focus();
                return;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // One transaction keeps the save and the clearing of other defaults together.
                    // If anything throws before Commit, disposing the uncommitted transaction
                    // rolls both back.
                    using (SqlTransaction tran = conn.BeginTransaction())
                    {
                        SqlCommand cmd;
                        if (_id.HasValue)
                        {
                            // SELECT @id makes the UPDATE return the row id through ExecuteScalar,
                            // the same way the INSERT branch does.
                            cmd = new SqlCommand("UPDATE iva SET tipo=@tipo, iva=@iva, req=@req, IsDefault=@def WHERE ivaid=@id; SELECT @id;", conn, tran);
                            cmd.Parameters.AddWithValue("@id", _id.Value);
                        }
                        else
                        {
                            // SCOPE_IDENTITY gives the identity value created by this INSERT, cast
                            // to int, which is the new row's id.
                            cmd = new SqlCommand("INSERT INTO iva (tipo, iva, req, IsDefault) VALUES (@tipo, @iva, @req, @def); SELECT CAST(SCOPE_IDENTITY() AS int);", conn, tran);
                        }
                        cmd.Parameters.AddWithValue("@tipo", name);
                        cmd.Parameters.AddWithValue("@iva", rate);
                        cmd.Parameters.AddWithValue("@req", req);
                        cmd.Parameters.AddWithValue("@def", chkDefault.Checked);
                        // This id is needed to leave the saved row out of the clearing below.
                        int id = Convert.ToInt32(cmd.ExecuteScalar());

                        // 只能有一个默认税率
                        if (chkDefault.Checked)
                        {
                            // After this, the saved row is the only row with IsDefault set. When
                            // the box is unticked, only the saved row's flag is written and other
                            // rows keep theirs.
                            SqlCommand clear = new SqlCommand("UPDATE iva SET IsDefault=0 WHERE ivaid<>@id", conn, tran);
                            clear.Parameters.AddWithValue("@id", id);
                            clear.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }

                MessageBox.Show(Lang.TMulti("tax.save_success", "税率保存成功！"), Lang.TMulti("common.success", "成功"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // ShowDialog returns OK only on this path.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // When this is reached, nothing was committed, and the dialog stays open so the
                // user can try again.
                MessageBox.Show(string.Format(Lang.TMulti("tax.save_fail", "保存失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
