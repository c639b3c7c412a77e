/*
 * Builds two pages of the shop-info form, one for store details and one for tax settings, and
 * holds the logic that decides which tax block is visible. BuildPage_Store and BuildPage_Verifactu
 * create the controls and assign them to form fields that the loading and refresh methods then
 * read or fill. On the tax page, the cloud summary card and the local certificate card sit at the
 * same spot, and an empty-state label sits below them. RefreshFiscalContentByMode hides all three
 * and then shows at most one, based on a numeric mode. LoadCloudFiscalInfoForDisplay reads the
 * UUID box, queries TaxCloudSync, and updates the shared _cloudTaxApiOk and _currentFiscalMode
 * fields before choosing what to show. The null checks on controls allow the refresh to run before
 * or without the pages being built.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        #region 页面：Store

        /// <summary>
        /// Returns a top-docked, auto-sized panel with a title at y=0 and four cards under it.
        /// Every card has an explicit Location. Building the page assigns the txtStoreName,
        /// cmbSalesDocType, cmbTaxName and related fields, so code that reads those fields must run
        /// after this method.
        /// </summary>
        private Panel BuildPage_Store()
        {
            var page = new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };

            var lblGroupTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.group.store", "店面资料"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };

            page.Controls.Add(lblGroupTitle);

            var card1 = CreateCardPanel(224);
            card1.Location = new Point(0, 42);

            // Five rows of label/input pairs, each row 34 pixels high. AddLabel and AddTextBox
            // take the column first and then the row.
            var table1 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 5,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // The two label columns have a fixed width of 100 and the two input columns share the
            // rest 50/50, so each row holds two label/input pairs side by side.
            table1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            for (int i = 0; i < 5; i++)
            {
                table1.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            }

            AddLabel(table1, Lang.TMulti("shopinfo.store_name", "店名"), 0, 0);
            txtStoreName = AddTextBox(table1, 1, 0);

            AddLabel(table1, Lang.TMulti("shopinfo.store_name2", "公司"), 2, 0);
            txtStoreName2 = AddTextBox(table1, 3, 0);

            AddLabel(table1, Lang.TMulti("shopinfo.cif", "税号"), 0, 1);
            txtCIF = AddTextBox(table1, 1, 1);

            AddLabel(table1, Lang.TMulti("shopinfo.city", "城市"), 2, 1);
            txtCity = AddTextBox(table1, 3, 1);

            AddLabel(table1, Lang.TMulti("shopinfo.province", "省份"), 0, 2);
            txtProvince = AddTextBox(table1, 1, 2);

            AddLabel(table1, Lang.TMulti("shopinfo.postcode", "邮编"), 2, 2);
            txtPostCode = AddTextBox(table1, 3, 2);

            AddLabel(table1, Lang.TMulti("shopinfo.address", "地址"), 0, 3);
            txtAddress = AddTextBox(table1, 1, 3);
            // The address box starts in column 1 and spans three columns (1 to 3), so row 3 has
            // only one pair and no right-hand field.
            table1.SetColumnSpan(txtAddress, 3);

            AddLabel(table1, Lang.TMulti("shopinfo.phone", "电话"), 0, 4);
            txtPhone = AddTextBox(table1, 1, 4);

            AddLabel(table1, Lang.TMulti("shopinfo.email", "邮箱"), 2, 4);
            txtEmail = AddTextBox(table1, 3, 4);

            table1.Dock = DockStyle.Fill;
            card1.Controls.Add(table1);

            var card2 = CreateCardPanel(70);
            // Bottom is the card's top plus its height, so each card is placed 8 pixels under the
            // previous one. This depends on the previous card's Location already being set, which
            // is why each Location is assigned right after its card is created.
            card2.Location = new Point(0, card1.Bottom + 8);

            var table2 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            table2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table2.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            AddLabel(table2, Lang.TMulti("shopinfo.sales_doc_type", "销售单类型"), 0, 0);

            cmbSalesDocType = new ComboBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 4, 12, 3)
            };

            // These fixed strings are the only choices, because DropDownList style allows no typed
            // text. Selecting index 0 means the combo never starts with nothing selected.
            cmbSalesDocType.Items.Add("Factura Simplicada");
            cmbSalesDocType.Items.Add("Albarán");
            cmbSalesDocType.SelectedIndex = 0;

            table2.Controls.Add(cmbSalesDocType, 1, 0);

            AddLabel(table2, Lang.TMulti("shopinfo.receipt_language", "销售单语言"), 2, 0);

            cmbReceiptLanguage = new ComboBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 4, 3, 3)
            };
            // Called after the combo is assigned to cmbReceiptLanguage and before it is placed in
            // the table.
            FillReceiptLanguageCombo();

            table2.Controls.Add(cmbReceiptLanguage, 3, 0);

            table2.Dock = DockStyle.Fill;
            card2.Controls.Add(table2);

            var card3 = CreateCardPanel(70);
            card3.Location = new Point(0, card2.Bottom + 8);

            var table3 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            table3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table3.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            AddLabel(table3, Lang.TMulti("shopinfo.vip_prefix", "会员卡前缀"), 0, 0);

            // Built by hand rather than through AddTextBox so it can use its own margin. Its
            // single column spans the full card width apart from the 100-pixel label column.
            txtVipPrefix = new TextBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 3, 3, 4)
            };

            table3.Controls.Add(txtVipPrefix, 1, 0);

            table3.Dock = DockStyle.Fill;
            card3.Controls.Add(table3);

            var card4 = CreateCardPanel(70);
            card4.Location = new Point(0, card3.Bottom + 8);

            var table4 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            table4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table4.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            AddLabel(table4, Lang.TMulti("shopinfo.tax_name", "税率名称"), 0, 0);

            cmbTaxName = new ComboBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 4, 18, 3)
            };

            cmbTaxName.Items.Add("IVA");
            cmbTaxName.Items.Add("IPSI");
            cmbTaxName.Items.Add("IGIC");
            cmbTaxName.Items.Add("OTROS");
            // Selects the item that is added first. Assigning a string that is not in Items leaves
            // the selection unchanged, so this value must match one of the four items exactly.
            cmbTaxName.SelectedItem = "IVA";

            table4.Controls.Add(cmbTaxName, 1, 0);

            AddLabel(table4, Lang.TMulti("shopinfo.currency_symbol", "货币符号"), 2, 0);

            cmbCurrencySymbol = new ComboBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 4, 3, 3)
            };

            // No item is selected here, so SelectedIndex stays -1 until the user or other code
            // picks a symbol.
            cmbCurrencySymbol.Items.Add("€");
            cmbCurrencySymbol.Items.Add("$");

            table4.Controls.Add(cmbCurrencySymbol, 3, 0);

            table4.Dock = DockStyle.Fill;
            card4.Controls.Add(table4);

            page.Controls.Add(card1);
            page.Controls.Add(card3);
            page.Controls.Add(card2);
            page.Controls.Add(card4);

            return page;
        }

        #endregion

        #region 页面：Verifactu UI 改动
        /// <summary>
        /// Builds the tax page: a title, a card for the tax UUID, then the cloud summary card and
        /// the local certificate card, both placed at cardCode.Bottom + 12 so they overlap. The
        /// empty-state label sits at cardCode.Bottom + 160. Which of these is visible is left to
        /// RefreshFiscalContentByMode, which is called at the end with mode 0 so the page starts in
        /// its empty state.
        /// </summary>
        private Panel BuildPage_Verifactu()
        {
            var page = new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };

            var lblGroupTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.tax.title", "税务设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            page.Controls.Add(lblGroupTitle);

            // =========================================================
            // 固定卡片：StoreCode
            // =========================================================
            var cardCode = CreateCardPanel(92);
            cardCode.Location = new Point(0, 42);

            var tableCode = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            tableCode.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            tableCode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tableCode.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            cardCode.Controls.Add(tableCode);

            AddLabel(tableCode, Lang.TMulti("shopinfo.tax.shopuuid", "税务UUID"), 0, 0);

            // The UUID is masked on screen with the system password character. Keyboard shortcuts
            // stay enabled so a UUID can still be pasted into the box.
            txtShopUUID = AddTextBox(tableCode, 1, 0);
            txtShopUUID.UseSystemPasswordChar = true;
            txtShopUUID.ShortcutsEnabled = true;

            // =========================================================
            // 主内容卡片
            // =========================================================
            var cardSummary = CreateCardPanel(286);
            cardSummary.Location = new Point(0, cardCode.Bottom + 12);
            // Kept in a field so RefreshFiscalContentByMode can show or hide the whole summary
            // card.
            pnlFiscalSummary = cardSummary;

            var tableSummaryOuter = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // The left information area takes 66 percent of the width and the right QR area takes
            // 34 percent.
            tableSummaryOuter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
            tableSummaryOuter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));

            cardSummary.Controls.Add(tableSummaryOuter);

            // =========================================================
            // 左侧信息区
            // =========================================================
            Panel pnlLeft = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 12, 0)
            };

            // The fixed height of 228 equals 6 rows × 38 pixels, so the six read-only rows fit
            // exactly without auto-sizing.
            TableLayoutPanel tableLeft = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 6,
                Padding = new Padding(0),
                Margin = new Padding(0),
                AutoSize = false,
                Height = 228
            };

            tableLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            tableLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            for (int i = 0; i < 6; i++)
            {
                tableLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }

            pnlLeft.Controls.Add(tableLeft);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.user", "税务号码"), 0, 0);
            // These boxes are filled from cloud data. The empty branch of
            // RefreshFiscalContentByMode clears the six of them.
            txtCloudNif = AddReadOnlyTextBox(tableLeft, 1, 0, enabled: false);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.type", "税务类型"), 0, 1);
            txtTaxType = AddReadOnlyTextBox(tableLeft, 1, 1, enabled: false);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.key_last4", "平台密钥"), 0, 2);
            txtCloudKeyMasked = AddReadOnlyTextBox(tableLeft, 1, 2, enabled: false);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.expiration", "到期日期"), 0, 3);
            txtFiscalExpirationDate = AddReadOnlyTextBox(tableLeft, 1, 3, enabled: false);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.annual_fee", "税务年费"), 0, 4);
            txtCloudAnnualFee = AddReadOnlyTextBox(tableLeft, 1, 4, enabled: false);

            AddLabel(tableLeft, Lang.TMulti("shopinfo.tax.days_left", "到期天数"), 0, 5);
            txtCloudDaysLeft = AddReadOnlyTextBox(tableLeft, 1, 5, enabled: false);

            // Resets the table width to the panel's client width each time the left panel is
            // resized.
            pnlLeft.Resize += (s, e) =>
            {
                tableLeft.Width = pnlLeft.ClientSize.Width;
            };

            // =========================================================
            // 右侧续费二维码区
            // =========================================================
            Panel pnlRight = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            // A 160×160 image at x=18. Zoom mode scales the QR image to fit while keeping its
            // aspect ratio.
            picRenewQr = new PictureBox
            {
                Size = new Size(160, 160),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Location = new Point(18, 24)
            };

            // The width of 196 equals 18 + 160 + 18, so the centred caption lines up under the QR
            // box. It starts at y=192, which is 8 pixels below the box's bottom edge (24 + 160 =
            // 184).
            lblRenewQr = new Label
            {
                Text = Lang.TMulti("shopinfo.tax.scan_renew", "扫码续期"),
                AutoSize = false,
                Width = 196,
                Height = 24,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = FLabel,
                ForeColor = CTextSecondary,
                Location = new Point(0, 192)
            };

            pnlRight.Controls.Add(picRenewQr);
            pnlRight.Controls.Add(lblRenewQr);

            tableSummaryOuter.Controls.Add(pnlLeft, 0, 0);
            tableSummaryOuter.Controls.Add(pnlRight, 1, 0);

            // =========================================================
            // 本地证书导入卡片
            // 模式 3 / 4 时由 RefreshFiscalContentByMode 控制显示
            // =========================================================
            var cardNoVeriFactuCert = CreateCardPanel(380);
            // Same location as the summary card. The two cards are meant to be shown one at a
            // time.
            cardNoVeriFactuCert.Location = new Point(0, cardCode.Bottom + 12);
            cardNoVeriFactuCert.Visible = false;
            pnlNoVeriFactuCert = cardNoVeriFactuCert;

            TableLayoutPanel tableCert = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            tableCert.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            tableCert.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            for (int i = 0; i < 10; i++)
            {
                tableCert.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            }

            cardNoVeriFactuCert.Controls.Add(tableCert);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.mode", "税务模式"), 0, 0);

            Panel pnlModeTop = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            // The text starts empty. RefreshFiscalContentByMode sets it to a name for modes 1 to 4
            // and blanks it for any other mode.
            lblFiscalModeTop = new Label
            {
                AutoSize = false,
                Width = 250,
                Height = 32,
                Location = new Point(0, 0),
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = ""
            };

            pnlModeTop.Controls.Add(lblFiscalModeTop);

            // Placed at x=375, to the right of the 250-pixel mode label in the same row.
            btnFiscalDeclaration = new Button
            {
                Text = Lang.TMulti("shopinfo.tax.declaration", "软件声明"),
                Width = 100,
                Height = 26,
                Location = new Point(375, 2),
                FlatStyle = FlatStyle.Flat
            };
            btnFiscalDeclaration.FlatAppearance.BorderColor = CSeparator;
            btnFiscalDeclaration.FlatAppearance.MouseOverBackColor = CHover;
            btnFiscalDeclaration.Click += (s, e) =>
            {
                OpenFiscalDeclaration();
            };
            pnlModeTop.Controls.Add(btnFiscalDeclaration);

            tableCert.Controls.Add(pnlModeTop, 1, 0);

            // This box is hidden and is never added to any container here, so it only holds a
            // value for code that reads txtFiscalInstallId.
            txtFiscalInstallId = new TextBox
            {
                Visible = false,
                Text = ""
            };

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_action", "证书操作"), 0, 1);

            Panel pnlCertButtons = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            btnImportFiscalCert = new Button
            {
                Text = Lang.TMulti("shopinfo.tax.cert_import", "导入证书"),
                Width = 100,
                Height = 26,
                Location = new Point(0, 2),
                FlatStyle = FlatStyle.Flat
            };
            btnImportFiscalCert.FlatAppearance.BorderColor = CSeparator;
            btnImportFiscalCert.FlatAppearance.MouseOverBackColor = CHover;
            btnImportFiscalCert.Click += (s, e) =>
            {
                ImportFiscalCertificate();
            };
            pnlCertButtons.Controls.Add(btnImportFiscalCert);

            // Placed at x=110, which is the 100-pixel width of the import button plus a 10-pixel
            // gap.
            btnClearFiscalCert = new Button
            {
                Text = Lang.TMulti("shopinfo.tax.cert_clear", "清除证书"),
                Width = 100,
                Height = 26,
                Location = new Point(110, 2),
                FlatStyle = FlatStyle.Flat
            };
            btnClearFiscalCert.FlatAppearance.BorderColor = CSeparator;
            btnClearFiscalCert.FlatAppearance.MouseOverBackColor = CHover;
            btnClearFiscalCert.Click += (s, e) =>
            {
                ClearFiscalCertificateUi();
            };
            pnlCertButtons.Controls.Add(btnClearFiscalCert);

            tableCert.Controls.Add(pnlCertButtons, 1, 1);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_status", "导入状态"), 0, 2);
            // In modes 3 and 4, FillLocalFiscalCertificateUiFromCurrentState writes this box from
            // GetFiscalCertificateStatusText.
            txtFiscalCertStatus = AddReadOnlyTextBox(tableCert, 1, 2, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_name", "证书名称"), 0, 3);
            txtFiscalCertName = AddReadOnlyTextBox(tableCert, 1, 3, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_thumb", "证书指纹"), 0, 4);
            txtFiscalCertThumbprint = AddReadOnlyTextBox(tableCert, 1, 4, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_serial", "证书序列号"), 0, 5);
            txtFiscalCertSerial = AddReadOnlyTextBox(tableCert, 1, 5, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_issuer", "签发者"), 0, 6);
            txtFiscalCertIssuer = AddReadOnlyTextBox(tableCert, 1, 6, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_validfrom", "开始日期"), 0, 7);
            txtFiscalCertValidFrom = AddReadOnlyTextBox(tableCert, 1, 7, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_validto", "结束日期"), 0, 8);
            txtFiscalCertValidTo = AddReadOnlyTextBox(tableCert, 1, 8, enabled: false);

            AddLabel(tableCert, Lang.TMulti("shopinfo.tax.cert_updatetime", "导入时间"), 0, 9);
            txtFiscalCertUpdateTime = AddReadOnlyTextBox(tableCert, 1, 9, enabled: false);

            // =========================================================
            // 空状态提示
            // =========================================================
            lblFiscalEmpty = new Label
            {
                AutoSize = false,
                Text = Lang.TMulti("shopinfo.tax.empty", "未配置税务授权"),
                Font = FLabel,
                ForeColor = CTextSecondary,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(650, 40),
                Location = new Point(0, cardCode.Bottom + 160),
                Visible = false
            };

            // =========================================================
            // 隐藏的兼容字段
            // =========================================================
            ClearRenewQr();

            // The hidden compatibility controls are created only when their field is still null. A
            // rebuilt page therefore keeps the existing instances and their values. None of them
            // is added to the page.
            if (chkVerifactuEnabled == null)
                chkVerifactuEnabled = new CheckBox { Visible = false };

            if (txtVerifactuUser == null)
                txtVerifactuUser = new TextBox { Visible = false };

            if (txtVerifactuPassword == null)
                txtVerifactuPassword = new TextBox { Visible = false };

            if (chkTicketBAIEnabled == null)
                chkTicketBAIEnabled = new CheckBox { Visible = false };

            if (txtTicketBAIUser == null)
                txtTicketBAIUser = new TextBox { Visible = false };

            if (txtTicketBAIPassword == null)
                txtTicketBAIPassword = new TextBox { Visible = false };

            // The empty-state label is added to the page directly, not inside a card, at the
            // offset set above.
            page.Controls.Add(cardCode);
            page.Controls.Add(cardSummary);
            page.Controls.Add(cardNoVeriFactuCert);
            page.Controls.Add(lblFiscalEmpty);

            ApplyFiscalReadOnlyUi();
            // With mode 0 this takes the empty branch: the empty label is shown, the six summary
            // boxes are cleared and the QR image is removed.
            RefreshFiscalContentByMode(0, false, false);

            return page;
        }
        #endregion

        #region Fiscal / NoVeriFactu UI 保留与逻辑
        /// <summary>
        /// Fetches cloud tax data for the UUID in the text box and updates the display. On success
        /// it hands the data to ApplyCloudFiscalInfoToControls. On failure it keeps or resets
        /// _currentFiscalMode depending on whether the shop was reported as not found or the call
        /// failed.
        /// </summary>
        private void LoadCloudFiscalInfoForDisplay()
        {
            // A missing box or null text both become an empty string, which is then handled as "no
            // UUID".
            string shopUuid = txtShopUUID == null ? "" : (txtShopUUID.Text ?? "").Trim();

            // With no UUID, the mode is reset to 0 and the page is shown in its empty state with
            // uuidExists false.
            if (string.IsNullOrWhiteSpace(shopUuid))
            {
                _cloudTaxApiOk = false;
                _currentFiscalMode = 0;
                RefreshFiscalContentByMode(_currentFiscalMode, false, false);
                ClearRenewQr();
                return;
            }

            TaxCloudInfo info = null;
            string status = "";
            bool apiError = false;

            try
            {
                // Counts as success only when the call returns true and also gives back a non-null
                // info. The early return skips the fallback refresh below.
                if (TaxCloudSync.TryFetchByUuid(shopUuid, out info, out status, out apiError) && info != null)
                {
                    _cloudTaxApiOk = true;
                    ApplyCloudFiscalInfoToControls(shopUuid, info);
                    return;
                }
            }
            catch
            {
                // Any exception from the fetch is handled the same way as an API error reported
                // through apiError.
                apiError = true;
            }

            _cloudTaxApiOk = false;

            if (!apiError)
            {
                // The status is trimmed and compared case-insensitively, so " NOT_FOUND " also
                // matches. Only a clean not-found answer without an API error resets the mode to
                // 0.
                if (string.Equals((status ?? "").Trim(), "not_found", StringComparison.OrdinalIgnoreCase))
                {
                    _currentFiscalMode = 0;
                    RefreshFiscalContentByMode(_currentFiscalMode, false, true);
                    ClearRenewQr();
                    return;
                }
            }

            // On an API error or any other status, the previous _currentFiscalMode is kept and
            // uuidExists is passed as true. For example, if the mode was 1 before an error, this
            // call shows the summary card again and rebuilds the QR without clearing the fields
            // already shown.
            RefreshFiscalContentByMode(_currentFiscalMode, false, true);
        }

        /// <summary>
        /// Hides the summary card, the certificate card and the empty label first, then shows at
        /// most one of them. The empty branch wins whenever uuidExists is false or mode is 0. A
        /// mode above 4 with uuidExists true leaves all three hidden.
        /// </summary>
        private void RefreshFiscalContentByMode(int mode, bool apiOk, bool uuidExists)
        {
            if (txtShopUUID != null)
                txtShopUUID.Visible = true;

            if (pnlFiscalSummary != null)
                pnlFiscalSummary.Visible = false;

            if (pnlNoVeriFactuCert != null)
                pnlNoVeriFactuCert.Visible = false;

            if (lblFiscalEmpty != null)
                lblFiscalEmpty.Visible = false;

            if (lblFiscalModeTop != null)
            {
                // The mode label is set before any branch returns, so it matches the mode even
                // when the empty state is shown.
                if (mode == 1) lblFiscalModeTop.Text = "VeriFactu";
                else if (mode == 2) lblFiscalModeTop.Text = "TicketBAI";
                else if (mode == 3) lblFiscalModeTop.Text = "NoVeriFactu";
                else if (mode == 4) lblFiscalModeTop.Text = "VerifactuDirecto";
                else lblFiscalModeTop.Text = "";
            }

            // 未配置 / 不存在 / API 异常：模式固定 0，不清除旧授权
            if (!uuidExists || mode == 0)
            {
                // Only the six summary boxes are blanked here. The certificate fields and the
                // stored certificate data are left as they are.
                if (lblFiscalEmpty != null)
                    lblFiscalEmpty.Visible = true;

                if (txtTaxType != null)
                    txtTaxType.Text = "";
                if (txtCloudNif != null)
                    txtCloudNif.Text = "";
                if (txtCloudKeyMasked != null)
                    txtCloudKeyMasked.Text = "";
                if (txtFiscalExpirationDate != null)
                    txtFiscalExpirationDate.Text = "";
                if (txtCloudAnnualFee != null)
                    txtCloudAnnualFee.Text = "";
                if (txtCloudDaysLeft != null)
                    txtCloudDaysLeft.Text = "";

                ClearRenewQr();
                return;
            }

            // Modes 1 and 2 use the cloud summary card, and the renewal QR is rebuilt each time
            // this branch runs.
            if (mode == 1 || mode == 2)
            {
                if (pnlFiscalSummary != null)
                    pnlFiscalSummary.Visible = true;

                RefreshRenewQr();
                return;
            }

            // Modes 3 and 4 use the local certificate card. The QR is cleared because this card
            // has no QR area, and the status text is recomputed from the stored certificate.
            if (mode == 3 || mode == 4)
            {
                if (pnlNoVeriFactuCert != null)
                    pnlNoVeriFactuCert.Visible = true;

                ClearRenewQr();
                FillLocalFiscalCertificateUiFromCurrentState();
                return;
            }
        }

        /// <summary>
        /// Only the status box is updated. The name, thumbprint, serial, issuer and date boxes keep
        /// whatever text they already hold.
        /// </summary>
        private void FillLocalFiscalCertificateUiFromCurrentState()
        {
            if (txtFiscalCertStatus != null)
                txtFiscalCertStatus.Text = GetFiscalCertificateStatusText();
        }

        private string GetFiscalCertificateStatusText()
        {
            // With no stored certificate bytes, the result is "not imported" whatever the date
            // boxes contain.
            if (_fiscalCertificatePfx == null || _fiscalCertificatePfx.Length == 0)
                return Lang.TMulti("shopinfo.tax.cert_not_imported", "未导入");

            DateTime validTo;
            // The expiry is read from the ValidTo text box, not from the certificate, using the
            // current culture's date parsing. If the text cannot be parsed, the result is
            // "imported".
            if (DateTime.TryParse(
                txtFiscalCertValidTo == null ? "" : txtFiscalCertValidTo.Text,
                out validTo))
            {
                // Only calendar dates are compared, and the test is strictly less-than, so a
                // certificate whose ValidTo is today still counts as imported.
                if (validTo.Date < DateTime.Now.Date)
                    return Lang.TMulti("shopinfo.tax.cert_expired", "已过期");
            }

            return Lang.TMulti("shopinfo.tax.cert_imported", "已导入");
        }

        /// <summary>
        /// Picks a display name through a chain of fallbacks: the subject's simple name, then the
        /// first CN= part of the subject, then the whole subject string, then FriendlyName. Returns
        /// an empty string for a null certificate.
        /// </summary>
        private string GetFiscalCertificateDisplayName(X509Certificate2 cert)
        {
            if (cert == null)
                return "";

            try
            {
                // Passing false asks for the subject's name rather than the issuer's. A blank
                // result falls through to parsing the subject by hand.
                string name = cert.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.IsNullOrWhiteSpace(name))
                    return name.Trim();
            }
            catch
            {
            }

            try
            {
                string subject = cert.Subject ?? "";
                // The subject is split on plain commas, and the first part that starts with "CN="
                // is returned without the prefix. For example, "CN=Shop A, O=X" gives "Shop A".
                string[] parts = subject.Split(',');

                foreach (string part in parts)
                {
                    string p = (part ?? "").Trim();
                    if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                        return p.Substring(3).Trim();
                }

                // When no CN part is found, the full subject is returned even if it is empty, so
                // FriendlyName is reached only when this block throws.
                return subject;
            }
            catch
            {
            }

            return cert.FriendlyName ?? "";
        }

        /// <summary>
        /// Returns the tax ID trimmed, upper-cased with invariant rules, and reduced to letters and
        /// digits. For example, " b-12.345 678 " becomes "B12345678". Null or blank input gives an
        /// empty string.
        /// </summary>
        private string NormalizeTaxId(string taxId)
        {
            taxId = (taxId ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(taxId))
                return "";

            var sb = new StringBuilder(taxId.Length);
            foreach (char ch in taxId)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, so accented letters
                // are kept. Spaces, dots and dashes are dropped.
                if (char.IsLetterOrDigit(ch))
                    sb.Append(ch);
            }

            return sb.ToString();
        }
        #endregion
    }
}
