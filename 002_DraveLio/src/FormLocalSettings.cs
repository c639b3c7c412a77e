/*
 * Builds and runs a modal settings dialog for this workstation. A left navigation list switches
 * between card-style pages for printers, scale, cash machine, card terminal, second
 * screen/customer display, an optional touch page and registration, and the values are read from
 * and written back to LocalSettings INI sections. The constructor reads the screen mode first,
 * because that decides whether the touch page exists and so which page index belongs to
 * registration. On Load the printer lists are filled before LoadAll so stored names can be
 * matched, the first page is shown, and ApplyLicenseLock makes every page except registration
 * read-only until LicenseState reports activation. A shared _loadingSettings flag silences the
 * cashless/card-terminal exclusion handlers while stored values are applied, and SaveAll writes
 * everything and then offers a restart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Local settings dialog
    /// Uses LocalSettings (INI) to store settings
    /// </summary>
    public class FormLocalSettings : Form
    {
        // ==================== Fonts ====================
        private Font FTitle;
        private Font FSection;
        private Font FLabel;
        private Font FInput;
        private Font FHint;

        // ==================== UI Components ====================
        private Panel panelMain;
        private Panel panelBottom;
        private Label lblTitle;
        private Button btnSave;
        private Button btnClose;

        // Left navigation
        private FlowLayoutPanel navPanel;
        // Right content area
        private Panel contentPanel;
        // Page panels (card-based)
        private Panel[] pages;
        /// <summary>
        /// True when the stored Default/Modopantalla value is 1. It adds the touch page, which
        /// moves the register page from index 5 to 6, and SaveAll writes the TactilConfig section
        /// only in this mode.
        /// </summary>
        private bool _isTactilMode;

        // ==================== Color Scheme - iOS Style ====================
        private readonly Color CBack = Color.White;
        private readonly Color CBorder = Color.FromArgb(230, 230, 230);
        private readonly Color CText = Color.FromArgb(28, 28, 30);
        private readonly Color CTextSecondary = Color.FromArgb(142, 142, 147);
        private readonly Color CSeparator = Color.FromArgb(230, 230, 230);
        private readonly Color CCard = Color.White;
        private readonly Color CPrimary = Color.FromArgb(0, 122, 255);
        private readonly Color CPrimaryPressed = Color.FromArgb(0, 96, 220);
        /// <summary>
        /// Used both for hover and for the selected nav row, so the hover handlers must check the
        /// current page before resetting a row to transparent.
        /// </summary>
        private readonly Color CHover = Color.FromArgb(248, 248, 250);

        // ==================== Printer (left navigation: Printer page) ====================
        private ComboBox cbTicketPrinter;
        private ComboBox cbBudgetPrinter;
        private ComboBox cbBudgetPrintType;
        private ComboBox cbReportPrinter;
        private ComboBox cbLabelPrinter;
        private ComboBox cbA4Printer;
        /// <summary>
        /// Stored as Printer/TicketPrinteris58 with the value "1" or "0". It sits to the right of
        /// the ticket printer combo instead of on its own row.
        /// </summary>
        private CheckBox chkTicketPrinter58;

        // ==================== Scales (left navigation: Scales page) ====================
        private ComboBox cbScaleType;
        private ComboBox cbScaleBaud;
        private NumericUpDown numScaleCom;
        private Button btnTestScale;

        // ==================== CashDro (left navigation: CashDro page) ====================
        private CheckBox chkCashDroEnabled;
        private TextBox txtCashDroBaseUrl;
        private TextBox txtCashDroUser;
        private TextBox txtCashDroPwd;
        private RadioButton rdoCashMachineNone;
        private RadioButton rdoCashMachineCashDro;
        private RadioButton rdoCashMachineCashlogy;
        private Panel panelCashDroSettings;
        private Panel panelCashlogySettings;
        private ComboBox cbCashlogySchema;
        private ComboBox cbCashlogyDefaultType;
        private TextBox txtCashlogyIP;
        private TextBox txtCashlogyApiKey;
        private TextBox txtCashlogyVersion;
        private TextBox txtCashlogyMachineCode;
        private TextBox txtCashlogyPeripheralId;
        private NumericUpDown numCashlogyPort;
        private NumericUpDown numCashlogyTimeout;
        private CheckBox chkCashlogyUseInitClose;
        private CheckBox chkCashlogyResizeScreen;
        private CheckBox chkCashlogyCashless;
        /// <summary>
        /// Set by LoadAll for its whole run, so the cashless/card-terminal exclusion handlers
        /// return early instead of showing prompts or unchecking boxes while stored values are
        /// applied.
        /// </summary>
        private bool _loadingSettings;

        // ==================== Redsys (left navigation: Redsys page) ====================
        private CheckBox chkRedsysEnabled;
        private TextBox txtRedsysComercio;
        private TextBox txtRedsysClaveFirma;
        private TextBox txtRedsysConfPuerto;
        private TextBox txtRedsysVersion;
        private NumericUpDown numRedsysTerminal;

        // ==================== SecondScreen (left navigation: SecondScreen page) ====================
        private CheckBox chkSecondScreenEnabled;
        private NumericUpDown numItemWidth;
        private TextBox txtScanFile;
        private NumericUpDown numPicTimer;

        // ==================== CustomerDisplay_CD5220 (left navigation) ====================
        private CheckBox chkCustomerDisplayEnabled;
        private NumericUpDown numCustomerDisplayCom;

        // ==================== License (left navigation: Register page) ====================
        private Panel _navRegisterItem;
        /// <summary>
        /// Label inside _navRegisterItem, kept in a field because the register item lives in the
        /// footer outside navPanel, so SwitchPage's loop over navPanel.Controls never reaches it.
        /// </summary>
        private Label _navRegisterLabel;
        private TextBox txtMachineCode;
        private TextBox txtLicenseCode;
        private Button btnRegister;
        private Label lblRegExp;
        /// <summary>
        /// Index into pages of the register page, which is always the last page.
        /// InitializeComponent replaces this initial 5 with 6 in touch mode, so it always equals
        /// pages.Length - 1 (6 pages normally, 7 with the touch page).
        /// </summary>
        private int _registerPageIndex = 5;
        private Button btnTestCustomerDisplay;

        // ==================== Tactil Config (left navigation: Tactil page) ====================
        private CheckBox chkTactilCartShowBarcode;
        private CheckBox chkTactilCartShowUnitPrice;
        private CheckBox chkTactilCartShowDiscount;
        private CheckBox chkTactilCartShowIva;
        private CheckBox chkTactilShowInputProduct;
        private NumericUpDown numTactilCategoryProductCount;
        private ComboBox cbTactilCardsPerRow;

        // ==================== Constructor ====================
        public FormLocalSettings()
        {
            // Fonts must exist before InitializeComponent, because the controls it builds take
            // these font fields as they are created.
            InitializeFonts();
            try
            {
                // Read before the UI is built, because the nav titles, the page list and
                // _registerPageIndex all depend on it. Any failure reading the setting falls back
                // to the non-touch layout.
                _isTactilMode = LocalSettings.GetInt("Default", "Modopantalla", 0) == 1;
            }
            catch
            {
                _isTactilMode = false;
            }
            InitializeComponent();
            // The window icon is decoded from the embedded logo resource bytes.
            this.Icon = new System.Drawing.Icon(new System.IO.MemoryStream(DraveLio.Properties.Resources.logo));

            // KISS: load all settings in one go
            Load += (s, e) =>
            {
                // Order matters here. FillPrinterCombo clears and refills the printer items, so it
                // must run before LoadAll selects the stored printer names in them.
                RefreshPrinterList();
                LoadAll();
                // Page 0 (printers) is shown first, and SwitchPage also paints the nav highlight
                // for it.
                SwitchPage(0);

                // Check registration status and lock settings if not registered
                ApplyLicenseLock();

                // Refresh registered date/expire date for the Register page
                try { UpdateLicenseInfoUI(); } catch { }
            };
        }

        private void InitializeFonts()
        {
            string fontFamily = "Microsoft YaHei UI";
            // All five fonts share one family: title and section are bold, labels and inputs are
            // both 11 pt, and hints are 9 pt.
            FTitle = new Font(fontFamily, 16, FontStyle.Bold);
            FSection = new Font(fontFamily, 14, FontStyle.Bold);
            FLabel = new Font(fontFamily, 11, FontStyle.Regular);
            FInput = new Font(fontFamily, 11, FontStyle.Regular);
            FHint = new Font(fontFamily, 9, FontStyle.Regular);
        }

        /// <summary>
        /// Builds the form in code. Nav titles and pages are added in the same order, so nav item i
        /// opens pages[i]. Touch mode appends one title and one page, and the register page is
        /// always appended last, with the footer item pointing at _registerPageIndex. Page builders
        /// size their cards from contentPanel.Width, so contentPanel must exist before they run.
        /// Every page starts hidden and docked to the top of the scrolling content panel. A resize
        /// handler keeps the footer pinned to the bottom of the container. Save calls SaveAll;
        /// Close closes without saving.
        /// </summary>
        private void InitializeComponent()
        {
            Text = Lang.TMulti("local.title", "本机参数设置");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(950, 680);
            BackColor = CBack;
            Font = FLabel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Padding = new Padding(0);
            this.DoubleBuffered = true;

            // Main panel
            panelMain = new Panel { Dock = DockStyle.Fill, BackColor = CBack, Padding = new Padding(0) };
            Controls.Add(panelMain);

            // Create content container
            var contentContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = CBack,
                Padding = new Padding(0)
            };
            panelMain.Controls.Add(contentContainer);

            // Left navigation
            navPanel = new FlowLayoutPanel
            {
                Location = new Point(0, 0),
                Size = new Size(160, contentContainer.Height),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = false,
                BackColor = Color.Transparent, // let parent bg show
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            contentContainer.Controls.Add(navPanel);

            // Navigation items
            var titles = new List<string> { Lang.TMulti("local.nav.printer", "打印机设置"), Lang.TMulti("local.nav.scales", "电子秤设置"), Lang.TMulti("local.nav.cashdro", "找钱机设置"), Lang.TMulti("local.nav.redsys", "刷卡机设置"), Lang.TMulti("local.nav.secondscreen", "副屏/客显设置") };
            var icons = new List<string> { "🖨️", "⚖️", "💰", "💳", "📺" };
            if (_isTactilMode)
            {
                titles.Add(Lang.TMulti("local.nav.tactil", "触摸显示设置"));
                icons.Add("🖐️");
            }
            for (int i = 0; i < titles.Count; i++)
            {
                var navItem = CreateNavItem(icons[i] + "  " + titles[i], i);
                navPanel.Controls.Add(navItem);
            }

            // Nav footer (Register) fixed at bottom-left
            int footerH = 60;
            navPanel.Height = contentContainer.Height - footerH;

            var navFooter = new Panel
            {
                Location = new Point(0, contentContainer.Height - footerH),
                Size = new Size(160, footerH),
                BackColor = Color.Transparent
            };
            contentContainer.Controls.Add(navFooter);
            navFooter.BringToFront();

            // Register nav item (last page)
            _registerPageIndex = _isTactilMode ? 6 : 5;
            _navRegisterItem = CreateNavItem("🔑  " + Lang.TMulti("local.nav.register", "软件注册"), _registerPageIndex);
            _navRegisterLabel = _navRegisterItem.Controls.OfType<Label>().FirstOrDefault();
            _navRegisterItem.Location = new Point(0, 5);
            navFooter.Controls.Add(_navRegisterItem);

            // Keep anchors tidy on resize
            contentContainer.Resize += (s, e) =>
            {
                navPanel.Height = contentContainer.Height - footerH;
                navFooter.Location = new Point(0, contentContainer.Height - footerH);
            };

            // Right content area with padding for breathing room
            contentPanel = new Panel
            {
                Location = new Point(160, 0),
                Size = new Size(contentContainer.Width - 160, contentContainer.Height),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
                AutoScroll = true,
                Padding = new Padding(20, 20, 20, 20)
            };
            contentContainer.Controls.Add(contentPanel);

            // Build all pages
            var pageList = new List<Panel>
            {
                BuildPrinterPage(),    // 0: Printer
                BuildScalesPage(),     // 1: Scales
                BuildCashDroPage(),    // 2: CashDro
                BuildRedsysPage(),     // 3: Redsys
                BuildSecondScreenPage() // 4: SecondScreen
            };
            if (_isTactilMode)
            {
                pageList.Add(BuildTactilConfigPage()); // 5: Tactil Config
            }
            pageList.Add(BuildRegisterPage());     // last: Register
            pages = pageList.ToArray();
            foreach (var page in pages)
            {
                contentPanel.Controls.Add(page);
                page.Visible = false;
                page.Dock = DockStyle.Top;
            }

            // Bottom button panel
            panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Color.White,
                Padding = new Padding(20, 0, 20, 0)
            };
            panelBottom.Paint += (s, e) =>
            {
                using (var pen = new Pen(CSeparator, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, 0, panelBottom.Width, 0);
                }
            };
            panelMain.Controls.Add(panelBottom);

            // Title
            lblTitle = new Label
            {
                Text = Lang.TMulti("local.title", "本机参数设置"),
                AutoSize = true,
                Font = FTitle,
                ForeColor = CText,
                Location = new Point(20, 16)
            };
            panelBottom.Controls.Add(lblTitle);

            btnSave = new Button
            {
                Text = Lang.TMulti("common.save", "保存"),
                Size = new Size(80, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = CPrimary,
                ForeColor = Color.White,
                Font = FLabel,
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.FlatAppearance.MouseOverBackColor = CPrimaryPressed;
            btnSave.FlatAppearance.MouseDownBackColor = CPrimaryPressed;
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSave.Location = new Point(panelBottom.Width - 100, 12);
            btnSave.Click += (s, e) => { SaveAll(); };
            panelBottom.Controls.Add(btnSave);

            btnClose = new Button
            {
                Text = Lang.TMulti("common.close", "关闭"),
                Size = new Size(80, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = CText,
                Font = FLabel,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = CSeparator;
            btnClose.FlatAppearance.MouseOverBackColor = CHover;
            btnClose.FlatAppearance.MouseDownBackColor = CHover;
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.Location = new Point(panelBottom.Width - 190, 12);
            btnClose.Click += (s, e) => { Close(); };
            panelBottom.Controls.Add(btnClose);
        }

        /// <summary>
        /// Returns a 160x50 clickable row whose Tag holds its page index. SwitchPage reads that Tag
        /// to decide which row to highlight.
        /// </summary>
        private Panel CreateNavItem(string text, int index)
        {
            var panel = new Panel
            {
                Size = new Size(160, 50),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Tag = index,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // AutoSize is on, so the label grows to fit its text and the Size given here does not
            // hold.
            var label = new Label
            {
                Text = text,
                Font = FLabel,
                ForeColor = CTextSecondary,
                AutoSize = true,
                Location = new Point(16, 16),
                Size = new Size(144, 20),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };

            // Hover handlers are attached to both the label and the panel, because the label
            // covers part of the row and entering it raises MouseLeave on the panel. Each handler
            // leaves the selected row alone, since SwitchPage owns its highlight.
            label.MouseEnter += (s, e) =>
            {
                // Tag is a boxed int, and Equals compares it by value with the boxed current
                // index, so Tag 2 equals GetCurrentPageIndex() returning 2.
                if (!panel.Tag.Equals(GetCurrentPageIndex()))
                {
                    panel.BackColor = CHover;
                    label.ForeColor = CText;
                }
            };
            label.MouseLeave += (s, e) =>
            {
                if (!panel.Tag.Equals(GetCurrentPageIndex()))
                {
                    panel.BackColor = Color.Transparent;
                    label.ForeColor = CTextSecondary;
                }
            };
            // A click on either the label or the panel switches to this row's page index.
            label.Click += (s, e) => SwitchPage(index);

            panel.MouseEnter += (s, e) =>
            {
                if (!panel.Tag.Equals(GetCurrentPageIndex()))
                {
                    panel.BackColor = CHover;
                    label.ForeColor = CText;
                }
            };
            panel.MouseLeave += (s, e) =>
            {
                if (!panel.Tag.Equals(GetCurrentPageIndex()))
                {
                    panel.BackColor = Color.Transparent;
                    label.ForeColor = CTextSecondary;
                }
            };

            panel.Click += (s, e) => SwitchPage(index);

            panel.Controls.Add(label);
            return panel;
        }

        /// <summary>
        /// Shows only pages[index] and restyles the nav rows to match. An out-of-range index hides
        /// every page, after which GetCurrentPageIndex reports 0.
        /// </summary>
        private void SwitchPage(int index)
        {
            // Hide all pages
            foreach (var page in pages)
            {
                page.Visible = false;
            }

            // Show selected page
            if (index >= 0 && index < pages.Length)
            {
                pages[index].Visible = true;
            }

            // Update nav item highlight
            foreach (var one in navPanel.Controls)
            {
                if (one is Panel panel)
                {
                    // Skips any child without an int Tag or without a label, so only rows made by
                    // CreateNavItem are restyled.
                    if (!(panel.Tag is int panelIndex)) continue;
                    var label = panel.Controls.OfType<Label>().FirstOrDefault();
                    if (label == null) continue;
                    if (panelIndex == index)
                    {
                        panel.BackColor = CHover;
                        label.ForeColor = CText;
                        // A new bold Font is built for the selected row on each switch, while
                        // unselected rows go back to the shared FLabel.
                        label.Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold);
                    }
                    else
                    {
                        panel.BackColor = Color.Transparent;
                        label.ForeColor = CTextSecondary;
                        label.Font = FLabel;
                    }
                }
            }

            // Register bottom button highlight (not included in navPanel.Controls)
            if (_navRegisterItem != null && _navRegisterLabel != null)
            {
                // The footer register item gets the same selected or unselected styling as the
                // rows in navPanel.
                if (index == _registerPageIndex)
                {
                    _navRegisterItem.BackColor = CHover;
                    _navRegisterLabel.ForeColor = CText;
                    _navRegisterLabel.Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold);
                }
                else
                {
                    _navRegisterItem.BackColor = Color.Transparent;
                    _navRegisterLabel.ForeColor = CTextSecondary;
                    _navRegisterLabel.Font = FLabel;
                }
            }

            // Scrolls back to the top, so a newly shown page does not open at the previous page's
            // scroll offset.
            contentPanel.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Finds the visible page by scanning the array. It returns 0 when no page is visible, so
        /// in that state the printer row counts as current.
        /// </summary>
        private int GetCurrentPageIndex()
        {
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i].Visible) return i;
            }
            return 0;
        }

        // ==================== Page Builders ====================
        // Group1: 打印机设置
        private Panel BuildPrinterPage()
        {
            // Each page is an AutoSize panel with a section title at the top and a bordered card
            // 40 px below it. The later pages follow the same layout.
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            // Section title
            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.printer", "打印机设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            // Card
            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 340),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            // y is the top of the next row. AddControlToCard puts the label at y and the input at
            // (160, y - 4), then advances y by 60, so the five printer rows land at y = 20, 80,
            // 140, 200 and 260.
            int y = 20;

            cbTicketPrinter = CreateComboBox();
            AddControlToCard(card, Lang.TMulti("local.printer.ticket", "小票打印机"), ref y, cbTicketPrinter);
            chkTicketPrinter58 = CreateCheckBox("58mm");
            // Places the checkbox 16 px past the combo's right edge and 6 px lower. With the
            // default 400 px combo width that is x = 576, y = 22.
            chkTicketPrinter58.Location = new Point(cbTicketPrinter.Location.X + cbTicketPrinter.Width + 16, cbTicketPrinter.Location.Y + 6);
            card.Controls.Add(chkTicketPrinter58);

            cbBudgetPrinter = CreateComboBox();
            AddControlToCard(card, Lang.TMulti("local.printer.budget", "预算单打印机"), ref y, cbBudgetPrinter);

            // A fixed choice of "80MM" or "A4". RefreshPrinterList does not fill it, and LoadAll
            // falls back to "80MM".
            cbBudgetPrintType = CreateComboBox(100);
            cbBudgetPrintType.Items.Add("80MM");
            cbBudgetPrintType.Items.Add("A4");
            cbBudgetPrintType.SelectedIndex = 0;
            // Shares the budget printer's row, with the same top and starting 16 px past that
            // combo's right edge.
            cbBudgetPrintType.Location = new Point(cbBudgetPrinter.Location.X + cbBudgetPrinter.Width + 16, cbBudgetPrinter.Location.Y);
            card.Controls.Add(cbBudgetPrintType);

            cbReportPrinter = CreateComboBox();
            AddControlToCard(card, Lang.TMulti("local.printer.report", "账表打印机"), ref y, cbReportPrinter);

            cbLabelPrinter = CreateComboBox();
            AddControlToCard(card, Lang.TMulti("local.printer.label", "标签打印机"), ref y, cbLabelPrinter);

            cbA4Printer = CreateComboBox();
            AddControlToCard(card, Lang.TMulti("local.printer.a4", "A4打印机"), ref y, cbA4Printer);

            panel.Controls.Add(card);
            return panel;
        }

        // Group2: 电子秤设置
        private Panel BuildScalesPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.scales", "电子秤设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 250),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int y = 20;

            // Index 0 means no scale and index 1 the ZFOC type. SaveAll stores this index itself
            // as SCALES/TYPE.
            cbScaleType = CreateComboBox(300);
            cbScaleType.Items.AddRange(new object[] { Lang.TMulti("local.scales.none", "不使用"), Lang.TMulti("local.scales.zfoc", "ZFOC/ACLAS 电子秤") });
            AddControlToCard(card, Lang.TMulti("local.scales.type", "类型"), ref y, cbScaleType);

            // COM 0 is allowed so the setting can be left unset. The test button refuses any COM
            // value of 0 or less.
            numScaleCom = CreateNumericUpDown(0, 50, 200);
            AddControlToCard(card, Lang.TMulti("local.common.com", "串口号"), ref y, numScaleCom);

            cbScaleBaud = CreateComboBox(200);
            // The items are strings, so LoadAll matches the stored BAUDRATE text exactly. An
            // unknown value falls back to the first entry, 9600.
            cbScaleBaud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            AddControlToCard(card, Lang.TMulti("local.scales.baud", "波特率"), ref y, cbScaleBaud);

            // Placed at the y left after the three rows (20 → 80 → 140 → 200), so it sits at y =
            // 200, below the baud combo.
            btnTestScale = new Button
            {
                Text = Lang.TMulti("local.test.connect", "测试连接"),
                Size = new Size(120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = CText,
                Font = FLabel,
                Cursor = Cursors.Hand,
                Location = new Point(140, y)
            };
            btnTestScale.FlatAppearance.BorderSize = 1;
            btnTestScale.FlatAppearance.BorderColor = CSeparator;
            btnTestScale.FlatAppearance.MouseOverBackColor = CHover;
            btnTestScale.FlatAppearance.MouseDownBackColor = CHover;
            btnTestScale.Click += BtnTestScale_Click;
            card.Controls.Add(btnTestScale);

            panel.Controls.Add(card);
            return panel;
        }

        // Group3: 找钱机设置
        private Panel BuildCashDroPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.cashmachine", "自动找零机设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 400),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int y = 20;

            // A single radio row chooses the machine type. Below it, only the settings panel for
            // the chosen type is shown; see UpdateCashMachinePanels.
            var lblType = new Label
            {
                Text = Lang.TMulti("local.cashmachine.type", "找零机类型"),
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(20, y + 4)
            };
            card.Controls.Add(lblType);

            // All three radios have the card as their parent, so WinForms keeps only one of them
            // checked at a time.
            rdoCashMachineNone = new RadioButton
            {
                Text = Lang.TMulti("local.cashmachine.none", "不启用"),
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(160, y + 2)
            };

            rdoCashMachineCashDro = new RadioButton
            {
                Text = "CashDro",
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(260, y + 2)
            };

            rdoCashMachineCashlogy = new RadioButton
            {
                Text = "Cashlogy",
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(360, y + 2)
            };

            // Each radio change re-runs UpdateCashMachinePanels. One click fires it twice, once
            // for the radio turning off and once for the one turning on, which is harmless because
            // it only reads the current state.
            rdoCashMachineNone.CheckedChanged += (s, e) => UpdateCashMachinePanels();
            rdoCashMachineCashDro.CheckedChanged += (s, e) => UpdateCashMachinePanels();
            rdoCashMachineCashlogy.CheckedChanged += (s, e) => UpdateCashMachinePanels();

            card.Controls.Add(rdoCashMachineNone);
            card.Controls.Add(rdoCashMachineCashDro);
            card.Controls.Add(rdoCashMachineCashlogy);
            y += 50;

            // Starts directly under the radio row at y = 70. UpdateCashMachinePanels hides it
            // unless CashDro is selected.
            panelCashDroSettings = new Panel
            {
                BackColor = Color.Transparent,
                Location = new Point(0, y),
                Size = new Size(card.Width - 2, 210)
            };
            card.Controls.Add(panelCashDroSettings);

            var lblCashDroTitle = new Label
            {
                Text = Lang.TMulti("local.cashdro.title", "CashDro"),
                Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold),
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(20, 0)
            };
            panelCashDroSettings.Controls.Add(lblCashDroTitle);

            int y2 = 40;

            // Hidden mirror of the CashDro radio. UpdateCashMachinePanels and LoadAll keep it
            // equal to that radio, while SaveAll derives CASHDRO/Enabled from the radio instead.
            chkCashDroEnabled = CreateCheckBox(Lang.TMulti("local.cashdro.enable", "启用 CashDro"));
            chkCashDroEnabled.Location = new Point(160, y2);
            chkCashDroEnabled.Visible = false;
            panelCashDroSettings.Controls.Add(chkCashDroEnabled);

            txtCashDroBaseUrl = CreateTextBox();
            AddControlToCard(panelCashDroSettings, Lang.TMulti("local.cashdro.url", "服务地址"), ref y2, txtCashDroBaseUrl);

            txtCashDroUser = CreateTextBox();
            // Default user name shown before LoadAll runs; LoadAll also uses "admin" when no user
            // is stored.
            txtCashDroUser.Text = "admin";
            AddControlToCard(panelCashDroSettings, Lang.TMulti("local.cashdro.user", "用户名"), ref y2, txtCashDroUser);

            txtCashDroPwd = CreateTextBox();
            txtCashDroPwd.UseSystemPasswordChar = true;
            AddControlToCard(panelCashDroSettings, Lang.TMulti("local.cashdro.pwd", "密码"), ref y2, txtCashDroPwd);

            y += panelCashDroSettings.Height;
            // Initially stacked below the CashDro panel at y = 70 + 210 = 280.
            // UpdateCashMachinePanels moves it up to 70 when it is the selected type, so the two
            // panels share one slot.
            panelCashlogySettings = new Panel
            {
                BackColor = Color.Transparent,
                Location = new Point(0, y),
                Size = new Size(card.Width - 2, 340)
            };
            card.Controls.Add(panelCashlogySettings);

            var lblCashlogyTitle = new Label
            {
                Text = Lang.TMulti("local.cashlogy.title", "Cashlogy ConnectorPlus"),
                Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold),
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(20, 0)
            };
            panelCashlogySettings.Controls.Add(lblCashlogyTitle);

            int y3 = 40;

            txtCashlogyIP = CreateTextBox(220);
            AddControlToCard(panelCashlogySettings, Lang.TMulti("local.cashlogy.ip", "IP 地址"), ref y3, txtCashlogyIP);

            // Limited to 1..65535. LoadAll clamps the stored Port into this range before assigning
            // it, because NumericUpDown rejects values outside its range.
            numCashlogyPort = CreateNumericUpDown(1, 65535, 120);
            numCashlogyPort.Value = 3000;
            AddControlToCard(panelCashlogySettings, Lang.TMulti("local.cashlogy.port", "端口"), ref y3, numCashlogyPort);

            txtCashlogyApiKey =CreateTextBox();
            AddControlToCard(panelCashlogySettings, "API-Key", ref y3, txtCashlogyApiKey);

            chkCashlogyResizeScreen = CreateCheckBox(Lang.TMulti("local.cashlogy.resize_screen", "小窗口"));
            AddControlToCard(panelCashlogySettings, Lang.TMulti("local.cashlogy.window", "窗口显示"), ref y3, chkCashlogyResizeScreen);

            chkCashlogyCashless = CreateCheckBox(Lang.TMulti("local.cashlogy.cashless_enable", "启用 Cashless"));
            // Checking cashless may turn off the card terminal checkbox; see
            // ChkCashlogyCashless_CheckedChanged.
            chkCashlogyCashless.CheckedChanged += ChkCashlogyCashless_CheckedChanged;
            AddControlToCard(panelCashlogySettings, Lang.TMulti("local.cashlogy.cashless", "Cashless"), ref y3, chkCashlogyCashless);

            panel.Controls.Add(card);
            return panel;
        }

        /// <summary>
        /// Turning the card terminal on always turns cashless off, without any prompt. Turning it
        /// off, or any change made during LoadAll, does nothing.
        /// </summary>
        private void ChkRedsysEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (_loadingSettings || chkRedsysEnabled == null || !chkRedsysEnabled.Checked) return;
            if (chkCashlogyCashless != null && chkCashlogyCashless.Checked)
                chkCashlogyCashless.Checked = false;
        }

        /// <summary>
        /// Reacts only when cashless becomes checked outside LoadAll. The prompt appears if the
        /// card terminal is on either in the saved INI or in the unsaved UI. OK turns the UI
        /// terminal checkbox off, and Cancel reverts cashless. Unchecking cashless here re-enters
        /// this handler, but that call returns at the first check because the box is no longer
        /// checked.
        /// </summary>
        private void ChkCashlogyCashless_CheckedChanged(object sender, EventArgs e)
        {
            if (_loadingSettings || chkCashlogyCashless == null || !chkCashlogyCashless.Checked) return;

            // The saved value is checked too, so the warning still appears when the terminal has
            // been unchecked on screen but not yet saved.
            bool savedRedsys = LocalSettings.GetInt("REDSYS", "Enabled", 0) == 1;
            bool uiRedsys = chkRedsysEnabled != null && chkRedsysEnabled.Checked;
            if (!savedRedsys && !uiRedsys) return;

            var confirm = MessageBox.Show(
                Lang.TMulti("local.cashlogy.cashless_redsys_warning", "Cashless 为 Cashlogy 刷卡服务，启用这个服务将自动关闭 REDSYS 服务。"),
                Lang.TMulti("common.tip", "提示"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK)
            {
                chkCashlogyCashless.Checked = false;
                return;
            }

            if (chkRedsysEnabled != null)
                chkRedsysEnabled.Checked = false;
        }

        /// <summary>
        /// Derives everything from the radios. The chosen type's panel is shown, enabled and moved
        /// to y = 70, and the other panel is hidden and disabled. With "none" selected, both panels
        /// are hidden.
        /// </summary>
        private void UpdateCashMachinePanels()
        {
            bool isCashDro = rdoCashMachineCashDro != null && rdoCashMachineCashDro.Checked;
            bool isCashlogy = rdoCashMachineCashlogy != null && rdoCashMachineCashlogy.Checked;

            if (panelCashDroSettings != null)
            {
                panelCashDroSettings.Visible = isCashDro;
                panelCashDroSettings.Enabled = isCashDro;
            }

            if (panelCashlogySettings != null)
            {
                panelCashlogySettings.Visible = isCashlogy;
                panelCashlogySettings.Enabled = isCashlogy;
                if (isCashlogy)
                    panelCashlogySettings.Location = new Point(0, 70);
            }

            if (panelCashDroSettings != null && isCashDro)
                panelCashDroSettings.Location = new Point(0, 70);

            // Keeps the hidden CashDro checkbox in step with its radio.
            if (chkCashDroEnabled != null)
                chkCashDroEnabled.Checked = isCashDro;
        }

        // Group4: 刷卡机设置
        private Panel BuildRedsysPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.redsys", "刷卡机设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 360),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int y = 20;

            // Placed on its own row at the card's left edge instead of through AddControlToCard,
            // so y is advanced by 40 by hand.
            chkRedsysEnabled = CreateCheckBox(Lang.TMulti("local.redsys.enable", "启用刷卡机"));
            chkRedsysEnabled.Location = new Point(20, y);
            chkRedsysEnabled.CheckedChanged += ChkRedsysEnabled_CheckedChanged;
            card.Controls.Add(chkRedsysEnabled);
            y += 40;

            txtRedsysComercio = CreateTextBox();
            AddControlToCard(card, Lang.TMulti("local.redsys.merchant", "商户号"), ref y, txtRedsysComercio);

            // The terminal number is limited to 1..99, and LoadAll clamps the stored value into
            // this range.
            numRedsysTerminal = CreateNumericUpDown(1, 99, 200);
            AddControlToCard(card, Lang.TMulti("local.redsys.terminal", "终端号"), ref y, numRedsysTerminal);

            txtRedsysClaveFirma = CreateTextBox();
            txtRedsysClaveFirma.UseSystemPasswordChar = true;
            AddControlToCard(card, Lang.TMulti("local.redsys.key", "签名密钥"), ref y, txtRedsysClaveFirma);

            txtRedsysConfPuerto = CreateTextBox();
            AddControlToCard(card, Lang.TMulti("local.redsys.portcfg", "串口配置"), ref y, txtRedsysConfPuerto);

            txtRedsysVersion = CreateTextBox(200);
            AddControlToCard(card, Lang.TMulti("local.redsys.version", "协议版本"), ref y, txtRedsysVersion);

            panel.Controls.Add(card);
            return panel;
        }

        // Group5: 副屏设置
        private Panel BuildSecondScreenPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.secondscreen", "副屏/客显设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 420),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int y = 20;

            // These locals shadow the fields of the same names while the page is built. They are
            // copied into the fields near the end of this method, and the exclusion lambdas
            // capture these same objects.
            var chkSecondScreenEnabled = CreateCheckBox(Lang.TMulti("local.second.enable", "启用副屏(扩展模式)"));
            chkSecondScreenEnabled.Location = new Point(20, y);
            chkSecondScreenEnabled.Name = "chkSecondScreenEnabled";
            card.Controls.Add(chkSecondScreenEnabled);
            y += 40;

            var numItemWidth = CreateNumericUpDown(100, 3000, 200);
            var lblItemWidth = new Label { Text = Lang.TMulti("local.second.item_width", "商品宽度"), Font = FLabel, ForeColor = CText, AutoSize = true, Location = new Point(20, y) };
            // Hand-placed row: label at y and input at (140, y - 4), 20 px further left than the
            // rows AddControlToCard makes.
            numItemWidth.Location = new Point(140, y - 4);
            numItemWidth.Name = "numItemWidth";
            card.Controls.Add(lblItemWidth);
            card.Controls.Add(numItemWidth);
            y += 60;

            var txtScanFile = CreateTextBox(300);
            var lblScanFile = new Label { Text = Lang.TMulti("local.second.img_dir", "图片目录"), Font = FLabel, ForeColor = CText, AutoSize = true, Location = new Point(20, y) };
            txtScanFile.Location = new Point(140, y - 4);
            txtScanFile.Name = "txtScanFile";
            card.Controls.Add(lblScanFile);
            card.Controls.Add(txtScanFile);

            var btnScanBrowse = new Button
            {
                Text = Lang.TMulti("common.browse", "浏览"),
                Size = new Size(80, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = CText,
                Font = FLabel,
                Cursor = Cursors.Hand,
                Location = new Point(450, y - 4)
            };
            btnScanBrowse.FlatAppearance.BorderSize = 1;
            btnScanBrowse.FlatAppearance.BorderColor = CSeparator;
            btnScanBrowse.FlatAppearance.MouseOverBackColor = CHover;
            btnScanBrowse.FlatAppearance.MouseDownBackColor = CHover;
            // Opens the folder picker at the current path only if that folder exists. Cancelling
            // leaves the text unchanged.
            btnScanBrowse.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = Lang.TMulti("local.second.choose_dir", "选择副屏轮播图片目录");
                    if (System.IO.Directory.Exists(txtScanFile.Text.Trim()))
                        dlg.SelectedPath = txtScanFile.Text.Trim();
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        txtScanFile.Text = dlg.SelectedPath;
                }
            };
            card.Controls.Add(btnScanBrowse);
            y += 60;

            var numPicTimer = CreateNumericUpDown(1, 3600, 200);
            var lblPicTimer = new Label { Text = Lang.TMulti("local.second.timer", "轮播间隔(秒)"), Font = FLabel, ForeColor = CText, AutoSize = true, Location = new Point(20, y) };
            numPicTimer.Location = new Point(140, y - 4);
            numPicTimer.Name = "numPicTimer";
            card.Controls.Add(lblPicTimer);
            card.Controls.Add(numPicTimer);
            y += 70;

            // Divider
            var divider = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(card.Width - 40, 1),
                BackColor = CSeparator
            };
            card.Controls.Add(divider);
            y += 26;

            chkCustomerDisplayEnabled = CreateCheckBox(Lang.TMulti("local.cd5220.enable", "启用双行客户显示器 CD5220"));
            chkCustomerDisplayEnabled.Location = new Point(20, y);
            card.Controls.Add(chkCustomerDisplayEnabled);
            y += 50;

            numCustomerDisplayCom = CreateNumericUpDown(0, 50, 200);
            AddControlToCard(card, Lang.TMulti("local.common.com", "串口号"), ref y, numCustomerDisplayCom);

            btnTestCustomerDisplay = new Button
            {
                Text = Lang.TMulti("local.cd5220.test_show", "测试显示"),
                Size = new Size(120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = CText,
                Font = FLabel,
                Cursor = Cursors.Hand,
                Location = new Point(140, y)
            };
            btnTestCustomerDisplay.FlatAppearance.BorderSize = 1;
            btnTestCustomerDisplay.FlatAppearance.BorderColor = CSeparator;
            btnTestCustomerDisplay.FlatAppearance.MouseOverBackColor = CHover;
            btnTestCustomerDisplay.FlatAppearance.MouseDownBackColor = CHover;
            btnTestCustomerDisplay.Click += BtnTestCustomerDisplay_Click;
            card.Controls.Add(btnTestCustomerDisplay);
            // y ends at 386 + 60 = 446 here, so the height check below grows the 420 px card to
            // 466.
            y += 60;

            // Update card height to fit content
            card.Height = Math.Max(card.Height, y + 20);

            panel.Controls.Add(card);

            // From here on the fields point at the same controls LoadAll and SaveAll use.
            this.chkSecondScreenEnabled = chkSecondScreenEnabled;
            this.numItemWidth = numItemWidth;
            this.txtScanFile = txtScanFile;
            this.numPicTimer = numPicTimer;

            if (chkSecondScreenEnabled != null)
            {
                // The second screen and the CD5220 display exclude each other: checking one
                // unchecks the other. These handlers are not gated by _loadingSettings, so they
                // also run during LoadAll.
                chkSecondScreenEnabled.CheckedChanged += (s, e) =>
                {
                    if (chkSecondScreenEnabled.Checked && chkCustomerDisplayEnabled != null && chkCustomerDisplayEnabled.Checked)
                        chkCustomerDisplayEnabled.Checked = false;
                };
            }
            if (chkCustomerDisplayEnabled != null)
            {
                chkCustomerDisplayEnabled.CheckedChanged += (s, e) =>
                {
                    if (chkCustomerDisplayEnabled.Checked && chkSecondScreenEnabled != null && chkSecondScreenEnabled.Checked)
                        chkSecondScreenEnabled.Checked = false;
                };
            }

            return panel;
        }

        // Tactil display configuration page
        private Panel BuildTactilConfigPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.tactil", "触摸显示设置"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 340),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int y = 20;

            var lblCartFields = new Label
            {
                Text = Lang.TMulti("local.tactil.cart_fields", "购物车显示"),
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(20, y)
            };
            card.Controls.Add(lblCartFields);
            y += 36;

            // Four column checkboxes on one row, 100 px apart, starting at x = 40.
            chkTactilCartShowBarcode = CreateCheckBox(Lang.TMulti("local.tactil.cart.barcode", "条码列"));
            chkTactilCartShowBarcode.Location = new Point(40, y);
            card.Controls.Add(chkTactilCartShowBarcode);

            chkTactilCartShowUnitPrice = CreateCheckBox(Lang.TMulti("local.tactil.cart.unitprice", "单价列"));
            chkTactilCartShowUnitPrice.Location = new Point(140, y);
            card.Controls.Add(chkTactilCartShowUnitPrice);

            chkTactilCartShowDiscount = CreateCheckBox(Lang.TMulti("local.tactil.cart.discount", "折扣列"));
            chkTactilCartShowDiscount.Location = new Point(240, y);
            card.Controls.Add(chkTactilCartShowDiscount);

            chkTactilCartShowIva = CreateCheckBox(Lang.TMulti("local.tactil.cart.iva", "IVA列"));
            chkTactilCartShowIva.Location = new Point(340, y);
            card.Controls.Add(chkTactilCartShowIva);
            y += 56;

            // Divider
            var divider = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(card.Width - 40, 1),
                BackColor = CSeparator
            };
            card.Controls.Add(divider);
            y += 24;

            // Allows 1..150 products per category; the initial 60 matches the LoadAll and SaveAll
            // default.
            numTactilCategoryProductCount = CreateNumericUpDown(1, 150, 120);
            numTactilCategoryProductCount.Value = 60;
            AddControlToCard(card, Lang.TMulti("local.tactil.category_total", "分类显示产品数量"), ref y, numTactilCategoryProductCount);

            cbTactilCardsPerRow = CreateComboBox(120);
            // The items are the strings "1" to "4". Index 2 is "3", the same default LoadAll and
            // SaveAll use.
            cbTactilCardsPerRow.Items.AddRange(new object[] { "1", "2", "3", "4" });
            cbTactilCardsPerRow.SelectedIndex = 2;
            AddControlToCard(card, Lang.TMulti("local.tactil.cards_per_row", "产品每行显示数量"), ref y, cbTactilCardsPerRow);

            // Placed at x = 40 at the y left by the rows above, like the column checkboxes.
            chkTactilShowInputProduct = CreateCheckBox(Lang.TMulti("local.tactil.show_input_product", "单独显示录入产品"));
            chkTactilShowInputProduct.Location = new Point(40, y);
            card.Controls.Add(chkTactilShowInputProduct);
            y += 40;

            panel.Controls.Add(card);
            return panel;
        }

        private void BtnTestCustomerDisplay_Click(object sender, EventArgs e)
        {
            if (chkCustomerDisplayEnabled == null || !chkCustomerDisplayEnabled.Checked)
            {
                MessageBox.Show(Lang.TMulti("local.cd5220.enable_first", "请先启用客户显示器。"), Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The port name is built from the number, so 3 gives "COM3". Zero or less counts as
            // not configured.
            int com = numCustomerDisplayCom == null ? 0 : (int)numCustomerDisplayCom.Value;
            if (com <= 0)
            {
                MessageBox.Show(Lang.TMulti("local.common.set_com_first", "请先设置正确的串口号（COM）。"), Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string portName = "COM" + com;
            // Disables the button and shows a busy text. DoEvents lets that change paint before
            // the serial calls block the UI thread.
            btnTestCustomerDisplay.Enabled = false;
            btnTestCustomerDisplay.Text = Lang.TMulti("local.test.testing", "测试中…");
            Application.DoEvents();

            try
            {
                // Opens the display at a fixed 9600 baud, writes two test lines and disposes it
                // before the result box appears. Any exception ends in the failure message, and
                // finally always restores the button.
                using (var display = new CustomerDisplay_CD5220(portName, 9600))
                {
                    display.Open();
                    display.ShowLines("OBSAREN_LITE DISPLAY", "OK 12.34");
                }

                MessageBox.Show(Lang.TMulti("local.cd5220.test_ok_msg", "客户显示器测试成功！\n\n请查看客显是否显示：\nOBSAREN_LITE DISPLAY\nOK 12.34"),
                    Lang.TMulti("common.test_success", "测试成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("local.cd5220.test_fail_msg1", "客户显示器测试失败：\n\n") + ex.Message +
                    Lang.TMulti("local.cd5220.test_fail_msg2", "\n\n请确认：\n• 串口号正确\n• 设备已上电\n• 未被其他程序占用"),
                    Lang.TMulti("common.test_fail", "测试失败"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnTestCustomerDisplay.Text = Lang.TMulti("local.cd5220.test_show", "测试显示");
                btnTestCustomerDisplay.Enabled = true;
            }
        }

        /// <summary>
        /// Checks the selected type and COM number, opens the scale at the chosen baud rate, reads
        /// one weight and reports the raw data, the weight and whether it is stable.
        /// </summary>
        private void BtnTestScale_Click(object sender, EventArgs e)
        {
            // 1) 先校验是否启用电子秤
            if (cbScaleType == null || cbScaleType.SelectedIndex <= 0)
            {
                MessageBox.Show(
                    Lang.TMulti("local.scales.not_enabled", "当前未启用电子秤类型。"),
                    Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // 2) 校验 COM 端口号：小于等于 0 属于配置不完整
            int com = numScaleCom == null ? 0 : (int)numScaleCom.Value;
            if (com <= 0)
            {
                MessageBox.Show(
                    Lang.TMulti("local.common.set_com_first", "请先设置正确的串口号（COM）。"),
                    Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // 3) 组装串口名与波特率
            int baud = 9600;
            // When the item cannot be parsed, TryParse sets baud to 0, which the check below
            // resets to 9600. With no selection, the 9600 default stays.
            var baudText = cbScaleBaud?.SelectedItem?.ToString();
            if (!string.IsNullOrWhiteSpace(baudText))
            {
                int.TryParse(baudText, out baud);
            }
            if (baud <= 0) baud = 9600;
            string portName = "COM" + com;

            if (btnTestScale != null)
            {
                btnTestScale.Enabled = false;
                btnTestScale.Text = Lang.TMulti("local.test.testing", "测试中…");
            }
            Application.DoEvents();

            try
            {
                using (var scale = new Scale_ZFOC_RS(portName, baud))
                {
                    scale.Open();

                    bool isStable;
                    string msg;
                    string rawHex;
                    // ReadWeightKg returns null when no valid weight was read. isStable, msg and
                    // rawHex are output values; only isStable and rawHex are shown to the user.
                    decimal? kg = scale.ReadWeightKg(out isStable, out msg, out rawHex);

                    if (kg == null)
                    {
                        // 已连上但没读到有效数据：常见于电子秤未上电/波特率不匹配/秤未处于可输出状态
                        MessageBox.Show(
                            Lang.TMulti("local.scales.read_fail", "电子秤已连接，但未能读取到有效重量。\n\n请确认：\n• 电子秤已上电\n• 串口号/波特率正确\n• 线缆/转换器正常\n• 电子秤未处于异常状态"),
                            Lang.TMulti("common.test_fail", "测试失败"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        // Returning inside the using still disposes the scale and runs finally, so
                        // the button is restored.
                        return;
                    }

                    // {1:0.###} shows up to three decimals without trailing zeros, so 1.25 kg
                    // shows as "1.25" and 2 kg as "2".
                    MessageBox.Show(
                        string.Format(
                            Lang.TMulti("local.scales.ok_full", "电子秤连接正常！\n\n原始数据：{0}\n换算重量：{1:0.###} kg\n状态：{2}"),
                            rawHex,
                            kg,
                            isStable ? Lang.TMulti("local.scales.stable", "稳定") : Lang.TMulti("local.scales.unstable", "不稳定")),
                        Lang.TMulti("common.test_success", "测试成功"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.TMulti("local.scales.connect_fail", "电子秤连接失败：\n\n") + ex.Message,
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                if (btnTestScale != null)
                {
                    btnTestScale.Text = Lang.TMulti("local.test.connect", "测试连接");
                    btnTestScale.Enabled = true;
                }
            }
        }

        // ==================== Helper Methods ====================
        private void AddControlToCard(Panel card, string label, ref int y, Control control)
        {
            // Adds one labelled row: the label at (20, y), the control 4 px higher at (160, y -
            // 4), then y is advanced by 60 for the caller's next row.
            var lbl = new Label
            {
                Text = label,
                Font = FLabel,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(20, y)
            };
            card.Controls.Add(lbl);

            control.Location = new Point(160, y - 4);
            card.Controls.Add(control);
            y += 60;
        }

        private int GetControlY(int index) => 20 + (index * 60);

        /// <summary>
        /// Default width 400 matches CreateComboBox, so the rows made by AddControlToCard line up.
        /// </summary>
        private TextBox CreateTextBox(int width = 400)
        {
            // iOS-style TextBox: padded, single-line border
            return new TextBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(width, 32),
                Padding = new Padding(8, 6, 8, 6)
            };
        }

        /// <summary>
        /// DropDownList makes every combo select-only, so SelectedItem is always one of Items. This
        /// is why SelectCombo appends unknown stored values to Items.
        /// </summary>
        private ComboBox CreateComboBox(int width = 400)
        {
            // iOS-style ComboBox
            return new ComboBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(width, 32),
                Padding = new Padding(8, 6, 8, 6)
            };
        }

        /// <summary>
        /// min and max bound Value, and assigning outside them throws. LoadAll therefore clamps
        /// stored numbers before assigning them.
        /// </summary>
        private NumericUpDown CreateNumericUpDown(int min, int max, int width = 200)
        {
            return new NumericUpDown
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Minimum = min,
                Maximum = max,
                Size = new Size(width, 32),
                Padding = new Padding(0, 6, 0, 6)
            };
        }

        private CheckBox CreateCheckBox(string text)
        {
            // iOS-style checkbox
            return new CheckBox
            {
                Text = text,
                Font = FLabel,
                ForeColor = CText,
                BackColor = Color.Transparent,
                AutoSize = true,
                Cursor = Cursors.Hand
            };
        }

        // ==================== Printer list (UI only) ====================
        private void RefreshPrinterList()
        {
            // Any exception here is swallowed, so the dialog still opens with whatever the combos
            // held.
            try
            {
                // Installed printer names with blanks dropped, sorted alphabetically. The same
                // array fills all five printer combos.
                var printers = PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .OrderBy(x => x)
                    .ToArray();

                FillPrinterCombo(cbTicketPrinter, printers);
                FillPrinterCombo(cbBudgetPrinter, printers);
                FillPrinterCombo(cbReportPrinter, printers);
                FillPrinterCombo(cbLabelPrinter, printers);
                FillPrinterCombo(cbA4Printer, printers);
            }
            catch
            {
                // ignore
            }
        }

        private void FillPrinterCombo(ComboBox cb, string[] printers)
        {
            if (cb == null) return;

            // Remembers the current selection across the refill. A name that is no longer
            // installed falls back to the blank first item.
            var current = cb.SelectedItem as string;

            // STRING KISS: keep "empty => use default printer"
            cb.Items.Clear();
            cb.Items.Add(""); // first item: not selected (use system default)
            foreach (var p in printers)
                cb.Items.Add(p);

            if (!string.IsNullOrWhiteSpace(current) && cb.Items.Contains(current))
                cb.SelectedItem = current;
            else
                cb.SelectedIndex = 0;

            // MUTUAL EXCLUSION: CustomerDisplay_CD5220 and SecondScreen cannot be enabled together
            if (chkSecondScreenEnabled != null && chkSecondScreenEnabled.Checked)
            {
                // When both are checked, the second screen is kept and the customer display is
                // cleared.
                if (chkCustomerDisplayEnabled != null)
                    chkCustomerDisplayEnabled.Checked = false;
            }
            else if (chkCustomerDisplayEnabled != null && chkCustomerDisplayEnabled.Checked)
            {
                if (chkSecondScreenEnabled != null)
                    chkSecondScreenEnabled.Checked = false;
            }
        }

        // ==================== Load/Save All ====================
        private void LoadAll()
        {
            // Set before any assignment and cleared in finally, so the exclusion handlers stay
            // quiet even if a load step throws.
            _loadingSettings = true;
            try
            {
                // Group1: Printer
                SelectCombo(cbTicketPrinter, LocalSettings.Get("Printer", "TicketPrinter", ""));
                // Printer names go through SelectCombo, so a stored printer that is not installed
                // is added back to the list and stays selected.
                SelectCombo(cbBudgetPrinter, LocalSettings.Get("Printer", "BudgetPrinter", ""));
                SelectCombo(cbBudgetPrintType, LocalSettings.Get("Printer", "BudgetPrintType", "80MM"));
                SelectCombo(cbReportPrinter, LocalSettings.Get("Printer", "reportprinter", ""));
                SelectCombo(cbLabelPrinter, LocalSettings.Get("Printer", "LabelPrinter", ""));
                SelectCombo(cbA4Printer, LocalSettings.Get("Printer", "A4Printer", ""));

                if (chkTicketPrinter58 != null)
                    chkTicketPrinter58.Checked = (LocalSettings.GetInt("Printer", "TicketPrinteris58", 0) == 1);

                // Group2: Scales
                int scaleType = LocalSettings.GetInt("SCALES", "TYPE", 0);
                // SelectedIndex is assigned directly, so the stored TYPE must be 0 or 1, the only
                // two items.
                cbScaleType.SelectedIndex = scaleType; // 0=None, 1=ZFOC

                // Clamp keeps the value in the NumericUpDown's range, so a stored 80 becomes 50
                // and -1 becomes 0.
                numScaleCom.Value = Clamp(LocalSettings.GetInt("SCALES", "COM", 0), 0, 50);

                string baud = LocalSettings.Get("SCALES", "BAUDRATE", "9600");
                if (cbScaleBaud.Items.Contains(baud))
                    cbScaleBaud.SelectedItem = baud;
                else
                    cbScaleBaud.SelectedIndex = 0;

                // CashMachine/Type takes priority. When it is empty, CASHDRO/Enabled = "1" maps to
                // CASHDRO and any other value to NONE. An unknown type such as "XYZ" ends up on
                // the None radio.
                string cashMachineType = LocalSettings.Get("CashMachine", "Type", "").Trim().ToUpperInvariant();
                string cashdroEnabled = LocalSettings.Get("CASHDRO", "Enabled", "");
                if (string.IsNullOrWhiteSpace(cashMachineType))
                    cashMachineType = cashdroEnabled == "1" ? "CASHDRO" : "NONE";

                // Each radio set fires UpdateCashMachinePanels only if Checked actually changes,
                // so the explicit call after these assignments covers the case where nothing
                // changed.
                if (rdoCashMachineCashDro != null)
                    rdoCashMachineCashDro.Checked = cashMachineType == "CASHDRO";
                if (rdoCashMachineCashlogy != null)
                    rdoCashMachineCashlogy.Checked = cashMachineType == "CASHLOGY";
                if (rdoCashMachineNone != null)
                    rdoCashMachineNone.Checked = cashMachineType != "CASHDRO" && cashMachineType != "CASHLOGY";

                if (chkCashDroEnabled != null)
                    chkCashDroEnabled.Checked = cashMachineType == "CASHDRO";

                txtCashDroBaseUrl.Text = LocalSettings.Get("CASHDRO", "BaseUrl", "");
                txtCashDroUser.Text = LocalSettings.Get("CASHDRO", "Username", "admin");
                txtCashDroPwd.Text = LocalSettings.Get("CASHDRO", "Password", "");

                if (txtCashlogyIP != null)
                    txtCashlogyIP.Text = LocalSettings.Get("CASHLOGY", "IP", "localhost");

                if (numCashlogyPort != null)
                    numCashlogyPort.Value = Clamp(LocalSettings.GetInt("CASHLOGY", "Port", 3000), 1, 65535);

                if (txtCashlogyApiKey != null)
                    txtCashlogyApiKey.Text = LocalSettings.Get("CASHLOGY", "ApiKey", "");

                if (chkCashlogyResizeScreen != null)
                    chkCashlogyResizeScreen.Checked = LocalSettings.GetInt("CASHLOGY", "ResizeScreen", 1) == 1;

                if (chkCashlogyCashless != null)
                    chkCashlogyCashless.Checked = LocalSettings.GetInt("CASHLOGY", "Cashless", 0) == 1;

                // Applies panel visibility and position for whichever type was loaded.
                UpdateCashMachinePanels();

                // Group4: Redsys
                string enabled = LocalSettings.Get("REDSYS", "Enabled", "");
                // An empty REDSYS/Enabled leaves the checkbox as built (unchecked), and only "1"
                // turns it on.
                if (!string.IsNullOrEmpty(enabled)) chkRedsysEnabled.Checked = (enabled == "1");

                txtRedsysComercio.Text = LocalSettings.Get("REDSYS", "Comercio", "");
                numRedsysTerminal.Value = Clamp(LocalSettings.GetInt("REDSYS", "Terminal", 1), 1, 99);
                txtRedsysClaveFirma.Text = LocalSettings.Get("REDSYS", "ClaveFirma", "");
                txtRedsysConfPuerto.Text = LocalSettings.Get("REDSYS", "ConfPuerto", "");
                txtRedsysVersion.Text = LocalSettings.Get("REDSYS", "Version", "");

                // If both were stored as on, the card terminal wins and cashless is cleared. The
                // cashless handler stays silent here because _loadingSettings is set.
                if (chkRedsysEnabled != null && chkRedsysEnabled.Checked && chkCashlogyCashless != null && chkCashlogyCashless.Checked)
                    chkCashlogyCashless.Checked = false;

                // Group5: SecondScreen
                if (chkSecondScreenEnabled != null)
                    chkSecondScreenEnabled.Checked = LocalSettings.GetInt("SECOND_SCREEN", "Enabled", 1) == 1;

                if (numItemWidth != null)
                    numItemWidth.Value = Clamp(LocalSettings.GetInt("SECOND_SCREEN", "ITEM_WIDTH", 400), 100, 3000);

                if (txtScanFile != null)
                    txtScanFile.Text = LocalSettings.Get("SECOND_SCREEN", "SCAN_FILE", "");

                if (numPicTimer != null)
                    numPicTimer.Value = Clamp(LocalSettings.GetInt("SECOND_SCREEN", "PIC_TIMER", 10), 1, 3600);

                // Assigned after the second screen value, whose default is 1. If both end up as 1,
                // the exclusion handler unchecks the second screen, so the customer display wins.
                if (chkCustomerDisplayEnabled != null)
                    chkCustomerDisplayEnabled.Checked = LocalSettings.GetInt("CUSTOMER_DISPLAY", "Enabled", 0) == 1;
                if (numCustomerDisplayCom != null)
                    numCustomerDisplayCom.Value = Clamp(LocalSettings.GetInt("CUSTOMER_DISPLAY", "COM", 3), 0, 50);

                // Outside touch mode these checkboxes are null and skipped. Every cart column
                // defaults to shown.
                if (chkTactilCartShowBarcode != null)
                    chkTactilCartShowBarcode.Checked = LocalSettings.GetInt("TactilConfig", "CartShowBarcode", 1) == 1;
                if (chkTactilCartShowUnitPrice != null)
                    chkTactilCartShowUnitPrice.Checked = LocalSettings.GetInt("TactilConfig", "CartShowUnitPrice", 1) == 1;
                if (chkTactilCartShowDiscount != null)
                    chkTactilCartShowDiscount.Checked = LocalSettings.GetInt("TactilConfig", "CartShowDiscount", 1) == 1;
                if (chkTactilCartShowIva != null)
                    chkTactilCartShowIva.Checked = LocalSettings.GetInt("TactilConfig", "CartShowIva", 1) == 1;
                if (chkTactilShowInputProduct != null)
                    chkTactilShowInputProduct.Checked = LocalSettings.GetInt("TactilConfig", "ShowInputProduct", 1) == 1;
                if (numTactilCategoryProductCount != null)
                    numTactilCategoryProductCount.Value = Clamp(LocalSettings.GetInt("TactilConfig", "CategoryProductCount", 60), 1, 150);
                if (cbTactilCardsPerRow != null)
                {
                    // Clamped to 1..4 and matched as text against the items "1" to "4". If no item
                    // matches, index 2 ("3") is selected.
                    int cardsPerRow = Clamp(LocalSettings.GetInt("TactilConfig", "ProductCardsPerRow", 3), 1, 4);
                    cbTactilCardsPerRow.SelectedItem = cardsPerRow.ToString();
                    if (cbTactilCardsPerRow.SelectedIndex < 0)
                        cbTactilCardsPerRow.SelectedIndex = 2;
                }
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        private Panel BuildRegisterPage()
        {
            var panel = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 20) };

            var sectionTitle = new Label
            {
                Text = Lang.TMulti("local.page.register", "注册"),
                Font = FSection,
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(sectionTitle);

            var card = new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(contentPanel.Width - 40, 460),
                Location = new Point(0, 40),
                Padding = new Padding(20)
            };

            int ry = 20;

            txtMachineCode = CreateTextBox(520);
            txtMachineCode.ReadOnly = true;
            txtMachineCode.BackColor = Color.FromArgb(245, 245, 247);
            // Shows this device's id from LicenseState.
            txtMachineCode.Text = LicenseState.GetDeviceUuid();
            AddControlToCard(card, Lang.TMulti("local.reg.machine_code", "机器码"), ref ry, txtMachineCode);

            txtLicenseCode = CreateTextBox(520);
            // With no stored license, GetInfo's null result leaves the code box empty.
            var current = LicenseState.GetInfo();
            txtLicenseCode.Text = current?.Code ?? "";
            AddControlToCard(card, Lang.TMulti("local.reg.license_code", "注册码"), ref ry, txtLicenseCode);

            btnRegister = new Button
            {
                Text = Lang.TMulti("local.page.register", "注册"),
                Size = new Size(120, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = CPrimary,
                ForeColor = Color.White,
                Font = FLabel,
                Cursor = Cursors.Hand,
                Location = new Point(140, ry)
            };
            btnRegister.FlatAppearance.BorderSize = 0;
            btnRegister.FlatAppearance.MouseOverBackColor = CPrimaryPressed;
            btnRegister.FlatAppearance.MouseDownBackColor = CPrimaryPressed;
            btnRegister.Click += (s, e) => { DoRegister(); };

            // Register date / Expire date (single line)
            lblRegExp = new Label
            {
                AutoSize = false,
                Size = new Size(520, 24),
                Location = new Point(140, ry + 44),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(80, 80, 80),
                Text = Lang.TMulti("local.reg.regexp", "注册日期：-    到期日期：-")
            };
            // Shows the register and expire dates. UpdateLicenseInfoUI fills it on Load and after
            // a successful registration.
            card.Controls.Add(lblRegExp);

            var localState = new Label
            {
                AutoSize = true,
                ForeColor = CTextSecondary,
                Font = FHint,
                Location = new Point(140, ry + 42),
                Text = ""
            };
            card.Controls.Add(localState);

            card.Controls.Add(btnRegister);
            panel.Controls.Add(card);
            return panel;
        }

        /// <summary>
        /// Requires a non-blank trimmed code and activates it online through LicenseState. On
        /// success it refreshes the page and unlocks editing; on failure the stored license is
        /// cleared and the dialog is locked again.
        /// </summary>
        private void DoRegister()
        {
            try
            {
                var machine = LicenseState.GetDeviceUuid();
                var code = txtLicenseCode == null ? "" : (txtLicenseCode.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    MessageBox.Show(Lang.TMulti("local.reg.enter_code", "请输入注册码。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtLicenseCode?.Focus();
                    return;
                }

                // A failed activation is not only reported: InvalidateLicenseAndLock also clears
                // the stored license, so an install that was activated before becomes locked.
                if (!LicenseState.ActivateOnline(code, out var err))
                {
                    // err may be null, in which case a generic failure text is shown.
                    MessageBox.Show(Lang.TMulti("local.reg.fail_prefix", "注册失败：\n") + (err ?? Lang.TMulti("local.reg.fail_default", "激活失败。")), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    InvalidateLicenseAndLock(err);
                    return;
                }

                if (txtMachineCode != null) txtMachineCode.Text = machine;

                // Refresh Register page fields (reg/exp) from stored license
                UpdateLicenseInfoUI();
                // Re-evaluates activation, re-enabling Save and the other pages once LicenseState
                // reports activated.
                ApplyLicenseLock();
                MessageBox.Show(Lang.TMulti("local.reg.success", "注册成功！现在可以修改设置了。"), Lang.TMulti("common.success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from any step end up here, and this path does not clear the license.
                MessageBox.Show(Lang.TMulti("local.reg.fail_prefix", "注册失败：\n") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DoImportLicenseFile()
        {
            MessageBox.Show(Lang.TMulti("local.reg.import_cancelled", "已取消导入注册文件功能，请使用注册码注册。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ApplyLicenseLock()
        {
            // The register page stays editable in every case, so a code can be entered while
            // everything else is locked.
            bool activated = LicenseState.IsActivated();

            if (btnSave != null) btnSave.Enabled = activated;
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i] == null) continue;
                bool isRegisterPage = i == _registerPageIndex;
                SetControlsEnabledForReadonly(pages[i], activated || isRegisterPage);
            }
        }

        /// <summary>
        /// Walks the control tree recursively. Text boxes become read-only instead of disabled,
        /// combos and numeric boxes are disabled, and all three turn grey when locked. Every other
        /// control, including panels, buttons and checkboxes, is simply enabled or disabled.
        /// </summary>
        private void SetControlsEnabledForReadonly(Control root, bool enabled)
        {
            // Keep structure; just disable editing inputs.
            foreach (Control c in root.Controls)
            {
                if (c is TextBox tb)
                {
                    tb.ReadOnly = !enabled;
                    tb.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                }
                else if (c is ComboBox cbb)
                {
                    cbb.Enabled = enabled;
                    cbb.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                }
                else if (c is NumericUpDown nud)
                {
                    nud.Enabled = enabled;
                    nud.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                }
                else
                {
                    c.Enabled = enabled;
                }

                // Recurses into containers such as the cards and settings panels, so the inputs
                // inside them are restyled too.
                if (c.HasChildren)
                    SetControlsEnabledForReadonly(c, enabled);
            }
        }

        /// <summary>
        /// Writes every group straight from the controls, with no validation first. A combo with no
        /// selection saves an empty string or the stated default.
        /// </summary>
        private void SaveAll()
        {
            // SAVE = write only (INI)
            // Group1: Printer
            LocalSettings.Set("Printer", "TicketPrinter", cbTicketPrinter.SelectedItem as string ?? "");
            // The blank first item saves as "", which the printer combos treat as the system
            // default.
            LocalSettings.Set("Printer", "BudgetPrinter", cbBudgetPrinter.SelectedItem as string ?? "");
            LocalSettings.Set("Printer", "BudgetPrintType", cbBudgetPrintType.SelectedItem as string ?? "80MM");
            LocalSettings.Set("Printer", "reportprinter", cbReportPrinter.SelectedItem as string ?? "");
            LocalSettings.Set("Printer", "LabelPrinter", cbLabelPrinter.SelectedItem as string ?? "");
            LocalSettings.Set("Printer", "A4Printer", cbA4Printer.SelectedItem as string ?? "");

            LocalSettings.Set("Printer", "TicketPrinteris58", chkTicketPrinter58 != null && chkTicketPrinter58.Checked ? "1" : "0");

            // Group2: Scales
            LocalSettings.Set("SCALES", "TYPE", cbScaleType.SelectedIndex);
            // SCALES/TYPE is the combo index: 0 for none, 1 for ZFOC.
            LocalSettings.Set("SCALES", "COM", (int)numScaleCom.Value);
            LocalSettings.Set("SCALES", "BAUDRATE", cbScaleBaud.SelectedItem?.ToString() ?? "9600");

            // Group3: CashDro
            string currentCashMachineType = "NONE";
            // A checked CashDro or Cashlogy radio maps to CASHDRO or CASHLOGY, and anything else
            // stays NONE. CASHDRO/Enabled is also written as 1/0, so LoadAll's fallback for an
            // empty CashMachine/Type agrees with it.
            if (rdoCashMachineCashDro != null && rdoCashMachineCashDro.Checked)
                currentCashMachineType = "CASHDRO";
            if (rdoCashMachineCashlogy != null && rdoCashMachineCashlogy.Checked)
                currentCashMachineType = "CASHLOGY";

            LocalSettings.Set("CashMachine", "Type", currentCashMachineType);
            LocalSettings.Set("CASHDRO", "Enabled", currentCashMachineType == "CASHDRO" ? "1" : "0");
            LocalSettings.Set("CASHDRO", "Username", txtCashDroUser.Text.Trim());
            LocalSettings.Set("CASHDRO", "Password", txtCashDroPwd.Text.Trim());
            LocalSettings.Set("CASHDRO", "BaseUrl", txtCashDroBaseUrl.Text.Trim());

            // CRITICAL: Redsys 和 Cashless 不能同时开启
            if (chkRedsysEnabled != null && chkRedsysEnabled.Checked &&
                chkCashlogyCashless != null && chkCashlogyCashless.Checked)
            {
                // The card terminal wins over cashless on save as well. The cashless handler
                // ignores this uncheck because it only reacts to checking.
                chkCashlogyCashless.Checked = false;
            }

            // 现在处理 Cashlogy Cashless 的保存
            bool cashlogyCashless = chkCashlogyCashless != null && chkCashlogyCashless.Checked;
            if (cashlogyCashless && chkRedsysEnabled != null && chkRedsysEnabled.Checked)
            {
                var confirm = MessageBox.Show(
                    Lang.TMulti("local.cashlogy.cashless_redsys_warning", "Cashless 为 Cashlogy 刷卡服务，启用这个服务将自动关闭 REDSYS 服务。"),
                    Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning);
                if (confirm != DialogResult.OK)
                    return;

                chkRedsysEnabled.Checked = false;
            }

            // The null guards write the same defaults LoadAll uses: localhost, port 3000 and an
            // empty key.
            LocalSettings.Set("CASHLOGY", "IP", txtCashlogyIP == null ? "localhost" : txtCashlogyIP.Text.Trim());
            LocalSettings.Set("CASHLOGY", "Port", numCashlogyPort == null ? 3000 : (int)numCashlogyPort.Value);
            LocalSettings.Set("CASHLOGY", "ApiKey", txtCashlogyApiKey == null ? "" : txtCashlogyApiKey.Text.Trim());
            LocalSettings.Set("CASHLOGY", "ResizeScreen", chkCashlogyResizeScreen != null && chkCashlogyResizeScreen.Checked ? "1" : "0");
            LocalSettings.Set("CASHLOGY", "Cashless", cashlogyCashless ? "1" : "0");

            // Group4: Redsys
            LocalSettings.Set("REDSYS", "Enabled", chkRedsysEnabled.Checked ? "1" : "0");
            LocalSettings.Set("REDSYS", "Comercio", txtRedsysComercio.Text.Trim());
            LocalSettings.Set("REDSYS", "Terminal", (int)numRedsysTerminal.Value);
            LocalSettings.Set("REDSYS", "ClaveFirma", txtRedsysClaveFirma.Text.Trim());
            LocalSettings.Set("REDSYS", "ConfPuerto", txtRedsysConfPuerto.Text.Trim());
            LocalSettings.Set("REDSYS", "Version", txtRedsysVersion.Text.Trim());

            // Group5: SecondScreen
            LocalSettings.Set("SECOND_SCREEN", "Enabled", chkSecondScreenEnabled.Checked ? "1" : "0");
            LocalSettings.Set("SECOND_SCREEN", "ITEM_WIDTH", (int)numItemWidth.Value);
            LocalSettings.Set("SECOND_SCREEN", "SCAN_FILE", txtScanFile.Text.Trim());
            LocalSettings.Set("SECOND_SCREEN", "PIC_TIMER", (int)numPicTimer.Value);
            LocalSettings.Set("CUSTOMER_DISPLAY", "Enabled", chkCustomerDisplayEnabled != null && chkCustomerDisplayEnabled.Checked ? "1" : "0");
            LocalSettings.Set("CUSTOMER_DISPLAY", "COM", numCustomerDisplayCom == null ? 0 : (int)numCustomerDisplayCom.Value);

            // Touch controls exist only in touch mode, so otherwise the TactilConfig section is
            // left untouched.
            if (_isTactilMode)
            {
                LocalSettings.Set("TactilConfig", "CartShowBarcode", chkTactilCartShowBarcode != null && chkTactilCartShowBarcode.Checked ? "1" : "0");
                LocalSettings.Set("TactilConfig", "CartShowUnitPrice", chkTactilCartShowUnitPrice != null && chkTactilCartShowUnitPrice.Checked ? "1" : "0");
                LocalSettings.Set("TactilConfig", "CartShowDiscount", chkTactilCartShowDiscount != null && chkTactilCartShowDiscount.Checked ? "1" : "0");
                LocalSettings.Set("TactilConfig", "CartShowIva", chkTactilCartShowIva != null && chkTactilCartShowIva.Checked ? "1" : "0");
                LocalSettings.Set("TactilConfig", "ShowInputProduct", chkTactilShowInputProduct != null && chkTactilShowInputProduct.Checked ? "1" : "0");
                LocalSettings.Set("TactilConfig", "CategoryProductCount", numTactilCategoryProductCount == null ? 60 : (int)numTactilCategoryProductCount.Value);
                // SelectedItem is one of "1" to "4" and is converted back to a number; with no
                // selection "3" is used.
                LocalSettings.Set("TactilConfig", "ProductCardsPerRow", cbTactilCardsPerRow == null ? 3 : Convert.ToInt32(cbTactilCardsPerRow.SelectedItem ?? "3"));
            }

            // Runs after all writes, so the settings are already stored whichever button the user
            // presses.
            ShowSaveRestartDialog();
        }

        /// <summary>
        /// A small modal built in code: the restart button returns Yes and the OK button returns
        /// No.
        /// </summary>
        private void ShowSaveRestartDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = Lang.TMulti("common.success", "成功");
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = Color.White;
                dlg.ClientSize = new Size(360, 150);
                dlg.Font = FLabel;

                var lbl = new Label
                {
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = Lang.TMulti("local.saved_restart_tip", "保存已成功，重启软件生效"),
                    ForeColor = CText,
                    Font = FLabel,
                    Bounds = new Rectangle(20, 25, 320, 40)
                };
                dlg.Controls.Add(lbl);

                var btnRestart = new Button
                {
                    Text = Lang.TMulti("local.restart_software", "重启软件"),
                    Size = new Size(110, 34),
                    Location = new Point(55, 90),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = CPrimary,
                    ForeColor = Color.White,
                    DialogResult = DialogResult.Yes
                };
                btnRestart.FlatAppearance.BorderSize = 0;
                dlg.Controls.Add(btnRestart);

                var btnCancel = new Button
                {
                    Text = Lang.TMulti("common.ok", "确定"),
                    Size = new Size(110, 34),
                    Location = new Point(195, 90),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = CText,
                    DialogResult = DialogResult.No
                };
                btnCancel.FlatAppearance.BorderColor = CSeparator;
                btnCancel.FlatAppearance.BorderSize = 1;
                dlg.Controls.Add(btnCancel);

                // Both Enter and Esc map to the OK button, so only an explicit click on restart
                // restarts the program.
                dlg.AcceptButton = btnCancel;
                dlg.CancelButton = btnCancel;

                var r = dlg.ShowDialog(this);
                if (r == DialogResult.Yes)
                {
                    try
                    {
                        // Application.Restart starts a new instance, then Exit(0) ends this
                        // process at once. If either throws, the executable is launched directly
                        // and the application exits normally.
                        Application.Restart();
                        Environment.Exit(0);
                    }
                    catch
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(Application.ExecutablePath);
                        }
                        catch
                        {
                        }
                        Application.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// null is treated as "". A value already in Items is selected. An unknown non-blank value
        /// is appended and selected, so it survives a later save. A blank unknown value leaves the
        /// selection unchanged.
        /// </summary>
        private void SelectCombo(ComboBox cb, string value)
        {
            if (cb == null) return;
            value = value ?? "";
            if (cb.Items.Contains(value))
            {
                cb.SelectedItem = value;
                return;
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                cb.Items.Add(value);
                cb.SelectedItem = value;
            }
        }

        /// <summary>
        /// Inclusive bounds, so Clamp(70000, 1, 65535) returns 65535 and Clamp(0, 1, 99) returns 1.
        /// Assumes min &lt;= max.
        /// </summary>
        private static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static bool IsValidIp(string ip)
        {
            if (!Regex.IsMatch(ip, @"^(\d{1,3}\.){3}\d{1,3}$")) return false;
            var parts = ip.Split('.');
            if (parts.Length == 4)
                return parts.All(s => int.TryParse(s, out int n) && n >= 0 && n <= 255);
            return false;
        }

        /// <summary>
        /// Shows "-" for a missing date, refreshes the machine code and, only when one is stored,
        /// the license code. Any exception is ignored, so a failed license read cannot break Load
        /// or registration.
        /// </summary>
        private void UpdateLicenseInfoUI()
        {
            try
            {
                var info = LicenseState.GetInfo();
                string reg = (info != null && !string.IsNullOrWhiteSpace(info.RegisterDate)) ? info.RegisterDate.Trim() : "-";
                string exp = (info != null && !string.IsNullOrWhiteSpace(info.ExpireDate)) ? info.ExpireDate.Trim() : "-";
                if (lblRegExp != null) lblRegExp.Text = string.Format(Lang.TMulti("local.reg.regexp_fmt", "注册日期：{0}    到期日期：{1}"), reg, exp);

                // Ensure UI is aligned with stored data even after external license change
                if (txtMachineCode != null)
                    txtMachineCode.Text = LicenseState.GetDeviceUuid();
                // A blank stored code leaves whatever the user typed in place.
                if (txtLicenseCode != null && info != null && !string.IsNullOrWhiteSpace(info.Code))
                    txtLicenseCode.Text = info.Code;
            }
            catch
            {
            }
        }

        // Clear saved license and lock UI when validation fails
        private void InvalidateLicenseAndLock(string reason)
        {
            // Each step is guarded separately, so a failure while clearing still lets the lock be
            // applied.
            try { LicenseState.ClearLicense(); } catch { }
            try { ApplyLicenseLock(); } catch { }
        }
    }
}
