/*
 * Builds three settings pages for the shop-info form: a global discount page, a food-barcode
 * reading-mode page and an SMS page with per-scene templates. Each builder returns an auto-sizing
 * panel docked to the top, with a section title at the top and a card from CreateCardPanel placed
 * 42 pixels down, and lays its fields out in TableLayoutPanels. The input controls are stored in
 * form-level fields so that other methods of the class can read and fill them. On the SMS page,
 * scene tab buttons call SwitchSmsTab, and variable buttons insert placeholder tokens at the caret
 * of one shared template editor. RefreshSmsVariables rebuilds those buttons for a given scene.
 * AddSmsVariableButton and InsertSmsVariable do nothing until pnlSmsVariables and
 * txtSmsTemplateEditor exist, so the page must be built before either is used.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QRCoder;
using MySql.Data.MySqlClient;
namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Builds the global discount page: an enable checkbox, a rate from 0 to 100 percent, a
        /// choice between direct deduction and a VALE voucher, and a hint line. It assigns
        /// chkGlobalDiscountEnabled, nudGlobalDiscountRate, rbGlobalDiscountDirect and
        /// rbGlobalDiscountVale before returning the page.
        /// </summary>
        private Panel BuildPage_GlobalDiscount()
        {
            Panel page = new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };

            Label lblTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.group.globaldisc", "全场折扣"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            page.Controls.Add(lblTitle);

            // The card starts at y = 42, which leaves room for the auto-sized section title placed
            // at y = 0 above it.
            Panel card = CreateCardPanel(190);
            card.Location = new Point(0, 42);

            TableLayoutPanel t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The first column is a fixed 150 pixels for the right-anchored captions, and the
            // input column takes all the remaining width.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Only four fixed 34-pixel rows get a style, for the enable, rate, mode and hint rows
            // (rows 0 to 3).
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            // Anchoring to the right pushes each caption against the input column, and the 6-pixel
            // top margin lines its text up with the control beside it.
            t.Controls.Add(new Label
            {
                Text = Lang.TMulti("shopinfo.globaldisc.enable", "启用全场折扣"),
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                ForeColor = CText,
                Font = FLabel,
                Margin = new Padding(3, 6, 3, 3)
            }, 0, 0);

            // Kept in a field rather than a local, because the CheckedChanged handler below and
            // other methods of the class read its state.
            chkGlobalDiscountEnabled = new CheckBox
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3)
            };
            t.Controls.Add(chkGlobalDiscountEnabled, 1, 0);

            t.Controls.Add(new Label
            {
                Text = Lang.TMulti("shopinfo.globaldisc.rate", "折扣率(%)"),
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                ForeColor = CText,
                Font = FLabel,
                Margin = new Padding(3, 6, 3, 3)
            }, 0, 1);

            // The rate control is wrapped in a plain panel so that the table cell stretches the
            // panel, while the NumericUpDown keeps its fixed 120-pixel width.
            Panel rateHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            // Accepts 0.00 to 100.00 with two decimals, and each arrow click moves by 0.50. For
            // example, the up arrow from 12.50 gives 13.00, and from 99.80 it stops at the maximum
            // of 100.00.
            nudGlobalDiscountRate = new NumericUpDown
            {
                Minimum = 0m,
                Maximum = 100m,
                DecimalPlaces = 2,
                Increment = 0.50m,
                Width = 120,
                Font = FInput,
                BackColor = Color.White,
                ForeColor = CText,
                Margin = new Padding(0, 3, 0, 0)
            };
            rateHost.Controls.Add(nudGlobalDiscountRate);
            t.Controls.Add(rateHost, 1, 1);

            t.Controls.Add(new Label
            {
                Text = Lang.TMulti("shopinfo.globaldisc.mode", "折扣方式"),
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                ForeColor = CText,
                Font = FLabel,
                Margin = new Padding(3, 6, 3, 3)
            }, 0, 2);

            // Turning wrapping off keeps both mode radio buttons on one line in the input column,
            // even when the column is narrow.
            FlowLayoutPanel modeHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            // Both radio buttons share the modeHost container, so WinForms makes them mutually
            // exclusive. Neither is checked here, so both start cleared until other code sets one.
            rbGlobalDiscountDirect = new RadioButton
            {
                Text = Lang.TMulti("shopinfo.globaldisc.mode.direct", "直接扣除"),
                AutoSize = true,
                Font = FLabel,
                ForeColor = CText,
                Margin = new Padding(0, 6, 18, 3)
            };

            rbGlobalDiscountVale = new RadioButton
            {
                Text = Lang.TMulti("shopinfo.globaldisc.mode.vale", "返VALE券"),
                AutoSize = true,
                Font = FLabel,
                ForeColor = CText,
                Margin = new Padding(0, 6, 0, 3)
            };

            modeHost.Controls.Add(rbGlobalDiscountDirect);
            modeHost.Controls.Add(rbGlobalDiscountVale);
            t.Controls.Add(modeHost, 1, 2);

            // The hint goes in the input column of row 3, under the mode choice, in the secondary
            // text colour.
            Label lblHint = new Label
            {
                Text = Lang.TMulti("shopinfo.globaldisc.hint", "开启后：按折扣率统一计算。选择‘返VALE券’时，结账金额不变，只生成等额VALE。"),
                AutoSize = true,
                ForeColor = CTextSecondary,
                Font = FLabel,
                Margin = new Padding(3, 8, 3, 3)
            };
            t.Controls.Add(lblHint, 1, 3);

            card.Controls.Add(t);
            page.Controls.Add(card);

            // Every later toggle of the checkbox runs ApplyGlobalDiscountEnabledUI again.
            chkGlobalDiscountEnabled.CheckedChanged += (s, e) =>
            {
                ApplyGlobalDiscountEnabledUI();
            };

            // CheckedChanged does not fire for the checkbox's initial unchecked state, so this
            // direct call brings the page in line with it once, right after it is built.
            ApplyGlobalDiscountEnabledUI();

            return page;
        }

        /// <summary>
        /// Builds the food-barcode page: a one-row card with a drop-down that picks whether the
        /// value digits are read as a weight or as an amount, plus a fixed explanatory label under
        /// the card. The page's Resize handler keeps that label's width in step with the content
        /// panel.
        /// </summary>
        private Panel BuildPage_FoodBarcode()
        {
            Panel page = new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };

            Label lblTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.group.foodbarcode", "食品编码"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            page.Controls.Add(lblTitle);

            Panel card = CreateCardPanel(118);
            card.Location = new Point(0, 42);

            // A single 34-pixel row is enough here, because the long description sits outside the
            // card.
            TableLayoutPanel t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            t.Controls.Add(new Label
            {
                Text = Lang.TMulti("shopinfo.foodbarcode.mode", "条码读取方式"),
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                ForeColor = CText,
                Font = FLabel,
                Margin = new Padding(3, 6, 3, 3)
            }, 0, 0);

            cmbFoodBarcodeMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                Width = 220,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 3, 3, 4)
            };
            // The position of each item identifies the mode: index 0 is weight and index 1 is
            // amount. The captions are translated text, and SelectedIndex = 0 makes weight the
            // default.
            cmbFoodBarcodeMode.Items.Add(Lang.TMulti("shopinfo.foodbarcode.mode.weight", "读取重量"));
            cmbFoodBarcodeMode.Items.Add(Lang.TMulti("shopinfo.foodbarcode.mode.amount", "读取金额"));
            cmbFoodBarcodeMode.SelectedIndex = 0;
            t.Controls.Add(cmbFoodBarcodeMode, 1, 0);

            card.Controls.Add(t);
            page.Controls.Add(card);

            // Placed at y = 160, under the card that starts at y = 42. With AutoSize off, the
            // multi-line text wraps inside a fixed box 190 pixels high. The width is the content
            // panel's inner width minus 20, capped at 650. For example, a client width of 800 with
            // 20-pixel side padding gives 800 − 40 − 20 = 740, so the width is 650. A client width
            // of 500 gives 440.
            lblFoodBarcodeDesc = new Label
            {
                AutoSize = false,
                ForeColor = CTextSecondary,
                Font = new Font(FLabel.FontFamily, 10f, FontStyle.Regular),
                Location = new Point(0, 160),
                Size = new Size(Math.Min(650, contentPanel.ClientSize.Width - contentPanel.Padding.Left - contentPanel.Padding.Right - 20), 190),
                Text = Lang.TMulti("shopinfo.foodbarcode.desc", " 食品条码是全部以2开头的13位码，格式：2 + 6位商品条码 + 5位重量/金额 + 1位校验。 \r\n\r\n说明： \r\n1：只要是2开头，且长度是13位数的时候，就判定为食品条码。第一位2是识别码，中间6位是产品条码，后5位是重量或金额，最后1位是校验位。 \r\n2：条码为：621633 \r\n                                             2621633006085，重量是0.608kg或者金额6.08； \r\n                                             2621633006283，重量是0.628kg或者金额6.28； \r\n                                             2621633003848，重量是0.384kg或者金额3.84； \r\n")
            };
            page.Controls.Add(lblFoodBarcodeDesc);

            // Repeats the same width formula whenever the page resizes, so the description follows
            // the content panel's width. The null check covers the field not being assigned.
            page.Resize += (s, e) =>
            {
                if (lblFoodBarcodeDesc != null)
                    lblFoodBarcodeDesc.Width = Math.Min(650, contentPanel.ClientSize.Width - contentPanel.Padding.Left - contentPanel.Padding.Right - 20);
            };

            return page;
        }

        /// <summary>
        /// Builds the SMS page. A first card holds the gateway settings: enable flag, URL, user and
        /// password, and a default phone number with a test button. A second card holds five scene
        /// tabs, one shared enable checkbox, one template editor and a row of variable buttons. It
        /// ends by switching to the Sale scene before returning the page.
        /// </summary>
        private Panel BuildPage_Sms()
        {
            Panel page = new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };

            Label lblTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.group.sms", "短信设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            page.Controls.Add(lblTitle);

            Panel card = CreateCardPanel(186);
            card.Location = new Point(0, 42);

            TableLayoutPanel t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The caption column is 130 pixels here, narrower than the 150 used on the discount
            // and barcode pages.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Four fixed 34-pixel rows, for the enable flag, URL, credentials and default phone.
            for (int i = 0; i < 4; i++)
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            AddLabel(t, Lang.TMulti("shopinfo.sms.enabled", "启用短信"), 0, 0);
            chkSmsEnabled = new CheckBox
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3)
            };
            t.Controls.Add(chkSmsEnabled, 1, 0);

            AddLabel(t, Lang.TMulti("shopinfo.sms.url", "Gateway URL"), 0, 1);
            txtSmsGatewayUrl = AddTextBox(t, 1, 1);

            // 认证 - 用户名 + 密码
            AddLabel(t, Lang.TMulti("shopinfo.sms.auth_user", "用户名"), 0, 2);
            // Puts user and password on one table row. The two 50% columns split whatever is left
            // after the fixed 48-pixel caption column; for example, a 400-pixel cell gives 400 −
            // 48 = 352, so each text box gets 176. The fourth column is 0 pixels wide and takes no
            // space.
            TableLayoutPanel authHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            authHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            authHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            authHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            authHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            authHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            // The 8-pixel right margin keeps the user box from touching the password caption.
            txtSmsAuthUser = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 8, 4)
            };
            authHost.Controls.Add(txtSmsAuthUser, 0, 0);

            Label lblPwd = new Label
            {
                Text = Lang.TMulti("shopinfo.sms.auth_password", "密码"),
                AutoSize = false,
                ForeColor = CText,
                Font = FLabel,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0)
            };
            authHost.Controls.Add(lblPwd, 1, 0);

            // UseSystemPasswordChar hides the typed characters on screen; the Text property still
            // returns the plain text.
            txtSmsAuthPassword = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true,
                Margin = new Padding(0, 3, 0, 4)
            };
            authHost.Controls.Add(txtSmsAuthPassword, 2, 0);

            t.Controls.Add(authHost, 1, 2);

            AddLabel(t, Lang.TMulti("shopinfo.sms.defaultphone", "预设号码"), 0, 3);
            // Uses absolute positions instead of docking. The phone box covers x = 0 to 209, and
            // the test button starts at x = 264, leaving a 55-pixel gap. Both sit 5 pixels down to
            // centre them in the 34-pixel row.
            Panel defPhoneHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            txtSmsDefaultPhone = new TextBox
            {
                Width = 209,
                Height = 28,
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(0, 5)
            };
            defPhoneHost.Controls.Add(txtSmsDefaultPhone);

            btnSmsTest = new Button
            {
                Text = Lang.TMulti("shopinfo.sms.testsend.btn", "测试"),
                Width = 92,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(264, 5)
            };
            btnSmsTest.FlatAppearance.BorderColor = CSeparator;
            btnSmsTest.FlatAppearance.MouseOverBackColor = CHover;
            // The click is handled by BtnSmsTest_Click, which is defined elsewhere in the form.
            btnSmsTest.Click += BtnSmsTest_Click;
            defPhoneHost.Controls.Add(btnSmsTest);

            t.Controls.Add(defPhoneHost, 1, 3);

            card.Controls.Add(t);
            page.Controls.Add(card);

            // 短信场景模板
            txtSmsTemplateSale = new TextBox();
            txtSmsTemplatePoints = new TextBox();
            txtSmsTemplateBooking = new TextBox();
            txtSmsTemplateMarketing = new TextBox();
            txtSmsTemplateBudgetPrint = new TextBox();
            chkSmsSaleEnabled = new CheckBox();
            chkSmsPointsEnabled = new CheckBox();
            chkSmsBookingEnabled = new CheckBox();
            chkSmsMarketingEnabled = new CheckBox();
            chkSmsBudgetPrintEnabled = new CheckBox();

            // The card is placed 5 pixels below the first card's bottom edge, so its position
            // depends on the height CreateCardPanel gave that card.
            Panel sceneCard = CreateCardPanel(292);
            sceneCard.Location = new Point(0, card.Bottom + 5);

            Panel sceneHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 0)
            };
            sceneCard.Controls.Add(sceneHost);

            Panel tabBar = new Panel
            {
                Height = 50,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
            sceneHost.Controls.Add(tabBar);

            btnSmsTabSale = CreateTabButton(Lang.TMulti("shopinfo.sms.scene.sale", "销售完成"));
            btnSmsTabPoints = CreateTabButton(Lang.TMulti("shopinfo.sms.scene.points", "积分变动"));
            btnSmsTabBooking = CreateTabButton(Lang.TMulti("shopinfo.sms.scene.booking", "预约完成"));
            btnSmsTabMarketing = CreateTabButton(Lang.TMulti("shopinfo.sms.scene.marketing", "营销"));
            btnSmsTabBudgetPrint = CreateTabButton(Lang.TMulti("shopinfo.sms.scene.budget", "预算单打印"));

            // Lays the five tab buttons out from left to right, each 110 pixels wide with a
            // 10-pixel gap. That gives x = 0, 120, 240, 360 and 480, for a bar about 590 pixels
            // wide.
            int tx = 0;
            foreach (Button tb in new Button[] { btnSmsTabSale, btnSmsTabPoints, btnSmsTabBooking, btnSmsTabMarketing, btnSmsTabBudgetPrint })
            {
                tb.Width = 110;
                tb.Location = new Point(tx, 6);
                tabBar.Controls.Add(tb);
                tx += tb.Width + 10;
            }

            // Each tab click calls SwitchSmsTab with false as both flags. The initial call at the
            // end of the builder passes true as the second argument instead.
            btnSmsTabSale.Click += (s, e) => SwitchSmsTab(SmsSceneTab.Sale, false, false);
            btnSmsTabPoints.Click += (s, e) => SwitchSmsTab(SmsSceneTab.Points, false, false);
            btnSmsTabBooking.Click += (s, e) => SwitchSmsTab(SmsSceneTab.Booking, false, false);
            btnSmsTabMarketing.Click += (s, e) => SwitchSmsTab(SmsSceneTab.Marketing, false, false);
            btnSmsTabBudgetPrint.Click += (s, e) => SwitchSmsTab(SmsSceneTab.BudgetPrint, false, false);

            // The 55-pixel top padding keeps the rows below the 50-pixel tab bar docked in the
            // same host, with 5 pixels to spare. The rows are 34 + 120 + 34 = 188 pixels, for 243
            // pixels in total.
            TableLayoutPanel sceneTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0, 55, 0, 0)
            };
            sceneTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            sceneTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            sceneTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            sceneTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
            sceneTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            sceneHost.Controls.Add(sceneTable);

            // Enable checkbox (per tab)
            sceneTable.Controls.Add(new Label
            {
                Text = Lang.TMulti("common.enable", "启用"),
                Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold),
                ForeColor = CText,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            }, 0, 0);

            // One checkbox serves every scene. SwitchSmsTab and the per-scene fields above hold
            // what each scene actually uses.
            chkSmsSceneEnabled = new CheckBox
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3)
            };
            sceneTable.Controls.Add(chkSmsSceneEnabled, 1, 0);

            // Template title (per tab)
            lblSmsTemplateTitle = new Label
            {
                Text = Lang.TMulti("shopinfo.sms.template", "短信模板"),
                Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold),
                ForeColor = CText,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            sceneTable.Controls.Add(lblSmsTemplateTitle, 0, 1);

            // Template editor
            txtSmsTemplateEditor = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Dock = DockStyle.Fill
            };
            sceneTable.Controls.Add(txtSmsTemplateEditor, 1, 1);

            // Variables
            sceneTable.Controls.Add(new Label
            {
                Text = Lang.TMulti("shopinfo.sms.variables", "支持变量"),
                Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold),
                ForeColor = CText,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            }, 0, 2);

            // With wrapping and scrolling both off, the buttons form one line and any that run
            // past the right edge are clipped. Each button takes 58 + 6 = 64 pixels, so eight
            // buttons need 512.
            pnlSmsVariables = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                WrapContents = false,
                AutoScroll = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 2, 0, 0),
                Padding = new Padding(0, 2, 0, 0)
            };
            sceneTable.Controls.Add(pnlSmsVariables, 1, 2);

            // These calls have to come after pnlSmsVariables is assigned, or AddSmsVariableButton
            // would return without adding anything. The seven tokens match the Sale set in
            // RefreshSmsVariables, minus {Operator}.
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.clientname", "客户"), "{ClientName}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.total", "总金额"), "{TotalAmount}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.salesno", "单号"), "{SalesNo}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.points", "积分"), "{Points}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.remainbalance", "余额"), "{RemainBalance}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.shopname", "店名"), "{ShopName}");
            AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.time", "时间"), "{SendTime}");

            // default to first tab
            SwitchSmsTab(SmsSceneTab.Sale, true, false);

            // The scene card is added to the page only after the initial scene switch has set up
            // its controls.
            page.Controls.Add(sceneCard);
            return page;
        }

        /// <summary>
        /// Adds one flat button to pnlSmsVariables. The caption is translated, but the literal
        /// token stays fixed and is stored in Tag. The click handler reads Tag back from the
        /// sender, so the same handler shape works for every button.
        /// </summary>
        private void AddSmsVariableButton(string caption, string variable)
        {
            // Returns without doing anything when the variable panel has not been built yet.
            if (pnlSmsVariables == null)
                return;

            Button btn = new Button
            {
                Text = caption,
                AutoSize = false,
                Width = 58,
                Height = 24,
                Margin = new Padding(0, 0, 6, 0),
                Padding = new Padding(0),
                Font = new Font(FInput.FontFamily, 8f, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = CText,
                Cursor = Cursors.Hand,
                Tag = variable
            };
            btn.FlatAppearance.BorderColor = CSeparator;
            btn.FlatAppearance.MouseOverBackColor = CHover;
            btn.Click += (s, e) =>
            {
                // Tag holds the token string, so Convert.ToString returns it unchanged, and
                // InsertSmsVariable ignores it if it is null or blank.
                InsertSmsVariable(Convert.ToString(((Control)s).Tag));
            };

            pnlSmsVariables.Controls.Add(btn);
        }

        /// <summary>
        /// Puts the token at the editor's caret and leaves the caret just after it. For example,
        /// with text "Hi !" and the caret at 3, inserting "{ClientName}" gives "Hi {ClientName}!"
        /// with the caret at 3 + 12 = 15. Any selected text is kept, and the token goes at the
        /// start of the selection.
        /// </summary>
        private void InsertSmsVariable(string variable)
        {
            if (txtSmsTemplateEditor == null || string.IsNullOrWhiteSpace(variable))
                return;

            // Focusing first means the token goes to the editor's own caret and the caret stays
            // visible after the button click.
            txtSmsTemplateEditor.Focus();
            int idx = txtSmsTemplateEditor.SelectionStart;
            string text = txtSmsTemplateEditor.Text ?? "";
            // Assigning Text resets the selection, so the caret position is restored on the next
            // two lines.
            txtSmsTemplateEditor.Text = text.Insert(idx, variable);
            txtSmsTemplateEditor.SelectionStart = idx + variable.Length;
            txtSmsTemplateEditor.SelectionLength = 0;
        }

        /// <summary>
        /// Clears the variable panel and refills it with the buttons for the given scene: eight for
        /// Sale, seven for Points, six for Booking, none for Marketing and six for BudgetPrint.
        /// Layout is suspended during the batch, and the finally block resumes it even if adding a
        /// button throws.
        /// </summary>
        private void RefreshSmsVariables(SmsSceneTab tab)
        {
            if (pnlSmsVariables == null)
                return;

            pnlSmsVariables.SuspendLayout();
            try
            {
                pnlSmsVariables.Controls.Clear();

                switch (tab)
                {
                    // Sale has the full set, ending with {Operator}: eight buttons, or 512 pixels.
                    case SmsSceneTab.Sale:
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.clientname", "客户"), "{ClientName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.total", "总金额"), "{TotalAmount}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.salesno", "单号"), "{SalesNo}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.points", "积分"), "{Points}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.remainbalance", "余额"), "{RemainBalance}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.shopname", "店名"), "{ShopName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.time", "时间"), "{SendTime}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.operator", "操作员"), "{Operator}");
                        break;

                    // Points swaps the sale totals for {AddedPoints}, {CurrentPoints} and
                    // {Content}.
                    case SmsSceneTab.Points:
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.clientname", "客户"), "{ClientName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.addpoints", "本次消费"), "{AddedPoints}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.balancepoints", "剩余"), "{CurrentPoints}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.content", "消费内容"), "{Content}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.shopname", "店名"), "{ShopName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.time", "时间"), "{SendTime}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.operator", "操作员"), "{Operator}");
                        break;

                    // Booking offers {BookingContent} and {BookingTime} along with the shared
                    // customer, shop, time and operator tokens.
                    case SmsSceneTab.Booking:
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.clientname", "客户"), "{ClientName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.bookingcontent", "预约内容"), "{BookingContent}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.bookingtime", "预约时间"), "{BookingTime}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.shopname", "店名"), "{ShopName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.time", "时间"), "{SendTime}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.operator", "操作员"), "{Operator}");
                        break;

                    // Marketing adds no buttons, so the panel is left empty for this scene.
                    case SmsSceneTab.Marketing:
                        break;

                    // BudgetPrint matches Sale but drops {Points} and {RemainBalance}.
                    case SmsSceneTab.BudgetPrint:
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.clientname", "客户"), "{ClientName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.total", "总金额"), "{TotalAmount}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.salesno", "单号"), "{SalesNo}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.shopname", "店名"), "{ShopName}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.time", "时间"), "{SendTime}");
                        AddSmsVariableButton(Lang.TMulti("shopinfo.sms.var.operator", "操作员"), "{Operator}");
                        break;
                }
            }
            finally
            {
                pnlSmsVariables.ResumeLayout();
            }
        }
    }
}
