/*
 * A modal dialog creates or edits one row of the Users table, and it also provides the password
 * hashing and checking used for that table. The constructor builds every control first. In edit
 * mode it then loads the row for the given id and locks the protected fields when that id is 1; in
 * create mode it starts a blank form with Cajero defaults. Changing the role reapplies default
 * permissions only while creating. On Save, validation runs, then either a single INSERT or an
 * UPDATE built line by line is sent over a fresh connection, and the dialog closes with
 * DialogResult.OK.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// The nullable id fixes the mode for the form's whole life, and the caller reads DialogResult
    /// to learn whether a row was written.
    /// </summary>
    public class FormUserEdit : Form
    {
        /// <summary>
        /// LoadData and BtnSave_Click both use this connection string, and each opens and disposes
        /// its own SqlConnection.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Null means a new user is being created; a value means that UserID is being edited. It is
        /// set before BuildUI, so the role-change handler can already test it.
        /// </summary>
        private readonly int? _userId;

        /// <summary>
        /// Only the row with UserID 1 counts. For that row the active flag and all ten permission
        /// checkboxes are disabled and left out of the UPDATE, so their stored values stay as they
        /// are.
        /// </summary>
        private bool IsSuperAdmin
        {
            get
            {
                return _userId.HasValue && _userId.Value == 1;
            }
        }

        /// <summary>
        /// A password as Users.PasswordHash stores it: "pbkdf2:" + Base64 salt + ":" + Base64 PBKDF2-SHA256 hash.
        /// </summary>
        internal static string HashPassword(string password)
        {
            // Each call draws a fresh 16-byte salt, so hashing the same password twice gives two
            // different strings. Stored values can therefore only be checked through
            // PasswordMatches, never by comparing hash strings.
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return HashPassword(password, salt);
        }

        /// <summary>
        /// PBKDF2 with SHA-256, 10000 iterations and 32 output bytes. The 16-byte salt encodes to
        /// 24 Base64 characters and the hash to 44, so a result is 7 + 24 + 1 + 44 = 76 characters.
        /// Base64 never uses ':', which keeps the three parts separable.
        /// </summary>
        static string HashPassword(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
                return "pbkdf2:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        /// <summary>
        /// FormLogin's check. A value without the "pbkdf2:" mark is a plain password (the schema's admin,
        /// FormInitialize's reset to 1111, rows saved before hashing) and is compared as it is.
        /// </summary>
        internal static bool PasswordMatches(string password, string stored)
        {
            // The prefix test is ordinal and case-sensitive, so a value starting with "PBKDF2:" in
            // another casing is compared as plain text.
            if (!stored.StartsWith("pbkdf2:", StringComparison.Ordinal)) return password == stored;
            // A value written by HashPassword splits into exactly three parts. Any other count
            // returns false before any Base64 decoding is tried. Otherwise the middle part is
            // decoded as the salt, the whole string is rebuilt and compared, so a stored value
            // with a different iteration count or hash length never matches. A middle part that is
            // not valid Base64 makes Convert.FromBase64String throw FormatException.
            string[] parts = stored.Split(':');
            return parts.Length == 3 && HashPassword(password, Convert.FromBase64String(parts[1])) == stored;
        }

        /// <summary>
        /// _userId = null → 新增；= 数字 → 修改
        /// </summary>
        public FormUserEdit(string connStr, int? userId)
        {
            // Fields are assigned before BuildUI because handlers wired during construction read
            // _userId. LoadData must come after BuildUI, since it writes into the controls.
            _connStr = connStr;
            _userId = userId;

            BuildUI();

            try
            {
                // The logo resource bytes are read as an icon; any failure is swallowed and the
                // form keeps its default icon.
                Icon = new Icon(new MemoryStream(DraveLio.Properties.Resources.logo)); // ✅ 窗口左上角图标
            }
            catch { }

            if (_userId.HasValue)
            {
                Text = Lang.TMulti("user.edit_title", "编辑员工");
                // LoadData sets cbRole.Text, which raises SelectedIndexChanged, but the handler
                // returns early in edit mode, so role defaults never overwrite the loaded
                // permissions. ApplySuperAdminProtection runs after loading, so the disabled
                // checkboxes show the stored values.
                LoadData();
                ApplySuperAdminProtection();
            }
            else
            {
                Text = Lang.TMulti("user.new_title", "新增员工");
                // The role box was set to Cajero before its handler was attached, so no event
                // fired; the defaults are applied here explicitly instead.
                chkIsActive.Checked = true;
                ApplyDefaultPermissionsByRole();
            }
        }

        // ================= UI 控件 =================

        private TabControl tab;
        private TabPage tabBasic;
        private TabPage tabPerm;

        // 基本信息
        private TextBox txtLoginName;
        private TextBox txtFullName;
        private ComboBox cbRole;
        private TextBox txtPhone;
        private TextBox txtEmail;
        private TextBox txtPassword;   // 新建=必填；编辑=留空表示不改密码
        private CheckBox chkIsActive;

        // 权限 checkbox
        private CheckBox chkPriceEdit, chkDiscount, chkQuotePrint, chkReturn;
        private CheckBox chkProductEdit, chkClientEdit, chkMaintenance, chkDailyClose, chkStockIn, chkNewVale;

        private Button btnSave;
        private Button btnCancel;

        // ================= UI 构建 =================

        private void BuildUI()
        {
            // The dialog has a fixed 600x520 size with no maximize or minimize buttons. The build
            // order matters: BuildBasicTab creates cbRole, and BuildPermTab creates the checkboxes
            // that role defaults touch.
            Size = new Size(600, 520);
            StartPosition = FormStartPosition.CenterParent;
            // 弹窗也设置整体字体大一点点
            Font = new Font("Microsoft YaHei", 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(242, 242, 247);

            // 选项卡
            tab = new TabControl { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 9.5f) };
            tabBasic = new TabPage(Lang.TMulti("user.tab_basic", "基本信息"));
            tabPerm = new TabPage(Lang.TMulti("user.tab_perm", "权限设置"));
            tab.TabPages.Add(tabBasic);
            tab.TabPages.Add(tabPerm);
            Controls.Add(tab);

            BuildBasicTab();
            BuildPermTab();
            BuildBottom();
        }

        // ================= 基本信息 Tab =================

        private void BuildBasicTab()
        {
            // Labels sit in a fixed 120-pixel column and inputs take the rest. Every row is
            // appended by incrementing RowCount and placing controls at RowCount - 1, so rows
            // appear in the order they are added.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 2,
                BackColor = Color.White
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tabBasic.Controls.Add(panel);

            AddRow(panel, Lang.TMulti("user.label_login", "登录名："), out txtLoginName);
            AddRow(panel, Lang.TMulti("user.label_name", "姓名："), out txtFullName);

            // 角色
            panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label { Text = Lang.TMulti("user.label_role", "角色："), AutoSize = true }, 0, panel.RowCount - 1);
            cbRole = new ComboBox
            {
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            // Cajero / Admin（Cajero 设置在上方，作为默认）
            cbRole.Items.AddRange(new object[] { "Cajero", "Admin" });
            // Index 0 (Cajero) is selected before the handler is attached. Attaching first would
            // call ApplyDefaultPermissionsByRole while the permission checkboxes, built later in
            // BuildPermTab, are still null.
            cbRole.SelectedIndex = 0;
            cbRole.SelectedIndexChanged += CbRole_SelectedIndexChanged;
            panel.Controls.Add(cbRole, 1, panel.RowCount - 1);

            AddRow(panel, Lang.TMulti("user.label_phone", "电话："), out txtPhone);
            AddRow(panel, Lang.TMulti("user.label_email", "邮箱："), out txtEmail);

            // 密码
            panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label { Text = Lang.TMulti("user.label_password", "密码："), AutoSize = true }, 0, panel.RowCount - 1);
            txtPassword = new TextBox
            {
                Width = 260,
                UseSystemPasswordChar = true,
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            panel.Controls.Add(txtPassword, 1, panel.RowCount - 1);

            // 提示
            panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // An empty label fills column 0, so the hint lines up under the password box.
            panel.Controls.Add(new Label(), 0, panel.RowCount - 1);
            panel.Controls.Add(new Label
            {
                Text = Lang.TMulti("user.password_hint", "（新建必填；编辑时留空表示不修改）"),
                ForeColor = Color.FromArgb(142, 142, 147),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9f)
            }, 1, panel.RowCount - 1);

            // 是否启用
            panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label(), 0, panel.RowCount - 1);
            chkIsActive = new CheckBox
            {
                Text = Lang.TMulti("user.check_active", "启用该账号"),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            panel.Controls.Add(chkIsActive, 1, panel.RowCount - 1);
        }

        // ================= 权限 Tab =================

        private void BuildPermTab()
        {
            // The flow is top-down, non-wrapping and scrollable, so the two groups stack
            // vertically and overflow scrolls. The assignments inside the CreateGroup arguments
            // store each checkbox in its field as it is built; LoadData, the default setters and
            // BtnSave_Click read these fields later.
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.White
            };
            tabPerm.Controls.Add(panel);

            // 购物车权限
            panel.Controls.Add(
                CreateGroup(
                    Lang.TMulti("user.group_cart", "购物车权限"),
                    chkPriceEdit = NewPerm(Lang.TMulti("user.perm_price_edit", "修改价格")),
                    chkDiscount = NewPerm(Lang.TMulti("user.perm_discount", "打折")),
                    chkQuotePrint = NewPerm(Lang.TMulti("user.perm_quote_print", "打印报价单")),
                    chkReturn = NewPerm(Lang.TMulti("user.perm_return", "退货"))
                )
            );

            // 全局权限
            panel.Controls.Add(
                CreateGroup(
                    Lang.TMulti("user.group_global", "全局权限"),
                    chkProductEdit = NewPerm(Lang.TMulti("user.perm_product_edit", "商品编辑")),
                    chkClientEdit = NewPerm(Lang.TMulti("user.perm_client_edit", "客户编辑")),
                    chkMaintenance = NewPerm(Lang.TMulti("user.perm_maintenance", "维护 / 设置")),
                    chkDailyClose = NewPerm(Lang.TMulti("user.perm_daily_close", "单据列表")),
                    chkStockIn = NewPerm(Lang.TMulti("user.perm_stock_in", "入库")),
                    chkNewVale = NewPerm(Lang.TMulti("user.perm_new_vale", "新建VALE"))
                )
            );
        }

        /// <summary>
        /// Checkboxes are placed two per row. x starts at 20 and grows by 220; after 20 and 240 it
        /// reaches 460, passes 400, and wraps to the next row 32 pixels lower. Height is 70 +
        /// (count / 2 + 1) * 32 with integer division: 4 items give 70 + 3*32 = 166, and 6 items
        /// give 70 + 4*32 = 198.
        /// </summary>
        private Control CreateGroup(string title, params CheckBox[] items)
        {
            var group = new GroupBox
            {
                Text = title,
                Width = 520,
                Height = 70 + (items.Length / 2 + 1) * 32,
                Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 44, 46)
            };

            int x = 20, y = 30;
            foreach (var c in items)
            {
                c.Location = new Point(x, y);
                group.Controls.Add(c);

                x += 220;
                if (x > 400)
                {
                    x = 20;
                    y += 32;
                }
            }
            return group;
        }

                /// <summary>
                /// Creates an AutoSize checkbox; CreateGroup sets its location afterwards.
                /// </summary>
                private CheckBox NewPerm(string text)
        {
            return new CheckBox
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.5f)
            };
        }

        private void CbRole_SelectedIndexChanged(object sender, EventArgs e)
        {
            // In edit mode this early return also absorbs the event raised when LoadData writes
            // cbRole.Text.
            if (_userId.HasValue) return; // 编辑保留原始权限
            ApplyDefaultPermissionsByRole();
        }

        private void ApplyDefaultPermissionsByRole()
        {
            // The role is read from the displayed text, trimmed and lowercased. Only "admin" and
            // "cajero" change anything; any other text leaves the checkboxes as they are.
            string role = (cbRole.Text ?? "").Trim().ToLowerInvariant();

            if (role == "admin")
            {
                SetAllPermissions(true);
                return;
            }

            if (role == "cajero")
            {
                // 按原三角色预设
                chkPriceEdit.Checked = true;
                chkDiscount.Checked = true;
                chkQuotePrint.Checked = false;
                chkReturn.Checked = true;

                chkProductEdit.Checked = true;
                chkClientEdit.Checked = true;
                chkMaintenance.Checked = false;
                chkDailyClose.Checked = false;
                chkStockIn.Checked = false;
                chkNewVale.Checked = false;
            }
        }

        /// <summary>
        /// Sets only Checked on all ten permission checkboxes; Enabled is not touched.
        /// </summary>
        private void SetAllPermissions(bool enabled)
        {
            chkPriceEdit.Checked = enabled;
            chkDiscount.Checked = enabled;
            chkQuotePrint.Checked = enabled;
            chkReturn.Checked = enabled;

            chkProductEdit.Checked = enabled;
            chkClientEdit.Checked = enabled;
            chkMaintenance.Checked = enabled;
            chkDailyClose.Checked = enabled;
            chkStockIn.Checked = enabled;
            chkNewVale.Checked = enabled;
        }
// ================= 底部按钮 =================

        private void BuildBottom()
        {
            // With right-to-left flow, the first button added (Cancel) lands at the right edge and
            // Save sits to its left.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10),
                BackColor = Color.White
            };
            Controls.Add(bottom);

            btnCancel = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Width = 90,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(0, 122, 255),
                Font = new Font("Microsoft YaHei", 9f)
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(220, 220, 225);
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnCancel.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);
            // Setting DialogResult before closing reports Cancel to a caller that opened the form
            // with ShowDialog.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottom.Controls.Add(btnCancel);

            btnSave = new Button
            {
                Text = Lang.TMulti("common.save", "保存"),
                Width = 100,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(52, 199, 89),
                Font = new Font("Microsoft YaHei", 9f)
            };
            btnSave.FlatAppearance.BorderSize = 1;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(52, 199, 89);
            btnSave.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 250);
            btnSave.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 230, 235);
            // BtnSave_Click sets DialogResult only after the database write returns, so a failed
            // validation keeps the dialog open.
            btnSave.Click += BtnSave_Click;
            bottom.Controls.Add(btnSave);
        }

        // ================= 加载 / 保存 =================

        private void AddRow(TableLayoutPanel p, string label, out TextBox tb)
        {
            // Adds an AutoSize row with a label in column 0 and a new 260-pixel TextBox in column
            // 1. The TextBox is handed back through the out parameter, so the caller's field is
            // assigned.
            p.RowCount++;
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.Controls.Add(
                new Label { Text = label, AutoSize = true, Font = new Font("Microsoft YaHei", 9.5f) },
                0, p.RowCount - 1
            );
            tb = new TextBox { Width = 260, Font = new Font("Microsoft YaHei", 9.5f), BorderStyle = BorderStyle.FixedSingle };
            p.Controls.Add(tb, 1, p.RowCount - 1);
        }

        private void LoadData()
        {
            // Reads the single row for _userId by column name, so _userId must have a value when
            // this runs.
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand(@"
SELECT *
FROM Users
WHERE UserID=@id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", _userId.Value);
                conn.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // If no row matches, every text field stays empty and every checkbox
                    // unchecked; the constructor still goes on to the super-admin check.
                    if (!dr.Read()) return;

                    txtLoginName.Text = dr["LoginName"].ToString();
                    txtFullName.Text = dr["FullName"].ToString();
                    cbRole.Text = dr["Role"].ToString();
                    txtPhone.Text = dr["Phone"].ToString();
                    txtEmail.Text = dr["Email"].ToString();
                    // Convert.ToBoolean turns the bit value into a bool. A NULL in these columns
                    // would make it throw InvalidCastException, since only Perm_NewVale below is
                    // checked first.
                    chkIsActive.Checked = Convert.ToBoolean(dr["IsActive"]);

                    chkPriceEdit.Checked = Convert.ToBoolean(dr["Perm_PriceEdit"]);
                    chkDiscount.Checked = Convert.ToBoolean(dr["Perm_Discount"]);
                    chkQuotePrint.Checked = Convert.ToBoolean(dr["Perm_QuotePrint"]);
                    chkReturn.Checked = Convert.ToBoolean(dr["Perm_Return"]);

                    chkProductEdit.Checked = Convert.ToBoolean(dr["Perm_ProductEdit"]);
                    chkClientEdit.Checked = Convert.ToBoolean(dr["Perm_ClientEdit"]);
                    chkMaintenance.Checked = Convert.ToBoolean(dr["Perm_Maintenance"]);
                    chkDailyClose.Checked = Convert.ToBoolean(dr["Perm_DailyClose"]);
                    chkStockIn.Checked = Convert.ToBoolean(dr["Perm_StockIn"]);

                    // When Perm_NewVale is NULL, the checkbox keeps its unchecked default.
                    if (dr["Perm_NewVale"] != DBNull.Value)
                        chkNewVale.Checked = Convert.ToBoolean(dr["Perm_NewVale"]);
                }
            }
        }

        private void ApplySuperAdminProtection()
        {
            // This only disables controls. BtnSave_Click separately leaves these columns out of
            // the UPDATE, which is what keeps the stored values. Name, role, phone, email and
            // password stay editable for this user.
            if (!IsSuperAdmin) return;

            chkIsActive.Enabled = false;

            chkPriceEdit.Enabled = false;
            chkDiscount.Enabled = false;
            chkQuotePrint.Enabled = false;
            chkReturn.Enabled = false;

            chkProductEdit.Enabled = false;
            chkClientEdit.Enabled = false;
            chkMaintenance.Enabled = false;
            chkDailyClose.Enabled = false;
            chkStockIn.Enabled = false;
            chkNewVale.Enabled = false;
        }
        /// <summary>
        /// Validation checks the login name, then the full name, then the password. Each failure
        /// shows a warning and returns before any database work.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // 基本校验
            if (string.IsNullOrWhiteSpace(txtLoginName.Text))
            {
                MessageBox.Show(
                    Lang.TMulti("user.login_required", "登录名不能为空"),
                    Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }
            if (string.IsNullOrWhiteSpace(txtFullName.Text))
            {
                MessageBox.Show(
                    Lang.TMulti("user.name_required", "姓名不能为空"),
                    Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // Whitespace-only input counts as empty. In edit mode that means the current password
            // is kept; in create mode it is rejected.
            bool updatePassword = !string.IsNullOrWhiteSpace(txtPassword.Text);
            if (!_userId.HasValue && !updatePassword)
            {
                MessageBox.Show(
                    Lang.TMulti("user.password_required", "新建员工必须设置密码"),
                    Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                var sb = new StringBuilder();
                // Every SET line ends with a comma, and UpdatedAt=GETDATE() always comes last
                // without one. The optional blocks can then be added or left out in any
                // combination and the statement stays valid.
                if (_userId.HasValue)
                {
                    sb.AppendLine("UPDATE Users SET");
                    sb.AppendLine("LoginName=@LoginName,");
                    sb.AppendLine("FullName=@FullName,");
                    sb.AppendLine("Role=@Role,");
                    sb.AppendLine("Phone=@Phone,");
                    sb.AppendLine("Email=@Email,");

                    // For UserID 1 these columns are neither listed nor given parameters. The two
                    // IsSuperAdmin checks must stay in step, because a listed column without its
                    // parameter makes the command fail.
                    if (!IsSuperAdmin)
                    {
                        sb.AppendLine("IsActive=@IsActive,");

                        sb.AppendLine("Perm_PriceEdit=@Perm_PriceEdit,");
                        sb.AppendLine("Perm_Discount=@Perm_Discount,");
                        sb.AppendLine("Perm_QuotePrint=@Perm_QuotePrint,");
                        sb.AppendLine("Perm_Return=@Perm_Return,");

                        sb.AppendLine("Perm_ProductEdit=@Perm_ProductEdit,");
                        sb.AppendLine("Perm_ClientEdit=@Perm_ClientEdit,");
                        sb.AppendLine("Perm_Maintenance=@Perm_Maintenance,");
                        sb.AppendLine("Perm_DailyClose=@Perm_DailyClose,");
                        sb.AppendLine("Perm_StockIn=@Perm_StockIn,");
                        sb.AppendLine("Perm_NewVale=@Perm_NewVale,");
                    }

                    // Without a new password the PasswordHash column is left out entirely, keeping
                    // the stored value.
                    if (updatePassword)
                        sb.AppendLine("PasswordHash=@PasswordHash,");

                    sb.AppendLine("UpdatedAt=GETDATE()");
                    sb.AppendLine("WHERE UserID=@UserID");

                    using (SqlCommand cmd = new SqlCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.AddWithValue("@UserID", _userId.Value);
                        cmd.Parameters.AddWithValue("@LoginName", txtLoginName.Text.Trim());
                        cmd.Parameters.AddWithValue("@FullName", txtFullName.Text.Trim());
                        // Role takes the combo box text as shown, without Trim, unlike the text
                        // fields around it.
                        cmd.Parameters.AddWithValue("@Role", cbRole.Text);
                        cmd.Parameters.AddWithValue("@Phone", txtPhone.Text.Trim());
                        cmd.Parameters.AddWithValue("@Email", txtEmail.Text.Trim());

                        if (!IsSuperAdmin)
                        {
                            cmd.Parameters.AddWithValue("@IsActive", chkIsActive.Checked);

                            cmd.Parameters.AddWithValue("@Perm_PriceEdit", chkPriceEdit.Checked);
                            cmd.Parameters.AddWithValue("@Perm_Discount", chkDiscount.Checked);
                            cmd.Parameters.AddWithValue("@Perm_QuotePrint", chkQuotePrint.Checked);
                            cmd.Parameters.AddWithValue("@Perm_Return", chkReturn.Checked);

                            cmd.Parameters.AddWithValue("@Perm_ProductEdit", chkProductEdit.Checked);
                            cmd.Parameters.AddWithValue("@Perm_ClientEdit", chkClientEdit.Checked);
                            cmd.Parameters.AddWithValue("@Perm_Maintenance", chkMaintenance.Checked);
                            cmd.Parameters.AddWithValue("@Perm_DailyClose", chkDailyClose.Checked);
                            cmd.Parameters.AddWithValue("@Perm_StockIn", chkStockIn.Checked);
                            cmd.Parameters.AddWithValue("@Perm_NewVale", chkNewVale.Checked);
                        }

                        if (updatePassword)
                            cmd.Parameters.AddWithValue("@PasswordHash", HashPassword(txtPassword.Text.Trim()));

                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Writes every column from the form in one statement, with CreatedAt set by
                    // the server. The password is always hashed here because validation required
                    // it in create mode.
                    using (SqlCommand cmd = new SqlCommand(@"
DECLARE @NewID int;

INSERT INTO dbo.Users
(
    LoginName, PasswordHash, FullName, Role,
    Phone, Email, IsActive,
    Perm_PriceEdit, Perm_Discount, Perm_QuotePrint, Perm_Return,
    Perm_ProductEdit, Perm_ClientEdit, Perm_Maintenance, Perm_DailyClose, Perm_StockIn, Perm_NewVale,
    CreatedAt
)
VALUES
(
    @LoginName, @PasswordHash, @FullName, @Role,
    @Phone, @Email, @IsActive,
    @Perm_PriceEdit, @Perm_Discount, @Perm_QuotePrint, @Perm_Return,
    @Perm_ProductEdit, @Perm_ClientEdit, @Perm_Maintenance, @Perm_DailyClose, @Perm_StockIn, @Perm_NewVale,
    GETDATE()
);
", conn))
                    {
                        cmd.Parameters.AddWithValue("@LoginName", txtLoginName.Text.Trim());
                        cmd.Parameters.AddWithValue("@PasswordHash", HashPassword(txtPassword.Text.Trim()));
                        cmd.Parameters.AddWithValue("@FullName", txtFullName.Text.Trim());
                        cmd.Parameters.AddWithValue("@Role", cbRole.Text);
                        cmd.Parameters.AddWithValue("@Phone", txtPhone.Text.Trim());
                        cmd.Parameters.AddWithValue("@Email", txtEmail.Text.Trim());
                        cmd.Parameters.AddWithValue("@IsActive", chkIsActive.Checked);

                        cmd.Parameters.AddWithValue("@Perm_PriceEdit", chkPriceEdit.Checked);
                        cmd.Parameters.AddWithValue("@Perm_Discount", chkDiscount.Checked);
                        cmd.Parameters.AddWithValue("@Perm_QuotePrint", chkQuotePrint.Checked);
                        cmd.Parameters.AddWithValue("@Perm_Return", chkReturn.Checked);

                        cmd.Parameters.AddWithValue("@Perm_ProductEdit", chkProductEdit.Checked);
                        cmd.Parameters.AddWithValue("@Perm_ClientEdit", chkClientEdit.Checked);
                        cmd.Parameters.AddWithValue("@Perm_Maintenance", chkMaintenance.Checked);
                        cmd.Parameters.AddWithValue("@Perm_DailyClose", chkDailyClose.Checked);
                        cmd.Parameters.AddWithValue("@Perm_StockIn", chkStockIn.Checked);
                        cmd.Parameters.AddWithValue("@Perm_NewVale", chkNewVale.Checked);

                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // This is reached only after ExecuteNonQuery returns. A SqlException from Open or from
            // the command is not caught in this method, so it skips both the message and
            // DialogResult.
            MessageBox.Show(
                Lang.TMulti("user.save_success", "员工信息保存成功！"),
                Lang.TMulti("common.success", "成功"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );

            // DialogResult.OK tells a caller using ShowDialog that a row was inserted or updated.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
