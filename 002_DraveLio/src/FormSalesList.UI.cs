/*
 * Shows a date-filtered list of sales with net payment totals per method and fiscal columns, plus
 * the buttons and row menu that act on them. The constructor fixes the shop's fiscal mode once,
 * then builds the filter panel, the grid, the summary bar and the context menu, all of which read
 * that mode. LoadData runs on form Load and on the query button. It builds one SQL query, fills a
 * DataTable, shortens the JSON previews and binds the grid, then calls SetupGridColumns,
 * CalcSummary and RefreshFiscalRetryButton in that order. QR images made for the grid are cached
 * per text and disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    // =========================
    // FormSalesList - 构造、界面与加载
    //  - 销售界面 F8 通过反射打开：(connStr, userId, fullName, role)
    // =========================
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Each load opens its own SqlConnection from this string.
        /// </summary>
        private readonly string _connStr;
        private readonly string _fullName;
        /// <summary>
        /// Set once in the constructor. 0 means no fiscal system; positive values are compared with
        /// FiscalMode members, and IsFiscalEnabled, IsTicketBaiMode and IsNoVeriFactuMode all
        /// derive from it.
        /// </summary>
        private readonly int _shopFiscalMode;

        /// <summary>
        /// The two button rows sit at y 10 and y 56 with height 32, so the second row ends at 88,
        /// inside these 100 pixels.
        /// </summary>
        private const int TopAreaHeight = 100;
        // 汇总栏高度；明细预览的分隔线也用这个宽度
        private const int SummaryHeight = 32;
        /// <summary>
        /// Name of the unbound image column added in BuildUI. It is not a query column, so it stays
        /// in the grid when the DataSource is replaced, and SetupGridColumns finds it after every
        /// load.
        /// </summary>
        private const string InvoiceQrColName = "InvoiceQR";
        /// <summary>
        /// Matches the query's Remark alias, and is one of the two columns SetupGridColumns leaves
        /// editable.
        /// </summary>
        private const string RemarkColName = "Remark";

        /// <summary>
        /// True from the start of LoadData until its finally block, including while the grid is
        /// rebound.
        /// </summary>
        private bool _isLoadingData;
        private readonly Dictionary<string, Image> _qrCache = new Dictionary<string, Image>();

        // ===== UI =====
        private DateTimePicker dtFrom;
        /// <summary>
        /// dtFrom and dtTo are read on every load, and only their date part is used, as a half-open
        /// day range.
        /// </summary>
        private DateTimePicker dtTo;
        private CheckBox chkOnlyFull;
        private Button btnSearch;
        private Button btnReprint;
        private Button btnGift;
        private Button btnExportPdf;
        private Button btnExportExcel;
        private Button btnPrintFlow;
        private Button btnPrintDaily;
        private Button btnOpenDrawer;
        private Button btnRetryFiscal;
        private Button btnExportFiscalXml;
        private Button btnClose;
        private DataGridView dgv;
        private Label lblSummary;
        private ProgressBar _loadingBar;
        private Label _loadingLabel;

        // ===== 行右键菜单 =====
        private ContextMenuStrip rowMenu;
        private ToolStripMenuItem miReprint;
        private ToolStripMenuItem miGift;
        private ToolStripMenuItem miSendEmail;
        private ToolStripMenuItem miWholeReturn;
        private ToolStripMenuItem miWholeDuplicate;
        private ToolStripMenuItem miChangeClient;
        /// <summary>
        /// This separator opens the fiscal group of the row menu; unlike the first separator, it is
        /// kept in a field.
        /// </summary>
        private ToolStripSeparator sepVf;
        private ToolStripMenuItem miConvertToFull;
        private ToolStripMenuItem miUploadVf;
        private ToolStripMenuItem miResendVf;
        private ToolStripMenuItem miCancelVf;
        private ToolStripMenuItem miCopyJson;
        private ToolStripMenuItem miExportNvfXml;

        /// <summary>
        /// Order matters. The fiscal mode is read before BuildUI because BuildRowMenu picks labels
        /// and visibility from it, and the dates are set before Load fires LoadData.
        /// </summary>
        public FormSalesList(string connStr, int userId, string fullName, string role)
        {
            _connStr = connStr;
            _fullName = fullName ?? "";

            // FiscalMode 为 0 时按开关推断（VeriFactu 优先），与店铺资料页的规则一致
            _shopFiscalMode = ReadShopFiscalModeSafe();
            // Example: mode 0 with both the VeriFactu and TicketBAI switches on gives Verifactu.
            // With both off, the mode stays 0 and IsFiscalEnabled is false.
            if (_shopFiscalMode == 0)
            {
                if (ReadShopVerifactuEnabledSafe()) _shopFiscalMode = (int)FiscalMode.Verifactu;
                else if (ReadShopTicketBAIEnabledSafe()) _shopFiscalMode = (int)FiscalMode.TicketBAI;
            }

            BuildUI();
            InitLoadingUI();
            TryEnableDgvPerf();

            // KeyPreview lets Escape close the form even while the grid or a date picker has
            // focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                    e.Handled = true;
                }
            };

            // A missing or unreadable logo resource is ignored, and the form keeps its default
            // icon.
            try { Icon = new Icon(new System.IO.MemoryStream(Properties.Resources.logo)); } catch { }

            // 默认显示今天的订单
            dtFrom.Value = DateTime.Today;
            dtTo.Value = DateTime.Today;
            // Subscribed after the dates are set, so the first load covers today only.
            Load += (s, e) => LoadData();

            // The grid's QR images are cached per text and only released when the list closes.
            FormClosed += (s, e) =>
            {
                foreach (Image img in _qrCache.Values) { try { img?.Dispose(); } catch { } }
                _qrCache.Clear();
            };
        }

        /// <summary>
        /// NoVeriFactu also counts as enabled here. Features meant only for VeriFactu/TicketBAI
        /// therefore also test IsNoVeriFactuMode, as the JSON menu item and the column list do.
        /// </summary>
        private bool IsFiscalEnabled => _shopFiscalMode > 0;
        private bool IsTicketBaiMode => _shopFiscalMode == (int)FiscalMode.TicketBAI;
        private bool IsNoVeriFactuMode => _shopFiscalMode == (int)FiscalMode.NoVeriFactu;

        /// <summary>
        /// The form font is set before any control is created, so controls without their own font
        /// inherit it.
        /// </summary>
        private void BuildUI()
        {
            Text = Lang.TMulti("SalesList.Title", "订单列表");
            WindowState = FormWindowState.Maximized;
            Font = new Font("Microsoft YaHei", 10);

            // ===== 顶部：筛选 + 操作按钮 =====
            Panel panelFilter = new Panel
            {
                Dock = DockStyle.Top,
                Height = TopAreaHeight,
                BackColor = Color.FromArgb(240, 243, 247)
            };

            Label lblFrom = new Label { Text = Lang.TMulti("SalesList.Label.From", "起始日期"), AutoSize = true, Location = new Point(15, 16) };
            dtFrom = new DateTimePicker { Name = "dtFrom", Format = DateTimePickerFormat.Short, Location = new Point(95, 12), Width = 120 };
            Label lblTo = new Label { Text = Lang.TMulti("SalesList.Label.To", "结束"), AutoSize = true, Location = new Point(230, 16) };
            dtTo = new DateTimePicker { Name = "dtTo", Format = DateTimePickerFormat.Short, Location = new Point(280, 12), Width = 120 };
            chkOnlyFull = new CheckBox { Name = "chkOnlyFull", Text = Lang.TMulti("SalesList.Chk.OnlyFull", "只看完整发票"), AutoSize = true, Location = new Point(420, 14) };
            panelFilter.Controls.AddRange(new Control[] { lblFrom, dtFrom, lblTo, dtTo, chkOnlyFull });

            // Buttons run left to right in two rows: the query on the first, the actions on the second.
            int x = 600, y = 10;
            // Places a button at the current x,y and moves x right by its width plus 8. Second row
            // trace: Reprint 15, Gift 113, PDF 211, Excel 319, Flow 427, Daily 535, Drawer 643,
            // Retry 741, Fiscal XML 899, Close 1057.
            Button AddButton(string name, string text, int width, Action onClick)
            {
                Button b = new Button { Name = name, Text = text, Width = width, Height = 32, Location = new Point(x, y) };
                b.Click += (s, e) => onClick();
                panelFilter.Controls.Add(b);
                x += width + 8;
                return b;
            }

            btnSearch = AddButton("btnSearch", Lang.TMulti("SalesList.Btn.Query", "查询"), 90, LoadData);
            // The query button is alone on the first row at x 600, right of the filters; the
            // action buttons start again at the left on the second row.
            x = 15; y = 56;
            btnReprint = AddButton("btnReprint", Lang.TMulti("SalesList.Btn.Reprint", "补打"), 90, ReprintSelected);
            btnGift = AddButton("btnGift", Lang.TMulti("SalesList.Btn.Gift", "礼品单"), 90, PrintGiftSelected);
            btnExportPdf = AddButton("btnExportPdf", Lang.TMulti("SalesList.Btn.ExportPdf", "导出PDF"), 100, ExportAllToOnePdf);
            btnExportExcel = AddButton("btnExportExcel", Lang.TMulti("SalesList.Btn.ExportExcel", "导出Excel"), 100, ExportToExcel);
            btnPrintFlow = AddButton("btnPrintFlow", Lang.TMulti("SalesList.Btn.PrintFlow", "打印流水"), 100, PrintFlow);
            btnPrintDaily = AddButton("btnPrintDaily", Lang.TMulti("SalesList.Btn.PrintDaily", "打印汇总"), 100, PrintDailySummary);
            btnOpenDrawer = AddButton("btnOpenDrawer", Lang.TMulti("SalesList.Btn.OpenDrawer", "开钱箱"), 90, OpenTerminalAction);
            btnRetryFiscal = AddButton("btnRetryFiscal", Lang.TMulti("SalesList.Btn.RetryFiscal", "重传税务"), 150, RetryPendingFiscalUploads);
            btnExportFiscalXml = AddButton("btnExportFiscalXml", Lang.TMulti("SalesList.Btn.ExportFiscalXml", "导出AEAT XML"), 150, ExportOfficialRequerimientoXml);
            btnClose = AddButton("btnClose", Lang.TMulti("SalesList.Btn.Close", "关闭"), 90, Close);
            // Close is moved to the right edge on every resize: a 1280-pixel panel gives Left =
            // 1280 - 90 - 15 = 1175. Its original slot in the row stays empty.
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panelFilter.Resize += (s, e) => btnClose.Left = panelFilter.Width - btnClose.Width - 15;
            // Both fiscal buttons start hidden but keep their absolute row slots, so showing them
            // later moves no other button.
            btnRetryFiscal.Visible = false;
            btnExportFiscalXml.Visible = false;

            // ===== 表格 =====
            dgv = new DataGridView
            {
                Name = "dgv",
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                BackgroundColor = Color.White,
                RowTemplate = { Height = 30 }
            };
            // Only the header font is bold; cells use the form's 10-point font.
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold);
            dgv.CellFormatting += Dgv_CellFormatting;
            // Two handlers are attached to CellDoubleClick, and both run on every double-click, in
            // the order they were added.
            dgv.CellDoubleClick += Dgv_CellDoubleClick;
            dgv.CellDoubleClick += Dgv_CellDoubleClick_ForRemark;
            dgv.CellMouseDown += Dgv_CellMouseDown;
            // The grid raises CellValueChanged for a checkbox cell only once its edit is
            // committed, which matters for the editable StatIncluded checkbox column.
            dgv.CurrentCellDirtyStateChanged += Dgv_CurrentCellDirtyStateChanged;
            dgv.CellValueChanged += Dgv_CellValueChanged_SaveStatFlag;
            dgv.CellEndEdit += Dgv_CellEndEdit_SaveRemark;
            // Cell formatting and parse errors are swallowed instead of raising the grid's default
            // error dialog.
            dgv.DataError += (s, e) => e.ThrowException = false;
            DataGridViewImageColumn qrCol = new DataGridViewImageColumn { Name = InvoiceQrColName, ImageLayout = DataGridViewImageCellLayout.Zoom };
            // A null NullValue leaves rows without a QR blank instead of showing the image
            // column's default error image.
            qrCol.DefaultCellStyle.NullValue = null;
            dgv.Columns.Add(qrCol);

            // ===== 底部汇总栏 =====
            Panel panelSummary = new Panel { Dock = DockStyle.Bottom, Height = SummaryHeight, BackColor = Color.FromArgb(250, 250, 250) };
            lblSummary = new Label
            {
                Name = "lblSummary",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 15, 0),
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold)
            };
            panelSummary.Controls.Add(lblSummary);

            // The Fill grid is added first, so the top and bottom panels dock before it.
            Controls.Add(dgv);
            Controls.Add(panelSummary);
            Controls.Add(panelFilter);

            // The row menu is built last; it reads the fiscal mode fixed in the constructor.
            BuildRowMenu();
        }

        private void BuildRowMenu()
        {
            rowMenu = new ContextMenuStrip();

            // Each item is added to rowMenu as it is made, so the call order below is the menu
            // order.
            ToolStripMenuItem Item(string text, Action onClick)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(text);
                mi.Click += (s, e) => onClick();
                rowMenu.Items.Add(mi);
                return mi;
            }

            miReprint = Item(Lang.TMulti("SalesList.Menu.Reprint", "补打票据"), ReprintSelected);
            miGift = Item(Lang.TMulti("SalesList.Menu.Gift", "打印礼品单"), PrintGiftSelected);
            miSendEmail = Item(Lang.TMulti("SalesList.Menu.SendEmail", "发送邮件"), OpenSendEmailSelected);
            rowMenu.Items.Add(new ToolStripSeparator());
            // Return and duplicate share one method: the return item passes true and the duplicate
            // item passes false.
            miWholeReturn = Item(Lang.TMulti("SalesList.Menu.WholeReturn", "整单退货"), () => CreateWholeSalesToHoldSelected(true));
            miWholeDuplicate = Item(Lang.TMulti("SalesList.Menu.WholeDuplicate", "整单重复"), () => CreateWholeSalesToHoldSelected(false));
            miChangeClient = Item(Lang.TMulti("SalesList.Menu.ChangeClient", "更换发票客户"), ChangeInvoiceClientSelected);
            sepVf = new ToolStripSeparator();
            rowMenu.Items.Add(sepVf);
            miConvertToFull = Item(Lang.TMulti("SalesList.Menu.ConvertToFull", "转换成整单"), ConvertSimplifiedToFullSelected);
            // The upload and resend labels are chosen once, by mode, at build time; the same
            // handlers serve both systems.
            miUploadVf = Item(IsTicketBaiMode ? Lang.TMulti("SalesList.Menu.UploadTkBai", "上传 TicketBAI") : Lang.TMulti("SalesList.Menu.UploadVf", "上传 VeriFactu"), UploadVerifactuSelected);
            miResendVf = Item(IsTicketBaiMode ? Lang.TMulti("SalesList.Menu.ResendTkBai", "重传 TicketBAI") : Lang.TMulti("SalesList.Menu.ResendVf", "重传 VeriFactu"), ResendVerifactuSelected);
            miCancelVf = Item(Lang.TMulti("SalesList.Menu.CancelVf", "注销发票"), CancelVerifactuSelected);
            miCopyJson = Item(Lang.TMulti("SalesList.Menu.CopyJson", "复制JSON"), CopyCurrentJsonCell);
            miExportNvfXml = Item(Lang.TMulti("SalesList.Menu.ExportNvfXml", "导出 NoVeriFactu XML"), ExportSelectedNvfXml);

            // 复制 JSON 只对 VeriFactu/TicketBAI；NoVeriFactu 导出签名 XML
            miCopyJson.Visible = IsFiscalEnabled && !IsNoVeriFactuMode;
            miExportNvfXml.Visible = IsNoVeriFactuMode;
        }

        /// <summary>
        /// Reads the sales of the picked days (from 00:00 of dtFrom to the end of dtTo), with the net
        /// payments per method (cash 1, card 2, other 3, VIP 4; amount minus change), the client,
        /// the cashier and the fiscal columns of the shop's mode, and binds them to the grid.
        /// </summary>
        private void LoadData()
        {
            // The flag and the loading indicator are set before any database work and are always
            // cleared in finally, also after an error.
            _isLoadingData = true;
            ShowLoading(true);
            try
            {
                // 每种支付方式：净额、收入(+)、退出(-)
                StringBuilder pay = new StringBuilder();
                string[] payNames = { "Cash", "Card", "Other", "Vip" };
                // Builds three sums per method, where net is amount minus change. For example, i =
                // 1 gives PayMethodID=2 and the columns NetCard, NetCardPos and NetCardNeg. For
                // cash, a payment of 50 with 12.30 change adds 37.70 to NetCash and NetCashPos,
                // and a refund row of -20 adds -20 to NetCash and NetCashNeg, so NetCash is 17.70.
                for (int i = 0; i < payNames.Length; i++)
                {
                    string net = "(Amount - ISNULL([Change],0))";
                    string cond = "PayMethodID=" + (i + 1);
                    pay.Append(",\r\n        SUM(CASE WHEN " + cond + " THEN " + net + " ELSE 0 END) AS Net" + payNames[i]);
                    pay.Append(",\r\n        SUM(CASE WHEN " + cond + " AND " + net + " > 0 THEN " + net + " ELSE 0 END) AS Net" + payNames[i] + "Pos");
                    pay.Append(",\r\n        SUM(CASE WHEN " + cond + " AND " + net + " < 0 THEN " + net + " ELSE 0 END) AS Net" + payNames[i] + "Neg");
                }
                // Builds the 12 outer payment columns. ISNULL gives 0 for sales that have no
                // SalesPayment rows, whose LEFT JOIN to P yields nulls.
                string payCols = string.Join(", ", payNames.SelectMany(n => new[] { "Net" + n, "Net" + n + "Pos", "Net" + n + "Neg" })
                    .Select(c => "ISNULL(P." + c + ",0) AS " + c));

                // In TicketBAI mode the display columns VerifactuNo/Estado/QR/JSON carry the TicketBAI
                // values; the raw serie/number/status columns of both systems stay for the row rules.
                string sql = @"
;WITH P AS (
    SELECT SalesID" + pay + @"
    FROM SalesPayment
    GROUP BY SalesID
)
SELECT H.SalesNo, H.SalesDateTime,
       ISNULL(U.FullName,'') AS Cashier,
       ISNULL(C.NombreES,'') AS ClientName,
       ISNULL(H.GrandTotal,0) AS GrandTotal, ISNULL(H.REQtotal,0) AS Req,
       " + payCols + @",
       CAST(CASE WHEN ISNULL(H.StatFlag,0) = -1 THEN 0 ELSE 1 END AS bit) AS StatIncluded,
       ISNULL(H.Remark,'') AS Remark,
       CASE WHEN ISNULL(H.FacturaNo,'') = '' THEN '' ELSE ISNULL(H.TipoFactura,'') + H.FacturaNo END AS FacturaNoFull,
       ISNULL(N.FacturaNo,'') AS NvfFacturaNo,
       ISNULL(H.[" + FiscalSerieFieldName + @"],'') + ISNULL(CONVERT(NVARCHAR(50), H.[" + FiscalNumeroFieldName + @"]),'') AS VerifactuNo,
       ISNULL(H.[" + FiscalEstadoFieldName + @"],'') AS VerifactuEstado,
       LEFT(ISNULL(H.[" + FiscalSentJsonFieldName + @"],''), 100) AS VerifactuSentJson,
       LEFT(ISNULL(H.[" + FiscalRespJsonFieldName + @"],''), 100) AS VerifactuRespJson,
       ISNULL(H.[" + FiscalQrFieldName + @"],'') AS VerifactuQR,
       H.SalesID, H.ClientID, ISNULL(H.TaxTotal,0) AS TaxTotal, ISNULL(H.StatFlag,0) AS StatFlag,
       ISNULL(H.SalesDocType,0) AS SalesDocType, ISNULL(H.TipoFactura,'') AS TipoFactura, ISNULL(H.FacturaNo,'') AS FacturaNo,
       H.VerifactuSerie, H.VerifactuNumero, H.TicketBAISerie, H.TicketBAINumero, H.TicketBAIEstado,
       ISNULL(N.RecordID,0) AS NvfRecordID
FROM SalesHeader H
LEFT JOIN Users U ON U.UserID = H.UserID
LEFT JOIN Clients C ON C.ClientID = H.ClientID
LEFT JOIN P ON P.SalesID = H.SalesID
OUTER APPLY (
    SELECT TOP 1 F.RecordID, F.FacturaNo
    FROM FiscalInvoiceRecord F
    WHERE F.SalesNo = H.SalesNo AND ISNULL(F.IsCancelled,0) = 0
    ORDER BY F.RecordID DESC
) N
WHERE H.SalesDateTime >= @d1 AND H.SalesDateTime < @d2
  AND (@OnlyFull = 0 OR ISNULL(H.SalesDocType,0) = 2)
ORDER BY H.SalesDateTime DESC, H.SalesID DESC;";

                // The adapter opens and closes the connection itself during Fill.
                DataTable dt = new DataTable();
                using (SqlConnection conn = new SqlConnection(_connStr))
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // The end bound is exclusive and one day past dtTo, so the whole last day counts.
                    cmd.Parameters.AddWithValue("@d1", dtFrom.Value.Date);
                    cmd.Parameters.AddWithValue("@d2", dtTo.Value.Date.AddDays(1));
                    // With 0, the OR makes the SalesDocType test irrelevant; with 1, only rows of
                    // type 2 pass.
                    cmd.Parameters.AddWithValue("@OnlyFull", chkOnlyFull.Checked ? 1 : 0);
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        da.Fill(dt);
                }

                // ✅ 列表里 JSON 只显示预览
                foreach (DataRow r in dt.Rows)
                {
                    r["VerifactuSentJson"] = ShortJson(Convert.ToString(r["VerifactuSentJson"]));
                    r["VerifactuRespJson"] = ShortJson(Convert.ToString(r["VerifactuRespJson"]));
                }
                // Marks the shortened values as unchanged, so the preview rewrite is not held as
                // pending row edits in the table.
                dt.AcceptChanges();

                // Binding must come first, because SetupGridColumns looks columns up by the
                // query's names, which exist only after binding.
                dgv.DataSource = dt;
                SetupGridColumns();
                CalcSummary(dt);
                RefreshFiscalRetryButton();
            }
            catch (Exception ex)
            {
                // If the query fails, DataSource is not reassigned, so the grid keeps the previous
                // result.
                MessageBox.Show(Lang.TMulti("SalesList.Msg.LoadFail", "加载订单失败：\n") + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isLoadingData = false;
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Headers, formats and visibility after each binding; the query gives the columns in
        /// display order. Only the stat flag and the remark can be edited.
        /// </summary>
        private void SetupGridColumns()
        {
            // 二维码图片列（不绑定，建表格时加入）放在税务状态列之后；图片由 Dgv_CellFormatting 生成
            dgv.Columns[InvoiceQrColName].DisplayIndex = dgv.Columns["VerifactuEstado"].DisplayIndex;

            // Any column not named here stays in the bound table but hidden. This includes
            // SalesID, StatFlag, the Pos/Neg sums and the raw serie, number and status columns.
            var shown = new List<string> { "SalesNo", "SalesDateTime", "Cashier", "ClientName", "GrandTotal", "Req", "NetCash", "NetCard", "NetOther", "NetVip", "StatIncluded", RemarkColName, "FacturaNoFull" };
            // NoVeriFactu shows its own invoice number and the status. VeriFactu and TicketBAI
            // show the number, the status, the QR and both JSON previews. Mode 0 adds no fiscal
            // column.
            if (IsNoVeriFactuMode) shown.AddRange(new[] { "NvfFacturaNo", "VerifactuEstado" });
            else if (IsFiscalEnabled) shown.AddRange(new[] { "VerifactuNo", "VerifactuEstado", InvoiceQrColName, "VerifactuSentJson", "VerifactuRespJson" });

            // 列名、默认标题、宽度（固定列宽）
            object[][] headers =
            {
                new object[] { "SalesNo", "单号", 90 }, new object[] { "SalesDateTime", "时间", 130 }, new object[] { "Cashier", "收银员", 90 },
                new object[] { "ClientName", "客户", 150 }, new object[] { "GrandTotal", "总额", 80 }, new object[] { "Req", "REQ", 60 },
                new object[] { "NetCash", "现金", 80 }, new object[] { "NetCard", "刷卡", 80 }, new object[] { "NetOther", "其他", 70 }, new object[] { "NetVip", "VIP", 70 },
                new object[] { "StatIncluded", "统计", 50 }, new object[] { RemarkColName, "备注", 200 }, new object[] { "FacturaNoFull", "完整发票号", 110 },
                new object[] { "NvfFacturaNo", "NoVeriFactu 号", 110 },
                new object[] { "VerifactuNo", IsTicketBaiMode ? "TicketBAI 号" : "VeriFactu 号", 110 }, new object[] { "VerifactuEstado", "税务状态", 90 },
                new object[] { InvoiceQrColName, "二维码", 60 }, new object[] { "VerifactuSentJson", "发送的JSON", 150 }, new object[] { "VerifactuRespJson", "接收的JSON", 150 }
            };

            // Every column is reset on each load, so visibility and edit rights follow the current
            // shown list.
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                col.Visible = shown.Contains(col.Name);
                // Only the stat checkbox and the remark accept edits; the QR column and all others
                // are read-only.
                col.ReadOnly = col.Name != "StatIncluded" && col.Name != RemarkColName;
            }
            // Header text comes from the key SalesList.Col.<name>, with the listed default. For
            // example, NetCash uses SalesList.Col.NetCash with width 80. Entries for columns the
            // grid lacks are skipped.
            foreach (object[] h in headers)
            {
                string name = (string)h[0];
                if (!dgv.Columns.Contains(name)) continue;
                dgv.Columns[name].HeaderText = Lang.TMulti("SalesList.Col." + name, (string)h[1]);
                dgv.Columns[name].Width = (int)h[2];
            }

            // Money columns show two decimals, right-aligned; the hidden Pos/Neg sums get no
            // format.
            foreach (string c in new[] { "GrandTotal", "Req", "NetCash", "NetCard", "NetOther", "NetVip" })
            {
                dgv.Columns[c].DefaultCellStyle.Format = "0.00";
                dgv.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            dgv.Columns["SalesDateTime"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
        }
    }
}
