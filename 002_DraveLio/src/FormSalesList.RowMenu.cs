/*
 * Supplies the sales list's row context menu and the actions behind it. A right click selects the
 * clicked row, and the menu items are then shown or hidden by fiscal mode, the row's fiscal status
 * and its document type. A whole-sale duplicate or return copies the selected sale into a new hold
 * inside one SQL Server transaction. The header and detail inserts are built only from columns
 * that both tables share, read from INFORMATION_SCHEMA, and a return also appends a remark to the
 * source sale. Fiscal resend and cancel pick a service by mode, some reached by reflection, and
 * two small dialogs show the invoice QR code with its sent and received JSON, or a single JSON
 * text, pretty-printed by a character scanner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using QRCoder;

namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// Builds a modal preview with an info label docked on top and a one-column, three-row
        /// table below it: a fixed 260-pixel row for the QR image, then the sent and received JSON
        /// sharing the remaining height 50/50.
        /// </summary>
        private void ShowQrPreviewWithJson(string qrUrl, string posName, string verifactuNo, string sentJsonFull, string respJsonFull)
        {
            // A blank URL returns before any form is created, so nothing has to be disposed on
            // this path.
            if (string.IsNullOrWhiteSpace(qrUrl))
            {
                MessageBox.Show(IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.NoQrTkBai", "该订单没有TicketBAI二维码。") : Lang.TMulti("SalesList.Msg.NoQr", "该订单没有VeriFactu二维码。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var f = new Form
            {
                Text = Lang.TMulti("SalesList.Title.QrPreview", "发票二维码"),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(720, 760),
                BackColor = Color.White,
                Icon = this.Icon
            };

            var lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 66,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
                Text = string.Format(
                    IsTicketBaiMode
                        ? Lang.TMulti("SalesList.QrPreview.InfoTkBai", "POS: {0}\nTicketBAI: {1}")
                        : Lang.TMulti("SalesList.QrPreview.Info", "POS: {0}\nVerifactu: {1}"),
                    posName,
                    verifactuNo)
            };

            f.Controls.Add(lbl);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(18)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 260f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            var pb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };

            // TryCreateQrImage gets the URL with 14 and error-correction level Q. A null result
            // means the content could not be rendered, so the form, which has not been shown yet,
            // is disposed and the method returns after the message.
            Image img = TryCreateQrImage(qrUrl, 14, QRCodeGenerator.ECCLevel.Q);
            if (img == null)
            {
                MessageBox.Show(IsTicketBaiMode ? Lang.TMulti("SalesList.Msg.InvalidQrTkBai", "该订单的TicketBAI二维码内容无效或为空。") : Lang.TMulti("SalesList.Msg.InvalidQr", "该订单的VeriFactu二维码内容无效或为空。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                f.Dispose();
                return;
            }

            pb.Image = img;
            root.Controls.Add(pb, 0, 0);

            var grpSent = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("SalesList.QrPreview.SentJson", "发送的JSON"),
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold),
                BackColor = Color.White
            };

            // A null JSON string becomes empty, and PrettyJson turns blank input into an empty
            // string, so a missing payload shows an empty box rather than failing.
            var txtSent = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                ReadOnly = true,
                Font = new Font("Consolas", 9f, FontStyle.Regular),
                Text = PrettyJson(sentJsonFull ?? "")
            };

            grpSent.Controls.Add(txtSent);
            root.Controls.Add(grpSent, 0, 1);

            var grpResp = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = Lang.TMulti("SalesList.QrPreview.RespJson", "接收的JSON"),
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold),
                BackColor = Color.White
            };

            var txtResp = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                ReadOnly = true,
                Font = new Font("Consolas", 9f, FontStyle.Regular),
                Text = PrettyJson(respJsonFull ?? "")
            };

            grpResp.Controls.Add(txtResp);
            root.Controls.Add(grpResp, 0, 2);

            f.Controls.Add(root);
            // Docking runs in reverse z-order, so bringing the table to the front makes it dock
            // last; Fill then takes only the space left under the Top label instead of sliding
            // beneath it.
            root.BringToFront();

            // Releases the bitmap from TryCreateQrImage when the dialog closes, because the
            // PictureBox does not dispose an assigned Image by itself; errors during disposal are
            // ignored.
            f.FormClosed += delegate
            {
                try { pb.Image?.Dispose(); } catch { }
            };

            // Shown modally with this list as owner, which is what CenterParent centres on.
            f.ShowDialog(this);
        }

        /// <summary>
        /// Shows any JSON pretty-printed in a read-only modal window with a copy button on a top
        /// bar. Any exception while building or showing the window is swallowed, so a failure
        /// simply shows nothing.
        /// </summary>
        private void ShowJsonViewer(string json, string title)
        {
            try
            {
                var f = new Form
                {
                    Text = title,
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(860, 680),
                    BackColor = Color.White
                };

                string j = PrettyJson(json);

                var txt = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    WordWrap = true,
                    Font = new Font("Consolas", 10f),
                    BackColor = Color.White,
                    Text = j ?? ""
                };

                var top = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 44,
                    BackColor = Color.FromArgb(245, 245, 247)
                };

                // The copy handler copies the text box contents, which is the formatted JSON
                // rather than the raw input; clipboard failures are ignored.
                var btnCopy = new Button
                {
                    Text = Lang.TMulti("SalesList.Btn.Copy", "复制"),
                    Width = 80,
                    Height = 28,
                    Left = 12,
                    Top = 8
                };

                btnCopy.Click += delegate
                {
                    try { Clipboard.SetText(txt.Text ?? ""); } catch { }
                };

                top.Controls.Add(btnCopy);
                // The Fill text box is added before the Top panel, so the panel sits later in the
                // collection and docks first; the text box then fills the space below it.
                f.Controls.Add(txt);
                f.Controls.Add(top);

                f.ShowDialog(this);
            }
            catch { }
        }

        /// <summary>
        /// Reformats JSON without parsing it, in one pass that tracks whether it is inside a string
        /// and whether the last character was a backslash. It breaks lines after { [ and , and
        /// before } ], indents two spaces per level, adds a space after colons and drops whitespace
        /// outside strings. For example, {"a":[1,2]} becomes six lines: {, then two spaces and "a":
        /// [, then 1, and 2 at four spaces, then ] at two spaces, then }. Malformed text is
        /// reformatted the same way, and {} gives an empty middle line.
        /// </summary>
        private static string PrettyJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return "";

            try
            {
                string s = json.Trim();
                StringBuilder sb = new StringBuilder(s.Length + 256);

                int indent = 0;
                bool inString = false;
                bool escaped = false;

                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];

                    // The character after a backslash inside a string is copied as is, so an
                    // escaped quote such as \" does not end the string.
                    if (escaped)
                    {
                        sb.Append(ch);
                        escaped = false;
                        continue;
                    }

                    // A backslash only starts an escape inside a string; outside one it falls
                    // through to the default case.
                    if (ch == '\\' && inString)
                    {
                        sb.Append(ch);
                        escaped = true;
                        continue;
                    }

                    // Escaped quotes were consumed above, so only real string delimiters toggle
                    // the state here.
                    if (ch == '"')
                    {
                        sb.Append(ch);
                        inString = !inString;
                        continue;
                    }

                    // String contents, including spaces, braces, commas and colons, are copied
                    // literally so that values are never reformatted.
                    if (inString)
                    {
                        sb.Append(ch);
                        continue;
                    }

                    switch (ch)
                    {
                        case '{':
                        case '[':
                            sb.Append(ch);
                            sb.AppendLine();
                            indent++;
                            sb.Append(new string(' ', indent * 2));
                            break;

                        case '}':
                        case ']':
                            sb.AppendLine();
                            // Clamped at zero, so an extra closing bracket cannot make the indent
                            // negative; new string(' ', n) would throw for a negative n.
                            indent = Math.Max(0, indent - 1);
                            sb.Append(new string(' ', indent * 2));
                            sb.Append(ch);
                            break;

                        case ',':
                            sb.Append(ch);
                            sb.AppendLine();
                            sb.Append(new string(' ', indent * 2));
                            break;

                        case ':':
                            sb.Append(ch);
                            sb.Append(' ');
                            break;

                        // Whitespace outside strings is dropped, so existing indentation in the
                        // input does not pile up on top of the new layout.
                        default:
                            if (!char.IsWhiteSpace(ch))
                                sb.Append(ch);
                            break;
                    }
                }

                return sb.ToString();
            }
            catch
            {
                // Any exception falls back to returning the input unchanged.
                return json;
            }
        }

        /// <summary>
        /// Only right clicks on a real cell count; header clicks give index -1 and are ignored. The
        /// clicked row becomes the only selected row and holds the current cell, because the menu
        /// actions read dgv.SelectedRows[0]. Visibility is updated before the menu opens at the
        /// cursor.
        /// </summary>
        private void Dgv_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Right) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                dgv.ClearSelection();
                dgv.Rows[e.RowIndex].Selected = true;
                dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex];

                UpdateRowMenuByEstado(e.RowIndex);
                rowMenu.Show(Cursor.Position);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets row-menu visibility for one row. The change-client item shows only when fiscal mode
        /// is off. With fiscal mode on, a row not yet sent that is an invoice row shows Upload, and
        /// a sent row whose status is not a success shows Resend, so the two never show together.
        /// Cancel is always hidden.
        /// </summary>
        private void UpdateRowMenuByEstado(int rowIndex)
        {
            try
            {
                // 启用税控时不允许换绑客户
                miChangeClient.Visible = !IsFiscalEnabled;

                // Without fiscal mode, all three fiscal items are hidden. Only the convert item
                // can appear, and the separator follows its visibility.
                if (!IsFiscalEnabled)
                {
                    miUploadVf.Visible = false;
                    miResendVf.Visible = false;
                    miCancelVf.Visible = false;

                    if (miConvertToFull != null)
                        miConvertToFull.Visible = CanConvertToFullRow(rowIndex);

                    if (sepVf != null)
                        sepVf.Visible = miConvertToFull != null && miConvertToFull.Visible;

                    return;
                }

                // A missing status reads as an empty string before the success check.
                string fiscalEstado = (GetCellString(rowIndex, FiscalEstadoFieldName) ?? "").Trim();
                bool isSuccess = IsFiscalSuccessStatus(fiscalEstado);
                bool vfOn = IsVerifactuLikelyEnabledForRow(rowIndex);

                // 未上传过的发票行才显示“上传”
                miUploadVf.Visible = !vfOn && IsInvoiceRowForVf(rowIndex);
                // 已上传但未成功的行显示“重传”
                miResendVf.Visible = vfOn && !isSuccess;
                // 列表中不提供注销
                miCancelVf.Visible = false;

                if (miConvertToFull != null)
                    miConvertToFull.Visible = CanConvertToFullRow(rowIndex);

                // The separator appears only when at least one item it sets apart is visible, so
                // the menu never shows a dangling divider.
                if (sepVf != null)
                    sepVf.Visible = miUploadVf.Visible || miResendVf.Visible ||
                                    (miConvertToFull != null && miConvertToFull.Visible);
            }
            catch
            {
                // On any error, every fiscal item, the convert item and the separator are hidden,
                // while change-client keeps its usual fiscal-mode rule.
                miUploadVf.Visible = false;
                miResendVf.Visible = false;
                miCancelVf.Visible = false;
                if (miConvertToFull != null) miConvertToFull.Visible = false;
                if (sepVf != null) sepVf.Visible = false;
                miChangeClient.Visible = !IsFiscalEnabled;
            }
        }

        /// <summary>
        /// Confirms with the user, then copies the selected sale into a new hold. negativeQty
        /// chooses a whole return, with amounts negated, over a plain duplicate. An empty hold
        /// number is raised as an exception, so it reaches the same error box as a database
        /// failure.
        /// </summary>
        private void CreateWholeSalesToHoldSelected(bool negativeQty)
        {
            try
            {
                string salesNo = GetSelectedSalesNo();
                if (string.IsNullOrWhiteSpace(salesNo))
                {
                    MessageBox.Show(Lang.TMulti("SalesList.Msg.SelectOrderFirst", "请先选择一张单据。"), Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string title = negativeQty ? Lang.TMulti("SalesList.Msg.ConfirmWholeReturn", "确认要按当前单据新建一张【整单退货】挂单吗？系统会复制整单数据，并把所有数量改成负数。") : Lang.TMulti("SalesList.Msg.ConfirmWholeDuplicate", "确认要按当前单据新建一张【整单重复】挂单吗？系统会复制整单数据，生成一张新的挂单。");
                if (MessageBox.Show(title, Lang.TMulti("SalesList.Title.Confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                string newHoldNo = CreateHoldFromSales(salesNo, negativeQty);

                if (string.IsNullOrWhiteSpace(newHoldNo))
                    throw new Exception(Lang.TMulti("SalesList.Msg.CreateHoldFailed", "新建挂单失败。"));

                MessageBox.Show(
                    string.Format(Lang.TMulti("SalesList.Msg.CreateHoldSuccess", "挂单已创建成功：{0}"), newHoldNo),
                    Lang.TMulti("SalesList.Title.Success", "成功"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Lang.TMulti("SalesList.Title.Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs every write in one transaction, in this order: look up the SalesID, generate a hold
        /// number, insert the header, insert the details with the new HoldID, and for a return
        /// append a remark to the source sale. Any exception rolls all of it back and rethrows, so
        /// no partial hold is left behind.
        /// </summary>
        private string CreateHoldFromSales(string salesNo, bool negativeQty)
        {
            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        int salesId;
                        // TOP 1 means only the first matching row's SalesID is used if the same
                        // SalesNo appears more than once.
                        using (var cmd = new SqlCommand("SELECT TOP 1 SalesID FROM SalesHeader WHERE SalesNo=@SalesNo", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@SalesNo", salesNo ?? "");
                            var o = cmd.ExecuteScalar();
                            if (o == null || o == DBNull.Value)
                                throw new Exception(Lang.TMulti("SalesList.Msg.SalesNotFound", "未找到对应销售单。"));
                            salesId = Convert.ToInt32(o);
                        }

                        string newHoldNo = GenerateNewHoldNo(conn, tran);
                        string remark = negativeQty ? Lang.TMulti("SalesList.Remark.FromWholeReturn", "由整单退货产生") : Lang.TMulti("SalesList.Remark.FromWholeDuplicate", "由整单复制产生");

                        int holdId = InsertHoldHeaderFromSales(conn, tran, salesId, newHoldNo, remark, negativeQty);
                        InsertHoldDetailFromSales(conn, tran, salesId, holdId, negativeQty);

                        if (negativeQty)
                            AppendWholeReturnRemarkToSourceSales(conn, tran, salesId);

                        tran.Commit();
                        return newHoldNo;
                    }
                    catch
                    {
                        // A failed rollback is swallowed so that the original exception is the one
                        // rethrown.
                        try { tran.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A candidate is "H" plus the local time to the millisecond, with a two-digit attempt
        /// suffix from the second try on: attempt 0 gives 18 characters, and attempt 3 adds "03".
        /// Each candidate is checked for existence inside the transaction. If all 50 are taken, the
        /// fallback is "H" plus the first 18 hex characters of a new GUID in upper case, and that
        /// value is not checked.
        /// </summary>
        private string GenerateNewHoldNo(SqlConnection conn, SqlTransaction tran)
        {
            for (int i = 0; i < 50; i++)
            {
                string no = "H" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + (i > 0 ? i.ToString("00") : "");
                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM HoldHeader WHERE HoldNo=@HoldNo", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@HoldNo", no);
                    int cnt = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    if (cnt <= 0) return no;
                }
            }
            return "H" + Guid.NewGuid().ToString("N").Substring(0, 18).ToUpperInvariant();
        }

        /// <summary>
        /// Builds one INSERT ... SELECT from the sales header, limited to columns present in both
        /// tables, so a column missing on either side is skipped rather than failing. HoldNo,
        /// HoldDateTime and Status, which exist only on the hold side, get the new number, the
        /// server time and 0. SCOPE_IDENTITY returns the identity made by this insert, which is the
        /// new HoldID.
        /// </summary>
        private int InsertHoldHeaderFromSales(SqlConnection conn, SqlTransaction tran, int salesId, string holdNo, string actionRemark, bool negativeQty)
        {
            var holdCols = GetTableColumns(conn, tran, "HoldHeader");
            var salesCols = GetTableColumns(conn, tran, "SalesHeader");

            // Each step adds one entry to both lists, which keeps the column names and the SELECT
            // expressions aligned by index.
            var insertCols = new List<string>();
            var selectExprs = new List<string>();

            void AddHeaderCopyCol(string colName, string expr)
            {
                if (holdCols.Contains(colName) && salesCols.Contains(colName))
                {
                    insertCols.Add(colName);
                    selectExprs.Add(expr);
                }
            }

            // For returns, positive amounts are negated, while zero, negative and NULL values are
            // kept. For example, 12.50 becomes -12.50, -3 stays -3, and NULL stays NULL because
            // ISNULL only feeds the comparison. DiscountRate is copied unsigned.
            string NegHeaderMoney(string expr)
            {
                if (!negativeQty) return expr;
                return "CASE WHEN ISNULL(" + expr + ",0) > 0 THEN -" + expr + " ELSE " + expr + " END";
            }

            AddHeaderCopyCol("StoreID", "H.StoreID");
            AddHeaderCopyCol("UserID", "H.UserID");
            AddHeaderCopyCol("Subtotal", NegHeaderMoney("H.Subtotal"));
            AddHeaderCopyCol("DiscountRate", "H.DiscountRate");
            AddHeaderCopyCol("DiscountAmount", NegHeaderMoney("H.DiscountAmount"));
            AddHeaderCopyCol("TaxTotal", NegHeaderMoney("H.TaxTotal"));
            AddHeaderCopyCol("GrandTotal", NegHeaderMoney("H.GrandTotal"));
            AddHeaderCopyCol("REQtotal", NegHeaderMoney("H.REQtotal"));
            // A remark that is NULL or only spaces is replaced by the action remark; any other
            // remark gets the action remark appended on a new CR LF line.
            if (holdCols.Contains(RemarkColName) && salesCols.Contains(RemarkColName))
            {
                insertCols.Add(RemarkColName);
                selectExprs.Add("CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(H.Remark,''))), '') IS NULL THEN @ActionRemark ELSE H.Remark + CHAR(13)+CHAR(10) + @ActionRemark END");
            }
            AddHeaderCopyCol("ClientID", "H.ClientID");

            if (holdCols.Contains("HoldNo"))
            {
                insertCols.Add("HoldNo");
                selectExprs.Add("@HoldNo");
            }
            if (holdCols.Contains("HoldDateTime"))
            {
                insertCols.Add("HoldDateTime");
                selectExprs.Add("GETDATE()");
            }
            if (holdCols.Contains("Status"))
            {
                insertCols.Add("Status");
                selectExprs.Add("0");
            }

            // With no shared columns the generated SQL would be invalid, so the method fails early
            // and the caller rolls back.
            if (insertCols.Count == 0)
                throw new Exception("HoldHeader 无可写入列。");

            string sql =
                "INSERT INTO HoldHeader (" + string.Join(",", insertCols) + ") " +
                "SELECT " + string.Join(",", selectExprs) + " " +
                "FROM SalesHeader H WHERE H.SalesID=@SalesID; " +
                "SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@HoldNo", holdNo ?? "");
                cmd.Parameters.AddWithValue("@ActionRemark", actionRemark ?? "");
                cmd.Parameters.AddWithValue("@SalesID", salesId);
                object o = cmd.ExecuteScalar();
                // If SalesID matched no row, nothing is inserted and SCOPE_IDENTITY yields NULL,
                // which is raised as an error.
                if (o == null || o == DBNull.Value)
                    throw new Exception(Lang.TMulti("SalesList.Msg.CreateHoldHeaderFailed", "创建挂单表头失败。"));
                return Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Copies every detail line of the sale with one INSERT ... SELECT over the columns common
        /// to both detail tables. The detail keys and the parent links are excluded, and HoldID is
        /// set to the new header's id instead.
        /// </summary>
        private void InsertHoldDetailFromSales(SqlConnection conn, SqlTransaction tran, int salesId, int holdId, bool negativeQty)
        {
            var holdCols = GetTableColumns(conn, tran, "HoldDetail");
            var salesCols = GetTableColumns(conn, tran, "SalesDetail");

            // Matching ignores case on both sides, so a column spelled differently in the two
            // tables still pairs up.
            var shared = holdCols.Intersect(salesCols, StringComparer.OrdinalIgnoreCase).ToList();
            shared = shared.Where(c =>
                !string.Equals(c, "HoldDetailID", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(c, "DetailID", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(c, "HoldID", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(c, "SalesID", StringComparison.OrdinalIgnoreCase)
            ).ToList();

            var insertCols = new List<string>();
            var selectExprs = new List<string>();

            if (holdCols.Contains("HoldID"))
            {
                insertCols.Add("HoldID");
                selectExprs.Add("@HoldID");
            }

            foreach (var c in shared)
            {
                insertCols.Add(c);
                // For returns, Qty, LineSubtotal, LineTax, LineTotal and LineaReq are negated only
                // when positive. For example, Qty 2 becomes -2 and a line already at -1 stays -1;
                // every other column is copied as is.
                if (negativeQty)
                {
                    if (string.Equals(c, "Qty", StringComparison.OrdinalIgnoreCase))
                        selectExprs.Add("CASE WHEN ISNULL(SD.Qty,0) > 0 THEN -SD.Qty ELSE SD.Qty END");
                    else if (string.Equals(c, "LineSubtotal", StringComparison.OrdinalIgnoreCase))
                        selectExprs.Add("CASE WHEN ISNULL(SD.LineSubtotal,0) > 0 THEN -SD.LineSubtotal ELSE SD.LineSubtotal END");
                    else if (string.Equals(c, "LineTax", StringComparison.OrdinalIgnoreCase))
                        selectExprs.Add("CASE WHEN ISNULL(SD.LineTax,0) > 0 THEN -SD.LineTax ELSE SD.LineTax END");
                    else if (string.Equals(c, "LineTotal", StringComparison.OrdinalIgnoreCase))
                        selectExprs.Add("CASE WHEN ISNULL(SD.LineTotal,0) > 0 THEN -SD.LineTotal ELSE SD.LineTotal END");
                    else if (string.Equals(c, "LineaReq", StringComparison.OrdinalIgnoreCase))
                        selectExprs.Add("CASE WHEN ISNULL(SD.LineaReq,0) > 0 THEN -SD.LineaReq ELSE SD.LineaReq END");
                    else
                        selectExprs.Add("SD.[" + c + "]");
                }
                else
                {
                    selectExprs.Add("SD.[" + c + "]");
                }
            }

            // With HoldID present, a count of one means no data column is shared; the copy would
            // be empty, so it aborts and the transaction rolls back.
            if (insertCols.Count <= 1)
                throw new Exception(Lang.TMulti("SalesList.Msg.CreateHoldDetailFailed", "创建挂单明细失败。"));

            // Column names are bracketed so that names clashing with SQL keywords still parse.
            // ORDER BY OrderNo makes SQL Server assign new identity values in the original line
            // order.
            string sql =
                "INSERT INTO HoldDetail (" + string.Join(",", insertCols.Select(c => "[" + c + "]")) + ") " +
                "SELECT " + string.Join(",", selectExprs) + " " +
                "FROM SalesDetail SD WHERE SD.SalesID=@SalesID ORDER BY SD.OrderNo;";

            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@HoldID", holdId);
                cmd.Parameters.AddWithValue("@SalesID", salesId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Appends a line with the local time and the operator name to the source sale's remark,
        /// using the same blank-or-append rule as the hold header. UpdateTime is also set, but only
        /// when that column exists.
        /// </summary>
        private void AppendWholeReturnRemarkToSourceSales(SqlConnection conn, SqlTransaction tran, int salesId)
        {
            string operatorName = ResolveWholeReturnOperatorName(conn, tran);
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string appendText = string.Format(Lang.TMulti("SalesList.Remark.WholeReturnDone", "已整单退货，时间：{0}，操作人：{1}"), now, operatorName);

            var salesCols = GetTableColumns(conn, tran, "SalesHeader");
            bool hasUpdateTime = salesCols.Contains("UpdateTime");

            string sql =
                hasUpdateTime
                ? "UPDATE SalesHeader\r\n" +
                  "SET Remark = CASE\r\n" +
                  "                WHEN NULLIF(LTRIM(RTRIM(ISNULL(Remark,''))), '') IS NULL THEN @AppendText\r\n" +
                  "                ELSE Remark + CHAR(13) + CHAR(10) + @AppendText\r\n" +
                  "             END,\r\n" +
                  "    UpdateTime = GETDATE()\r\n" +
                  "WHERE SalesID=@SalesID"
                : "UPDATE SalesHeader\r\n" +
                  "SET Remark = CASE\r\n" +
                  "                WHEN NULLIF(LTRIM(RTRIM(ISNULL(Remark,''))), '') IS NULL THEN @AppendText\r\n" +
                  "                ELSE Remark + CHAR(13) + CHAR(10) + @AppendText\r\n" +
                  "             END\r\n" +
                  "WHERE SalesID=@SalesID";

            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@AppendText", appendText);
                cmd.Parameters.AddWithValue("@SalesID", salesId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up the logged-in user by reflection. Type names are tried in the listed order,
        /// found in this assembly ignoring case; for each type, every member name is tried first as
        /// a static property, then as a static field. The first non-blank value is returned
        /// trimmed. Any reflection error ends the search, after which the Windows account name is
        /// used, and as a last resort a localized unknown-operator text.
        /// </summary>
        private string ResolveWholeReturnOperatorName(SqlConnection conn, SqlTransaction tran)
        {
            try
            {
                Assembly asm = typeof(FormSalesList).Assembly;
                string[] typeNames = new string[]
                {
                    "DraveLio.UserInfo",
                    "DraveLio.LoginUserInfo",
                    "DraveLio.LoginInfo",
                    "DraveLio.UserHelper",
                    "DraveLio.CurrentUser",
                    "DraveLio.FormLogin"
                };

                string[] propNames = new string[]
                {
                    "UserName",
                    "LoginName",
                    "UserRealName",
                    "RealName",
                    "Name",
                    "NickName",
                    "CurrentUserName"
                };

                foreach (string typeName in typeNames)
                {
                    Type t = asm.GetType(typeName, false, true);
                    if (t == null) continue;

                    foreach (string propName in propNames)
                    {
                        // Only static members match, because GetValue is called with a null
                        // target; instance members and unknown names return null and are skipped.
                        PropertyInfo p = t.GetProperty(propName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (p != null)
                        {
                            object v = p.GetValue(null, null);
                            string s = v == null ? "" : v.ToString();
                            if (!string.IsNullOrWhiteSpace(s))
                                return s.Trim();
                        }

                        FieldInfo f = t.GetField(propName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (f != null)
                        {
                            object v = f.GetValue(null);
                            string s = v == null ? "" : v.ToString();
                            if (!string.IsNullOrWhiteSpace(s))
                                return s.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(Environment.UserName))
                    return Environment.UserName.Trim();
            }
            catch
            {
            }

            return Lang.TMulti("SalesList.Operator.Unknown", "未知操作人");
        }

        /// <summary>
        /// Collects the column names of the named table from INFORMATION_SCHEMA inside the caller's
        /// transaction, into a case-insensitive set. An unknown table gives an empty set, so every
        /// column check that uses it fails.
        /// </summary>
        private HashSet<string> GetTableColumns(SqlConnection conn, SqlTransaction tran, string tableName)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string sql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@TableName";
            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName ?? "");
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string c = rd[0] == null ? "" : rd[0].ToString();
                        if (!string.IsNullOrWhiteSpace(c))
                            set.Add(c);
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Picks the resend path by mode. NoVeriFactu refuses with an exception, TicketBAI is
        /// called by reflection, _shopFiscalMode 4 goes through
        /// VerifactuDirectoService.SendInvoiceWithJson, and every other mode uses VerifactuService.
        /// The result is returned as an untyped object.
        /// </summary>
        private object ResendFiscalBySalesNo(string salesNo)
        {
            if (IsNoVeriFactuMode)
                throw new Exception("NoVeriFactu 无需重传，法规要求以本地签名 XML 留存为准。");
            if (IsTicketBaiMode)
                return InvokeFiscalService("TicketBAIService", "ResendInvoiceBySalesNo", salesNo);

            if (_shopFiscalMode == 4)
                return VerifactuDirectoService.SendInvoiceWithJson(_connStr, salesNo);
            return VerifactuService.ResendInvoiceBySalesNo(_connStr, salesNo);
        }

        /// <summary>
        /// Works like resend but has no mode-4 branch, so mode 4 cancels through VerifactuService
        /// as well.
        /// </summary>
        private object CancelFiscalBySalesNo(string salesNo)
        {
            if (IsNoVeriFactuMode)
                throw new Exception("NoVeriFactu 列表不支持这里直接注销。");
            if (IsTicketBaiMode)
                return InvokeFiscalService("TicketBAIService", "CancelInvoiceBySalesNo", salesNo);

            return VerifactuService.CancelInvoiceBySalesNo(_connStr, salesNo);
        }

        /// <summary>
        /// Calls a public static method of a DraveLio type found by name, ignoring case, with
        /// arguments (connection string, salesNo). Exceptions thrown inside the method arrive
        /// wrapped in TargetInvocationException.
        /// </summary>
        private object InvokeFiscalService(string typeName, string methodName, string salesNo)
        {
            Type t = typeof(FormSalesList).Assembly.GetType("DraveLio." + typeName, false, true);
            if (t == null)
                throw new Exception("未找到服务类型：" + typeName);
            // Lookup is by name only, so the method found must accept exactly the two values
            // passed, the connection string and the sales number, or Invoke throws.
            MethodInfo m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            if (m == null)
                throw new Exception("未找到方法：" + typeName + "." + methodName);
            return m.Invoke(null, new object[] { _connStr, salesNo });
        }

        /// <summary>
        /// Reads SalesNo from the first selected row. An empty string comes back when nothing is
        /// selected, the value is null, or the column does not exist, since the indexer then throws
        /// into the catch.
        /// </summary>
        private string GetSelectedSalesNo()
        {
            try
            {
                if (dgv.SelectedRows.Count == 0) return "";
                return dgv.SelectedRows[0].Cells["SalesNo"].Value?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, when the ClientID column is missing or its value is
        /// null or DBNull, or when conversion fails.
        /// </summary>
        private int GetSelectedClientId()
        {
            try
            {
                if (dgv.SelectedRows.Count == 0) return 0;
                var r = dgv.SelectedRows[0];
                if (!dgv.Columns.Contains("ClientID")) return 0;
                object o = r.Cells["ClientID"].Value;
                if (o == null || o == DBNull.Value) return 0;
                return Convert.ToInt32(o);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the raw VerifactuEstado text of the first selected row, or an empty string on no
        /// selection, a missing column or a null value.
        /// </summary>
        private string GetSelectedVerifactuEstado()
        {
            try
            {
                if (dgv.SelectedRows.Count == 0) return "";
                var r = dgv.SelectedRows[0];
                if (!dgv.Columns.Contains("VerifactuEstado")) return "";
                object o = r.Cells["VerifactuEstado"].Value;
                if (o == null || o == DBNull.Value) return "";
                return o.ToString();
            }
            catch { return ""; }
        }

        // 读取行的单据类型（SalesDocType），无法解析时返回 0
        private int GetRowSalesDocType(int rowIndex)
        {
            try
            {
                // A missing or non-numeric value falls through to 0.
                if (int.TryParse((GetRowFieldString(rowIndex, "SalesDocType") ?? "").Trim(), out int t))
                    return t;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Uses the grid index of the first selected row, so it gives the same result as asking for
        /// that row directly.
        /// </summary>
        private int GetSelectedSalesDocType()
        {
            try
            {
                if (dgv.SelectedRows.Count == 0) return 0;
                return GetRowSalesDocType(dgv.SelectedRows[0].Index);
            }
            catch
            {
                return 0;
            }
        }

        // 仅零售=0、简化发票=1 可在列表用「转换成整单」
        private bool CanConvertToFullRow(int rowIndex)
        {
            // A document type that cannot be read comes back as 0, so such a row counts as retail
            // and is allowed to convert.
            int t = GetRowSalesDocType(rowIndex);
            return t == 0 || t == 1;
        }

    }
}
