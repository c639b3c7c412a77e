/*
 * Shows a dialog that lists VALE rows from a SQL Server table, filtered by a code substring, and
 * summarizes their counts and amount totals, split into used and unused. The constructor builds
 * the controls first and then calls LoadData. LoadData runs again on the search button, Enter, F5,
 * and after the create dialog closes. Reprint takes ValeCode and Amount from the grid's current
 * row through GetCurrentValeCode and passes them to ReceiptPrintService.PrintVale. It is reached
 * by the button, F8 or a row double-click. Each load replaces the grid's DataTable, so
 * ConfigureGridColumns runs after every reload.
 */
using DraveLio.Properties;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormValeManage : Form
    {
        /// <summary>
        /// Used for every query, for the create dialog and for printing. Each LoadData call opens
        /// and disposes its own connection with it.
        /// </summary>
        private readonly string _connStr;

        // 配色
        private readonly Color _bgColor = Color.FromArgb(0xF2, 0xF2, 0xF7);
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0x00, 0x7A, 0xFF);   // 蓝
        private readonly Color _dangerColor = Color.FromArgb(0xFF, 0x3B, 0x30);    // 红底色
        private readonly Color _borderColor = Color.FromArgb(0xDC, 0xDC, 0xE1);
        private readonly Color _headerTextColor = Color.FromArgb(0x2C, 0x2C, 0x2E);
        private readonly Color _selectionColor = Color.FromArgb(0xDC, 0xED, 0xFF);

        // 顶部区域高度（多行汇总时使用）
        private const int TopAreaHeight = 95;

        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnReprint;
        private Button btnCreate;
        private Button btnClose;
        private Label lblSummary;
        private DataGridView dgv;

        /// <summary>
        /// BuildUI must run before LoadData, because LoadData reads txtSearch and writes to dgv and
        /// lblSummary, which only exist after BuildUI.
        /// </summary>
        public FormValeManage(string connStr)
        {
            _connStr = connStr;

            BuildUI();

            // The window icon is read from the embedded logo resource bytes through a memory
            // stream.
            this.Icon = new Icon(new System.IO.MemoryStream(Resources.logo));

            // Focus is deferred to Shown because focusing a control before the form is visible has
            // no effect.
            Shown += (s, e) => txtSearch.Focus();
            // With KeyPreview on, the form sees keys before the focused control, so Esc, F5 and F8
            // work even while the grid or a button has focus.
            KeyPreview = true;
            this.KeyDown += FormValeManage_KeyDown;

            LoadData();
        }

        /// <summary>
        /// Esc closes the dialog, Enter and F5 both reload with the current search text, and F8
        /// reprints the selected row. Setting Handled marks each of these keys as consumed.
        /// </summary>
        private void FormValeManage_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    Close();
                    e.Handled = true;
                    break;
                case Keys.Enter:
                    LoadData();
                    e.Handled = true;
                    break;
                case Keys.F5:
                    LoadData();
                    e.Handled = true;
                    break;
                case Keys.F8:
                    BtnReprint_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
            }
        }

        // 通用工具按钮
        private Button CreateToolButton(string text, bool isDanger = false)
        {
            // The 110 pixel width matters to BuildUI, which places each button by adding its Width
            // plus an 8 pixel gap. The text is drawn in the danger color only when isDanger is
            // true.
            return new Button
            {
                Text = text,
                Width = 110,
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
                    MouseOverBackColor = Color.FromArgb(0xF5, 0xF5, 0xFA),
                    MouseDownBackColor = Color.FromArgb(0xE6, 0xE6, 0xEB)
                }
            };
        }

        // ================== UI ==================

        private void BuildUI()
        {
            // The dialog has a fixed 1220x700 border with maximize and minimize disabled, and
            // MinimumSize repeats the same size.
            this.Text = Lang.TMulti("vale.title", "VALE 管理");
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1220, 700);
            this.MinimumSize = new Size(1220, 700);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Font = new Font("Microsoft YaHei", 9F);
            this.BackColor = _bgColor;

            // DataGridView：先 Dock Fill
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
            // Header height mode must allow resizing, because under AutoSize the grid recomputes
            // the header height and the 34 pixel value set next would not hold.
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 34;
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9.5F, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0xF8, 0xF8, 0xFC);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = _headerTextColor;
            dgv.GridColor = _borderColor;
            dgv.DefaultCellStyle.Font = new Font("Microsoft YaHei", 9F);
            dgv.DefaultCellStyle.SelectionBackColor = _selectionColor;
            dgv.DefaultCellStyle.SelectionForeColor = Color.FromArgb(0x1C, 0x1C, 0x1E);
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(0xF9, 0xF9, 0xFC);

            // 避免 DataGridView 在绘制时出错直接弹窗
            dgv.DataError += (s, e) => { e.ThrowException = false; };

            // 双击直接补打当前行
            dgv.CellDoubleClick += (s, e) =>
            {
                // A header double-click reports RowIndex -1 and is ignored. For data rows, reprint
                // reads the grid's current row rather than e.RowIndex.
                if (e.RowIndex < 0) return;
                BtnReprint_Click(s, EventArgs.Empty);
            };

            // ✅ 顶部按钮区域
            Panel panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 10, 16, 10),
                BorderStyle = BorderStyle.None
            };
            // Docking is laid out from the last-added control backwards, so panelTop claims the
            // top strip first and the grid fills what remains. In the reverse order the grid would
            // fill the whole client area and the panel would cover its top rows.
            this.Controls.Add(dgv);        // 先 Fill
            this.Controls.Add(panelTop);   // 再顶部

            // 搜索标签
            Label labelCode = new Label
            {
                Text = Lang.TMulti("vale.search_label", "号码："),
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(labelCode);

            txtSearch = new TextBox
            {
                Location = new Point(60, 16),
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei", 9F),
                BackColor = Color.FromArgb(0xF2, 0xF2, 0xF7)
            };
            panelTop.Controls.Add(txtSearch);

            // Enter in the search box reloads using the typed text as the filter.
            txtSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    LoadData();
                    e.Handled = true;
                }
            };

            // 查询/补打/新建/关闭按钮
            int x = 295;
            // Buttons are placed left to right, starting just right of the search box, which spans
            // 60 to 280. With width 110 and an 8 pixel gap, they land at x = 295, 413, 531 and
            // 649.
            int y = 14;

            btnSearch = CreateToolButton(Lang.TMulti("vale.btn_search", "查询 (Enter)"));
            btnSearch.Location = new Point(x, y);
            btnSearch.Click += (s, e) => LoadData();
            panelTop.Controls.Add(btnSearch);
            x += btnSearch.Width + 8;

            btnReprint = CreateToolButton(Lang.TMulti("vale.btn_reprint", "补打 (F8)"));
            btnReprint.Location = new Point(x, y);
            btnReprint.Click += BtnReprint_Click;
            panelTop.Controls.Add(btnReprint);
            x += btnReprint.Width + 8;

            btnCreate = CreateToolButton(Lang.TMulti("vale.btn_create", "新建 (Ctrl+M)"));
            btnCreate.Location = new Point(x, y);
            btnCreate.Click += (s, e) => OpenCreateVale();
            panelTop.Controls.Add(btnCreate);
            x += btnCreate.Width + 8;

            btnClose = CreateToolButton(Lang.TMulti("vale.btn_close", "关闭 (Esc)"));
            btnClose.Location = new Point(x, y);
            btnClose.Click += (s, e) => Close();
            panelTop.Controls.Add(btnClose);

            // 统计 Label
            lblSummary = new Label
            {
                AutoSize = false,
                Text = "",
                ForeColor = Color.FromArgb(90, 90, 95),
                Font = new Font("Microsoft YaHei", 9F),
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                Location = new Point(60, 46),
                Size = new Size(panelTop.Width - 76, 36)
            };
            // The summary label sits on a second row under the search controls and shows the
            // totals written by LoadData.
            panelTop.Controls.Add(lblSummary);

            panelTop.Resize += (s, e) =>
            {
                try
                {
                    // 第二行：统计信息自适应宽度
                    lblSummary.Location = new Point(60, 46);
                    // The width panel - 76 equals the 60 pixel left offset plus the 16 pixel right
                    // padding, so the label ends at the padding edge. For example, a 1200 wide
                    // panel gives a 1124 wide label that ends at x = 1184. Any exception raised
                    // while resizing is swallowed.
                    lblSummary.Size = new Size(panelTop.Width - 76, 36);
                }
                catch { }
            };
        }

        /// <summary>安全获取当前行 ValeCode + Amount</summary>
        private string GetCurrentValeCode(out decimal amount)
        {
            // Returns null when there is no current row, when the grid has no ValeCode column, or
            // when the cell is null or DBNull. BtnReprint_Click treats that as nothing selected.
            amount = 0m;

            if (dgv.CurrentRow == null)
                return null;

            if (!dgv.Columns.Contains("ValeCode"))
                return null;

            object val = dgv.CurrentRow.Cells["ValeCode"].Value;
            if (val == null || val == DBNull.Value)
                return null;

            // Amount 容错
            if (dgv.Columns.Contains("Amount"))
            {
                // The amount stays 0 when the Amount column is missing, when the cell is null or
                // DBNull, or when Convert.ToDecimal throws on the value.
                object amtVal = dgv.CurrentRow.Cells["Amount"].Value;
                if (amtVal != null && amtVal != DBNull.Value)
                {
                    try { amount = Convert.ToDecimal(amtVal); }
                    catch { amount = 0m; }
                }
            }

            return Convert.ToString(val);
        }

        // ================== 数据加载 ==================

        private void LoadData()
        {
            // Any failure while connecting, querying or binding is shown in an error box. If it
            // happens before DataSource is assigned, the grid keeps its previous rows.
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // An empty @code matches every row; otherwise ValeCode must contain the text.
                    // Dates are turned into style 120 text, year first and fixed width, so sorting
                    // by that text still gives newest first, with ValeID breaking ties. A null
                    // IsUsed becomes 0.
                    string sql = @"
SELECT 
    ValeID,
    SalesID,
    Amount,
    ValeCode,
    CONVERT(varchar, CreateTime, 120) AS CreateTime,
    ISNULL(IsUsed,0) AS IsUsed,
    CONVERT(varchar, UsedTime, 120) AS UsedTime,
    Remark,
    Razon,
    [UserName]
FROM VALE
WHERE
(
    @code <> ''
    AND ValeCode LIKE '%' + @code + '%'
)
OR
(
    @code = ''
)
ORDER BY CreateTime DESC, ValeID DESC;";

                    SqlCommand cmd = new SqlCommand(sql, conn);
                    // The input is trimmed, so a search of only spaces becomes an empty string and
                    // lists all rows.
                    cmd.Parameters.AddWithValue("@code", (txtSearch.Text ?? "").Trim());

                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    // Assigning a new DataTable makes the grid rebuild its columns from it, which
                    // is why the column setup below has to run after every load.
                    dgv.DataSource = dt;

                    // 设置列标题 / 显示顺序 / 宽度 / 对齐 / 格式
                    ConfigureGridColumns();

                    // 统计数据（已使用 / 未使用）
                    try
                    {
                        // A null or unconvertible Amount counts as 0, and only IsUsed exactly 1
                        // counts as used. For example, amounts 10 (used 1), 5 (used 0) and null
                        // (used 1) give total 3 / 15.00, used 2 / 10.00 and unused 1 / 5.00.
                        int totalCount = dt.Rows.Count;
                        decimal sumAmount = 0m;
                        decimal usedAmount = 0m;
                        decimal unusedAmount = 0m;
                        int usedCount = 0;
                        int unusedCount = 0;

                        foreach (DataRow row in dt.Rows)
                        {
                            decimal amt = 0m;
                            try { amt = Convert.ToDecimal(row["Amount"]); } catch { amt = 0m; }
                            sumAmount += amt;

                            int isUsed = 0;
                            try { isUsed = Convert.ToInt32(row["IsUsed"]); } catch { isUsed = 0; }

                            if (isUsed == 1)
                            {
                                usedCount++;
                                usedAmount += amt;
                            }
                            else
                            {
                                unusedCount++;
                                unusedAmount += amt;
                            }
                        }

                        // The N2 placeholders print two decimals with group separators in the
                        // current culture. Any error while building the summary is ignored and
                        // leaves the previous summary text in place.
                        lblSummary.Text = string.Format(
                            Lang.TMulti("vale.summary", "总计：{0} 张 / {1:N2}    已使用：{2} 张 / {3:N2}     未使用：{4} 张 / {5:N2} "),
                            totalCount, sumAmount,
                            usedCount, usedAmount,
                            unusedCount, unusedAmount);
                    }
                    catch
                    {
                        // 统计失败就忽略
                    }

                    // 有数据时默认选中第一行
                    if (dgv.Rows.Count > 0)
                    {
                        // The first row is selected, and the current cell is moved to it so that
                        // CurrentRow, which reprint reads, matches the highlight.
                        dgv.ClearSelection();
                        dgv.Rows[0].Selected = true;

                        // A hidden column cannot become the current cell, which is why ValeID is
                        // skipped. The search goes by column index rather than display order, so
                        // with this query's column order it lands on SalesID.
                        int firstVisibleIndex = -1;
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            if (col.Visible)
                            {
                                firstVisibleIndex = col.Index;
                                break;
                            }
                        }
                        if (firstVisibleIndex >= 0)
                            dgv.CurrentCell = dgv.Rows[0].Cells[firstVisibleIndex];
                    }
                }
            }
            catch (Exception ex)
            {
                // The message includes only the exception's Message text.
                MessageBox.Show(
                    string.Format(Lang.TMulti("vale.load_fail", "加载 VALE 失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>统一配置列：设置宽度 / 汉化标题 / 对齐方式 / 顺序</summary>
        private void ConfigureGridColumns()
        {
            // Returns at once when no columns have been generated. Each block below is skipped
            // when its column is absent.
            if (dgv.Columns.Count == 0) return;

            // 编号（VALE 主键）——隐藏，避免占宽
            if (dgv.Columns.Contains("ValeID"))
            {
                // ValeID gets a header but stays hidden. It is still in the data and is used for
                // ordering by the query.
                dgv.Columns["ValeID"].HeaderText = Lang.TMulti("vale.id", "编号");
                dgv.Columns["ValeID"].Visible = false;
            }

            // The counter only advances for columns that exist, so display positions stay
            // contiguous. With every column present the order is ValeCode 0, Amount 1, IsUsed 2,
            // CreateTime 3, UsedTime 4, SalesID 5, Remark 6, Razon 7 and UserName 8.
            int displayIndex = 0;

            // 券号
            if (dgv.Columns.Contains("ValeCode"))
            {
                var col = dgv.Columns["ValeCode"];
                col.HeaderText = Lang.TMulti("vale.code", "券号");
                col.DisplayIndex = displayIndex++;
                col.Width = 140;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 金额
            if (dgv.Columns.Contains("Amount"))
            {
                var col = dgv.Columns["Amount"];
                col.HeaderText = Lang.TMulti("vale.amount", "金额");
                col.DisplayIndex = displayIndex++;
                col.Width = 90;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // Numeric amounts display with two decimals, matching the summary's N2 totals.
                col.DefaultCellStyle.Format = "N2";
            }

            // 已使用
            if (dgv.Columns.Contains("IsUsed"))
            {
                var col = dgv.Columns["IsUsed"];
                col.HeaderText = Lang.TMulti("vale.used", "已使用");
                col.DisplayIndex = displayIndex++;
                col.Width = 70;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 创建时间
            if (dgv.Columns.Contains("CreateTime"))
            {
                // The value is already text from the query, so this column only sets the header,
                // position, width and alignment.
                var col = dgv.Columns["CreateTime"];
                col.HeaderText = Lang.TMulti("vale.create_time", "创建时间");
                col.DisplayIndex = displayIndex++;
                col.Width = 150;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 使用时间
            if (dgv.Columns.Contains("UsedTime"))
            {
                var col = dgv.Columns["UsedTime"];
                col.HeaderText = Lang.TMulti("vale.used_time", "使用时间");
                col.DisplayIndex = displayIndex++;
                col.Width = 150;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 单号ID（SalesID）
            if (dgv.Columns.Contains("SalesID"))
            {
                var col = dgv.Columns["SalesID"];
                col.HeaderText = Lang.TMulti("vale.sales_id", "单号ID");
                col.DisplayIndex = displayIndex++;
                col.Width = 90;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // 备注
            if (dgv.Columns.Contains("Remark"))
            {
                var col = dgv.Columns["Remark"];
                col.HeaderText = Lang.TMulti("vale.remark", "备注");
                col.DisplayIndex = displayIndex++;
                col.Width = 220;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            // 原因
            if (dgv.Columns.Contains("Razon"))
            {
                var col = dgv.Columns["Razon"];
                col.HeaderText = Lang.TMulti("vale.razon", "原因");
                col.DisplayIndex = displayIndex++;
                col.Width = 220;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }

            // 收银员
            if (dgv.Columns.Contains("UserName"))
            {
                var col = dgv.Columns["UserName"];
                col.HeaderText = Lang.TMulti("vale.user", "收银员");
                col.DisplayIndex = displayIndex++;
                col.Width = 120;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        }

        #region 新建 VALE + 补打（统一使用 ReceiptPrintService.PrintVale）

        private void OpenCreateVale()
        {
            // Without the Perm_NewVale flag a warning is shown, and neither the dialog nor a
            // reload happens.
            if (!CurrentUser.Perm_NewVale)
            {
                MessageBox.Show(
                    Lang.TMulti("vale.no_permission", "无权限：新建VALE"),
                    Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The dialog is modal and is disposed when it closes.
            using (var f = new FormValeCreate(_connStr))
            {
                f.ShowDialog(this);
            }

            // The list reloads however the dialog was closed, so a VALE created in it shows up
            // right away.
            LoadData();
        }

        /// <summary>
        /// 提供给其他窗口调用的静态入口：弹出“新建 VALE”窗口
        /// </summary>
        public static void ShowCreateValeDialog(IWin32Window owner, string connStr)
        {
            // It only shows FormValeCreate modally over owner and disposes it. It does not check
            // Perm_NewVale and does not reload any list.
            using (var f = new FormValeCreate(connStr))
            {
                f.ShowDialog(owner);
            }
        }

        private void BtnReprint_Click(object sender, EventArgs e)
        {
            decimal amount;
            string code = GetCurrentValeCode(out amount);
            // A null or whitespace code means GetCurrentValeCode found nothing usable, so the user
            // is asked to select a row.
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(
                    Lang.TMulti("vale.select_one", "请先选择要补打的 VALE。"),
                    Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The trimmed code and the grid's amount go to the same PrintVale call, and the last
            // argument is passed as an empty string. Any exception from printing is shown as an
            // error instead of propagating.
            try
            {
                // ✅ 补打也走同一条 ReceiptPrintService.PrintVale
                ReceiptPrintService.PrintVale(_connStr, code.Trim(), amount, "");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("vale.reprint_fail", "补打失败：\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
