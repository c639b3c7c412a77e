/*
 * Shows client balance log entries for a date range in two side-by-side grids, recharges on the
 * left and consumptions on the right, with an optional client filter and an optional minimum or
 * maximum amount. The constructor builds the controls, sets default dates and fills the client
 * list. The search button runs LoadData, which calls QueryLog twice on one connection and stores
 * the results in _dtRecharge and _dtConsume. Those two tables are the shared state: they feed the
 * grids, the section titles with count and total, and the export. The export writes them as two
 * worksheets of an Excel 2003 XML spreadsheet.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Form for client balance statistics; all layout is done in code, and AdjustLayout positions
    /// the panels by hand.
    /// </summary>
    public class FormClientBalanceStats : Form
    {
        /// <summary>
        /// Each query opens its own SqlConnection from this string and closes it when done.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// The filter panel is placed this many pixels below the top of the client area, and this
        /// class puts nothing in the strip above it.
        /// </summary>
        private const int BannerHeight = 30;
        /// <summary>
        /// Height of the filter panel. The grids start at BannerHeight + TopAreaHeight = 110 pixels
        /// from the top.
        /// </summary>
        private const int TopAreaHeight = 80;
        /// <summary>
        /// Height of the bold title label docked above each grid.
        /// </summary>
        private const int SectionTitleHeight = 34;

        private DateTimePicker dtFrom;
        private DateTimePicker dtTo;
        private ComboBox cbClient;
        private ComboBox cbAmountMode;
        private TextBox txtAmount;

        private Button btnSearch;
        private Button btnExport;
        private Button btnClose;

        private SplitContainer splitMain;

        private Label lblRechargeTitle;
        private Label lblConsumeTitle;

        private DataGridView dgvRecharge;
        private DataGridView dgvConsume;

        /// <summary>
        /// Results of the last search. They stay null until LoadData runs, and UpdateTitles,
        /// HasAnyData and the export read them.
        /// </summary>
        private DataTable _dtRecharge;
        private DataTable _dtConsume;

        private int _printRechargeIndex;
        private int _printConsumeIndex;
        private bool _printingStarted;

        public FormClientBalanceStats(string connStr)
        {
            // BuildUI must run before LoadDefaultDates and LoadClients, because those two write
            // into controls that BuildUI creates.
            _connStr = connStr;
            BuildUI();
            // If the icon cannot be loaded, the error is swallowed and the form keeps its default
            // icon.
            try { this.Icon = new System.Drawing.Icon(new MemoryStream(global::DraveLio.Properties.Resources.logo)); } catch { }

            // KeyPreview lets the form see key presses before the focused control does, so Escape
            // closes the form from any field.
            KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };

            LoadDefaultDates();
            LoadClients();
        }

        /// <summary>
        /// Creates the filter panel and the split container with DockStyle.None. AdjustLayout then
        /// gives them their size and position now and on every form resize.
        /// </summary>
        private void BuildUI()
        {
            this.Text = Lang.TMulti("BalanceStats.Title", "储值统计");
            this.WindowState = FormWindowState.Maximized;
            this.Font = new Font("Microsoft YaHei", 10F);
            this.BackColor = Color.White;

            Panel panelFilter = new Panel
            {
                Dock = DockStyle.None,
                Height = 80,
                BackColor = Color.FromArgb(240, 243, 247)
            };
            this.Controls.Add(panelFilter);

            // Two input rows in the 80-pixel filter panel: row 1 at y=0 and row 2 at y=35. Labels
            // sit 4 pixels lower so their text lines up with the inputs.
            int left = 15;
            int row1Y = 0;

            panelFilter.Controls.Add(MakeLabel(Lang.TMulti("BalanceStats.Label.From", "起始日期"), left, row1Y + 4));
            dtFrom = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(left + 70, row1Y), Width = 110 };
            panelFilter.Controls.Add(dtFrom);

            // Each group starts 20 pixels right of the previous control. For example, dtFrom at
            // x=85 with width 110 ends at 195, so the "to" label goes at 215 and dtTo at 260.
            int x2 = dtFrom.Right + 20;
            panelFilter.Controls.Add(MakeLabel(Lang.TMulti("BalanceStats.Label.To", "结束"), x2, row1Y + 4));
            dtTo = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(x2 + 45, row1Y), Width = 110 };
            panelFilter.Controls.Add(dtTo);

            int x3 = dtTo.Right + 20;
            panelFilter.Controls.Add(MakeLabel(Lang.TMulti("BalanceStats.Label.Client", "客户"), x3, row1Y + 4));
            cbClient = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x3 + 45, row1Y), Width = 260 };
            panelFilter.Controls.Add(cbClient);

            int row2Y = 35;
            panelFilter.Controls.Add(MakeLabel(Lang.TMulti("BalanceStats.Label.AmountMode", "金额条件"), left, row2Y + 4));
            // The item order is a contract. Index 0 means no amount filter, 1 means
            // greater-or-equal and 2 means less-or-equal. GetAmountFilter and QueryLog test these
            // index numbers directly.
            cbAmountMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(left + 70, row2Y), Width = 130 };
            cbAmountMode.Items.Add(Lang.TMulti("BalanceStats.AmountMode.All", "全部"));
            cbAmountMode.Items.Add(Lang.TMulti("BalanceStats.AmountMode.Greater", "大于等于"));
            cbAmountMode.Items.Add(Lang.TMulti("BalanceStats.AmountMode.Less", "小于等于"));
            cbAmountMode.SelectedIndex = 0;
            panelFilter.Controls.Add(cbAmountMode);

            int x5 = cbAmountMode.Right + 20;
            panelFilter.Controls.Add(MakeLabel(Lang.TMulti("BalanceStats.Label.Amount", "金额"), x5, row2Y + 4));
            txtAmount = new TextBox { Location = new Point(x5 + 45, row2Y), Width = 100 };
            panelFilter.Controls.Add(txtAmount);

            // The buttons get no fixed location here. The panel's Resize handler places them
            // right-aligned on row 1.
            btnSearch = new Button { Text = Lang.TMulti("BalanceStats.Btn.Search", "查询"), Width = 80, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnExport = new Button { Text = Lang.TMulti("BalanceStats.Btn.Export", "导出Excel"), Width = 100, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnClose = new Button { Text = Lang.TMulti("BalanceStats.Btn.Close", "关闭"), Width = 80, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };

            panelFilter.Controls.Add(btnSearch);
            panelFilter.Controls.Add(btnExport);
            panelFilter.Controls.Add(btnClose);

            // Runs whenever AdjustLayout resizes the panel. With a 1000-pixel panel, Close goes at
            // x=910, Export at 910-10-100=800 and Search at 800-10-80=710.
            panelFilter.Resize += (s, e) =>
            {
                btnClose.Location = new Point(panelFilter.Width - 90, row1Y);
                btnExport.Location = new Point(btnClose.Left - 10 - btnExport.Width, row1Y);
                btnSearch.Location = new Point(btnExport.Left - 10 - btnSearch.Width, row1Y);
            };

            btnSearch.Click += (a, b) => LoadData();
            btnExport.Click += (a, b) => ExportExcel();
            btnClose.Click += (a, b) => Close();

            // Vertical orientation puts Panel1 (recharges) on the left and Panel2 (consumptions)
            // on the right.
            splitMain = new SplitContainer
            {
                Dock = DockStyle.None,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6,
                BackColor = Color.FromArgb(225, 225, 225)
            };
            this.Controls.Add(splitMain);

            BuildLeftPanel();
            BuildRightPanel();

            // Lays out once now. The Resize handler below repeats the layout for every later size
            // change, including maximizing.
            AdjustLayout(panelFilter);

            this.Resize += (a, b) =>
            {
                AdjustLayout(panelFilter);
            };
        }

        /// <summary>
        /// Left side: a title label docked at the top and the recharge grid filling the rest.
        /// </summary>
        private void BuildLeftPanel()
        {
            var p = splitMain.Panel1;
            p.BackColor = Color.White;

            lblRechargeTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = SectionTitleHeight,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(245, 246, 248),
                ForeColor = Color.FromArgb(30, 30, 30),
                Text = Lang.TMulti("BalanceStats.Left.Title", "充值记录")
            };
            p.Controls.Add(lblRechargeTitle);

            dgvRecharge = CreateGrid();
            p.Controls.Add(dgvRecharge);

            // WinForms docks controls from the back of the z-order to the front. Bringing the Fill
            // grid to the front makes it docked last, so it takes only the space under the Top
            // label instead of lying beneath it.
            dgvRecharge.BringToFront();
        }

        private void BuildRightPanel()
        {
            var p = splitMain.Panel2;
            p.BackColor = Color.White;

            lblConsumeTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = SectionTitleHeight,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(245, 246, 248),
                ForeColor = Color.FromArgb(30, 30, 30),
                Text = Lang.TMulti("BalanceStats.Right.Title", "消费记录")
            };
            p.Controls.Add(lblConsumeTitle);

            dgvConsume = CreateGrid();
            p.Controls.Add(dgvConsume);

            dgvConsume.BringToFront();
        }

        /// <summary>
        /// Builds one read-only, full-row-select grid style shared by both sides. The columns are
        /// not defined here; they are generated when LoadData binds a DataTable.
        /// </summary>
        private DataGridView CreateGrid()
        {
            var dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowTemplate = { Height = 28 },

                ScrollBars = ScrollBars.Vertical,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 38,
                EnableHeadersVisualStyles = false,

                ColumnHeadersDefaultCellStyle =
                {
                    BackColor = Color.FromArgb(245, 246, 248),
                    ForeColor = Color.FromArgb(50,50,50),
                    Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },

                DefaultCellStyle =
                {
                    Font = new Font("Microsoft YaHei", 10F),
                    SelectionBackColor = Color.FromArgb(0,122,255),
                    SelectionForeColor = Color.White
                }
            };
            return dgv;
        }

        /// <summary>
        /// Example: with a 1200x800 client area, splitMain starts at y=110 with height 690, and
        /// SplitterDistance becomes max(250, (1200-6)/2) = 597. The height never drops below 10.
        /// </summary>
        private void AdjustLayout(Panel panelFilter)
        {
            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;

            panelFilter.Location = new Point(0, BannerHeight);
            panelFilter.Size = new Size(w, TopAreaHeight);

            int topOffset = BannerHeight + TopAreaHeight;

            splitMain.Location = new Point(0, topOffset);
            splitMain.Size = new Size(w, Math.Max(10, h - topOffset));

            // Setting SplitterDistance throws when the value does not fit the current size, for
            // instance in a very narrow window. The error is ignored and the previous distance is
            // kept.
            try
            {
                splitMain.SplitterDistance = Math.Max(250, (splitMain.Width - splitMain.SplitterWidth) / 2);
            }
            catch { }
        }

        private Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y),
                ForeColor = Color.FromArgb(30, 30, 30)
            };
        }

        /// <summary>
        /// By default the range runs from the first day of the current month through today.
        /// </summary>
        private void LoadDefaultDates()
        {
            DateTime today = DateTime.Today;
            dtFrom.Value = new DateTime(today.Year, today.Month, 1);
            dtTo.Value = today;
        }

        /// <summary>
        /// Fills cbClient with active clients, counting a NULL IsActive as active. Each entry shows
        /// "ID-Name" with ClientID as its value.
        /// </summary>
        private void LoadClients()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    DataTable dt = new DataTable();

                    using (SqlDataAdapter da = new SqlDataAdapter(
                        @"
SELECT
    ClientID,
    CAST(ClientID AS NVARCHAR(20)) + '-' + ISNULL(NombreES, '') AS NombreES
FROM Clients
WHERE ISNULL(IsActive,1)=1
ORDER BY NombreES", conn))
                    {
                        da.Fill(dt);
                    }

                    // The "all" row has a DBNull ClientID and is inserted at index 0. Selecting
                    // it, the default, makes GetSelectedClientId return null, so no client filter
                    // is applied.
                    DataRow dr = dt.NewRow();
                    dr["ClientID"] = DBNull.Value;
                    dr["NombreES"] = Lang.TMulti("BalanceStats.Filter.All", "全部");
                    dt.Rows.InsertAt(dr, 0);

                    cbClient.DataSource = dt;
                    cbClient.DisplayMember = "NombreES";
                    cbClient.ValueMember = "ClientID";
                    cbClient.SelectedIndex = 0;
                }
            }
            catch
            {
                // On any failure (connection, query or binding), the combo gets a one-row table
                // with the same two columns. Only "all" can then be chosen, and no error is shown.
                DataTable dt = new DataTable();
                dt.Columns.Add("ClientID", typeof(int));
                dt.Columns.Add("NombreES", typeof(string));

                DataRow dr = dt.NewRow();
                dr["ClientID"] = DBNull.Value;
                dr["NombreES"] = Lang.TMulti("BalanceStats.Filter.All", "全部");
                dt.Rows.Add(dr);

                cbClient.DataSource = dt;
                cbClient.DisplayMember = "NombreES";
                cbClient.ValueMember = "ClientID";
                cbClient.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns null for no client filter: when nothing is selected, when the "all" row's DBNull
        /// is selected, when the value is not an integer, or when any exception occurs.
        /// </summary>
        private int? GetSelectedClientId()
        {
            try
            {
                if (cbClient == null) return null;
                if (cbClient.SelectedValue == null || cbClient.SelectedValue == DBNull.Value) return null;

                int id;
                if (int.TryParse(cbClient.SelectedValue.ToString(), out id))
                    return id;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns null when the mode is "all", or when the text is empty or cannot be parsed. In
        /// those cases the search runs without an amount filter even if a mode is chosen.
        /// </summary>
        private decimal? GetAmountFilter()
        {
            if (cbAmountMode.SelectedIndex <= 0) return null;

            decimal value;
            // First tries the invariant culture with commas turned into dots, so "1,5" becomes
            // 1.5. Mixed input such as "1,234.5" becomes "1.234.5", fails here and falls through
            // to the current-culture parse below. Math.Abs turns "-50" into 50, matching the ABS
            // the SQL applies to Amount.
            if (decimal.TryParse((txtAmount.Text ?? "").Trim().Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                return Math.Abs(value);
            if (decimal.TryParse((txtAmount.Text ?? "").Trim(), out value))
                return Math.Abs(value);

            return null;
        }

        /// <summary>
        /// Runs both queries, rebinds the grids, reformats them and updates the section titles and
        /// window title. Any failure is shown in a message box.
        /// </summary>
        private void LoadData()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                btnSearch.Enabled = false;

                DateTime d1 = dtFrom.Value.Date;
                // The end date plus one day serves as an exclusive upper bound, so the whole end
                // day is included. Picking day 1 to day 15 queries CreateTime >= day 1 00:00 and <
                // day 16 00:00.
                DateTime d2 = dtTo.Value.Date.AddDays(1);

                // Since d2 is the end date plus one day, this is true only when the end date is
                // before the start date. A single-day range passes. The return still runs the
                // finally block, which re-enables the button.
                if (d2 <= d1)
                {
                    MessageBox.Show(Lang.TMulti("BalanceStats.Msg.DateInvalid", "结束日期必须大于开始日期。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                int? clientId = GetSelectedClientId();
                decimal? amount = GetAmountFilter();

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // The literal change types select which kind of log rows each grid receives.
                    _dtRecharge = QueryLog(conn, "RECHARGE", d1, d2, clientId, amount);
                    _dtConsume = QueryLog(conn, "CONSUME", d1, d2, clientId, amount);

                    // Binding regenerates the grid columns from the tables. That is why headers
                    // and styles are applied after this point and reapplied on every search.
                    dgvRecharge.DataSource = _dtRecharge;
                    dgvConsume.DataSource = _dtConsume;

                    SetGridHeaders(dgvRecharge);
                    SetGridHeaders(dgvConsume);

                    ApplyGridStyles(dgvRecharge);
                    ApplyGridStyles(dgvConsume);

                    UpdateTitles();

                    int total = 0;
                    if (_dtRecharge != null) total += _dtRecharge.Rows.Count;
                    if (_dtConsume != null) total += _dtConsume.Rows.Count;

                    // The window title shows the combined row count of both grids.
                    this.Text = Lang.TMulti("BalanceStats.Title", "储值统计") + " - " + Lang.TMulti("SalesRank.Rows", "返回") + " " + total.ToString() + " " + Lang.TMulti("SalesRank.Rows2", "行");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("BalanceStats.Msg.LoadFail", "加载储值统计失败：\n") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSearch.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Builds the SQL from fixed text fragments. All user-supplied values travel only as
        /// parameters. ABS makes Amount non-negative both in the results and in the amount
        /// comparison, so the filter compares magnitudes. The LEFT JOIN keeps log rows without a
        /// matching client; they show an empty name, and a NULL ClientID is shown as "0-".
        /// </summary>
        private DataTable QueryLog(SqlConnection conn, string changeType, DateTime d1, DateTime d2, int? clientId, decimal? amount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"
SELECT
    l.CreateTime,
    CAST(ISNULL(l.ClientID, 0) AS NVARCHAR(20)) + '-' + ISNULL(c.NombreES, '') AS ClientName,
    ABS(ISNULL(l.Amount,0)) AS Amount,
    ISNULL(l.BalanceBefore,0) AS BalanceBefore,
    ISNULL(l.BalanceAfter,0) AS BalanceAfter,
    ISNULL(l.RefType,'') AS RefType,
    ISNULL(l.Remark,'') AS Remark,
    ISNULL(l.OperatorName,'') AS OperatorName
FROM ClientBalanceLog l
LEFT JOIN Clients c ON c.ClientID = l.ClientID
WHERE l.ChangeType = @changeType
  AND l.CreateTime >= @d1
  AND l.CreateTime < @d2
");

            if (clientId.HasValue)
                sb.Append("  AND l.ClientID = @clientId\r\n");

            if (amount.HasValue)
            {
                // The mode comes from the combo box, not from a parameter. A non-null amount
                // already means the index is 1 or 2, because GetAmountFilter returns null at index
                // 0.
                if (cbAmountMode.SelectedIndex == 1)
                    sb.Append("  AND ABS(ISNULL(l.Amount,0)) >= @amount\r\n");
                else if (cbAmountMode.SelectedIndex == 2)
                    sb.Append("  AND ABS(ISNULL(l.Amount,0)) <= @amount\r\n");
            }

            // Newest rows come first, and ID breaks ties between rows with the same timestamp.
            sb.Append("ORDER BY l.CreateTime DESC, l.ID DESC;");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), conn))
            {
                // AddWithValue infers the SQL types from the .NET values: string, DateTime, int
                // and decimal.
                cmd.Parameters.AddWithValue("@changeType", changeType);
                cmd.Parameters.AddWithValue("@d1", d1);
                cmd.Parameters.AddWithValue("@d2", d2);

                if (clientId.HasValue)
                    cmd.Parameters.AddWithValue("@clientId", clientId.Value);

                if (amount.HasValue)
                    cmd.Parameters.AddWithValue("@amount", amount.Value);

                DataTable dt = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    da.Fill(dt);

                return dt;
            }
        }

        /// <summary>
        /// Sets each title to "name (count: n / total: x.xx)". For example, rows with amounts 100,
        /// 50 and 25.5 give a count of 3 and a total of 175.50.
        /// </summary>
        private void UpdateTitles()
        {
            int rechargeCount = _dtRecharge == null ? 0 : _dtRecharge.Rows.Count;
            int consumeCount = _dtConsume == null ? 0 : _dtConsume.Rows.Count;

            decimal rechargeTotal = SumColumn(_dtRecharge, "Amount");
            decimal consumeTotal = SumColumn(_dtConsume, "Amount");

            lblRechargeTitle.Text = Lang.TMulti("BalanceStats.Left.Title", "充值记录") + "  (" + Lang.TMulti("BalanceStats.Summary.Count", "笔数") + ": " + rechargeCount.ToString() + " / " + Lang.TMulti("BalanceStats.Summary.Total", "总金额") + ": " + rechargeTotal.ToString("0.00") + ")";
            lblConsumeTitle.Text = Lang.TMulti("BalanceStats.Right.Title", "消费记录") + "  (" + Lang.TMulti("BalanceStats.Summary.Count", "笔数") + ": " + consumeCount.ToString() + " / " + Lang.TMulti("BalanceStats.Summary.Total", "总金额") + ": " + consumeTotal.ToString("0.00") + ")";
        }

        /// <summary>
        /// Returns 0 when the table is null or lacks the column, and 0 for an empty table.
        /// </summary>
        private decimal SumColumn(DataTable dt, string col)
        {
            decimal sum = 0;
            if (dt == null || !dt.Columns.Contains(col))
                return 0;

            foreach (DataRow dr in dt.Rows)
                sum += ToDecimal(dr[col]);

            return sum;
        }

        /// <summary>
        /// Converts through a string and a current-culture decimal.TryParse. Null, DBNull and
        /// unparseable values count as 0. SumColumn and the money cells of the export use it.
        /// </summary>
        private decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            decimal d;
            if (decimal.TryParse(Convert.ToString(v), out d))
                return d;
            return 0;
        }

        /// <summary>
        /// SetHeader skips any column the table lacks, so missing columns are ignored.
        /// </summary>
        private void SetGridHeaders(DataGridView dgv)
        {
            if (dgv == null || dgv.Columns == null) return;

            SetHeader(dgv, "CreateTime", Lang.TMulti("BalanceStats.Col.CreateTime", "时间"));
            SetHeader(dgv, "ClientName", Lang.TMulti("BalanceStats.Col.ClientName", "客户名称"));
            SetHeader(dgv, "Amount", Lang.TMulti("BalanceStats.Col.Amount", "金额"));
            SetHeader(dgv, "BalanceBefore", Lang.TMulti("BalanceStats.Col.BalanceBefore", "变动前"));
            SetHeader(dgv, "BalanceAfter", Lang.TMulti("BalanceStats.Col.BalanceAfter", "变动后"));
            SetHeader(dgv, "RefType", Lang.TMulti("BalanceStats.Col.RefType", "类型"));
            SetHeader(dgv, "Remark", Lang.TMulti("BalanceStats.Col.Remark", "备注"));
            SetHeader(dgv, "OperatorName", Lang.TMulti("BalanceStats.Col.OperatorName", "操作员"));
        }

        private void SetHeader(DataGridView dgv, string col, string text)
        {
            if (dgv.Columns.Contains(col))
                dgv.Columns[col].HeaderText = text;
        }

        /// <summary>
        /// All cells are right-aligned by default, and the text columns are then overridden. The
        /// fill weights add up to 915, so ClientName gets about 210/915 ≈ 23% of the width. Every
        /// column keeps at least 45 pixels.
        /// </summary>
        private void ApplyGridStyles(DataGridView dgv)
        {
            if (dgv == null || dgv.Columns == null) return;

            dgv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            AlignLeft(dgv, "ClientName");
            AlignCenter(dgv, "RefType");
            AlignLeft(dgv, "Remark");
            AlignLeft(dgv, "OperatorName");

            FormatDate(dgv, "CreateTime");
            FormatMoney(dgv, "Amount");
            FormatMoney(dgv, "BalanceBefore");
            FormatMoney(dgv, "BalanceAfter");

            SetColFillWeight(dgv, "CreateTime", 125);
            SetColFillWeight(dgv, "ClientName", 210);
            SetColFillWeight(dgv, "Amount", 85);
            SetColFillWeight(dgv, "BalanceBefore", 90);
            SetColFillWeight(dgv, "BalanceAfter", 90);
            SetColFillWeight(dgv, "RefType", 75);
            SetColFillWeight(dgv, "Remark", 150);
            SetColFillWeight(dgv, "OperatorName", 90);
        }

        private void SetColFillWeight(DataGridView dgv, string col, float weight)
        {
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].MinimumWidth = 45;
            dgv.Columns[col].FillWeight = weight;
        }

        private void AlignLeft(DataGridView dgv, string col)
        {
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        }

        private void AlignCenter(DataGridView dgv, string col)
        {
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        private void FormatMoney(DataGridView dgv, string col)
        {
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.Columns[col].DefaultCellStyle.Format = "0.00";
        }

        private void FormatDate(DataGridView dgv, string col)
        {
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // The format applies only when the cell value is a DateTime.
            dgv.Columns[col].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
        }

        private bool HasAnyData()
        {
            return (_dtRecharge != null && _dtRecharge.Rows.Count > 0) ||
                   (_dtConsume != null && _dtConsume.Rows.Count > 0);
        }

        /// <summary>
        /// Refuses to export when neither table has rows. Otherwise it asks for a path, with a
        /// default name of title plus current timestamp, and writes the workbook. Any exception is
        /// shown in a message box.
        /// </summary>
        private void ExportExcel()
        {
            try
            {
                if (!HasAnyData())
                {
                    MessageBox.Show(Lang.TMulti("BalanceStats.Msg.NoData", "没有可导出的数据。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                    sfd.FileName = Lang.TMulti("BalanceStats.Title", "储值统计") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xls";

                    if (sfd.ShowDialog(this) != DialogResult.OK)
                        return;

                    WriteExcelXml2003(sfd.FileName);

                    MessageBox.Show(Lang.TMulti("BalanceStats.Msg.ExportOk", "导出成功。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("BalanceStats.Msg.ExportFail", "导出失败：\n") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the whole XML Spreadsheet 2003 document in memory and writes it as UTF-8. The
        /// mso-application instruction lets Excel open the .xls file as a spreadsheet. Cells refer
        /// to the four styles by their ss:ID.
        /// </summary>
        private void WriteExcelXml2003(string filePath)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\"?>\r\n");
            sb.Append("<?mso-application progid=\"Excel.Sheet\"?>\r\n");
            sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"\r\n");
            sb.Append(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"\r\n");
            sb.Append(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"\r\n");
            sb.Append(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\r\n");

            sb.Append("<Styles>\r\n");
            sb.Append("<Style ss:ID=\"Header\"><Font ss:Bold=\"1\"/><Interior ss:Color=\"#F5F6F8\" ss:Pattern=\"Solid\"/><Alignment ss:Horizontal=\"Center\"/></Style>\r\n");
            sb.Append("<Style ss:ID=\"Title\"><Font ss:Bold=\"1\" ss:Size=\"14\"/><Alignment ss:Horizontal=\"Left\"/></Style>\r\n");
            sb.Append("<Style ss:ID=\"Money\"><NumberFormat ss:Format=\"0.00\"/><Alignment ss:Horizontal=\"Right\"/></Style>\r\n");
            // The backslashes in this Excel number format mark the dash and the space as literal
            // characters.
            sb.Append("<Style ss:ID=\"Date\"><NumberFormat ss:Format=\"yyyy\\-mm\\-dd\\ hh:mm\"/><Alignment ss:Horizontal=\"Center\"/></Style>\r\n");
            sb.Append("</Styles>\r\n");

            AppendWorksheet(sb, Lang.TMulti("BalanceStats.Left.Title", "充值记录"), _dtRecharge);
            AppendWorksheet(sb, Lang.TMulti("BalanceStats.Right.Title", "消费记录"), _dtConsume);

            sb.Append("</Workbook>");

            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes one sheet in this order: a title row, a row describing the current filters, a
        /// header row and then one row per data row. A null table becomes an empty one, giving a
        /// sheet with only the title and filter rows.
        /// </summary>
        private void AppendWorksheet(StringBuilder sb, string sheetName, DataTable dt)
        {
            if (dt == null) dt = new DataTable();

            string safeSheetName = EscapeXml(sheetName);
            sb.Append("<Worksheet ss:Name=\"" + safeSheetName + "\">\r\n");
            sb.Append("<Table>\r\n");

            // MergeAcross counts the extra columns to span. With 8 columns the title spans columns
            // 1 to 8 with MergeAcross=7. The minimum of 1 keeps the value from going negative for
            // a table without columns.
            int colCount = Math.Max(1, dt.Columns.Count);

            sb.Append("<Row>\r\n");
            sb.Append("<Cell ss:MergeAcross=\"" + (colCount - 1).ToString() + "\" ss:StyleID=\"Title\"><Data ss:Type=\"String\">" + EscapeXml(sheetName) + "</Data></Cell>\r\n");
            sb.Append("</Row>\r\n");

            sb.Append("<Row>\r\n");
            sb.Append("<Cell ss:MergeAcross=\"" + (colCount - 1).ToString() + "\"><Data ss:Type=\"String\">" + EscapeXml(BuildFilterText()) + "</Data></Cell>\r\n");
            sb.Append("</Row>\r\n");

            sb.Append("<Row>\r\n");
            foreach (DataColumn col in dt.Columns)
            {
                sb.Append("<Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">" + EscapeXml(GetColumnCaption(col.ColumnName)) + "</Data></Cell>\r\n");
            }
            sb.Append("</Row>\r\n");

            foreach (DataRow dr in dt.Rows)
            {
                sb.Append("<Row>\r\n");
                foreach (DataColumn col in dt.Columns)
                {
                    object val = dr[col];
                    AppendExcelCell(sb, col.ColumnName, val);
                }
                sb.Append("</Row>\r\n");
            }

            sb.Append("</Table>\r\n");
            sb.Append("</Worksheet>\r\n");
        }

        /// <summary>
        /// Checks run in this order: null becomes an empty string cell; CreateTime becomes a
        /// DateTime cell if it parses; money columns become numbers with two decimals; other int,
        /// long, decimal, double or float values become numbers. Everything else becomes an escaped
        /// string.
        /// </summary>
        private void AppendExcelCell(StringBuilder sb, string colName, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                sb.Append("<Cell><Data ss:Type=\"String\"></Data></Cell>\r\n");
                return;
            }

            if (string.Equals(colName, "CreateTime", StringComparison.OrdinalIgnoreCase))
            {
                DateTime dt;
                // The value goes to a string and back to a date using the current culture both
                // ways. If parsing fails, the value falls through to the later checks and is
                // written as text. Excel requires the ISO "yyyy-MM-ddTHH:mm:ss" form used below.
                if (DateTime.TryParse(Convert.ToString(value), out dt))
                {
                    sb.Append("<Cell ss:StyleID=\"Date\"><Data ss:Type=\"DateTime\">" + dt.ToString("yyyy-MM-ddTHH:mm:ss") + "</Data></Cell>\r\n");
                    return;
                }
            }

            if (IsMoneyColumn(colName))
            {
                decimal d = ToDecimal(value);
                // The invariant culture always writes a dot as the decimal separator, so 1234.5 is
                // written as "1234.50".
                sb.Append("<Cell ss:StyleID=\"Money\"><Data ss:Type=\"Number\">" + d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "</Data></Cell>\r\n");
                return;
            }

            if (value is int || value is long || value is decimal || value is double || value is float)
            {
                sb.Append("<Cell><Data ss:Type=\"Number\">" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "</Data></Cell>\r\n");
                return;
            }

            sb.Append("<Cell><Data ss:Type=\"String\">" + EscapeXml(Convert.ToString(value)) + "</Data></Cell>\r\n");
        }

        private bool IsMoneyColumn(string colName)
        {
            return string.Equals(colName, "Amount", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(colName, "BalanceBefore", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(colName, "BalanceAfter", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same keys as SetGridHeaders, so the sheet headers match the grid headers.
        /// Unknown columns keep their raw name.
        /// </summary>
        private string GetColumnCaption(string colName)
        {
            if (colName == "CreateTime") return Lang.TMulti("BalanceStats.Col.CreateTime", "时间");
            if (colName == "ClientName") return Lang.TMulti("BalanceStats.Col.ClientName", "客户名称");
            if (colName == "Amount") return Lang.TMulti("BalanceStats.Col.Amount", "金额");
            if (colName == "BalanceBefore") return Lang.TMulti("BalanceStats.Col.BalanceBefore", "变动前");
            if (colName == "BalanceAfter") return Lang.TMulti("BalanceStats.Col.BalanceAfter", "变动后");
            if (colName == "RefType") return Lang.TMulti("BalanceStats.Col.RefType", "类型");
            if (colName == "Remark") return Lang.TMulti("BalanceStats.Col.Remark", "备注");
            if (colName == "OperatorName") return Lang.TMulti("BalanceStats.Col.OperatorName", "操作员");
            return colName;
        }

        /// <summary>
        /// Reads the controls at export time, so the line shows the current filter values, which
        /// may have changed since the last search.
        /// </summary>
        private string BuildFilterText()
        {
            string clientText = cbClient.Text;
            string amountModeText = cbAmountMode.Text;
            string amountText = txtAmount.Text.Trim();

            return Lang.TMulti("BalanceStats.Label.From", "起始日期") + ": " + dtFrom.Value.ToString("yyyy-MM-dd") +
                   "    " + Lang.TMulti("BalanceStats.Label.To", "结束") + ": " + dtTo.Value.ToString("yyyy-MM-dd") +
                   "    " + Lang.TMulti("BalanceStats.Label.Client", "客户") + ": " + clientText +
                   "    " + Lang.TMulti("BalanceStats.Label.AmountMode", "金额条件") + ": " + amountModeText + " " + amountText;
        }

        /// <summary>
        /// The ampersand is replaced first so that the entities added by the later replacements are
        /// not escaped again. "A&amp;&lt;B" becomes "A&amp;amp;&amp;lt;B", and null becomes an
        /// empty string.
        /// </summary>
        private string EscapeXml(string s)
        {
            if (s == null) return "";
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;");
        }
    }
}
