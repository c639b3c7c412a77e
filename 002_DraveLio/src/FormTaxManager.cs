/*
 * A Windows Forms dialog that lists rows of the iva table in a read-only grid, filters them by a
 * name search, and lets the user add, edit or delete them. The constructor builds the controls,
 * wires keyboard shortcuts and fills the grid once. LoadData is the single path that queries the
 * table and rebinds the grid, and it runs again after a search, F5, an edit dialog closed with OK,
 * or a delete. Edit and delete act on the ivaid of the grid's current row, read through
 * GetCurrentTaxId. Each database step opens its own connection and closes it at the end of its
 * using block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormTaxManager : Form
    {
        /// <summary>
        /// Set once in the constructor and used for every SqlConnection here, and also passed on to
        /// FormTaxEdit.
        /// </summary>
        private readonly string _connStr;

        // 顶部背景高度
        private const int TopAreaHeight = 70;

        // ===== UI 控件 =====
        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnNew;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnClose;
        /// <summary>
        /// Bound to a fresh DataTable on each LoadData; its current row decides which record edit
        /// and delete act on.
        /// </summary>
        private DataGridView dgv;

        // ===== IMAC 风格配色 =====
        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);     // 窗口背景
        private readonly Color _cardColor = Color.White;                      // 卡片 / 头部
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);   // mac 蓝
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);    // 红色
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _headerTextColor = Color.FromArgb(44, 44, 46);
        private readonly Color _selectionColor = Color.FromArgb(220, 237, 255);

        public FormTaxManager(string connStr)
        {
            _connStr = connStr;

            // BuildUI must run before LoadData, because LoadData reads txtSearch.Text and binds
            // dgv, and both are null until BuildUI creates them.
            BuildUI();
            this.Icon = new Icon(new System.IO.MemoryStream(DraveLio.Properties.Resources.logo));

            // Focus is set once the form is first displayed, so typing goes straight into the
            // search box.
            Shown += (s, e) => txtSearch.Focus();

            // The form sees key presses before the focused control, so the shortcuts work from the
            // grid and the search box alike, except Delete, which edits text in the search box.
            // Handled stops the key going further.
            KeyPreview = true;
            this.KeyDown += FormTaxManager_KeyDown;

            // The first load runs with an empty search box, so the query returns every row.
            LoadData();
        }

        /// <summary>
        /// Keys not listed here are left unhandled. Enter is not here because the search box
        /// handles it itself. The button handlers are called directly and ignore the sender they
        /// are given.
        /// </summary>
        private void FormTaxManager_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    Close();
                    e.Handled = true;
                    break;
                case Keys.F2: // 新增
                    BtnNew_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F7: // 编辑
                    BtnEdit_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.Delete: // 删除
                    // Leaving the case without setting Handled lets the Delete key carry on to the
                    // text box.
                    if (txtSearch.Focused) break;
                    BtnDelete_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F5: // 刷新
                    // A refresh keeps the current search text, so it reloads only the filtered
                    // rows.
                    LoadData();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// 顶部工具按钮（mac 风格）
        /// </summary>
        private Button CreateToolButton(string text, bool isDanger = false)
        {
            // Every tool button is 90 by 30; BuildUI places the buttons in a row by stepping x by
            // this width plus 8.
            return new Button
            {
                Text = text,
                Width = 90,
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

        /// <summary>
        /// Builds every control and wires its events. It does not load data; the constructor calls
        /// LoadData afterwards.
        /// </summary>
        private void BuildUI()
        {
            // 窗体基本属性
            Text = Lang.TMulti("tax.title", "税率管理");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 700);
            MinimumSize = new Size(1220, 700);
            MaximizeBox = false;
            MinimizeBox = false;
            // With Size equal to MinimumSize, a fixed border and no maximize box, the window stays
            // at 1220 by 700.
            FormBorderStyle = FormBorderStyle.FixedDialog;

            Font = new Font("Microsoft YaHei", 9F);
            BackColor = _bgColor;

            // DataGridView 占满大部分区域，但给顶部自定义搜索栏留空间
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

            // 调整行高与表头高度，让表格更舒适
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

            // Setting ThrowException to false drops cell value errors from the bound table without
            // raising the exception.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            dgv.CellDoubleClick += (s, e) =>
            {
                // A RowIndex of -1 means the column header, so double-clicking a header does not
                // open the editor.
                if (e.RowIndex >= 0)
                {
                    BtnEdit_Click(s, EventArgs.Empty);
                }
            };

            // The Fill grid is added before the Top panel. WinForms docks controls starting from
            // the end of the collection, so the panel claims its 70 pixels first and the grid
            // fills the rest. Swapping the two Add calls would leave the grid's top rows under the
            // panel.
            Controls.Add(dgv);

            // 顶部白色背景区域（搜索 + 按钮）
            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 10, 16, 10),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(topPanel);

            // "税率名称" Label
            var lblSearch = new Label
            {
                Text = Lang.TMulti("tax.search_label", "税率名称："),
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            topPanel.Controls.Add(lblSearch);

            // 搜索框 TextBox
            txtSearch = new TextBox
            {
                Location = new Point(145, 16),
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = Color.FromArgb(242, 242, 247)
            };
            topPanel.Controls.Add(txtSearch);

            // Enter runs the same reload as the search button. Handled keeps the key from being
            // processed further.
            txtSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    LoadData();
                    e.Handled = true;
                }
            };

            // 右侧五个按钮区域（紧挨文本框右边）
            int x = 375;
            int y = 14;

            // 查询按钮
            btnSearch = CreateToolButton(Lang.TMulti("tax.btn_search", "查询 (Enter)"), false);
            btnSearch.Location = new Point(x, y);
            btnSearch.Click += (s, e) => LoadData();
            topPanel.Controls.Add(btnSearch);
            // Worked positions: search at 375, new at 473, edit at 571, delete at 669, close at
            // 767, each 90 wide with an 8 pixel gap.
            x += btnSearch.Width + 8;

            // 新增
            btnNew = CreateToolButton(Lang.TMulti("tax.btn_new", "新增 (F2)"), false);
            btnNew.Location = new Point(x, y);
            btnNew.Click += BtnNew_Click;
            topPanel.Controls.Add(btnNew);
            x += btnNew.Width + 8;

            // 编辑
            btnEdit = CreateToolButton(Lang.TMulti("tax.btn_edit", "编辑 (F7)"), false);
            btnEdit.Location = new Point(x, y);
            btnEdit.Click += BtnEdit_Click;
            topPanel.Controls.Add(btnEdit);
            x += btnEdit.Width + 8;

            // 删除
            btnDelete = CreateToolButton(Lang.TMulti("tax.btn_delete", "删除 (Del)"), true);
            btnDelete.Location = new Point(x, y);
            btnDelete.Click += BtnDelete_Click;
            topPanel.Controls.Add(btnDelete);
            x += btnDelete.Width + 8;

            // 关闭
            btnClose = CreateToolButton(Lang.TMulti("tax.btn_close", "关闭 (Esc)"), false);
            btnClose.Location = new Point(x, y);
            btnClose.Click += (s, e) => Close();
            topPanel.Controls.Add(btnClose);
        }

        // ========================
        //  当前选中行的税率ID
        // ========================
        private int? GetCurrentTaxId()
        {
            // Returns null when no row is current, when the bound table has no ivaid column (for
            // example, before any successful load), or when the cell holds DBNull. Callers treat
            // null as "nothing selected".
            if (dgv.CurrentRow == null) return null;
            if (!dgv.Columns.Contains("ivaid")) return null;

            object val = dgv.CurrentRow.Cells["ivaid"].Value;
            if (val == null || val == DBNull.Value) return null;

            return Convert.ToInt32(val);
        }

        // ========================
        //  加载税率数据
        // ========================
        private void LoadData()
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // With an empty @q every row is returned; otherwise tipo must contain the text
                    // anywhere. DefaultDisplay holds the localized yes text where IsDefault is 1
                    // and an empty string otherwise. Rows come back ordered by rate.
                    string sql = @"
SELECT ivaid,
       tipo AS TaxName,
       iva AS TaxRate,
       req AS TaxReq,
       IsDefault,
       CASE WHEN IsDefault = 1 THEN @yesText 
            ELSE N'' END AS DefaultDisplay
FROM iva
WHERE (@q = '' OR tipo LIKE '%' + @q + '%')
ORDER BY iva;";

                    var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@yesText", Lang.TMulti("tax.col_default_yes", "是"));
                    // The search text is trimmed, so "  IVA " matches the same rows as "IVA", and
                    // a box holding only spaces lists everything.
                    cmd.Parameters.AddWithValue("@q", txtSearch.Text.Trim());

                    var dt = new DataTable();
                    var da = new SqlDataAdapter(cmd);
                    da.Fill(dt);

                    // Assigning a new DataSource regenerates the columns, so headers, order and
                    // formats must be applied again after each bind.
                    dgv.DataSource = dt;
                    ConfigureGridColumns();

                    // 默认选中第一行有可见单元格的列
                    if (dgv.Rows.Count > 0)
                    {
                        // A row is selected and CurrentCell is set, because GetCurrentTaxId reads
                        // CurrentRow. CurrentCell cannot be a cell in a hidden column, and ivaid
                        // is hidden, so the loop finds the first visible column in collection
                        // order.
                        dgv.ClearSelection();
                        dgv.Rows[0].Selected = true;

                        int firstVisibleColIndex = -1;
                        foreach (DataGridViewColumn c in dgv.Columns)
                        {
                            if (c.Visible)
                            {
                                firstVisibleColIndex = c.Index;
                                break;
                            }
                        }

                        if (firstVisibleColIndex >= 0)
                        {
                            dgv.CurrentCell = dgv.Rows[0].Cells[firstVisibleColIndex];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, query and fill errors all land here. Since the bind comes after
                // Fill, a failure at those steps leaves the grid showing its earlier rows.
                MessageBox.Show(
                    string.Format(Lang.TMulti("tax.load_data_fail", "加载税率数据失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each known column is styled only if present. DisplayIndex is handed out in sequence from
        /// 0, giving name, rate, req, default. For example, if TaxReq were missing, DefaultDisplay
        /// would take index 2. The ivaid column is kept but hidden, because GetCurrentTaxId still
        /// reads it.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (dgv.Columns.Count == 0) return;

            if (dgv.Columns.Contains("ivaid"))
            {
                dgv.Columns["ivaid"].HeaderText = Lang.TMulti("tax.col_id", "编号");
                dgv.Columns["ivaid"].Visible = false;
            }

            int order = 0;
            if (dgv.Columns.Contains("TaxName"))
            {
                var c = dgv.Columns["TaxName"];
                c.HeaderText = Lang.TMulti("tax.col_name", "税率名称");
                c.DisplayIndex = order++;
                c.Width = 200;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            if (dgv.Columns.Contains("TaxRate"))
            {
                var c = dgv.Columns["TaxRate"];
                c.HeaderText = Lang.TMulti("tax.col_rate", "税率(%)");
                c.DisplayIndex = order++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // Shows two decimals, so a rate of 21 displays as 21.00 and 5.5 as 5.50.
                c.DefaultCellStyle.Format = "0.00";
            }

            if (dgv.Columns.Contains("TaxReq"))
            {
                var c = dgv.Columns["TaxReq"];
                c.HeaderText = Lang.TMulti("tax.col_req", "Req(%)");
                c.DisplayIndex = order++;
                c.Width = 120;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.DefaultCellStyle.Format = "0.00";
            }

            if (dgv.Columns.Contains("DefaultDisplay"))
            {
                var c = dgv.Columns["DefaultDisplay"];
                c.HeaderText = Lang.TMulti("tax.col_default", "默认");
                c.DisplayIndex = order++;
                c.Width = 80;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// A null id opens the edit dialog for a new record. The grid reloads only when the dialog
        /// returns OK, and the using block disposes the dialog either way.
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            using (var f = new FormTaxEdit(_connStr, null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Also reached by F7 and by double-clicking a row. Without a current id it shows a hint
        /// and opens nothing.
        /// </summary>
        private void BtnEdit_Click(object sender, EventArgs e)
        {
            var id = GetCurrentTaxId();
            if (id == null)
            {
                MessageBox.Show(
                    Lang.TMulti("tax.select_to_edit", "请先选择要编辑的税率。"),
                    Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var f = new FormTaxEdit(_connStr, id.Value))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Works in four steps: read the record's name and rate, count articulo rows that use that
        /// rate, ask for confirmation, then delete by id. Each step opens its own connection, and
        /// it stops at the count step or at confirmation.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            var id = GetCurrentTaxId();
            if (id == null)
            {
                MessageBox.Show(
                    Lang.TMulti("tax.select_to_delete", "请先选择要删除的税率。"),
                    Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // 获取税率值（用于检查）
            decimal taxRate = 0;
            string taxName = "";

            // Errors in this lookup are swallowed, so a failure here does not stop the delete
            // flow.
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    var cmd = new SqlCommand("SELECT tipo, iva FROM iva WHERE ivaid = @id", conn);
                    cmd.Parameters.AddWithValue("@id", id.Value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            taxName = reader["tipo"].ToString();
                            taxRate = Convert.ToDecimal(reader["iva"]);
                        }
                    }
                }
            }
            catch { }

            // 检查是否有商品使用此税率
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Rates are compared after rounding both sides to two decimals. For example,
                    // an article Tax of 21.004 and a stored rate of 21.00 both become 21.00 and
                    // are counted. The link is by rate value, not by id, so any rows sharing this
                    // rate are counted.
                    var checkCmd = new SqlCommand(
                        @"SELECT COUNT(1) FROM articulo 
                          WHERE ROUND(Tax, 2) = ROUND(@taxRate, 2)", conn);
                    checkCmd.Parameters.AddWithValue("@taxRate", taxRate);
                    int productCount = Convert.ToInt32(checkCmd.ExecuteScalar());
                    
                    // While any article still uses the rate, the delete is refused and nothing is
                    // changed.
                    if (productCount > 0)
                    {
                        MessageBox.Show(
                            string.Format(Lang.TMulti("tax.delete_fail_in_use", "该税率({0}%)已被 {1} 个商品使用，不能删除！\n请先修改这些商品的税率。"), taxRate, productCount),
                            Lang.TMulti("common.warning", "警告"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("tax.check_usage_fail", "检查税率使用情况失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // If the usage check itself fails, the delete is abandoned rather than run without
                // the check.
                return;
            }

            // Anything other than Yes, including closing the box, ends the flow without deleting.
            if (MessageBox.Show(
                    string.Format(Lang.TMulti("tax.confirm_delete", "确定要删除税种 '{0}' 吗？"), taxName),
                    Lang.TMulti("common.confirm_delete", "确认删除"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Deletes by id only. The affected row count is not checked, so a record that
                    // is already gone still reaches the success message.
                    var cmd = new SqlCommand("DELETE FROM iva WHERE ivaid = @id", conn);
                    cmd.Parameters.AddWithValue("@id", id.Value);
                    cmd.ExecuteNonQuery();
                }

                MessageBox.Show(
                    Lang.TMulti("common.delete_success", "删除成功！"),
                    Lang.TMulti("common.success", "成功"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The reload runs after the success message is closed and refreshes the grid with
                // the current search text.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("common.delete_fail", "删除失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
