/*
 * Builds the main keyboard sales form in code and keeps its totals and stock display current.
 * InitializeUI lays out a 78/22 two-column grid. The left column holds the cart grid above a
 * totals table and a product image host. The right column holds a logo, the barcode box, the
 * shortcut list, a second image host and the customer and F1 / attendance buttons. Each image host
 * carries a stock overlay label filled from a single-row SQL query on dbo.Inventario.
 * RequestRecalc restarts a Windows Forms timer so a burst of cart changes produces one
 * DoRecalcNow, while ForceRecalc cancels any pending tick and recalculates at once.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using static DraveLio.Helpers.AppDialog;

namespace DraveLio
{
    // UI: InitializeUI, responsive layout, stock overlay, recalc coalescing
    public partial class FormMainKeyboard : Form, IMessageFilter
    {
        /// <summary>
        /// Creates every control and layout of the form and wires their events; it must run before
        /// any code that reads dgvCart, txtBarcodeInput, the total labels or the image hosts, since
        /// those fields are assigned here.
        /// </summary>
        private void InitializeUI()
        {
            // The 1-pixel padding on a border-coloured grid leaves a thin border around the white
            // child panels.
            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = _borderColor,
                Padding = new Padding(1)
            };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78f));
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
            this.Controls.Add(rootLayout);

            // ====== Left panel ======
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(4)
            };
            rootLayout.Controls.Add(leftPanel, 0, 0);

            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = _whiteColor,
                Padding = new Padding(0, 0, 0, 0)
            };
            // The cart grid takes 80% of the left height and the totals area takes the remaining
            // 20%.
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 80f));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            leftPanel.Controls.Add(leftLayout);

            // DGV
            InitializeDataGridView();
            // InitializeDataGridView has to have created dgvCart by this point, because it is
            // docked and placed into the first row right after the call.
            dgvCart.Dock = DockStyle.Fill;
            leftLayout.Controls.Add(dgvCart, 0, 0);

            // Bottom summary panel
            var panelTotals = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(8, 6, 8, 0)
            };
            leftLayout.Controls.Add(panelTotals, 0, 1);

            // A one-pixel panel docked to the top draws the divider between the cart grid and the
            // totals.
            var vLine = new Panel
            {
                Height = 1,
                Dock = DockStyle.Top,
                BackColor = _borderColor
            };
            panelTotals.Controls.Add(vLine);

            // Bottom image host
            _bottomImageHost = new Panel
            {
                Size = new Size(250, 130),
                Anchor = AnchorStyles.Bottom,
                BackColor = Color.Transparent,
                Visible = true
            };

            picLastProductImage = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _bottomImageHost.Controls.Add(picLastProductImage);

            // The overlay label is added after the picture box and brought to front so it draws on
            // top of the image inside the same host.
            _lblStockOverlayBottom = CreateStockOverlayLabel();
            _bottomImageHost.Controls.Add(_lblStockOverlayBottom);
            _lblStockOverlayBottom.BringToFront();

            panelTotals.Controls.Add(_bottomImageHost);
            // The host is raised above the totals table, which fills the same panel, so the image
            // is not hidden behind it.
            _bottomImageHost.BringToFront();

            panelTotals.Resize += (s, e) =>
            {
                try
                {
                    // The host is centred horizontally and kept 30px above the bottom, but never
                    // higher than 8px from the top; for an 800x200 panel and a 250x130 host, Left
                    // = 275 and Top = max(8, 40) = 40, while a 150px-high panel gives Top = 8.
                    _bottomImageHost.Left = (panelTotals.ClientSize.Width - _bottomImageHost.Width) / 2;
                    _bottomImageHost.Top = Math.Max(8, panelTotals.ClientSize.Height - _bottomImageHost.Height - 30);
                    _bottomImageHost.BringToFront();
                    PositionStockOverlayLabel(_lblStockOverlayBottom, _bottomImageHost);
                }
                catch { }
            };

            // Totals table
            var totalsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(0, 6, 0, 2)
            };
            // The totals table is kept in a field so other code can reach it after construction.
            _totalsLayout = totalsLayout;

            totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75f));
            totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

            // The first four rows are fixed at 22px each and the grand total row at 35px; none of
            // them scales with the panel.
            totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35f));

            // Local factories for the caption and value cells; each call creates a new Font for
            // the label it returns.
            Func<string, Label> mkLeft = (text) => new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 9f),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };

            Func<string, Label> mkRight = (text) => new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };

            totalsLayout.Controls.Add(mkLeft(Lang.TMulti("kb_auto_006", "产品数量:")), 0, 0);
            lblProductCountValue = mkRight("0");
            totalsLayout.Controls.Add(lblProductCountValue, 1, 0);

            totalsLayout.Controls.Add(mkLeft(Lang.TMulti("kb_auto_007", "小计(含税):")), 0, 1);
            var lblSubtotalVal = mkRight("0.00");
            totalsLayout.Controls.Add(lblSubtotalVal, 1, 1);
            // lblSubtotal is a Label that is never added to any container; its Tag holds the
            // visible value label in column 1, and the same holder pattern is used for lblTax,
            // lblReq and lblTotal.
            lblSubtotal = new Label { Tag = lblSubtotalVal };

            totalsLayout.Controls.Add(mkLeft(Lang.TMulti("kb_auto_009", "税款:")), 0, 2);
            var lblTaxVal = mkRight("0.00");
            totalsLayout.Controls.Add(lblTaxVal, 1, 2);
            lblTax = new Label { Tag = lblTaxVal };

            // The REQ caption and value start hidden, and the row height is set to 0 below, so
            // this row takes no space until something changes both.
            _lblReqName = mkLeft("REQ:");
            _lblReqName.Visible = false;
            totalsLayout.Controls.Add(_lblReqName, 0, 3);
            var lblReqVal = mkRight("0.00");
            lblReqVal.Visible = false;
            totalsLayout.Controls.Add(lblReqVal, 1, 3);
            lblReq = new Label { Tag = lblReqVal };

            // Setting the height after the labels are added hides row 3; the total row then sits
            // directly under the tax row.
            totalsLayout.RowStyles[3].Height = 0;

            var lblTotalCaption = new Label
            {
                Text = Lang.TMulti("kb_auto_010", "应付(含税):"),
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _dangerColor,
                Dock = DockStyle.Fill
            };
            totalsLayout.Controls.Add(lblTotalCaption, 0, 4);

            // The 36pt value is larger than the 35px row it sits in, so large totals can be
            // clipped vertically.
            var lblTotalVal = new Label
            {
                Text = "0.00",
                Font = new Font("Segoe UI", 36f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _dangerColor,
                Dock = DockStyle.Fill
            };
            totalsLayout.Controls.Add(lblTotalVal, 1, 4);
            lblTotal = new Label { Tag = lblTotalVal };

            panelTotals.Controls.Add(totalsLayout);

            // ====== Right panel ======
            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(10)
            };
            rootLayout.Controls.Add(rightPanel, 1, 0);

            var rightLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = _whiteColor
            };
            // Right column rows are fixed at 90px for the logo, 40px for the barcode box and 120px
            // for the buttons, and the shortcut area takes whatever height remains.
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
            rightPanel.Controls.Add(rightLayout);

            // 1) Header
            var headerPanel = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor };
            rightLayout.Controls.Add(headerPanel, 0, 0);

            var picLogo = new PictureBox
            {
                Dock = DockStyle.Fill,
                Width = 180,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The logo resource is optional; if loading it throws, the header stays empty and
            // construction continues.
            try { picLogo.Image = DraveLio.Properties.Resources.LoginLogo; } catch { }

            FlowLayoutPanel winBtnPanel = new FlowLayoutPanel();
            winBtnPanel.Dock = DockStyle.Right;
            winBtnPanel.Width = 90;
            winBtnPanel.FlowDirection = FlowDirection.LeftToRight;
            winBtnPanel.WrapContents = false;
            winBtnPanel.BackColor = Color.Transparent;
            winBtnPanel.Padding = new Padding(0, 8, 0, 0);

            headerPanel.Controls.Add(picLogo);

            // 2) Barcode input
            var barcodePanel = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor };
            rightLayout.Controls.Add(barcodePanel, 0, 1);

            // The barcode box is borderless on a grey background and docked to the top of its 40px
            // row.
            txtBarcodeInput = new TextBox
            {
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Multiline = false,
                Height = 40,
                Dock = DockStyle.Top,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(220, 220, 220),
                ForeColor = _darkColor
            };

            // Key handling and text change handling for scanned or typed codes live in these three
            // handlers.
            txtBarcodeInput.KeyDown += TxtBarcodeInput_KeyDown;
            txtBarcodeInput.KeyPress += TxtBarcodeInput_KeyPress;
            txtBarcodeInput.TextChanged += TxtBarcodeInput_TextChanged;

            barcodePanel.Controls.Add(txtBarcodeInput);

            // 3) Hotkeys
            var hotkeyPanel = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor };
            rightLayout.Controls.Add(hotkeyPanel, 0, 2);

            // The shortcut list uses a fixed-width font so the key names and descriptions line up
            // in columns.
            var lblShortcuts = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(30),
                Text = Lang.TMulti("kb_auto_011",
                    "↑/↓     选择商品\r\n" +
                    "Delete  删除行\r\n" +
                    "+       数量 +1\r\n" +
                    "-       数量 -1\r\n" +
                    "HOME    修改名称\r\n" +
                    "PG↑     修改价格\r\n" +
                    "PAUSE   修改数量\r\n" +
                    "/       单品折扣\r\n" +
                    "Ctrl+/  批量折扣\r\n" +
                    "END     选择客户\r\n" +
                    "INS     查找产品\r\n" +
                    "PG↓     结账\r\n" +
                    "F1      控制面板\r\n" +
                    "F3      开钱箱\r\n" +
                    "F4      取消交易\r\n" +
                    "F5      挂单\r\n" +
                    "F6      取单\r\n" +
                    "F7      编辑商品\r\n" +
                    "F8      已结单\r\n" +
                    "F9      打印预算单\r\n" +
                    "F10     帮助\r\n" +
                    "F11     窗口最小化\r\n" +
                    "F12     重打上一单\r\n" +
                    "Ctrl+M  新建VALE\r\n" +
                    "Ctrl+F  打卡\r\n" +
                    "Ctrl+B  备忘录\r\n" +
                    "Esc     关闭")
            };
            hotkeyPanel.Controls.Add(lblShortcuts);

            // The right image host starts hidden; its visibility is left to other code, while this
            // file only sizes and places it.
            _rightImageHost = new Panel
            {
                Size = new Size(300, 220),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
                Visible = false
            };

            picLastProductImageRight = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _rightImageHost.Controls.Add(picLastProductImageRight);

            // The right host gets its own overlay label so both hosts can show the stock figure at
            // the same time.
            _lblStockOverlayRight = CreateStockOverlayLabel();
            _rightImageHost.Controls.Add(_lblStockOverlayRight);
            _lblStockOverlayRight.BringToFront();

            hotkeyPanel.Controls.Add(_rightImageHost);
            _rightImageHost.BringToFront();

            // The right image host is resized with the shortcut area instead of being docked, and
            // it sits at the bottom over the shortcut text.
            hotkeyPanel.Resize += (s, e) =>
            {
                try
                {
                    // The width is the panel width minus 24, capped at 355; below 240 it falls
                    // back to the panel width minus 12 with a floor of 180. For example 400 gives
                    // 355, 250 gives 226 and then 238, and 150 gives 180, which is wider than the
                    // panel.
                    int w = Math.Min(hotkeyPanel.ClientSize.Width - 24, 355);
                    if (w < 240) w = Math.Max(180, hotkeyPanel.ClientSize.Width - 12);

                    // The height follows the same pattern with a cap of 275 and a floor of 140;
                    // 500 gives 275, while 190 gives 174 and then max(140, 180) = 180.
                    int h = Math.Min(hotkeyPanel.ClientSize.Height - 16, 275);
                    if (h < 180) h = Math.Max(140, hotkeyPanel.ClientSize.Height - 10);

                    _rightImageHost.Size = new Size(w, h);
                    // Math.Max keeps the host at least 6px from the left and top edges; when the
                    // host is wider than the panel, as in the 150px case, it is pinned at 6
                    // instead of a negative offset.
                    _rightImageHost.Left = Math.Max(6, (hotkeyPanel.ClientSize.Width - _rightImageHost.Width) / 2);
                    _rightImageHost.Top = Math.Max(6, hotkeyPanel.ClientSize.Height - _rightImageHost.Height - 8);
                    _rightImageHost.BringToFront();
                    PositionStockOverlayLabel(_lblStockOverlayRight, _rightImageHost);
                }
                catch { }
            };

            // 4) Bottom buttons
            var bottomBtnPanel = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor };
            rightLayout.Controls.Add(bottomBtnPanel, 0, 3);

            var btnLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // Row 0 holds the customer button at 70px, row 1 is a 0px row for the customer meta
            // label, and row 2 takes the rest for the two small buttons.
            btnLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
            btnLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f)); // collapsed helper row
            btnLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            bottomBtnPanel.Controls.Add(btnLayout);

            // Select customer button
            btnCustomer = new Button
            {
                Text = Lang.TMulti("kb_auto_012", "选择客户(End)"),
                Font = new Font("Segoe UI", 9.6f, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 2),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                UseCompatibleTextRendering = true
            };
            btnCustomer.FlatAppearance.BorderSize = 0;
            btnCustomer.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnCustomer.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnCustomer.Click += (s, e) => SelectCustomer();
            btnLayout.Controls.Add(btnCustomer, 0, 0);

            // customer meta label (in the collapsed row)
            lblCustomerMeta = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
                ForeColor = Color.FromArgb(110, 110, 115),
                BackColor = Color.Transparent,
                Margin = new Padding(2, 0, 2, 0),
                Text = ""
            };
            btnLayout.Controls.Add(lblCustomerMeta, 0, 1);

            // small, secondary buttons side-by-side
            var smallRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 6, 0, 0)
            };
            smallRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            smallRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            Button btnManager = new Button
            {
                Text = Lang.TMulti("main_093", "维护(F1)"),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnManager.FlatAppearance.BorderSize = 0;
            btnManager.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnManager.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnManager.Click += BtnManager_Click;

            Button btnAttendance = new Button
            {
                Text = Lang.TMulti("desk.attendance", "打卡(Ctrl+F)"),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 0, 0, 0),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnAttendance.FlatAppearance.BorderSize = 0;
            btnAttendance.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnAttendance.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnAttendance.Click += (s, e) => OpenAttendance();

            smallRow.Controls.Add(btnManager, 0, 0);
            smallRow.Controls.Add(btnAttendance, 1, 0);

            btnLayout.Controls.Add(smallRow, 0, 2);

            // Events
            this.Load += (s, e) =>
            {
                try { ApplyResponsiveProductImageLayout(); } catch { }
                try
                {
                    txtBarcodeInput.Focus();
                    txtBarcodeInput.SelectAll();
                }
                catch { }
            };

            // Each time the form is activated, focus returns to the barcode box so scanner input
            // goes there.
            this.Activated += (s, e) =>
            {
                try { txtBarcodeInput.Focus(); } catch { }
            };

            // Resize and Shown also re-run ApplyResponsiveProductImageLayout, because the final
            // size is only known after the form is shown; all failures in these handlers are
            // swallowed.
            this.Resize += (s, e) =>
            {
                try { ApplyResponsiveProductImageLayout(); } catch { }
            };

            this.Shown += (s, e) =>
            {
                try { ApplyResponsiveProductImageLayout(); } catch { }
            };
        }

        // ==========================================================
        // Stock overlay helpers
        // ==========================================================
        private Label CreateStockOverlayLabel()
        {
            return new Label
            {
                AutoSize = false,
                Size = new Size(96, 26),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = Color.FromArgb(28, 28, 30),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                Text = "Stock: 0",
                Location = new Point(0, 0),
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Places the label 6px in from the host's bottom-right corner, clamped at 0; for a 250x130
        /// host and a 96x26 label that gives Left 148 and Top 98.
        /// </summary>
        private void PositionStockOverlayLabel(Label lbl, Control host)
        {
            // A null label or host, as can happen before InitializeUI has run, is a no-op.
            if (lbl == null || host == null) return;

            try
            {
                lbl.Left = Math.Max(0, host.ClientSize.Width - lbl.Width - 6);
                lbl.Top = Math.Max(0, host.ClientSize.Height - lbl.Height - 6);
                lbl.BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Shows the stock for a product on both image hosts, or hides both badges when productId
        /// is 0 or negative.
        /// </summary>
        private void UpdateProductStockOverlay(int productId)
        {
            try
            {
                // GetProductStock runs a database query synchronously on the calling thread, so
                // each call waits for the round trip before the labels update.
                string txt = (productId > 0) ? ("Stock: " + FormatStockValue(GetProductStock(productId))) : "";
                bool shouldShow = productId > 0;

                // Each label is checked on its own, so either host can be missing without
                // affecting the other.
                if (_lblStockOverlayBottom != null)
                {
                    _lblStockOverlayBottom.Text = txt;
                    _lblStockOverlayBottom.Visible = shouldShow;
                    PositionStockOverlayLabel(_lblStockOverlayBottom, _bottomImageHost);
                }

                if (_lblStockOverlayRight != null)
                {
                    _lblStockOverlayRight.Text = txt;
                    _lblStockOverlayRight.Visible = shouldShow;
                    PositionStockOverlayLabel(_lblStockOverlayRight, _rightImageHost);
                }
            }
            catch
            {
                try { if (_lblStockOverlayBottom != null) _lblStockOverlayBottom.Visible = false; } catch { }
                try { if (_lblStockOverlayRight != null) _lblStockOverlayRight.Visible = false; } catch { }
            }
        }

        /// <summary>
        /// Rounds to three decimals away from zero and drops the fraction when it becomes whole:
        /// 12.0004 gives "12", 3.14159 gives "3.142", 2.5 gives "2.5".
        /// </summary>
        private string FormatStockValue(decimal stock)
        {
            stock = Math.Round(stock, 3, MidpointRounding.AwayFromZero);
            // Whole values use the "0" format; "0.###" would give the same digits, so this branch
            // only makes the whole-number case explicit.
            if (stock == Math.Truncate(stock))
                return stock.ToString("0");
            return stock.ToString("0.###");
        }

        /// <summary>
        /// Returns the UnitsInStock of the first dbo.Inventario row for the product; zero or
        /// negative ids, a missing row, a NULL value and any exception all yield 0, so the badge
        /// cannot tell "no stock" from "lookup failed".
        /// </summary>
        private decimal GetProductStock(int productId)
        {
            if (productId <= 0) return 0m;

            try
            {
                // A new connection is opened and disposed on every call; the id is sent as a
                // parameter, not concatenated into the SQL text.
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand("\r\nSELECT TOP 1 ISNULL(UnitsInStock, 0)\r\nFROM dbo.Inventario\r\nWHERE ProductID = @id", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@id", productId);
                    object obj = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches; ISNULL in the query already
                    // turns a NULL column into 0, and the DBNull check covers the remaining case.
                    if (obj == null || obj == DBNull.Value) return 0m;
                    return Convert.ToDecimal(obj);
                }
            }
            catch
            {
                return 0m;
            }
        }

        // ==========================================================
        // UI helpers
        // ==========================================================
        private Label MakeLeftLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };
        }

        /// <summary>
        /// Same as MakeLeftLabel but right-aligned, for value cells.
        /// </summary>
        private Label MakeRightLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };
        }

        /// <summary>
        /// Builds a 38x30 flat button with a 1px border in the border colour; the FlatAppearance
        /// block sets properties on the button's existing FlatAppearance object rather than
        /// assigning a new one.
        /// </summary>
        private Button MakeWindowButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 38,
                Height = 30,
                Margin = new Padding(4, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(245, 245, 247),
                ForeColor = _darkColor,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = _borderColor,
                    MouseOverBackColor = Color.FromArgb(235, 235, 240),
                    MouseDownBackColor = Color.FromArgb(225, 225, 230)
                }
            };
        }

        /// <summary>
        /// Control.DoubleBuffered is protected, so it is set through reflection; if the property
        /// cannot be found or set, the control keeps its current setting.
        /// </summary>
        private static void SetDoubleBuffered(Control c, bool enabled)
        {
            try
            {
                var prop = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (prop != null) prop.SetValue(c, enabled, null);
            }
            catch { }
        }

        // ==========================================================
        // Recalc coalescing (reduce flicker/lag for large cart)
        // ==========================================================
        private void EnsureRecalcTimer()
        {
            if (_recalcDebounceTimer != null) return;

            _recalcDebounceTimer = new Timer { Interval = RecalcDebounceMs };
            _recalcDebounceTimer.Tick += (s, e) =>
            {
                // The timer is stopped on the first tick so each Start produces at most one
                // recalculation.
                try { _recalcDebounceTimer.Stop(); } catch { }
                // The pending flag is checked again because ForceRecalc may have already done the
                // work and cleared it.
                if (!_recalcPending) return;
                _recalcPending = false;
                try { DoRecalcNow(); } catch { }
            };
        }

        /// <summary>
        /// Marks a recalculation as pending and restarts the countdown; calls at 0, 50 and 100 ms
        /// result in a single DoRecalcNow RecalcDebounceMs after the last call.
        /// </summary>
        private void RequestRecalc()
        {
            EnsureRecalcTimer();
            _recalcPending = true;
            try
            {
                // Stop followed by Start resets the interval, so the timer fires only after
                // RecalcDebounceMs with no new request.
                _recalcDebounceTimer.Stop();
                _recalcDebounceTimer.Start();
            }
            catch
            {
                // fallback
                try { DoRecalcNow(); } catch { }
            }
        }

        /// <summary>
        /// Runs the recalculation now; stopping the timer and clearing the flag first keeps a
        /// queued tick from repeating the same work.
        /// </summary>
        private void ForceRecalc()
        {
            try { if (_recalcDebounceTimer != null) _recalcDebounceTimer.Stop(); } catch { }
            _recalcPending = false;
            DoRecalcNow();
        }

        /// <summary>
        /// When called from another thread, it posts itself to the UI thread with BeginInvoke and
        /// returns without waiting, so the recalculation happens later on that thread.
        /// </summary>
        private void DoRecalcNow()
        {
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke((Action)DoRecalcNow); } catch { }
                return;
            }

            // The three steps are wrapped separately, so a failure in the summary does not stop
            // the second-screen and customer display updates.
            try { CalcSummary(); } catch { }
            try { UpdateSecondScreenCart(); } catch { }
            try { CustomerDisplay_UpdateFromCart(); } catch { }
        }
    }
}
