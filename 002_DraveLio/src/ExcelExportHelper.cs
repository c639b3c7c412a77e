/*
 * Saves the visible rows of a DataGridView as an HTML table with inline CSS under an .xls file
 * name, in a form Excel can open. Both public exports follow the same flow. They count the
 * exportable rows and stop with a message if there are none, ask for a path, sum the quantity and
 * amount columns, build the markup in a StringBuilder, write it as UTF-8 and then confirm. The
 * private helpers choose which rows and columns count, map visible-column positions back to cells,
 * parse and format numbers, and escape text. Total-column positions are counted among visible
 * columns only, so every helper that passes them around relies on that numbering.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace DraveLio
{
    /// <summary>
    /// Holds no state, so each call reads the grid as it is at the moment of the call.
    /// </summary>
    internal static class ExcelExportHelper
    {
        /// <summary>
        /// Produces a plain list export. The title row, the metadata rows and the footer totals row
        /// can each be switched off with its flag. The page turns to landscape when the grid has
        /// many columns.
        /// </summary>
        public static void ExportGridToExcel(DataGridView dgv, string title, string defaultFileName, string[,] meta, bool skipNewRow = false, bool includeTitle = true, bool includeMeta = true, bool includeFooterSummary = true)
        {
            if (dgv == null) return;

            // Counting happens before the dialog opens, so an empty grid gets a message instead of
            // a save prompt. The count uses the same filter as the body loop, so it matches the
            // rows that are written.
            int exportableRows = 0;
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (IsExportableRow(dgv, row, skipNewRow)) exportableRows++;
            }

            if (exportableRows <= 0)
            {
                MessageBox.Show(Lang.TMulti("common.no_data_export", "当前没有可导出的数据。"), Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = Lang.TMulti("common.export_excel", "导出Excel");
                sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                sfd.FileName = defaultFileName;

                // Cancelling leaves the method here, so nothing is written and the success message
                // further down is never shown.
                if (sfd.ShowDialog() != DialogResult.OK) return;

                int visibleColCount = GetVisibleColumnCount(dgv);
                // With more than six visible columns the page switches to landscape and the table
                // widens from 190mm to 277mm. These widths are the A4 width of 210mm or 297mm
                // minus the two 10mm margins.
                bool useLandscape = visibleColCount > 6;

                decimal footerQty = 0m;
                decimal footerAmount = 0m;
                // The results are positions among visible columns, not DataGridViewColumn.Index,
                // and are -1 when nothing matches. The first visible column that matches any
                // listed name wins.
                int qtyColIndex = FindVisibleColumnIndex(dgv, "TotalQty", "Quantity", "Qty");
                int amountColIndex = FindVisibleColumnIndex(dgv, "TotalAmount", "Amount");

                if (includeFooterSummary)
                {
                    // When the footer is off, the totals stay at zero and are never used.
                    CalculateFooterTotals(dgv, skipNewRow, qtyColIndex, amountColIndex, out footerQty, out footerAmount);
                }

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("<html>");
                sb.AppendLine("<head>");
                sb.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
                sb.AppendLine("<style>");
                sb.AppendLine("@page{size:A4 " + (useLandscape ? "landscape" : "portrait") + ";margin:10mm;}");
                sb.AppendLine("body{font-family:Microsoft YaHei,Arial;font-size:11px;margin:0;padding:0;}");
                sb.AppendLine("table.export{border-collapse:collapse;table-layout:fixed;width:" + (useLandscape ? "277mm" : "190mm") + ";max-width:" + (useLandscape ? "277mm" : "190mm") + ";}");
                sb.AppendLine("td,th{border:1px solid #666;padding:5px 6px;word-wrap:break-word;overflow-wrap:break-word;}");
                sb.AppendLine("th{background:#f2f2f2;text-align:center;font-weight:bold;}");
                sb.AppendLine(".title{font-size:16px;font-weight:bold;border:none;padding:6px 0 10px 0;text-align:left;}");
                sb.AppendLine(".meta-label{font-weight:bold;background:#fafafa;width:28mm;}");
                sb.AppendLine(".meta-value{text-align:left;}");
                sb.AppendLine(".num{text-align:right;}");
                sb.AppendLine(".footer-label{font-weight:bold;text-align:right;background:#fafafa;}");
                sb.AppendLine(".footer-num{font-weight:bold;text-align:right;background:#fafafa;}");
                sb.AppendLine("</style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("<table class=\"export\">");

                if (includeTitle && !string.IsNullOrWhiteSpace(title))
                {
                    // The colspan is the visible column count, which is at least 1, so the title
                    // always covers the full table width.
                    sb.AppendLine("<tr><td class=\"title\" colspan=\"" + visibleColCount + "\">" + HtmlEncode(title) + "</td></tr>");
                }

                if (includeMeta && meta != null)
                {
                    int rows = meta.GetLength(0);
                    for (int i = 0; i < rows; i++)
                    {
                        string key = meta[i, 0] ?? "";
                        string val = meta[i, 1] ?? "";
                        // Metadata is read as [row, 0] for the key and [row, 1] for the value, so
                        // its second dimension needs at least two entries. Null entries are
                        // treated as empty, and a row whose key and value are both blank is left
                        // out.
                        if (!string.IsNullOrWhiteSpace(key) || !string.IsNullOrWhiteSpace(val))
                        {
                            // The value cell spans the columns after the label. With 5 visible
                            // columns, the label takes 1 column and the value spans 4.
                            sb.AppendLine("<tr><td class=\"meta-label\">" + HtmlEncode(key) + "</td><td class=\"meta-value\" colspan=\"" + Math.Max(1, visibleColCount - 1) + "\">" + HtmlEncode(val) + "</td></tr>");
                        }
                    }
                }

                sb.AppendLine("<tr>");
                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    if (!col.Visible) continue;
                    sb.AppendLine("<th>" + HtmlEncode(col.HeaderText) + "</th>");
                }
                sb.AppendLine("</tr>");

                foreach (DataGridViewRow row in dgv.Rows)
                {
                    if (!IsExportableRow(dgv, row, skipNewRow)) continue;

                    sb.AppendLine("<tr>");
                    foreach (DataGridViewColumn col in dgv.Columns)
                    {
                        if (!col.Visible) continue;

                        // Cells are looked up by the grid's own column index, unlike the visible
                        // positions used for the totals.
                        string cellText = GetCellText(row.Cells[col.Index].Value);
                        bool isNumeric = IsNumericColumn(col);
                        // Right alignment is decided by the column name alone, whatever type the
                        // cell value has.
                        sb.AppendLine("<td" + (isNumeric ? " class=\"num\"" : "") + ">" + HtmlEncode(cellText) + "</td>");
                    }
                    sb.AppendLine("</tr>");
                }

                if (includeFooterSummary)
                {
                    AppendFooterSummary(sb, visibleColCount, qtyColIndex, amountColIndex, footerQty, footerAmount);
                }
                sb.AppendLine("</table>");

                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                // An existing file at the chosen path is overwritten. Errors from writing are not
                // caught here and reach the caller.
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
            }

            MessageBox.Show(Lang.TMulti("common.export_success", "导出成功。"), Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds a printable stock-in document on a fixed portrait A4 page. It has a heading,
        /// metadata laid out two pairs per row, the product lines, a totals box, a remark box and
        /// four signature lines. Totals are always computed here, because they also decide the
        /// heading.
        /// </summary>
        public static void ExportStockInDocumentToExcel(DataGridView dgv, string title, string defaultFileName, string[,] meta, bool skipNewRow = true, string remark = "")
        {
            if (dgv == null) return;

            int exportableRows = 0;
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (IsExportableRow(dgv, row, skipNewRow)) exportableRows++;
            }

            if (exportableRows <= 0)
            {
                MessageBox.Show(Lang.TMulti("common.no_data_export", "当前没有可导出的数据。"), Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = Lang.TMulti("common.export_excel", "导出Excel");
                sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                sfd.FileName = defaultFileName;

                if (sfd.ShowDialog() != DialogResult.OK) return;

                decimal footerQty, footerAmount;
                footerQty = 0m;
                footerAmount = 0m;

                int visibleColCount = GetVisibleColumnCount(dgv);
                int qtyColIndex = FindVisibleColumnIndex(dgv, "TotalQty", "Quantity", "Qty");
                int amountColIndex = FindVisibleColumnIndex(dgv, "TotalAmount", "Amount");
                CalculateFooterTotals(dgv, skipNewRow, qtyColIndex, amountColIndex, out footerQty, out footerAmount);

                // A negative total in either sum selects the return-document heading, otherwise
                // the purchase heading is used. For example, a quantity of -3 with an amount of 0
                // selects the return heading.
                string documentName = footerQty < 0m || footerAmount < 0m ? Lang.TMulti("stockin.export_return_doc", "采购退货单") : Lang.TMulti("stockin.export_purchase_doc", "采购入库单");
                string summaryTitle = Lang.TMulti("stockin.export_summary_title", "结算汇总");
                string remarkTitle = Lang.TMulti("stockin.export_remark_title", "备注信息");
                string preparedBy = Lang.TMulti("stockin.export_sign_prepared", "制单人");
                string checkedBy = Lang.TMulti("stockin.export_sign_checked", "审核");
                string supplierSign = Lang.TMulti("stockin.export_sign_supplier", "供应商签字");
                string warehouseSign = Lang.TMulti("stockin.export_sign_warehouse", "仓库签收");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<html>");
                sb.AppendLine("<head>");
                sb.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
                sb.AppendLine("<style>");
                sb.AppendLine("@page{size:A4 portrait;margin:10mm;}");
                sb.AppendLine("body{font-family:Microsoft YaHei,Arial;font-size:11px;color:#222;margin:0;padding:0;}");
                sb.AppendLine("table.sheet{border-collapse:collapse;table-layout:fixed;width:190mm;max-width:190mm;}");
                sb.AppendLine("td,th{border:1px solid #444;padding:6px 7px;word-wrap:break-word;overflow-wrap:break-word;vertical-align:middle;}");
                sb.AppendLine(".no-border{border:none !important;padding:0;}");
                sb.AppendLine(".doc-title{font-size:18px;font-weight:bold;text-align:center;border:none;padding:0 0 2mm 0;}");
                sb.AppendLine(".doc-subtitle{font-size:11px;text-align:center;border:none;color:#555;padding:0 0 4mm 0;}");
                sb.AppendLine(".section{font-size:12px;font-weight:bold;background:#f5f5f5;text-align:left;}");
                sb.AppendLine(".label{background:#fafafa;font-weight:bold;width:22mm;}");
                sb.AppendLine(".value{text-align:left;}");
                sb.AppendLine(".head{background:#efefef;font-weight:bold;text-align:center;}");
                sb.AppendLine(".num{text-align:right;}");
                sb.AppendLine(".summary-box td{border:1px solid #444;padding:6px 7px;}");
                sb.AppendLine(".summary-label{background:#fafafa;font-weight:bold;}");
                sb.AppendLine(".summary-value{text-align:right;font-weight:bold;}");
                sb.AppendLine(".remark-box{height:18mm;vertical-align:top;}");
                sb.AppendLine(".sign-label{font-weight:bold;border:none;padding-top:8mm;}");
                sb.AppendLine(".sign-line{border:none;border-bottom:1px solid #444;height:10mm;}");
                sb.AppendLine("</style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("<table class=\"sheet\">");

                // The span is at least 6 because the metadata and signature rows are laid out as
                // six columns: a label plus a two-column value, twice. A grid with 4 visible
                // columns still gets 6-column headings.
                sb.AppendLine("<tr><td class=\"doc-title\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(documentName) + "</td></tr>");
                if (!string.IsNullOrWhiteSpace(title))
                {
                    sb.AppendLine("<tr><td class=\"doc-subtitle\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(title) + "</td></tr>");
                }

                sb.AppendLine("<tr><td class=\"section\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(Lang.TMulti("stockin.export_doc_info", "单据信息")) + "</td></tr>");

                if (meta != null)
                {
                    int metaRows = meta.GetLength(0);
                    // Moves forward two metadata entries at a time, with entry i on the left and
                    // entry i+1 on the right. Three entries give two table rows, and the second
                    // row has an empty right-hand pair.
                    for (int i = 0; i < metaRows; i += 2)
                    {
                        string leftKey = meta[i, 0] ?? "";
                        string leftVal = meta[i, 1] ?? "";
                        string rightKey = i + 1 < metaRows ? meta[i + 1, 0] ?? "" : "";
                        string rightVal = i + 1 < metaRows ? meta[i + 1, 1] ?? "" : "";

                        sb.AppendLine("<tr>" +
                            "<td class=\"label\">" + HtmlEncode(leftKey) + "</td>" +
                            "<td class=\"value\" colspan=\"2\">" + HtmlEncode(leftVal) + "</td>" +
                            "<td class=\"label\">" + HtmlEncode(rightKey) + "</td>" +
                            "<td class=\"value\" colspan=\"2\">" + HtmlEncode(rightVal) + "</td>" +
                            "</tr>");
                    }
                }

                sb.AppendLine("<tr><td class=\"section\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(Lang.TMulti("stockin.export_product_list", "产品明细")) + "</td></tr>");
                sb.AppendLine("<tr>");
                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    if (!col.Visible) continue;
                    sb.AppendLine("<th class=\"head\">" + HtmlEncode(col.HeaderText) + "</th>");
                }
                sb.AppendLine("</tr>");

                foreach (DataGridViewRow row in dgv.Rows)
                {
                    if (!IsExportableRow(dgv, row, skipNewRow)) continue;

                    sb.AppendLine("<tr>");
                    foreach (DataGridViewColumn col in dgv.Columns)
                    {
                        if (!col.Visible) continue;
                        string cellText = GetCellText(row.Cells[col.Index].Value);
                        bool isNumeric = IsNumericColumn(col);
                        sb.AppendLine("<td" + (isNumeric ? " class=\"num\"" : "") + ">" + HtmlEncode(cellText) + "</td>");
                    }
                    sb.AppendLine("</tr>");
                }

                // The totals box is a separate table nested inside one borderless cell that spans
                // the full width. The margin-left:auto setting pushes its 90mm width to the right
                // edge.
                sb.AppendLine("<tr><td class=\"no-border\" colspan=\"" + Math.Max(visibleColCount, 6) + "\" style=\"padding-top:4mm;\">");
                sb.AppendLine("<table class=\"sheet summary-box\" style=\"width:90mm;margin-left:auto;\">");
                sb.AppendLine("<tr><td class=\"section\" colspan=\"2\">" + HtmlEncode(summaryTitle) + "</td></tr>");
                // The quantity uses "0.##", which drops trailing zeros, so 12.50 becomes "12.5".
                // The amount uses "0.00", so 12 becomes "12.00". Both use the current culture's
                // decimal separator.
                sb.AppendLine("<tr><td class=\"summary-label\">" + HtmlEncode(Lang.TMulti("stockin.export_total_qty", "数量合计")) + "</td><td class=\"summary-value\">" + HtmlEncode(footerQty.ToString("0.##")) + "</td></tr>");
                sb.AppendLine("<tr><td class=\"summary-label\">" + HtmlEncode(Lang.TMulti("stockin.export_total_amount", "金额合计")) + "</td><td class=\"summary-value\">" + HtmlEncode(footerAmount.ToString("0.00")) + "</td></tr>");
                sb.AppendLine("</table>");
                sb.AppendLine("</td></tr>");

                sb.AppendLine("<tr><td class=\"section\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(remarkTitle) + "</td></tr>");
                // Line breaks in the remark become <br/> through HtmlEncode. The default empty
                // remark leaves a blank box of fixed height.
                sb.AppendLine("<tr><td class=\"remark-box\" colspan=\"" + Math.Max(visibleColCount, 6) + "\">" + HtmlEncode(remark) + "</td></tr>");

                // Each signature row holds two label cells and two underline cells of two columns
                // each, which matches the six-column grid.
                sb.AppendLine("<tr>");
                sb.AppendLine("<td class=\"sign-label\">" + HtmlEncode(preparedBy) + "</td><td class=\"sign-line\" colspan=\"2\">&nbsp;</td>");
                sb.AppendLine("<td class=\"sign-label\">" + HtmlEncode(checkedBy) + "</td><td class=\"sign-line\" colspan=\"2\">&nbsp;</td>");
                sb.AppendLine("</tr>");
                sb.AppendLine("<tr>");
                sb.AppendLine("<td class=\"sign-label\">" + HtmlEncode(supplierSign) + "</td><td class=\"sign-line\" colspan=\"2\">&nbsp;</td>");
                sb.AppendLine("<td class=\"sign-label\">" + HtmlEncode(warehouseSign) + "</td><td class=\"sign-line\" colspan=\"2\">&nbsp;</td>");
                sb.AppendLine("</tr>");

                sb.AppendLine("</table>");
                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
            }

            MessageBox.Show(Lang.TMulti("common.export_success", "导出成功。"), Lang.TMulti("common.info", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A row counts only if it is visible, is not the placeholder new row when skipNewRow is
        /// set, and has at least one visible cell with non-whitespace text. Blank rows, and rows
        /// with data only in hidden columns, are dropped. Counting, output and totals all call this
        /// method, so they always agree on the same rows.
        /// </summary>
        private static bool IsExportableRow(DataGridView dgv, DataGridViewRow row, bool skipNewRow)
        {
            if (row == null) return false;
            if (!row.Visible) return false;
            if (skipNewRow && row.IsNewRow) return false;

            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (!col.Visible) continue;
                string cellText = GetCellText(row.Cells[col.Index].Value);
                if (!string.IsNullOrWhiteSpace(cellText)) return true;
            }

            return false;
        }

        /// <summary>
        /// The result is never below 1, so colspans never become 0 even when every column is
        /// hidden.
        /// </summary>
        private static int GetVisibleColumnCount(DataGridView dgv)
        {
            int n = 0;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (col.Visible) n++;
            }
            return Math.Max(1, n);
        }

        /// <summary>
        /// Compares each name with both Name and DataPropertyName, ignoring case. With columns Id
        /// (hidden), Code and Qty, asking for "Qty" returns 1, because the hidden column is not
        /// counted.
        /// </summary>
        private static int FindVisibleColumnIndex(DataGridView dgv, params string[] names)
        {
            int visibleIndex = -1;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (!col.Visible) continue;
                visibleIndex++;
                foreach (string name in names)
                {
                    if (string.Equals(col.Name, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(col.DataPropertyName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return visibleIndex;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Cells that are empty or fail to parse add nothing to the sums. A column index of -1
        /// leaves its total at 0.
        /// </summary>
        private static void CalculateFooterTotals(DataGridView dgv, bool skipNewRow, int qtyColIndex, int amountColIndex, out decimal qty, out decimal amount)
        {
            qty = 0m;
            amount = 0m;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (!IsExportableRow(dgv, row, skipNewRow)) continue;

                decimal d;
                if (qtyColIndex >= 0 && TryGetDecimal(GetVisibleCellValueByVisibleIndex(dgv, row, qtyColIndex), out d))
                {
                    qty += d;
                }

                if (amountColIndex >= 0 && TryGetDecimal(GetVisibleCellValueByVisibleIndex(dgv, row, amountColIndex), out d))
                {
                    amount += d;
                }
            }
        }

        /// <summary>
        /// Walks the columns in the same order as FindVisibleColumnIndex to turn a visible position
        /// back into a cell. It returns null when the position is past the last visible column.
        /// </summary>
        private static object GetVisibleCellValueByVisibleIndex(DataGridView dgv, DataGridViewRow row, int visibleIndex)
        {
            int current = -1;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (!col.Visible) continue;
                current++;
                if (current == visibleIndex)
                {
                    return row.Cells[col.Index].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes nothing when neither total column was found. Otherwise a label cell covers the
        /// columns before the first total column, and one cell follows for each remaining visible
        /// column, with each total placed under its own column.
        /// </summary>
        private static void AppendFooterSummary(StringBuilder sb, int visibleColCount, int qtyColIndex, int amountColIndex, decimal qty, decimal amount)
        {
            if (qtyColIndex < 0 && amountColIndex < 0) return;

            // With 6 visible columns, qty at 3 and amount at 5, labelSpan is 3. The label spans 3
            // columns and the loop then writes positions 3, 4 and 5 as qty, blank and amount,
            // giving 6 columns in all.
            int labelSpan = qtyColIndex >= 0 && amountColIndex >= 0 ? Math.Min(qtyColIndex, amountColIndex) : Math.Max(qtyColIndex, amountColIndex);
            if (labelSpan < 0) labelSpan = Math.Max(0, visibleColCount - 1);
            int labelColSpan = Math.Max(1, labelSpan);

            sb.AppendLine("<tr>");
            sb.AppendLine("<td class=\"footer-label\" colspan=\"" + labelColSpan + "\">" + HtmlEncode(Lang.TMulti("common.summary", "汇总")) + "</td>");
            for (int i = labelSpan; i < visibleColCount; i++)
            {
                if (i == qtyColIndex)
                {
                    sb.AppendLine("<td class=\"footer-num\">" + HtmlEncode(qty.ToString("0.##")) + "</td>");
                }
                else if (i == amountColIndex)
                {
                    sb.AppendLine("<td class=\"footer-num\">" + HtmlEncode(amount.ToString("0.00")) + "</td>");
                }
                else
                {
                    sb.AppendLine("<td class=\"footer-num\"></td>");
                }
            }
            sb.AppendLine("</tr>");
        }

        /// <summary>
        /// Looks for a substring in the lowercased name plus data property name. "UnitPrice" and
        /// "Subtotal" both count as numeric, through "price" and "total".
        /// </summary>
        private static bool IsNumericColumn(DataGridViewColumn col)
        {
            string key = (col == null ? "" : col.Name + "|" + col.DataPropertyName).ToLowerInvariant();
            return key.Contains("qty") || key.Contains("quantity") || key.Contains("amount") || key.Contains("price") || key.Contains("total");
        }

        /// <summary>
        /// Decimal values are returned as they are. Other values are tried first as invariant text
        /// and then in the current culture. NumberStyles.Any also accepts thousands separators,
        /// currency symbols and parentheses, so "1,234.5" parses as 1234.5 in the invariant
        /// culture.
        /// </summary>
        private static bool TryGetDecimal(object value, out decimal result)
        {
            if (value == null || value == DBNull.Value)
            {
                result = 0m;
                return false;
            }

            if (value is decimal)
            {
                result = (decimal)value;
                return true;
            }

            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ||
                   decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Dates use a fixed pattern. Fractional types are shown with at most two decimals, so
        /// 3.14159 appears as 3.14, while the totals add the raw values. Other types go through
        /// Convert.ToString in the current culture.
        /// </summary>
        private static string GetCellText(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            if (value is decimal) return ((decimal)value).ToString("0.##");
            if (value is double) return ((double)value).ToString("0.##");
            if (value is float) return ((float)value).ToString("0.##");
            return Convert.ToString(value);
        }

        /// <summary>
        /// "&amp;" is replaced first so the entities added afterwards are not escaped twice. "\r\n"
        /// is handled before "\n", so a CRLF becomes a single &lt;br/&gt; with no stray carriage
        /// return. Null or empty input returns "".
        /// </summary>
        private static string HtmlEncode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&#39;")
                    .Replace("\r\n", "<br/>")
                    .Replace("\n", "<br/>");
        }
    }
}
