/*
 * Builds and drives the fiscal and print parts of the shop-info form. A cloud tax-status record is
 * turned into a numeric fiscal mode and shown in locked fields, with credentials masked and the
 * raw values kept in fields, and a renewal QR code is drawn from the shop UUID.
 * ApplyCloudFiscalInfoToControls and ClearFiscalUiKeepUuid both end by calling UpdateTaxSummaryUi,
 * RefreshFiscalContentByMode and ApplyFiscalReadOnlyUi in that order, so the label and lock state
 * follow the mode they just set. The print page shares one footer editor among four document tabs,
 * and per-document text boxes hold each footer; SwitchPrintTab writes the editor back before
 * loading the next tab.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DraveLio.UI;
namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Locks every cloud-derived field so it only displays data. UUID, install ID and the
        /// certificate buttons stay usable only while LicenseState reports an activated install.
        /// Both fill paths below call this last, after their values are written.
        /// </summary>
        private void ApplyFiscalReadOnlyUi()
        {
            if (txtShopUUID != null)
            {
                // The UUID is editable only when activated; otherwise it gets the same gray fill
                // as the locked fields.
                txtShopUUID.ReadOnly = !LicenseState.IsActivated();
                txtShopUUID.BackColor = LicenseState.IsActivated() ? Color.White : Color.FromArgb(245, 245, 247);
            }

            // Shared helper that skips null controls, so each field below is locked only if it
            // exists.
            Action<TextBox> SetRO = delegate (TextBox tb)
            {
                if (tb == null) return;
                tb.ReadOnly = true;
                tb.BackColor = Color.FromArgb(245, 245, 247);
            };

            SetRO(txtTaxType);
            SetRO(txtFiscalExpirationDate);
            SetRO(txtCloudNif);
            SetRO(txtCloudKeyMasked);
            SetRO(txtCloudAnnualFee);
            SetRO(txtCloudDaysLeft);
            SetRO(txtFiscalCertStatus);
            SetRO(txtFiscalCertName);
            SetRO(txtFiscalCertThumbprint);
            SetRO(txtFiscalCertSerial);
            SetRO(txtFiscalCertIssuer);
            SetRO(txtFiscalCertValidFrom);
            SetRO(txtFiscalCertValidTo);
            SetRO(txtFiscalCertUpdateTime);

            // The install ID follows the same activation rule as the UUID.
            if (txtFiscalInstallId != null)
            {
                txtFiscalInstallId.ReadOnly = !LicenseState.IsActivated();
                txtFiscalInstallId.BackColor = LicenseState.IsActivated() ? Color.White : Color.FromArgb(245, 245, 247);
            }
            if (btnImportFiscalCert != null) btnImportFiscalCert.Enabled = LicenseState.IsActivated();
            if (btnClearFiscalCert != null) btnClearFiscalCert.Enabled = LicenseState.IsActivated();
            // These checkboxes are always disabled here; their Checked state is set only from
            // cloud data, in ApplyCloudFiscalInfoToControls and ClearFiscalUiKeepUuid.
            if (chkVerifactuEnabled != null) chkVerifactuEnabled.Enabled = false;
            if (chkTicketBAIEnabled != null) chkTicketBAIEnabled.Enabled = false;
        }

        /// <summary>
        /// Maps _currentFiscalMode to its label. Any value outside 1 to 4, including the 0 set when
        /// no live service is active, blanks the field.
        /// </summary>
        private void UpdateTaxSummaryUi()
        {
            if (txtTaxType == null) return;
            if (_currentFiscalMode == 1) txtTaxType.Text = "VeriFactu";
            else if (_currentFiscalMode == 2) txtTaxType.Text = "TicketBAI";
            else if (_currentFiscalMode == 3) txtTaxType.Text = "NoVeriFactu";
            else if (_currentFiscalMode == 4) txtTaxType.Text = "VerifactuDirecto";
            else txtTaxType.Text = "";
        }

        /// <summary>
        /// Swallows errors so it can also serve as the fallback step inside RefreshRenewQr's catch.
        /// </summary>
        private void ClearRenewQr()
        {
            try
            {
                if (picRenewQr != null)
                {
                    // Detaches the image from the PictureBox before disposing it, so the control
                    // never holds a disposed bitmap.
                    var old = picRenewQr.Image;
                    picRenewQr.Image = null;
                    if (old != null) old.Dispose();
                    picRenewQr.Visible = false;
                }
                if (lblRenewQr != null) lblRenewQr.Visible = false;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the renewal QR from the shop UUID text. On a blank UUID or any failure it falls
        /// back to ClearRenewQr, so the picture and its label are either both shown with a fresh
        /// code or both hidden.
        /// </summary>
        private void RefreshRenewQr()
        {
            try
            {
                if (picRenewQr == null) return;
                // A null text box or null text is treated as empty, so it clears instead of
                // throwing.
                string uuid = (txtShopUUID == null ? "" : (txtShopUUID.Text ?? "").Trim());
                if (string.IsNullOrWhiteSpace(uuid))
                {
                    ClearRenewQr();
                    return;
                }

                string u = uuid;
                // Keeps only the last 36 characters. A 40-character value drops its first 4; a
                // value of 36 characters or fewer is used unchanged.
                if (u.Length > 36) u = u.Substring(u.Length - 36);
                string payUrl = "https://renewal.example/pay.asp?uuid=" + u;

                // Encodes with error-correction level Q and draws 8 pixels per module, black on
                // white, with the quiet zone included (the last argument).
                using (QRCoder.QRCodeGenerator gen = new QRCoder.QRCodeGenerator())
                using (QRCoder.QRCodeData data = gen.CreateQrCode(payUrl, QRCoder.QRCodeGenerator.ECCLevel.Q))
                using (QRCoder.QRCode qr = new QRCoder.QRCode(data))
                using (Bitmap bmp = qr.GetGraphic(8, Color.Black, Color.White, true))
                {
                    var old = picRenewQr.Image;
                    // The PictureBox gets a copy because the using block disposes bmp. The
                    // previous image is disposed only after the new one is in place.
                    picRenewQr.Image = new Bitmap(bmp);
                    if (old != null) old.Dispose();
                }

                picRenewQr.Visible = true;
                if (lblRenewQr != null) lblRenewQr.Visible = true;
            }
            catch
            {
                ClearRenewQr();
            }
        }

        /// <summary>
        /// Opens a PDF stored beside the executable with the shell's default handler. A missing
        /// file or a launch error is shown in a warning box rather than thrown.
        /// </summary>
        private void OpenFiscalDeclaration()
        {
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeclaracionResponsable.pdf");
                // Checking first means a missing file is reported with its full path instead of a
                // generic shell error.
                if (!System.IO.File.Exists(path))
                {
                    // Lang.TMulti takes a key plus fallback text; the localized prefix is joined
                    // with the full path.
                    MessageBox.Show(Lang.TMulti("shopinfo.tax.declaration_file_missing", "未找到软件声明文件：") + path, Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // UseShellExecute true is what lets Process.Start open a document with its
                // associated program rather than try to run it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("shopinfo.tax.declaration_open_failed", "打开软件声明失败：") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Peels one wrapper level off a cloud response. If the object has a non-null Data or data
        /// property, that value is returned. Otherwise the object itself comes back: on a null
        /// inner value, on a missing property, or on any reflection error. Null input stays null.
        /// </summary>
        private static object UnwrapTaxCloudPayload(object obj)
        {
            try
            {
                if (obj == null) return null;
                Type t = obj.GetType();
                // The exact-case name is tried before the lowercase one.
                System.Reflection.PropertyInfo pi = t.GetProperty("Data") ?? t.GetProperty("data");
                if (pi != null)
                {
                    object inner = pi.GetValue(obj, null);
                    // A null Data value falls through to returning the outer object.
                    if (inner != null) return inner;
                }
            }
            catch { }
            return obj;
        }

        /// <summary>
        /// Writes a cloud tax-status result into every fiscal control. A null or expired record is
        /// handled the same as no service: mode 0, both checkboxes cleared and all cloud fields
        /// blank. For a live record the service name is trimmed and lower-cased before comparing,
        /// so " TKBAI " becomes tkbai and gives mode 2.
        /// </summary>
        private void ApplyCloudFiscalInfoToControls(string shopUuid, TaxCloudInfo info)
        {
            if (txtShopUUID != null)
                txtShopUUID.Text = (shopUuid ?? "").Trim();

            // Expiry takes priority over the service name, so an expired verifactu record still
            // yields mode 0.
            bool expired = info != null && info.IsExpired;
            string activeSvc = info == null ? "" : (info.ActiveService ?? "").Trim().ToLowerInvariant();
            bool verifactu = info != null && !expired && activeSvc == "verifactu";
            bool tkbai = info != null && !expired && activeSvc == "tkbai";
            bool noverifactu = info != null && !expired && activeSvc == "noverifactu";
            bool verifactuDirect = info != null && !expired && activeSvc == "verifactudirecto";

            // These numbers are the same ones UpdateTaxSummaryUi turns into labels.
            if (verifactu) _currentFiscalMode = 1;
            else if (tkbai) _currentFiscalMode = 2;
            else if (noverifactu) _currentFiscalMode = 3;
            else if (verifactuDirect) _currentFiscalMode = 4;
            else _currentFiscalMode = 0;

            if (chkVerifactuEnabled != null) chkVerifactuEnabled.Checked = verifactu;
            if (chkTicketBAIEnabled != null) chkTicketBAIEnabled.Checked = tkbai;

            string user = "";
            string key = "";
            DateTime? exp = null;
            decimal fee = 0;
            int daysLeft = 0;
            // When info is null or expired, these values stay blank or zero.
            if (info != null && !expired)
            {
                // The user falls back from ActiveUser to Nif and then to empty.
                user = (info.ActiveUser ?? info.Nif ?? "").Trim();
                // Modes 3 and 4 carry no key, so the masked key field stays blank for them.
                key = (_currentFiscalMode == 3 || _currentFiscalMode == 4) ? "" : (info.ActiveKey ?? "").Trim();
                exp = info.ActiveExpiration;
                fee = info.AnnualFee;
                daysLeft = info.DaysLeft;
            }

            // info cannot be null here when verifactu is true, because that flag requires it. The
            // service-specific user falls back to the active user, then to Nif.
            if (txtVerifactuUser != null) txtVerifactuUser.Text = verifactu ? (info.VerifactuUser ?? info.ActiveUser ?? info.Nif ?? "").Trim() : "";
            // The unmasked secret stays in the field; the text box only shows what
            // MaskKeyKeepLast4 returns.
            _verifactuPasswordRaw = verifactu ? (info.VerifactuKey ?? info.ActiveKey ?? "").Trim() : "";
            if (txtVerifactuPassword != null) txtVerifactuPassword.Text = MaskKeyKeepLast4(_verifactuPasswordRaw);

            if (txtTicketBAIUser != null) txtTicketBAIUser.Text = tkbai ? (info.TicketBaiUser ?? info.ActiveUser ?? info.Nif ?? "").Trim() : "";
            _ticketBaiPasswordRaw = tkbai ? (info.TicketBaiKey ?? info.ActiveKey ?? "").Trim() : "";
            if (txtTicketBAIPassword != null) txtTicketBAIPassword.Text = MaskKeyKeepLast4(_ticketBaiPasswordRaw);

            if (txtCloudNif != null) txtCloudNif.Text = user;
            if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = MaskKeyKeepLast4(key);
            // Written as yyyy-MM-dd; ParseFiscalExpirationFromUi later reads this text back.
            if (txtFiscalExpirationDate != null) txtFiscalExpirationDate.Text = exp.HasValue ? exp.Value.ToString("yyyy-MM-dd") : "";
            // Up to two decimals are shown: 120.5 shows as 120.5 and 99 as 99.
            if (txtCloudAnnualFee != null) txtCloudAnnualFee.Text = expired ? "" : fee.ToString("0.##");
            // Days left appear only when an expiration date exists; otherwise the field is blank
            // even if DaysLeft is set.
            if (txtCloudDaysLeft != null) txtCloudDaysLeft.Text = (!expired && exp.HasValue) ? daysLeft.ToString() : "";

            // Order matters. The label is set from the new mode first, then the mode-specific
            // content, and the read-only locks are applied last, over the refreshed controls.
            UpdateTaxSummaryUi();
            RefreshFiscalContentByMode(_currentFiscalMode, true, true);
            ApplyFiscalReadOnlyUi();
        }

        /// <summary>
        /// Reads back the expiration text. Blank or unparsable text gives null. TryParse uses the
        /// current culture.
        /// </summary>
        private DateTime? ParseFiscalExpirationFromUi()
        {
            if (txtFiscalExpirationDate == null) return null;
            string s = (txtFiscalExpirationDate.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            if (DateTime.TryParse(s, out d)) return d;
            return null;
        }

        private bool IsLocalFiscalExpired()
        {
            DateTime? exp = ParseFiscalExpirationFromUi();
            // Compares dates only, so a date equal to today is not yet expired. An unknown date
            // counts as not expired.
            if (exp.HasValue) return exp.Value.Date < DateTime.Today;
            return false;
        }

        /// <summary>
        /// Resets all fiscal state to mode 0 but leaves txtShopUUID as it is, matching the blank
        /// branch of ApplyCloudFiscalInfoToControls. The raw password fields are cleared together
        /// with their masked boxes.
        /// </summary>
        private void ClearFiscalUiKeepUuid()
        {
            if (chkVerifactuEnabled != null) chkVerifactuEnabled.Checked = false;
            if (chkTicketBAIEnabled != null) chkTicketBAIEnabled.Checked = false;

            if (txtVerifactuUser != null) txtVerifactuUser.Text = "";
            _verifactuPasswordRaw = "";
            if (txtVerifactuPassword != null) txtVerifactuPassword.Text = "";

            if (txtTicketBAIUser != null) txtTicketBAIUser.Text = "";
            _ticketBaiPasswordRaw = "";
            if (txtTicketBAIPassword != null) txtTicketBAIPassword.Text = "";

            if (txtCloudNif != null) txtCloudNif.Text = "";
            if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = "";
            if (txtFiscalExpirationDate != null) txtFiscalExpirationDate.Text = "";
            if (txtCloudAnnualFee != null) txtCloudAnnualFee.Text = "";
            if (txtCloudDaysLeft != null) txtCloudDaysLeft.Text = "";
            _currentFiscalMode = 0;
            UpdateTaxSummaryUi();
            // The cloud path passes true, true; here the second argument is false and the third
            // reflects whether the UUID box holds non-blank text.
            RefreshFiscalContentByMode(_currentFiscalMode, false, !string.IsNullOrWhiteSpace(txtShopUUID == null ? "" : txtShopUUID.Text));
            ApplyFiscalReadOnlyUi();
        }

        /// <summary>
        /// Builds the print-settings page from two cards: a logo card, and a footer card whose tab
        /// buttons switch one shared editor between four document footers.
        /// </summary>
        private Panel BuildPage_Print()
        {
            Panel page = new Panel();
            page.AutoSize = true;
            page.BackColor = Color.Transparent;
            page.Padding = new Padding(0, 0, 0, 18);
            page.Dock = DockStyle.Top;

            Label title = new Label();
            title.Text = Lang.TMulti("shopinfo.group.print", "打印设置");
            title.Font = FSection;
            title.ForeColor = CText;
            title.AutoSize = true;
            title.Location = new Point(0, 0);
            page.Controls.Add(title);

            Panel card1 = CreateCardPanel(170);
            // Cards are placed at absolute positions below the title; card2 starts 5 pixels below
            // card1's bottom edge.
            card1.Location = new Point(0, 42);

            Panel c1Body = new Panel();
            c1Body.Dock = DockStyle.Fill;
            c1Body.BackColor = Color.Transparent;
            c1Body.Padding = new Padding(0, 0, 0, 0);
            // The Fill body is added before BuildCardHeader adds its Top strip. WinForms docks
            // later-added controls first, so the header claims its strip and the body fills the
            // rest.
            card1.Controls.Add(c1Body);

            BuildCardHeader(card1, Lang.TMulti("shopinfo.logo", "票据Logo"));

            // Fixed 160 by 95 box; Zoom scales the logo to fit while keeping its aspect ratio.
            picLogo = new PictureBox();
            picLogo.Size = new Size(160, 95);
            picLogo.Location = new Point(0, 0);
            picLogo.BorderStyle = BorderStyle.FixedSingle;
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BackColor = Color.White;
            c1Body.Controls.Add(picLogo);

            btnSelectLogo = new Button();
            btnSelectLogo.Text = Lang.TMulti("shopinfo.logo.choose", "选择Logo");
            btnSelectLogo.Width = 110;
            btnSelectLogo.Height = 32;
            btnSelectLogo.Location = new Point(175, 8);
            btnSelectLogo.FlatStyle = FlatStyle.Flat;
            btnSelectLogo.FlatAppearance.BorderColor = CSeparator;
            btnSelectLogo.FlatAppearance.MouseOverBackColor = CHover;
            btnSelectLogo.Click += BtnSelectLogo_Click;
            c1Body.Controls.Add(btnSelectLogo);

            btnClearLogo = new Button();
            btnClearLogo.Text = Lang.TMulti("shopinfo.logo.clear", "清除Logo");
            btnClearLogo.Width = 110;
            btnClearLogo.Height = 32;
            btnClearLogo.Location = new Point(175, 46);
            btnClearLogo.FlatStyle = FlatStyle.Flat;
            btnClearLogo.FlatAppearance.BorderColor = CSeparator;
            btnClearLogo.FlatAppearance.MouseOverBackColor = CHover;
            btnClearLogo.Click += BtnClearLogo_Click;
            c1Body.Controls.Add(btnClearLogo);

            Label lblLogoHint = new Label();
            lblLogoHint.AutoSize = true;
            lblLogoHint.ForeColor = CTextSecondary;
            lblLogoHint.Location = new Point(295, 12);
            lblLogoHint.Text = Lang.TMulti("shopinfo.logo.hint", "建议：宽度<=600px，系统自动压缩到50KB以内");
            c1Body.Controls.Add(lblLogoHint);

            // These four boxes are not placed on this page. They hold each document's footer text,
            // and the visible editor copies to and from them.
            txtFooterTicket = new TextBox();
            txtFooterInvoice = new TextBox();
            txtFooterVale = new TextBox();
            txtFooterQuotation = new TextBox();

            Panel card2 = CreateCardPanel(295);
            card2.Location = new Point(0, card1.Bottom + 5);

            Panel c2Body = new Panel();
            c2Body.Dock = DockStyle.Fill;
            c2Body.BackColor = Color.Transparent;
            c2Body.Padding = new Padding(0, 0, 0, 0);
            card2.Controls.Add(c2Body);

            Panel tabBar = new Panel();
            tabBar.Height = 50;
            tabBar.Dock = DockStyle.Top;
            tabBar.BackColor = Color.Transparent;
            c2Body.Controls.Add(tabBar);

            btnTabTicket = CreateTabButton(Lang.TMulti("shopinfo.print.ticket", "小票"));
            btnTabInvoice = CreateTabButton(Lang.TMulti("shopinfo.print.invoice", "发票"));
            btnTabVale = CreateTabButton(Lang.TMulti("shopinfo.print.vale", "VALE"));
            btnTabQuotation = CreateTabButton(Lang.TMulti("shopinfo.print.quotation", "报价单"));

            // Buttons run left to right with 10-pixel gaps. At the 92-pixel width from
            // CreateTabButton they start at x = 0, 102, 204 and 306.
            int tabX = 0;
            foreach (Button b in new Button[] { btnTabTicket, btnTabInvoice, btnTabVale, btnTabQuotation })
            {
                b.Location = new Point(tabX, 6);
                tabBar.Controls.Add(b);
                tabX += (b.Width + 10);
            }

            btnTabTicket.Click += (s, e) => SwitchPrintTab(PrintDocTab.Ticket);
            btnTabInvoice.Click += (s, e) => SwitchPrintTab(PrintDocTab.Invoice);
            btnTabVale.Click += (s, e) => SwitchPrintTab(PrintDocTab.Vale);
            btnTabQuotation.Click += (s, e) => SwitchPrintTab(PrintDocTab.Quotation);

            TableLayoutPanel tabContent = new TableLayoutPanel();
            tabContent.Dock = DockStyle.Fill;
            tabContent.ColumnCount = 2;
            tabContent.RowCount = 1;
            // A top padding of 55 keeps the table content clear of the 50-pixel tab bar docked in
            // the same body.
            tabContent.Padding = new Padding(0, 55, 0, 0);
            tabContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            tabContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            c2Body.Controls.Add(tabContent);

            lblFooterLeftTitle = new Label();
            lblFooterLeftTitle.Text = Lang.TMulti("shopinfo.print.footer", "票脚");
            lblFooterLeftTitle.Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold);
            lblFooterLeftTitle.ForeColor = CText;
            lblFooterLeftTitle.Dock = DockStyle.Top;
            lblFooterLeftTitle.AutoSize = true;
            lblFooterLeftTitle.Padding = new Padding(0, 6, 0, 0);

            Panel leftPane = new Panel();
            leftPane.Dock = DockStyle.Fill;
            leftPane.BackColor = Color.Transparent;
            leftPane.Controls.Add(lblFooterLeftTitle);
            tabContent.Controls.Add(leftPane, 0, 0);

            Panel rightPane = new Panel();
            rightPane.Dock = DockStyle.Fill;
            rightPane.BackColor = Color.Transparent;
            tabContent.Controls.Add(rightPane, 1, 0);

            txtFooterEditor = new TextBox();
            txtFooterEditor.Multiline = true;
            txtFooterEditor.ScrollBars = ScrollBars.Vertical;
            txtFooterEditor.Font = FInput;
            txtFooterEditor.ForeColor = CText;
            txtFooterEditor.BackColor = Color.White;
            txtFooterEditor.BorderStyle = BorderStyle.FixedSingle;
            txtFooterEditor.Dock = DockStyle.Top;
            txtFooterEditor.Height = 120;
            rightPane.Controls.Add(txtFooterEditor);

            panelTicketExtra = new Panel();
            panelTicketExtra.Dock = DockStyle.Top;
            panelTicketExtra.Height = 34;
            panelTicketExtra.BackColor = Color.Transparent;
            panelTicketExtra.Visible = false;
            panelTicketExtra.Padding = new Padding(0, 8, 0, 0);
            rightPane.Controls.Add(panelTicketExtra);
            // BringToFront moves the panel to the front of the z-order, so it is docked after the
            // editor and sits directly beneath it. Only one option panel is visible at a time, so
            // hidden ones take no space.
            panelTicketExtra.BringToFront();

            chkTicketA4TwoCopies = new CheckBox();
            chkTicketA4TwoCopies.Text = Lang.TMulti("shopinfo.print.a4_two_copies", "A4两份");
            chkTicketA4TwoCopies.AutoSize = true;
            chkTicketA4TwoCopies.Font = FLabel;
            chkTicketA4TwoCopies.ForeColor = CText;
            chkTicketA4TwoCopies.Location = new Point(0, 0);
            panelTicketExtra.Controls.Add(chkTicketA4TwoCopies);

            panelInvoiceExtra = new Panel();
            panelInvoiceExtra.Dock = DockStyle.Top;
            panelInvoiceExtra.Height = 34;
            panelInvoiceExtra.BackColor = Color.Transparent;
            panelInvoiceExtra.Visible = false;
            panelInvoiceExtra.Padding = new Padding(0, 8, 0, 0);
            rightPane.Controls.Add(panelInvoiceExtra);
            // Same ordering trick: the invoice options also land just below the editor.
            panelInvoiceExtra.BringToFront();

            chkInvoiceA4TwoCopies = new CheckBox();
            chkInvoiceA4TwoCopies.Text = Lang.TMulti("shopinfo.print.a4_two_copies", "A4两份");
            chkInvoiceA4TwoCopies.AutoSize = true;
            chkInvoiceA4TwoCopies.Font = FLabel;
            chkInvoiceA4TwoCopies.ForeColor = CText;
            chkInvoiceA4TwoCopies.Location = new Point(0, 0);
            panelInvoiceExtra.Controls.Add(chkInvoiceA4TwoCopies);

            panelQuotationExtra = new Panel();
            panelQuotationExtra.Dock = DockStyle.Top;
            panelQuotationExtra.Height = 92;
            panelQuotationExtra.BackColor = Color.Transparent;
            panelQuotationExtra.Visible = false;
            panelQuotationExtra.Padding = new Padding(0, 8, 0, 0);
            rightPane.Controls.Add(panelQuotationExtra);
            // The quotation panel is taller (92) because it holds two checkboxes on one row plus a
            // tip line below them.
            panelQuotationExtra.BringToFront();

            chkQuotationFullFormat = new CheckBox();
            chkQuotationFullFormat.Text = Lang.TMulti("shopinfo.print.full_format", "完整格式");
            chkQuotationFullFormat.AutoSize = true;
            chkQuotationFullFormat.Font = FLabel;
            chkQuotationFullFormat.ForeColor = CText;
            chkQuotationFullFormat.Location = new Point(0, 0);
            panelQuotationExtra.Controls.Add(chkQuotationFullFormat);

            chkQuotationA4TwoCopies = new CheckBox();
            chkQuotationA4TwoCopies.Text = Lang.TMulti("shopinfo.print.a4_two_copies", "A4两份");
            chkQuotationA4TwoCopies.AutoSize = true;
            chkQuotationA4TwoCopies.Font = FLabel;
            chkQuotationA4TwoCopies.ForeColor = CText;
            chkQuotationA4TwoCopies.Location = new Point(180, 0);
            panelQuotationExtra.Controls.Add(chkQuotationA4TwoCopies);

            Label lblQuotationTip = new Label();
            lblQuotationTip.AutoSize = true;
            lblQuotationTip.ForeColor = CTextSecondary;
            lblQuotationTip.Font = FLabel;
            lblQuotationTip.Location = new Point(22, 24);
            lblQuotationTip.Text = Lang.TMulti("shopinfo.print.full_format_tip", "开启后：报价单会显示更完整的客户/税额信息。");
            panelQuotationExtra.Controls.Add(lblQuotationTip);

            // force makes the switch run even if _printTab already equals Ticket, so button styles
            // and panel visibility get set. The save it does first only copies the new, empty
            // editor.
            SwitchPrintTab(PrintDocTab.Ticket, force: true);

            page.Controls.Add(card1);
            page.Controls.Add(card2);

            return page;
        }

        /// <summary>
        /// Shared inactive look for the four tab buttons; ApplyTabStyle later overrides the fill,
        /// text and border colors of the active one.
        /// </summary>
        private Button CreateTabButton(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = 92;
            b.Height = 28;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.White;
            b.ForeColor = CText;
            b.Font = FLabel;
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = CSeparator;
            b.FlatAppearance.MouseOverBackColor = CHover;
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(240, 240, 244);
            return b;
        }

        /// <summary>
        /// Without force, clicking the active tab does nothing. The save must happen before
        /// _printTab changes, because SaveCurrentFooterToBacking writes to whichever tab _printTab
        /// names; skipSave skips that write-back entirely.
        /// </summary>
        private void SwitchPrintTab(PrintDocTab tab, bool force = false, bool skipSave = false)
        {
            if (!force && _printTab == tab) return;
            if (!skipSave) SaveCurrentFooterToBacking();
            _printTab = tab;

            ApplyTabStyle(btnTabTicket, tab == PrintDocTab.Ticket);
            ApplyTabStyle(btnTabInvoice, tab == PrintDocTab.Invoice);
            ApplyTabStyle(btnTabVale, tab == PrintDocTab.Vale);
            ApplyTabStyle(btnTabQuotation, tab == PrintDocTab.Quotation);

            if (panelTicketExtra != null) panelTicketExtra.Visible = (tab == PrintDocTab.Ticket);
            if (panelInvoiceExtra != null) panelInvoiceExtra.Visible = (tab == PrintDocTab.Invoice);
            if (panelQuotationExtra != null) panelQuotationExtra.Visible = (tab == PrintDocTab.Quotation);

            // The editor and backing boxes are used without null checks here, so BuildPage_Print
            // must have created them first.
            switch (tab)
            {
                case PrintDocTab.Ticket:
                    txtFooterEditor.Text = txtFooterTicket.Text;
                    break;
                case PrintDocTab.Invoice:
                    txtFooterEditor.Text = txtFooterInvoice.Text;
                    break;
                case PrintDocTab.Vale:
                    txtFooterEditor.Text = txtFooterVale.Text;
                    break;
                case PrintDocTab.Quotation:
                    txtFooterEditor.Text = txtFooterQuotation.Text;
                    break;
            }
        }

        /// <summary>
        /// Copies the editor text into the backing box of the tab named by _printTab. Until this
        /// runs, edits on the visible tab exist only in the editor.
        /// </summary>
        private void SaveCurrentFooterToBacking()
        {
            if (txtFooterEditor == null) return;
            string v = txtFooterEditor.Text ?? "";
            switch (_printTab)
            {
                case PrintDocTab.Ticket:
                    if (txtFooterTicket != null) txtFooterTicket.Text = v;
                    break;
                case PrintDocTab.Invoice:
                    if (txtFooterInvoice != null) txtFooterInvoice.Text = v;
                    break;
                case PrintDocTab.Vale:
                    if (txtFooterVale != null) txtFooterVale.Text = v;
                    break;
                case PrintDocTab.Quotation:
                    if (txtFooterQuotation != null) txtFooterQuotation.Text = v;
                    break;
            }
        }

        /// <summary>
        /// The active tab gets a primary fill with white text; inactive tabs get a white fill with
        /// a separator-colored border.
        /// </summary>
        private void ApplyTabStyle(Button b, bool active)
        {
            if (b == null) return;
            if (active)
            {
                b.BackColor = CPrimary;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = CPrimary;
            }
            else
            {
                b.BackColor = Color.White;
                b.ForeColor = CText;
                b.FlatAppearance.BorderColor = CSeparator;
            }
        }

        /// <summary>
        /// Adds a 34-pixel title strip, with a 1-pixel separator docked at its bottom, to the top
        /// of the card. It relies on being added after any Fill body so docking places it above
        /// that body.
        /// </summary>
        private void BuildCardHeader(Panel card, string headerText)
        {
            Panel header = new Panel();
            header.Height = 34;
            header.Dock = DockStyle.Top;
            header.BackColor = Color.Transparent;
            header.Padding = new Padding(0, 0, 0, 0);

            Label lbl = new Label();
            lbl.Text = headerText;
            lbl.Dock = DockStyle.Fill;
            lbl.Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold);
            lbl.ForeColor = CText;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Padding = new Padding(0, 0, 0, 0);

            Panel sep = new Panel();
            sep.Height = 1;
            sep.Dock = DockStyle.Bottom;
            sep.BackColor = CSeparator;

            header.Controls.Add(lbl);
            header.Controls.Add(sep);
            card.Controls.Add(header);
        }

        /// <summary>
        /// Puts a caption at y 2 and a multiline box at y 26, 92 pixels tall. The box is the
        /// parent's width minus 2 and is anchored left and right so it widens with the parent. The
        /// new box is returned through tb.
        /// </summary>
        private void BuildFooterEditor(Panel parent, string label, out TextBox tb)
        {
            Label lbl = new Label();
            lbl.Text = label;
            lbl.AutoSize = true;
            lbl.ForeColor = CText;
            lbl.Font = FLabel;
            lbl.Location = new Point(0, 2);
            parent.Controls.Add(lbl);

            tb = new TextBox();
            tb.Multiline = true;
            tb.ScrollBars = ScrollBars.Vertical;
            tb.Font = FInput;
            tb.ForeColor = CText;
            tb.BackColor = Color.White;
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.Location = new Point(0, 26);
            tb.Width = parent.Width - 2;
            tb.Height = 92;
            tb.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            parent.Controls.Add(tb);
        }
    }
}
