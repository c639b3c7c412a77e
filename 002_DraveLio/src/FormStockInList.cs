/*
 * Lists stock-in documents from the StockInHeader table, each joined to its supplier name, in a
 * read-only grid, and lets the user filter, export, create, open and mark documents as paid. The
 * constructor fixes a set order: it builds the table schema, then the controls that bind to that
 * table, then fills the supplier filter, and finally loads the current month. LoadData reads every
 * filter control at query time, and GetComboText turns the localized "All" entry into an empty
 * string, which the SQL treats as "no filter". Creating, editing and paying all open a modal step
 * first and call LoadData again only after that step succeeds, so the grid always shows fresh
 * database rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 入库单管理界面（列表 + 工具栏 + 查询）
    /// 1) 表格样式
    /// 2) 忽略 DataGridView DataError，避免单元格值异常时弹出错误
    /// 3) 预计支付日期支持查询（开始~结束）
    /// 4) 右键菜单：打开单据 / 付款（未付款时显示）
    /// 5) 对接表：StockInHeader / Suppliers（与 FormStockInEdit 保持一致）
    /// </summary>
    public class FormStockInList : Form
    {
        /// <summary>
        /// Connection string used for every SqlConnection this form opens; it is also passed on to
        /// FormStockInEdit so the editor works against the same database.
        /// </summary>
        private readonly string _connStr;

        // 查询条件
        private DateTimePicker dtFrom;
        /// <summary>
        /// Inclusive creation-date range; LoadData turns it into a half-open range by adding one
        /// day to the end date.
        /// </summary>
        private DateTimePicker dtTo;
        /// <summary>
        /// Supplier filter: "All" at index 0, then active supplier names loaded by
        /// LoadSupplierFilter.
        /// </summary>
        private ComboBox cboSupplierFilter;
        private ComboBox cboPaymentMethodFilter;
        private ComboBox cboPaymentStatusFilter;
        private ComboBox cboDocumentTypeFilter;
        /// <summary>
        /// Gates the expected-pay-date filter. While unchecked, both pickers are disabled, LoadData
        /// passes NULL for the range and the SQL clause is skipped.
        /// </summary>
        private CheckBox chkExpectedPayDateFilter;
        private DateTimePicker dtExpectedPayFrom;
        private DateTimePicker dtExpectedPayTo;

        // 按钮
        private Button btnSearch;
        private Button btnNew;
        private Button btnExportList;

        // 汇总统计
        private Label lblSummary;

        /// <summary>
        /// Row menu is not attached to the grid's ContextMenuStrip property; Dgv_CellMouseDown
        /// shows it by hand after it has selected the clicked row.
        /// </summary>
        private ContextMenuStrip cmsRowMenu;
        private ToolStripMenuItem mnuOpenDoc;
        /// <summary>
        /// Its visibility is set per row: it is hidden when that row's status already equals
        /// "Pagado".
        /// </summary>
        private ToolStripMenuItem mnuMarkPaid;

        /// <summary>
        /// Grid columns are defined by hand and bound by DataPropertyName to the columns of
        /// _dataTable.
        /// </summary>
        private DataGridView dgv;
        /// <summary>
        /// Stays the grid's DataSource for the form's lifetime; LoadData clears and refills its
        /// rows instead of swapping in a new table, so the binding never has to be reset.
        /// </summary>
        private DataTable _dataTable;

        // UI 样式
        private readonly Color _bgColor = Color.FromArgb(242, 242, 247); // 窗体底色
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _headerTextColor = Color.FromArgb(44, 44, 46);
        private readonly Color _selectionColor = Color.FromArgb(220, 237, 255);

        // 顶部查询区域高度（工具栏区域）
        private const int TopAreaHeight = 85;

        /// <summary>
        /// The order matters. BuildUI binds the grid to _dataTable, so the table must exist first.
        /// LoadSupplierFilter fills a combo that BuildUI creates. LoadThisMonth runs the first
        /// query, which reads the filter controls and lblSummary.
        /// </summary>
        public FormStockInList(string connStr)
        {
            _connStr = connStr;

            InitializeDataTable();
            BuildUI();
            LoadSupplierFilter();

            // 继承主程序窗口 ICO（不依赖硬编码图标文件名）
            ApplyAppIcon();

            // KeyPreview lets the form see keys before the focused control does, so Esc, F2 and F5
            // work even while a combo or picker has focus.
            KeyPreview = true;
            this.KeyDown += FormStockInList_KeyDown;

            LoadThisMonth();
        }

        /// <summary>
        /// The column order here must match the positional values in LoadData's Rows.Add call,
        /// because DataRowCollection.Add(params object[]) assigns values by index, not by name.
        /// </summary>
        private void InitializeDataTable()
        {
            _dataTable = new DataTable();
            _dataTable.Columns.Add("StockInID", typeof(int));
            _dataTable.Columns.Add("CreateTime", typeof(DateTime));
            _dataTable.Columns.Add("SupplierName", typeof(string));
            _dataTable.Columns.Add("TotalQty", typeof(decimal));
            _dataTable.Columns.Add("TotalAmount", typeof(decimal));
            _dataTable.Columns.Add("PaymentMethod", typeof(string));
            _dataTable.Columns.Add("PaymentStatus", typeof(string));
            // Nullable in practice: LoadData stores DBNull here when the database value is NULL,
            // and the grid column shows it as blank.
            _dataTable.Columns.Add("ExpectedPayTime", typeof(DateTime)); // 预计支付日期
            _dataTable.Columns.Add("CreatedBy", typeof(string));
            _dataTable.Columns.Add("DocumentType", typeof(string));
            _dataTable.Columns.Add("Remark", typeof(string));
        }

        private void FormStockInList_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Esc closes the list, F2 opens a new document as the New button does, and F5
                // re-runs the current query.
                case Keys.Escape: Close(); e.Handled = true; break;
                case Keys.F2: BtnNew_Click(sender, EventArgs.Empty); e.Handled = true; break;
                case Keys.F5: LoadData(); e.Handled = true; break;
            }
        }

        /// <summary>
        /// Copies the icon of the first form in Application.OpenForms. If that form has no icon or
        /// the lookup throws, it falls back to the icon associated with the running executable.
        /// Both steps swallow exceptions, leaving the default form icon if both fail.
        /// </summary>
        private void ApplyAppIcon()
        {
            try
            {
                // 继承“当前打开的主窗体”的图标
                Form parent = (Application.OpenForms.Count > 0)
                    ? Application.OpenForms[0]
                    : null;

                // A null Icon falls through to the executable-icon fallback below instead of
                // returning early.
                if (parent != null && parent.Icon != null)
                {
                    Icon = parent.Icon; // 继承主窗体 Icon
                    return;
                }
            }
            catch { }

            // 兜底：如果主窗体图标为空，则从可执行文件提取关联图标（至少保证任务栏/标题栏不会丢失）
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }
        }

        /// <summary>
        /// Shared flat button style: white background with blue text, or red text when isDanger is
        /// true. Callers change Width, Height and Location after creating it.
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
        /// Builds the whole form in code. The grid is added before the top panel on purpose: with
        /// docking, the control added later is laid out first. The Top panel therefore claims its
        /// 85 pixels and the Fill grid takes the rest. The filter row at y≈16 and the second row at
        /// y=48 are placed with absolute offsets chained from each previous control's Right edge.
        /// </summary>
        private void BuildUI()
        {
            this.Text = Lang.TMulti("stockin.list_title", "入库单管理");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 700);
            // MinimumSize equals Size and the border is FixedDialog, so the user cannot resize the
            // window; the panel Resize handler below still re-positions the controls when the
            // layout changes.
            MinimumSize = new Size(1220, 700);

            // 固定窗口：去掉最大化/最小化按钮
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            // 右上角 X 必须显示
            ControlBox = true;

            Font = new Font("Microsoft YaHei", 9F);
            BackColor = _bgColor;

            // ===== 表格 =====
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
                EnableHeadersVisualStyles = false,
                AutoGenerateColumns = false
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

            // 忽略单元格格式/类型错误，不弹出异常
            dgv.DataError += (s, e) => { e.ThrowException = false; };

            // 双击直接打开编辑
            dgv.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for the column header, so double-clicking a header does not open
                // an editor.
                if (e.RowIndex >= 0)
                    BtnEdit_Click(s, EventArgs.Empty);
            };

            // 右键菜单
            dgv.CellMouseDown += Dgv_CellMouseDown;
            // Built before any right-click can arrive, because Dgv_CellMouseDown only shows
            // cmsRowMenu when it is non-null.
            BuildRowContextMenu();

            // 手动创建列
            ConfigureGridColumns();

            // AutoGenerateColumns is false, so binding adds no extra columns; only the eleven
            // columns from ConfigureGridColumns appear, matched by DataPropertyName.
            dgv.DataSource = _dataTable;
            Controls.Add(dgv);

            // ===== 顶部区域 =====
            Panel panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 8, 16, 4),
                BorderStyle = BorderStyle.None
            };
            // Added after the grid so that it docks at the top edge ahead of the Fill grid (see
            // the note on BuildUI).
            Controls.Add(panelTop);

            // ========= 第一行（筛选区）=========
            Label lblFrom = new Label
            {
                Text = Lang.TMulti("stockin.date_from", "起始日期："),
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblFrom);

            dtFrom = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(90, 16),
                Width = 110,
                Font = new Font("Microsoft YaHei", 9F)
            };
            panelTop.Controls.Add(dtFrom);

            Label lblTo = new Label
            {
                Text = Lang.TMulti("stockin.date_to", "到："),
                Location = new Point(dtFrom.Right + 10, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblTo);

            // Placed 45 pixels right of dtFrom to leave room for the "到：" label that sits between
            // the two pickers.
            dtTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(dtFrom.Right + 45, 16),
                Width = 110,
                Font = new Font("Microsoft YaHei", 9F)
            };
            panelTop.Controls.Add(dtTo);

            Label lblPayM = new Label
            {
                Text = Lang.TMulti("stockin.filter_payment_method", "支付方式："),
                Location = new Point(dtTo.Right + 16, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblPayM);

            cboPaymentMethodFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(dtTo.Right + 84, 16),
                Width = 120,
                Font = new Font("Microsoft YaHei", 9F),
                FlatStyle = FlatStyle.Flat
            };
            // With includeAll true, index 0 is the "All" text, so the first load does not filter
            // by payment method.
            InitPaymentMethodCombo(cboPaymentMethodFilter, true);
            panelTop.Controls.Add(cboPaymentMethodFilter);

            Label lblPayS = new Label
            {
                Text = Lang.TMulti("stockin.filter_payment_status", "支付状态："),
                Location = new Point(cboPaymentMethodFilter.Right + 12, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblPayS);

            // Offsets are chained from the previous combo's Right edge, so widening an earlier
            // control shifts every later filter to the right.
            cboPaymentStatusFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(cboPaymentMethodFilter.Right + 82, 16),
                Width = 110,
                Font = new Font("Microsoft YaHei", 9F),
                FlatStyle = FlatStyle.Flat
            };
            InitPaymentStatusCombo(cboPaymentStatusFilter, true);
            panelTop.Controls.Add(cboPaymentStatusFilter);

            Label lblDocTypeFilter = new Label
            {
                Text = Lang.TMulti("stockin.filter_document_type", "单据类型："),
                Location = new Point(cboPaymentStatusFilter.Right + 12, 20),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblDocTypeFilter);

            cboDocumentTypeFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(cboPaymentStatusFilter.Right + 84, 16),
                Width = 95,
                Font = new Font("Microsoft YaHei", 9F),
                FlatStyle = FlatStyle.Flat
            };
            InitDocumentTypeCombo(cboDocumentTypeFilter, true);
            panelTop.Controls.Add(cboDocumentTypeFilter);

            // ========= 第二行（供应商/预计支付日期/本周/下周）=========
            int row2Y = 48;

            Label lblSupplier = new Label
            {
                Text = Lang.TMulti("stockin.filter_supplier", "供应商："),
                Location = new Point(10, row2Y + 4),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblSupplier);

            cboSupplierFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(90, row2Y),
                Width = 160,
                Font = new Font("Microsoft YaHei", 9F),
                FlatStyle = FlatStyle.Flat
            };
            // Placeholder "All" item so the combo has a valid selection even if LoadSupplierFilter
            // fails; LoadSupplierFilter clears it and adds it back as item 0.
            cboSupplierFilter.Items.Add(GetAllFilterText());
            cboSupplierFilter.SelectedIndex = 0;
            panelTop.Controls.Add(cboSupplierFilter);

            Label lblExpectedPayDate = new Label
            {
                Text = Lang.TMulti("stockin.filter_expected_pay_date", "预计支付日期："),
                Location = new Point(cboSupplierFilter.Right + 18, row2Y + 4),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblExpectedPayDate);

            // Has no text of its own; the "预计支付日期" label placed just before it acts as its
            // caption.
            chkExpectedPayDateFilter = new CheckBox
            {
                Location = new Point(cboSupplierFilter.Right + 102, row2Y + 4),
                Width = 16,
                Height = 16
            };
            panelTop.Controls.Add(chkExpectedPayDateFilter);

            // Starts disabled to match the unchecked box; the CheckedChanged handler below enables
            // it.
            dtExpectedPayFrom = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(cboSupplierFilter.Right + 122, row2Y),
                Width = 105,
                Font = new Font("Microsoft YaHei", 9F),
                Enabled = false
            };
            panelTop.Controls.Add(dtExpectedPayFrom);

            Label lblExpectedPayDateSep = new Label
            {
                Text = "~",
                Location = new Point(dtExpectedPayFrom.Right + 6, row2Y + 4),
                AutoSize = true,
                ForeColor = _headerTextColor
            };
            panelTop.Controls.Add(lblExpectedPayDateSep);

            dtExpectedPayTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(dtExpectedPayFrom.Right + 34, row2Y),
                Width = 105,
                Font = new Font("Microsoft YaHei", 9F),
                Enabled = false
            };
            panelTop.Controls.Add(dtExpectedPayTo);

            // 统一同一行（高度/样式一致）
            Button btnThisWeekExpectedPay = CreateToolButton(Lang.TMulti("stockin.btn_this_week", "本周"), false);
            btnThisWeekExpectedPay.Width = 72;
            btnThisWeekExpectedPay.Height = 26;
            btnThisWeekExpectedPay.Location = new Point(dtExpectedPayTo.Right + 10, row2Y - 1);
            // Checking the box also fires CheckedChanged, which enables both pickers. This only
            // sets the range; the user still has to press Search (or F5) to run the query.
            btnThisWeekExpectedPay.Click += (s, e) =>
            {
                chkExpectedPayDateFilter.Checked = true;

                DateTime base0 = DateTime.Today;
                // DayOfWeek counts Sunday=0 to Saturday=6, and adding 6 modulo 7 shifts this to a
                // Monday-based count. Example: on a Wednesday (3), (3+6)%7=2, so Monday is two
                // days back. On a Sunday (0), the result is 6, so the range is the
                // Monday-to-Sunday week that ends today.
                int diff = ((int)base0.DayOfWeek + 6) % 7; // Mon=0..Sun=6
                DateTime monday = base0.AddDays(-diff).Date;
                DateTime sunday = monday.AddDays(6);

                dtExpectedPayFrom.Value = monday;
                dtExpectedPayTo.Value = sunday;
            };
            panelTop.Controls.Add(btnThisWeekExpectedPay);

            Button btnNextWeekExpectedPay = CreateToolButton(Lang.TMulti("stockin.btn_next_week", "下周"), false);
            btnNextWeekExpectedPay.Width = 72;
            btnNextWeekExpectedPay.Height = 26;
            btnNextWeekExpectedPay.Location = new Point(btnThisWeekExpectedPay.Right + 6, row2Y - 1);
            btnNextWeekExpectedPay.Click += (s, e) =>
            {
                chkExpectedPayDateFilter.Checked = true;

                DateTime base0 = DateTime.Today;
                int diff = ((int)base0.DayOfWeek + 6) % 7; // Mon=0..Sun=6
                DateTime monday = base0.AddDays(-diff).Date;
                // Same Monday as "this week", moved forward 7 days; the range runs from that
                // Monday to the Sunday 6 days later.
                DateTime nextMonday = monday.AddDays(7);
                DateTime nextSunday = nextMonday.AddDays(6);

                dtExpectedPayFrom.Value = nextMonday;
                dtExpectedPayTo.Value = nextSunday;
            };
            panelTop.Controls.Add(btnNextWeekExpectedPay);

            // 勾选后启用/禁用日期控件
            chkExpectedPayDateFilter.CheckedChanged += (s, e) =>
            {
                // Both pickers follow the checkbox, whether it is toggled by the user or by the
                // this-week / next-week buttons.
                dtExpectedPayFrom.Enabled = chkExpectedPayDateFilter.Checked;
                dtExpectedPayTo.Enabled = chkExpectedPayDateFilter.Checked;
            };

            // ===== 导出Excel/新增/查询（提前用于右对齐定位）=====
            btnExportList = CreateToolButton(Lang.TMulti("common.export_excel", "导出Excel"), false);
            btnExportList.Width = 100;
            btnExportList.Anchor = AnchorStyles.Top | AnchorStyles.Right;  // 右上角
            // The buttons are chained right to left: Export keeps a 12-pixel margin from the
            // panel's right edge, New sits 10 pixels left of Export, and Search sits 10 pixels
            // left of New. The Right anchor keeps that offset when the panel width changes.
            btnExportList.Location = new Point(panelTop.Width - btnExportList.Width - 12, row2Y - 2);
            // Exports whatever rows the grid shows right now, that is, the result of the last
            // query, not the current, unapplied filter values.
            btnExportList.Click += (s, e) => ExportCurrentListExcel();
            panelTop.Controls.Add(btnExportList);

            btnNew = CreateToolButton(Lang.TMulti("stockin.btn_new", "新增入库单 (F2)"), false);
            btnNew.Width = 132;
            btnNew.Anchor = AnchorStyles.Top | AnchorStyles.Right;  // 右上角
            btnNew.Location = new Point(btnExportList.Left - btnNew.Width - 10, row2Y - 2);
            btnNew.Click += BtnNew_Click;
            panelTop.Controls.Add(btnNew);

            btnSearch = CreateToolButton(Lang.TMulti("stockin.btn_search", "查询"), false);
            btnSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;  // 右上角
            btnSearch.Location = new Point(btnNew.Left - btnSearch.Width - 10, row2Y - 2);
            // Search only reloads. All filter values are read inside LoadData, so changing a
            // filter has no effect until this button, F5, a save or a payment triggers a reload.
            btnSearch.Click += (s, e) => LoadData();
            panelTop.Controls.Add(btnSearch);

            // 窗口大小变化时，保持按钮在右上角
            panelTop.Resize += (s, e) =>
            {
                // Re-applies the same right-to-left chain as the initial placement. The null
                // checks matter because this handler is attached before lblSummary is created and
                // could run while fields are still unset.
                if (btnExportList != null)
                    btnExportList.Location = new Point(panelTop.Width - btnExportList.Width - 12, row2Y - 2);
                if (btnNew != null)
                    btnNew.Location = new Point(btnExportList.Left - btnNew.Width - 10, row2Y - 2);
                if (btnSearch != null)
                    btnSearch.Location = new Point(btnNew.Left - btnSearch.Width - 10, row2Y - 2);

                // 汇总：尽量靠右排布，但不压住按钮
                if (lblSummary != null)
                {
                    // The summary starts 40 pixels after the document-type combo and reaches to
                    // the Export button's right edge, with a minimum width of 120. Example: combo
                    // Right=700 and Export Right=1180 give a width of 480. It sits at y=18 with
                    // height 22, above the button row at y=46, so the two never overlap.
                    int sumLeft = (cboDocumentTypeFilter == null) ? 10 : (cboDocumentTypeFilter.Right + 40);
                    int btnLeft = (btnExportList == null) ? (panelTop.Width - 12) : btnExportList.Right;
                    int sumWidth = Math.Max(120, btnLeft - sumLeft);
                    lblSummary.Location = new Point(sumLeft, 18);
                    lblSummary.Width = sumWidth;
                }
            };

            // 汇总：靠右放在单据类型下拉框后面，空间不足则靠近右侧
            lblSummary = new Label
            {
                AutoSize = false,
                ForeColor = _headerTextColor,
                Font = new Font("Microsoft YaHei", 9F),
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,  // 右上角
                Location = new Point(cboDocumentTypeFilter.Right + 40, 18),
                Size = new Size(Math.Max(120, (btnExportList.Right - (cboDocumentTypeFilter.Right + 40))), 22)
            };
            // Right-aligned text inside a wide label keeps the count visually close to the right
            // edge.
            panelTop.Controls.Add(lblSummary);
        }

        private void ConfigureGridColumns()
        {
            // Guard so the columns are added only once even if this method is called again.
            if (dgv.Columns.Count > 0) return;

            // 单号
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "StockInID",
                DataPropertyName = "StockInID",
                HeaderText = Lang.TMulti("stockin.col_id", "单号"),
                Width = 28,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // 入库时间
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CreateTime",
                DataPropertyName = "CreateTime",
                HeaderText = Lang.TMulti("stockin.col_date", "入库时间"),
                Width = 140,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    Format = "yyyy-MM-dd HH:mm"
                }
            });

            // 供应商
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "SupplierName",
                DataPropertyName = "SupplierName",
                HeaderText = Lang.TMulti("stockin.col_supplier", "供应商"),
                Width = 150,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft }
            });

            // 数量
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TotalQty",
                DataPropertyName = "TotalQty",
                HeaderText = Lang.TMulti("stockin.col_total_qty", "总数量"),
                Width = 34,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleRight,
                    Format = "0.##"
                }
            });

            // 总金额
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TotalAmount",
                DataPropertyName = "TotalAmount",
                HeaderText = Lang.TMulti("stockin.col_total_amount", "总金额"),
                Width = 40,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleRight,
                    Format = "0.00"
                }
            });

            // 支付方式
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PaymentMethod",
                DataPropertyName = "PaymentMethod",
                HeaderText = Lang.TMulti("stockin.col_payment_method", "支付方式"),
                Width = 110,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // 支付状态
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PaymentStatus",
                DataPropertyName = "PaymentStatus",
                HeaderText = Lang.TMulti("stockin.col_payment_status", "支付状态"),
                Width = 100,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // 预计支付日期
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ExpectedPayTime",
                DataPropertyName = "ExpectedPayTime",
                HeaderText = Lang.TMulti("stockin.col_expected_pay_date", "预计支付日期"),
                Width = 110,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    Format = "yyyy-MM-dd",
                    NullValue = ""
                }
            });

            // 操作人
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CreatedBy",
                DataPropertyName = "CreatedBy",
                HeaderText = Lang.TMulti("stockin.col_created_by", "操作人"),
                Width = 60,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // 单据类型
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "DocumentType",
                DataPropertyName = "DocumentType",
                HeaderText = Lang.TMulti("stockin.col_document_type", "单据类型"),
                Width = 30,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            // 备注
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Remark",
                DataPropertyName = "Remark",
                HeaderText = Lang.TMulti("stockin.col_remark", "备注"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 180,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft }
            });
        }

        /// <summary>
        /// The same localized "All" text is added to each filter combo and compared in
        /// GetComboText, so both places must get it from this one method.
        /// </summary>
        private static string GetAllFilterText()
        {
            return Lang.TMulti("common.all", "全部");
        }

        private static string GetComboText(ComboBox cbo)
        {
            if (cbo == null) return "";

            string text = "";
            try
            {
                text = Convert.ToString(cbo.Text).Trim();
                if (string.IsNullOrWhiteSpace(text) && cbo.SelectedItem != null)
                    text = Convert.ToString(cbo.SelectedItem).Trim();
            }
            catch { }

            if (string.Equals(text, GetAllFilterText(), StringComparison.OrdinalIgnoreCase))
                return "";

            return text;
        }

        // ===== 下拉统一（账单查询风格）=====
        private static void InitPaymentMethodCombo(ComboBox cbo, bool includeAll)
        {
            // These values are not localized: they are compared as-is with
            // StockInHeader.PaymentMethod in LoadData and written back by MarkCurrentAsPaid. Index
            // 0 is selected, which means "All" when includeAll is true and "Efectivo" otherwise.
            if (cbo == null) return;
            cbo.Items.Clear();
            if (includeAll) cbo.Items.Add(GetAllFilterText());
            cbo.Items.Add("Efectivo");
            cbo.Items.Add("Tarjeta");
            cbo.Items.Add("Transferencia");
            cbo.Items.Add("Pago aplazado");
            cbo.Items.Add("Cheque");
            cbo.Items.Add("Otros");
            cbo.SelectedIndex = 0;
        }

        private static void InitPaymentStatusCombo(ComboBox cbo, bool includeAll)
        {
            if (cbo == null) return;
            cbo.Items.Clear();
            if (includeAll) cbo.Items.Add(GetAllFilterText());
            cbo.Items.Add("Pagado");
            cbo.Items.Add("Sin pagar");
            // Without "All", the default is "Pagado". IndexOf returns -1 if the item were missing,
            // and Math.Max keeps the selection at 0 in that case.
            cbo.SelectedIndex = includeAll ? 0 : Math.Max(0, cbo.Items.IndexOf("Pagado"));
        }

        private static void InitDocumentTypeCombo(ComboBox cbo, bool includeAll)
        {
            if (cbo == null) return;
            cbo.Items.Clear();
            if (includeAll) cbo.Items.Add(GetAllFilterText());
            cbo.Items.Add("Factura");
            cbo.Items.Add("Albaran");
            // Same pattern: "All" when it is included, otherwise "Albaran" is preselected.
            cbo.SelectedIndex = includeAll ? 0 : Math.Max(0, cbo.Items.IndexOf("Albaran"));
        }

        /// <summary>
        /// Reads the ID from the current row's "StockInID" cell, looked up by column Name. It
        /// returns null when there is no current row or the cell is empty, and callers treat null
        /// as "nothing selected".
        /// </summary>
        private int? GetCurrentId()
        {
            if (dgv.CurrentRow == null) return null;
            object v = dgv.CurrentRow.Cells["StockInID"].Value;
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToInt32(v);
        }

        // ===== 数据加载 =====
        private void LoadSupplierFilter()
        {
            // Loads only active suppliers (a NULL IsActive counts as active) that have a non-empty
            // name, sorted by name. "All" is always item 0 and is selected afterwards. If the
            // query fails for any reason, the catch leaves only "All", so filtering by supplier is
            // then unavailable but the form still works.
            if (cboSupplierFilter == null) return;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    string sql = @"
SELECT SupplierName
FROM Suppliers
WHERE ISNULL(IsActive,1)=1 AND ISNULL(SupplierName,'')<>''
ORDER BY SupplierName;";

                    SqlCommand cmd = new SqlCommand(sql, conn);
                    DataTable dt = new DataTable();
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        adapter.Fill(dt);

                    cboSupplierFilter.BeginUpdate();
                    cboSupplierFilter.Items.Clear();

                    // 第1项：全部
                    cboSupplierFilter.Items.Add(GetAllFilterText());

                    // 后续：供应商列表
                    foreach (DataRow row in dt.Rows)
                    {
                        // Names are trimmed here, and LoadData compares the trimmed combo text for
                        // exact equality with the database SupplierName.
                        string sn = Convert.ToString(row["SupplierName"]).Trim();
                        if (!string.IsNullOrWhiteSpace(sn))
                            cboSupplierFilter.Items.Add(sn);
                    }

                    cboSupplierFilter.SelectedIndex = 0;
                    cboSupplierFilter.EndUpdate();
                }
            }
            catch
            {
                // DB 不可用时：至少保持“全部”可选
                try
                {
                    cboSupplierFilter.Items.Clear();
                    cboSupplierFilter.Items.Add(GetAllFilterText());
                    cboSupplierFilter.SelectedIndex = 0;
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets the creation range from the first day of the current month to today and runs the
        /// query. Example: on the 17th, the range is the 1st to the 17th, with all of the 17th
        /// included.
        /// </summary>
        private void LoadThisMonth()
        {
            DateTime now = DateTime.Today;
            dtFrom.Value = new DateTime(now.Year, now.Month, 1);
            dtTo.Value = now;
            LoadData();
        }

        /// <summary>
        /// Runs the one parameterized query behind the grid. All filters are ANDed together, and a
        /// blank text filter or a NULL expected-pay start disables its own clause. Rows come newest
        /// first (StockInID DESC). Any failure, such as opening the connection or reading, is
        /// reported in an error box and leaves the table as it was at that point.
        /// </summary>
        private void LoadData()
        {
            try
            {
                string supplier = GetComboText(cboSupplierFilter);
                string pm = GetComboText(cboPaymentMethodFilter);
                string ps = GetComboText(cboPaymentStatusFilter);
                string dt = GetComboText(cboDocumentTypeFilter);

                DateTime? expectedFrom = null;
                DateTime? expectedToExcl = null;
                if (chkExpectedPayDateFilter != null && chkExpectedPayDateFilter.Checked)
                {
                    // Only the date part of each picker is used, so any time of day a picker
                    // carries is ignored.
                    expectedFrom = dtExpectedPayFrom.Value.Date;
                    DateTime expectedTo = dtExpectedPayTo.Value.Date;
                    // Makes the range half-open so the whole end day is included. Example: 1st–7th
                    // becomes ExpectedPayTime >= 1st 00:00 and < 8th 00:00, which keeps a value of
                    // 7th 18:30 in the results.
                    expectedToExcl = expectedTo.AddDays(1);
                }

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // The LEFT JOIN keeps documents whose SupplierID has no match; their
                    // SupplierName is NULL, and under ISNULL(...,'') they match only when the
                    // supplier filter is "All".
                    string sql = @"
SELECT H.StockInID,
       H.CreateTime AS CreateTime,
       S.SupplierName,
       H.TotalQty,
       H.TotalAmount,
       H.PaymentMethod,
       H.PaymentStatus,
       H.ExpectedPayTime,
       H.CreatedBy,
       H.DocumentType,
       H.Remark
FROM StockInHeader H
LEFT JOIN Suppliers S ON H.SupplierID = S.SupplierID
WHERE H.CreateTime >= @d1 AND H.CreateTime < @d2
  AND (@sup = '' OR ISNULL(S.SupplierName,'') = @sup)
  AND (@pm = '' OR ISNULL(H.PaymentMethod,'') = @pm)
  AND (@ps = '' OR ISNULL(H.PaymentStatus,'') = @ps)
  AND (@dt = '' OR ISNULL(H.DocumentType,'') = @dt)
  AND (@epf IS NULL OR (H.ExpectedPayTime IS NOT NULL AND H.ExpectedPayTime >= @epf AND H.ExpectedPayTime < @ept))
ORDER BY H.StockInID DESC";

                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@d1", dtFrom.Value.Date);
                    // The creation range uses the same end-plus-one-day half-open form as the
                    // expected-pay range.
                    cmd.Parameters.AddWithValue("@d2", dtTo.Value.Date.AddDays(1));
                    cmd.Parameters.AddWithValue("@sup", supplier);
                    cmd.Parameters.AddWithValue("@pm", pm);
                    cmd.Parameters.AddWithValue("@ps", ps);
                    cmd.Parameters.AddWithValue("@dt", dt);
                    // A null start is sent as DBNull, so "@epf IS NULL" is true and the whole
                    // expected-pay clause is skipped; @ept is then NULL too but never compared.
                    cmd.Parameters.AddWithValue("@epf", (object)expectedFrom ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ept", (object)expectedToExcl ?? DBNull.Value);

                    // Cleared before reading so each query replaces the previous rows instead of
                    // adding to them; if ExecuteReader then throws, the grid stays empty behind
                    // the error box.
                    _dataTable.Rows.Clear();

                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // The values go in the same order as the InitializeDataTable columns.
                            // NULL text in payment method, status, creator and document type
                            // becomes "" so later string comparisons, such as the "Pagado" check
                            // in the row menu, see a string. SupplierName and Remark keep DBNull.
                            _dataTable.Rows.Add(
                                rdr["StockInID"],
                                rdr["CreateTime"],
                                rdr["SupplierName"],
                                rdr["TotalQty"],
                                rdr["TotalAmount"],
                                rdr["PaymentMethod"] == DBNull.Value ? "" : rdr["PaymentMethod"],
                                rdr["PaymentStatus"] == DBNull.Value ? "" : rdr["PaymentStatus"],
                                rdr["ExpectedPayTime"] == DBNull.Value ? (object)DBNull.Value : rdr["ExpectedPayTime"],
                                rdr["CreatedBy"] == DBNull.Value ? "" : rdr["CreatedBy"],
                                rdr["DocumentType"] == DBNull.Value ? "" : rdr["DocumentType"],
                                rdr["Remark"]
                            );
                        }
                    }
                }

                // 汇总
                lblSummary.Text = string.Format(Lang.TMulti("stockin.stats_format", "入库单数 {0}"), _dataTable.Rows.Count);
                // The summary line above shows the number of rows loaded, not a sum of quantities
                // or amounts.
                dgv.Refresh();
            }
            catch (Exception ex)
            {
                // Shows only the exception message; the form stays open so the user can adjust the
                // filters and retry.
                MessageBox.Show(
                    string.Format(Lang.TMulti("stockin.load_list_fail", "加载入库单失败：{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static decimal? TryParseDecimalNullable(string s)
        {
            s = (s ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;

            decimal v;
            if (decimal.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
                return v;

            // 兜底：按当前区域解析
            if (decimal.TryParse(s, out v))
                return v;

            return null;
        }

        /// <summary>
        /// Both items act on the grid's current row. Dgv_CellMouseDown moves the current row to the
        /// clicked row before it shows the menu, so "open" and "pay" target the row the user
        /// clicked.
        /// </summary>
        private void BuildRowContextMenu()
        {
            cmsRowMenu = new ContextMenuStrip();
            mnuOpenDoc = new ToolStripMenuItem(Lang.TMulti("stockin.menu_open", "打开单据"));
            mnuMarkPaid = new ToolStripMenuItem(Lang.TMulti("stockin.menu_mark_paid", "付款"));

            mnuOpenDoc.Click += (s, e) => BtnEdit_Click(s, EventArgs.Empty);
            mnuMarkPaid.Click += (s, e) => MarkCurrentAsPaid();

            cmsRowMenu.Items.Add(mnuOpenDoc);
            cmsRowMenu.Items.Add(mnuMarkPaid);
        }

        /// <summary>
        /// Handles only right clicks on data rows (RowIndex &gt;= 0). It selects the clicked row
        /// and makes it current, then decides whether to show "pay". ColumnIndex is -1 on the
        /// row-header area, so Math.Max keeps the cell index valid. Any exception is swallowed and
        /// the menu is simply not shown.
        /// </summary>
        private void Dgv_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // 右键弹出菜单
            if (e.Button != MouseButtons.Right) return;
            if (e.RowIndex < 0) return;

            try
            {
                dgv.ClearSelection();
                dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                dgv.Rows[e.RowIndex].Selected = true;

                // A NULL, empty or "Sin pagar" status all differ from "Pagado", so the pay item
                // stays visible for those rows.
                string ps = Convert.ToString(dgv.Rows[e.RowIndex].Cells["PaymentStatus"].Value ?? "").Trim();

                if (mnuMarkPaid != null)
                    mnuMarkPaid.Visible = !string.Equals(ps, "Pagado", StringComparison.OrdinalIgnoreCase);

                if (cmsRowMenu != null)
                    cmsRowMenu.Show(Cursor.Position);
            }
            catch { }
        }

        /// <summary>
        /// Pays the current row in three steps: ask for a payment method (Cancel or an empty choice
        /// stops here), write the method and the "Pagado" status and append an audit line to Remark
        /// in one UPDATE, then reload the grid. A database error is shown in a message box and the
        /// grid is not reloaded.
        /// </summary>
        private void MarkCurrentAsPaid()
        {
            int? idNullable = GetCurrentId();
            if (idNullable == null) return;
            int id = idNullable.Value;

            string selectedPaymentMethod = ShowPaymentMethodDialog();
            if (string.IsNullOrWhiteSpace(selectedPaymentMethod))
                return;

            const string paidText = "Pagado"; // 统一写库值，保持与现有对接一致
            string loginName = GetCurrentLoginName();
            // Builds the line "method Pagado yyyy-MM-dd HH:mm:ss login" from the local clock; Trim
            // drops the trailing space when the login name is blank.
            string remarkAdd = string.Format("{0} {1} {2:yyyy-MM-dd HH:mm:ss} {3}", selectedPaymentMethod, paidText, DateTime.Now, loginName).Trim();

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Remark is appended, never overwritten: an empty or NULL remark becomes just
                    // the new line, and otherwise CR+LF and the new line are added after it.
                    // UpdateTime takes the database server's clock, not the local one used in the
                    // remark text.
                    string sql = @"
UPDATE StockInHeader
SET PaymentMethod=@pm,
    PaymentStatus='Pagado',
    Remark = CASE WHEN ISNULL(Remark,'')='' THEN @remarkAdd ELSE Remark + CHAR(13)+CHAR(10) + @remarkAdd END,
    UpdateTime=GETDATE()
WHERE StockInID=@id;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@pm", selectedPaymentMethod);
                    cmd.Parameters.AddWithValue("@remarkAdd", remarkAdd);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                // Reloading also refreshes the row-menu state, because the next right-click reads
                // "Pagado" from the reloaded row.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("stockin.pay_fail", "付款失败：{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Modal picker for the payment method. It uses the same fixed method list as the filter
        /// but without "All", so "Efectivo" is preselected. It returns the chosen text on OK and ""
        /// on Cancel or when the window is closed, and MarkCurrentAsPaid treats "" as abort.
        /// </summary>
        private string ShowPaymentMethodDialog()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = Lang.TMulti("stockin.pay_dialog_title", "选择支付方式");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(320, 120);

                Label lblPm = new Label
                {
                    Left = 16,
                    Top = 18,
                    Width = 90,
                    Text = Lang.TMulti("stockin.payment_method", "支付方式：")
                };

                ComboBox cboPm = new ComboBox
                {
                    Left = 100,
                    Top = 14,
                    Width = 190,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    FlatStyle = FlatStyle.Flat
                };
                InitPaymentMethodCombo(cboPm, false); // 支付窗口不带“全部”

                Button btnOk = new Button
                {
                    Text = Lang.TMulti("stockin.btn_pay", "付款"),
                    Left = 120,
                    Top = 66,
                    Width = 80,
                    DialogResult = DialogResult.OK
                };
                Button btnCancel = new Button
                {
                    Text = Lang.TMulti("common.cancel", "取消"),
                    Left = 210,
                    Top = 66,
                    Width = 80,
                    DialogResult = DialogResult.Cancel
                };

                dialog.Controls.Add(lblPm);
                dialog.Controls.Add(cboPm);
                dialog.Controls.Add(btnOk);
                dialog.Controls.Add(btnCancel);
                // AcceptButton and CancelButton make Enter confirm and Esc cancel, in addition to
                // each button's own DialogResult.
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;

                DialogResult dr = dialog.ShowDialog(this);
                return dr == DialogResult.OK ? Convert.ToString(cboPm.Text).Trim() : "";
            }
        }

        /// <summary>
        /// Finds a display name for the audit text by reflection: it tries a fixed list of class
        /// and property names and takes the first non-blank value. If nothing is found, or if any
        /// step throws, the whole search stops and the Windows user name from Environment.UserName
        /// is used; if that is unavailable too, the result is "".
        /// </summary>
        private string GetCurrentLoginName()
        {
            try
            {
                // 兼容当前项目中常见登录信息类/变量命名（优先按项目已有语义取值）
                string[] preferredTypes = new string[] { "LoginInfo", "CurrentUser", "LoginUser", "UserInfo", "GlobalData", "AppSession", "Common" };
                string[] preferredProps = new string[] { "LoginName", "UserName", "UserCode", "Name", "CurrentLoginName" };

                // Type.GetType with a plain namespace-qualified name finds only types in the
                // calling assembly or the core library, so these names are looked up only there.
                foreach (string typeName in preferredTypes)
                {
                    // Only types named in namespace DraveLio are tried, in list order, and for
                    // each type the properties in list order. The first non-blank value wins.
                    Type t = Type.GetType("DraveLio." + typeName);
                    if (t == null) continue;

                    foreach (string propName in preferredProps)
                    {
                        System.Reflection.PropertyInfo pi = t.GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                        if (pi == null) continue;

                        object target = null;
                        // Unless the getter is public and static, a fresh instance is built with
                        // the parameterless constructor. The value is then read from that new
                        // object, not from any instance already in use elsewhere, and a type with
                        // no such constructor throws and ends the search.
                        if (pi.GetGetMethod() == null || !pi.GetGetMethod().IsStatic)
                            target = Activator.CreateInstance(t);

                        object v = pi.GetValue(target, null);
                        string s = v == null ? "" : Convert.ToString(v).Trim();
                        if (!string.IsNullOrWhiteSpace(s))
                            return s;
                    }
                }
            }
            catch { }

            try
            {
                // Fallback name when no matching property returns a value.
                return string.IsNullOrWhiteSpace(Environment.UserName) ? "" : Environment.UserName.Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Passes the live grid to ExcelExportHelper, so the export follows the grid's visible
        /// columns and current rows. The file name carries a yyyyMMdd_HHmmss timestamp, so repeated
        /// exports do not suggest the same name. Errors are shown with the localized "export
        /// failed" prefix.
        /// </summary>
        private void ExportCurrentListExcel()
        {
            try
            {
                string sheetName = Lang.TMulti("stockin.list_title", "入库单管理");
                string defaultFileName = "StockInList_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";
                ExcelExportHelper.ExportGridToExcel(dgv, sheetName, defaultFileName, null, false, false, false, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.TMulti("common.export_failed", "导出失败：") + ex.Message,
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private string[,] BuildListExportMeta()
        {
            return new string[,]
            {
                { Lang.TMulti("stockin.date_from", "起始日期："), dtFrom == null ? "" : dtFrom.Value.ToString("yyyy-MM-dd") },
                { Lang.TMulti("stockin.date_to", "到："), dtTo == null ? "" : dtTo.Value.ToString("yyyy-MM-dd") },
                { Lang.TMulti("stockin.filter_supplier", "供应商："), GetComboText(cboSupplierFilter) },
                { Lang.TMulti("stockin.filter_payment_method", "支付方式："), GetComboText(cboPaymentMethodFilter) },
                { Lang.TMulti("stockin.filter_payment_status", "支付状态："), GetComboText(cboPaymentStatusFilter) },
                { Lang.TMulti("stockin.filter_document_type", "单据类型："), GetComboText(cboDocumentTypeFilter) },
                { Lang.TMulti("stockin.filter_expected_pay_date", "预计支付日期："),
                    (chkExpectedPayDateFilter != null && chkExpectedPayDateFilter.Checked)
                        ? (dtExpectedPayFrom.Value.ToString("yyyy-MM-dd") + " ~ " + dtExpectedPayTo.Value.ToString("yyyy-MM-dd"))
                        : "" },
                { Lang.TMulti("common.summary", "汇总："), lblSummary == null ? "" : lblSummary.Text }
            };
        }

        /// <summary>
        /// A null ID opens the editor in create mode. The list reloads only when the editor returns
        /// OK, so cancelling leaves the grid unchanged.
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            using (FormStockInEdit f = new FormStockInEdit(_connStr, null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadData();
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            // Shared by the double-click handler and the "open" menu item; when no row is current
            // it shows a hint and opens nothing.
            int? id = GetCurrentId();
            if (id == null)
            {
                MessageBox.Show(
                    Lang.TMulti("stockin.select_to_edit", "请先选择要编辑的入库单。"),
                    Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Opens the same editor with the selected ID and reloads on OK, so saved changes show
            // up in the grid.
            using (FormStockInEdit f = new FormStockInEdit(_connStr, id))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadData();
            }
        }
    }
}
