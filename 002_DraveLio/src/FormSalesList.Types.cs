/*
 * Nested helper types for the sales list form: small modal dialogs, plain record holders and
 * enums. The two picker dialogs report a choice by closing with DialogResult.OK after setting a
 * property, so callers read that property only when ShowDialog returns OK. FormSelectClientByReq
 * queries SQL Server for clients matching a REQ flag when it loads, filters the rows in memory as
 * the user searches, and returns the chosen ClientID. FormExportProgress is built to be driven
 * from a worker thread: its update and close methods marshal themselves onto the UI thread.
 * Cancelling only raises a flag that the export loop must poll through IsCancelRequested.
 */
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormSalesList : Form
    {
        /// <summary>
        /// FormManualPrintModePicker only ever assigns Ticket or A4, so SelectedMode stays None (0)
        /// when that dialog is cancelled.
        /// </summary>
        internal enum CheckoutPrintMode
        {
            None = 0,
            Ticket = 1,
            A4 = 2,
            // 用户在打印方式选择中取消
            Skip = 3
        }

        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named action.
        /// </summary>
        internal enum ReprintActionKind
        {
            Preview = 1,
            SendEmail = 2,
            Ticket = 3,
            A4 = 4
        }

        internal partial class FormReprintActionPicker : Form
        {
            /// <summary>
            /// Lays out four equal buttons in a 2x2 grid, with columns at x=14 and x=186 and rows
            /// at y=16 and y=66. Each button is 150 wide, so the right column ends at 336 inside
            /// the 360-pixel client width. The dialog has no OK or Cancel buttons: clicking one of
            /// the four is the only way to end it with OK.
            /// </summary>
            public FormReprintActionPicker()
            {
                Text = Lang.TMulti("SalesList.Title.ReprintOptions", "补打票据");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                ClientSize = new Size(360, 150);
                Font = new Font("Microsoft YaHei", 9f);
                BackColor = Color.White;

                var panel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14)
                };
                Controls.Add(panel);

                // Each call passes its own ReprintActionKind, which becomes the result when that
                // button is clicked.
                var btnPreview = BuildActionButton(Lang.TMulti("SalesList.Btn.ReprintPreview", "预览"), new Point(14, 16), ReprintActionKind.Preview);
                var btnSendEmail = BuildActionButton(Lang.TMulti("SalesList.Btn.ReprintSendEmail", "发送邮件"), new Point(186, 16), ReprintActionKind.SendEmail);
                var btnTicket = BuildActionButton(Lang.TMulti("SalesList.Btn.ReprintTicket", "小票"), new Point(14, 66), ReprintActionKind.Ticket);
                var btnA4 = BuildActionButton(Lang.TMulti("SalesList.Btn.ReprintA4", "A4票"), new Point(186, 66), ReprintActionKind.A4);

                panel.Controls.Add(btnPreview);
                panel.Controls.Add(btnSendEmail);
                panel.Controls.Add(btnTicket);
                panel.Controls.Add(btnA4);
            }

            /// <summary>
            /// Builds one flat button whose click handler records the action it was created with.
            /// It then ends the dialog with OK, so the caller sees both the result and the chosen
            /// action.
            /// </summary>
            private Button BuildActionButton(string text, Point location, ReprintActionKind action)
            {
                var btn = new Button
                {
                    Text = text,
                    Location = location,
                    Size = new Size(150, 36),
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(30, 30, 30),
                    FlatStyle = FlatStyle.Flat
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(220, 220, 220);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(250, 250, 250);
                // The lambda captures the action parameter, so each button keeps its own kind
                // rather than sharing the last one built.
                btn.Click += (s, e) =>
                {
                    SelectedAction = action;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                return btn;
            }
        }

        internal class FormManualPrintModePicker : Form
        {
            private RadioButton _rbTicket;
            private RadioButton _rbA4;

            internal CheckoutPrintMode SelectedMode { get; private set; }

            /// <summary>
            /// With allowA4 false, there is no A4 radio button, the form is 180 tall instead of
            /// 220, and the buttons sit at Top 108 instead of 138 to fill the gap. A non-blank
            /// actionText is inserted into the prompt followed by a full-width comma. Blank or null
            /// actionText inserts nothing.
            /// </summary>
            public FormManualPrintModePicker(bool allowA4, string actionText)
            {
                Text = Lang.TMulti("SalesList.Title.SelectPrintMode", "选择打印方式");
                Width = 420;
                Height = allowA4 ? 220 : 180;
                BackColor = Color.White;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;

                var lblTip = new Label
                {
                    Left = 18,
                    Top = 16,
                    Width = 360,
                    Height = 42,
                    Text = string.Format(
                        Lang.TMulti("SalesList.Msg.SelectPrintMode", "当前未启用小票打印机。\n{0}请选择打印方式："),
                        string.IsNullOrWhiteSpace(actionText) ? "" : actionText + "，")
                };
                Controls.Add(lblTip);

                // Checked by default, so pressing OK without touching anything yields Ticket.
                _rbTicket = new RadioButton
                {
                    Left = 22,
                    Top = 72,
                    Width = 140,
                    Text = Lang.TMulti("SalesList.PrintMode.Ticket", "小票打印"),
                    Checked = true
                };
                Controls.Add(_rbTicket);

                if (allowA4)
                {
                    _rbA4 = new RadioButton
                    {
                        Left = 22,
                        Top = 102,
                        Width = 140,
                        Text = Lang.TMulti("SalesList.PrintMode.A4", "A4打印")
                    };
                    Controls.Add(_rbA4);
                }

                var btnOk = new Button
                {
                    Text = Lang.TMulti("SalesList.Btn.OK", "确定"),
                    Width = 88,
                    Height = 28,
                    Left = 200,
                    Top = allowA4 ? 138 : 108
                };
                btnOk.Click += (s, e) =>
                {
                    // When allowA4 was false, _rbA4 is null and the result is always Ticket.
                    SelectedMode = _rbA4 != null && _rbA4.Checked ? CheckoutPrintMode.A4 : CheckoutPrintMode.Ticket;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                Controls.Add(btnOk);

                var btnCancel = new Button
                {
                    Text = Lang.TMulti("SalesList.Btn.Cancel", "取消"),
                    Width = 88,
                    Height = 28,
                    Left = 296,
                    Top = allowA4 ? 138 : 108
                };
                // Cancel leaves SelectedMode unset, so it reads as None.
                btnCancel.Click += (s, e) =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                Controls.Add(btnCancel);
            }
        }

        /// <summary>
        /// Modal client chooser. SelectedClientId is set only when a row with a positive ClientID
        /// is confirmed, and the dialog then closes with OK.
        /// </summary>
        internal class FormSelectClientByReq : Form
        {
            private readonly string _connStr;
            private readonly bool _requireReq;
            private readonly bool _onlyTicketBaiEligible;

            private TextBox _txt;
            private DataGridView _dgv;
            private DataView _view;

            public int SelectedClientId { get; private set; }

            public FormSelectClientByReq(string connStr, bool requireReq, bool onlyTicketBaiEligible = false)
            {
                _connStr = connStr;
                _requireReq = requireReq;
                _onlyTicketBaiEligible = onlyTicketBaiEligible;

                Text = requireReq
                    ? Lang.T("SalesList.Title.SelectClient.WithReq", "选择客户（含REQ）")
                    : Lang.T("SalesList.Title.SelectClient.WithoutReq", "选择客户（不含REQ）");

                Width = 760;
                Height = 520;
                BackColor = Color.White;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;

                var panelTop = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(245, 245, 247) };
                _txt = new TextBox { Left = 12, Top = 12, Width = 420 };
                // Enter in the search box runs the filter. Handled stops the key from being
                // processed further by the form.
                _txt.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        ApplyFilter();
                        e.Handled = true;
                    }
                };
                panelTop.Controls.Add(_txt);

                var btnSearch = new Button { Text = Lang.TMulti("SalesList.Btn.Search", "查找"), Width = 90, Height = 26, Left = 450, Top = 11 };
                var btnCancel = new Button { Text = Lang.TMulti("SalesList.Btn.Cancel", "取消"), Width = 90, Height = 26, Left = 550, Top = 11 };
                btnSearch.Click += (s, e) => ApplyFilter();
                btnCancel.Click += (s, e) =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                panelTop.Controls.Add(btnSearch);
                panelTop.Controls.Add(btnCancel);

                _dgv = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.None,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                // RowIndex is -1 for a header double-click, which must not confirm a selection.
                _dgv.CellDoubleClick += (s, e) =>
                {
                    if (e.RowIndex >= 0) Confirm();
                };
                // Enter on the grid confirms the current row instead of moving the selection down.
                _dgv.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        Confirm();
                        e.Handled = true;
                    }
                };

                // Adding the Fill grid before the Top panel makes WinForms dock the panel first,
                // so the grid fills only the space below it rather than sliding underneath.
                Controls.Add(_dgv);
                Controls.Add(panelTop);

                // Loading on Load means the window handle exists, so an error can close the dialog
                // and FocusSearchBox can use BeginInvoke.
                Load += (s, e) => LoadClients();
                Shown += (s, e) => FocusSearchBox();
                Activated += (s, e) => FocusSearchBox();
                panelTop.Click += (s, e) => FocusSearchBox();
            }

            /// <summary>
            /// Fills a DataTable with every client whose FacturaConREQ (NULL counted as 0) equals
            /// the requested flag and whose Verifatuverificado (NULL counted as 0) equals 1. In
            /// TicketBAI mode, a client is also dropped when any of six name, tax-id and address
            /// fields is blank after trimming. On a query error, it shows the message and closes
            /// the dialog with Cancel. On success, it binds a DataView so that ApplyFilter can
            /// narrow rows without another query.
            /// </summary>
            private void LoadClients()
            {
                var dt = new DataTable();
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Only fixed literals are concatenated into the SQL text; the one variable
                    // value is passed as the @REQ parameter.
                    string invoiceAvailableSql = "ISNULL([Verifatuverificado],0)";

                    string sql = @"
SELECT ClientID,
       ISNULL(NombreES,'') AS Nombre,
       ISNULL(CIF,'') AS CIF,
       ISNULL(Telefono,'') AS Telefono
FROM Clients
WHERE ISNULL(FacturaConREQ,0) = @REQ
  AND " + invoiceAvailableSql + @" = 1" + (_onlyTicketBaiEligible ? @"
  AND LTRIM(RTRIM(ISNULL(NombreES,''))) <> ''
  AND LTRIM(RTRIM(ISNULL(CIF,''))) <> ''
  AND LTRIM(RTRIM(ISNULL(Domicilio,''))) <> ''
  AND LTRIM(RTRIM(ISNULL(CodigoPostal,''))) <> ''
  AND LTRIM(RTRIM(ISNULL(Poblacion,''))) <> ''
  AND LTRIM(RTRIM(ISNULL(Provincia,''))) <> ''" : "") + @"
ORDER BY NombreES;";
                    try
                    {
                        using (var da = new SqlDataAdapter(sql, conn))
                        {
                            // A true requireReq sends 1 and a false one sends 0, matching how
                            // ISNULL turns a NULL flag into 0.
                            da.SelectCommand.Parameters.AddWithValue("@REQ", _requireReq ? 1 : 0);
                            da.Fill(dt);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            Lang.TMulti("SalesList.Msg.LoadClientsFail", "加载客户失败：")
                            + ex.Message
                            + "请确认 Clients 表包含字段 FacturaConREQ（0 = 不含REQ，1 = 含REQ）以及发票客户验证字段。TicketBAI 模式下，还会自动隐藏姓名、税号、地址、邮编、城市、省份任一必填项为空的客户。",
                            Lang.TMulti("SalesList.Title.Error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // Setting Cancel before Close lets the caller tell a load failure apart
                        // from a confirmed pick.
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                }

                // The view wraps the filled table so RowFilter can change which rows the grid
                // shows.
                _view = new DataView(dt);
                _dgv.DataSource = _view;

                // The grid generates its columns from the query aliases, so each column is checked
                // before it is styled.
                if (_dgv.Columns.Contains("ClientID")) _dgv.Columns["ClientID"].Width = 80;
                if (_dgv.Columns.Contains("Nombre")) _dgv.Columns["Nombre"].HeaderText = Lang.TMulti("SalesList.Col.Client", "客户");
                if (_dgv.Columns.Contains("CIF")) _dgv.Columns["CIF"].HeaderText = Lang.TMulti("SalesList.Col.cif", "税号");
                if (_dgv.Columns.Contains("Telefono")) _dgv.Columns["Telefono"].HeaderText = Lang.TMulti("SalesList.Col.phone", "电话");

                FocusSearchBox();
            }

            /// <summary>
            /// Does nothing until LoadClients has created the view. An empty or whitespace keyword
            /// clears the filter and shows all rows. Otherwise single quotes are doubled for the
            /// filter's string literal, and LIKE wildcards are bracketed. Example: input O'Neil 50%
            /// becomes O''Neil 50[%], giving Nombre LIKE '%O''Neil 50[%]%' OR CIF LIKE ... OR
            /// Telefono LIKE ... with the same pattern.
            /// </summary>
            private void ApplyFilter()
            {
                if (_view == null) return;

                string kw = (_txt.Text ?? "").Trim().Replace("'", "''");
                if (string.IsNullOrWhiteSpace(kw))
                {
                    _view.RowFilter = "";
                    return;
                }

                string pat = EscapeLikeValue(kw);
                _view.RowFilter = "Nombre LIKE '%" + pat + "%' OR CIF LIKE '%" + pat + "%' OR Telefono LIKE '%" + pat + "%'";
                FocusSearchBox();
            }

            /// <summary>
            /// Wraps each *, %, [ and ] in brackets so that DataView LIKE matches them as literal
            /// characters rather than as wildcards or bracket syntax. Example: a*b[1] becomes
            /// a[*]b[[]1[]]. All other characters are copied unchanged.
            /// </summary>
            private static string EscapeLikeValue(string value)
            {
                var sb = new System.Text.StringBuilder(value.Length);
                foreach (char c in value)
                {
                    if (c == '*' || c == '%' || c == '[' || c == ']') sb.Append('[').Append(c).Append(']');
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Silently does nothing if the text box is gone or cannot take focus. The focus change
            /// is queued with BeginInvoke so it runs after the current Load, Shown or Activated
            /// handling has finished. Any exception is swallowed because losing focus is harmless
            /// here.
            /// </summary>
            private void FocusSearchBox()
            {
                try
                {
                    if (_txt == null || _txt.IsDisposed) return;
                    if (!_txt.CanFocus) return;

                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ActiveControl = _txt;
                            _txt.Focus();
                            // Puts the caret at the end without selecting text, so typing appends
                            // to the current keyword.
                            _txt.SelectionStart = _txt.TextLength;
                            _txt.SelectionLength = 0;
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            }

            /// <summary>
            /// Leaves the dialog open when no row is selected or the ClientID is missing, DBNull or
            /// not positive. Conversion errors are swallowed with the same effect, so only a valid
            /// id can produce OK.
            /// </summary>
            private void Confirm()
            {
                try
                {
                    if (_dgv.SelectedRows.Count == 0) return;

                    object val = _dgv.SelectedRows[0].Cells["ClientID"].Value;
                    int id = 0;
                    if (val != null && val != DBNull.Value) id = Convert.ToInt32(val);
                    if (id <= 0) return;

                    SelectedClientId = id;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shortcut for a chooser without REQ and without the TicketBAI field checks.
        /// </summary>
        internal class FormSelectClientNoReq : FormSelectClientByReq
        {
            public FormSelectClientNoReq(string connStr) : base(connStr, false)
            {
            }
        }

        /// <summary>
        /// Plain field holders; none of these record types has behaviour in this code.
        /// </summary>
        private sealed class SelectedSaleInfo
        {
            public string SalesNo;
            public DateTime SaleTime;
            public string Cashier;
            public int ClientId;
        }

        private sealed class AeatRequerimientoExportOptions
        {
            public string RefRequerimiento;
        }

        /// <summary>
        /// Each record carries its own hash together with the previous record's id and hash,
        /// alongside totals and JSON detail text.
        /// </summary>
        private sealed class NvfExportRecord
        {
            public int RecordID;
            public int PrevRecordID;
            public int SalesID;
            public string SalesNo;
            public string InstallationID;
            public string ShopUUID;
            public string RecordType;
            public string TipoFactura;
            public string Serie;
            public int Numero;
            public string FacturaNo;
            public DateTime IssueDateTime;
            public string SellerName;
            public string SellerTaxID;
            public string BuyerName;
            public string BuyerTaxID;
            public decimal TaxTotal;
            public decimal GrandTotal;
            public string TaxDetailJson;
            public string DetailJson;
            public string PrevRecordHash;
            public string RecordHash;
            public DateTime SignatureTime;
            public int IsCancelled;
        }

        /// <summary>
        /// One tax rate with its taxable base and tax amount.
        /// </summary>
        private sealed class TaxDetailItem
        {
            public decimal TaxRate;
            public decimal BaseAmount;
            public decimal TaxAmount;
        }

        internal partial class FormExportProgress : Form
        {
            private Label _lblTitle;
            private Label _lblInfo;
            private ProgressBar _bar;
            private Button _btnCancel;

            /// <summary>
            /// Volatile because the UI thread writes the flag while the export thread reads it
            /// through IsCancelRequested.
            /// </summary>
            private volatile bool _cancelRequested;
            public bool IsCancelRequested => _cancelRequested;

            /// <summary>
            /// While false, a user close is turned into a cancel request; SafeClose sets it so the
            /// form can really close.
            /// </summary>
            private bool _allowClose;
            private int _total;

            /// <summary>
            /// A negative total is clamped to 0. The bar's Maximum is kept at least 1, so an empty
            /// export still has a range of 0 to 1 with Value 0. The title argument goes to the bold
            /// label, while the window caption is always the export text.
            /// </summary>
            public FormExportProgress(string title, int total)
            {
                _total = Math.Max(0, total);

                Text = Lang.TMulti("SalesList.Title.Exporting", "正在导出PDF...");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Width = 420;
                Height = 190;

                var panel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(16)
                };
                Controls.Add(panel);

                _lblTitle = new Label
                {
                    Text = title ?? "",
                    Dock = DockStyle.Top,
                    Height = 24,
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold)
                };
                panel.Controls.Add(_lblTitle);

                _lblInfo = new Label
                {
                    Text = $"0 / {_total}",
                    Dock = DockStyle.Top,
                    Height = 22,
                    Top = 28,
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular)
                };
                panel.Controls.Add(_lblInfo);

                _bar = new ProgressBar
                {
                    Dock = DockStyle.Top,
                    Height = 18,
                    Minimum = 0,
                    Maximum = Math.Max(1, _total),
                    Value = 0
                };
                panel.Controls.Add(_bar);

                // Placed from the client size at construction time and anchored bottom-right so it
                // stays in the corner.
                _btnCancel = new Button
                {
                    Text = Lang.TMulti("Common.Cancel", "取消"),
                    Width = 90,
                    Height = 30,
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    Left = ClientSize.Width - 16 - 90,
                    Top = ClientSize.Height - 16 - 30,
                    FlatStyle = FlatStyle.Standard
                };
                _btnCancel.Click += (s, e) => RequestCancel();
                panel.Controls.Add(_btnCancel);

                // Clicking the window's close box does not close the form; it cancels the close
                // and requests cancellation instead. The export loop must notice the flag and call
                // SafeClose.
                FormClosing += (s, e) =>
                {
                    if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;
                        RequestCancel();
                    }
                };
            }

            /// <summary>
            /// Sets the flag before checking the thread, so the worker sees the request at once
            /// even when the UI update is deferred. When called off the UI thread, it re-queues
            /// itself, and the second run sets the flag again with no harm. It then disables the
            /// button so repeated clicks have no effect and shows a cancelling message.
            /// </summary>
            private void RequestCancel()
            {
                _cancelRequested = true;

                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(RequestCancel));
                    return;
                }

                try
                {
                    if (_btnCancel != null)
                    {
                        _btnCancel.Enabled = false;
                        _btnCancel.Text = Lang.TMulti("SalesList.ExportPdf.Canceling", "正在取消...");
                    }
                    if (_lblTitle != null)
                    {
                        _lblTitle.Text = Lang.TMulti("SalesList.ExportPdf.Canceling", "正在取消...");
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Safe to call from any thread, since off-thread calls are re-posted to the UI thread.
            /// The total is clamped to at least 0 and done to the range 0..total. Maximum is
            /// updated before Value so the new value is always in range. Example: done=7, total=5,
            /// currentSalesNo S001 gives a full bar and the label 5 / 5  S001. A blank sales number
            /// leaves only the counts.
            /// </summary>
            public void SetProgress(int done, int total, string currentSalesNo)
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => SetProgress(done, total, currentSalesNo)));
                    return;
                }

                _total = Math.Max(0, total);
                _bar.Maximum = Math.Max(1, _total);

                int value = done;
                if (value < 0) value = 0;
                if (value > _total) value = _total;

                if (value <= _bar.Maximum)
                    _bar.Value = value;

                string sn = string.IsNullOrWhiteSpace(currentSalesNo) ? "" : ("  " + currentSalesNo);
                _lblInfo.Text = $"{value} / {_total}{sn}";
            }

            /// <summary>
            /// Form.Close called from code still reports CloseReason.UserClosing, so _allowClose
            /// must be set first. Otherwise the FormClosing handler would cancel the close and
            /// treat it as a cancel request. The form is shown first if it is hidden.
            /// </summary>
            public void SafeClose()
            {
                if (this.IsDisposed) return;

                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(SafeClose));
                    return;
                }
                try
                {
                    _allowClose = true;
                    if (!this.Visible) this.Show();
                }
                catch
                {
                }
                this.Close();
            }
        }

        private enum FiscalMode
        {
            None = 0,
            Verifactu = 1,
            TicketBAI = 2,
            NoVeriFactu = 3,
            VerifactuDirect = 4
        }

        /// <summary>
        /// Here Numero is held as text, unlike the integer Numero in NvfExportRecord.
        /// </summary>
        private struct VfSnapshot
        {
            public string Serie;
            public string Numero;
            public string QR;
            public string Estado;
            public string SentJson;
            public string RespJson;
        }
    }
}
