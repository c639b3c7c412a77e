/*
 * Runs the fiscal actions (VeriFactu or TicketBAI) for rows of the sales grid `dgv`. These actions
 * are upload, resend, cancel and conversion of a simplified invoice into a full FC invoice, backed
 * by small helpers that read grid fields and ShopInfo flags through `_connStr`. Upload and resend
 * share one path: call ResendFiscalBySalesNo, check its result with EnsureFiscalCallSucceeded,
 * then possibly rewrite SalesDocType through SyncSalesDocTypeAfterFiscalUpload. Conversion runs in
 * a fixed order: snapshot the old fiscal data, assign the next FC number and clear the fiscal
 * columns in a serializable transaction, then upload the new invoice. After that it cancels the
 * old one, and restores snapshots whenever a later step fails. IsTicketBaiMode and IsFiscalEnabled
 * choose between the two systems throughout, and LoadData refreshes the grid after each action.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Maps a sale's document type to the type it should have after a successful upload. With
        /// fiscal off the input comes back unchanged. Otherwise 2 stays 2 and every other value
        /// becomes 0. For example 1 → 0, 0 → 0 and 7 → 0.
        /// </summary>
        private int ResolveDocTypeAfterFiscalUpload(int currentSalesDocType)
        {
            if (!IsFiscalEnabled) return currentSalesDocType;

            if (currentSalesDocType == 2) return 2;
            if (currentSalesDocType == 1) return 0;

            return 0;
        }

        /// <summary>
        /// Writes SalesDocType and refreshes UpdateTime for every SalesHeader row with this
        /// SalesNo, on its own connection outside any transaction. A blank SalesNo does nothing,
        /// and a SalesNo that matches no row is silently a no-op.
        /// </summary>
        private void UpdateSalesDocTypeBySalesNo(string salesNo, int salesDocType)
        {
            if (string.IsNullOrWhiteSpace(salesNo)) return;

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand(@"
UPDATE SalesHeader
SET SalesDocType = @SalesDocType,
    UpdateTime = GETDATE()
WHERE SalesNo = @SalesNo;", conn))
                {
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                    cmd.Parameters.AddWithValue("@SalesDocType", salesDocType);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes only when the resolved type differs from the old one, so fiscal-off, type 0 and
        /// type 2 sales cause no database call. Example with fiscal on: old 1 resolves to 0, so
        /// SalesHeader is updated to 0.
        /// </summary>
        private void SyncSalesDocTypeAfterFiscalUpload(string salesNo, int oldSalesDocType)
        {
            int newSalesDocType = ResolveDocTypeAfterFiscalUpload(oldSalesDocType);
            if (newSalesDocType != oldSalesDocType)
            {
                UpdateSalesDocTypeBySalesNo(salesNo, newSalesDocType);
            }
        }

        /// <summary>
        /// Any exception from GetRowSalesDocType makes the row count as not simplified rather than
        /// stopping the caller.
        /// </summary>
        private bool IsSimplifiedInvoiceRow(int rowIndex)
        {
            try { return GetRowSalesDocType(rowIndex) == 0; } catch { return false; }
        }

        /// <summary>
        /// Reads one column of the grid row's bound DataRowView, that is the in-memory data, not
        /// the database. It returns "" for an out-of-range index, an unbound row, a missing column,
        /// null, DBNull or any exception. Callers therefore cannot tell an absent column from an
        /// empty value.
        /// </summary>
        private string GetRowFieldString(int rowIndex, string fieldName)
        {
            try
            {
                if (rowIndex < 0 || rowIndex >= dgv.Rows.Count) return "";
                DataRowView drv = dgv.Rows[rowIndex].DataBoundItem as DataRowView;
                if (drv == null) return "";
                if (!drv.DataView.Table.Columns.Contains(fieldName)) return "";
                object v = drv[fieldName];
                if (v == null || v == DBNull.Value) return "";
                return v.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns FiscalMode from the first row SELECT TOP 1 yields. No row, NULL, a value
        /// Convert.ToInt32 rejects, or a connection error all give 0.
        /// </summary>
        private int ReadShopFiscalModeSafe()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(FiscalMode, 0) FROM dbo.ShopInfo;", conn))
                    {
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return 0;
                        return Convert.ToInt32(o);
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Accepts the column as bool, as any nonzero byte/short/int/long, or as text equal to "1",
        /// "true" or "yes" (trimmed, case-insensitive). Examples: int 2 → true, string " Yes " →
        /// true, string "2" → false. No row, NULL or any error returns false.
        /// </summary>
        private bool ReadShopVerifactuEnabledSafe()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(VerifactuEnabled, 0) FROM dbo.ShopInfo;", conn))
                    {
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return false;

                        if (o is bool) return (bool)o;
                        if (o is byte) return ((byte)o) != 0;
                        if (o is short) return ((short)o) != 0;
                        if (o is int) return ((int)o) != 0;
                        if (o is long) return ((long)o) != 0;

                        string s = Convert.ToString(o)?.Trim();
                        if (string.IsNullOrEmpty(s)) return false;
                        return s == "1"
                            || s.Equals("true", StringComparison.OrdinalIgnoreCase)
                            || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies the same type and text rules as ReadShopVerifactuEnabledSafe, but to the
        /// TicketBAIEnabled column, and also falls back to false on NULL, no row or error.
        /// </summary>
        private bool ReadShopTicketBAIEnabledSafe()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(TicketBAIEnabled, 0) FROM dbo.ShopInfo;", conn))
                    {
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return false;

                        if (o is bool) return (bool)o;
                        if (o is byte) return ((byte)o) != 0;
                        if (o is short) return ((short)o) != 0;
                        if (o is int) return ((int)o) != 0;
                        if (o is long) return ((long)o) != 0;

                        string s = Convert.ToString(o)?.Trim();
                        if (string.IsNullOrEmpty(s)) return false;
                        return s == "1"
                            || s.Equals("true", StringComparison.OrdinalIgnoreCase)
                            || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch { return false; }
        }

        // 按行判断是否值得尝试调用当前制度（VF/TBAI）重传；主要用于历史从未上传成功的记录
        private bool IsVerifactuLikelyEnabledForRow(int rowIndex)
        {
            try
            {
                if (IsTicketBaiMode)
                {
                    // TicketBAI 模式：以 TicketBAI 字段为主
                    string tbEstado = GetRowFieldString(rowIndex, "TicketBAIEstado");
                    string tbSerie = GetRowFieldString(rowIndex, "TicketBAISerie");
                    string tbNumero = GetRowFieldString(rowIndex, "TicketBAINumero");
                    // Any one non-blank field is enough: a row holding only an Estado value, with
                    // no Serie or Numero, still returns true.
                    return
                        !string.IsNullOrWhiteSpace(tbEstado) ||
                        !string.IsNullOrWhiteSpace(tbSerie) ||
                        !string.IsNullOrWhiteSpace(tbNumero);
                }

                // VF 模式：以 VerifactuNumero 序号为核心
                string vfNumber = GetRowFieldString(rowIndex, "VerifactuNumero");
                // VerifactuNumero must parse as a positive number. "15" → true via long; "0" or
                // "-3" → false; "1.5" fails long but parses as decimal under the invariant culture
                // → true. Blank or non-numeric text fails both parses → false.
                if (long.TryParse((vfNumber ?? "").Trim(), out long asLong)) return asLong > 0L;
                if (decimal.TryParse((vfNumber ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal asDec)) return asDec > decimal.Zero;
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Accepts SalesDocType 0 or 2 outright. Any other value, including a parsable one such as
        /// 1, or an unparsable one, falls to the SalesNo check. So a type 1 row that has a SalesNo
        /// also returns true.
        /// </summary>
        private bool IsInvoiceRowForVf(int rowIndex)
        {
            try
            {
                int st;
                string raw = GetRowFieldString(rowIndex, "SalesDocType");
                if (int.TryParse((raw ?? "").Trim(), out st))
                {
                    if (st == 0 || st == 2) return true; // 简易票(0) / 完整票FC(2)
                }

                // 兜底：没有可识别字段时，至少有单号才校验（避免空行）
                string salesNo = GetRowFieldString(rowIndex, "SalesNo");
                return !string.IsNullOrWhiteSpace((salesNo ?? "").Trim());
            }
            catch { return false; }
        }

        /// <summary>
        /// Drives the simplified-to-full conversion for the first selected row. It validates the
        /// row, asks for confirmation and requires a client. It then assigns a new FC number in a
        /// transaction and, when fiscal is on, uploads the full invoice, undoing the header on
        /// failure. Last, it cancels the old simplified invoice when the row showed fiscal data.
        /// Each failure path shows its own message and reloads the grid, and the outer catch
        /// reports anything unexpected.
        /// </summary>
        private void ConvertSimplifiedToFullSelected()
        {
            try
            {
                if (dgv.SelectedRows.Count == 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // With several rows selected, only the one with the lowest grid index is converted
                // and the rest are ignored.
                int rowIndex = dgv.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).First().Index;

                // 必须是：简易(0) + 订单已完成(1)
                if (!CanConvertToFullRow(rowIndex))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.NotConvertibleToFull", "该单据当前不允许转换为完整发票。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string salesNo = GetRowFieldString(rowIndex, "SalesNo");
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SalesNoEmpty", "订单号为空，无法操作。"), Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Answering No here leaves the database untouched; every step that writes comes
                // after this point.
                if (MessageBox.Show(string.Format(Lang.TMulti("SalesList.Msg.ConvertToFullConfirm", "确认将该简易发票转换为完整发票(FC)？\n订单号：{0}"), salesNo), Lang.TMulti("SalesList.Title.Confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // 1) 选择客户（强制有效）
                int? clientId;
                int selectedClientId = 0;
                // The total only decides whether the client dialog is told a positive total
                // exists; zero or a negative total passes false.
                decimal refreshedDisplayTotal = GetReqTotalFromRow(rowIndex, salesNo);
                bool hasDisplayTotal = refreshedDisplayTotal > decimal.Zero;

                using (FormSelectClientByReq fClient = new FormSelectClientByReq(_connStr, hasDisplayTotal, IsTicketBaiMode))
                {
                    fClient.StartPosition = FormStartPosition.CenterParent;
                    // Closing the client dialog without OK aborts before any write.
                    if (fClient.ShowDialog(this) != DialogResult.OK) return;
                    selectedClientId = fClient.SelectedClientId;
                }

                // A dialog result of 0 or below becomes null, which the check below turns into the
                // client-required message.
                clientId = selectedClientId > 0 ? (int?)selectedClientId : null;
                if (clientId == null || clientId.Value <= 0)
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.ClientRequired", "请选择客户。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool fiscalEnabled = IsFiscalEnabled;
                // Computed from the grid's in-memory row, which still holds the pre-conversion
                // fiscal columns because the grid is not reloaded until the end. It decides
                // whether the old simplified invoice is cancelled later.
                bool vfStatusShows = IsFiscalEnabled && IsVerifactuLikelyEnabledForRow(rowIndex);

                // These old values feed the rollback update if the full-invoice upload fails. A
                // client id of 0 or below is restored as NULL.
                int oldClientId = GetSelectedClientId();
                string oldTipoFactura = GetRowFieldString(rowIndex, "TipoFactura");
                string oldFacturaNo = GetRowFieldString(rowIndex, "FacturaNo");
                int oldSalesDocType = 0;
                // If SalesDocType does not parse, oldSalesDocType stays 0, and that 0 is what a
                // rollback writes back.
                int.TryParse((GetRowFieldString(rowIndex, "SalesDocType") ?? "").Trim(), out oldSalesDocType);

                // Taken before the header update clears the fiscal columns. It is written back
                // either to restore the simplified invoice after a failed upload or so
                // CancelFiscalBySalesNo can read the old invoice data.
                VfSnapshot oldSnap = ReadVfSnapshotBySalesNo(salesNo);

                // 2) 更新表头，生成完整票号
                string newFacturaNo;
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Serializable isolation plus UPDLOCK, HOLDLOCK on the MAX query keep the
                    // scanned range locked until commit. Two conversions therefore cannot read the
                    // same maximum and issue the same number.
                    using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
                    {
                        string year = DateTime.Now.Year.ToString();
                        int max = 0;
                        // Only FC numbers that are exactly nine digits and start with the current
                        // year count. Characters 5–9 are the sequence. Example: if the highest
                        // match is the year followed by 00041, max is 41.
                        using (var cmdMax = new SqlCommand(@"
SELECT ISNULL(MAX(CAST(SUBSTRING(FacturaNo, 5, 5) AS int)), 0)
FROM SalesHeader WITH (UPDLOCK, HOLDLOCK)
WHERE ISNULL(TipoFactura,'') = 'FC'
  AND LEFT(FacturaNo, 4) = @Y
  AND LEN(FacturaNo) = 9
  AND FacturaNo NOT LIKE '%[^0-9]%';", conn, tx))
                        {
                            cmdMax.Parameters.AddWithValue("@Y", year);
                            object o = cmdMax.ExecuteScalar();
                            if (o != null && o != DBNull.Value) max = Convert.ToInt32(o);
                        }

                        // D5 pads to five digits, so max 41 gives the year followed by "00042".
                        // With no match, max is 0 and the first number ends in "00001".
                        newFacturaNo = year + (max + 1).ToString("D5");

                        // Besides setting client, FC type, number and SalesDocType 2, this clears
                        // the columns of both fiscal systems whatever the current mode. The upload
                        // that follows therefore starts from empty fiscal data.
                        using (SqlCommand cmdUp = new SqlCommand(@"
UPDATE SalesHeader
SET ClientID = @CID,
    TipoFactura = 'FC',
    FacturaNo = @FacturaNo,
    SalesDocType = 2,
    -- 转正式发票：先清空当前税务数据，准备生成新的完整发票
    VerifactuSerie = NULL,
    VerifactuNumero = NULL,
    VerifactuQR = NULL,
    VerifactuEstado = '',
    VerifactuSentJson = '',
    VerifactuRespJson = '',
    TicketBAISerie = NULL,
    TicketBAINumero = NULL,
    TicketBAIQR = NULL,
    TicketBAITBAI = '',
    TicketBAITipo = '',
    TicketBAIEstado = '',
    TicketBAISentJson = '',
    TicketBAIRespJson = '',
    UpdateTime = GETDATE()
WHERE SalesNo = @SalesNo;", conn, tx))
                        {
                            cmdUp.Parameters.AddWithValue("@CID", clientId.Value);
                            cmdUp.Parameters.AddWithValue("@FacturaNo", newFacturaNo);
                            cmdUp.Parameters.AddWithValue("@SalesNo", salesNo);
                            cmdUp.ExecuteNonQuery();
                        }

                        // Once committed the header stays converted even if the upload then fails.
                        // That is why the failure path below rewrites the old values by hand
                        // instead of relying on this transaction. Leaving the using block without
                        // Commit rolls the transaction back.
                        tx.Commit();
                    }
                }


                
                // 先做完整发票上传
                VfSnapshot newSnap = default;
                // With fiscal off there is no upload and no rollback path; newSnap keeps its
                // default value and the final number comes from newFacturaNo.
                if (fiscalEnabled)
                {
                    try
                    {
                        // The return value of the resend is not used here; success is judged from
                        // the Estado re-read from the database through IsFiscalSuccessStatus.
                        ResendFiscalBySalesNo(salesNo);
                        newSnap = ReadVfSnapshotBySalesNo(salesNo);

                        // 只有税务返回 OK，才允许继续注销旧票
                        if (!IsFiscalSuccessStatus(newSnap.Estado))
                        {
                            throw new Exception(Lang.TMulti("SalesList.Msg.NewFullInvoiceNotOk", "完整发票上传未返回 OK，已停止后续注销旧简易发票。"));
                        }
                    }
                    catch (Exception exNew)
                    {
                        // 完整发票没拿到 OK：回滚 SalesHeader 到转换前状态，保留原简易票 XML/QR/状态
                        string rollbackError = null;
                        // Runs on a fresh connection without a transaction. If the header update
                        // succeeds but the snapshot write throws, the header is already restored
                        // while the fiscal columns may not be. Either failure is reported together
                        // with the upload error.
                        try
                        {
                            using (SqlConnection conn3 = new SqlConnection(_connStr))
                            {
                                conn3.Open();
                                using (SqlCommand cmdRollback = new SqlCommand(@"
UPDATE SalesHeader
SET ClientID = @CID,
    TipoFactura = @TipoFactura,
    FacturaNo = @FacturaNo,
    SalesDocType = @SalesDocType,
    UpdateTime = GETDATE()
WHERE SalesNo = @SalesNo;", conn3))
                                {
                                    cmdRollback.Parameters.AddWithValue("@SalesNo", salesNo);
                                    cmdRollback.Parameters.AddWithValue("@CID", oldClientId > 0 ? (object)oldClientId : DBNull.Value);
                                    cmdRollback.Parameters.AddWithValue("@TipoFactura", string.IsNullOrWhiteSpace(oldTipoFactura) ? (object)DBNull.Value : oldTipoFactura);
                                    cmdRollback.Parameters.AddWithValue("@FacturaNo", string.IsNullOrWhiteSpace(oldFacturaNo) ? (object)DBNull.Value : oldFacturaNo);
                                    cmdRollback.Parameters.AddWithValue("@SalesDocType", oldSalesDocType);
                                    cmdRollback.ExecuteNonQuery();
                                }
                            }

                            // 兜底恢复旧票快照，防止税务接口把 XML/QR 覆盖为空
                            WriteVfSnapshotBySalesNo(salesNo, oldSnap);
                        }
                        catch (Exception exRollback)
                        {
                            rollbackError = exRollback.Message;
                        }

                        // Which message appears depends on whether the rollback itself threw: no
                        // rollback error gives the restored message, otherwise both errors are
                        // shown.
                        MessageBox.Show(
                            rollbackError == null
                                ? Lang.TMulti("SalesList.Msg.UploadFullFailRollback", "完整发票上传失败，已自动恢复原简易发票状态。\n") + exNew.Message
                                : Lang.TMulti("SalesList.Msg.ConvertToFullFail", "转换失败：\n") + exNew.Message + "\n\n" + rollbackError,
                            Lang.TMulti("SalesList.Title.Error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                        // Reloads the grid so it matches the database after the rollback attempt.
                        LoadData();
                        return;
                    }
                }



                // 再做旧简易票注销
                if (vfStatusShows)
                {
                    try
                    {
                        // 旧票快照已经在转换前读好；这里临时写回，保证 CancelFiscalBySalesNo 能读到旧简易票 XML/QR
                        WriteVfSnapshotBySalesNo(salesNo, oldSnap);

                        // CancelFiscalBySalesNo reads the old simplified data just written back.
                        // After it, newSnap is written again so the sale shows the full invoice's
                        // fiscal data.
                        CancelFiscalBySalesNo(salesNo);

                        // 注销旧票后，确保订单持续显示新完整票的税务数据
                        if (fiscalEnabled)
                        {
                            WriteVfSnapshotBySalesNo(salesNo, newSnap);
                        }
                    }
                    catch (Exception exCancel)
                    {
                        // 完整票已经 OK，不能回滚完整票；只强制刷新成新完整票的数据
                        try
                        {
                            // Errors from rewriting newSnap are swallowed, so the cancel-failure
                            // message below is still shown.
                            if (fiscalEnabled) WriteVfSnapshotBySalesNo(salesNo, newSnap);
                        }
                        catch
                        {
                        }

                        MessageBox.Show(
                            Lang.TMulti("SalesList.Msg.CancelOldSimpleFailAfterFullOk", "完整发票已上传成功，但注销原简易发票失败。\n请稍后手动注销或联系技术处理。\n\n错误：\n") + exCancel.Message,
                            Lang.TMulti("SalesList.Title.Error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                        LoadData();
                        return;
                    }
                }

                // ========== 完成 ==========
                string finalInvoiceNo = "";
                if (fiscalEnabled)
                {
                    // Serie and Numero are concatenated: Serie "A" and Numero "15" give "A15".
                    // When both are blank, or fiscal is off, the result is empty and the fallback
                    // below applies.
                    finalInvoiceNo = (newSnap.Serie + newSnap.Numero).Trim();
                }
                if (string.IsNullOrWhiteSpace(finalInvoiceNo))
                {
                    finalInvoiceNo = "FC" + newFacturaNo;
                }
                MessageBox.Show(string.Format(Lang.TMulti("SalesList.Msg.ConvertToFullDone", "转换完成：已生成完整发票 {0}。"), finalInvoiceNo), Lang.TMulti("SalesList.Title.Success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadData();
            }
            catch (Exception ex)
            {
                // Catches errors from validation, from opening the connection and from the
                // numbering transaction, which rolls back on dispose. Upload and cancel failures
                // are handled inside their own blocks and return before reaching here.
                MessageBox.Show(Lang.TMulti("SalesList.Msg.ConvertToFullFail", "转换失败：\n") + ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows a modal dialog with a label and a text box preset to defaultValue. It returns the
        /// typed integer, which may be zero or negative. It returns null when the user cancels,
        /// when the text is not an integer (after showing the invalid client-ID message) or on any
        /// exception.
        /// </summary>
        private int? PromptInt(string title, string message, int defaultValue)
        {
            try
            {
                using (Form f = new Form())
                {
                    f.Text = title;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.MinimizeBox = false;
                    f.MaximizeBox = false;
                    f.ShowInTaskbar = false;
                    f.Width = 520;
                    f.Height = 240;

                    Label lbl = new Label() { Left = 12, Top = 12, Width = 480, Height = 120, Text = message, AutoSize = false };
                    TextBox txt = new TextBox() { Left = 12, Top = 138, Width = 220, Text = defaultValue.ToString() };
                    Button btnOk = new Button() { Text = Lang.TMulti("SalesList.Btn.OK", "确定"), Left = 250, Top = 136, Width = 100, DialogResult = DialogResult.OK };
                    Button btnCancel = new Button() { Text = Lang.TMulti("SalesList.Btn.Cancel", "取消"), Left = 360, Top = 136, Width = 100, DialogResult = DialogResult.Cancel };

                    f.Controls.Add(lbl);
                    f.Controls.Add(txt);
                    f.Controls.Add(btnOk);
                    f.Controls.Add(btnCancel);
                    f.AcceptButton = btnOk;
                    f.CancelButton = btnCancel;

                    // AcceptButton and CancelButton let Enter and Escape close the dialog with OK
                    // or Cancel.
                    if (f.ShowDialog(this) != DialogResult.OK) return null;

                    int v;
                    if (!int.TryParse((txt.Text ?? "").Trim(), out v))
                    {
                        MessageBox.Show(Lang.TMulti("SalesList.Msg.InvalidClientId", "请输入正确的数字客户ID。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return null;
                    }

                    return v;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The result is read by reflection, and a nested VerifactuResult (or TicketBAIResult)
        /// property is unwrapped first. Success and Estado are read as properties or fields
        /// (VerifactuResult and TicketBAIResult have fields). A Success of false throws with
        /// Estado, or with "ERROR" if Estado is blank. A non-blank Estado other than the service's
        /// success state (OK; Grabada for TicketBAI), in any case, also throws. When there is no
        /// Success member, the method returns true only for that state. A null result returns
        /// false without throwing.
        /// </summary>
        private bool EnsureFiscalCallSucceeded(object result)
        {
            if (result == null) return false;

            try
            {
                object actualResult = result;
                Type type = actualResult.GetType();

                // VerifactuResult is checked first, so when a type exposes both wrappers,
                // TicketBAIResult is never read.
                var datosProp = type.GetProperty("VerifactuResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    ?? type.GetProperty("TicketBAIResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (datosProp != null)
                {
                    actualResult = datosProp.GetValue(actualResult, null);
                    if (actualResult == null) return false;
                    type = actualResult.GetType();
                }

                var successProp = type.GetProperty("Success", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var successField = type.GetField("Success", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                bool? success = null;
                if (successProp != null || successField != null)
                {
                    // A property wins over a field with the same name. A value Convert.ToBoolean
                    // cannot handle throws, and that exception is not caught here.
                    object v = successProp != null ? successProp.GetValue(actualResult, null) : successField.GetValue(actualResult);
                    if (v != null) success = Convert.ToBoolean(v);
                }

                var estadoProp = type.GetProperty("Estado", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var estadoField = type.GetField("Estado", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                string estado = "";
                if (estadoProp != null || estadoField != null)
                {
                    object v = estadoProp != null ? estadoProp.GetValue(actualResult, null) : estadoField.GetValue(actualResult);
                    estado = v == null ? "" : Convert.ToString(v);
                }

                if (success.HasValue && !success.Value)
                    throw new Exception(string.IsNullOrWhiteSpace(estado) ? "ERROR" : estado);

                // The expected state follows the wrapper's name, so an unwrapped result always
                // expects "OK". An unwrapped result whose Estado is "Grabada" therefore throws.
                string okEstado = datosProp?.Name == "TicketBAIResult" ? "Grabada" : "OK";
                if (!string.IsNullOrWhiteSpace(estado) && !string.Equals(estado, okEstado, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(estado);

                // Traces: Success true with Estado "" → true; no Success and Estado "ok" → true;
                // no Success and Estado "" → false.
                return success.HasValue ? success.Value : string.Equals(estado, okEstado, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Reflection.TargetInvocationException tex)
            {
                // Reflection wraps exceptions thrown by a getter; the inner one is rethrown so the
                // caller's message shows the getter's own error.
                if (tex.InnerException != null)
                    throw tex.InnerException;

                throw;
            }
        }
        /// <summary>
        /// Uploads the selected sale through the active system. A false return from
        /// EnsureFiscalCallSucceeded, for example for a null result, does not stop the flow; only a
        /// thrown exception reaches the failure message.
        /// </summary>
        private void UploadVerifactuSelected()
        {
            try
            {
                if (!IsFiscalEnabled)
                {
                    MessageBox.Show(
                        IsTicketBaiMode
                            ? Lang.TMulti("SalesList.Msg.TkBaiNotEnabled", "当前店面未开通 TicketBAI。")
                            : Lang.TMulti("SalesList.Msg.VfNotEnabled", "当前店面未开通 VeriFactu。"),
                        Lang.TMulti("SalesList.Title.Tip", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                string salesNo = GetSelectedSalesNo();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SalesNoEmpty", "订单号为空，无法操作。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show(
                        string.Format(IsTicketBaiMode
                            ? Lang.TMulti("SalesList.Msg.UploadTkBaiConfirm", "是否上传该发票到 TicketBAI？\n订单号：{0}")
                            : Lang.TMulti("SalesList.Msg.UploadVfConfirm", "是否上传该发票到 VeriFactu？\n订单号：{0}"), salesNo),
                        Lang.TMulti("SalesList.Title.Confirm", "确认"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // Read before the upload so that SyncSalesDocTypeAfterFiscalUpload compares
                // against the type the sale had beforehand.
                int oldSalesDocType = GetSelectedSalesDocType();

                object result = ResendFiscalBySalesNo(salesNo);
                EnsureFiscalCallSucceeded(result);

                SyncSalesDocTypeAfterFiscalUpload(salesNo, oldSalesDocType);

                MessageBox.Show(
                    IsTicketBaiMode
                        ? Lang.TMulti("SalesList.Msg.UploadTkBaiDone", "已执行 TicketBAI 上传。")
                        : Lang.TMulti("SalesList.Msg.UploadVfDone", "已执行上传。"),
                    Lang.TMulti("SalesList.Title.Tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    (IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.UploadTkBaiFail", "上传 TicketBAI 失败：\n") : Lang.TMulti("SalesList.Msg.UploadVfFail", "上传 Verifactu 失败：\n")) + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same sequence as UploadVerifactuSelected but without the up-front fiscal-enabled check.
        /// With fiscal off, the doc-type sync still makes no change.
        /// </summary>
        private void ResendVerifactuSelected()
        {
            try
            {
                string salesNo = GetSelectedSalesNo();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show(
                        string.Format(IsTicketBaiMode
                            ? Lang.TMulti("SalesList.Msg.ResendTkBaiConfirm", "确认重传 TicketBAI？\n订单号：{0}")
                            : Lang.TMulti("SalesList.Msg.ResendConfirm", "确认重传 Verifactu？\n订单号：{0}"), salesNo),
                        Lang.TMulti("SalesList.Title.Confirm", "确认"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                int oldSalesDocType = GetSelectedSalesDocType();

                object result = ResendFiscalBySalesNo(salesNo);
                EnsureFiscalCallSucceeded(result);

                SyncSalesDocTypeAfterFiscalUpload(salesNo, oldSalesDocType);

                MessageBox.Show(
                    IsTicketBaiMode
                        ? Lang.TMulti("SalesList.Msg.ResendTkBaiDone", "重传完成")
                        : Lang.TMulti("SalesList.Msg.ResendDoneSimple", "重传完成"),
                    Lang.TMulti("SalesList.Title.Tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    (IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.ResendTkBaiFail", "重传 TicketBAI 失败：\n") : Lang.TMulti("SalesList.Msg.ResendFail", "重传失败：\n")) + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends a cancellation for the selected sale after a warning confirmation. Unlike upload,
        /// it neither checks the call's result nor changes SalesDocType; only exceptions from
        /// CancelFiscalBySalesNo are reported as failures.
        /// </summary>
        private void CancelVerifactuSelected()
        {
            try
            {
                string salesNo = GetSelectedSalesNo();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOne", "请先选择一条订单。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show(
                        string.Format(IsTicketBaiMode
                            ? Lang.TMulti("SalesList.Msg.CancelTkBaiConfirm", "确认注销该发票？\n订单号：{0}\n\n注意：该操作会向 TicketBAI 发送 anulacion。")
                            : Lang.TMulti("SalesList.Msg.CancelConfirm", "确认注销该发票？\n订单号：{0}\n\n注意：该操作会向 Verifac 发送 anula_factura。"), salesNo),
                        Lang.TMulti("SalesList.Title.ConfirmCancel", "确认注销"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                CancelFiscalBySalesNo(salesNo);
                MessageBox.Show(
                    IsTicketBaiMode
                        ? Lang.TMulti("SalesList.Msg.CancelTkBaiSent", "TicketBAI 注销请求已发送")
                        : Lang.TMulti("SalesList.Msg.CancelSentSimple", "注销请求已发送"),
                    Lang.TMulti("SalesList.Title.Tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    (IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.CancelTkBaiFail", "注销 TicketBAI 失败：\n") : Lang.TMulti("SalesList.Msg.CancelFail", "注销失败：\n")) + ex.Message,
                    Lang.TMulti("SalesList.Title.Error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Each of the six Fiscal…FieldName properties returns the TicketBAI column name in
        /// TicketBAI mode and the Verifactu one otherwise. They are evaluated on every access, so
        /// they follow any change to IsTicketBaiMode.
        /// </summary>
        private string FiscalSerieFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAISerie" : "VerifactuSerie"; }
        }

        private string FiscalNumeroFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAINumero" : "VerifactuNumero"; }
        }

        private string FiscalQrFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAIQR" : "VerifactuQR"; }
        }

        private string FiscalEstadoFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAIEstado" : "VerifactuEstado"; }
        }

        private string FiscalSentJsonFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAISentJson" : "VerifactuSentJson"; }
        }

        private string FiscalRespJsonFieldName
        {
            get { return IsTicketBaiMode ? "TicketBAIRespJson" : "VerifactuRespJson"; }
        }
    }
}
