/*
 * A fixed-size dialog for adding or editing one row of the Suppliers table in SQL Server. The
 * constructor builds the controls first and then, when an id is given, fills them from that row;
 * with no id it starts with the active box checked. Save checks the name and runs an UPDATE when
 * an id was given or an INSERT otherwise, storing blank optional fields as NULL. On success it
 * closes with DialogResult.OK, and Cancel closes with DialogResult.Cancel. Load and save errors
 * are shown in a message box and leave the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace DraveLio
{
    public class FormSupplierEdit : Form
    {
        /// <summary>
        /// Each load and each save opens its own short-lived connection from this string; no
        /// connection is kept between calls.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Set once in the constructor, so one instance stays in one mode for its whole life. It
        /// also supplies the key for both the SELECT and the UPDATE.
        /// </summary>
        private readonly int? _supplierId;   // null=新增，否则编辑

        // UI
        private TextBox txtSupplierName, txtContactName, txtPhone, txtEmail,
                        txtAddress, txtNote;
        private CheckBox chkIsActive;
        private Button btnSave, btnCancel;

        public FormSupplierEdit(string connStr, int? supplierId)
        {
            _connStr    = connStr;
            _supplierId = supplierId;

            // BuildUI must run before LoadData, because LoadData writes into the text boxes and
            // check box that BuildUI creates.
            BuildUI();
            // The icon is built from the embedded logo bytes held in memory.
            this.Icon = new Icon(new System.IO.MemoryStream(Properties.Resources.logo));

            if (_supplierId.HasValue)
            {
                this.Text = Lang.TMulti("supplier.edit_title", "编辑供应商");
                // If no row has this id, the reader returns nothing. The fields then stay empty
                // and the active box stays unchecked.
                LoadData();
            }
            else
            {
                this.Text = Lang.TMulti("supplier.new_title", "新增供应商");
                // A new supplier is active unless the user clears the box.
                chkIsActive.Checked = true;
            }
        }

        /// <summary>
        /// Uses absolute layout with labels at x 30 and fields at x 130. Rows start at y 30 and
        /// step 40 px. Labels sit 4 px lower than their boxes so the text lines up with the box
        /// text.
        /// </summary>
        private void BuildUI()
        {
            this.Size = new Size(560, 450);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);

            int leftLabelX = 30;
            int leftFieldX = 130;
            int y = 30;
            int rowH = 40;

            // 供应商名称
            var lbl1 = new Label
            {
                Text = Lang.TMulti("supplier.name", "名称："),
                AutoSize = true,
                Location = new Point(leftLabelX, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl1);

            txtSupplierName = new TextBox
            {
                Location = new Point(leftFieldX, y),
                Width = 360,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            this.Controls.Add(txtSupplierName);

            y += rowH;

            // 联系人 + 电话（同一行）
            var lbl2 = new Label
            {
                Text = Lang.TMulti("supplier.contact_name", "联系人："),
                AutoSize = true,
                Location = new Point(leftLabelX, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl2);

            txtContactName = new TextBox
            {
                Location = new Point(leftFieldX, y),
                Width = 180,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            this.Controls.Add(txtContactName);

            var lbl3 = new Label
            {
                Text = Lang.TMulti("supplier.phone", "电话："),
                AutoSize = true,
                Location = new Point(340, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl3);

            txtPhone = new TextBox
            {
                Location = new Point(390, y),
                Width = 100,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            this.Controls.Add(txtPhone);

            y += rowH;

            // 邮箱
            var lbl4 = new Label
            {
                Text = Lang.TMulti("supplier.email", "邮箱："),
                AutoSize = true,
                Location = new Point(leftLabelX, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl4);

            txtEmail = new TextBox
            {
                Location = new Point(leftFieldX, y),
                Width = 280,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            this.Controls.Add(txtEmail);

            y += rowH;

            // 地址
            var lbl5 = new Label
            {
                Text = Lang.TMulti("supplier.address", "地址："),
                AutoSize = true,
                Location = new Point(leftLabelX, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl5);

            txtAddress = new TextBox
            {
                Location = new Point(leftFieldX, y),
                Width = 360,
                Height = 60,
                Multiline = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White
            };
            this.Controls.Add(txtAddress);

            // The address box is 60 px tall, so this row steps 75 px instead of 40. Traced: name
            // 30, contact 70, email 110, address 150, note 225.
            y += rowH + 35;

            // 备注
            var lbl6 = new Label
            {
                Text = Lang.TMulti("supplier.note", "备注："),
                AutoSize = true,
                Location = new Point(leftLabelX, y + 4),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(lbl6);

            txtNote = new TextBox
            {
                Location = new Point(leftFieldX, y),
                Width = 360,
                Height = 80,
                Multiline = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White
            };
            this.Controls.Add(txtNote);

            // The note box runs from y 225 to 305, so the check box goes at y + 90 = 315, just
            // below it.
            chkIsActive = new CheckBox
            {
                Text = Lang.TMulti("supplier.active", "启用"),
                AutoSize = true,
                Location = new Point(leftFieldX, y + 90),
                ForeColor = Color.FromArgb(44, 44, 46)
            };
            this.Controls.Add(chkIsActive);

            // 按钮
            btnSave = new Button
            {
                Text = Lang.TMulti("common.save", "保存"),
                Width = 90,
                Height = 32,
                Location = new Point(180, ClientSize.Height - 60),
                Anchor = AnchorStyles.Bottom,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(52, 199, 89),
                Font = new Font("Microsoft YaHei", 9)
            };
            btnSave.FlatAppearance.BorderSize = 1;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(52, 199, 89);
            btnSave.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnSave.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);
            btnSave.Click += BtnSave_Click;
            this.Controls.Add(btnSave);

            btnCancel = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Width = 90,
                Height = 32,
                Location = new Point(290, ClientSize.Height - 60),
                Anchor = AnchorStyles.Bottom,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(142, 142, 147),
                Font = new Font("Microsoft YaHei", 9)
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(220, 220, 225);
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnCancel.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);
            btnCancel.Click += (s, e) =>
            {
                // The caller can read Cancel from ShowDialog to tell that nothing was saved.
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(btnCancel);
        }

        // 读取已有供应商数据
        private void LoadData()
        {
            // Any failure while connecting or reading shows the message and keeps the dialog open.
            // Fields filled before the failure keep their values.
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@"
SELECT SupplierName, ContactName, Phone, Email,
       Address, Note, IsActive
FROM Suppliers
WHERE SupplierID = @id;", conn);
                    // The id is passed as a parameter rather than joined into the SQL text.
                    cmd.Parameters.AddWithValue("@id", _supplierId.Value);

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Only the first row is read. If none comes back, nothing in the form
                        // changes.
                        if (rd.Read())
                        {
                            // Database NULLs become empty strings for each text field, so saving
                            // an untouched empty field writes NULL back.
                            txtSupplierName.Text =
                                rd["SupplierName"] == DBNull.Value
                                ? "" : rd["SupplierName"].ToString();
                            txtContactName.Text =
                                rd["ContactName"] == DBNull.Value
                                ? "" : rd["ContactName"].ToString();
                            txtPhone.Text =
                                rd["Phone"] == DBNull.Value
                                ? "" : rd["Phone"].ToString();
                            txtEmail.Text =
                                rd["Email"] == DBNull.Value
                                ? "" : rd["Email"].ToString();
                            txtAddress.Text =
                                rd["Address"] == DBNull.Value
                                ? "" : rd["Address"].ToString();
                            txtNote.Text =
                                rd["Note"] == DBNull.Value
                                ? "" : rd["Note"].ToString();
                            // A NULL IsActive shows as unchecked. Convert.ToBoolean accepts a bit
                            // or a numeric value, where nonzero means true.
                            chkIsActive.Checked =
                                rd["IsActive"] != DBNull.Value &&
                                Convert.ToBoolean(rd["IsActive"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("supplier.load_fail",
                                              "读取供应商信息失败：\n{0}"),
                                  ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 保存（新增或修改）
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // The name is trimmed before the check, so a name made only of spaces is rejected like
            // an empty one.
            string name = txtSupplierName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(
                    Lang.TMulti("supplier.name_required", "供应商名称不能为空！"),
                    Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Focus returns to the name box so the user can correct it straight away.
                txtSupplierName.Focus();
                return;
            }

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd;

                    // The mode is taken from the constructor's id, not from anything in the form.
                    if (_supplierId.HasValue)
                    {
                        cmd = new SqlCommand(@"
UPDATE Suppliers SET
    SupplierName = @SupplierName,
    ContactName  = @ContactName,
    Phone        = @Phone,
    Email        = @Email,
    Address      = @Address,
    Note         = @Note,
    IsActive     = @IsActive,
    UpdateTime   = GETDATE()
WHERE SupplierID = @SupplierID;", conn);
                        // @SupplierID is added only in edit mode, since the INSERT text does not
                        // use it.
                        cmd.Parameters.AddWithValue("@SupplierID", _supplierId.Value);
                    }
                    else
                    {
                        cmd = new SqlCommand(@"
INSERT INTO Suppliers
(SupplierName, ContactName, Phone, Email,
 Address, Note, IsActive, CreateTime, UpdateTime)
VALUES
(@SupplierName, @ContactName, @Phone, @Email,
 @Address, @Note, @IsActive, GETDATE(), GETDATE());", conn);
                    }

                    // The shared parameters are added after the branch, so both statements get the
                    // same values. The name is the trimmed, non-empty value checked above.
                    cmd.Parameters.AddWithValue("@SupplierName", name);
                    // Blank or whitespace-only input is stored as NULL, and other input is
                    // trimmed. For example, "  " becomes NULL and " abc " becomes "abc". The same
                    // rule applies to the next four fields.
                    cmd.Parameters.AddWithValue("@ContactName",
                        string.IsNullOrWhiteSpace(txtContactName.Text)
                            ? (object)DBNull.Value
                            : txtContactName.Text.Trim());
                    cmd.Parameters.AddWithValue("@Phone",
                        string.IsNullOrWhiteSpace(txtPhone.Text)
                            ? (object)DBNull.Value
                            : txtPhone.Text.Trim());
                    cmd.Parameters.AddWithValue("@Email",
                        string.IsNullOrWhiteSpace(txtEmail.Text)
                            ? (object)DBNull.Value
                            : txtEmail.Text.Trim());
                    cmd.Parameters.AddWithValue("@Address",
                        string.IsNullOrWhiteSpace(txtAddress.Text)
                            ? (object)DBNull.Value
                            : txtAddress.Text.Trim());
                    cmd.Parameters.AddWithValue("@Note",
                        string.IsNullOrWhiteSpace(txtNote.Text)
                            ? (object)DBNull.Value
                            : txtNote.Text.Trim());
                    // The check box state is sent as a boolean, whether checked or not.
                    cmd.Parameters.AddWithValue("@IsActive", chkIsActive.Checked);

                    // The affected-row count is not read. Success here only means the statement
                    // ran without an exception.
                    cmd.ExecuteNonQuery();
                }

                // The success message shows only after the connection's using block has ended.
                MessageBox.Show(
                    Lang.TMulti("supplier.save_success", "供应商信息保存成功！"),
                    Lang.TMulti("common.success", "成功"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // OK lets the caller know a row was written.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure no DialogResult is set and the form stays open with the user's input,
                // so the save can be tried again.
                MessageBox.Show(
                    string.Format(Lang.TMulti("supplier.save_fail", "保存失败：\n{0}"),
                                  ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
