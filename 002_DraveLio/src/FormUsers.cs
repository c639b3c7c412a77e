/*
 * Shows the user accounts stored in the Users table in a grid and lets the operator search, add,
 * edit, enable or disable, and delete them. The constructor builds the controls, wires keyboard
 * shortcuts and calls LoadData. LoadData is the single refresh path, and every action that changes
 * data calls it again afterwards. That query returns ten boolean permission columns, which are
 * folded into one readable PermSummary column and then hidden. The grid's current row is the
 * shared state from which the edit, toggle and delete handlers read the selected UserID and
 * IsActive values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormUsers : Form
    {
        /// <summary>
        /// Connection string used to open a new SqlConnection for each query; it is also passed on
        /// to FormUserEdit so the editor works against the same database.
        /// </summary>
        private readonly string _connStr;

        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _headerTextColor = Color.FromArgb(44, 44, 46);
        private readonly Color _selectionColor = Color.FromArgb(220, 237, 255);

        /// <summary>
        /// Height in pixels of the top toolbar panel; the grid docked with Fill takes whatever
        /// height remains below it.
        /// </summary>
        private const int TopAreaHeight = 70;

        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnNew;
        private Button btnEdit;
        private Button btnToggleActive;
        private Button btnDelete;
        private DataGridView dgv;
        private Label lblStats;

        public FormUsers(string connStr)
        {
            // The connection string must be stored before LoadData runs at the end of the
            // constructor, because LoadData opens its connection with it.
            _connStr = connStr;
            BuildUI();
            // Any failure while reading or decoding the embedded icon bytes is swallowed, so the
            // form keeps its default icon and still opens.
            try
            {
                Icon = new System.Drawing.Icon(new System.IO.MemoryStream(DraveLio.Properties.Resources.logo));
            }
            catch
            {
            }

            // Focus is set in Shown rather than in the constructor because a control cannot take
            // focus before the window is actually displayed.
            this.Shown += (s, e) =>
            {
                txtSearch.Focus();
            };
            // KeyPreview lets the form see keys before the focused control does, so the shortcuts
            // work whichever control has focus, the search box included, except Delete, which edits
            // text in the search box.
            this.KeyPreview = true;
            this.KeyDown += FormUsers_KeyDown;
            // Fills the grid and the statistics label before the form first appears.
            LoadData();
        }


        /// <summary>
        /// Maps the function keys and Escape onto the same handlers the toolbar buttons use;
        /// setting e.Handled stops the key from also reaching the focused control.
        /// </summary>
        private void FormUsers_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    this.Close();
                    e.Handled = true;
                    break;
                case Keys.F2:
                    BtnNew_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F7:
                    BtnEdit_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F8:
                    BtnToggleActive_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.Delete:
                    // Breaking out without setting Handled lets Delete reach the search box and
                    // erase text there, instead of deleting the selected user.
                    if (txtSearch.Focused) break;
                    BtnDelete_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F5:
                    LoadData();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Every toolbar button is 100 by 30 pixels, which is the width the layout code in BuildUI
        /// steps by; isDanger only switches the text color to the red used for delete.
        /// </summary>
        private Button CreateToolButton(string text, bool isDanger = false)
        {
            return new Button
            {
                Text = text,
                Width = 100,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = isDanger ? _dangerColor : _primaryColor,
                Font = new Font("Microsoft YaHei", 9F),
                Margin = new Padding(4, 0, 0, 0),
                FlatAppearance = {
                    BorderSize = 1,
                    BorderColor = _borderColor,
                    MouseOverBackColor = Color.FromArgb(245, 245, 250),
                    MouseDownBackColor = Color.FromArgb(230, 230, 235)
                }
            };
        }

        private void BuildUI()
        {
            Text = Lang.TMulti("user.title", "员工权限管理");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 700);
            // Together with FixedDialog and the disabled maximize box, this keeps the window at
            // exactly 1220 by 700.
            MinimumSize = new Size(1220, 700);   // 最小和初始一样大
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Font = new Font("Microsoft YaHei", 9F);
            BackColor = _bgColor;

            // DataGridView 基础配置
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = _cardColor,
                BorderStyle = BorderStyle.None,
                MultiSelect = false,
                EnableHeadersVisualStyles = false
            };

            dgv.RowTemplate.Height = 30;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 34;
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9.5F, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 252);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = _headerTextColor;
            dgv.GridColor = _borderColor;
            dgv.DefaultCellStyle.Font = new Font("Microsoft YaHei", 9F);
            dgv.DefaultCellStyle.SelectionBackColor = _selectionColor;
            dgv.DefaultCellStyle.SelectionForeColor = Color.FromArgb(28, 28, 30);
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 249, 252);
            // Cell formatting and conversion errors are suppressed so that a bad cell value does
            // not raise the default error dialog for every affected cell.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            dgv.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for a column header, so double-clicking a header does not open
                // the editor.
                if (e.RowIndex >= 0) BtnEdit_Click(s, EventArgs.Empty);
            };

            // The Fill-docked grid is added before the Top-docked panel, so the panel claims its
            // 70 pixels first and the grid fills only the space left under it; adding them in the
            // other order would place the grid beneath the panel.
            Controls.Add(dgv);

            // 顶部工具栏
            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 10, 16, 10),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(top);

            // 搜索区域
            var lblSearch = new Label
            {
                Text = Lang.TMulti("user.search_label", "登录名/姓名："),
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            top.Controls.Add(lblSearch);

            txtSearch = new TextBox
            {
                Location = new Point(120, 16),
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = Color.FromArgb(242, 242, 247)
            };
            top.Controls.Add(txtSearch);
            // Enter in the search box runs the query directly; Handled stops the key from being
            // processed further.
            txtSearch.KeyDown += (s2, e2) =>
            {
                if (e2.KeyCode == Keys.Enter)
                {
                    LoadData();
                    e2.Handled = true;
                }
            };

            // Buttons are laid out left to right, each 108 pixels after the previous one (100 wide
            // plus an 8 pixel gap): search at 350, new at 458, edit at 566, toggle at 674, delete
            // at 782, leaving x at 890.
            int x = 350;
            int y = 14;

            btnSearch = CreateToolButton(Lang.TMulti("user.btn_search", "查询 (Enter)"));
            btnSearch.Location = new Point(x, y);
            btnSearch.Click += (s, e) => LoadData();
            top.Controls.Add(btnSearch);
            x += btnSearch.Width + 8;

            btnNew = CreateToolButton(Lang.TMulti("user.btn_new", "新增 (F2)"));
            btnNew.Location = new Point(x, y);
            btnNew.Click += BtnNew_Click;
            top.Controls.Add(btnNew);
            x += btnNew.Width + 8;

            btnEdit = CreateToolButton(Lang.TMulti("user.btn_edit", "编辑 (F7)"));
            btnEdit.Location = new Point(x, y);
            btnEdit.Click += BtnEdit_Click;
            top.Controls.Add(btnEdit);
            x += btnEdit.Width + 8;

            btnToggleActive = CreateToolButton(Lang.TMulti("user.btn_toggle", "启用/禁用 (F8)"));
            btnToggleActive.Location = new Point(x, y);
            btnToggleActive.Click += BtnToggleActive_Click;
            top.Controls.Add(btnToggleActive);
            x += btnToggleActive.Width + 8;

            btnDelete = CreateToolButton(Lang.TMulti("user.btn_delete", "删除 (Del)"), true);
            btnDelete.Location = new Point(x, y);
            btnDelete.Click += BtnDelete_Click;
            top.Controls.Add(btnDelete);
            x += btnDelete.Width + 8;

            // The statistics label starts 10 pixels past the last button, at x = 900.
            lblStats = new Label
            {
                Location = new Point(x + 10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor,
                Font = new Font("Microsoft YaHei", 9F)
            };
            top.Controls.Add(lblStats);
        }

        /// <summary>
        /// Returns null when there is no current row, the grid has no UserID column (for example
        /// before any data has been bound), or the cell is null or DBNull; the edit, toggle and
        /// delete handlers treat null as "nothing selected".
        /// </summary>
        private int? GetCurrentUserId()
        {
            if (dgv.CurrentRow == null) return null;
            if (!dgv.Columns.Contains("UserID")) return null;
            var v = dgv.CurrentRow.Cells["UserID"].Value;
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToInt32(v);
        }

        /// <summary>
        /// Every failure, including a missing row, a missing column or a value that cannot be
        /// converted, is reported as false; the toggle handler then treats the user as inactive and
        /// offers to enable them.
        /// </summary>
        private bool GetCurrentIsActive()
        {
            try
            {
                if (dgv.CurrentRow == null) return false;
                if (!dgv.Columns.Contains("IsActive")) return false;
                var v = dgv.CurrentRow.Cells["IsActive"].Value;
                if (v == null || v == DBNull.Value) return false;
                return Convert.ToBoolean(v);
            }
            catch { return false; }
        }

        // ================= 加载数据 =================
        private void LoadData()
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // When the trimmed search text is empty, the condition @q = '' is true for
                    // every row, so all users are returned. Otherwise LoginName or FullName must
                    // contain the text as a substring; for example "an" matches both "Jan" and
                    // "Anna" under a case-insensitive collation. Dates are converted with style
                    // 120 into "yyyy-mm-dd hh:mi:ss" strings, so the grid shows them as text.
                    const string sql = @"
SELECT
    UserID,
    LoginName,
    FullName,
    Role,
    Phone,
    Email,
    IsActive,

    Perm_PriceEdit,
    Perm_Discount,
    Perm_QuotePrint,
    Perm_Return,
    Perm_ProductEdit,
    Perm_ClientEdit,
    Perm_Maintenance,
    Perm_DailyClose,
    Perm_StockIn,
    Perm_NewVale,

    CONVERT(varchar, CreatedAt, 120) AS CreatedAt,
    CONVERT(varchar, UpdatedAt, 120) AS UpdatedAt
FROM Users
WHERE (@q = '' OR LoginName LIKE '%' + @q + '%' OR FullName LIKE '%' + @q + '%')
ORDER BY UserID;";

                    var cmd = new SqlCommand(sql, conn);
                    // The search text travels as a parameter, so quotes or LIKE wildcards typed by
                    // the user are passed as data and never become part of the SQL text.
                    cmd.Parameters.AddWithValue("@q", txtSearch.Text.Trim());

                    var dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }

                    // ① 添加 PermSummary 列
                    if (!dt.Columns.Contains("PermSummary"))
                        dt.Columns.Add("PermSummary", typeof(string));

                    // ② 逐行根据布尔权限列生成摘要文本
                    foreach (DataRow r in dt.Rows)
                    {
                        string sum = BuildPermSummary(r);
                        r["PermSummary"] = sum;
                    }

                    // Binding auto-generates one grid column for each DataTable column.
                    // ConfigureGridColumns and the hiding calls must therefore run after this
                    // line, because before it the columns they look up do not exist.
                    dgv.DataSource = dt;

                    ConfigureGridColumns();

                    // The ten raw permission flags are hidden because PermSummary already shows
                    // them as text.
                    HideIfExists("Perm_PriceEdit");
                    HideIfExists("Perm_Discount");
                    HideIfExists("Perm_QuotePrint");
                    HideIfExists("Perm_Return");
                    HideIfExists("Perm_ProductEdit");
                    HideIfExists("Perm_ClientEdit");
                    HideIfExists("Perm_Maintenance");
                    HideIfExists("Perm_DailyClose");
                    HideIfExists("Perm_StockIn");
                    HideIfExists("Perm_NewVale");

                    if (dgv.Columns.Contains("PermSummary"))
                    {
                        // Wrapping, together with row auto-sizing on displayed cells, lets a long
                        // permission list grow the row height instead of being cut off at the 30
                        // pixel template height.
                        dgv.Columns["PermSummary"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                        dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
                    }

                    int total = dt.Rows.Count;
                    int active = 0;
                    // Rows whose IsActive is DBNull are counted in the total but not as active;
                    // for example, three users with values true, false and DBNull give a total of
                    // 3 and 1 active.
                    foreach (DataRow r in dt.Rows)
                        if (r["IsActive"] != DBNull.Value && Convert.ToBoolean(r["IsActive"]))
                            active++;

                    lblStats.Text = string.Format(Lang.TMulti("user.stats_format", "共 {0} 人 / 启用 {1}"), total, active);
                }
            }
            catch (Exception ex)
            {
                // When loading fails, the grid keeps whatever it showed before, because DataSource
                // is assigned only after a successful fill.
                MessageBox.Show(string.Format(Lang.TMulti("user.load_data_fail", "加载员工失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// DisplayIndex is handed out in sequence only to the columns that exist, so the visible
        /// order is login, name, role, phone, email, active, permissions, created, updated. UserID
        /// takes index 0 but is hidden; its value is still read by GetCurrentUserId.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (dgv.Columns.Count == 0) return;

            int idx = 0;

            if (dgv.Columns.Contains("UserID"))
            {
                var c = dgv.Columns["UserID"];
                c.HeaderText = Lang.TMulti("user.col_id", "编号");
                c.DisplayIndex = idx++;
                c.Width = 70;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.Visible = false;
            }
            if (dgv.Columns.Contains("LoginName"))
            {
                var c = dgv.Columns["LoginName"];
                c.HeaderText = Lang.TMulti("user.col_login", "登录名");
                c.DisplayIndex = idx++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            if (dgv.Columns.Contains("FullName"))
            {
                var c = dgv.Columns["FullName"];
                c.HeaderText = Lang.TMulti("user.col_name", "姓名");
                c.DisplayIndex = idx++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            if (dgv.Columns.Contains("Role"))
            {
                var c = dgv.Columns["Role"];
                c.HeaderText = Lang.TMulti("user.col_role", "角色");
                c.DisplayIndex = idx++;
                c.Width = 80;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            if (dgv.Columns.Contains("Phone"))
            {
                var c = dgv.Columns["Phone"];
                c.HeaderText = Lang.TMulti("user.col_phone", "电话");
                c.DisplayIndex = idx++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            if (dgv.Columns.Contains("Email"))
            {
                var c = dgv.Columns["Email"];
                c.HeaderText = Lang.TMulti("user.col_email", "邮箱");
                c.DisplayIndex = idx++;
                c.Width = 180;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            if (dgv.Columns.Contains("IsActive"))
            {
                var c = dgv.Columns["IsActive"];
                c.HeaderText = Lang.TMulti("user.col_active", "启用");
                c.DisplayIndex = idx++;
                c.Width = 60;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            if (dgv.Columns.Contains("PermSummary"))
            {
                var c = dgv.Columns["PermSummary"];
                c.HeaderText = Lang.TMulti("user.col_perms", "权限");
                c.DisplayIndex = idx++;
                c.Width = 260;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            if (dgv.Columns.Contains("CreatedAt"))
            {
                var c = dgv.Columns["CreatedAt"];
                c.HeaderText = Lang.TMulti("user.col_created", "创建时间");
                c.DisplayIndex = idx++;
                c.Width = 150;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            if (dgv.Columns.Contains("UpdatedAt"))
            {
                var c = dgv.Columns["UpdatedAt"];
                c.HeaderText = Lang.TMulti("user.col_updated", "修改时间");
                c.DisplayIndex = idx++;
                c.Width = 150;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Lets the caller name columns that may be absent from the result without having to check
        /// first.
        /// </summary>
        private void HideIfExists(string colName)
        {
            if (dgv.Columns.Contains(colName))
                dgv.Columns[colName].Visible = false;
        }

        /// <summary>
        /// Appends one label plus a space for each flag that IsTrue accepts, in a fixed order, and
        /// then trims the trailing space. For example, if only Perm_PriceEdit and Perm_Return are
        /// true, the result is the price label, a single space and the return label. A row with no
        /// true flag gets the "none" text instead of an empty cell.
        /// </summary>
        private string BuildPermSummary(DataRow r)
        {
            string s = "";
            if (IsTrue(r, "Perm_PriceEdit")) s += Lang.TMulti("user.perm_price", "改价") + " ";
            if (IsTrue(r, "Perm_Discount")) s += Lang.TMulti("user.perm_discount", "打折") + " ";
            if (IsTrue(r, "Perm_QuotePrint")) s += Lang.TMulti("user.perm_quote", "报价") + " ";
            if (IsTrue(r, "Perm_Return")) s += Lang.TMulti("user.perm_return", "退货") + " ";
            if (IsTrue(r, "Perm_ProductEdit")) s += Lang.TMulti("user.perm_product", "商品") + " ";
            if (IsTrue(r, "Perm_ClientEdit")) s += Lang.TMulti("user.perm_client", "客户") + " ";
            if (IsTrue(r, "Perm_Maintenance")) s += Lang.TMulti("user.perm_maintenance", "维护") + " ";
            if (IsTrue(r, "Perm_DailyClose")) s += Lang.TMulti("user.perm_daily", "单据列表") + " ";
            if (IsTrue(r, "Perm_StockIn")) s += Lang.TMulti("user.perm_stock", "入库") + " ";
            if (IsTrue(r, "Perm_NewVale")) s += Lang.TMulti("user.perm_new_vale", "新建VALE") + " ";
            s = (s ?? "").Trim();
            if (string.IsNullOrEmpty(s)) s = Lang.TMulti("user.perm_none", "（无）");

            return s;
        }

        /// <summary>
        /// Treats a missing column, DBNull and any conversion error all as false, so one malformed
        /// flag cannot stop the summary for the whole table.
        /// </summary>
        private bool IsTrue(DataRow r, string col)
        {
            try
            {
                if (!r.Table.Columns.Contains(col)) return false;
                if (r[col] == DBNull.Value) return false;
                return Convert.ToBoolean(r[col]);
            }
            catch { return false; }
        }

        // ================= 事件 =================
        private void BtnNew_Click(object sender, EventArgs e)
        {
            // Passes null in place of a user ID, where the edit handler passes the selected row's
            // ID. The grid reloads only if the dialog closes with OK, and the using block disposes
            // the dialog afterwards.
            using (var f = new FormUserEdit(_connStr, null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadData();
            }
        }

        /// <summary>
        /// Shared by the edit button, F7 and a double-click on a grid row.
        /// </summary>
        private void BtnEdit_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentUserId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("user.select_to_edit", "请先选择要编辑的员工。"),
                    Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var f = new FormUserEdit(_connStr, id.Value))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadData();
            }
        }
        private void BtnToggleActive_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentUserId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("user.select_to_toggle", "请先选择员工。"),
                    Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The account with UserID 1 is refused here before any confirmation, so it can never
            // be disabled from this form.
            if (id.Value == 1)
            {
                MessageBox.Show(Lang.TMulti("user.superadmin_no_disable", "ID为1的默认管理员不能停用。"),
                    Lang.TMulti("common.warning", "警告"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The new state is the opposite of what the grid currently shows, so data changed by
            // someone else since the last load is not taken into account.
            bool current = GetCurrentIsActive();
            bool newVal = !current;

            var ask = MessageBox.Show(
                newVal ? Lang.TMulti("user.confirm_enable", "确定要启用该员工吗？")
                       : Lang.TMulti("user.confirm_disable", "确定要禁用该员工吗？"),
                Lang.TMulti("common.confirm", "确认"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (ask != DialogResult.Yes) return;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // UpdatedAt is set with GETDATE, so it records the database server's clock
                    // rather than the client's.
                    const string sql = @"
UPDATE Users
SET IsActive = @a,
    UpdatedAt = GETDATE()
WHERE UserID = @id;";

                    var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@a", newVal);
                    cmd.Parameters.AddWithValue("@id", id.Value);
                    cmd.ExecuteNonQuery();
                }

                // Reloading refreshes both the IsActive cell and the active count in the
                // statistics label.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("user.toggle_fail", "操作失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns true as soon as any SalesHeader row refers to the user. Connection and query
        /// exceptions are not caught here; they propagate to BtnDelete_Click, which handles them.
        /// </summary>
        private bool HasSalesDocsByUser(int userId)
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                // 只要存在一笔销售单属于该员工，就认为“有单据”
                using (var cmd = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.SalesHeader WHERE UserID = @uid", conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
        }
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentUserId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("user.select_to_delete", "请先选择要删除的员工。"),
                    Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // As with disabling, the account with UserID 1 is rejected before any database access.
            if (id.Value == 1)
            {
                MessageBox.Show(Lang.TMulti("user.superadmin_cannot_delete", "ID为1的管理员不能删除。"),
                    Lang.TMulti("common.warning", "警告"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 如果该员工已有销售单据，禁止删除
            try
            {
                // The sales check runs before the confirmation prompt, so a user with sales is
                // refused without being asked to confirm; the message points the operator to
                // disabling the account instead.
                if (HasSalesDocsByUser(id.Value))
                {
                    MessageBox.Show(
                        Lang.TMulti("user.delete_fail_has_sales", "删除失败：该员工已有销售单据关联，不能删除。请使用“禁用”。"), Lang.TMulti("common.warning", "警告"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                // If the check itself fails, deletion is abandoned rather than attempted without
                // knowing whether sales exist.
                MessageBox.Show(string.Format(Lang.TMulti("user.check_sales_fail", "检查关联单据失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var ask = MessageBox.Show(
                Lang.TMulti("user.confirm_delete", "确定要删除当前员工吗？"),
                Lang.TMulti("common.confirm_delete", "确认删除"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (ask != DialogResult.Yes) return;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    const string sql = "DELETE FROM Users WHERE UserID = @UserID;";
                    var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@UserID", id.Value);
                    cmd.ExecuteNonQuery();
                }

                LoadData();
            }
            catch (SqlException ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("user.delete_fail_reference", "删除失败，可能已有相关记录引用该员工：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("user.delete_fail", "删除失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
