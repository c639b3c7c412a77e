/*
 * Adds export actions to the sales list form. The main one turns grid rows into one batch PDF
 * export: it picks the scope, optionally sorts by full-invoice number, and collects sales numbers
 * with display titles. A background task then renders each order to a temp PDF and hands it to the
 * progress form while that form is shown modally. Two more actions export signature XML for one
 * row, or split requerimiento XML files of up to 1000 records each. Cancellation and errors from
 * the background task pass back to the UI thread through captured locals, which are read only
 * after the task has finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QRCoder;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Shows a modal dialog asking whether to export every visible row or only the selected
        /// ones. It returns true for selected, false for all, and null when the window is closed
        /// without either button, for example with the title bar close box.
        /// </summary>
        private bool? ShowExportPdfScopeDialog(int selectedCount, int totalCount)
        {
            using (Form f = new Form())
            {
                f.Text = Lang.TMulti("SalesList.ExportPdfScope.Title", "导出PDF");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(360, 170);
                f.Font = new System.Drawing.Font("Microsoft YaHei", 9F);
                f.BackColor = Color.White;

                Panel pnl = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14),
                    BackColor = Color.White
                };

                Label lb = new Label
                {
                    AutoSize = false,
                    Left = 14,
                    Top = 12,
                    Width = 332,
                    Height = 54,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(30, 30, 30),
                    Text = string.Format(Lang.TMulti("SalesList.ExportPdfScope.Message", "当前页共有 {0} 条数据，已选中 {1} 条。请选择导出范围："), totalCount, selectedCount)
                };

                // Each button carries its own DialogResult, so clicking it closes the modal form
                // with that value and needs no Click handler. No means all rows and Yes means
                // selected rows, which matches the returns at the end.
                Button btnAll = BuildExportPdfScopeButton(Lang.TMulti("SalesList.ExportPdfScope.All", "全部"), new Point(14, 78), DialogResult.No);
                Button btnSelected = BuildExportPdfScopeButton(Lang.TMulti("SalesList.ExportPdfScope.Selected", "仅选中"), new Point(186, 78), DialogResult.Yes);

                Label lbTip = new Label
                {
                    AutoSize = false,
                    Left = 14,
                    Top = 126,
                    Width = 332,
                    Height = 24,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(120, 120, 120),
                    Text = Lang.TMulti("SalesList.ExportPdfScope.CtrlTip", "提示：长按Ctrl和鼠标左击，可挑选单据！")
                };

                pnl.Controls.Add(lb);
                pnl.Controls.Add(btnAll);
                pnl.Controls.Add(btnSelected);
                pnl.Controls.Add(lbTip);
                f.Controls.Add(pnl);
                // Enter chooses the selected rows. Escape triggers the All button rather than
                // cancelling, so Escape yields false, and only closing the window another way
                // yields null and aborts the export.
                f.AcceptButton = btnSelected;
                f.CancelButton = btnAll;

                btnSelected.TabIndex = 0;
                btnAll.TabIndex = 1;

                // Focus is set once the form is visible, because a control cannot take focus
                // before then. Any exception is swallowed so that a focus problem cannot stop the
                // dialog from opening.
                f.Shown += (s2, e2) =>
                {
                    try
                    {
                        btnSelected.Focus();
                        f.ActiveControl = btnSelected;
                    }
                    catch { }
                };

                DialogResult dr = f.ShowDialog(this);
                if (dr == DialogResult.Yes)
                    return true;
                if (dr == DialogResult.No)
                    return false;
                return null;
            }
        }

        /// <summary>
        /// Builds the shared flat, white button style. Assigning DialogResult is what makes a click
        /// end ShowDialog with that value.
        /// </summary>
        private Button BuildExportPdfScopeButton(string text, Point location, DialogResult dialogResult)
        {
            return new Button
            {
                Text = text,
                Location = location,
                Size = new Size(150, 36),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                FlatStyle = FlatStyle.Flat,
                DialogResult = dialogResult,
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(220, 220, 220),
                    MouseOverBackColor = Color.FromArgb(250, 250, 250)
                }
            };
        }

        /// <summary>
        /// Returns the first non-blank value from the FacturaNoFull, VerifactuNo, NvfFacturaNo and
        /// SalesNo columns, in that order, skipping any column the grid lacks. The result is
        /// trimmed, and it is "" for a null row, when every column is blank, or on any exception.
        /// </summary>
        private string GetFullInvoicePdfSortText(DataGridViewRow row)
        {
            try
            {
                if (row == null)
                    return "";

                string value = "";
                if (dgv.Columns.Contains("FacturaNoFull"))
                    value = row.Cells["FacturaNoFull"].Value == null ? "" : row.Cells["FacturaNoFull"].Value.ToString();
                if (string.IsNullOrWhiteSpace(value) && dgv.Columns.Contains("VerifactuNo"))
                    value = row.Cells["VerifactuNo"].Value == null ? "" : row.Cells["VerifactuNo"].Value.ToString();
                if (string.IsNullOrWhiteSpace(value) && dgv.Columns.Contains("NvfFacturaNo"))
                    value = row.Cells["NvfFacturaNo"].Value == null ? "" : row.Cells["NvfFacturaNo"].Value.ToString();
                if (string.IsNullOrWhiteSpace(value) && dgv.Columns.Contains("SalesNo"))
                    value = row.Cells["SalesNo"].Value == null ? "" : row.Cells["SalesNo"].Value.ToString();

                return (value ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a numeric sort key by deleting every non-digit character and parsing what is
        /// left. For example, "F2024-0012" becomes "20240012", which parses to 20240012. Blank
        /// text, text with no digits, or a digit run too long for a long all return long.MaxValue,
        /// so those rows sort after every numbered row.
        /// </summary>
        private long GetFullInvoicePdfSortNumber(DataGridViewRow row)
        {
            try
            {
                string raw = GetFullInvoicePdfSortText(row);
                if (string.IsNullOrWhiteSpace(raw))
                    return long.MaxValue;

                string digits = System.Text.RegularExpressions.Regex.Replace(raw, "[^0-9]", "");
                if (string.IsNullOrWhiteSpace(digits))
                    return long.MaxValue;

                long value;
                return long.TryParse(digits, out value) ? value : long.MaxValue;
            }
            catch
            {
                return long.MaxValue;
            }
        }

        private void ExportAllToOnePdf()
        {
            // The permission check runs before any message or dialog, so a user without permission
            // sees nothing from this method.
            if (!RequireSalesStatsPermission())
                return;

            try
            {
                if (dgv == null || dgv.Rows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NoDataExport", "没有数据可导出。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                List<string> salesNos = new List<string>();

                if (!dgv.Columns.Contains("SalesNo"))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NoDataExport", "没有数据可导出。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Collects the visible, non-new rows in grid index order. This list is the full
                // export scope, and the selection is filtered against it below.
                List<DataGridViewRow> allRows = dgv.Rows.Cast<DataGridViewRow>()
                    .Where(r => r != null && !r.IsNewRow && r.Visible)
                    .OrderBy(r => r.Index)
                    .ToList();

                List<DataGridViewRow> selectedRows = new List<DataGridViewRow>();
                // Whole-row selection is used first. If it is empty, the rows owning the selected
                // cells are used instead, deduplicated because one row can own several selected
                // cells.
                if (dgv.SelectedRows != null && dgv.SelectedRows.Count > 0)
                {
                    selectedRows = dgv.SelectedRows.Cast<DataGridViewRow>()
                        .Where(r => r != null && !r.IsNewRow && r.Visible)
                        .OrderBy(r => r.Index)
                        .ToList();
                }

                if (selectedRows.Count == 0 && dgv.SelectedCells != null && dgv.SelectedCells.Count > 0)
                {
                    selectedRows = dgv.SelectedCells.Cast<DataGridViewCell>()
                        .Where(c => c != null && c.OwningRow != null && !c.OwningRow.IsNewRow && c.OwningRow.Visible)
                        .Select(c => c.OwningRow)
                        .Distinct()
                        .OrderBy(r => r.Index)
                        .ToList();
                }

                // Keeps only selected rows that are also in allRows, so hidden or new rows never
                // get exported, and dedupes again.
                selectedRows = selectedRows
                    .Where(allRows.Contains)
                    .Distinct()
                    .OrderBy(r => r.Index)
                    .ToList();

                // The scope dialog appears only when there are at least two rows and a partial
                // selection. For example, 10 visible rows with 3 selected shows the dialog. With
                // 10 of 10 selected the selected list is used, which holds the same rows. With one
                // visible row or no selection, every row is exported without asking.
                List<DataGridViewRow> rowsToExportOrders = allRows;
                if (allRows.Count > 1 && selectedRows.Count > 0 && selectedRows.Count != allRows.Count)
                {
                    bool? exportScopeChoice = ShowExportPdfScopeDialog(selectedRows.Count, allRows.Count);
                    if (!exportScopeChoice.HasValue)
                        return;

                    rowsToExportOrders = exportScopeChoice.Value ? selectedRows : allRows;
                }
                else if (allRows.Count > 1 && selectedRows.Count == allRows.Count)
                {
                    rowsToExportOrders = selectedRows;
                }

                if (chkOnlyFull != null && chkOnlyFull.Checked && rowsToExportOrders != null && rowsToExportOrders.Count > 1)
                {
                    // Full invoice #1 is generated first, full invoice #2 second, and so on.
                    rowsToExportOrders = rowsToExportOrders
                        .OrderBy(r => GetFullInvoicePdfSortNumber(r))
                        .ThenBy(r => GetFullInvoicePdfSortText(r), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(r => r.Index)
                        .ToList();
                }

                // Maps each sales number to the title used for its temp file and zip entry name.
                // For example, sales number "V001" with FacturaNoFull "F-12" gives "V001 / F-12",
                // and with no invoice values it stays "V001".
                Dictionary<string, string> downloadTitleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (DataGridViewRow row in rowsToExportOrders)
                {
                    // Each non-blank SalesNo is added once, so the export order follows the row
                    // order chosen above.
                    string no = (row.Cells["SalesNo"].Value?.ToString() ?? "");
                    if (!string.IsNullOrWhiteSpace(no) && !salesNos.Contains(no)) salesNos.Add(no);

                    if (!string.IsNullOrWhiteSpace(no) && !downloadTitleMap.ContainsKey(no))
                    {
                        string invoiceTitle = "";
                        try
                        {
                            if (dgv.Columns.Contains("FacturaNoFull"))
                                invoiceTitle = row.Cells["FacturaNoFull"].Value?.ToString() ?? "";
                            if (string.IsNullOrWhiteSpace(invoiceTitle) && dgv.Columns.Contains("VerifactuNo"))
                                invoiceTitle = row.Cells["VerifactuNo"].Value?.ToString() ?? "";
                        }
                        catch
                        {
                            invoiceTitle = "";
                        }

                        downloadTitleMap[no] = string.IsNullOrWhiteSpace(invoiceTitle) ? no : (no + " / " + invoiceTitle);
                    }
                }

                // The row list can be non-empty while every SalesNo is blank, so this check is
                // still needed.
                if (salesNos.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NoDataExport", "没有数据可导出。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = Lang.TMulti("SalesList.ExportPdf.Filter", "PDF 文件 (*.pdf)|*.pdf");
                    // The suggested file name embeds the from and to dates of the date pickers,
                    // formatted as yyyyMMdd.
                    sfd.FileName = string.Format(Lang.TMulti("SalesList.ExportPdf.FileNameFmt", "订单_批量导出_{0}_{1}.pdf"), dtFrom.Value.ToString("yyyyMMdd"), dtTo.Value.ToString("yyyyMMdd"));
                    sfd.Title = Lang.TMulti("SalesList.Title.ExportPdf", "批量导出PDF");
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    // The progress form is sized to the number of orders and given the chosen
                    // output path. The work itself runs in the task below while this form blocks
                    // the UI modally.
                    using (FormExportProgress pf = new FormExportProgress(Lang.TMulti("SalesList.Title.Exporting", "正在导出PDF..."), salesNos.Count))
                    {
                        pf.StartPosition = FormStartPosition.CenterParent;
                        pf.OutputPath = sfd.FileName;

                        // These locals are written only inside the background task. They are read
                        // only after bgTask.Wait returns, so the reads see the task's final
                        // values.
                        Exception bgEx = null;
                        bool bgCancelled = false;
                        string exportingSalesNo = "";

                        Task bgTask = Task.Run(() =>
                        {
                            try
                            {
                                // Temp PDFs go under the application's startup folder.
                                // CreateDirectory does nothing when the folder already exists.
                                string tempDir = Path.Combine(Application.StartupPath, "temp", "exports");
                                Directory.CreateDirectory(tempDir);

                                for (int i = 0; i < salesNos.Count; i++)
                                {
                                    // Cancellation is checked before each order starts, so an
                                    // order that is already rendering finishes first.
                                    if (pf.CancelRequested)
                                    {
                                        bgCancelled = true;
                                        break;
                                    }

                                    string no = salesNos[i];
                                    exportingSalesNo = no;

                                    // The progress count is 1-based, so the third of five orders
                                    // is reported as 3/5.
                                    int curIndex = i + 1;
                                    pf.Report(curIndex, salesNos.Count, Lang.TMulti("SalesList.Progress.ExportingOne", "正在导出订单 PDF：") + no);

                                    string oneTitle = downloadTitleMap.ContainsKey(no) ? downloadTitleMap[no] : no;
                                    // The GUID makes each temp name unique, even when two orders
                                    // share a title or an export is repeated.
                                    string temp = Path.Combine(tempDir, "export_" + SanitizeFileName(oneTitle) + "_" + Guid.NewGuid().ToString("N") + ".pdf");

                                    // A PDF is rendered in DownloadAll, Hybrid and EmailAll modes,
                                    // but only DownloadAll and Hybrid register it as a zip entry.
                                    // In any other mode the loop only reports progress.
                                    bool needWork = pf.WorkMode == FormExportProgress.ExportWorkMode.DownloadAll ||
                                                    pf.WorkMode == FormExportProgress.ExportWorkMode.Hybrid ||
                                                    pf.WorkMode == FormExportProgress.ExportWorkMode.EmailAll;

                                    if (needWork)
                                    {
                                        ExportOrderPdfToFileSilent(no, temp);
                                    }

                                    if (pf.WorkMode == FormExportProgress.ExportWorkMode.DownloadAll ||
                                        pf.WorkMode == FormExportProgress.ExportWorkMode.Hybrid)
                                    {
                                        string entryName = GetPdfFileNameByMode(oneTitle);
                                        pf.AddZipEntry(temp, entryName);
                                    }
                                }

                                // A cancel request that arrives after the last order is still
                                // treated as a cancellation.
                                if (pf.CancelRequested)
                                    bgCancelled = true;
                            }
                            catch (Exception ex)
                            {
                                // The exception is stored rather than thrown, so it can be
                                // rethrown on the UI thread after the dialog closes.
                                bgEx = ex;
                            }
                            finally
                            {
                                // Ends the modal progress dialog when the work is done, failed or cancelled.
                                pf.SafeClose();
                            }
                        });

                        // Blocks until the background task calls SafeClose, with the window
                        // message loop still running so progress updates can be shown.
                        pf.ShowDialog(this);

                        // Waits so that the flags are final before they are read. Wait errors are
                        // ignored because the task catches its own exceptions into bgEx.
                        try { bgTask.Wait(); } catch { }

                        if (bgCancelled)
                        {
                            // On cancel, any file at the chosen path is deleted so that no partial
                            // output remains. A failed delete is ignored.
                            try { if (File.Exists(sfd.FileName)) File.Delete(sfd.FileName); } catch { }
                            MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportCancelled", "已取消导出。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        // The rethrown exception reaches the outer catch, which shows the export
                        // failure message.
                        if (bgEx != null)
                            throw bgEx;
                    }

                    // The success message appears only after the progress form has been disposed
                    // and neither cancellation nor an error occurred.
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportOk", "导出完成。"), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportFail", "导出PDF失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the NvfSignatureXml field from the grid row. Otherwise it loads the newest
        /// non-cancelled record's SignatureXml for the row's SalesNo from the database. It returns
        /// "" when SalesNo is blank, no record matches, or anything throws.
        /// </summary>
        private string GetNvfSignatureXml(int rowIndex)
        {
            try
            {
                string xml = GetRowFieldString(rowIndex, "NvfSignatureXml");
                if (!string.IsNullOrWhiteSpace(xml))
                    return xml;

                string salesNo = GetCellString(rowIndex, "SalesNo");
                if (string.IsNullOrWhiteSpace(salesNo))
                    return "";

                using (SqlConnection connLocal = new SqlConnection(_connStr))
                {
                    connLocal.Open();

                    // A NULL IsCancelled counts as not cancelled, a NULL SignatureXml becomes '',
                    // and TOP 1 with RecordID DESC picks the most recent record.
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(SignatureXml,'')
FROM FiscalInvoiceRecord
WHERE SalesNo=@SalesNo
  AND ISNULL(IsCancelled,0)=0
ORDER BY RecordID DESC;", connLocal))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        object obj = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no record matches, so that case also ends
                        // as "".
                        return (obj == null || obj == DBNull.Value) ? "" : Convert.ToString(obj);
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        private void ExportSelectedNvfXml()
        {
            try
            {
                // Only runs in NoVeriFactu mode. Otherwise the user gets a tip and nothing is
                // exported.
                if (!IsNoVeriFactuMode)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.OnlyNvfXml", "当前不是 NoVeriFactu 模式。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Only whole-row selection counts here. If only cells are selected, Count is 0 and
                // the user is asked to select a row.
                if (dgv.SelectedRows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Only the first entry of SelectedRows is exported, even when several rows are
                // selected.
                int rowIndex = dgv.SelectedRows[0].Index;
                string salesNo = GetCellString(rowIndex, "SalesNo");
                string verifactuNo = GetCellString(rowIndex, "VerifactuNo");
                string xml = GetNvfSignatureXml(rowIndex);

                if (string.IsNullOrWhiteSpace(xml))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NvfXmlEmpty", "当前订单没有可导出的 NoVeriFactu XML。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "XML 文件 (*.xml)|*.xml";
                    // The suggested file name uses VerifactuNo when present and falls back to
                    // SalesNo.
                    sfd.FileName = string.IsNullOrWhiteSpace(verifactuNo) ? (salesNo + ".xml") : (verifactuNo + ".xml");
                    sfd.Title = Lang.TMulti("SalesList.Title.ExportRawNvfXml", "导出原始 NoVeriFactu XML");

                    if (sfd.ShowDialog(this) != DialogResult.OK)
                        return;

                    // UTF8Encoding(false) writes the XML without a byte order mark. Any existing
                    // file at the chosen path is overwritten.
                    File.WriteAllText(sfd.FileName, xml, new UTF8Encoding(false));
                }

                MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportOk", "导出完成。"), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportNvfXmlFail", "导出 NoVeriFactu XML 失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportOfficialRequerimientoXml()
        {
            try
            {
                if (!IsNoVeriFactuMode)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.OnlyNvfXml", "当前不是 NoVeriFactu 模式。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The reference number is asked for before any rows are read, so cancelling the
                // prompt exits without loading records.
                AeatRequerimientoExportOptions opt = PromptAeatRequerimientoExportOptions();
                if (opt == null)
                    return;

                List<int> rows = GetRowsForNvfExport();
                if (rows.Count <= 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NvfNothingToExport", "当前没有可导出的 NoVeriFactu 记录。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                List<NvfExportRecord> recs = new List<NvfExportRecord>();
                foreach (int rowIndex in rows)
                {
                    NvfExportRecord rec = LoadNvfExportRecord(rowIndex);
                    // Rows whose record cannot be loaded come back as null and are skipped. The
                    // count check below then covers the case where every row was skipped.
                    if (rec != null)
                        recs.Add(rec);
                }

                if (recs.Count <= 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NvfNothingToExport", "当前没有可导出的 NoVeriFactu 记录。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Sorting by issue time, then RecordID, keeps records in chronological order both
                // within a file and across split files.
                recs = recs.OrderBy(r => r.IssueDateTime).ThenBy(r => r.RecordID).ToList();

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "XML 文件 (*.xml)|*.xml";
                    sfd.Title = Lang.TMulti("SalesList.Title.ExportAeatReqXml", "导出 AEAT requerimiento XML");
                    // The reference is passed through SanitizeFileName before it goes into the
                    // suggested name.
                    sfd.FileName = "AEAT_Requerimiento_" + SanitizeFileName(opt.RefRequerimiento) + ".xml";
                    if (sfd.ShowDialog(this) != DialogResult.OK)
                        return;

                    string dir = Path.GetDirectoryName(sfd.FileName);
                    string baseName = Path.GetFileNameWithoutExtension(sfd.FileName);
                    string ext = Path.GetExtension(sfd.FileName);
                    const int maxRecordsPerFile = 1000;
                    // This is ceiling division. For example, 2500 records give (2500 + 999) / 1000
                    // = 3 parts of 1000, 1000 and 500. Since recs is non-empty here, there is at
                    // least one part.
                    int totalParts = (recs.Count + maxRecordsPerFile - 1) / maxRecordsPerFile;

                    for (int part = 0; part < totalParts; part++)
                    {
                        List<NvfExportRecord> chunk = recs.Skip(part * maxRecordsPerFile).Take(maxRecordsPerFile).ToList();
                        // The builder receives true only for the final chunk and false for every
                        // earlier one.
                        bool isLastPart = (part == totalParts - 1);
                        string text = BuildOfficialAeatRequerimientoXml(chunk, opt.RefRequerimiento, isLastPart);
                        // With one part the chosen name is used exactly. With several parts, a
                        // zero-padded suffix is added to the chosen name, so "R1.xml" becomes
                        // "R1_part001.xml", "R1_part002.xml" and so on.
                        string outPath = totalParts == 1
                            ? sfd.FileName
                            : Path.Combine(dir, baseName + "_part" + (part + 1).ToString("D3") + ext);
                        // Each part is written without a byte order mark, overwriting any existing
                        // file of the same name.
                        File.WriteAllText(outPath, text, new UTF8Encoding(false));
                    }
                }

                // The success message reports the total number of records across all parts.
                MessageBox.Show(string.Format(Lang.TMulti("SalesList.Msg.ExportAeatReqXmlOk", "AEAT requerimiento XML 导出完成。\r\n共 {0} 条记录。"), recs.Count), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportAeatReqXmlFail", "导出 AEAT requerimiento XML 失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for the requerimiento reference. It returns null when the dialog is cancelled or
        /// closed, and otherwise options holding the trimmed reference.
        /// </summary>
        private AeatRequerimientoExportOptions PromptAeatRequerimientoExportOptions()
        {
            using (Form frm = new Form())
            {
                frm.Text = Lang.TMulti("SalesList.Title.ExportAeatReqXml", "导出 AEAT requerimiento XML");
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                frm.MaximizeBox = false;
                frm.MinimizeBox = false;
                frm.ClientSize = new Size(500, 175);
                frm.Font = new System.Drawing.Font("Microsoft YaHei", 9F);
                frm.BackColor = Color.White;

                Label lbRef = new Label { Left = 16, Top = 20, Width = 430, Text = Lang.TMulti("SalesList.Label.RefRequerimiento", "AEAT requerimiento 参考号") };
                TextBox txtRef = new TextBox { Left = 16, Top = 45, Width = 440, Text = "" };
                Label lbTip = new Label { Left = 16, Top = 80, Width = 440, Height = 42, ForeColor = Color.DimGray, Text = Lang.TMulti("SalesList.Label.ReqTip", "未选中行时，将导出当前列表全部记录；每个 XML 最多 1000 条。系统会自动分包，并仅在最后一个 XML 自动写入 FinRequerimiento=S。") };

                Button btnOk = new Button { Text = Lang.TMulti("common.ok", "确定"), Width = 88, Height = 30, Left = 280, Top = 128 };
                // Only Cancel has a DialogResult. OK gets a Click handler instead, so input is
                // checked before the form closes, and Enter reaches that same check through
                // AcceptButton.
                Button btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Width = 88, Height = 30, Left = 372, Top = 128, DialogResult = DialogResult.Cancel };

                frm.Controls.Add(lbRef);
                frm.Controls.Add(txtRef);
                frm.Controls.Add(lbTip);
                frm.Controls.Add(btnOk);
                frm.Controls.Add(btnCancel);
                frm.AcceptButton = btnOk;
                frm.CancelButton = btnCancel;

                btnOk.Click += (s, e) =>
                {
                    // A blank or whitespace-only reference shows a message and keeps the dialog
                    // open with focus back in the box.
                    if (string.IsNullOrWhiteSpace(txtRef.Text))
                    {
                        MessageBox.Show(Lang.TMulti("SalesList.Msg.RefRequerimientoRequired", "请先输入 AEAT requerimiento 参考号。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        txtRef.Focus();
                        return;
                    }
                    // Setting DialogResult on a modal form already ends ShowDialog with OK. The
                    // Close call follows it.
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };

                if (frm.ShowDialog(this) != DialogResult.OK)
                    return null;

                // txtRef can still be read here because frm is disposed only when the using block
                // ends.
                return new AeatRequerimientoExportOptions
                {
                    RefRequerimiento = (txtRef.Text ?? "").Trim()
                };
            }
        }
    }
}
