/*
 * Shows per-day sales totals for a chosen date range in a grid, with a totals bar, an Excel export
 * and two print actions. The constructor builds the controls, sets the range to the current month
 * and queries once; the search button reruns the query for the picked dates. The query result is
 * kept in _currentData, bound to the grid, relabeled, styled and summed into the bottom label, and
 * the export later writes it out as SpreadsheetML 2003 XML. The print buttons skip that table and
 * pass the picked dates and connection string to ReceiptPrintService. Below the docked filter
 * panel, the grid and summary bar are placed by hand on every resize.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace DraveLio
{
    public class FormDailySummary : Form
    {
        /// <summary>
        /// Used by every query in this form and also passed to the print service; each query opens
        /// and disposes its own connection.
        /// </summary>
        private readonly string _connStr;

        private const int TopAreaHeight = 100; // 筛选区顶部（更紧凑）
        private const int SummaryHeight = 32;  // 汇总栏（更紧凑）

        // ===== UI =====
        private DateTimePicker dtFrom;
        private DateTimePicker dtTo;
        private Button btnSearch;
        private Button btnExport;
        private Button btnPrintTax;
        private Button btnPrintPay;
        private Button btnClose;
        /// <summary>
        /// The grid generates its columns from the query's column aliases, and every method below
        /// looks columns up by those alias names.
        /// </summary>
        private DataGridView dgv;

        // 汇总栏
        private Panel panelSummary;
        private Label lblSummary;

        // 当前查询结果表（用于导出）
        private DataTable _currentData;

        /// <summary>
        /// BuildUI must run before LoadThisMonth, because LoadThisMonth writes the date pickers and
        /// LoadData binds to the grid and summary label, all of which BuildUI creates.
        /// </summary>
        public FormDailySummary(string connStr)
        {
            _connStr = connStr;
            BuildUI();
            // With KeyPreview on, the form sees Escape before the focused child control does, so
            // Form_KeyDown closes the window from anywhere in it.
            KeyPreview = true;
            this.KeyDown += Form_KeyDown;

            // If the logo resource is missing or unreadable, the form keeps its default icon,
            // because every exception here is swallowed.
            try { Icon = new Icon(new System.IO.MemoryStream(Properties.Resources.logo)); } catch { }

            LoadThisMonth();
        }

        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void BuildUI()
        {
            Text = Lang.TMulti("DailySummary.Title", "按日汇总");
            WindowState = FormWindowState.Maximized;
            // Child controls that don't set their own font inherit this one; the grid headers and
            // summary label set their own bold fonts.
            Font = new Font("Microsoft YaHei", 10);

            // ===== 顶部筛选区 =====
            Panel panelFilter = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = Color.FromArgb(240, 243, 247)
            };
            // This is the only docked control. The grid starts at y = TopAreaHeight, which equals
            // this panel's height, so changing one without the other leaves a gap or an overlap.
            Controls.Add(panelFilter);

            int leftStart = 15;
            int y1 = 25;

            Label lblFrom = new Label
            {
                Text = Lang.TMulti("DailySummary.Label.From", "起始日期"),
                AutoSize = true,
                Location = new Point(leftStart, y1 + 4)
            };
            panelFilter.Controls.Add(lblFrom);

            dtFrom = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(leftStart + 70, y1),
                Width = 110
            };
            panelFilter.Controls.Add(dtFrom);

            // With leftStart 15, dtFrom spans x 85 to 195, so the "to" label sits at 215 and dtTo
            // at 215 + 45 = 260.
            int afterFromX = dtFrom.Right + 20;

            Label lblTo = new Label
            {
                Text = Lang.TMulti("DailySummary.Label.To", "结束"),
                AutoSize = true,
                Location = new Point(afterFromX, y1 + 4)
            };
            panelFilter.Controls.Add(lblTo);

            dtTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Location = new Point(afterFromX + 45, y1),
                Width = 110
            };
            panelFilter.Controls.Add(dtTo);

            // ✅ 汇总为“按日汇总（税率）/（支付方式）”
            btnSearch = new Button
            {
                Text = Lang.TMulti("DailySummary.Btn.Search", "查询"),
                Width = 80,
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnExport = new Button
            {
                Text = Lang.TMulti("DailySummary.Btn.Export", "导出Excel"),
                Width = 100,
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnPrintTax = new Button
            {
                Text = Lang.TMulti("DailySummary.Btn.PrintTax", "按日汇总（税率）"),
                Width = 120,
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnPrintPay = new Button
            {
                Text = Lang.TMulti("DailySummary.Btn.PrintPay", "按日汇总（支付方式）"),
                Width = 150,
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnClose = new Button
            {
                Text = Lang.TMulti("DailySummary.Btn.Close", "关闭"),
                Width = 80,
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            panelFilter.Controls.Add(btnSearch);
            panelFilter.Controls.Add(btnExport);
            panelFilter.Controls.Add(btnPrintTax);
            panelFilter.Controls.Add(btnPrintPay);
            panelFilter.Controls.Add(btnClose);

            // Buttons are placed right to left from the panel's right edge with 10 px gaps, each
            // relative to the one on its right. With a panel width of 1000, Close sits at 910,
            // PrintPay at 750, PrintTax at 620, Export at 510 and Search at 420. Positions are set
            // only when the panel resizes, so adding or widening a button means extending this
            // chain.
            panelFilter.Resize += (s, e) =>
            {
                btnClose.Location = new Point(panelFilter.Width - 90, y1);
                btnPrintPay.Location = new Point(btnClose.Left - 10 - btnPrintPay.Width, y1);
                btnPrintTax.Location = new Point(btnPrintPay.Left - 10 - btnPrintTax.Width, y1);
                btnExport.Location = new Point(btnPrintTax.Left - 10 - btnExport.Width, y1);
                btnSearch.Location = new Point(btnExport.Left - 10 - btnSearch.Width, y1);
            };

            // The search handler reads the pickers afresh on each click.
            btnSearch.Click += (s, e) => LoadData();
            btnExport.Click += (s, e) => ExportExcel();
            btnPrintTax.Click += (s, e) => PrintSummaryTax();
            btnPrintPay.Click += (s, e) => PrintSummaryPay();
            btnClose.Click += (s, e) => Close();

            // ===== DataGridView =====
            dgv = new DataGridView
            {
                Dock = DockStyle.None,
                Location = new Point(0, TopAreaHeight),
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,

                // ✅双保险：代码时机变化/主题变化时仍铺满
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                RowTemplate = { Height = 28 }
            };

            // ✅重点：强制所有列铺满 DataGridView，禁止横向滚动条，用户无法拖动列宽
            void FillGridColumns()
            {
                // On every call, Fill mode and vertical-only scroll bars are applied again, and
                // every column gets FillWeight 1 and MinimumWidth 50, so columns share the width
                // equally unless the 50 px floor takes over. Widths or weights set elsewhere last
                // only until the next of the events below. Exceptions are swallowed because this
                // runs inside grid events.
                try
                {
                    dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                    dgv.AllowUserToResizeColumns = false;
                    dgv.ScrollBars = ScrollBars.Vertical;   // 水平禁止，垂直需要

                    if (dgv.Columns != null && dgv.Columns.Count > 0)
                    {
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                            col.FillWeight = 1;
                            col.MinimumWidth = 50;
                        }
                    }
                }
                catch { }
            }

            // ✅强制在数据绑定完成/尺寸变化/布局完成后重新铺满 + 禁止拖动列宽
            dgv.DataBindingComplete += (s, e) => FillGridColumns();
            // These fire on binding, on each size change and on each layout pass, so
            // FillGridColumns runs many times per load.
            dgv.SizeChanged += (s, e) => FillGridColumns();
            dgv.Layout += (s, e) => FillGridColumns();

            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            // Header height is tied to SummaryHeight: 32 + 6 = 38 px.
            dgv.ColumnHeadersHeight = SummaryHeight + 6;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            Controls.Add(dgv);

            // ===== 底部汇总栏 =====
            panelSummary = new Panel
            {
                Dock = DockStyle.None,
                Height = SummaryHeight,
                BackColor = Color.FromArgb(250, 250, 250)
            };

            lblSummary = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 15, 0),
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold)
            };

            panelSummary.Controls.Add(lblSummary);
            Controls.Add(panelSummary);

            // Called once here so the grid and bar are positioned before the first Resize; after
            // that, the form's Resize handler keeps them fitted.
            AdjustLayout();
            Resize += (s, e) => AdjustLayout();
        }

        private void AdjustLayout()
        {
            int sw = ClientSize.Width;
            int sh = ClientSize.Height;

            dgv.Location = new Point(0, TopAreaHeight);
            // The grid takes all the height between the filter panel and the summary bar. With a
            // client height of 700, it is 700 − 100 − 32 = 568 px tall and the bar starts at y =
            // 668.
            dgv.Size = new Size(sw, sh - TopAreaHeight - SummaryHeight);

            panelSummary.Location = new Point(0, sh - SummaryHeight);
            panelSummary.Size = new Size(sw, SummaryHeight);
        }

        // ✅税制模式读取（VERIFACTU / TICKETBAI）
        private void GetFiscalMode(out bool verifactuEnabled, out bool ticketBaiEnabled)
        {
            // Both flags start false and stay false if ShopInfo has no rows or the query throws,
            // since the catch swallows every exception.
            verifactuEnabled = false;
            ticketBaiEnabled = false;

            try
            {
                // Only the row with the lowest ShopID is read. NULL flags read as 0, and a flag
                // counts as enabled only when it equals exactly 1.
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(VerifactuEnabled,0), ISNULL(TicketBAIEnabled,0) FROM ShopInfo ORDER BY ShopID", conn))
                {
                    conn.Open();
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            verifactuEnabled = Convert.ToInt32(rd.GetValue(0)) == 1;
                            ticketBaiEnabled = Convert.ToInt32(rd.GetValue(1)) == 1;
                        }
                    }
                }
            }
            catch { }
        }

        private void LoadThisMonth()
        {
            DateTime today = DateTime.Today;
            // The range runs from the first of the current month to today, and both ends are
            // inclusive once LoadData adds a day to the end date.
            dtFrom.Value = new DateTime(today.Year, today.Month, 1);
            dtTo.Value = today;
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    DateTime d1 = dtFrom.Value.Date;
                    // The end date plus one day is an exclusive upper bound, so sales at any time
                    // on the end day are included; a range from the 5th to the 5th queries [5th
                    // 00:00, 6th 00:00).
                    DateTime d2 = dtTo.Value.Date.AddDays(1);

                    // The query first filters headers to the range (H), then collapses payments
                    // (P) and REQ detail lines (R) to one row per sale before joining. Each sale
                    // therefore joins to at most one P row and one R row, so header sums are not
                    // multiplied by the number of payments or lines, and COUNT(1) counts sales.
                    // Payment amounts are net of change; method IDs 1, 2, 4 and 3 feed Cash, Card,
                    // Vip and Other, and no other ID is counted in those four. The LEFT JOINs keep
                    // sales without payments or details, counting them as zero.
                    string sql = @"
;WITH H AS (
    SELECT
        SalesID,
        CONVERT(date, SalesDateTime) AS SalesDate,
        ISNULL(Subtotal,0) AS Subtotal,
        ISNULL(DiscountAmount,0) AS DiscountAmount,
        ISNULL(TaxTotal,0) AS TaxTotal,
        ISNULL(GrandTotal,0) AS GrandTotal
    FROM SalesHeader
    WHERE SalesDateTime >= @d1 AND SalesDateTime < @d2
),
P AS (
    SELECT
        SalesID,
        SUM(CASE WHEN PayMethodID=1 THEN (Amount - ISNULL([Change],0)) ELSE 0 END) AS Cash,
        SUM(CASE WHEN PayMethodID=2 THEN (Amount - ISNULL([Change],0)) ELSE 0 END) AS Card,
        SUM(CASE WHEN PayMethodID=4 THEN (Amount - ISNULL([Change],0)) ELSE 0 END) AS Vip,
        SUM(CASE WHEN PayMethodID=3 THEN (Amount - ISNULL([Change],0)) ELSE 0 END) AS Other
    FROM SalesPayment
    WHERE SalesID IN (SELECT SalesID FROM H)
    GROUP BY SalesID
),
R AS (
    SELECT
        SalesID,
        SUM(ISNULL(LineaReq,0)) AS Req
    FROM SalesDetail
    WHERE SalesID IN (SELECT SalesID FROM H)
    GROUP BY SalesID
)
SELECT
    H.SalesDate                              AS SalesDate,
    COUNT(1)                                 AS BillCount,
    ISNULL(SUM(H.DiscountAmount),0)          AS TotalDiscount,
    ISNULL(SUM(H.Subtotal),0)                AS TotalNet,
    ISNULL(SUM(H.TaxTotal),0)                AS TotalTax,
    ISNULL(SUM(ISNULL(R.Req,0)),0)           AS TotalReq,
    ISNULL(SUM(H.GrandTotal),0)              AS TotalGross,
    ISNULL(SUM(ISNULL(P.Cash,0)),0)          AS Cash,
    ISNULL(SUM(ISNULL(P.Card,0)),0)          AS Card,
    ISNULL(SUM(ISNULL(P.Vip,0)),0)           AS Vip,
    ISNULL(SUM(ISNULL(P.Other,0)),0)         AS Other
FROM H
LEFT JOIN P ON H.SalesID = P.SalesID
LEFT JOIN R ON H.SalesID = R.SalesID
GROUP BY H.SalesDate
ORDER BY H.SalesDate;";

                    // Dates go in as parameters rather than SQL text; AddWithValue types them from
                    // the DateTime values.
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@d1", d1);
                    cmd.Parameters.AddWithValue("@d2", d2);

                    DataTable dt = new DataTable();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }

                    // _currentData is replaced only after a successful fill, so a failed query
                    // leaves the previous result for export. Headers and styles must come after
                    // the DataSource assignment, because the grid builds its columns on binding.
                    _currentData = dt;
                    dgv.DataSource = _currentData;

                    SetGridHeaders();
                    ApplyGridStyles();

                    CalcSummary(_currentData);
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection through the summary, is shown with the
                // exception message and is not rethrown.
                MessageBox.Show(Lang.TMulti("DailySummary.Msg.LoadFail", "加载按日汇总失败\n") + ex.Message,
                    Lang.TMulti("DailySummary.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SetGridHeaders()
        {
            // Each Contains check guards against a missing column, so if an SQL alias is renamed,
            // that column keeps its raw name instead of throwing.
            if (dgv.Columns.Contains("SalesDate")) dgv.Columns["SalesDate"].HeaderText = Lang.TMulti("DailySummary.Col.SalesDate", "日期");
            if (dgv.Columns.Contains("BillCount")) dgv.Columns["BillCount"].HeaderText = Lang.TMulti("DailySummary.Col.BillCount", "单数");
            if (dgv.Columns.Contains("TotalDiscount")) dgv.Columns["TotalDiscount"].HeaderText = Lang.TMulti("DailySummary.Col.TotalDiscount", "折扣合计");

            // ✅语义修正：未税/税额/REQ/含税
            if (dgv.Columns.Contains("TotalNet")) dgv.Columns["TotalNet"].HeaderText = Lang.TMulti("DailySummary.Col.TotalNet", "未税小计");
            if (dgv.Columns.Contains("TotalTax")) dgv.Columns["TotalTax"].HeaderText = Lang.TMulti("DailySummary.Col.TotalTax", "税额合计");
            if (dgv.Columns.Contains("TotalReq")) dgv.Columns["TotalReq"].HeaderText = Lang.TMulti("DailySummary.Col.TotalReq", "REQ合计");
            if (dgv.Columns.Contains("TotalGross")) dgv.Columns["TotalGross"].HeaderText = Lang.TMulti("DailySummary.Col.TotalGross", "总计");

            if (dgv.Columns.Contains("Cash")) dgv.Columns["Cash"].HeaderText = Lang.TMulti("DailySummary.Col.Cash", "现金");
            if (dgv.Columns.Contains("Card")) dgv.Columns["Card"].HeaderText = Lang.TMulti("DailySummary.Col.Card", "刷卡");
            if (dgv.Columns.Contains("Vip")) dgv.Columns["Vip"].HeaderText = Lang.TMulti("DailySummary.Col.Vip", "VIP");
            if (dgv.Columns.Contains("Other")) dgv.Columns["Other"].HeaderText = Lang.TMulti("DailySummary.Col.Other", "其他");
        }

        private void ApplyGridStyles()
        {
            try
            {
                // Header visual styles must be off for the header back and fore colors below to
                // take effect.
                dgv.EnableHeadersVisualStyles = false;
                dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
                dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(50, 50, 50);

                dgv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dgv.DefaultCellStyle.Format = ""; // 默认不格式化，列级设置更精准

                if (dgv.Columns.Contains("SalesDate"))
                {
                    dgv.Columns["SalesDate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    // Dates show as yyyy-MM-dd and BillCount as a whole number; the FillWeights of
                    // 12 and 8 only matter while the grid is in Fill mode.
                    dgv.Columns["SalesDate"].DefaultCellStyle.Format = "yyyy-MM-dd";
                    dgv.Columns["SalesDate"].FillWeight = 12;   // ✅日期列窄一点
                }
                if (dgv.Columns.Contains("BillCount"))
                {
                    dgv.Columns["BillCount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    dgv.Columns["BillCount"].DefaultCellStyle.Format = "0";
                    dgv.Columns["BillCount"].FillWeight = 8;    // ✅单数列最窄（少几位数字）
                }

                // Every money column shows two decimals, e.g. 1234.5 displays as 1234.50.
                string[] moneyCols = { "TotalDiscount", "TotalNet", "TotalTax", "TotalReq", "TotalGross", "Cash", "Card", "Vip", "Other" };
                foreach (string c in moneyCols)
                {
                    if (dgv.Columns.Contains(c))
                    {
                        dgv.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        dgv.Columns[c].DefaultCellStyle.Format = "0.00";
                    }
                }

                SetGridColumnWidths();
            }
            catch { }
        }

        private void SetGridColumnWidths()
        {
            // Switches the grid to fixed widths with both scroll bars. The BuildUI event handlers
            // set Fill mode and vertical-only scrolling again the next time they run.
            try
            {
                // 固定列宽模式
                dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                dgv.AllowUserToResizeColumns = false;
                dgv.ScrollBars = ScrollBars.Both;

                // 固定各列宽度
                if (dgv.Columns.Contains("SalesDate"))
                {
                    dgv.Columns["SalesDate"].Width = 90;
                    dgv.Columns["SalesDate"].MinimumWidth = 90;
                }
                if (dgv.Columns.Contains("BillCount"))
                {
                    dgv.Columns["BillCount"].Width = 55;
                    dgv.Columns["BillCount"].MinimumWidth = 55;
                }
                SetColW("TotalDiscount", 80);
                SetColW("TotalNet",      90);
                SetColW("TotalTax",      80);
                SetColW("TotalReq",      75);
                SetColW("TotalGross",    90);
                SetColW("Cash",          80);
                SetColW("Card",          80);
                SetColW("Vip",           80);
                SetColW("Other",         80);
            }
            catch { }
        }

        private void SetColW(string colName, int w)
        {
            // A missing column is skipped silently. Width and MinimumWidth are both set to w, so
            // the column can't be made narrower than w.
            if (!dgv.Columns.Contains(colName)) return;
            dgv.Columns[colName].Width = w;
            dgv.Columns[colName].MinimumWidth = w;
        }

        private void CalcSummary(DataTable dt)
        {
            // The bar totals are summed here from the bound daily rows rather than queried, so
            // they always match the grid's table. Null cells and absent columns are skipped, and
            // an empty table shows all zeros. The bill count is the sum of the daily counts, e.g.
            // 12 + 9 gives 21.
            int totalCount = 0;

            decimal sumDiscount = 0m;
            decimal sumNet = 0m;
            decimal sumTax = 0m;
            decimal sumReq = 0m;
            decimal sumGross = 0m;

            decimal sumCash = 0m;
            decimal sumCard = 0m;
            decimal sumVip = 0m;
            decimal sumOther = 0m;

            foreach (DataRow r in dt.Rows)
            {
                if (dt.Columns.Contains("BillCount") && r["BillCount"] != DBNull.Value)
                    totalCount += Convert.ToInt32(r["BillCount"]);

                if (dt.Columns.Contains("TotalDiscount") && r["TotalDiscount"] != DBNull.Value)
                    sumDiscount += Convert.ToDecimal(r["TotalDiscount"]);

                if (dt.Columns.Contains("TotalNet") && r["TotalNet"] != DBNull.Value)
                    sumNet += Convert.ToDecimal(r["TotalNet"]);

                if (dt.Columns.Contains("TotalTax") && r["TotalTax"] != DBNull.Value)
                    sumTax += Convert.ToDecimal(r["TotalTax"]);

                if (dt.Columns.Contains("TotalReq") && r["TotalReq"] != DBNull.Value)
                    sumReq += Convert.ToDecimal(r["TotalReq"]);

                if (dt.Columns.Contains("TotalGross") && r["TotalGross"] != DBNull.Value)
                    sumGross += Convert.ToDecimal(r["TotalGross"]);

                if (dt.Columns.Contains("Cash") && r["Cash"] != DBNull.Value) sumCash += Convert.ToDecimal(r["Cash"]);
                if (dt.Columns.Contains("Card") && r["Card"] != DBNull.Value) sumCard += Convert.ToDecimal(r["Card"]);
                if (dt.Columns.Contains("Vip")  && r["Vip"]  != DBNull.Value) sumVip  += Convert.ToDecimal(r["Vip"]);
                if (dt.Columns.Contains("Other") && r["Other"] != DBNull.Value) sumOther += Convert.ToDecimal(r["Other"]);
            }

            // A translated format must keep placeholders {0} to {9} with these meanings; an index
            // above {9} makes string.Format throw.
            lblSummary.Text = string.Format(
                Lang.TMulti("DailySummary.Summary.Format", "合计：单数 {0}    折扣 {1:0.00}    未税 {2:0.00}    税额 {3:0.00}    REQ {4:0.00}    含税 {5:0.00}    现金 {6:0.00}    刷卡 {7:0.00}    VIP {8:0.00}    其他 {9:0.00}"),
                totalCount, sumDiscount, sumNet, sumTax, sumReq, sumGross, sumCash, sumCard, sumVip, sumOther);
        }

        // ============= Excel 导出 =============
        private void ExportExcel()
        {
            try
            {
                // Export uses the table from the last search, not a fresh query; an empty or
                // absent result only shows a notice.
                if (_currentData == null || _currentData.Rows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("DailySummary.Msg.NoDataExport", "没有数据可导出。"), Lang.TMulti("DailySummary.Title.Tip", "提示"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                    // The file name comes from the pickers' current values, while the rows come
                    // from the last search.
                    sfd.FileName = $"DailySummary_{dtFrom.Value:yyyyMMdd}_{dtTo.Value:yyyyMMdd}.xls";

                    // Cancelling the dialog returns without writing anything or showing a message.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    WriteExcelXml2003(_currentData, sfd.FileName);

                    MessageBox.Show(Lang.TMulti("DailySummary.Msg.ExportOk", "导出成功！"), Lang.TMulti("DailySummary.Title.Success", "成功"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("DailySummary.Msg.ExportFail", "导出失败：\n") + ex.Message,
                    Lang.TMulti("DailySummary.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void WriteExcelXml2003(DataTable dt, string filePath)
        {
            // The whole workbook is built as one string of SpreadsheetML 2003 XML, which Excel
            // opens as a sheet: one header row, then one row per table row, with columns in table
            // order.
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\"?>");
            sb.Append("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" ");
            sb.Append("xmlns:o=\"urn:schemas-microsoft-com:office:office\" ");
            sb.Append("xmlns:x=\"urn:schemas-microsoft-com:office:excel\" ");
            sb.Append("xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" ");
            sb.Append("xmlns:html=\"http://www.w3.org/TR/REC-html40\">");

            sb.Append("<Styles>");
            sb.Append("<Style ss:ID=\"sHeader\"><Font ss:Bold=\"1\"/><Alignment ss:Horizontal=\"Center\"/></Style>");
            sb.Append("<Style ss:ID=\"sDate\"><NumberFormat ss:Format=\"yyyy-mm-dd\"/></Style>");
            sb.Append("<Style ss:ID=\"sMoney\"><NumberFormat ss:Format=\"0.00\"/></Style>");
            sb.Append("<Style ss:ID=\"sInt\"><NumberFormat ss:Format=\"0\"/></Style>");
            sb.Append("</Styles>");

            sb.Append("<Worksheet ss:Name=\"DailySummary\"><Table>");

            sb.Append("<Row>");
            foreach (DataColumn col in dt.Columns)
            {
                // Header text comes from GetHeaderText rather than from the grid, so export labels
                // can differ from the grid headers.
                string header = GetHeaderText(col.ColumnName);
                sb.Append("<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">" + EscapeXml(header) + "</Data></Cell>");
            }
            sb.Append("</Row>");

            foreach (DataRow row in dt.Rows)
            {
                sb.Append("<Row>");
                foreach (DataColumn col in dt.Columns)
                {
                    object val = row[col];
                    // Null cells become empty string cells, so every row keeps the same column
                    // count and positions.
                    if (val == DBNull.Value || val == null)
                    {
                        sb.Append("<Cell><Data ss:Type=\"String\"></Data></Cell>");
                        continue;
                    }

                    string colName = col.ColumnName;

                    if (colName == "SalesDate")
                    {
                        DateTime dtv = Convert.ToDateTime(val);
                        // SpreadsheetML DateTime data uses this ISO-style layout, and the sDate
                        // style shows only the date part.
                        sb.Append("<Cell ss:StyleID=\"sDate\"><Data ss:Type=\"DateTime\">" + dtv.ToString("yyyy-MM-ddTHH:mm:ss") + "</Data></Cell>");
                        continue;
                    }

                    if (colName == "BillCount")
                    {
                        sb.Append("<Cell ss:StyleID=\"sInt\"><Data ss:Type=\"Number\">" + Convert.ToInt32(val).ToString(CultureInfo.InvariantCulture) + "</Data></Cell>");
                        continue;
                    }

                    // Other values are parsed as decimal, first in the invariant culture and then
                    // in the current one, and written back in invariant form, so the XML always
                    // uses '.' as the decimal separator. For example, 12.30 is written as 12.30
                    // and shown with two decimals by sMoney. Values that parse in neither culture
                    // are written as escaped text.
                    if (decimal.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dec) ||
                        decimal.TryParse(Convert.ToString(val), NumberStyles.Any, CultureInfo.CurrentCulture, out dec))
                    {
                        sb.Append("<Cell ss:StyleID=\"sMoney\"><Data ss:Type=\"Number\">" + dec.ToString(CultureInfo.InvariantCulture) + "</Data></Cell>");
                        continue;
                    }

                    sb.Append("<Cell><Data ss:Type=\"String\">" + EscapeXml(Convert.ToString(val)) + "</Data></Cell>");
                }
                sb.Append("</Row>");
            }

            sb.Append("</Table></Worksheet></Workbook>");

            // Encoding.UTF8 writes a byte-order mark, which agrees with the XML declaration's
            // UTF-8 default; WriteAllText replaces any existing file.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        private string GetHeaderText(string col)
        {
            // Uses the same keys as SetGridHeaders except for TotalGross, which has its own key
            // and fallback for the export. Unknown columns keep their own name.
            switch (col)
            {
                case "SalesDate": return Lang.TMulti("DailySummary.Col.SalesDate", "日期");
                case "BillCount": return Lang.TMulti("DailySummary.Col.BillCount", "单数");
                case "TotalDiscount": return Lang.TMulti("DailySummary.Col.TotalDiscount", "折扣合计");
                case "TotalNet": return Lang.TMulti("DailySummary.Col.TotalNet", "未税小计");
                case "TotalTax": return Lang.TMulti("DailySummary.Col.TotalTax", "税额合计");
                case "TotalReq": return Lang.TMulti("DailySummary.Col.TotalReq", "REQ合计");
                case "TotalGross": return Lang.TMulti("DailySummary.Col.TotalGrossExcel", "含税合计");
                case "Cash": return Lang.TMulti("DailySummary.Col.Cash", "现金");
                case "Card": return Lang.TMulti("DailySummary.Col.Card", "刷卡");
                case "Vip": return Lang.TMulti("DailySummary.Col.Vip", "VIP");
                case "Other": return Lang.TMulti("DailySummary.Col.Other", "其他");
                default: return col;
            }
        }

        private string EscapeXml(string s)
        {
            // Null or empty input gives an empty string. Quotes and apostrophes are escaped too,
            // so the result is valid in attribute values as well as in element text.
            if (string.IsNullOrEmpty(s)) return "";
            // '&' must be replaced first. Otherwise the '&' inside the entities added by the later
            // replacements would be escaped again, turning "&lt;" into "&amp;lt;".
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;");
        }

        // =========================
        // ✅按日汇总打印：调用服务层
        // =========================
        private void PrintSummaryTax()
        {
            try
            {
                // Passes date-only picker values and the connection string to the service, which
                // reads the data itself. The grid's table is not used, so the printout follows the
                // pickers even if no search has been run for them.
                ReceiptPrintService.PrintDailySummaryTaxCompact(_connStr, dtFrom.Value.Date, dtTo.Value.Date);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("DailySummary.Msg.PrintFail", "打印失败：\n") + ex.Message,
                    Lang.TMulti("DailySummary.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PrintSummaryPay()
        {
            try
            {
                // Same flow as PrintSummaryTax; only the service method called is different.
                ReceiptPrintService.PrintDailySummaryPayCompact(_connStr, dtFrom.Value.Date, dtTo.Value.Date);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("DailySummary.Msg.PrintFail", "打印失败：\n") + ex.Message,
                    Lang.TMulti("DailySummary.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
