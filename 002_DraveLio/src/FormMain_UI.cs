/*
 * Builds the whole main sales window in code and filters what can be typed into the barcode box.
 * The window is a three-column grid. On the left are the cart grid, a totals block and a 2×5 block
 * of quick-action buttons. In the middle are a logo, a scrolling category list, the user name and
 * the customer and attendance buttons. On the right are the product tiles with a pager, the
 * barcode/search input and the function buttons, with checkout last. Clicks and key events are
 * handed to handlers of the same form. Window activation and entry always move focus back to the
 * barcode box, and key preview routes keys to the form first.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Creates and wires every control once, in container order. The cart grid must exist
        /// before it is docked, so InitializeDataGridView is called first. The focus, key-preview
        /// and Load hookups come last, after all the controls they refer to exist.
        /// </summary>
        private void InitializeUI()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Padding = new Padding(1),
                BackColor = _borderColor
            };
            // The two percent columns share whatever width the auto-sized middle column leaves,
            // split 42:55 between cart and products; the percentages need not add up to 100.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            this.Controls.Add(root);

            // 左侧钱区域
            Panel panelLeft = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor, Padding = new Padding(0), BorderStyle = BorderStyle.None };
            root.Controls.Add(panelLeft, 0, 0);

            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = _whiteColor
            };
            // Only the cart row is percent-based, so it takes all height left after the fixed
            // 125px totals row and 100px action row.
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 125));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); // 底部加高以容纳 Quick Menu
            panelLeft.Controls.Add(leftLayout);

            InitializeDataGridView();
            dgvCart.Dock = DockStyle.Fill;
            leftLayout.Controls.Add(dgvCart, 0, 0);

            // 底部金额区
            Panel panelTotals = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor, Padding = new Padding(10, 2, 10, 0) };
            leftLayout.Controls.Add(panelTotals, 0, 1);

            // 添加顶部边框线
            panelTotals.Paint += (s, pe) => {
                var g = pe.Graphics;
                using (Pen borderPen = new Pen(_borderColor, 1))
                {
                    // 在顶部画横线分割
                    g.DrawLine(borderPen, 0, 0, panelTotals.Width, 0);
                }
            };

            // The column percents 50 and 20 are used as a ratio, so labels get about 71% of the
            // width (50/70) and values about 29%. The row heights add up to 105px (four 20px rows
            // plus a 25px total row), which fits the 125px panel minus its 2px top padding.
            _totalsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(0, 0, 0, 0)
            };
            _totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            _totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            _totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            _totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            _totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            _totalsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); // 给最后的大金额

            _totalsLayout.Controls.Add(new Label
            {
                Text = Lang.TMulti("main_006", "产品数量:"),
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            }, 0, 0);
            lblProductCountValue = new Label
            {
                Text = "0",
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };
            _totalsLayout.Controls.Add(lblProductCountValue, 1, 0);

            _totalsLayout.Controls.Add(new Label
            {
                Text = Lang.TMulti("main_007", "小计(含税):"),
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            }, 0, 1);
            var subtotalValue = new Label
            {
                Text = "0.00",
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };
            _totalsLayout.Controls.Add(subtotalValue, 1, 1);
            // lblSubtotal is never added to any container here; the visible value label is
            // reachable only through its Tag.
            lblSubtotal = new Label();
            lblSubtotal.Tag = subtotalValue;

            _totalsLayout.Controls.Add(new Label
            {
                Text = Lang.TMulti("main_009", "税款:"),
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            }, 0, 2);
            var taxValue = new Label
            {
                Text = "0.00",
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill
            };
            _totalsLayout.Controls.Add(taxValue, 1, 2);
            // Same pattern as the subtotal: lblTax is not placed on screen and carries the visible
            // tax value label in its Tag.
            lblTax = new Label();
            lblTax.Tag = taxValue;

            // The REQ row starts hidden. To show it, both its labels must be made visible and
            // RowStyles[3] must get a nonzero height again.
            _lblReqName = new Label
            {
                Text = "REQ:",
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill,
                Visible = false
            };
            _totalsLayout.Controls.Add(_lblReqName, 0, 3);

            var reqValue = new Label
            {
                Text = "0.00",
                Font = _fontMedium,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _darkColor,
                Dock = DockStyle.Fill,
                Visible = false
            };
            _totalsLayout.Controls.Add(reqValue, 1, 3);
            // lblReq follows the Tag pattern too; its Tag is the hidden REQ value label.
            lblReq = new Label();
            lblReq.Tag = reqValue;

            // 初始状态隐藏 REQ 留白
            if (_totalsLayout.RowStyles.Count > 3)
            {
                // Setting the height to zero collapses the REQ row, so the total row moves up with
                // no gap. The guard above always passes here, since five row styles were added.
                _totalsLayout.RowStyles[3].Height = 0;
            }

            // The total line uses a larger bold font (18 for the label, 20 for the amount) in the
            // 25px row reserved for it.
            _totalsLayout.Controls.Add(new Label
            {
                Text = Lang.TMulti("main_010", "应付(含税):"),
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _dangerColor,
                Dock = DockStyle.Fill
            }, 0, 4);
            var totalValue = new Label
            {
                Text = "0.00",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = _dangerColor,
                Dock = DockStyle.Fill
            };
            _totalsLayout.Controls.Add(totalValue, 1, 4);
            lblTotal = new Label();
            lblTotal.Tag = totalValue;
            panelTotals.Controls.Add(_totalsLayout);

            // 快捷动作区
            Panel panelActions = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor, Padding = new Padding(0) };
            leftLayout.Controls.Add(panelActions, 0, 2);

            TableLayoutPanel quickGrid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 5 };
            // Five equal 10% columns act as equal fifths of the width.
            for (int i = 0; i < 5; i++) quickGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10));
            quickGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            quickGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // 第一排
            AddActionButton(quickGrid, 0, 0, Lang.TMulti("main_011", "数量(Pausa)"), BtnQty_Click, Color.FromArgb(245, 245, 247));
            // The +1/-1 buttons share one handler and pass only the step size to
            // AdjustCartQuantity.
            AddActionButton(quickGrid, 0, 1, "-1 (-)", (s, e) => AdjustCartQuantity(-1), Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 0, 2, "+1 (+)", (s, e) => AdjustCartQuantity(1), Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 0, 3, Lang.TMulti("main_012", "删除(Del)"), (s, e) => DeleteSelectedProduct(), Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 0, 4, Lang.TMulti("main_013", "清空(F4)"), CancelOrder_Click, Color.FromArgb(245, 245, 247));

            // 第二排
            AddActionButton(quickGrid, 1, 0, Lang.TMulti("main_014", "挂单(F5)"), HoldOrder_Click, Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 1, 1, Lang.TMulti("main_015", "取单(F6)"), RetrieveOrder_Click, Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 1, 2, Lang.TMulti("main_016", "改价(PgUp)"), (s, e) => OpenChangePriceDialog(), Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 1, 3, Lang.TMulti("main_017", "折扣(/)"), BtnDiscount_Click, Color.FromArgb(245, 245, 247));
            AddActionButton(quickGrid, 1, 4, Lang.TMulti("main_018", "全折(Ctrl+/)"), BtnOrderDiscount_Click, Color.FromArgb(245, 245, 247));
            
            panelActions.Controls.Add(quickGrid);

            // This panel sits in the auto-sized root column, so its preferred size decides how
            // wide the middle strip is.
            Panel panelMid = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor, BorderStyle = BorderStyle.None };
            root.Controls.Add(panelMid, 1, 0);

            var midLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = _whiteColor
            };
            // The logo row sizes to its content, a fixed 10px gap follows, and the category list
            // fills the rest.
            midLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            midLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            midLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panelMid.Controls.Add(midLayout);

            // Logo (用 PictureBox 控件展示，完全消除 GDI+ 与硬件加速层的背景色冲突)
            var pbLogo = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = 40,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = DraveLio.Properties.Resources.LoginLogo
            };
            midLayout.Controls.Add(pbLogo, 0, 0);

            // 与 header 的一行空隙
            var gapTopPanel = new Panel { Height = 10, Dock = DockStyle.Top };
            midLayout.Controls.Add(gapTopPanel, 0, 1);

            // This panel scrolls and holds the category table; the table grows in height with its
            // content, so only vertical scrolling is needed.
            Panel categoryScroll = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(0, 0, 0, 0),
                AutoScroll = true
            };
            midLayout.Controls.Add(categoryScroll, 0, 2);

            // Docked Top with GrowAndShrink, so the table's height follows its rows and its outer
            // panel can scroll it.
            categoryTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = _whiteColor,
                Padding = new Padding(3, 0, 8, 0),
                ColumnCount = 1
            };
            categoryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            categoryScroll.Controls.Add(categoryTable);

            // The table width is set by hand because a Top-docked child inside a scrolling panel
            // is not resized to the visible inner width. The width is floored at 50, so an inner
            // width of 30 still gives 50. Nothing happens while suppressCategoryLayout is set.
            categoryScroll.SizeChanged += (s, e) =>
            {
                if (suppressCategoryLayout) return;
                categoryTable.Width = Math.Max(ActualCategoryScrollInnerWidth, 50);
            };
            // Horizontal scrolling is turned off so that only a vertical bar can appear.
            categoryScroll.HorizontalScroll.Enabled = false;
            categoryScroll.HorizontalScroll.Visible = false;

            // Added after the Fill layout, so it is docked first and takes the bottom 126px of the
            // middle panel; midLayout fills what remains.
            Panel panelHeader = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 126,
                BackColor = Color.White,
                Padding = new Padding(8, 10, 8, 6)
            };
            panelMid.Controls.Add(panelHeader);
            
            // 用户名字标签 (放在按钮上方)
            lblUserName = new Label
            {
                Text = string.IsNullOrEmpty(_fullName) ? Lang.TMulti("main_020", "管理员") : _fullName,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(70, 70, 70),
                Dock = DockStyle.Top,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = _whiteColor
            };
            
            // 客户按钮 (初始显示「选择客户」，选中后自动更新为客户姓名前三字)
            btnCustomer = new Button
            {
                Text = Lang.TMulti("main_019", "选择客户(End)"),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Bottom,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                Height = 40
            };
            btnCustomer.FlatAppearance.BorderSize = 1;
            btnCustomer.FlatAppearance.BorderColor = _borderColor;
            btnCustomer.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnCustomer.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnCustomer.Click += BtnCustomer_Click;

            Button btnAttendance = new Button
            {
                Text = Lang.TMulti("desk.attendance", "打卡(Ctrl+F)"),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Bottom,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                Height = 40
            };
            btnAttendance.FlatAppearance.BorderSize = 1;
            btnAttendance.FlatAppearance.BorderColor = _borderColor;
            btnAttendance.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnAttendance.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnAttendance.Click += BtnAttendance_Click;

            var gapMiddleFooter = new Panel {
                Dock = DockStyle.Bottom,
                Height = 6,
                BackColor = Color.Transparent
            };
            
            // Docking runs from the last added control backward. So attendance sits at the very
            // bottom, with the 6px gap, then the customer button above it, and the name label at
            // the top. The total height is 20+40+6+40 = 106px plus 16px padding, which fits in
            // 126.
            panelHeader.Controls.Add(lblUserName);
            panelHeader.Controls.Add(btnCustomer);
            panelHeader.Controls.Add(gapMiddleFooter);
            panelHeader.Controls.Add(btnAttendance);
            
            // 恢复到 126px 高度以容纳两个按钮
            panelHeader.Height = 126;

            // ================= 右侧商品显示区 =================
            Panel panelRight = new Panel { Dock = DockStyle.Fill, BackColor = _lightColor, Padding = new Padding(0), BorderStyle = BorderStyle.None };
            root.Controls.Add(panelRight, 2, 0);

            // Scrolling is disabled here; the products are split into pages and browsed with the
            // pager below instead.
            panelProducts = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                AutoScroll = false,
                WrapContents = true,
                Padding = new Padding(10),
                BorderStyle = BorderStyle.None
            };
            panelRight.Controls.Add(panelProducts);
            panelProducts.HorizontalScroll.Enabled = false;
            panelProducts.HorizontalScroll.Visible = false;
            panelProducts.VerticalScroll.Enabled = false;
            panelProducts.VerticalScroll.Visible = false;

            panelProductPager = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = _whiteColor,
                Padding = new Padding(10, 5, 10, 5),
                BorderStyle = BorderStyle.None,
                Visible = false
            };
            panelRight.Controls.Add(panelProductPager);

            btnProductPrevPage = new Button
            {
                Text = "‹",
                Dock = DockStyle.Left,
                Width = 120,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = Color.FromArgb(245, 245, 247),
                ForeColor = _darkColor,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnProductPrevPage.FlatAppearance.BorderSize = 0;
            // Steps back only from page 2 or higher, so clicks on page 1 do nothing.
            btnProductPrevPage.Click += (s, e) =>
            {
                if (posProductCurrentPage > 1) RenderWebPosPage(posProductCurrentPage - 1);
            };
            panelProductPager.Controls.Add(btnProductPrevPage);

            btnProductNextPage = new Button
            {
                Text = "›",
                Dock = DockStyle.Right,
                Width = 120,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = Color.FromArgb(245, 245, 247),
                ForeColor = _darkColor,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnProductNextPage.FlatAppearance.BorderSize = 0;
            btnProductNextPage.Click += (s, e) =>
            {
                // Steps forward only while pages remain; on page 3 of 3 a click is ignored.
                if (posProductCurrentPage < posProductTotalPages) RenderWebPosPage(posProductCurrentPage + 1);
            };
            panelProductPager.Controls.Add(btnProductNextPage);

            lblProductPageInfo = new Label
            {
                Dock = DockStyle.Fill,
                Text = "1 / 1",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = _darkColor
            };
            panelProductPager.Controls.Add(lblProductPageInfo);

            // Debounces resizing: every SizeChanged restarts the 120ms timer, and the Tick stops
            // it. ApplyProductPanelLayout therefore runs once, 120ms after the last size change,
            // and not on every step of a drag.
            _productPanelResizeTimer = new Timer { Interval = 120 };
            _productPanelResizeTimer.Tick += (s, e) =>
            {
                _productPanelResizeTimer.Stop();
                ApplyProductPanelLayout();
            };
            panelProducts.SizeChanged += (s, e) =>
            {
                // While suppressPanelResize is set, size changes do not even restart the timer, so
                // no re-layout is scheduled.
                if (suppressPanelResize) return;
                _productPanelResizeTimer.Stop();
                _productPanelResizeTimer.Start();
            };

            // Added after the pager, so this bar is docked at the very bottom and the pager sits
            // just above it.
            Panel panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 100, BackColor = _whiteColor, Padding = new Padding(10, 5, 10, 5), BorderStyle = BorderStyle.None };
            panelRight.Controls.Add(panelBottom);

            var bottomLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 2
            };
            // Five 15% columns plus a 25% column give 100%, leaving the widest column for the
            // checkout button.
            for (int i = 0; i < 5; i++) bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            bottomLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            bottomLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            panelBottom.Controls.Add(bottomLayout);

            Panel pnlInput = new Panel { Dock = DockStyle.Fill, BackColor = _whiteColor };

            // Multiline is set so the fixed 40px height takes effect; a single-line TextBox sizes
            // its height from its font.
            txtBarcodeInput = new TextBox
            {
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Width = 220, Height = 40, Multiline = true,
                Location = new Point(0, 0),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(242, 242, 247),
                ForeColor = _darkColor
            };
            // 拦截键盘 Enter 以及其他 POS 快捷键
            txtBarcodeInput.KeyDown += TxtBarcodeInput_KeyDown;
            // 在最底层拦截 Tab 字符的输入，阻断其转变为 Ding 提示音
            txtBarcodeInput.KeyPress += TxtBarcodeInput_KeyPress;

            // Placed by absolute position in pnlInput: the input covers 0–220px, this button
            // starts at the input's right edge (220), and the last-order label starts 10px after
            // that.
            Button btnSearch = new Button
            {
                Text = "🔍",
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                Width = 40, Height = 40,
                Location = new Point(txtBarcodeInput.Right, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(245, 245, 247),
                ForeColor = _darkColor,
                TabStop = false
            };
            btnSearch.FlatAppearance.BorderSize = 1;
            btnSearch.FlatAppearance.BorderColor = _borderColor;
            btnSearch.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
            btnSearch.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
            btnSearch.Click += (s, e) =>
            {
                // An empty or whitespace-only entry does nothing. An exact single match (by
                // barcode or SKU) goes straight into the cart. Zero or several matches open the
                // search dialog seeded with the keyword, so "ABC" matching 3 rows opens the
                // dialog.
                string kw = txtBarcodeInput.Text.Trim();
                if (string.IsNullOrEmpty(kw)) return;
                DataTable dt = DBQuery.GetProductByBarcodeOrSKU(kw);
                if (dt.Rows.Count == 1) AddProductToCart(dt.Rows[0]);
                else OpenSearchDialog(kw);
            };

            // 上一订单单号显示框
            lblLastOrderInfo = new Label
            {
                Text = "",
                AutoSize = false,
                Width = 200,
                Height = 40,
                Location = new Point(btnSearch.Right + 10, 0),
                BackColor = Color.FromArgb(245, 245, 247),
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            lblLastOrderInfo.Click += (s, e) =>
            {
                // With no previous order number, clicking does nothing. Otherwise that order opens
                // in a modal query window, which the using block disposes once it closes.
                if (!string.IsNullOrEmpty(lastOrderNumber))
                {
                    using (var f = new OrderQueryForm(lastOrderNumber))
                        f.ShowDialog();
                }
            };

            pnlInput.Controls.Add(txtBarcodeInput);
            pnlInput.Controls.Add(btnSearch);
            pnlInput.Controls.Add(lblLastOrderInfo);
            // 放到第一列第一行，跨 5 列
            bottomLayout.Controls.Add(pnlInput, 0, 0);
            // Spanning 5 columns puts the input row over all the columns except the checkout
            // column.
            bottomLayout.SetColumnSpan(pnlInput, 5);

            Color buttonBgColor = Color.FromArgb(245, 245, 247);
            Color buttonTextColor = _darkColor;
            Color buttonBorderColor = _borderColor;
            Color buttonHoverColor = Color.FromArgb(235, 235, 240);
            Color buttonPressColor = Color.FromArgb(225, 225, 230);

            // A local helper that captures the shared colors above, so all five function buttons
            // look the same; only the text and click handler differ.
            Button createStyledButton(string text, EventHandler onClick)
            {
                var btn = new Button
                {
                    Text = text,
                    Font = _fontMedium,
                    Dock = DockStyle.Fill,
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = buttonBgColor,
                    ForeColor = buttonTextColor
                };
                btn.FlatAppearance.BorderSize = 1;
                btn.FlatAppearance.BorderColor = buttonBorderColor;
                btn.FlatAppearance.MouseOverBackColor = buttonHoverColor;
                btn.FlatAppearance.MouseDownBackColor = buttonPressColor;
                btn.Click += onClick;
                return btn;
            }

            bottomLayout.Controls.Add(createStyledButton(Lang.TMulti("main_021", "维护 (F1)"), BtnManager_Click), 0, 1);
            bottomLayout.Controls.Add(createStyledButton(Lang.TMulti("main_022", "钱箱 (F3)"), BtnOpenDrawer_Click), 1, 1);
            bottomLayout.Controls.Add(createStyledButton(Lang.TMulti("main_023", "预算单 (F9)"), BtnPrintQuote_Click), 2, 1);
            bottomLayout.Controls.Add(createStyledButton(Lang.TMulti("main_024", "查产品 (Ins)"), BtnFindProduct_Click), 3, 1);
            bottomLayout.Controls.Add(createStyledButton(Lang.TMulti("main_025", "退出 (ESC)"), BtnReturn_Click), 4, 1);

            // 结账按钮放在最后一列，跨 2 行
            Button btnCheckout = new Button
            {
                Text = Lang.TMulti("main_026", "结账 (PgDn)"),
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = _primaryColor,
                ForeColor = _whiteColor,
                Margin = new Padding(8, 0, 0, 0)
            };
            btnCheckout.FlatAppearance.BorderSize = 0;
            btnCheckout.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 174, 96);
            btnCheckout.FlatAppearance.MouseDownBackColor = Color.FromArgb(33, 150, 83);
            btnCheckout.Click += BtnCheckout_Click;
            bottomLayout.Controls.Add(btnCheckout, 5, 0);
            // Placed in column 5 and spanning both rows, so checkout is the tall button to the
            // right of the input row and the function buttons.
            bottomLayout.SetRowSpan(btnCheckout, 2);

            // ================= 无缝切换焦点到条码框 =================
            Activated += (s, e) =>
            {
                // Every time the window is activated or entered, focus returns to the barcode box,
                // so scanner input lands there without a click.
                this.ActiveControl = txtBarcodeInput;
                txtBarcodeInput.Focus();
            };
            this.Enter += (s, e) =>
            {
                this.ActiveControl = txtBarcodeInput;
                txtBarcodeInput.Focus();
            };

            // 【底层兜底防御】：防止 WinForm 做特殊分解
            this.KeyPreview = true;
            this.KeyDown += FormMain_KeyDown;

            Load += FormMain_Load;
        }

        /// <summary>
        /// A static handler that works only on its sender, so any TextBox can use it; a sender that
        /// is not a TextBox makes the cast throw.
        /// </summary>
        internal static void TxtBarcodeInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            var txtBarcodeInput = (TextBox)sender;
            // 在更底层的拦截，吸收特殊的操作符输入
            if (e.KeyChar == '\t') { e.Handled = true; return; }

            // 如果是控制字符如 \b, 放行
            if (char.IsControl(e.KeyChar)) return;

            // The four operator characters are swallowed only when they would begin the entry: the
            // box is empty, or all its text is selected from the start. In an empty box "+" is
            // dropped; after "12" the caret is at 2, so "12+" is typed normally.
            if (txtBarcodeInput.SelectionStart == 0 && (txtBarcodeInput.TextLength == 0 || txtBarcodeInput.SelectionLength == txtBarcodeInput.TextLength))
            {
                if (e.KeyChar == '/' || e.KeyChar == '*' || e.KeyChar == '-' || e.KeyChar == '+')
                {
                    e.Handled = true;
                }
            }
        }
    }
}
