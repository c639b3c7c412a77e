/*
 * Adds the fiscal side of the sales list form: it finds sales whose VeriFactu or TicketBAI
 * submission is still pending, resends them in a batch, and keeps the retry or XML-export button
 * in step with the current mode. It also totals the loaded sales table into the summary label and
 * draws invoice QR codes into the grid, caching them by QR text. Double-clicks on grid cells open
 * modal dialogs built in code for a large QR, for the sent and received fiscal JSON, or for a
 * sale's detail lines. Database reads open their own connections from _connStr. The mode flags
 * IsFiscalEnabled, IsNoVeriFactuMode and IsTicketBaiMode decide which path each method takes.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Printing;


namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Returns the SalesNo of each sale that has fiscal data but is not yet settled, oldest
        /// first. The list is empty when fiscal mode is off, in NoVeriFactu mode, or when any
        /// database error occurs, because the catch below swallows it. Callers therefore see
        /// "nothing pending" instead of an exception.
        /// </summary>
        private List<string> GetPendingFiscalSalesNos()
        {
            var list = new List<string>();
            if (!IsFiscalEnabled || IsNoVeriFactuMode) return list;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    string sql;
                    // TicketBAI: a sale counts when it has a FacturaNo or a TipoFactura of FC or
                    // F2, and its TicketBAIEstado neither starts with ANUL (compared in upper
                    // case) nor equals the plain string 'Grabada'.
                    if (IsTicketBaiMode)
                    {
                        sql =
@"SELECT H.SalesNo
FROM SalesHeader H
WHERE (ISNULL(H.FacturaNo,'') <> '' OR ISNULL(H.TipoFactura,'') IN ('FC','F2'))
  AND UPPER(ISNULL(H.TicketBAIEstado,'')) NOT LIKE 'ANUL%'
  AND ISNULL(H.TicketBAIEstado,'') <> 'Grabada'
ORDER BY H.SalesDateTime, H.SalesID;";
                    }
                    else
                    {
                        // VeriFactu: a non-zero number, a serie, a QR or sent JSON shows that a
                        // submission was begun. The sale is left out when its upper-cased estado
                        // starts with ANUL or equals OK. Ordering by date and then ID makes the
                        // batch resend in creation order.
                        sql =
@"SELECT H.SalesNo
FROM SalesHeader H
WHERE (
        ISNULL(H.VerifactuNumero,0) > 0
        OR ISNULL(H.VerifactuSerie,'') <> ''
        OR ISNULL(H.VerifactuQR,'') <> ''
        OR ISNULL(H.VerifactuSentJson,'') <> ''
      )
  AND UPPER(ISNULL(H.VerifactuEstado,'')) NOT LIKE 'ANUL%'
  AND UPPER(ISNULL(H.VerifactuEstado,'')) <> 'OK'
ORDER BY H.SalesDateTime, H.SalesID;";
                    }

                    using (var cmd = new SqlCommand(sql, conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // NULL and blank SalesNo values are skipped and the rest are trimmed.
                            // Rows are kept exactly as returned, so a SalesNo found on two header
                            // rows appears twice.
                            string salesNo = rd[0] == DBNull.Value ? "" : Convert.ToString(rd[0]);
                            if (!string.IsNullOrWhiteSpace(salesNo))
                                list.Add(salesNo.Trim());
                        }
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Shows exactly one fiscal button: retry for VeriFactu or TicketBAI, XML export for
        /// NoVeriFactu. If fiscal mode is off, both are hidden and their Enabled state and colors
        /// are left unchanged. If either control is null, nothing is changed at all.
        /// </summary>
        private void RefreshFiscalRetryButton()
        {
            if (btnRetryFiscal == null) return;
            if (btnExportFiscalXml == null) return;

            bool enabled = IsFiscalEnabled;
            btnRetryFiscal.Visible = enabled && !IsNoVeriFactuMode;
            btnExportFiscalXml.Visible = enabled && IsNoVeriFactuMode;

            if (!enabled)
            {
                return;
            }

            if (IsNoVeriFactuMode)
            {
                // Export only makes sense when the grid has rows; a disabled button gets gray text
                // on a light gray background, an enabled one white text on blue.
                btnExportFiscalXml.Enabled = dgv != null && dgv.Rows.Count > 0;
                btnExportFiscalXml.ForeColor = btnExportFiscalXml.Enabled ? Color.White : Color.FromArgb(130, 130, 130);
                btnExportFiscalXml.BackColor = btnExportFiscalXml.Enabled ? Color.FromArgb(64, 158, 255) : Color.FromArgb(235, 235, 235);
                return;
            }

            // The count comes from GetPendingFiscalUploadCount, not from GetPendingFiscalSalesNos.
            // For example, 3 gives the text "重传税务(3)" with the button enabled and blue; 0 disables
            // it and turns it gray.
            int pendingCount = GetPendingFiscalUploadCount();
            btnRetryFiscal.Text = string.Format(
                Lang.TMulti("SalesList.Btn.RetryFiscalFmt", "重传税务({0})"),
                pendingCount
            );
            btnRetryFiscal.Enabled = pendingCount > 0;
            btnRetryFiscal.ForeColor = pendingCount > 0 ? Color.White : Color.FromArgb(130, 130, 130);
            btnRetryFiscal.BackColor = pendingCount > 0 ? Color.FromArgb(64, 158, 255) : Color.FromArgb(235, 235, 235);
        }

        /// <summary>
        /// Batch resend: check the mode, confirm with the user, resend each pending sale, restore
        /// the button, reload the grid, then report counts. A Yes answer is needed before anything
        /// is sent.
        /// </summary>
        private void RetryPendingFiscalUploads()
        {
            try
            {
                if (!IsFiscalEnabled)
                {
                    RefreshFiscalRetryButton();
                    return;
                }

                var salesNos = GetPendingFiscalSalesNos();
                // With nothing pending there is no prompt; the button is only refreshed, so its
                // count drops to 0.
                if (salesNos.Count <= 0)
                {
                    RefreshFiscalRetryButton();
                    return;
                }

                if (MessageBox.Show(
                        string.Format(
                            Lang.TMulti("SalesList.Msg.RetryFiscalAllConfirm", "确认重传全部待上传税务单？\r\n共 {0} 单。"),
                            salesNos.Count
                        ),
                        Lang.TMulti("SalesList.Title.Confirm", "确认"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Answering No returns without refreshing or reloading anything.
                    return;
                }

                int ok = 0;
                int fail = 0;

                // The text and Enabled state are saved so that the finally block can put them
                // back, even if the loop is interrupted.
                string oldText = btnRetryFiscal.Text;
                bool oldEnabled = btnRetryFiscal.Enabled;

                try
                {
                    // Disabling the button blocks a second click from starting the batch again
                    // while DoEvents pumps messages below.
                    btnRetryFiscal.Enabled = false;
                    this.UseWaitCursor = true;
                    Cursor.Current = Cursors.WaitCursor;

                    for (int i = 0; i < salesNos.Count; i++)
                    {
                        string salesNo = salesNos[i];
                        btnRetryFiscal.Text = string.Format(
                            Lang.TMulti("SalesList.Btn.RetryFiscalProgressFmt", "重传税务({0}/{1})"),
                            i + 1,
                            salesNos.Count
                        );
                        btnRetryFiscal.Refresh();
                        // The loop runs on the UI thread. DoEvents lets the "(i/n)" progress text
                        // and the wait cursor actually repaint between sales, e.g. "重传税务(2/5)".
                        Application.DoEvents();

                        try
                        {
                            // The document type is read before the resend and passed to
                            // SyncSalesDocTypeAfterFiscalUpload, so the sync receives the value
                            // from before the upload.
                            int docType = GetSalesDocTypeBySalesNo(salesNo);
                            var result = ResendFiscalBySalesNo(salesNo);
                            // A result that is not a success throws here. Because each sale has
                            // its own try, one failure never stops the batch: with 5 sales of
                            // which 2 throw, the report reads ok 3, fail 2.
                            EnsureFiscalCallSucceeded(result);
                            SyncSalesDocTypeAfterFiscalUpload(salesNo, docType);
                            ok++;
                        }
                        catch
                        {
                            // Nothing is logged for a failed sale; only the failure count records
                            // it.
                            fail++;
                        }
                    }
                }
                finally
                {
                    this.UseWaitCursor = false;
                    Cursor.Current = Cursors.Default;

                    btnRetryFiscal.Text = oldText;
                    btnRetryFiscal.Enabled = oldEnabled;
                }

                // The grid is reloaded after the button is restored, so the rows show the estados
                // written by the resends.
                LoadData();

                MessageBox.Show(
                    string.Format(
                        Lang.TMulti("SalesList.Msg.RetryFiscalAllResult", "税务重传完成。\r\n成功：{0} 单\r\n失败：{1} 单"),
                        ok,
                        fail
                    ),
                    Lang.TMulti("SalesList.Title.Tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                // This outer catch covers errors outside the per-sale try, such as the
                // confirmation, the button handling or LoadData. The button is then refreshed so
                // its count matches the database.
                MessageBox.Show(
                    Lang.TMulti("SalesList.Msg.RetryFiscalAllFail", "批量重传税务失败：\r\n") + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );

                RefreshFiscalRetryButton();
            }
        }

        /// <summary>
        /// Returns SalesDocType of the first header with this SalesNo, or 0 for blank input, no row
        /// or NULL. Database errors are not caught here; in the retry loop they count as a failed
        /// sale.
        /// </summary>
        private int GetSalesDocTypeBySalesNo(string salesNo)
        {
            if (string.IsNullOrWhiteSpace(salesNo))
                return 0;

            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();

                const string sql = @"
SELECT TOP 1 ISNULL(SalesDocType, 0)
FROM SalesHeader
WHERE SalesNo = @SalesNo;";

                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                    object o = cmd.ExecuteScalar();
                    if (o == null || o == DBNull.Value)
                        return 0;

                    return Convert.ToInt32(o);
                }
            }
        }

        /// <summary>
        /// ✅ 预览：显示前 60 字符 + "..."
        /// </summary>
        private string ShortJson(string s)
        {
            // Null becomes empty. CR is dropped and LF becomes a space, so the preview stays on
            // one line. Text longer than 60 characters is cut to 60 plus "...", so a 100-character
            // string becomes 63 characters.
            s = s ?? "";
            s = s.Replace("\r", "").Replace("\n", " ").Trim();
            if (s.Length <= 60) return s;
            return s.Substring(0, 60) + "...";
        }

        /// <summary>
        /// Totals the loaded rows into lblSummary. Rows with StatFlag -1 are counted apart as
        /// excluded, and only their combined net is shown. All other rows feed the net total and
        /// the per-method totals. Each column is read only if it exists and is not NULL, so a
        /// missing column simply adds 0.
        /// </summary>
        private void CalcSummary(DataTable dt)
        {
            // When stats actions are not allowed, the label is cleared and the table is never
            // read.
            if (!CanUseSalesStatsActions)
            {
                if (lblSummary != null) lblSummary.Text = "";
                return;
            }

            // The total count includes excluded rows; cnt plus cancelCount always equals it.
            int totalCount = dt.Rows.Count;

            int cnt = 0;
            int cancelCount = 0;

            decimal sumNet = 0, sumCancelNet = 0;
            decimal sumCash = 0, sumCard = 0, sumOther = 0, sumVip = 0;

            decimal sumCashPos = 0, sumCashNeg = 0;
            decimal sumCardPos = 0, sumCardNeg = 0;
            decimal sumOtherPos = 0, sumOtherNeg = 0;
            decimal sumVipPos = 0, sumVipNeg = 0;

            foreach (DataRow r in dt.Rows)
            {
                // A missing StatFlag column or a NULL value counts as 0, so the row is included in
                // the statistics.
                int statFlag = 0;
                if (dt.Columns.Contains("StatFlag") && r["StatFlag"] != DBNull.Value)
                    statFlag = Convert.ToInt32(r["StatFlag"]);

                if (statFlag == -1)
                {
                    cancelCount++;

                    // Excluded rows add only to sumCancelNet; the cash, card, other and VIP totals
                    // and their +/- parts skip them.
                    decimal rowCancelNet = 0;
                    if (dt.Columns.Contains("NetCash") && r["NetCash"] != DBNull.Value) rowCancelNet += Convert.ToDecimal(r["NetCash"]);
                    if (dt.Columns.Contains("NetCard") && r["NetCard"] != DBNull.Value) rowCancelNet += Convert.ToDecimal(r["NetCard"]);
                    if (dt.Columns.Contains("NetOther") && r["NetOther"] != DBNull.Value) rowCancelNet += Convert.ToDecimal(r["NetOther"]);
                    if (dt.Columns.Contains("NetVip") && r["NetVip"] != DBNull.Value) rowCancelNet += Convert.ToDecimal(r["NetVip"]);

                    // ✅ 取消单金额 = 现金+刷卡+其他+VIP
                    sumCancelNet += rowCancelNet;
                }
                else
                {
                    cnt++;

                    // Row net is the sum of the four net columns, e.g. cash 10, card 5.50, other
                    // NULL, VIP 2 gives 17.50.
                    decimal rowNet = 0;
                    if (dt.Columns.Contains("NetCash") && r["NetCash"] != DBNull.Value) rowNet += Convert.ToDecimal(r["NetCash"]);
                    if (dt.Columns.Contains("NetCard") && r["NetCard"] != DBNull.Value) rowNet += Convert.ToDecimal(r["NetCard"]);
                    if (dt.Columns.Contains("NetOther") && r["NetOther"] != DBNull.Value) rowNet += Convert.ToDecimal(r["NetOther"]);
                    // ✅ 总计 = 现金+刷卡+其他+VIP
                    if (dt.Columns.Contains("NetVip") && r["NetVip"] != DBNull.Value) rowNet += Convert.ToDecimal(r["NetVip"]);

                    // ✅ 统计
                    sumNet += rowNet;

                    // 正常：+
                    if (dt.Columns.Contains("NetCash") && r["NetCash"] != DBNull.Value) sumCash += Convert.ToDecimal(r["NetCash"]);
                    if (dt.Columns.Contains("NetCard") && r["NetCard"] != DBNull.Value) sumCard += Convert.ToDecimal(r["NetCard"]);
                    if (dt.Columns.Contains("NetOther") && r["NetOther"] != DBNull.Value) sumOther += Convert.ToDecimal(r["NetOther"]);
                    if (dt.Columns.Contains("NetVip") && r["NetVip"] != DBNull.Value) sumVip += Convert.ToDecimal(r["NetVip"]);

                    // ✅ 显示收入/退出（直接取列值）
                    if (dt.Columns.Contains("NetCashPos") && r["NetCashPos"] != DBNull.Value) sumCashPos += Convert.ToDecimal(r["NetCashPos"]);
                    if (dt.Columns.Contains("NetCashNeg") && r["NetCashNeg"] != DBNull.Value) sumCashNeg += (-Convert.ToDecimal(r["NetCashNeg"])); // 统一显示为正数

                    if (dt.Columns.Contains("NetCardPos") && r["NetCardPos"] != DBNull.Value) sumCardPos += Convert.ToDecimal(r["NetCardPos"]);
                    if (dt.Columns.Contains("NetCardNeg") && r["NetCardNeg"] != DBNull.Value) sumCardNeg += (-Convert.ToDecimal(r["NetCardNeg"]));

                    if (dt.Columns.Contains("NetOtherPos") && r["NetOtherPos"] != DBNull.Value) sumOtherPos += Convert.ToDecimal(r["NetOtherPos"]);
                    if (dt.Columns.Contains("NetOtherNeg") && r["NetOtherNeg"] != DBNull.Value) sumOtherNeg += (-Convert.ToDecimal(r["NetOtherNeg"]));

                    if (dt.Columns.Contains("NetVipPos") && r["NetVipPos"] != DBNull.Value) sumVipPos += Convert.ToDecimal(r["NetVipPos"]);
                    if (dt.Columns.Contains("NetVipNeg") && r["NetVipNeg"] != DBNull.Value) sumVipNeg += (-Convert.ToDecimal(r["NetVipNeg"]));
                }
            }

            // Format argument {13} is sumCancelNet. It comes after the payment-method sums in the
            // argument list but appears next to the excluded count in the text, and VIP uses
            // {14}-{16}. Any translated format string must keep these indices.
            lblSummary.Text = string.Format(
                Lang.TMulti("Saleslist.summary", "总单：{0}    统计单：{1} / {2:N2}    排除：{3}({13:N2})    现金：{4:N2}(+{5:N2}，-{6:N2})  刷卡：{7:N2}(+{8:N2}，-{9:N2})  其他：{10:N2}(+{11:N2}，-{12:N2})  VIP：{14:N2}(+{15:N2}，-{16:N2})"),
                totalCount,
                cnt,
                sumNet,
                cancelCount,
                sumCash,
                sumCashPos,
                sumCashNeg,
                sumCard,
                sumCardPos,
                sumCardNeg,
                sumOther,
                sumOtherPos,
                sumOtherNeg,
                sumCancelNet,
                sumVip,
                sumVipPos,
                sumVipNeg
            );
        }

		/// <summary>
		/// Builds a QR bitmap of qrText at the given scale and error-correction level. It returns
		/// null for blank text or for any exception QRCoder throws. The generator, the code data
		/// and the renderer are disposed here, while the returned Image belongs to the caller.
		/// </summary>
		private Image TryCreateQrImage(string qrText, int pixelsPerModule, QRCodeGenerator.ECCLevel ecc)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(qrText)) return null;

				using (var generator = new QRCodeGenerator())
				using (var data = generator.CreateQrCode(qrText, ecc))
				using (var qr = new QRCode(data))
				{
					return qr.GetGraphic(pixelsPerModule);
				}
			}
			catch
			{
				return null;
			}
		}

        // ✅ 预览图
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			// Only the cell in the QR column is replaced with an image; its text is read from the
			// same row's VerifactuQR cell through GetCellString.
			try
			{
				if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

				var col = dgv.Columns[e.ColumnIndex];
				if (col == null) return;

				// 判断是否二维码列（按列名）
				if (!string.Equals(col.Name, InvoiceQrColName, StringComparison.OrdinalIgnoreCase))
					return;

				// A value that is already an Image is left alone, so the image is not rebuilt on
				// every repaint.
				if (e.Value is Image) return; // 已经是图片就不重复处理

				string qrText = GetCellString(e.RowIndex, "VerifactuQR");

				// An empty QR gives an empty cell. FormattingApplied is set so that the grid does
				// not try to convert the value further.
				if (string.IsNullOrWhiteSpace(qrText))
				{
					e.Value = null;
					e.FormattingApplied = true;
					return;
				}

				// The cache is keyed by QR text, so rows with the same text share one Image. Once
				// an image is built, it is reused for every later repaint.
				if (_qrCache.TryGetValue(qrText, out var cached) && cached != null)
				{
					e.Value = cached;
					e.FormattingApplied = true;
					return;
				}

                // ✅ 表格里预览：误差等级 = M
                Image img = TryCreateQrImage(qrText, 4, QRCodeGenerator.ECCLevel.M);
                // Only successful images are cached. A failed build leaves the cell empty and is
                // tried again the next time the cell is formatted.
                if (img != null)
				{
					_qrCache[qrText] = img;
					e.Value = img;
				}
				else
				{
					e.Value = null;
				}

				e.FormattingApplied = true;
			}
			catch { }
		}

        /// <summary>
        /// Double-clicks are routed by column name: the QR column opens the large QR,
        /// VerifactuEstado opens the JSON or XML, and SalesNo opens the detail lines. Header clicks
        /// are ignored, and any exception is swallowed without a message.
        /// </summary>
        private void Dgv_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var colName = dgv.Columns[e.ColumnIndex].Name;

                if (string.Equals(colName, InvoiceQrColName, StringComparison.OrdinalIgnoreCase))
                {
                    string qrText = GetCellString(e.RowIndex, "VerifactuQR");
                    if (string.IsNullOrWhiteSpace(qrText))
                    {
                        MessageBox.Show(
                            IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.NoQrTkBai", "该订单没有TicketBAI二维码。")
                                            : Lang.TMulti("SalesList.Msg.NoQr", "该订单没有VeriFactu二维码。"),
                            Lang.TMulti("SalesList.Title.Tip", "提示"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                        return;
                    }

                    ShowQrPreviewOnly(
                        qrText,
                        GetCellString(e.RowIndex, "POSName"),
                        GetCellString(e.RowIndex, "VerifactuNo")
                    );

                    return;
                }

                // ✅ 双击状态列：看 JSON（发送/接收）
                if (string.Equals(colName, "VerifactuEstado", StringComparison.OrdinalIgnoreCase))
                {
                    // In NoVeriFactu mode the status column holds no JSON exchange, so the row's
                    // signature XML is shown through ShowJsonViewer instead.
                    if (IsNoVeriFactuMode)
                    {
                        ShowJsonViewer(GetNvfSignatureXml(e.RowIndex), Lang.TMulti("SalesList.Title.NvfXml", "NoVeriFactu XML"));
                        return;
                    }

                    // The sent JSON (true) and the response (false) are each fetched through
                    // GetFullJsonFromDb for this row on every double-click.
                    string sentFull = GetFullJsonFromDb(e.RowIndex, true);
                    string respFull = GetFullJsonFromDb(e.RowIndex, false);

                    ShowVfJsonPreview(
                        GetCellString(e.RowIndex, "POSName"),
                        GetCellString(e.RowIndex, "VerifactuNo"),
                        sentFull,
                        respFull
                    );
                    return;
                }

                if (string.Equals(colName, "SalesNo", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or non-numeric SalesID becomes 0 through ToInt, and
                    // BuildSalesDetailPreviewText then looks the ID up by SalesNo.
                    int salesId = ToInt(dgv.Rows[e.RowIndex].Cells["SalesID"]?.Value);
                    string salesNo = GetCellString(e.RowIndex, "SalesNo");

                    ShowSalesDetailPreview(salesId, salesNo);
                }
            }
            catch { }
        }
        /// <summary>
        /// Shows a sale's detail lines in a read-only modal text box. The text is built before any
        /// control is created, so a database error ends in the error box without an empty window
        /// being shown.
        /// </summary>
        private void ShowSalesDetailPreview(int salesId, string salesNo)
        {
            try
            {
                string detailText = BuildSalesDetailPreviewText(salesId, salesNo);

                var frm = new Form
                {
                    Text = Lang.TMulti("SalesList.Title.DetailPreview", "Detail"),
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(420, 680),
                    BackColor = Color.White,
                    Icon = this.Icon,
                    ShowInTaskbar = false
                };

                var host = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Padding = new Padding(14, 5, 14, 5)
                };
                frm.Controls.Add(host);

                var txt = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    WordWrap = true,
                    Font = new Font("Consolas", 12f),
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.None,
                    Text = detailText ?? "",
                    HideSelection = true,
                    TabStop = false
                };
                host.Controls.Add(txt);

                // ✅ 不强制滚动到底；默认就是从头开始看，顾客想往下滚再滚
                frm.Shown += (_, __) =>
                {
                    try
                    {
                        txt.SelectionStart = 0;
                        txt.SelectionLength = 0;
                        txt.ScrollToCaret();
                    }
                    catch { }
                };

                // Focusing the box resets the selection to empty at the start, so the text does
                // not appear fully selected.
                txt.GotFocus += (_, __) =>
                {
                    try
                    {
                        txt.SelectionStart = 0;
                        txt.SelectionLength = 0;
                    }
                    catch { }
                };

                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.TMulti("SalesList.Msg.DetailPreviewFail", "打开订单明细失败：\n") + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// For each detail row in DetailID order, writes three lines: the name (with a [Barcode]
        /// prefix if there is one), the aligned figures, and a line of dashes SummaryHeight long. A
        /// sale without detail rows gets the localized empty message instead.
        /// </summary>
        private string BuildSalesDetailPreviewText(int salesId, string salesNo)
        {
            var sb = new StringBuilder();

            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();

                string sql = @"
SELECT  D.ProductName,
        ISNULL(D.Barcode,'')     AS Barcode,
        ISNULL(D.Qty,0)          AS Qty,
        ISNULL(D.UnitPrice,0)    AS UnitPrice,
        ISNULL(D.DiscountRate,0) AS DiscountRate,
        ISNULL(D.TaxRate,0)      AS TaxRate,
        ISNULL(D.Linetotal,0)    AS Linetotal
FROM SalesDetail D
WHERE D.SalesID = @SalesID
ORDER BY D.DetailID;";

                // Without a positive SalesID, the first header with this SalesNo supplies it. If
                // none is found, the ID stays 0, the query returns no rows and the empty message
                // is written.
                if (salesId <= 0)
                {
                    using (var cmdFind = new SqlCommand("SELECT TOP 1 SalesID FROM SalesHeader WHERE SalesNo=@SalesNo", conn))
                    {
                        cmdFind.Parameters.AddWithValue("@SalesNo", salesNo ?? "");
                        object o = cmdFind.ExecuteScalar();
                        salesId = (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
                    }
                }

                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@SalesID", salesId);

                    using (var rd = cmd.ExecuteReader())
                    {
						bool anyRow = false;

						while (rd.Read())
						{
							anyRow = true;

							string name = rd["ProductName"] == DBNull.Value ? "" : rd["ProductName"].ToString();

							// ✅ ProductName 前面加 [Barcode]（Barcode 为空则只显示 name）
							string barcode = rd["Barcode"] == DBNull.Value ? "" : rd["Barcode"].ToString();
							if (!string.IsNullOrEmpty(barcode))
								name = "[" + barcode + "]" + name;

							decimal qty = (rd["Qty"] == DBNull.Value) ? 0m : Convert.ToDecimal(rd["Qty"]);
							decimal price = (rd["UnitPrice"] == DBNull.Value) ? 0m : Convert.ToDecimal(rd["UnitPrice"]);
							decimal discR = (rd["DiscountRate"] == DBNull.Value) ? 0m : Convert.ToDecimal(rd["DiscountRate"]);
							decimal taxR = (rd["TaxRate"] == DBNull.Value) ? 0m : Convert.ToDecimal(rd["TaxRate"]);
							decimal line = (rd["Linetotal"] == DBNull.Value) ? 0m : Convert.ToDecimal(rd["Linetotal"]);

							// 第1行：ProductName
							sb.AppendLine(name);

							// 第2行（对齐）：[数量][乘号][单价]   [折扣率](%)   [税率](%)   [合计]
							// 对齐关键：用 PadLeft 对数字/比率做固定宽度
							string qtyText = qty.ToString("0.##").PadLeft(0);
							string priceText = price.ToString("0.00").PadLeft(5);       // "9.90"
							// The discount is shown only when it is above 0. Otherwise five blanks
							// keep the tax and total in the same place.
							string discText = (discR > 0 ? discR.ToString("0.##") + "%" : "").PadLeft(5);  // " 5%"
							string taxText = ("iva" + taxR.ToString("0.##") + "%").PadLeft(6);  // "iva13%"
							string totalText = line.ToString("0.00").PadLeft(6);        // "123.45"

							var lineText =
								qtyText + "  * " + priceText + "  " +
								discText + "  " +
								taxText + "  " +
								totalText;

							sb.AppendLine(lineText);

							sb.AppendLine(new string('-', SummaryHeight));
						}


                        if (!anyRow)
                        {
                            sb.AppendLine(Lang.TMulti("SalesList.DetailPreview.Empty", "该订单没有明细。"));
                        }
                    }
                }
            }

            // TrimEnd removes the line break left after the last separator.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Opens a modal window with a large QR for one sale. It repeats the blank check because it
        /// can be called directly. The image is built at 14 pixels per module with level Q. If the
        /// build fails, the form is disposed without being shown.
        /// </summary>
        private void ShowQrPreviewOnly(string qrUrl, string posName, string verifactuNo)
		{
			if (string.IsNullOrWhiteSpace(qrUrl))
			{
				MessageBox.Show(
					IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.NoQrTkBai", "该订单没有TicketBAI二维码。")
									: Lang.TMulti("SalesList.Msg.NoQr", "该订单没有VeriFactu二维码。"),
					Lang.TMulti("SalesList.Title.Tip", "提示"),
					MessageBoxButtons.OK,
					MessageBoxIcon.Information
				);
				return;
			}

			var frm = new Form
			{
				Text = Lang.TMulti("SalesList.Title.QrPreview", "发票二维码"),
				StartPosition = FormStartPosition.CenterParent,
				Size = new Size(520, 560),
				BackColor = Color.White,
				Icon = this.Icon
			};

			// The header shows the POS name and the fiscal number, labeled TicketBAI or Verifactu
			// according to the mode; the \n in the format splits it over two lines.
			var lblTop = new Label
			{
				Dock = DockStyle.Top,
				Height = 55,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
				Text = string.Format(
						IsTicketBaiMode ? Lang.TMulti("SalesList.QrPreview.InfoTkBai", "POS: {0}\nTicketBAI: {1}")
										: Lang.TMulti("SalesList.QrPreview.Info", "POS: {0}\nVerifactu: {1}"),
						posName, verifactuNo)
			};
			frm.Controls.Add(lblTop);

			var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18) };
			frm.Controls.Add(host);

			var pb = new PictureBox
			{
				Dock = DockStyle.Fill,
				SizeMode = PictureBoxSizeMode.Zoom,
				BackColor = Color.White
			};
			host.Controls.Add(pb);

			// ✅ 大图预览：误差等级 = Q
			Image img = TryCreateQrImage(qrUrl, 14, QRCodeGenerator.ECCLevel.Q);
			if (img == null)
			{
				MessageBox.Show(
					IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.InvalidQrTkBai", "该订单的TicketBAI二维码内容无效或为空。")
									: Lang.TMulti("SalesList.Msg.InvalidQr", "该订单的VeriFactu二维码内容无效或为空。"),
					Lang.TMulti("SalesList.Title.Tip", "提示"),
					MessageBoxButtons.OK,
					MessageBoxIcon.Information
				);
				frm.Dispose();
				return;
			}

			pb.Image = img;
			// This image is built fresh and never placed in _qrCache, so disposing it when the
			// window closes leaves the grid's cached images untouched.
			frm.FormClosed += (_, __) => { try { pb.Image?.Dispose(); } catch { } };

			frm.ShowDialog(this);
		}
        /// <summary>
        /// Shows the sent and received fiscal JSON one above the other, each filling half of the
        /// height through the two 50% rows. Null input becomes empty before PrettyJson formats it,
        /// and the title and header follow the TicketBAI or VeriFactu mode.
        /// </summary>
        private void ShowVfJsonPreview(string posName, string verifactuNo, string sentJsonFull, string respJsonFull)
        {
            var frm = new Form
            {
                Text = IsTicketBaiMode ? Lang.TMulti("SalesList.Title.TkBaiJson", "TicketBAI JSON")
                                       : Lang.TMulti("SalesList.Title.VfJson", "VeriFactu JSON"),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(860, 740),
                BackColor = Color.White,
                Icon = this.Icon
            };

            var lblTop = new Label
            {
                Dock = DockStyle.Top,
                Height = 50,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                Text = string.Format(
                    IsTicketBaiMode ? Lang.TMulti("SalesList.TkBaiJson.Info", "POS: {0}    TicketBAI: {1}")
                                    : Lang.TMulti("SalesList.VfJson.Info", "POS: {0}    VeriFactu: {1}"),
                    posName, verifactuNo)
            };
            frm.Controls.Add(lblTop);

            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(14)
            };
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            var gbSent = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("SalesList.QrPreview.SentJson", "发送的JSON"),
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                BackColor = Color.White
            };
            var txtSent = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                ReadOnly = true,
                Font = new Font("Consolas", 9F, FontStyle.Regular),
                Text = PrettyJson(sentJsonFull ?? "")
            };
            gbSent.Controls.Add(txtSent);
            // The sent box goes in the top cell (row 0) and the response box in the bottom cell
            // (row 1).
            host.Controls.Add(gbSent, 0, 0);

            var gbResp = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("SalesList.QrPreview.RespJson", "接收的JSON"),
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                BackColor = Color.White
            };
            var txtResp = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                ReadOnly = true,
                Font = new Font("Consolas", 9F, FontStyle.Regular),
                Text = PrettyJson(respJsonFull ?? "")
            };
            gbResp.Controls.Add(txtResp);
            host.Controls.Add(gbResp, 0, 1);

            // The table is added after the top label. Because it fills the form, it takes the
            // space the label leaves below it.
            frm.Controls.Add(host);

            frm.ShowDialog(this);
        }
    }
}
