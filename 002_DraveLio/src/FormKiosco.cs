/*
 * Runs a full-screen, always-on-top self-checkout window that moves between three stacked panels:
 * a start image, a checkout screen and a thank-you screen. On checkout, each Enter in the scan box
 * looks the code up in the articulo table, first as a 13-digit food barcode that starts with 2 and
 * then as a plain code. The result is added to the cart grid or raises the quantity of a matching
 * row. Every cart change recomputes the line net and the form's total, net subtotal and tax
 * fields. The payment buttons hand these, with the grid itself, to a PosCheckout.DoCheckout method
 * found by reflection, and focus is pulled back to the scan box after most events so scanner
 * keystrokes go there.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// The three panels share one dock-fill area; ShowStartScreen, EnterCheckoutScreen and
    /// ShowFinishScreen each set all three Visible flags so exactly one of them shows.
    /// </summary>
    public class FormKiosco : Form
    {
        /// <summary>
        /// Read once in the constructor and reused for every product lookup, the food-barcode mode
        /// query, the manager window and the checkout call.
        /// </summary>
        private readonly string _connStr;
        private readonly int _userId;
        private readonly string _fullName;
        private readonly string _role;
        /// <summary>
        /// Holds at most one maintenance window; it is cleared when that window closes, so the next
        /// F1 creates a new one.
        /// </summary>
        private FormManager _fmManager;

        private Panel pnlStart;
        private PictureBox picStart;
        private Panel pnlCheckout;
        private Label lblTitle;
        private Label lblTip;
        private TextBox txtScan;
        private DataGridView dgvCart;
        private Label lblCount;
        private Label lblTotal;
        private Button btnPayCard;
        private Button btnPayCash;
        private Button btnCancel;
        private Panel pnlFinish;
        private Label lblFinishTitle;
        private Label lblFinishSub;
        private System.Windows.Forms.Timer _finishTimer;

        /// <summary>
        /// Seconds left on the thank-you screen; reset to 5 by both ShowFinishScreen and
        /// ShowStartScreen.
        /// </summary>
        private int _finishCountdown = 5;
        /// <summary>
        /// _total, _taxTotal and _subtotalNet are written only by RecalcSummary and ClearCart, and
        /// they are the amounts passed to DoCheckout.
        /// </summary>
        private decimal _total;
        private decimal _taxTotal;
        private decimal _subtotalNet;
        /// <summary>
        /// Set while KeepScanFocus is moving focus, so any focus event it raises that calls back
        /// into KeepScanFocus returns at once instead of nesting.
        /// </summary>
        private bool _internalFocusChanging;

        /// <summary>
        /// When no connection string is available, the form shows an error, calls Close and returns
        /// before any controls exist, so the UI fields stay null.
        /// </summary>
        public FormKiosco(int userId, string fullName, string role)
        {
            _userId = userId;
            _fullName = fullName;
            _role = role;
            _connStr = DbConfig.GetConnectionString();

            if (string.IsNullOrWhiteSpace(_connStr))
            {
                MessageBox.Show("数据库连接失败，请检查配置。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Order matters: InitializeUi creates the controls that BindEvents subscribes to, and
            // ShowStartScreen needs the panels, timer and labels.
            InitializeForm();
            InitializeUi();
            BindEvents();

            ShowStartScreen();
        }

        /// <summary>
        /// Reads the signed-in user from CurrentUser, using the login name when the full name is
        /// blank and the role "User" when the role is blank.
        /// </summary>
        public FormKiosco()
            : this(
                CurrentUser.UserID,
                string.IsNullOrWhiteSpace(CurrentUser.FullName) ? CurrentUser.LoginName : CurrentUser.FullName,
                string.IsNullOrWhiteSpace(CurrentUser.Role) ? "User" : CurrentUser.Role
            )
        {
        }

        /// <summary>
        /// Sets a borderless, top-most window with no control box or taskbar entry; MinimumSize
        /// sets a portrait 768 by 1366 floor, and the real bounds come later from
        /// ApplyFullScreenBounds.
        /// </summary>
        private void InitializeForm()
        {
            Text = "OBSAREN KIOSCO";
            BackColor = Color.White;
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;

            MinimumSize = new Size(768, 1366);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            TopMost = true;
            WindowState = FormWindowState.Normal;

            // If the logo resource cannot be turned into an icon, the exception is swallowed and
            // the default icon stays.
            try
            {
                Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the three dock-fill panels in turn; each is added to the form, and only their
        /// Visible flags decide which one shows.
        /// </summary>
        private void InitializeUi()
        {
            pnlStart = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };

            picStart = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom
            };

            pnlStart.Controls.Add(picStart);
            Controls.Add(pnlStart);

            pnlCheckout = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 246, 248),
                Visible = false
            };
            Controls.Add(pnlCheckout);

            // The checkout layout is a single column of four rows: a 90 px header, a 90 px scan
            // box, the cart grid taking all remaining height, and a 150 px footer.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(20),
                BackColor = Color.FromArgb(245, 246, 248)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
            pnlCheckout.Controls.Add(root);

            var headerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(18, 10, 18, 10)
            };

            lblTitle = new Label
            {
                Text = "客户自助结账",
                Dock = DockStyle.Top,
                Height = 34,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 28, 30)
            };

            lblTip = new Label
            {
                Text = "请直接扫码商品条码",
                Dock = DockStyle.Bottom,
                Height = 26,
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = Color.FromArgb(90, 90, 95)
            };

            headerPanel.Controls.Add(lblTip);
            headerPanel.Controls.Add(lblTitle);
            root.Controls.Add(headerPanel, 0, 0);

            var scanPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(18, 18, 18, 18)
            };

            // With shortcuts disabled, the context menu and clipboard key combinations do nothing
            // here, so input arrives by typing or scanning.
            txtScan = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 26F, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 32),
                ShortcutsEnabled = false
            };
            scanPanel.Controls.Add(txtScan);
            root.Controls.Add(scanPanel, 0, 1);

            // Read-only with single full-row selection; rows are added only by code.
            dgvCart = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 48,
                RowTemplate = { Height = 46 },
                Font = new Font("Segoe UI", 12F, FontStyle.Bold)
            };

            dgvCart.EnableHeadersVisualStyles = false;
            dgvCart.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            dgvCart.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            dgvCart.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);

            // The column order here must match the order of the object array in
            // AddOrIncreaseCartRow; everywhere else the columns are looked up by Name.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductID", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "条码", FillWeight = 22 });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "商品", FillWeight = 42 });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "数量", FillWeight = 12, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.###" } });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "单价", FillWeight = 12, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.00" } });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Discount", HeaderText = "折扣%", FillWeight = 10, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.##" } });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tax", HeaderText = "IVA%", FillWeight = 10, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.##" } });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "小计", FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.00" } });

            // Hidden columns hold extra per-line values that travel with the grid into DoCheckout;
            // RecalcRow rewrites Price1, Price2, ReqRate and LineaReq on every recalculation.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price1", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price2", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "NoDiscount", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExtrasLoaded", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReqRate", Visible = false });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "LineaReq", Visible = false });

            root.Controls.Add(dgvCart, 0, 2);

            var footerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.White,
                Padding = new Padding(18)
            };
            footerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            footerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            footerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            footerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            root.Controls.Add(footerPanel, 0, 3);

            lblCount = new Label
            {
                Text = "商品数量：0",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            lblTotal = new Label
            {
                Text = "应付：0.00",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 24F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 20, 60),
                TextAlign = ContentAlignment.MiddleRight
            };

            // RightToLeft flow puts the first-added card button at the far right, then cash, then
            // cancel on the left.
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            btnPayCard = new Button
            {
                Text = "刷卡支付",
                Width = 200,
                Height = 56,
                BackColor = Color.FromArgb(0, 122, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnPayCard.FlatAppearance.BorderSize = 0;

            btnPayCash = new Button
            {
                Text = "现金支付",
                Width = 200,
                Height = 56,
                BackColor = Color.FromArgb(52, 199, 89),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnPayCash.FlatAppearance.BorderSize = 0;

            btnCancel = new Button
            {
                Text = "取消并返回",
                Width = 200,
                Height = 56,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(255, 59, 48),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(229, 229, 234);

            buttonsPanel.Controls.Add(btnPayCard);
            buttonsPanel.Controls.Add(btnPayCash);
            buttonsPanel.Controls.Add(btnCancel);

            footerPanel.Controls.Add(lblCount, 0, 0);
            footerPanel.Controls.Add(lblTotal, 1, 0);
            // The button row spans both footer columns, under the count and total labels.
            footerPanel.SetColumnSpan(buttonsPanel, 2);
            footerPanel.Controls.Add(buttonsPanel, 0, 1);

            pnlFinish = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };
            Controls.Add(pnlFinish);

            lblFinishTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 220,
                TextAlign = ContentAlignment.BottomCenter,
                Font = new Font("Segoe UI", 34F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 122, 255),
                Text = "谢谢惠顾"
            };

            lblFinishSub = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI", 20F, FontStyle.Regular),
                ForeColor = Color.FromArgb(90, 90, 95),
                Text = "5 秒后返回开始页面"
            };

            // The Fill label is added before the Top label so the title claims its 220 px strip
            // first and the subtitle fills what remains below it.
            pnlFinish.Controls.Add(lblFinishSub);
            pnlFinish.Controls.Add(lblFinishTitle);

            // One-second ticks drive the countdown; only ShowFinishScreen starts the timer.
            _finishTimer = new System.Windows.Forms.Timer
            {
                Interval = 1000
            };
        }

        /// <summary>
        /// Wires every handler once; most of them end in KeepScanFocus, so clicks, window
        /// activation and resizes all hand focus back to the scan box.
        /// </summary>
        private void BindEvents()
        {
            // The start image loads on Load; the bounds are reapplied on Load, Shown, Activated
            // and Resize so the window keeps covering its current screen.
            Load += (s, e) =>
            {
                LoadStartImage();
                ApplyFullScreenBounds();
            };

            Shown += (s, e) =>
            {
                ApplyFullScreenBounds();
                KeepScanFocus();
            };

            // A tap on the start screen opens checkout; both the panel and the picture that covers
            // it are hooked, because the picture receives the clicks.
            pnlStart.Click += (s, e) => EnterCheckoutScreen();
            picStart.Click += (s, e) => EnterCheckoutScreen();

            txtScan.KeyDown += TxtScan_KeyDown;
            txtScan.Leave += (s, e) => KeepScanFocus();
            // These refocus calls are queued with BeginInvoke so they run after the control has
            // finished its own mouse or selection handling, which would otherwise leave focus on
            // the grid.
            txtScan.MouseDown += (s, e) => BeginInvoke((Action)KeepScanFocus);
            dgvCart.MouseDown += (s, e) => BeginInvoke((Action)KeepScanFocus);
            dgvCart.SelectionChanged += (s, e) => BeginInvoke((Action)KeepScanFocus);

            Click += (s, e) => KeepScanFocus();
            MouseDown += (s, e) => KeepScanFocus();
            Activated += (s, e) =>
            {
                ApplyFullScreenBounds();
                KeepScanFocus();
            };
            Resize += (s, e) =>
            {
                ApplyFullScreenBounds();
                KeepScanFocus();
            };

            // Cancel goes back to the start screen, which also empties the cart.
            btnCancel.Click += (s, e) => ShowStartScreen();
            btnPayCard.Click += (s, e) => PayByCard();
            btnPayCash.Click += (s, e) => PayByCash();

            _finishTimer.Tick += FinishTimer_Tick;
        }

        /// <summary>
        /// Uses the bounds of the screen that holds most of the form; any failure leaves the
        /// current bounds unchanged.
        /// </summary>
        private void ApplyFullScreenBounds()
        {
            try
            {
                Rectangle screen = Screen.FromControl(this).Bounds;
                Bounds = screen;
                Location = screen.Location;
                Size = screen.Size;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads img/kiosco/entra.jpg from beside the executable if it exists; a missing or
        /// unreadable file leaves the start screen black.
        /// </summary>
        private void LoadStartImage()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "kiosco", "entra.jpg");
                if (File.Exists(path))
                {
                    picStart.Image = Image.FromFile(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs before the focused control sees the key, so these shortcuts work while the scan box
        /// has focus. F1 and Ctrl+F4 work on any screen, Escape, F12 and F11 only while checkout is
        /// visible, and returning true stops the key here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                OpenManager();
                return true;
            }

            // Ctrl+F4 ends the application; if Application.Exit throws, only this form is closed.
            if (keyData == (Keys.F4 | Keys.Control))
            {
                try
                {
                    Application.Exit();
                }
                catch
                {
                    Close();
                }
                return true;
            }

            // The null check covers the case where the constructor returned before the panels were
            // created.
            if (pnlCheckout != null && pnlCheckout.Visible)
            {
                if (keyData == Keys.Escape)
                {
                    ShowStartScreen();
                    return true;
                }

                if (keyData == Keys.F12)
                {
                    PayByCard();
                    return true;
                }

                if (keyData == Keys.F11)
                {
                    PayByCash();
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void FormKiosco_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F1)
            {
                e.Handled = true;
                OpenManager();
                return;
            }

            if (pnlCheckout.Visible)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    ShowStartScreen();
                    return;
                }

                if (e.KeyCode == Keys.F12)
                {
                    e.Handled = true;
                    PayByCard();
                    return;
                }
            }
        }

        /// <summary>
        /// Requires CurrentUser.Perm_Maintenance. An existing, undisposed manager window is
        /// restored, maximized and brought to the front; otherwise a new one is created with this
        /// form as owner, shown in the taskbar and not top-most so it can sit above the kiosk.
        /// </summary>
        private void OpenManager()
        {
            if (!CurrentUser.Perm_Maintenance)
            {
                MessageBox.Show("没有维护权限。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                KeepScanFocus();
                return;
            }

            if (_fmManager != null && !_fmManager.IsDisposed)
            {
                try
                {
                    if (_fmManager.WindowState == FormWindowState.Minimized)
                    {
                        _fmManager.WindowState = FormWindowState.Normal;
                    }

                    _fmManager.WindowState = FormWindowState.Maximized;
                    _fmManager.Show();
                    _fmManager.BringToFront();
                    _fmManager.Activate();
                }
                catch
                {
                }

                return;
            }

            _fmManager = new FormManager(_connStr, _userId, _fullName, _role);
            _fmManager.ShowInTaskbar = true;
            _fmManager.TopMost = false;
            _fmManager.StartPosition = FormStartPosition.CenterScreen;
            // On close the instance is disposed and the field cleared, so the next F1 builds a
            // fresh window, and focus returns to the scan box.
            _fmManager.FormClosed += (s, e) =>
            {
                try
                {
                    _fmManager.Dispose();
                }
                catch
                {
                }
                _fmManager = null;
                KeepScanFocus();
            };
            _fmManager.Show(this);
        }

        /// <summary>
        /// Stops and resets the countdown and clears the cart, so cancel, Escape and the end of the
        /// thank-you countdown all leave an empty cart.
        /// </summary>
        private void ShowStartScreen()
        {
            _finishTimer.Stop();
            _finishCountdown = 5;

            pnlStart.Visible = true;
            pnlCheckout.Visible = false;
            pnlFinish.Visible = false;

            ClearCart();
        }

        private void EnterCheckoutScreen()
        {
            pnlStart.Visible = false;
            pnlFinish.Visible = false;
            pnlCheckout.Visible = true;

            KeepScanFocus();
        }

        /// <summary>
        /// Called only after a successful payment; the label starts at 5 and the timer counts down
        /// from there.
        /// </summary>
        private void ShowFinishScreen()
        {
            pnlStart.Visible = false;
            pnlCheckout.Visible = false;
            pnlFinish.Visible = true;

            _finishCountdown = 5;
            lblFinishSub.Text = _finishCountdown + " 秒后返回开始页面";
            _finishTimer.Start();
        }

        /// <summary>
        /// Starting at 5, the ticks show 4, 3, 2 and 1; the fifth tick reaches 0, stops the timer
        /// and returns to the start screen, about five seconds in all.
        /// </summary>
        private void FinishTimer_Tick(object sender, EventArgs e)
        {
            _finishCountdown--;
            if (_finishCountdown <= 0)
            {
                _finishTimer.Stop();
                ShowStartScreen();
                return;
            }

            lblFinishSub.Text = _finishCountdown + " 秒后返回开始页面";
        }

        /// <summary>
        /// Does nothing unless the checkout panel is visible, so the start and finish screens never
        /// pull focus to the hidden box. The caret is moved to the end of any partial text already
        /// in the box.
        /// </summary>
        private void KeepScanFocus()
        {
            if (!pnlCheckout.Visible)
            {
                return;
            }

            if (_internalFocusChanging)
            {
                return;
            }

            try
            {
                _internalFocusChanging = true;

                if (!txtScan.Focused)
                {
                    txtScan.Focus();
                    txtScan.SelectionStart = txtScan.TextLength;
                }
            }
            catch
            {
            }
            finally
            {
                _internalFocusChanging = false;
            }
        }

        /// <summary>
        /// Only Enter acts. The key press is suppressed so it does not reach the text box, and the
        /// text is cleared before the lookup so the next scan starts empty even if this one fails.
        /// </summary>
        private void TxtScan_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;

            string barcode = (txtScan.Text ?? "").Trim();
            txtScan.Clear();

            // A blank scan, such as a lone Enter, only refocuses.
            if (string.IsNullOrWhiteSpace(barcode))
            {
                KeepScanFocus();
                return;
            }

            AddProductByBarcode(barcode);
            KeepScanFocus();
        }

        /// <summary>
        /// Tries the food-barcode path first; only when that returns false is the scanned text
        /// looked up directly. Errors from either path, database failures included, are shown in
        /// one message box.
        /// </summary>
        private void AddProductByBarcode(string barcode)
        {
            try
            {
                if (TryAddFoodBarcodeToCart(barcode)) return;
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // A code matches on BarCode, on UserCode, or as one whole entry of the
                    // semicolon-separated MultiCode list. Wrapping both list and code in
                    // semicolons stops partial matches: code 12 matches ;5;12;9; but not ;123;.
                    string sqlExact =
                        "SELECT TOP 1 ProductID, BarCode, ProductName, UnitPrice, Tax " +
                        "FROM articulo " +
                        "WHERE BarCode=@c OR UserCode=@c " +
                        "   OR (MultiCode IS NOT NULL AND (';' + MultiCode + ';') LIKE '%;' + @c + ';%')";
                    using (SqlCommand cmd = new SqlCommand(sqlExact, conn))
                    {
                        cmd.Parameters.AddWithValue("@c", barcode);
                        using (SqlDataReader rd = cmd.ExecuteReader())
                        {
                            if (!rd.Read())
                            {
                                MessageBox.Show("商品不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }

                            // NULL columns fall back to 0, the scanned text or an empty name, so a
                            // found product is always added.
                            int productId = rd["ProductID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ProductID"]);
                            string itemBarcode = rd["BarCode"] == DBNull.Value ? barcode : Convert.ToString(rd["BarCode"]);
                            string name = rd["ProductName"] == DBNull.Value ? "" : Convert.ToString(rd["ProductName"]);
                            decimal unitPrice = rd["UnitPrice"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["UnitPrice"]);
                            decimal tax = rd["Tax"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Tax"]);

                            AddOrIncreaseCartRow(productId, itemBarcode, name, unitPrice, tax, 1m);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("扫码失败：\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A scan merges into an existing row only when product id, barcode (ignoring case) and
        /// unit price all match. Scanning the same item twice gives one row with quantity 2, while
        /// the same product at a different price gets its own row.
        /// </summary>
        private void AddOrIncreaseCartRow(int productId, string barcode, string name, decimal price, decimal tax, decimal qty)
        {
            foreach (DataGridViewRow row in dgvCart.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                int existingId = ToInt(row.Cells["ProductID"].Value);
                string existingBarcode = Convert.ToString(row.Cells["Barcode"].Value);
                decimal existingPrice = ToDecimal(row.Cells["Price"].Value);

                if (existingId == productId &&
                    string.Equals(existingBarcode, barcode, StringComparison.OrdinalIgnoreCase) &&
                    existingPrice == price)
                {
                    row.Cells["Qty"].Value = ToDecimal(row.Cells["Qty"].Value) + qty;
                    RecalcRow(row);
                    RecalcSummary();
                    return;
                }
            }

            // Values follow the column order: discount starts at 0, NoDiscount at 0, ExtrasLoaded
            // at 1, ReqRate and LineaReq at 0, and Price1 and Price2 copy the unit price.
            int idx = dgvCart.Rows.Add(new object[]
            {
                productId,
                barcode,
                name,
                qty,
                price,
                0m,
                tax,
                price * qty,
                price,
                price,
                0,
                1,
                0m,
                0m
            });

            RecalcRow(dgvCart.Rows[idx]);
            RecalcSummary();
        }

        /// <summary>
        /// Computes the line net from quantity, price and discount percent, rounding each step to
        /// cents with midpoints away from zero. For qty 3 at 1.995, gross 5.985 rounds to 5.99, a
        /// 10% discount of 0.599 rounds to 0.60, and Total becomes 5.39. Tax is read but not
        /// applied here.
        /// </summary>
        private void RecalcRow(DataGridViewRow row)
        {
            decimal qty = ToDecimal(row.Cells["Qty"].Value);
            decimal price = ToDecimal(row.Cells["Price"].Value);
            decimal disc = ToDecimal(row.Cells["Discount"].Value);
            decimal tax = ToDecimal(row.Cells["Tax"].Value);

            // A NoDiscount flag of 1 forces the discount to zero and writes that back to the cell.
            if (ToInt(row.Cells["NoDiscount"].Value) == 1)
            {
                disc = 0m;
                row.Cells["Discount"].Value = "0.00";
            }

            decimal gross = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
            decimal discAmt = Math.Round(gross * disc / 100m, 2, MidpointRounding.AwayFromZero);
            decimal net = Math.Round(gross - discAmt, 2, MidpointRounding.AwayFromZero);

            // Cells are written as formatted strings, which is why ToDecimal and ToInt parse
            // through Convert.ToString.
            row.Cells["Price1"].Value = price.ToString("0.00");
            row.Cells["Price2"].Value = price.ToString("0.00");
            row.Cells["ReqRate"].Value = "0.00";
            row.Cells["LineaReq"].Value = "0.00";
            row.Cells["Total"].Value = net.ToString("0.00");
        }

        /// <summary>
        /// Rebuilds the totals from the cells rather than from the Total column, using the same
        /// rounding steps as RecalcRow, so each line adds the same net its Total cell shows.
        /// </summary>
        private void RecalcSummary()
        {
            decimal total = 0m;
            decimal taxTotal = 0m;
            decimal subNet = 0m;
            int count = 0;

            foreach (DataGridViewRow row in dgvCart.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                decimal qty = ToDecimal(row.Cells["Qty"].Value);
                decimal price = ToDecimal(row.Cells["Price"].Value);
                decimal tax = ToDecimal(row.Cells["Tax"].Value);
                decimal disc = ToDecimal(row.Cells["Discount"].Value);

                decimal gross = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
                decimal discAmt = Math.Round(gross * disc / 100m, 2, MidpointRounding.AwayFromZero);
                decimal net = Math.Round(gross - discAmt, 2, MidpointRounding.AwayFromZero);

                total += net;
                // The item count adds the whole part of each quantity's size: 1.5 kg counts as 1
                // and 0.4 kg as 0.
                count += (int)Math.Abs(Math.Truncate(qty));

                // Each net is treated as tax-included and split into base and tax, kept to 6
                // decimals until the final rounding. A net of 12.10 at 21% gives base 12.10 / 1.21
                // = 10.000000 and tax 2.10; a rate of zero or less puts the whole net in the base.
                decimal baseNoTax = tax > 0m
                    ? Math.Round(net / (1m + (tax / 100m)), 6, MidpointRounding.AwayFromZero)
                    : net;

                subNet += baseNoTax;
                taxTotal += net - baseNoTax;
            }

            // Only the three sums are rounded to cents, so small per-line remainders in base and
            // tax combine before rounding.
            _total = Math.Round(total, 2, MidpointRounding.AwayFromZero);
            _subtotalNet = Math.Round(subNet, 2, MidpointRounding.AwayFromZero);
            _taxTotal = Math.Round(taxTotal, 2, MidpointRounding.AwayFromZero);

            lblCount.Text = "商品数量：" + count;
            lblTotal.Text = "应付：" + _total.ToString("0.00");
        }

        /// <summary>
        /// Resets the grid, the three totals, the labels and the scan box to their empty state.
        /// </summary>
        private void ClearCart()
        {
            try
            {
                dgvCart.Rows.Clear();
            }
            catch
            {
            }

            _total = 0m;
            _taxTotal = 0m;
            _subtotalNet = 0m;

            lblCount.Text = "商品数量：0";
            lblTotal.Text = "应付：0.00";

            try
            {
                txtScan.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both payment paths share the same order: validate, force ticket printing, call checkout,
        /// and show the thank-you screen only when checkout reports success. On failure the cart
        /// stays and focus returns to the scan box.
        /// </summary>
        private void PayByCard()
        {
            if (!ValidateBeforePay())
            {
                return;
            }

            ForceTicketOnly();

            bool ok = CallExistingCheckout("刷卡", "CARD");
            if (!ok)
            {
                KeepScanFocus();
                return;
            }

            ShowFinishScreen();
        }

        /// <summary>
        /// Same flow as PayByCard, with the cash label and code.
        /// </summary>
        private void PayByCash()
        {
            if (!ValidateBeforePay())
            {
                return;
            }

            ForceTicketOnly();

            bool ok = CallExistingCheckout("现金", "CASH");
            if (!ok)
            {
                KeepScanFocus();
                return;
            }

            ShowFinishScreen();
        }

        /// <summary>
        /// Rejects an empty cart, and also one whose total is zero or less, such as a cart of
        /// zero-priced items.
        /// </summary>
        private bool ValidateBeforePay()
        {
            if (dgvCart.Rows.Count == 0 || _total <= 0m)
            {
                MessageBox.Show("请先扫码商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                KeepScanFocus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Before each payment, the local Checkout settings are set to print a ticket and not an A4
        /// page; if writing them fails, the error is ignored and payment still goes ahead.
        /// </summary>
        private void ForceTicketOnly()
        {
            try
            {
                LocalSettings.Set("Checkout", "PrintTicket", "1");
                LocalSettings.Set("Checkout", "PrintA4", "0");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds DraveLio.PosCheckout by name at run time and calls each public static DoCheckout
        /// that takes 11 parameters, passing this form, the connection string, the cart grid and
        /// the three totals. The operator name falls back to KIOSCO- plus the payment text when
        /// _fullName is blank, and the user id falls back to 888 when it is zero or less.
        /// </summary>
        private bool CallExistingCheckout(string payText, string payCode)
        {
            try
            {
                // Type.GetType with a namespace-qualified name searches only the calling assembly
                // and mscorlib, so the type has to live in this assembly.
                Type t = Type.GetType("DraveLio.PosCheckout");
                if (t == null)
                {
                    MessageBox.Show("未找到 PosCheckout，当前文件已完成界面部分，但现有工程缺少销售结账入口。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var methods = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .Where(m => m.Name == "DoCheckout")
                    .ToArray();

                foreach (var m in methods)
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 11)
                    {
                        object result = m.Invoke(null, new object[]
                        {
                            this,
                            _connStr,
                            dgvCart,
                            _subtotalNet,
                            _taxTotal,
                            _total,
                            string.IsNullOrWhiteSpace(_fullName) ? "KIOSCO-" + payText : _fullName,
                            (_userId <= 0 ? 888 : _userId),
                            0m,
                            0m,
                            0
                        });

                        // Only a boxed true counts as success. A false or non-bool result falls
                        // through to the next 11-parameter overload, and then returns false
                        // below. The cart is cleared only on success, so a failed
                        // payment keeps the scanned items.
                        if (result is bool && (bool)result)
                        {
                            ClearCart();
                            return true;
                        }
                    }
                }

                // A matched overload that returned false was cancelled or failed; it showed its own message.
                if (methods.Any(m => m.GetParameters().Length == 11)) return false;
                // Reached only when no DoCheckout overload takes 11 parameters.
                MessageBox.Show("已找到 PosCheckout，但未匹配到当前工程的 DoCheckout 签名。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // An exception thrown inside DoCheckout arrives wrapped by Invoke; its inner
                // message is shown instead of the wrapper's, and no further overloads are tried.
                MessageBox.Show("结账失败：\n" + (tie.InnerException != null ? tie.InnerException.Message : tie.Message), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                // Other failures land here, such as arguments whose types do not match the
                // overload's parameters.
                MessageBox.Show("结账失败：\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Food barcodes are exactly 13 digits starting with 2; anything else goes straight to the
        /// normal lookup.
        /// </summary>
        private bool IsFoodBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return false;
            if (barcode.Length != 13) return false;
            if (!barcode.StartsWith("2")) return false;
            return barcode.All(char.IsDigit);
        }

        /// <summary>
        /// Splits a food barcode by position: after the leading 2 come six characters of product
        /// code, then five of value, and the last character is not read. The value is offered both
        /// as kilograms (divided by 1000) and as money (divided by 100): 2000123015008 gives code
        /// 000123, value 1500, weight 1.500 and amount 15.00.
        /// </summary>
        private bool TryParseFoodBarcode(string barcode, out string productCode6, out int rawValue5, out decimal weightKg, out decimal amount)
        {
            productCode6 = "";
            rawValue5 = 0;
            weightKg = 0m;
            amount = 0m;

            if (!IsFoodBarcode(barcode)) return false;

            productCode6 = barcode.Substring(1, 6);
            if (!int.TryParse(barcode.Substring(7, 5), out rawValue5)) return false;

            weightKg = Math.Round(rawValue5 / 1000m, 3, MidpointRounding.AwayFromZero);
            amount = Math.Round(rawValue5 / 100m, 2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// Reads FoodBarcodeMode from the first ShopInfo row by ShopID. It returns 1 only when that
        /// value parses as 1, and 0 for any other value, NULL, no row or a database error. It runs
        /// once per food scan.
        /// </summary>
        private int GetFoodBarcodeMode()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 FoodBarcodeMode FROM ShopInfo ORDER BY ShopID;", conn))
                    {
                        int mode;
                        return int.TryParse(Convert.ToString(cmd.ExecuteScalar()), out mode) && mode == 1 ? 1 : 0;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Looks up the six-character product code with the same matching as the plain lookup. If
        /// no product matches, it returns false so the caller retries with the whole scanned text.
        /// Database errors are not caught here and reach the caller's catch.
        /// </summary>
        private bool TryAddFoodBarcodeToCart(string barcode)
        {
            string productCode;
            int raw;
            decimal weight;
            decimal amount;

            if (!TryParseFoodBarcode(barcode, out productCode, out raw, out weight, out amount))
            {
                return false;
            }

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                string sql =
                    "SELECT TOP 1 ProductID, BarCode, ProductName, UnitPrice, Tax " +
                    "FROM articulo " +
                    "WHERE BarCode=@c OR UserCode=@c " +
                    "   OR (MultiCode IS NOT NULL AND (';' + MultiCode + ';') LIKE '%;' + @c + ';%')";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@c", productCode);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (!rd.Read()) return false;

                        int productId = rd["ProductID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ProductID"]);
                        string itemBarcode = rd["BarCode"] == DBNull.Value ? productCode : Convert.ToString(rd["BarCode"]);
                        string name = rd["ProductName"] == DBNull.Value ? "" : Convert.ToString(rd["ProductName"]);
                        decimal unitPrice = rd["UnitPrice"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["UnitPrice"]);
                        decimal tax = rd["Tax"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Tax"]);

                        // Mode 1 reads the embedded value as a price and derives the quantity from
                        // it; mode 0 reads it as a weight and charges the catalogue unit price.
                        int mode = GetFoodBarcodeMode();
                        decimal qty;
                        decimal price;

                        if (mode == 1)
                        {
                            // With an amount of 15.00 and a unit price of 6.00, qty is 2.500 and
                            // price is 15.00 / 2.5 = 6.00. A quantity that rounds to zero becomes
                            // 1, so the whole amount is charged as one unit, just as it is when
                            // there is no unit price.
                            if (unitPrice > 0m)
                            {
                                qty = Math.Round(amount / unitPrice, 3, MidpointRounding.AwayFromZero);
                                if (qty <= 0m) qty = 1m;
                                price = amount / qty;
                            }
                            else
                            {
                                qty = 1m;
                                price = amount;
                            }
                        }
                        else
                        {
                            // A value of 1500 gives 1.500 kg at the unit price; a zero weight
                            // becomes 0.001 so the line still has a quantity.
                            qty = weight <= 0m ? 0.001m : weight;
                            price = unitPrice;
                        }

                        AddOrIncreaseCartRow(productId, itemBarcode, name, price, tax, qty);
                        return true;
                    }
                }
            }
        }
        /// <summary>
        /// Returns 0 for null, DBNull or any value whose text does not parse under the current
        /// culture, so blank or unexpected cells count as zero in the totals.
        /// </summary>
        private static decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return 0m;
            }

            decimal n;
            if (!decimal.TryParse(Convert.ToString(v), out n))
            {
                return 0m;
            }

            return n;
        }

        /// <summary>
        /// Same fallback rule for whole numbers; text that is not an integer, such as 1.5, also
        /// gives 0.
        /// </summary>
        private static int ToInt(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return 0;
            }

            int n;
            if (!int.TryParse(Convert.ToString(v), out n))
            {
                return 0;
            }

            return n;
        }
    }
}
