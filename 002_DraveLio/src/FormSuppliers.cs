/*
 * Shows a fixed-size supplier list in which each row of Suppliers carries purchase totals summed
 * from StockInHeader, and lets the user search, add, edit, batch import and delete suppliers. The
 * constructor builds the controls and then calls LoadData. LoadData queries with the search text,
 * binds a fresh DataTable to the grid, reapplies the column layout through ConfigureGridColumns
 * and selects the first row. The add, edit and import dialogs get the same connection string, and
 * the list reloads only when a dialog returns OK. Count columns stay in the bound table but are
 * hidden, so the CellFormatting handler can show each amount cell as a count and an amount.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 供应商管理界面（以“采购记录(StockInHeader)”为主口径统计）
    /// </summary>
    public class FormSuppliers : Form
    {
        /// <summary>
        /// Used to open a new SqlConnection for each query or delete, so no connection is held open
        /// between operations.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// Shared palette for the form, the toolbar buttons and the grid; _dangerColor marks only
        /// the delete button.
        /// </summary>
        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _headerTextColor = Color.FromArgb(44, 44, 46);
        private readonly Color _selectionColor = Color.FromArgb(220, 237, 255);

        /// <summary>
        /// Height of the docked toolbar panel, in pixels (70). ConfigureGridColumns also uses it as
        /// the width of the ID and IsActive columns.
        /// </summary>
        private const int TopAreaHeight = 70;

        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnNew;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnBatchImport;
        private Button btnClose;
        private DataGridView dgv;

        /// <summary>
        /// BuildUI must run before LoadData, because LoadData reads txtSearch.Text and binds to
        /// dgv; both are created in BuildUI.
        /// </summary>
        public FormSuppliers(string connStr)
        {
            _connStr = connStr;
            BuildUI();
            // The icon is built from the raw bytes of the logo resource, wrapped in a
            // MemoryStream.
            this.Icon = new System.Drawing.Icon(new MemoryStream(DraveLio.Properties.Resources.logo));

            // Focus is set on Shown and not in the constructor, because a control can only take
            // focus once the form is visible.
            this.Shown += (s, e) => { txtSearch.Focus(); };
            // With KeyPreview on, the form's KeyDown sees the keys first, even when the grid or
            // the text box has focus, so the shortcuts work anywhere in the form.
            this.KeyPreview = true;
            this.KeyDown += FormSuppliers_KeyDown;

            LoadData();
        }

        /// <summary>
        /// Keyboard shortcuts that match the button captions: Esc closes, F2 adds, F7 edits, Del
        /// deletes and F5 reloads. Setting e.Handled stops the focused control from also handling
        /// the key.
        /// </summary>
        private void FormSuppliers_KeyDown(object sender, KeyEventArgs e)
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

                case Keys.Delete:
                    // While the search box has focus, Delete is left to the text box so it removes
                    // characters there instead of deleting the selected supplier.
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
        /// Every toolbar button is 96×30 with a flat white face and a one-pixel border. isDanger
        /// only swaps the text colour from blue to red.
        /// </summary>
        private Button CreateToolButton(string text, bool isDanger)
        {
            return new Button
            {
                Text = text,
                Width = 96,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = isDanger ? _dangerColor : _primaryColor,
                Font = new Font("Microsoft YaHei", 9F),
                Margin = new Padding(4, 0, 0, 0),
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = _borderColor,
                    MouseOverBackColor = Color.FromArgb(245, 245, 250),
                    MouseDownBackColor = Color.FromArgb(230, 230, 235)
                }
            };
        }

        private Button CreateToolButton(string text)
        {
            return CreateToolButton(text, false);
        }

        /// <summary>
        /// The form is fixed at 1220×700: minimum and maximum size are equal, and the border is
        /// FixedDialog. Because of this, the toolbar can place its controls at absolute pixel
        /// positions.
        /// </summary>
        private void BuildUI()
        {
            this.Text = Lang.TMulti("supplier.title", "供应商管理");
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1220, 700);
            this.MinimumSize = new Size(1220, 700);
            this.MaximumSize = new Size(1220, 700);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Font = new Font("Microsoft YaHei", 9F);
            this.BackColor = _bgColor;

            // The grid is read-only and single-select with full-row selection, so the current row
            // always names exactly one supplier for edit and delete.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = _cardColor,
                BorderStyle = BorderStyle.None,
                MultiSelect = false,
                EnableHeadersVisualStyles = false
            };

            // ★ 页面加载单行高度统一成 30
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
            // Binding or conversion errors in cells are swallowed so they don't raise an exception
            // dialog.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            dgv.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 when the column header is double-clicked; that case is ignored so
                // sorting by header does not open the editor.
                if (e.RowIndex >= 0)
                {
                    BtnEdit_Click(s, EventArgs.Empty);
                }
            };
            dgv.CellFormatting += Dgv_CellFormatting;

            Panel top = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 10, 16, 10),
                BorderStyle = BorderStyle.None
            };
            this.Controls.Add(top);

            Label lblSearch = new Label
            {
                Text = Lang.TMulti("supplier.search_label", "名称/联系人/电话："),
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            top.Controls.Add(lblSearch);

            txtSearch = new TextBox
            {
                Location = new Point(145, 16),
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = Color.FromArgb(242, 242, 247)
            };
            top.Controls.Add(txtSearch);
            // Enter in the search box reloads the list. SuppressKeyPress keeps the key from
            // reaching the single-line text box, which stops the system beep.
            txtSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    LoadData();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            // Buttons are laid out left to right after the 220-pixel search box. Each button moves
            // x on by its 96-pixel width plus an 8-pixel gap, so they sit at x = 375, 479, 583,
            // 687, 791 and 895.
            int x = 375;
            int y = 14;

            btnSearch = CreateToolButton(Lang.TMulti("supplier.btn_search", "查询 (Enter)"));
            btnSearch.Location = new Point(x, y);
            btnSearch.Click += (s, e) => { LoadData(); };
            top.Controls.Add(btnSearch);
            x += btnSearch.Width + 8;

            btnNew = CreateToolButton(Lang.TMulti("supplier.btn_new", "新增 (F2)"));
            btnNew.Location = new Point(x, y);
            btnNew.Click += BtnNew_Click;
            top.Controls.Add(btnNew);
            x += btnNew.Width + 8;

            btnEdit = CreateToolButton(Lang.TMulti("supplier.btn_edit", "编辑 (F7)"));
            btnEdit.Location = new Point(x, y);
            btnEdit.Click += BtnEdit_Click;
            top.Controls.Add(btnEdit);
            x += btnEdit.Width + 8;

            btnDelete = CreateToolButton(Lang.TMulti("supplier.btn_delete", "删除 (Del)"), true);
            btnDelete.Location = new Point(x, y);
            btnDelete.Click += BtnDelete_Click;
            top.Controls.Add(btnDelete);
            x += btnDelete.Width + 8;

            btnBatchImport = CreateToolButton(Lang.TMulti("supplier.btn_batch_import", "批量导入"));
            btnBatchImport.Location = new Point(x, y);
            btnBatchImport.Click += BtnBatchImport_Click;
            top.Controls.Add(btnBatchImport);
            x += btnBatchImport.Width + 8;

            btnClose = CreateToolButton(Lang.TMulti("supplier.btn_close", "关闭 (Esc)"));
            btnClose.Location = new Point(x, y);
            btnClose.Click += (s, e) => { this.Close(); };
            top.Controls.Add(btnClose);

            Panel cardPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                BackColor = _cardColor
            };
            cardPanel.Controls.Add(dgv);
            this.Controls.Add(cardPanel);

            // top is already in Controls, so this second Add moves it to the back of the z-order.
            // Docking then lays out the Top panel before the Fill panel, and the grid starts below
            // the toolbar rather than under it.
            this.Controls.Add(top);
        }

        /// <summary>
        /// 统计列格式化：
        /// 1) SQL 里明确区分：
        ///    - TotalPurchaseAmount / TotalPurchaseCount
        ///    - TotalPaidAmount / TotalPaidCount
        ///    - TotalUnpaidAmount / TotalUnpaidCount
        /// 2) 次数列隐藏，每个金额格子显示为“(次数) 金额”。
        /// </summary>
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Any failure in this handler is caught, and the cell then shows its default value.
            try
            {
                // Header cells (row or column index -1) are left alone.
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                string colName = dgv.Columns[e.ColumnIndex].Name;
                string relatedCountCol = null;

                // ★ 金额列绑定对应次数列
                if (colName == "TotalPurchaseAmount")
                {
                    relatedCountCol = "TotalPurchaseCount";
                }
                else if (colName == "TotalPaidAmount")
                {
                    relatedCountCol = "TotalPaidCount";
                }
                else if (colName == "TotalUnpaidAmount")
                {
                    relatedCountCol = "TotalUnpaidCount";
                }

                // Only the three amount columns continue from here. If the paired count column is
                // missing from the bound table, the amount keeps its default format.
                if (string.IsNullOrEmpty(relatedCountCol) || !dgv.Columns.Contains(relatedCountCol))
                {
                    return;
                }

                // The hidden count column is read from the same grid row, which is why
                // ConfigureGridColumns hides the count columns instead of removing them.
                object amountObj = dgv.Rows[e.RowIndex].Cells[colName].Value;
                object countObj = dgv.Rows[e.RowIndex].Cells[relatedCountCol].Value;

                decimal amount = 0m;
                int cnt = 0;

                // A null or DBNull value counts as zero, so a supplier with no stock-in records
                // shows "(0) 0.00".
                if (amountObj != null && amountObj != DBNull.Value)
                {
                    amount = Convert.ToDecimal(amountObj);
                }

                if (countObj != null && countObj != DBNull.Value)
                {
                    cnt = Convert.ToInt32(countObj);
                }

                // ★ 最终显示：(次数) 金额
                e.Value = string.Format("({0}) {1:0.00}", cnt, amount);
                // The cell value is left as a decimal in the DataTable; only the displayed text
                // changes. For example, amount 1234.5 with count 3 is shown as "(3) 1234.50".
                e.FormattingApplied = true;
            }
            catch
            {
                // 格式化失败时保持默认显示，不中断整个界面
            }
        }

        /// <summary>
        /// Returns null when no row is current, when the grid has no SupplierID column (for example
        /// before the first successful load), or when the cell is empty. Edit and delete treat each
        /// of these cases as "nothing selected".
        /// </summary>
        private int? GetCurrentSupplierId()
        {
            if (dgv.CurrentRow == null) return null;
            if (!dgv.Columns.Contains("SupplierID")) return null;

            object val = dgv.CurrentRow.Cells["SupplierID"].Value;
            if (val == null || val == DBNull.Value) return null;
            return Convert.ToInt32(val);
        }

        /// <summary>
        /// Rebuilds the grid from the database each time it is called. On any failure it shows an
        /// error box, and the grid keeps whatever data it last held.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // OUTER APPLY runs an ungrouped aggregate for each supplier, so every supplier
                    // appears once, even with no stock-in headers. In that case COUNT gives 0 and
                    // SUM gives NULL, and the outer ISNULL turns the NULL into 0. A header is paid
                    // only when PaymentStatus equals 'Pagado'; a NULL or any other status counts
                    // as unpaid, so paid plus unpaid always equals the purchase totals. For
                    // example, headers of 100 'Pagado', 50 NULL and 30 with another status give
                    // (3) 180, (1) 100 and (2) 80.
                    string sql = @"
SELECT
    s.SupplierID,
    s.SupplierName,
    s.ContactName,
    s.Phone,
    s.Email,
    s.Address,
    ISNULL(p.TotalPurchaseCount, 0)  AS TotalPurchaseCount,
    ISNULL(p.TotalPurchaseAmount, 0) AS TotalPurchaseAmount,
    ISNULL(p.TotalPaidCount, 0)      AS TotalPaidCount,
    ISNULL(p.TotalPaidAmount, 0)     AS TotalPaidAmount,
    ISNULL(p.TotalUnpaidCount, 0)    AS TotalUnpaidCount,
    ISNULL(p.TotalUnpaidAmount, 0)   AS TotalUnpaidAmount,
    s.IsActive
FROM Suppliers s
OUTER APPLY
(
    SELECT
        COUNT(1) AS TotalPurchaseCount,
        SUM(ISNULL(h.TotalAmount, 0)) AS TotalPurchaseAmount,
        SUM(CASE WHEN ISNULL(h.PaymentStatus, '') = 'Pagado' THEN 1 ELSE 0 END) AS TotalPaidCount,
        SUM(CASE WHEN ISNULL(h.PaymentStatus, '') = 'Pagado' THEN ISNULL(h.TotalAmount, 0) ELSE 0 END) AS TotalPaidAmount,
        SUM(CASE WHEN ISNULL(h.PaymentStatus, '') = 'Pagado' THEN 0 ELSE 1 END) AS TotalUnpaidCount,
        SUM(CASE WHEN ISNULL(h.PaymentStatus, '') = 'Pagado' THEN 0 ELSE ISNULL(h.TotalAmount, 0) END) AS TotalUnpaidAmount
    FROM StockInHeader h
    WHERE h.SupplierID = s.SupplierID
) p
WHERE (@q = ''
       OR s.SupplierName LIKE '%' + @q + '%'
       OR s.ContactName LIKE '%' + @q + '%'
       OR s.Phone LIKE '%' + @q + '%'
       OR s.Email LIKE '%' + @q + '%'
       OR s.Address LIKE '%' + @q + '%')
ORDER BY s.SupplierID ASC;";

                    SqlCommand cmd = new SqlCommand(sql, conn);
                    // The trimmed search text is passed as a parameter, and an empty string
                    // matches every supplier. Because the text is joined into a LIKE pattern, any
                    // % or _ the user types acts as a wildcard. The hidden Address column is
                    // searched as well.
                    cmd.Parameters.AddWithValue("@q", txtSearch.Text.Trim());

                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);

                    // A new DataTable replaces the old one on each load, so the grid regenerates
                    // its columns, and the layout must be applied again right after.
                    dgv.DataSource = dt;
                    ConfigureGridColumns();

                    if (dgv.Columns.Contains("SupplierID"))
                    {
                        // The SQL already orders by SupplierID, and any failure of this grid-level
                        // sort is ignored.
                        try { dgv.Sort(dgv.Columns["SupplierID"], ListSortDirection.Ascending); } catch { }
                    }

                    if (dgv.Rows.Count > 0)
                    {
                        dgv.ClearSelection();
                        // Selecting row 0 alone does not move the current row, and edit and delete
                        // read CurrentRow. So CurrentCell is also set, to the first visible
                        // column, because a hidden cell cannot become current.
                        dgv.Rows[0].Selected = true;

                        int firstVisible = -1;
                        foreach (DataGridViewColumn c in dgv.Columns)
                        {
                            if (c.Visible)
                            {
                                firstVisible = c.Index;
                                break;
                            }
                        }
                        if (firstVisible >= 0)
                        {
                            dgv.CurrentCell = dgv.Rows[0].Cells[firstVisible];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("supplier.load_data_fail", "加载供应商失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs after every bind. It sets headers, widths and display order for the known columns,
        /// and hides Address and the three count columns. Each block checks that its column exists,
        /// so a changed query will not throw here.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (dgv.Columns.Count == 0) return;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            if (dgv.Columns.Contains("SupplierID"))
            {
                DataGridViewColumn c = dgv.Columns["SupplierID"];
                c.HeaderText = Lang.TMulti("supplier.id", "ID");
                c.Visible = true;
                // The ID column is shown first and is 70 pixels wide, taken from TopAreaHeight.
                c.DisplayIndex = 0;
                c.Width = TopAreaHeight;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // displayIndex gives the following columns consecutive positions after ID, in the
            // order of the blocks below: name, contact, phone, email, the three amounts, then
            // IsActive.
            int displayIndex = dgv.Columns.Contains("SupplierID") ? 1 : 0;
            if (dgv.Columns.Contains("SupplierName"))
            {
                DataGridViewColumn c = dgv.Columns["SupplierName"];
                c.HeaderText = Lang.TMulti("supplier.name", "名称");
                c.DisplayIndex = displayIndex++;
                c.Width = 220;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }
            if (dgv.Columns.Contains("ContactName"))
            {
                DataGridViewColumn c = dgv.Columns["ContactName"];
                c.HeaderText = Lang.TMulti("supplier.contact_name", "联系人");
                c.DisplayIndex = displayIndex++;
                c.Width = 110;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }
            if (dgv.Columns.Contains("Phone"))
            {
                DataGridViewColumn c = dgv.Columns["Phone"];
                c.HeaderText = Lang.TMulti("supplier.phone", "电话");
                c.DisplayIndex = displayIndex++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            if (dgv.Columns.Contains("Email"))
            {
                DataGridViewColumn c = dgv.Columns["Email"];
                c.HeaderText = Lang.TMulti("supplier.email", "邮箱");
                c.DisplayIndex = displayIndex++;
                c.Width = 190;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }
            if (dgv.Columns.Contains("Address"))
            {
                dgv.Columns["Address"].Visible = false;
            }

            // ★ 次数列保留数据字段，但隐藏显示（次数在金额列中以“(次数) 金额”显示）
            if (dgv.Columns.Contains("TotalPurchaseCount"))
            {
                dgv.Columns["TotalPurchaseCount"].Visible = false;
            }
            if (dgv.Columns.Contains("TotalPaidCount"))
            {
                dgv.Columns["TotalPaidCount"].Visible = false;
            }
            if (dgv.Columns.Contains("TotalUnpaidCount"))
            {
                dgv.Columns["TotalUnpaidCount"].Visible = false;
            }

            if (dgv.Columns.Contains("TotalPurchaseAmount"))
            {
                DataGridViewColumn c = dgv.Columns["TotalPurchaseAmount"];
                c.HeaderText = Lang.TMulti("supplier.total_purchase_amount", "总采购额");
                c.DisplayIndex = displayIndex++;
                c.Width = 110;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            if (dgv.Columns.Contains("TotalPaidAmount"))
            {
                DataGridViewColumn c = dgv.Columns["TotalPaidAmount"];
                c.HeaderText = Lang.TMulti("supplier.total_paid_amount", "已付");
                c.DisplayIndex = displayIndex++;
                c.Width = 95;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            if (dgv.Columns.Contains("TotalUnpaidAmount"))
            {
                DataGridViewColumn c = dgv.Columns["TotalUnpaidAmount"];
                c.HeaderText = Lang.TMulti("supplier.total_unpaid_amount", "未付");
                c.DisplayIndex = displayIndex++;
                c.Width = 95;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            // IsActive is the only Fill column. After the fixed widths
            // (70+220+110+120+190+110+95+95 = 1010 pixels), it takes whatever width is left across
            // the 1220-pixel form.
            if (dgv.Columns.Contains("IsActive"))
            {
                DataGridViewColumn c = dgv.Columns["IsActive"];
                c.HeaderText = Lang.TMulti("supplier.active", "启用");
                c.DisplayIndex = displayIndex++;
                c.Width = TopAreaHeight;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.FillWeight = 60f;
            }
        }

        /// <summary>
        /// The edit dialog is opened with a null id, and the list reloads only when the dialog
        /// returns OK.
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            using (FormSupplierEdit dlg = new FormSupplierEdit(_connStr, null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Shared by the Edit button, F7 and a double-click on a row. It passes the selected
        /// SupplierID to the same edit dialog used for new suppliers.
        /// </summary>
        private void BtnEdit_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentSupplierId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("supplier.select_to_edit", "请先选择要编辑的供应商。"), Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (FormSupplierEdit dlg = new FormSupplierEdit(_connStr, id.Value))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }

        /// <summary>
        /// After a batch import that returns OK, the list is reloaded so the new suppliers appear.
        /// </summary>
        private void BtnBatchImport_Click(object sender, EventArgs e)
        {
            using (FormSupplierPasteImport dlg = new FormSupplierPasteImport(_connStr))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Returns true when at least one StockInHeader row references the supplier.
        /// BtnDelete_Click uses this to refuse deletion before asking for confirmation.
        /// </summary>
        private bool HasStockInDocsBySupplier(int supplierId)
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM dbo.StockInHeader WHERE SupplierID = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", supplierId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
        }

        /// <summary>
        /// Steps run in this order: require a selected row, refuse if stock-in documents reference
        /// the supplier, ask for confirmation, then delete. If the reference check itself throws,
        /// the delete is abandoned instead of going ahead unchecked.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentSupplierId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("supplier.select_to_delete", "请先选择要删除的供应商。"), Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                if (HasStockInDocsBySupplier(id.Value))
                {
                    MessageBox.Show(Lang.TMulti("supplier.delete_fail_has_stockin", "删除失败：该供应商已有进货单据关联，不能删除。"), Lang.TMulti("common.warning", "警告"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("supplier.check_stockin_fail", "检查进货单据关联失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (MessageBox.Show(Lang.TMulti("supplier.confirm_delete", "确定要删除当前供应商吗？"), Lang.TMulti("common.confirm_delete", "确认删除"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // The delete runs on its own connection, separate from the reference check above.
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    string sql = "DELETE FROM Suppliers WHERE SupplierID = @id;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@id", id.Value);
                    cmd.ExecuteNonQuery();
                }

                MessageBox.Show(Lang.TMulti("common.delete_success", "删除成功！"), Lang.TMulti("common.success", "成功"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After a successful delete, the list is reloaded, and the selection goes back to
                // the first row.
                LoadData();
            }
            catch (SqlException ex)
            {
                // A SqlException here is reported as a possible reference to the supplier from
                // other records, a different case from the StockInHeader check above.
                MessageBox.Show(string.Format(Lang.TMulti("supplier.delete_fail_reference", "删除失败，可能已有记录引用该供应商：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("supplier.delete_fail", "删除失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
