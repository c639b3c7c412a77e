/*
 * Handles the actions on the sales-list grid: reading a sale's REQ flag and fiscal snapshot,
 * changing the invoice client, copying stored JSON, reprinting, emailing, gift receipts, flow and
 * daily summaries, the cash drawer and Excel export. Most actions start from dgv's current cell or
 * first selected row. They take its SalesNo plus the Cashier, ClientID and SalesDateTime cells,
 * and fall back to defaults when a cell is empty. Each database step opens its own SqlConnection
 * on _connStr against SalesHeader, with fiscal column names taken from the FiscalXxxFieldName
 * members and spliced into the SQL text. UI actions mostly catch exceptions and show a localized
 * error box through Lang.TMulti, while the helpers swallow errors and return an empty string, zero
 * or false.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Reads REQtotal first and counts the sale as REQ only when that amount is positive. Only
        /// if that query throws does it read FacturaConREQ instead. Any other failure, such as a
        /// connection error, gives false.
        /// </summary>
        private bool GetSaleReqFlagBySalesNo(string salesNo)
        {
            try
            {
                // A blank SalesNo returns before any connection is opened.
                if (string.IsNullOrWhiteSpace(salesNo)) return false;

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // 优先判断 REQtotal > 0（比 FacturaConREQ 更准）
                    try
                    {
                        // When this query succeeds it returns here even if no row matches, so the
                        // FacturaConREQ fallback runs only when this command itself throws.
                        using (SqlCommand cmd = new SqlCommand(
                            @"
SELECT ISNULL(REQtotal, 0)
FROM SalesHeader
WHERE SalesNo = @SalesNo;", conn))
                        {
                            cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                            object o = cmd.ExecuteScalar();
                            decimal req = 0;
                            // A missing row gives null, and a value that cannot be converted is
                            // treated as 0; both end as false.
                            if (o != null && o != DBNull.Value)
                            {
                                try { req = Convert.ToDecimal(o); }
                                catch { req = 0; }
                            }
                            // Only a strictly positive amount counts; e.g. 0.01 gives true, while
                            // 0 or a negative total gives false.
                            return req > 0;
                        }
                    }
                    catch
                    {
                        // 兼容：如果某些库没有 REQtotal 字段，再回退 FacturaConREQ
                    }

                    // The fallback reuses the connection that is already open.
                    using (SqlCommand cmd2 = new SqlCommand(
                        @"
SELECT ISNULL(FacturaConREQ, 0)
FROM SalesHeader
WHERE SalesNo = @SalesNo;", conn))
                    {
                        cmd2.Parameters.AddWithValue("@SalesNo", salesNo);
                        object o2 = cmd2.ExecuteScalar();
                        if (o2 == null || o2 == DBNull.Value) return false;
                        int v = 0;
                        // Numbers map directly, e.g. 1 gives true and 0 gives false; if the
                        // conversion throws, a boxed bool is mapped to 1 or 0 and anything else
                        // becomes 0.
                        try { v = Convert.ToInt32(o2); }
                        catch
                        {
                            if (o2 is bool b) v = (b ? 1 : 0);
                            else v = 0;
                        }
                        return v != 0;
                    }
                }
            }
            catch
            {
                // Connection or query errors outside the REQtotal attempt are hidden and read as
                // "no REQ".
                return false;
            }
        }

        // ====== VF 快照 ======

        private VfSnapshot ReadVfSnapshotBySalesNo(string salesNo)
        {
            // Returned with its default member values when no row matches the SalesNo.
            VfSnapshot s = new VfSnapshot();

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();
                // Each configured column is bracketed and wrapped in ISNULL. The number column is
                // cast to NVARCHAR(50), so every field reads back as text and a NULL becomes an
                // empty string.
                string sql = @"
SELECT
    ISNULL([" + FiscalSerieFieldName + @"],'') AS Serie,
    ISNULL(CONVERT(NVARCHAR(50), [" + FiscalNumeroFieldName + @"]),'') AS Numero,
    ISNULL([" + FiscalQrFieldName + @"],'') AS QR,
    ISNULL([" + FiscalEstadoFieldName + @"],'') AS Estado,
    ISNULL([" + FiscalSentJsonFieldName + @"],'') AS SentJson,
    ISNULL([" + FiscalRespJsonFieldName + @"],'') AS RespJson
FROM SalesHeader
WHERE SalesNo=@SalesNo;";
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // A null salesNo is sent as an empty string, so the lookup simply matches
                    // whatever row has an empty SalesNo, if any.
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo ?? "");
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read into the snapshot.
                        if (rd.Read())
                        {
                            s.Serie = rd["Serie"].ToString();
                            s.Numero = rd["Numero"].ToString();
                            s.QR = rd["QR"].ToString();
                            s.Estado = rd["Estado"].ToString();
                            s.SentJson = rd["SentJson"].ToString();
                            s.RespJson = rd["RespJson"].ToString();
                        }
                    }
                }
            }

            return s;
        }

        /// <summary>
        /// Writes the same six fiscal columns that ReadVfSnapshotBySalesNo reads back onto the
        /// SalesHeader row and stamps UpdateTime.
        /// </summary>
        private void WriteVfSnapshotBySalesNo(string salesNo, VfSnapshot s)
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();
                // Numero travels as text: '' stores NULL, and anything else goes through
                // TRY_CONVERT to INT, which yields NULL for non-numeric text; e.g. '123' stores
                // 123 and 'A1' stores NULL.
                string sql = @"
UPDATE SalesHeader
SET [" + FiscalSerieFieldName + @"]=@Serie,
    [" + FiscalNumeroFieldName + @"]=CASE WHEN @Numero='' THEN NULL ELSE TRY_CONVERT(INT, @Numero) END,
    [" + FiscalQrFieldName + @"]=@QR,
    [" + FiscalEstadoFieldName + @"]=@Estado,
    [" + FiscalSentJsonFieldName + @"]=@SentJson,
    [" + FiscalRespJsonFieldName + @"]=@RespJson,
    UpdateTime = GETDATE()
WHERE SalesNo=@SalesNo;";
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // Null snapshot members are sent as empty strings, so a null Numero clears the
                    // number column and the other null fields store '' rather than NULL.
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo ?? "");
                    cmd.Parameters.AddWithValue("@Serie", s.Serie ?? "");
                    cmd.Parameters.AddWithValue("@Numero", s.Numero ?? "");
                    cmd.Parameters.AddWithValue("@QR", s.QR ?? "");
                    cmd.Parameters.AddWithValue("@Estado", s.Estado ?? "");
                    cmd.Parameters.AddWithValue("@SentJson", s.SentJson ?? "");
                    cmd.Parameters.AddWithValue("@RespJson", s.RespJson ?? "");
                    // The affected row count is not checked, so an unknown SalesNo updates nothing
                    // and raises no error.
                    cmd.ExecuteNonQuery();
                }
            }
        }


        // ====== 功能：更换客户 ======
        private void ChangeInvoiceClientSelected()
        {
            try
            {
                // Fiscal 已开通时禁用此功能：
                // 规则：更换客户会导致某些客户/情况重新拿号触发补票
                if (IsFiscalEnabled)
                {
                    // The message text depends on IsTicketBaiMode; both variants end the action
                    // without touching the sale.
                    MessageBox.Show(
                        IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.ChangeClientDisabledWhenTkBai", "当前店面已开通 TicketBAI，为避免票号变化导致跳号，已禁用【更换发票客户】功能。如需更换，请先注销并重新开票（按合规流程处理）。") : Lang.TMulti("SalesList.Msg.ChangeClientDisabledWhenVf", "当前店面已开通 VeriFactu，为避免票号变化导致跳号，已禁用【更换发票客户】功能。如需更换，请先注销并重新开票（按合规流程处理）。"),
                        Lang.TMulti("SalesList.Title.Tip", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    return;
                }

                // Fiscal mode is checked before the selection, so a fiscal shop gets the disabled
                // notice even with nothing selected.
                string salesNo = GetSelectedSalesNo();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                int cid = 0;

                // The sale's REQ flag, the connection string and the TicketBAI mode are all passed
                // to the client picker.
                bool hasReq = GetSaleReqFlagBySalesNo(salesNo);
                using (FormSelectClientByReq f = new FormSelectClientByReq(_connStr, hasReq, IsTicketBaiMode))
                {
                    f.StartPosition = FormStartPosition.CenterParent;
                    // Cancelling the picker leaves the sale unchanged and shows nothing.
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    cid = f.SelectedClientId;
                }
                // A picker that closes with OK but no positive id is rejected here.
                if (cid <= 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.ClientRequired", "请选择客户。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Only ClientID and UpdateTime are written; the fiscal snapshot columns are not
                // touched.
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(
                        @"
UPDATE SalesHeader
SET ClientID = @CID,
    UpdateTime = GETDATE()
WHERE SalesNo = @SalesNo;", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                        cmd.Parameters.AddWithValue("@CID", cid);
                        cmd.ExecuteNonQuery();
                    }
                }

                MessageBox.Show(Lang.TMulti("SalesList.Msg.ChangeClientDoneSafe", "更换客户完成。"), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the grid so the new client shows up in the list.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ChangeClientFail", "更换客户失败：\n") + ex.Message,
                                Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        // 更换客户：结束


        // ====== 功能：复制 JSON ======

        private void CopyCurrentJsonCell()
        {
            // Works only on the two JSON columns. The cell text is not copied; the full value is
            // fetched from the database by the row's SalesNo.
            try
            {
                if (dgv.CurrentCell == null) return;
                int r = dgv.CurrentCell.RowIndex;
                if (r < 0) return;

                string col = dgv.CurrentCell.OwningColumn.Name;
                // Any other column is ignored silently, with no message.
                if (col != "VerifactuSentJson" && col != "VerifactuRespJson") return;

                // The column name decides between the sent JSON and the response JSON.
                string json = GetFullJsonFromDb(r, col == "VerifactuSentJson");
                // An empty result copies nothing and shows no message, and clipboard errors fall
                // into the empty catch below.
                if (!string.IsNullOrEmpty(json))
                {
                    Clipboard.SetText(json);
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.JsonCopied", "已复制JSON到剪贴板。"), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the full sent or response JSON for a grid row's SalesNo. isSent picks
        /// FiscalSentJsonFieldName over FiscalRespJsonFieldName. A blank SalesNo, a missing row or
        /// any error gives an empty string.
        /// </summary>
        private string GetFullJsonFromDb(int rowIndex, bool isSent)
        {
            try
            {
                string salesNo = GetCellString(rowIndex, "SalesNo");
                if (string.IsNullOrWhiteSpace(salesNo)) return "";

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    string col = isSent ? FiscalSentJsonFieldName : FiscalRespJsonFieldName;
                    // The column name is concatenated unbracketed into the query, unlike the
                    // snapshot methods above.
                    SqlCommand cmd = new SqlCommand("SELECT ISNULL(" + col + ",'') FROM SalesHeader WHERE SalesNo=@SalesNo", conn);
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                object o = cmd.ExecuteScalar();
                    return o == null || o == DBNull.Value ? "" : o.ToString();
                }
            }
            catch { return ""; }
        }

        // ====== 补打（回单）

        private string GetCellString(int rowIndex, string colName)
        {
            // Returns '' for a column the grid lacks, a null or DBNull value, or any exception
            // such as a row index out of range.
            try
            {
                if (!dgv.Columns.Contains(colName)) return "";
                object v = dgv.Rows[rowIndex].Cells[colName].Value;
                if (v == null || v == DBNull.Value) return "";
                return v.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the REQ total from the grid's Req column when it can be read. Otherwise it
        /// queries SalesHeader.REQtotal for salesNo, and it gives 0 when both fail.
        /// </summary>
        private decimal GetReqTotalFromRow(int rowIndex, string salesNo)
        {
            // 优先从网格列“Req”读并解析
            try
            {
                if (dgv.Columns.Contains("Req"))
                {
                    object v = dgv.Rows[rowIndex].Cells["Req"].Value;
                    if (v != null && v != DBNull.Value)
                    {
                        decimal d;
                        // Text parsing uses the current culture and is tried before
                        // Convert.ToDecimal. A value that neither can read falls through to the
                        // database query.
                        if (decimal.TryParse(v.ToString(), out d)) return d;
                        try { return Convert.ToDecimal(v); } catch { }
                    }
                }
            }
            catch { }

            // 兜底：直接查库（SalesHeader.REQtotal）
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // TOP 1 takes a single row, and ISNULL turns a NULL REQtotal into 0.
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(REQtotal,0) FROM SalesHeader WHERE SalesNo=@SalesNo", conn))
                    {
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo ?? "");
                        object v = cmd.ExecuteScalar();
                        // A missing row gives 0, and conversion or connection errors also end at
                        // the final return of 0.
                        if (v == null || v == DBNull.Value) return 0m;
                        return Convert.ToDecimal(v);
                    }
                }
            }
            catch { }

            return 0m;
        }

        // ====== 网格打印模式：支持 A4 / Ticket ======
        private bool TryGetSelectedSaleInfo(bool showMessage, out SelectedSaleInfo info)
        {
            // info stays null on every path that returns false.
            info = null;

            try
            {
                if (dgv.SelectedRows.Count == 0)
                {
                    if (showMessage)
                    {
                        MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOneReprint", "请先选择一条订单再补打。"),
                                        Lang.TMulti("SalesList.Title.Tip", "提示"),
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                    }
                    return false;
                }

                // Only the first selected row is used, even when several are selected.
                DataGridViewRow row = dgv.SelectedRows[0];

                string salesNo = row.Cells["SalesNo"].Value == null ? "" : row.Cells["SalesNo"].Value.ToString();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    if (showMessage)
                    {
                        MessageBox.Show(Lang.TMulti("SalesList.Msg.SalesNoEmptyReprint", "订单号为空，无法补打。"),
                                        Lang.TMulti("SalesList.Title.Error", "错误"),
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    }
                    return false;
                }

                // An empty sale time falls back to the current time.
                DateTime saleTime = DateTime.Now;
                if (row.Cells["SalesDateTime"].Value != null && row.Cells["SalesDateTime"].Value != DBNull.Value)
                    saleTime = Convert.ToDateTime(row.Cells["SalesDateTime"].Value);

                // An empty cashier is shown as the localized system user, with "Sistema" as the
                // default text.
                string cashierName = row.Cells["Cashier"].Value == null ? "" : row.Cells["Cashier"].Value.ToString();
                if (string.IsNullOrWhiteSpace(cashierName))
                    cashierName = Lang.TMulti("common.system", "Sistema");

                int clientId = 0;
                // ClientID stays 0 when the grid has no such column or the cell is empty.
                if (dgv.Columns.Contains("ClientID") &&
                    row.Cells["ClientID"].Value != null &&
                    row.Cells["ClientID"].Value != DBNull.Value)
                {
                    clientId = Convert.ToInt32(row.Cells["ClientID"].Value);
                }

                info = new SelectedSaleInfo
                {
                    SalesNo = salesNo,
                    SaleTime = saleTime,
                    Cashier = cashierName,
                    ClientId = clientId
                };

                return true;
            }
            catch
            {
                // Exceptions, such as a missing SalesNo or Cashier column or a date that cannot be
                // converted, return false with no message even when showMessage is true.
                return false;
            }
        }

        private void ReprintSelected()
        {
            try
            {
                SelectedSaleInfo info;
                // Passing true makes the helper report a missing selection or an empty SalesNo
                // itself.
                if (!TryGetSelectedSaleInfo(true, out info)) return;

                using (FormReprintActionPicker picker = new FormReprintActionPicker())
                {
                    // Closing the picker without OK ends the action.
                    if (picker.ShowDialog(this) != DialogResult.OK) return;

                    switch (picker.SelectedAction)
                    {
                        case ReprintActionKind.Preview:
                            // Preview and direct A4 printing both take a null final argument and
                            // ignore SaleTime.
                            A4PrintService.OpenA4SalesReceiptPreview(_connStr, info.SalesNo, info.Cashier, info.ClientId, null);
                            break;

                        case ReprintActionKind.SendEmail:
                            // Email reads the selected row again by itself rather than using info.
                            OpenSendEmailSelected();
                            break;

                        case ReprintActionKind.Ticket:
                            // Only the ticket reprint is given the sale time read from the grid.
                            ReceiptPrintService.ReprintReceipt(_connStr, info.SalesNo, info.Cashier, info.ClientId, info.SaleTime);
                            break;

                        case ReprintActionKind.A4:
                            A4PrintService.PrintA4SalesReceiptDirect(_connStr, info.SalesNo, info.Cashier, info.ClientId, null);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ReprintFail", "补打失败：\n") + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        // ====== 发送邮件（基于当前选中发票，走统一 A4 ·现代化预览 -> 发送邮件） ======

        private void OpenSendEmailSelected()
        {
            try
            {
                // Repeats the row reads of TryGetSelectedSaleInfo without the sale time, and shows
                // its own messages for each failure.
                if (dgv.SelectedRows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"),
                        Lang.TMulti("SalesList.Title.Tip", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                DataGridViewRow row = dgv.SelectedRows[0];

                // The null-conditional read turns a null cell into null, which the whitespace
                // check then rejects.
                string salesNo = row.Cells["SalesNo"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SalesNoEmpty", "订单号为空，无法操作。"),
                        Lang.TMulti("SalesList.Title.Error", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                string cashierName = row.Cells["Cashier"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(cashierName))
                    cashierName = Lang.TMulti("common.system", "Sistema");

                int clientId = 0;
                if (dgv.Columns.Contains("ClientID") &&
                    row.Cells["ClientID"].Value != null &&
                    row.Cells["ClientID"].Value != DBNull.Value)
                {
                    clientId = Convert.ToInt32(row.Cells["ClientID"].Value);
                }

                // This form is passed as the final argument, together with a null before it.
                A4PrintService.SendA4SalesReceiptEmail(_connStr, salesNo, cashierName, clientId, null, this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.SendEmailPreviewFail", "发送邮件失败：\n") + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }



        // ====== 打印礼品单 ======

        private void PrintGiftSelected()
        {
            // The selection check sits outside the try, so only the steps after it reach the error
            // box below.
            if (dgv.SelectedRows.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOneGift", "请先选择一条订单再打印礼品单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataGridViewRow r = dgv.SelectedRows[0];
                string salesNo = r.Cells["SalesNo"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SalesNoEmptyGift", "订单号为空，无法打印礼品单。"), Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                DateTime saleTime = DateTime.Now;
                if (r.Cells["SalesDateTime"].Value != null && r.Cells["SalesDateTime"].Value != DBNull.Value)
                    saleTime = Convert.ToDateTime(r.Cells["SalesDateTime"].Value);

                string cashierName = r.Cells["Cashier"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(cashierName)) cashierName = Lang.TMulti("common.system", "Sistema");

                // The gift receipt's document number is the fiscal series followed by the number,
                // e.g. series 'A' and number '15' give 'A15'. It stays empty unless both columns
                // exist in the grid.
                string salesInvoiceForDoc = "";
                string eState = "";
                if (dgv.Columns.Contains(FiscalSerieFieldName) && dgv.Columns.Contains(FiscalNumeroFieldName))
                {
                    string ser = r.Cells[FiscalSerieFieldName].Value == null ? "" : r.Cells[FiscalSerieFieldName].Value.ToString();
                    string num = r.Cells[FiscalNumeroFieldName].Value == null ? "" : r.Cells[FiscalNumeroFieldName].Value.ToString();
                    eState = dgv.Columns.Contains(FiscalEstadoFieldName) && r.Cells[FiscalEstadoFieldName].Value != null
                        ? r.Cells[FiscalEstadoFieldName].Value.ToString()
                        : "";
                    salesInvoiceForDoc = (ser + num).Trim();
                }

                // Upper-casing lets a lower-case state such as 'anulada' match the cancelled
                // states.
                string estadoU = (eState ?? "").Trim().ToUpperInvariant();
                bool isAnulada = estadoU == "ANULADA" || estadoU == "ANULADO" || estadoU == "CANCELADA" || estadoU == "CANCELADO";
                // Falls back to SalesNo when the fiscal invoice is cancelled or has no number;
                // e.g. state 'ANULADA' with 'A15' prints the SalesNo.
                string salesInvoiceForGift = (!isAnulada && !string.IsNullOrWhiteSpace(salesInvoiceForDoc)) ? salesInvoiceForDoc : salesNo;

                // The mode resolver may return Skip, which ends the action silently.
                CheckoutPrintMode mode = ResolveReceiptPrintModeForManualAction(true, Lang.TMulti("SalesList.Action.Gift", "打印礼品单"));
                if (mode == CheckoutPrintMode.Skip) return;

                if (mode == CheckoutPrintMode.A4)
                {
                    // A false result here shows a notice and returns, so the ticket printer is not
                    // tried as a fallback.
                    if (!TryInvokeA4GiftReceipt(salesNo, cashierName, saleTime, salesInvoiceForGift))
                        MessageBox.Show(Lang.TMulti("SalesList.Msg.GiftA4NotSupported", "当前已选择 A4 打印，但未找到 A4 礼品单打印方法。\n请确认 A4PrintService 中已实现对应方法。"),
                                        Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Any mode other than Skip or A4 prints the gift receipt as a ticket.
                ReceiptPrintService.PrintGiftReceipt(_connStr, salesNo, cashierName, saleTime, salesInvoiceForGift);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.GiftFail", "打印礼品单失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ====== 打印流水 ======

        private void PrintFlow()
        {
            // The permission check runs before the empty-grid check.
            if (!RequireSalesStatsPermission()) return;
            if (dgv.Rows.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.NoDataPrint", "当前没有数据可打印。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Collects SalesNo and GrandTotal pairs in grid order for the flow report.
                var list = new System.Collections.Generic.List<(string salesNo, decimal total)>();
                foreach (DataGridViewRow row in dgv.Rows)
                {
                    // Skips the grid's new-row placeholder and rows without a SalesNo.
                    if (row.IsNewRow) continue;

                    string salesNo = row.Cells["SalesNo"].Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(salesNo)) continue;

                    decimal total = 0m;
                    // An empty GrandTotal counts as 0; a value that cannot be converted aborts the
                    // whole print with the error box.
                    if (row.Cells["GrandTotal"].Value != null && row.Cells["GrandTotal"].Value != DBNull.Value)
                        total = Convert.ToDecimal(row.Cells["GrandTotal"].Value);

                    list.Add((salesNo, total));
                }

                // Only the date part of each picker is passed, so the report covers whole days.
                ReceiptPrintService.PrintSalesFlow(_connStr, dtFrom.Value.Date, dtTo.Value.Date, list);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.FlowFail", "打印流水失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PrintDailySummary()
        {
            try
            {
                // Users without sales-stats rights are limited to today and to their own UserID. A
                // scope of 0 means all users.
                bool canViewSales = CanUseSalesStatsActions;
                DateTime fromDate = canViewSales ? dtFrom.Value.Date : DateTime.Today;
                DateTime toDate = canViewSales ? dtTo.Value.Date : DateTime.Today;
                int userScope = canViewSales ? 0 : CurrentUser.UserID;

                bool includeExcluded = false;
                // The prompt appears only when excluded sales exist; otherwise they are left out
                // without asking.
                int excludedCount = CountExcludedStatSales(fromDate, toDate, userScope);
                if (excludedCount > 0)
                {
                    DialogResult ask = MessageBox.Show(
                        string.Format(Lang.TMulti("SalesList.Msg.DailyHasExcluded", "当前汇总范围内有 {0} 张已标记为【不统计】的单子。\n\n点【是】：包含排除单打印汇总\n点【否】：不包含排除单打印汇总\n点【取消】：取消打印"), excludedCount),
                        Lang.TMulti("SalesList.Title.DailyExcludedConfirm", "打印汇总"),
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    if (ask == DialogResult.Cancel) return;
                    // Yes includes the excluded sales, No leaves them out, and Cancel has already
                    // returned.
                    includeExcluded = (ask == DialogResult.Yes);
                }

                ReceiptPrintService.PrintDailySummary(_connStr, fromDate, toDate, includeExcluded, userScope);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.DailyFail", "打印汇总失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private int CountExcludedStatSales(DateTime fromDate, DateTime toDate, int userId)
        {
            // Builds a half-open range of whole days. From and to on the same day cover midnight
            // of that day up to, but not including, the next midnight.
            DateTime d1 = fromDate.Date;
            DateTime d2 = toDate.Date.AddDays(1);

            // StatFlag -1 marks a sale as excluded from statistics. A userId of 0 or less counts
            // all users. Sales in a cancelled VeriFactu or TicketBAI state are not counted.
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand(@"
SELECT COUNT(1)
FROM SalesHeader
WHERE SalesDateTime >= @d1 AND SalesDateTime < @d2
  AND ISNULL(StatFlag,0) = -1
  AND (@UserID <= 0 OR UserID = @UserID)
  AND ISNULL(VerifactuEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO')
  AND ISNULL(TicketBAIEstado,'') NOT IN ('ANULADA','ANULADO','CANCELADA','CANCELADO');", conn))
            {
                cmd.Parameters.AddWithValue("@d1", d1);
                cmd.Parameters.AddWithValue("@d2", d2);
                cmd.Parameters.AddWithValue("@UserID", userId);
                conn.Open();
                object o = cmd.ExecuteScalar();
                // A null result is read as 0.
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        private void OpenTerminalAction()
        {
            // Drawer errors are swallowed, so the action fails without any message.
            try { ReceiptPrintService.OpenCashDrawer(); } catch { }
        }

        #region 功能：导出Excel

        private void ExportToExcel()
        {
            // The permission check comes first, so a user without rights never sees the empty-data
            // message.
            if (!RequireSalesStatsPermission()) return;

            try
            {
                if (dgv == null || dgv.Rows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NoDataExport", "没有数据可导出。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = Lang.TMulti("SalesList.ExportExcel.Filter", "Excel 文件 (*.xls)|*.xls");
                    // The default name joins the cleaned shop tax number and both dates; e.g. an
                    // empty tax number gives Facturas_SINNIF_yyyyMMdd_yyyyMMdd.xls with the picker
                    // dates filled in.
                    string fileShopTaxNo = CleanExcelFileNamePart(GetExcelShopTaxNo());
                    // A null date picker falls back to today's date.
                    string fileDateFrom = dtFrom != null ? dtFrom.Value.Date.ToString("yyyyMMdd") : DateTime.Today.ToString("yyyyMMdd");
                    string fileDateTo = dtTo != null ? dtTo.Value.Date.ToString("yyyyMMdd") : DateTime.Today.ToString("yyyyMMdd");
                    sfd.FileName = "Facturas_" + (string.IsNullOrWhiteSpace(fileShopTaxNo) ? "SINNIF" : fileShopTaxNo)
                        + "_" + fileDateFrom + "_" + fileDateTo + ".xls";
                    sfd.Title = Lang.TMulti("SalesList.Title.ExportExcel", "导出Excel");

                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    // 旧界面没有“隐藏 REQ+”开关，默认保持导出显示双行。
                    bool hideReqPlus = false;
                    // Writes to the path chosen in the dialog; write errors reach the catch below
                    // and no success message is shown.
                    WriteSalesListExcelXml2003(sfd.FileName, hideReqPlus);

                    MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportOk", "导出完成。"), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ExportExcelFail", "导出Excel失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

    }
}
