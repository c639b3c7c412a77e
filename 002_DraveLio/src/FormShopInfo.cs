/*
 * Builds a fixed-size settings dialog with a left navigation column, a scrolling content area
 * holding six pages, and a bottom bar with Save and Close buttons. Each page starts as an empty
 * placeholder panel. A page is replaced by its real content only when EnsurePageBuilt is called
 * for its index, and EnsurePageBuiltAndLoaded adds a one-time data load on top of that. Two flag
 * arrays, indexed like the pages array, record which pages are built and which are loaded. The
 * first Shown event defers building and loading page 0 to a short one-shot timer. Panels tagged
 * "CARD" inside each page are kept at a shared width capped at 650 pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MySql.Data.MySqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Set once in the constructor from the caller's argument and never reassigned.
        /// </summary>
        private readonly string _connStr;

        private TextBox txtStoreName;
        private TextBox txtStoreName2;
        private TextBox txtCIF;
        private TextBox txtCity;
        private TextBox txtProvince;
        private TextBox txtPostCode;
        private TextBox txtAddress;
        private TextBox txtPhone;
        private TextBox txtEmail;

        // ✅ 店面资料（原来“登记/许可”那一块）只读字段
        private TextBox txtShopUUID;
        private TextBox txtTaxType;

        private TextBox txtFiscalExpirationDate;

        private TextBox txtCloudCompanyName;
        private TextBox txtCloudNif;
        private TextBox txtCloudKeyMasked;
        private TextBox txtCloudAnnualFee;
        private TextBox txtCloudDaysLeft;

        private PictureBox picRenewQr;
        private Label lblRenewQr;

        /// <summary>
        /// Guards FormShopInfo_Shown so its lock-and-load work runs at most once for this form
        /// instance.
        /// </summary>
        private bool _shopInfoLoadedOnce = false;
        /// <summary>
        /// Created in the Shown handler, then stopped, disposed and set to null inside its own
        /// first Tick, so it fires once.
        /// </summary>
        private Timer _deferredFirstLoadTimer;

        private int _currentFiscalMode = 0;
        private bool _cloudTaxApiOk = false;

        private int _shopId = 0;

        // =========================================================
        //  税务设置页控件
        // =========================================================
        private Panel pnlFiscalSummary;
        private Panel pnlNoVeriFactuCert;
        private Label lblFiscalEmpty;
        private Label lblFiscalModeTop;
        private Button btnFiscalDeclaration;
        private TextBox txtFiscalInstallId;

        private Button btnImportFiscalCert;
        private Button btnClearFiscalCert;

        private TextBox txtFiscalCertStatus;
        private TextBox txtFiscalCertName;
        private TextBox txtFiscalCertThumbprint;
        private TextBox txtFiscalCertSerial;
        private TextBox txtFiscalCertIssuer;
        private TextBox txtFiscalCertValidFrom;
        private TextBox txtFiscalCertValidTo;
        private TextBox txtFiscalCertUpdateTime;

        private byte[] _fiscalCertificatePfx;
        private bool _fiscalCertificateChanged = false;

        // =========================================================
        //  打印设置页控件
        // =========================================================
        private TextBox txtFooterTicket;
        private TextBox txtFooterInvoice;
        private TextBox txtFooterVale;
        private TextBox txtFooterQuotation;

        private CheckBox chkQuotationFullFormat;
        private CheckBox chkTicketA4TwoCopies;
        private CheckBox chkInvoiceA4TwoCopies;
        private CheckBox chkQuotationA4TwoCopies;

        private Button btnTabTicket;
        private Button btnTabInvoice;
        private Button btnTabVale;
        private Button btnTabQuotation;

        private TextBox txtFooterEditor;
        private Panel panelTicketExtra;
        private Panel panelInvoiceExtra;
        private Panel panelQuotationExtra;

        private Label lblFooterLeftTitle;
        private PrintDocTab _printTab;

        // =========================================================
        //  全场折扣页控件
        // =========================================================
        private ComboBox cmbCurrencySymbol;
        private ComboBox cmbTaxName;
        private TextBox txtVipPrefix;
        private ComboBox cmbSalesDocType;
        private ComboBox cmbReceiptLanguage;
        private CheckBox chkGlobalDiscountEnabled;
        private NumericUpDown nudGlobalDiscountRate;
        private RadioButton rbGlobalDiscountDirect;
        private RadioButton rbGlobalDiscountVale;
        private ComboBox cmbFoodBarcodeMode;
        private Label lblFoodBarcodeDesc;
        private CheckBox chkSmsEnabled;
        private TextBox txtSmsGatewayUrl;
        private TextBox txtSmsAuthUser;
        private TextBox txtSmsAuthPassword;
        private TextBox txtSmsDefaultPhone;
        private Button btnSmsTest;

        // 场景四分页
        private Button btnSmsTabSale;
        private Button btnSmsTabPoints;
        private Button btnSmsTabBooking;
        private Button btnSmsTabMarketing;
        private Button btnSmsTabBudgetPrint;
        private CheckBox chkSmsSceneEnabled;
        private TextBox txtSmsTemplateEditor;
        private Label lblSmsTemplateTitle;
        private FlowLayoutPanel pnlSmsVariables;
        private SmsSceneTab _smsTab;
        private TextBox txtSmsTemplateSale;
        private TextBox txtSmsTemplatePoints;
        private TextBox txtSmsTemplateBooking;
        private TextBox txtSmsTemplateMarketing;
        private TextBox txtSmsTemplateBudgetPrint;
        private CheckBox chkSmsSaleEnabled;
        private CheckBox chkSmsPointsEnabled;
        private CheckBox chkSmsBookingEnabled;
        private CheckBox chkSmsMarketingEnabled;
        private CheckBox chkSmsBudgetPrintEnabled;

        // =========================================================
        //  公司 Logo
        // =========================================================
        private PictureBox picLogo;
        private Button btnSelectLogo;
        private Button btnClearLogo;
        private byte[] _logoBytes;
        private CheckBox chkVerifactuEnabled;
        private TextBox txtVerifactuUser;
        private TextBox txtVerifactuPassword;

        private CheckBox chkTicketBAIEnabled;
        private TextBox txtTicketBAIUser;
        private TextBox txtTicketBAIPassword;

        private string _fiscalCertificatePasswordRaw = "";
        private string _fiscalCertificatePasswordEncExisting = "";
        private string _fiscalCertificateTaxId = "";

        private string _verifactuPasswordRaw = "";
        private string _ticketBaiPasswordRaw = "";

        private bool _taxSettingChanging = false;

        private Button btnSave;
        private Button btnClose;

        // =========================================================
        //  界面风格：白底黑字极简系统风格
        // =========================================================

        private readonly Color CBack = Color.White;
        private readonly Color CBorder = Color.FromArgb(230, 230, 230);
        private readonly Color CText = Color.FromArgb(28, 28, 30);
        private readonly Color CTextSecondary = Color.FromArgb(142, 142, 147);
        private readonly Color CSeparator = Color.FromArgb(230, 230, 230);
        private readonly Color CCard = Color.White;
        private readonly Color CPrimary = Color.FromArgb(0, 122, 255);
        private readonly Color CPrimaryPressed = Color.FromArgb(0, 96, 220);
        private readonly Color CHover = Color.FromArgb(248, 248, 250);

        /// <summary>
        /// Assigned in InitializeFonts, which must run before InitializeComponentShop because the
        /// layout code reads FLabel and FSection while creating controls.
        /// </summary>
        private Font FTitle;
        private Font FSection;
        private Font FLabel;
        private Font FInput;

        private Panel panelMain;
        private FlowLayoutPanel navPanel;
        private Panel contentPanel;
        private Panel panelBottom;

        // 多子页
        private Panel[] pages;
        /// <summary>
        /// One slot per page. The array length 6 has to match the pages array, the cases in
        /// BuildPageByIndex and the navLabels entries, or an index would fall outside one of them.
        /// </summary>
        private readonly bool[] _pageBuilt = new bool[6];
        /// <summary>
        /// Set only after LoadPageData returns for that index, so a load that throws leaves the
        /// flag false and is tried again on the next call.
        /// </summary>
        private readonly bool[] _pageDataLoaded = new bool[6];

        /// <summary>
        /// The whole UI is built here with placeholder pages. Loading page data is left to the
        /// Shown handler.
        /// </summary>
        public FormShopInfo(string connStr)
        {
            _connStr = connStr;
            BuildUI();
            try
            {
                // The icon is read from embedded resource bytes. Any exception, for example bytes
                // that are not a valid icon, is swallowed and the form keeps its default icon.
                this.Icon = new Icon(new MemoryStream(DraveLio.Properties.Resources.logo));
            }
            catch { }
            this.Shown += FormShopInfo_Shown;
        }

        private void FormShopInfo_Shown(object sender, EventArgs e)
        {
            // Shown could fire again if the form is shown more than once. The flag makes every
            // later call return immediately.
            if (_shopInfoLoadedOnce) return;
            _shopInfoLoadedOnce = true;

            try
            {
                // Runs before page 0 has been built, and is run again after the deferred build so
                // it also reaches the controls that build creates.
                ApplyLicenseLock();   // ✅ 锁定店面资料区
            }
            catch { }

            try
            {
                // A WinForms Timer ticks on the UI thread, so the Tick lambda can create and touch
                // controls directly. The 120 ms interval lets the first page load start only after
                // the window has been shown.
                _deferredFirstLoadTimer = new Timer();
                _deferredFirstLoadTimer.Interval = 120;
                _deferredFirstLoadTimer.Tick += (s, ev) =>
                {
                    // The timer is stopped and disposed before the load starts, so the Tick cannot
                    // repeat even if the load throws. Every step has its own try so one failure
                    // does not skip the others.
                    try { _deferredFirstLoadTimer.Stop(); _deferredFirstLoadTimer.Dispose(); _deferredFirstLoadTimer = null; } catch { }
                    try { EnsurePageBuiltAndLoaded(0); } catch { }
                    try { ApplyLicenseLock(); } catch { }
                };
                _deferredFirstLoadTimer.Start();
            }
            catch
            {
                // This fallback runs only if creating or starting the timer throws. BeginInvoke
                // posts the same two steps to the message queue; the window handle already exists
                // once Shown fires.
                this.BeginInvoke(new Action(() =>
                {
                    try { EnsurePageBuiltAndLoaded(0); } catch { }
                    try { ApplyLicenseLock(); } catch { }
                }));
            }
        }

        /// <summary>
        /// Builds all four fonts from one family. The catch switches all of them to Segoe UI only
        /// when constructing one of them throws.
        /// </summary>
        private void InitializeFonts()
        {
            string defaultFont = "Microsoft YaHei UI";
            try
            {
                FTitle = new Font(defaultFont, 16f, FontStyle.Bold);
                FSection = new Font(defaultFont, 14f, FontStyle.Bold);
                FLabel = new Font(defaultFont, 11f, FontStyle.Regular);
                FInput = new Font(defaultFont, 11f, FontStyle.Regular);
            }
            catch
            {
                FTitle = new Font("Segoe UI", 16f, FontStyle.Bold);
                FSection = new Font("Segoe UI", 14f, FontStyle.Bold);
                FLabel = new Font("Segoe UI", 11f, FontStyle.Regular);
                FInput = new Font("Segoe UI", 11f, FontStyle.Regular);
            }
        }

        /// <summary>
        /// The order matters: fonts must exist before the controls that use them are created.
        /// </summary>
        private void BuildUI()
        {
            InitializeFonts();
            InitializeComponentShop();
        }

        private void InitializeComponentShop()
        {
            Text = Lang.TMulti("shopinfo.title", "商店信息");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(950, 680);
            BackColor = CBack;
            Font = FLabel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Padding = new Padding(0);
            DoubleBuffered = true;

            // Lets the form's KeyDown handler see Escape before the focused child control does.
            KeyPreview = true;

            // ========== 主面板 ==========
            panelMain = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = CBack,
                Padding = new Padding(0)
            };
            Controls.Add(panelMain);

            Panel panelContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = CBack,
                Padding = new Padding(0)
            };
            panelMain.Controls.Add(panelContent);

            // 右侧滚动内容区
            contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                AutoScroll = true,
                Padding = new Padding(24, 24, 24, 24)
            };
            panelContent.Controls.Add(contentPanel);

            // 左侧导航区
            navPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 200,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0),
                Margin = new Padding(0),
                AutoScroll = false
            };
            // Docking lays out the last-added control first. Because navPanel is added after
            // contentPanel, it takes its 200-pixel left strip before contentPanel fills the rest.
            panelContent.Controls.Add(navPanel);

            // ========== 底部操作栏 ==========
            panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = CBack,
                Padding = new Padding(0)
            };
            // By the same docking rule, panelBottom claims its 60 pixels at the bottom before
            // panelContent, which was added earlier, fills the remaining space.
            panelMain.Controls.Add(panelBottom);

            Panel sep = new Panel { Height = 1, Dock = DockStyle.Top, BackColor = CSeparator };
            panelBottom.Controls.Add(sep);

            Panel bottomContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(18, 0, 18, 0)
            };
            panelBottom.Controls.Add(bottomContent);

            Label lblStatus = new Label
            {
                Text = Lang.TMulti("shopinfo.title", "商店信息"),
                AutoSize = false,
                Font = FSection,
                ForeColor = CText,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Left,
                Width = 400
            };
            bottomContent.Controls.Add(lblStatus);

            btnSave = new Button
            {
                Text = Lang.TMulti("common.save", "保存"),
                Size = new Size(90, 36),
                BackColor = CPrimary,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = FLabel
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.FlatAppearance.MouseOverBackColor = CPrimaryPressed;
            btnSave.FlatAppearance.MouseDownBackColor = CPrimaryPressed;
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // bottomContent has not reached its final width yet, so this first position is
            // provisional. The Resize handler and the right anchor move the button later.
            btnSave.Location = new Point(bottomContent.Width - 100, 12);
            btnSave.Click += BtnSave_Click;
            bottomContent.Controls.Add(btnSave);

            btnClose = new Button
            {
                Text = Lang.TMulti("common.close", "关闭"),
                Size = new Size(90, 36),
                BackColor = Color.White,
                ForeColor = CText,
                FlatStyle = FlatStyle.Flat,
                Font = FLabel
            };
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = CBorder;
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.Location = new Point(bottomContent.Width - 200, 12);
            btnClose.Click += (s, e) => Close();
            bottomContent.Controls.Add(btnClose);

            // Keeps Save 100 px and Close 200 px from the right edge. For a width of 914, Save
            // sits at x=814 and Close at x=714; Close is 90 wide and ends at 804, leaving a 10 px
            // gap.
            bottomContent.Resize += (s, e) =>
            {
                if (btnSave != null) btnSave.Location = new Point(bottomContent.Width - 100, 12);
                if (btnClose != null) btnClose.Location = new Point(bottomContent.Width - 200, 12);
            };

            // ========== 页面容器 ==========
            pages = new Panel[]
            {
                CreatePagePlaceholder(),
                CreatePagePlaceholder(),
                CreatePagePlaceholder(),
                CreatePagePlaceholder(),
                CreatePagePlaceholder(),
                CreatePagePlaceholder()
            };

            // All pages dock Top in the same container and start hidden, so their child order
            // decides the vertical stacking whenever more than one is visible.
            foreach (var page in pages)
            {
                contentPanel.Controls.Add(page);
                page.Visible = false;
                page.Dock = DockStyle.Top;
                page.Margin = new Padding(0, 0, 0, 20);
            }

            contentPanel.Resize += (s, e) =>
            {
                // Example: a client width of 700 minus 48 of padding minus 20 gives 632, which is
                // below the 650 cap, so every card becomes 632 wide.
                int cardWidth = Math.Min(650, contentPanel.ClientSize.Width - contentPanel.Padding.Left - contentPanel.Padding.Right - 20);
                foreach (var c in contentPanel.Controls)
                {
                    if (c is Panel pg)
                    {
                        foreach (var card in pg.Controls)
                        {
                            // Only direct children of a page whose Tag is exactly the string
                            // "CARD" are resized. Cards nested deeper in a page keep their own
                            // width.
                            if (card is Panel cardPanel && cardPanel.Tag as string == "CARD")
                            {
                                cardPanel.Width = cardWidth;
                                cardPanel.Left = 0;
                            }
                        }
                    }
                }
            };

            // ========== 导航菜单 ==========
            string[] navLabels = new string[]
            {
                Lang.TMulti("shopinfo.group.store", "店面资料"),
                Lang.TMulti("shopinfo.group.verifactu", "税务设置"),
                Lang.TMulti("shopinfo.group.print", "打印设置"),
                Lang.TMulti("shopinfo.group.globaldisc", "全场折扣"),
                Lang.TMulti("shopinfo.group.foodbarcode", "食品编码"),
                Lang.TMulti("shopinfo.group.sms", "短信设置")
            };
            string[] navIcons = new string[]
            {
                "🏬", "🧾", "🖨\uFE0F", "🏷\uFE0F", "🍱", "📩"
            };
            for (int i = 0; i < navLabels.Length; i++)
            {
                navPanel.Controls.Add(CreateNavItem(navLabels[i], navIcons[i], i));
            }

            // At this point every entry in pages is still an unbuilt placeholder.
            SwitchPage(0);

            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Because the panel is AutoSize and has no children, an unbuilt page takes up only its 18
        /// px bottom padding.
        /// </summary>
        private Panel CreatePagePlaceholder()
        {
            return new Panel
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 18),
                Dock = DockStyle.Top
            };
        }

        /// <summary>
        /// Maps a page index to its builder method. Any other index yields a fresh empty
        /// placeholder.
        /// </summary>
        private Panel BuildPageByIndex(int index)
        {
            switch (index)
            {
                case 0: return BuildPage_Store();
                case 1: return BuildPage_Verifactu();
                case 2: return BuildPage_Print();
                case 3: return BuildPage_GlobalDiscount();
                case 4: return BuildPage_FoodBarcode();
                case 5: return BuildPage_Sms();
                default: return CreatePagePlaceholder();
            }
        }

        /// <summary>
        /// Swaps a placeholder for the real page once. Out-of-range indexes and pages already built
        /// return without doing anything.
        /// </summary>
        private void EnsurePageBuilt(int index)
        {
            if (index < 0 || pages == null || index >= pages.Length) return;
            if (_pageBuilt[index]) return;

            Panel placeholder = pages[index];
            // The real page takes over the placeholder's visibility, so a page built while it is
            // selected stays on screen.
            bool visible = (placeholder != null && placeholder.Visible);

            // The child index is captured before the placeholder is removed. It is the page's
            // z-order position and therefore its place in the Top docking sequence.
            int oldIndex = -1;
            if (placeholder != null)
                oldIndex = contentPanel.Controls.GetChildIndex(placeholder);

            Panel realPage = BuildPageByIndex(index);
            realPage.Visible = visible;
            realPage.Dock = DockStyle.Top;
            realPage.Margin = new Padding(0, 0, 0, 20);

            if (placeholder != null && contentPanel.Controls.Contains(placeholder))
                contentPanel.Controls.Remove(placeholder);

            contentPanel.Controls.Add(realPage);
            // Controls.Add appends the page at the end of the collection. SetChildIndex puts it
            // back at the placeholder's old position so the stacking order of the pages does not
            // change.
            if (oldIndex >= 0)
                contentPanel.Controls.SetChildIndex(realPage, oldIndex);

            pages[index] = realPage;
            _pageBuilt[index] = true;

            // The Resize handler only adjusts pages that exist when it runs, so the current card
            // width is applied to the new page here.
            ApplyCardWidthToPage(realPage);
        }

        /// <summary>
        /// Building always comes first, because LoadPageData fills controls that only exist after
        /// the page is built.
        /// </summary>
        private void EnsurePageBuiltAndLoaded(int index)
        {
            EnsurePageBuilt(index);
            if (_pageDataLoaded[index]) return;
            LoadPageData(index);
            _pageDataLoaded[index] = true;
        }

        /// <summary>
        /// Builds and loads every page in index order. Pages already done are skipped by the flags.
        /// </summary>
        private void EnsureAllPagesBuiltAndLoaded()
        {
            if (pages == null) return;
            for (int i = 0; i < pages.Length; i++)
                EnsurePageBuiltAndLoaded(i);
        }

        /// <summary>
        /// Uses the same width formula as the contentPanel Resize handler, but for a single page.
        /// Only direct children tagged "CARD" are changed.
        /// </summary>
        private void ApplyCardWidthToPage(Control page)
        {
            if (contentPanel == null || page == null) return;
            int cardWidth = Math.Min(650, contentPanel.ClientSize.Width - contentPanel.Padding.Left - contentPanel.Padding.Right - 20);
            foreach (Control c in page.Controls)
            {
                if (c is Panel card && card.Tag as string == "CARD")
                {
                    card.Width = cardWidth;
                    card.Left = 0;
                }
            }
        }
    }
}
