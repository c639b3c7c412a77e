/*
 * Lets the user build a condiment remark: categories from dbo.CondimentCategory appear as a card
 * list on the left, and the items of the selected category from dbo.CondimentItem appear as cards
 * on the right. Clicking an item card appends its name, and its amount when nonzero, to the
 * single-line result box, and adds the amount to a running total. OK copies the trimmed text and
 * the total into ResultText and ResultAmount. The add, edit and delete buttons collect input
 * through small modal prompt dialogs, write straight to the two tables and then reload the
 * affected list. Card painting reads the shared fields _currentCategoryId and _selectedItemId at
 * paint time, so any change to them must be followed by InvalidateCards or a reload before the
 * highlight is correct.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Modal picker dialog. ResultText and ResultAmount are only assigned in DoOK, so after Cancel,
    /// Escape or closing the window they keep their initial values (empty string and 0).
    /// </summary>
    public class FormCondiment : Form
    {
        // ====== 现代简洁颜色系统 ======
        private readonly Color CPrimary = Color.FromArgb(0, 122, 255);       // iOS 蓝
        private readonly Color CBorder = Color.FromArgb(229, 229, 234);      // 分割线
        private readonly Color CText = Color.FromArgb(28, 28, 30);           // 主文字
        private readonly Color CSubText = Color.FromArgb(120, 120, 130);     // 次文字
        private readonly Color CHover = Color.FromArgb(245, 245, 247);       // hover 背景
        private readonly Color CPage = Color.White;
        private readonly Color CCardBg = Color.FromArgb(250, 250, 252);      // 卡片底
        /// <summary>
        /// Background for the selected category card and the selected item card, paired with a 2 px
        /// CPrimary border in both Paint handlers.
        /// </summary>
        private readonly Color CSelectedBg = Color.FromArgb(235, 245, 255);  // 选中浅蓝
        /// <summary>
        /// Foreground of the delete icon buttons; MakeIconBtn picks it when danger is true.
        /// </summary>
        private readonly Color CDanger = Color.FromArgb(255, 59, 48);        // 危险红（删除）

        // ====== 字体 ======
        private readonly Font FBase = new Font("Segoe UI", 10f);
        /// <summary>
        /// Title font for category cards, used only in the Paint handler built by BuildCatButton.
        /// </summary>
        private readonly Font FList = new Font("Segoe UI", 12f, FontStyle.Bold);
        /// <summary>
        /// Title font for item cards; the smaller FCardSub draws their amount.
        /// </summary>
        private readonly Font FCardTitle = new Font("Segoe UI", 12f, FontStyle.Bold);
        private readonly Font FCardSub = new Font("Segoe UI", 10f);

        /// <summary>
        /// Each database operation opens its own SqlConnection with this string and disposes it
        /// through a using block, so no connection stays open between clicks.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// Trimmed contents of the result box, set in DoOK.
        /// </summary>
        public string ResultText { get; private set; } = "";
        /// <summary>
        /// Sum of the amounts of the item cards clicked since the dialog opened or since the last
        /// Clear. It is never parsed from the text, so typing in the box or passing currentText
        /// does not change it.
        /// </summary>
        public decimal ResultAmount { get; private set; }

        // UI
        private FlowLayoutPanel _flowCats;
        /// <summary>
        /// Right-hand card area. UpdateCardSizes lays it out as four wrapping columns, and
        /// GetSelectedItem searches its cards' Tag values.
        /// </summary>
        private FlowLayoutPanel _flowItems;
        /// <summary>
        /// Result box. AppendToText writes to it and DoOK reads it.
        /// </summary>
        private TextBox _txtResult;

        private Button _btnCatAdd;
        private Button _btnCatEdit;
        private Button _btnCatDel;

        private Button _btnItemAdd;
        private Button _btnItemEdit;
        private Button _btnItemDel;

        private Button _btnClear;
        private Button _btnOk;
        private Button _btnCancel;

        // state
        private int _currentCategoryId = 0;
        /// <summary>
        /// ItemID of the highlighted item card; 0 stands for no selection. SelectCategory,
        /// LoadItems and Clear reset it.
        /// </summary>
        private int _selectedItemId = 0;
        /// <summary>
        /// Running total behind ResultAmount. It starts at 0 even when currentText already holds
        /// priced entries.
        /// </summary>
        private decimal _amount = 0m;

        // category current row (for edit)
        private CatRow _currentCatRow = null;

        /// <summary>
        /// Order matters here. BuildUI must run first because it creates _txtResult, _flowCats and
        /// _flowItems, which the next lines and LoadCategories use. Database errors from
        /// LoadCategories are not caught, so they surface from the constructor.
        /// </summary>
        public FormCondiment(string connStr, string currentText)
        {
            _connStr = connStr;
            // Title text comes from Lang.TMulti with a key and a default text, the same pattern as
            // every label and message in this form.
            Text = Lang.TMulti("condiment.title", "备注");

            // ✅ 去掉左上图标
            ShowIcon = false;

            // 现代风格
            Font = FBase;
            BackColor = CPage;

            // 大一点窗口（避免字占窗口 40% 的感觉）
            StartPosition = FormStartPosition.CenterParent;
            // The minimum equals the starting size, so the user can enlarge the window but not
            // shrink it below the fixed 320 px category column plus the item grid.
            Size = new Size(1220, 700);
            MinimumSize = new Size(1220, 700);

            // With KeyPreview the form's KeyDown handler sees Escape even while the result box or
            // a card has focus.
            KeyPreview = true;

            BuildUI();

            // 初始结果文本
            _txtResult.Text = currentText ?? "";
            // Puts the caret after the existing text so typing continues at the end.
            _txtResult.SelectionStart = _txtResult.TextLength;

            LoadCategories();

            // 首次显示统一布局
            Shown += (s, e) =>
            {
                // Client sizes are only final once the form is shown, so cards are re-measured
                // here in addition to the sizing done after each load.
                UpdateCardSizes();
            };

            // 窗口变化也统一
            this.Resize += (s, e) =>
            {
                // A window resize changes the flow panels' client widths, so category width and
                // item column width are recomputed.
                UpdateCardSizes();
            };

            // ESC 关闭
            this.KeyDown += (s, e) =>
            {
                // Escape ends the dialog like the Cancel button; Handled stops the key from
                // reaching the focused control.
                if (e.KeyCode == Keys.Escape)
                {
                    this.DialogResult = DialogResult.Cancel;
                    this.Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Builds the whole layout once: a 2x2 root table whose top row holds the category card
        /// (left) and item card (right), and whose bottom row, spanning both columns, holds the
        /// result box and the Clear, Cancel and OK buttons. It also wires every button's Click
        /// handler.
        /// </summary>
        private void BuildUI()
        {
            // =========================
            // Root
            // Row0：左右两块
            // Row1：底部操作区
            // =========================
            Padding = new Padding(0);
            BackColor = CPage;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = CPage,
                Padding = new Padding(12)
            };
            // Left column fixed at 320 px, right column takes the rest. In a 1220 px window the
            // item area gets roughly 1220 minus 320 minus paddings.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Bottom row fixed at 90 px; the top row fills what remains.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            Controls.Add(root);

            // =========================
            // Left: Categories
            // =========================
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12)
            };
            // Panels have no visible border of their own, so each card-like panel draws a 1 px
            // CBorder frame in its Paint event.
            leftPanel.Paint += (s, e) => DrawCardBorder(e, leftPanel);
            root.Controls.Add(leftPanel, 0, 0);

            // ✅ 用 FlowLayoutPanel 做卡片列表（类别=卡片）
            _flowCats = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Horizontal scrolling is turned off because UpdateCardSizes sizes every card to the
            // client width; only vertical scrolling is expected.
            _flowCats.HorizontalScroll.Enabled = false;
            leftPanel.Controls.Add(_flowCats);

            // Reflows card widths whenever the list changes size, including when a vertical
            // scrollbar appears and narrows it.
            _flowCats.SizeChanged += (s, e) => UpdateCardSizes();

            // 底部操作按钮（+ / ✎ / 🗑），居中
            var catBottom = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.White };
            // Bottom strip of the category panel, 38 px high, holding the centered add, edit and
            // delete buttons.
            leftPanel.Controls.Add(catBottom);

            // AutoSize lets the row take the width of its three buttons. Its position is set by
            // hand in catBottom.Resize below rather than by docking.
            var catBtns = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            catBottom.Controls.Add(catBtns);

            _btnCatAdd = MakeIconBtn("+", Lang.TMulti("condiment.cat.add", "新增分类"), danger: false);
            _btnCatEdit = MakeIconBtn("✎", Lang.TMulti("condiment.cat.edit", "编辑分类"), danger: false);
            _btnCatDel = MakeIconBtn("🗑", Lang.TMulti("condiment.cat.del", "删除分类"), danger: true);

            catBtns.Controls.Add(_btnCatAdd);
            catBtns.Controls.Add(_btnCatEdit);
            catBtns.Controls.Add(_btnCatDel);

            // 让整排按钮在底部区域垂直+水平居中
            catBottom.Resize += (s, e) =>
            {
                // Centers the button row. Each icon button is 38 px wide plus a 6 px right margin,
                // so the row is 132 px wide and 28 px high. In a 296 px wide, 38 px high strip
                // that gives x = (296 - 132) / 2 = 82 and y = 5. Math.Max keeps both at 0 when the
                // strip is smaller than the row.
                catBtns.Location = new Point(
                    Math.Max(0, (catBottom.ClientSize.Width - catBtns.Width) / 2),
                    Math.Max(0, (catBottom.ClientSize.Height - catBtns.Height) / 2)
                );
            };

            // 事件
            _btnCatAdd.Click += (s, e) => DoAddCategory();
            // Edit and delete act on _currentCatRow / _currentCategoryId, which SelectCategory
            // sets.
            _btnCatEdit.Click += (s, e) => DoEditCategory();
            _btnCatDel.Click += (s, e) => DoDeleteCategory();

            // =========================
            // Right: Items
            // =========================
            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12)
            };
            // Same 1 px frame as the left panel.
            rightPanel.Paint += (s, e) => DrawCardBorder(e, rightPanel);
            root.Controls.Add(rightPanel, 1, 0);

            // Item cards flow left to right and wrap. UpdateCardSizes gives them a width that fits
            // exactly ItemCols per row.
            _flowItems = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _flowItems.HorizontalScroll.Enabled = false;
            rightPanel.Controls.Add(_flowItems);

            // Recomputes the column width when the item area resizes, for example when its
            // scrollbar toggles.
            _flowItems.SizeChanged += (s, e) => UpdateCardSizes();

            // 右侧底部按钮（+ / ✎ / 🗑 靠右）
            var itemBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 38,
                BackColor = Color.White,
                Padding = new Padding(0, 4, 0, 0)
            };
            rightPanel.Controls.Add(itemBottom);

            // Docked right, so the item buttons sit at the right edge of the strip instead of
            // being centered like the category buttons.
            var itemBtns = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0),
                Dock = DockStyle.Right
            };
            itemBottom.Controls.Add(itemBtns);

            // The add, edit and delete item buttons are built with the same helper and tooltips as
            // the category ones.
            _btnItemAdd = MakeIconBtn("+", Lang.TMulti("condiment.item.add", "新增配料"), danger: false);
            _btnItemEdit = MakeIconBtn("✎", Lang.TMulti("condiment.item.edit", "编辑配料"), danger: false);
            _btnItemDel = MakeIconBtn("🗑", Lang.TMulti("condiment.item.del", "删除配料"), danger: true);

            itemBtns.Controls.Add(_btnItemAdd);
            itemBtns.Controls.Add(_btnItemEdit);
            itemBtns.Controls.Add(_btnItemDel);

            _btnItemAdd.Click += (s, e) => DoAddItem();
            _btnItemEdit.Click += (s, e) => DoEditItem();
            // Edit and delete need a highlighted item card; GetSelectedItem resolves it from
            // _selectedItemId.
            _btnItemDel.Click += (s, e) => DoDeleteItem();

            // =========================
            // Bottom: Result + Right side buttons
            // =========================
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12)
            };
            // Bottom panel gets the same frame as the two upper panels.
            bottomPanel.Paint += (s, e) => DrawCardBorder(e, bottomPanel);
            root.Controls.Add(bottomPanel, 0, 1);
            // Spanning both columns makes the result row as wide as both lists together.
            root.SetColumnSpan(bottomPanel, 2);

            var bottomContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            bottomPanel.Controls.Add(bottomContent);

            // 左侧输入框（保留边框）
            var tbWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 8)
            };
            // The text box itself is borderless, so this wrapper draws the visible frame around
            // it. Its padding gives the text an inset of 10 px horizontally and 8 px vertically.
            // Math.Max avoids a negative rectangle while the panel has zero size.
            tbWrap.Paint += (s, e) =>
            {
                using (var pen = new Pen(CBorder, 1f))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    var rect = new Rectangle(0, 0, Math.Max(0, tbWrap.Width - 1), Math.Max(0, tbWrap.Height - 1));
                    e.Graphics.DrawRectangle(pen, rect);
                }
            };
            bottomContent.Controls.Add(tbWrap);

            // Single-line box. AppendToText fills it with comma-separated entries, but the user
            // may also type in it freely; typing does not affect _amount.
            _txtResult = new TextBox
            {
                Multiline = false,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 11f),
                BackColor = Color.White,
                ForeColor = CText,
                Margin = new Padding(0)
            };
            tbWrap.Controls.Add(_txtResult);

            // 右侧按钮区（三按钮横向排列，等宽）
            var right = new Panel
            {
                Dock = DockStyle.Right,
                Width = 372,
                BackColor = Color.White,
                Padding = new Padding(12, 0, 0, 0)
            };
            // Fixed 372 px button area on the right of the bottom panel, with 12 px left padding
            // separating it from the text box.
            bottomPanel.Controls.Add(right);

            // Three columns at one third each (33.333 + 33.333 + 33.334 = 100 %), so the three
            // side buttons have equal width.
            var col = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.White
            };
            col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334f));
            col.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.Controls.Add(col);

            _btnCancel = MakeSideBtn(Lang.TMulti("common.cancel", "取消"), primary: false);
            _btnClear = MakeSideBtn(Lang.TMulti("condiment.btn.clear", "清空"), primary: false);
            _btnOk = MakeSideBtn(Lang.TMulti("common.ok", "确定"), primary: true);

            // Visual order is Clear, Cancel, OK, which differs from the order the buttons were
            // created in.
            col.Controls.Add(_btnClear, 0, 0);
            col.Controls.Add(_btnCancel, 1, 0);
            col.Controls.Add(_btnOk, 2, 0);

            // An 8 px right margin on the first two buttons forms the gaps; OK, the last column,
            // has none.
            _btnClear.Margin = new Padding(0, 0, 8, 0);
            _btnCancel.Margin = new Padding(0, 0, 8, 0);
            _btnOk.Margin = new Padding(0);

            // Cancel leaves ResultText and ResultAmount untouched.
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Clear resets the text, the running total and the item highlight, but keeps the
            // current category and its loaded cards. InvalidateCards is needed so the previously
            // selected card repaints without its highlight.
            _btnClear.Click += (s, e) =>
            {
                _txtResult.Clear();
                _amount = 0m;
                _selectedItemId = 0;
                _txtResult.Focus();
                InvalidateCards();
            };

            _btnOk.Click += (s, e) =>
            {
                // OK publishes the results through DoOK.
                DoOK();
            };
        }

        /// <summary>
        /// Shared Paint helper for the three framed panels.
        /// </summary>
        private void DrawCardBorder(PaintEventArgs e, Panel panel)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the right and bottom lines inside the client area. A
            // rectangle of full width would be drawn one pixel past the edge and clipped.
            var rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
            using (var pen = new Pen(CBorder, 1f))
            {
                e.Graphics.DrawRectangle(pen, rect);
            }
        }

        // =========================
        // Modern small buttons
        // =========================
        private Button MakeIconBtn(string text, string tooltip = "", bool danger = false)
        {
            // Delete buttons get CDanger text, all others CPrimary.
            var fore = danger ? CDanger : CPrimary;

            var btn = new Button
            {
                Text = text,
                Width = 38,
                Height = 28,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                ForeColor = fore,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),

                // ✅ 左右间距 6
                Margin = new Padding(0, 0, 6, 0)
            };

            // An empty or null tooltip skips creating a ToolTip. Otherwise each button gets its
            // own ToolTip instance.
            if (!string.IsNullOrEmpty(tooltip))
            {
                var tip = new ToolTip();
                tip.SetToolTip(btn, tooltip);
            }

            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = CBorder;
            btn.FlatAppearance.MouseOverBackColor = CHover;
            // Flat buttons take their hover and pressed colours from FlatAppearance rather than
            // from BackColor.
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(235, 235, 240);

            return btn;
        }


        /// <summary>
        /// Builds one of the bottom buttons. Dock Fill makes it take the whole table cell. primary
        /// switches between the filled blue style used for OK and the white bordered style used for
        /// Clear and Cancel.
        /// </summary>
        private Button MakeSideBtn(string text, bool primary)
        {
            // 无圆角、现代扁平，高=34（更大）
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? CPrimary : Color.White,
                ForeColor = primary ? Color.White : CText,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 34,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = primary ? CPrimary : CBorder,
                    MouseOverBackColor = primary ? Color.FromArgb(10,132,255) : CHover,
                    MouseDownBackColor = primary ? Color.FromArgb(0, 110, 240) : Color.FromArgb(235, 235, 240)
                }
            };
        }

        // =========================
        // OK
        // =========================
        private void DoOK()
        {
            // Text is trimmed, so a result of only spaces becomes empty. The amount is the
            // accumulated _amount, not a value read back from the text.
            ResultText = (_txtResult.Text ?? "").Trim();
            ResultAmount = _amount;
            // Setting DialogResult before Close lets the caller's ShowDialog return OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        // =========================
        // Unified card sizing
        // =========================
        private const int CatCardMinHeight = 64;   // ✅ 细一点
        /// <summary>
        /// Item cards are 10 px taller than category cards (74 vs 64). Both constants feed the
        /// initial card size and the minimums enforced in UpdateCardSizes.
        /// </summary>
        private const int ItemCardMinHeight = 74;  // ✅ 细一点
        /// <summary>
        /// Column count used in the item width formula; changing it changes how many cards share a
        /// row.
        /// </summary>
        private const int ItemCols = 4;            // 右侧四列

        /// <summary>
        /// Sizes every card from the current client widths. Category cards take the full list
        /// width: with a 296 px client, w = 294, and if the vertical scrollbar is visible (say 17
        /// px wide) w = 277, never below 10. Item cards share the width in ItemCols columns after
        /// removing 8 px margins on both sides of each card. With w = 858, cardW = (858 - 64) / 4 =
        /// 198, and four cards need 4 * (198 + 16) = 856 px, so they fit in one row. Below w = 544
        /// the 120 px floor takes over and fewer cards fit per row. Any exception is swallowed so a
        /// resize never fails.
        /// </summary>
        private void UpdateCardSizes()
        {
            try
            {
                // 类别卡片宽度：跟 flow client width 走（留边距）
                if (_flowCats != null)
                {
                    int pad = 10;
                    // Subtracting 2 px keeps the card slightly narrower than the client area,
                    // which helps avoid triggering the horizontal scrollbar.
                    int w = Math.Max(pad, _flowCats.ClientSize.Width - 2);
                    if (_flowCats.VerticalScroll.Visible)
                        w = Math.Max(pad, w - SystemInformation.VerticalScrollBarWidth);

                    foreach (Control c in _flowCats.Controls)
                    {
                        if (c == null) continue;
                        c.Width = w;
                        // ✅ 统一最低高度
                        if (c.MinimumSize.Height < CatCardMinHeight) c.MinimumSize = new Size(pad, CatCardMinHeight);
                        if (c.Height < CatCardMinHeight) c.Height = CatCardMinHeight;
                    }
                }

                // 配料卡片：四列；宽度 = (可用宽 - 每张卡左右间距) / 4
                if (_flowItems != null)
                {
                    int pad = 10;
                    int w = Math.Max(pad, _flowItems.ClientSize.Width - 2);
                    if (_flowItems.VerticalScroll.Visible)
                        w = Math.Max(pad, w - SystemInformation.VerticalScrollBarWidth);

                    // Must match the Margin = new Padding(8) given to each card in BuildItemCard;
                    // if one changes without the other, the four-column arithmetic no longer fits
                    // a row.
                    int margin = 8; // Margin=8 -> 左右各8
                    int totalMargin = margin * 2 * ItemCols;
                    int cardW = Math.Max(120, (w - totalMargin) / ItemCols);

                    foreach (Control c in _flowItems.Controls)
                    {
                        if (c == null) continue;
                        c.Width = cardW;
                        // ✅ 统一最低高度
                        if (c.MinimumSize.Height < ItemCardMinHeight) c.MinimumSize = new Size(120, ItemCardMinHeight);
                        if (c.Height < ItemCardMinHeight) c.Height = ItemCardMinHeight;
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Cards draw their selected and hover state from fields at paint time, so invalidating
        /// them is enough to refresh highlights without rebuilding the lists.
        /// </summary>
        private void InvalidateCards()
        {
            foreach (Control c in _flowCats.Controls) c.Invalidate();
            foreach (Control c in _flowItems.Controls) c.Invalidate();
        }

        // =========================
        // Data
        // =========================
        private class CatRow
        {
            /// <summary>
            /// Only CategoryID is used for identity and selection. Name and Sort prefill the edit
            /// dialog.
            /// </summary>
            public int CategoryID;
            public string Name;
            public int Sort;
            /// <summary>
            /// Returns the name, or an empty string when Name is null.
            /// </summary>
            public override string ToString() => Name ?? "";
        }

        private class ItemRow
        {
            /// <summary>
            /// Used for highlight matching and as the key for edit and delete.
            /// </summary>
            public int ItemID;
            public int CategoryID;
            public string Name;
            /// <summary>
            /// Amount may be zero, negative or positive. Zero hides the amount on the card and in
            /// the appended text.
            /// </summary>
            public decimal Amount;
            public int Sort;
        }

        /// <summary>
        /// Reads all categories, rebuilds the left card list and reapplies the category selection.
        /// The query sorts by Sort only when at least one category has Sort &gt; 0. Rows with Sort
        /// 0 or NULL then get 2147483647 (the int maximum) and fall to the end, with CategoryID
        /// breaking ties. For example, Sort values id1=0, id2=3, id3=1 give the order id3, id2,
        /// id1. If every Sort is 0 or NULL, the order is simply by CategoryID.
        /// </summary>
        private void LoadCategories()
        {
            var cats = new List<CatRow>();

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();

                string sql = @"
SELECT CategoryID, Name, Sort
FROM dbo.CondimentCategory
ORDER BY
    CASE 
        WHEN (SELECT MAX(ISNULL(Sort,0)) FROM dbo.CondimentCategory) > 0
             THEN CASE WHEN ISNULL(Sort,0) = 0 THEN 2147483647 ELSE ISNULL(Sort,0) END
        ELSE CategoryID
    END,
    CategoryID;
";

                using (var cmd = new SqlCommand(sql, cn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Name falls back to an empty string; the card also guards against null
                        // when drawing.
                        cats.Add(new CatRow
                        {
                            CategoryID = Convert.ToInt32(rd["CategoryID"]),
                            Name = Convert.ToString(rd["Name"]) ?? "",
                            Sort = Convert.ToInt32(rd["Sort"])
                        });
                    }
                }
            }

            // SuspendLayout around the clear and refill avoids a layout pass for every added card.
            _flowCats.SuspendLayout();
            _flowCats.Controls.Clear();

            foreach (var cr in cats)
            {
                _flowCats.Controls.Add(BuildCatButton(cr));
            }

            // Layout resumes before UpdateCardSizes so the scrollbar visibility it checks reflects
            // the new card count.
            _flowCats.ResumeLayout();

            // ✅ 加载后马上统一尺寸
            UpdateCardSizes();

            // Selection rule after each load: on the first load (no current id) take the first
            // category. Otherwise keep the current category if it still exists, else fall back to
            // the first. With no categories at all, clear the state and the item panel. Every
            // branch that selects a category also reloads its items via SelectCategory.
            if (_currentCategoryId <= 0 && cats.Count > 0)
            {
                SelectCategory(cats[0]);
            }
            else
            {
                var selected = cats.FirstOrDefault(x => x.CategoryID == _currentCategoryId);
                if (selected != null)
                    SelectCategory(selected);
                else if (cats.Count > 0)
                    SelectCategory(cats[0]);
                else
                {
                    _currentCategoryId = 0;
                    _currentCatRow = null;
                    _flowItems.Controls.Clear();
                }
            }
        }

        /// <summary>
        /// Builds one category card: a Panel carrying the row in Tag, painted by hand. The card
        /// keeps no selected flag of its own. The Paint handler compares _currentCategoryId with
        /// cr.CategoryID at paint time, and isHover is a local captured per card and toggled by the
        /// mouse events.
        /// </summary>
        private Control BuildCatButton(CatRow cr)
        {
            // ✅ 类别卡片：更细
            var card = new Panel
            {
                Width = 280,
                Height = CatCardMinHeight,
                MinimumSize = new Size(10, CatCardMinHeight),
                BackColor = CCardBg,
                Margin = new Padding(0, 0, 0, 10),
                Cursor = Cursors.Hand,
                Tag = cr
            };

            bool isHover = false;

            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                // Selection takes priority over hover: a selected card stays light blue with a 2
                // px CPrimary border even under the mouse.
                bool selected = (_currentCategoryId == cr.CategoryID);

                var bg = selected ? CSelectedBg : (isHover ? CHover : CCardBg);
                var border = selected ? CPrimary : CBorder;

                using (var b = new SolidBrush(bg))
                using (var p = new Pen(border, selected ? 2 : 1))
                {
                    e.Graphics.FillRectangle(b, rect);
                    e.Graphics.DrawRectangle(p, rect);
                }

                // left-aligned title
                var textRect = new Rectangle(14, 0, card.Width - 28, card.Height);

                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center
                })
                using (var tb = new SolidBrush(CText))
                {
                    // Title is drawn inside a rectangle inset 14 px on each side and vertically
                    // centered; longer names are clipped by the rectangle.
                    e.Graphics.DrawString(cr.Name ?? "", FList, tb, textRect, sf);
                }
            };

            // Clicking any category card, including the one already selected, goes through
            // SelectCategory, which reloads its items and clears the item highlight.
            card.Click += (s, e) => SelectCategory(cr);

            card.MouseEnter += (s, e) =>
            {
                isHover = true;
                // Invalidate forces a repaint so the hover background appears immediately.
                card.Invalidate();
            };
            card.MouseLeave += (s, e) =>
            {
                isHover = false;
                card.Invalidate();
            };

            return card;
        }

        /// <summary>
        /// Central switch for the current category. It stores the row for the edit dialog, sets the
        /// id (0 for null), clears the item highlight, reloads the item cards from the database and
        /// repaints all cards. The text box and _amount are not touched, so items from several
        /// categories can be combined.
        /// </summary>
        private void SelectCategory(CatRow cr)
        {
            _currentCatRow = cr;
            _currentCategoryId = cr != null ? cr.CategoryID : 0;
            _selectedItemId = 0;

            LoadItems(_currentCategoryId);
            InvalidateCards();
        }

        /// <summary>
        /// Replaces the item cards with those of one category. It clears the panel and the
        /// highlight first, so an id of 0 or below leaves an empty panel without querying. Ordering
        /// follows the same rule as categories, but the MAX(Sort) test is limited to the requested
        /// category, so one category can be sorted by Sort while another is sorted by ItemID.
        /// </summary>
        private void LoadItems(int categoryId)
        {
            _flowItems.Controls.Clear();
            _selectedItemId = 0;
            if (categoryId <= 0) return;

            var items = new List<ItemRow>();
            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = @"
SELECT ItemID, CategoryID, Name, Amount, Sort
FROM dbo.CondimentItem
WHERE CategoryID=@cid
ORDER BY
    CASE 
        WHEN (SELECT MAX(ISNULL(Sort,0)) FROM dbo.CondimentItem WHERE CategoryID=@cid) > 0
             THEN CASE WHEN ISNULL(Sort,0) = 0 THEN 2147483647 ELSE ISNULL(Sort,0) END
        ELSE ItemID
    END,
    ItemID;
";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // @cid appears twice in the SQL, in the WHERE clause and in the MAX subquery;
                    // one parameter serves both.
                    cmd.Parameters.AddWithValue("@cid", categoryId);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            items.Add(new ItemRow
                            {
                                ItemID = Convert.ToInt32(rd["ItemID"]),
                                CategoryID = Convert.ToInt32(rd["CategoryID"]),
                                Name = Convert.ToString(rd["Name"]) ?? "",
                                Amount = Convert.ToDecimal(rd["Amount"]),
                                Sort = Convert.ToInt32(rd["Sort"])
                            });
                        }
                    }
                }
            }

            // Cards are added in query order, which the left-to-right wrapping flow turns into
            // rows of four.
            foreach (var it in items)
            {
                _flowItems.Controls.Add(BuildItemCard(it));
            }

            // ✅ 加载后马上统一尺寸
            UpdateCardSizes();
        }

        /// <summary>
        /// Builds one item card in the same style as the category cards. The 8 px margin here is
        /// what UpdateCardSizes assumes. Clicking it both highlights the card and appends the item
        /// to the result.
        /// </summary>
        private Control BuildItemCard(ItemRow it)
        {
            var card = new Panel
            {
                Width = 220,
                Height = ItemCardMinHeight,
                MinimumSize = new Size(120, ItemCardMinHeight),
                BackColor = CCardBg,
                Margin = new Padding(8),
                Cursor = Cursors.Hand,
                Tag = it
            };

            bool isHover = false;

            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                // Highlight is decided at paint time from _selectedItemId, so only the most
                // recently clicked card is shown as selected.
                bool selected = (it.ItemID == _selectedItemId);

                var bg = selected ? CSelectedBg : (isHover ? CHover : CCardBg);
                var border = selected ? CPrimary : CBorder;

                using (var b = new SolidBrush(bg))
                using (var p = new Pen(border, selected ? 2 : 1))
                {
                    e.Graphics.FillRectangle(b, rect);
                    e.Graphics.DrawRectangle(p, rect);
                }

                // left aligned title
                int amountW = (it.Amount != 0m) ? 56 : 0; // 右侧金额留位
                // When the card shows an amount, 56 px are reserved for it on the right. For a 198
                // px wide card the title gets 198 - 28 - 56 = 114 px.
                var titleRect = new Rectangle(14, 0, card.Width - 28 - amountW, card.Height);

                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center
                })
                using (var tb = new SolidBrush(CText))
                {
                    e.Graphics.DrawString(it.Name ?? "", FCardTitle, tb, titleRect, sf);
                }

                // right-aligned amount (+/-), small and same item card
                if (it.Amount != 0m)
                {
                    // Sign and absolute value are formatted separately so positive amounts also
                    // show a sign: 1.5 becomes "+1.50" and -2 becomes "-2.00". The "0.00" format
                    // uses the current culture's decimal separator.
                    string sign = it.Amount >= 0 ? "+" : "-";
                    decimal abs = Math.Abs(it.Amount);
                    string amtText = $"{sign}{abs:0.00}";

                    // Fixed 56x20 box anchored 14 px from the right and 10 px from the bottom; on
                    // a 198x74 card it starts at x = 128, y = 44.
                    var amtRect = new Rectangle(card.Width - 14 - 56, card.Height - 10 - 20, 56, 20);

                    using (var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Far,
                        LineAlignment = StringAlignment.Far
                    })
                    using (var tb = new SolidBrush(CSubText))
                    {
                        e.Graphics.DrawString(amtText, FCardSub, tb, amtRect, sf);
                    }
                }
            };

            // Each click appends again, even for the same card, so clicking an item twice adds it
            // twice and doubles its amount in _amount.
            void choose()
            {
                _selectedItemId = it.ItemID;
                InvalidateCards();
                AppendToText(it.Name, it.Amount);
            }

            // Only the card panel handles Click. The title and amount are painted rather than
            // child controls, so the whole card surface is clickable.
            card.Click += (s, e) => choose();

            card.MouseEnter += (s, e) =>
            {
                isHover = true;
                card.Invalidate();
            };
            card.MouseLeave += (s, e) =>
            {
                isHover = false;
                card.Invalidate();
            };

            return card;
        }

        /// <summary>
        /// Appends one entry to the result box and adds the amount to the running total. An empty
        /// or blank name adds nothing, not even the amount. A nonzero amount is shown in brackets
        /// with a sign and two decimals. Entries are joined with ", ", and a blank box is replaced
        /// rather than appended to. Example: an empty box, then "Less ice" at 0 and "Pearl" at 1.5,
        /// gives "Less ice, Pearl(+1.50)" and _amount 1.5.
        /// </summary>
        private void AppendToText(string name, decimal amount)
        {
            // Focus moves to the text box first so the caret placed at the end below is visible
            // and typing continues there.
            _txtResult.Focus();

            string n = (name ?? "").Trim();
            if (string.IsNullOrEmpty(n)) return;

            string text = n;

            if (amount != 0)
            {
                string sign = amount >= 0 ? "+" : "-";
                decimal abs = Math.Abs(amount);
                text = $"{n}({sign}{abs:0.00})";
            }

            // Whitespace-only content counts as empty, so it is overwritten instead of receiving a
            // leading ", ".
            if (string.IsNullOrWhiteSpace(_txtResult.Text))
                _txtResult.Text = text;
            else
                _txtResult.AppendText(", " + text);

            // Zero amounts are skipped; negative amounts reduce the total.
            if (amount != 0)
                _amount += amount;

            // Keeps the caret at the end after setting Text, which would otherwise put it at the
            // start.
            _txtResult.SelectionStart = _txtResult.TextLength;
        }

        // =========================
        // DB ops
        // =========================
        private void DoAddCategory()
        {
            // PromptCategory returns false on Cancel or a blank name, and no row is written in
            // either case. A sort value that is not a number arrives here as 0.
            if (!PromptCategory(this, Lang.TMulti("condiment.dlg.add_category", "新增类别"), "", 0, out string name, out int sort))
                return;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = @"
INSERT INTO dbo.CondimentCategory(Name, Sort, CreateTime, UpdateTime)
VALUES(@n, @s, GETDATE(), GETDATE());";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // The name is already trimmed by PromptCategory; trimming again has no effect
                    // on the stored value.
                    cmd.Parameters.AddWithValue("@n", name.Trim());
                    cmd.Parameters.AddWithValue("@s", sort);
                    cmd.ExecuteNonQuery();
                }
            }

            // Reloading keeps the current category selected when it still exists, per the rule in
            // LoadCategories; the new card appears at its sorted position.
            LoadCategories();
        }

        private void DoEditCategory()
        {
            // Both the row and the id are checked; they are set together in SelectCategory and
            // cleared together after a delete.
            if (_currentCatRow == null || _currentCategoryId <= 0)
            {
                MessageBox.Show(this, Lang.TMulti("condiment.msg.select_category", "请先选择一个类别。"),
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog is prefilled with the current name and sort value taken from the loaded
            // row, not re-read from the database.
            if (!PromptCategory(this, Lang.TMulti("condiment.dlg.edit_category", "编辑类别"),
                _currentCatRow.Name ?? "", _currentCatRow.Sort, out string name, out int sort))
                return;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = @"
UPDATE dbo.CondimentCategory
SET Name=@n, Sort=@s, UpdateTime=GETDATE()
WHERE CategoryID=@id;";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@n", name.Trim());
                    cmd.Parameters.AddWithValue("@s", sort);
                    cmd.Parameters.AddWithValue("@id", _currentCategoryId);
                    cmd.ExecuteNonQuery();
                }
            }

            // Full reload so the renamed card shows its new name and moves if its Sort changed.
            LoadCategories();
        }

        /// <summary>
        /// Deletes the current category and all its items after confirmation. Both DELETEs run in
        /// one transaction on one connection. If either fails before Commit, disposing the
        /// uncommitted SqlTransaction rolls back, so items are never removed without their
        /// category. Afterwards the selection is cleared so LoadCategories falls back to the first
        /// remaining category.
        /// </summary>
        private void DoDeleteCategory()
        {
            if (_currentCatRow == null || _currentCategoryId <= 0)
            {
                MessageBox.Show(this, Lang.TMulti("condiment.msg.select_category", "请先选择一个类别。"),
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ok = MessageBox.Show(
                this,
                Lang.TMulti("condiment.msg.delete_category_confirm", "删除该类别会同时删除其下所有配料，确认？"),
                Lang.TMulti("common.confirm", "确认"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);

            if (ok != DialogResult.OK) return;

            // The id is copied before the statements run; the field itself is reset only after the
            // commit succeeds.
            int cid = _currentCategoryId;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                using (var tx = cn.BeginTransaction())
                {
                    // 先删子表，再删父表
                    using (var cmd1 = new SqlCommand("DELETE FROM dbo.CondimentItem WHERE CategoryID=@id;", cn, tx))
                    {
                        cmd1.Parameters.AddWithValue("@id", cid);
                        cmd1.ExecuteNonQuery();
                    }
                    using (var cmd2 = new SqlCommand("DELETE FROM dbo.CondimentCategory WHERE CategoryID=@id;", cn, tx))
                    {
                        cmd2.Parameters.AddWithValue("@id", cid);
                        cmd2.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
            }

            // Resetting before the reload makes LoadCategories select the first category instead
            // of looking for the deleted id.
            _currentCategoryId = 0;
            _currentCatRow = null;
            _flowItems.Controls.Clear();
            LoadCategories();
        }


        /// <summary>
        /// Inserts a new item into the current category and reloads that category's cards. Without
        /// a selected category it shows a hint and stops.
        /// </summary>
        private void DoAddItem()
        {
            if (_currentCategoryId <= 0)
            {
                MessageBox.Show(this, Lang.TMulti("condiment.msg.select_category", "请先选择一个类别。"),
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Defaults are an empty name, amount 0 and sort 0. A false return (Cancel or blank
            // name) skips the insert.
            if (!PromptItem(this, Lang.TMulti("condiment.dlg.add_item", "新增配料"),
                "", 0m, 0, out string name, out decimal amount, out int sort))
                return;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = @"
INSERT INTO dbo.CondimentItem(CategoryID, Name, Amount, Sort, CreateTime, UpdateTime)
VALUES(@cid, @n, @a, @s, GETDATE(), GETDATE());";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@cid", _currentCategoryId);
                    cmd.Parameters.AddWithValue("@n", name.Trim());
                    // The amount has already been parsed by PromptItem and falls back to 0 when it
                    // cannot be parsed.
                    cmd.Parameters.AddWithValue("@a", amount);
                    cmd.Parameters.AddWithValue("@s", sort);
                    cmd.ExecuteNonQuery();
                }
            }

            // Only the item list is reloaded, which also clears the item highlight; the category
            // list is untouched.
            LoadItems(_currentCategoryId);
        }

        /// <summary>
        /// Updates the highlighted item. With no category it returns silently; with no highlighted
        /// card it shows a hint. The card's row supplies the dialog defaults and the ItemID key.
        /// </summary>
        private void DoEditItem()
        {
            if (_currentCategoryId <= 0) return;

            var selected = GetSelectedItem();
            if (selected == null)
            {
                MessageBox.Show(this, Lang.TMulti("condiment.msg.select_item", "请选择一个配料卡片。"),
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!PromptItem(this, Lang.TMulti("condiment.dlg.edit_item", "编辑配料"),
                selected.Name, selected.Amount, selected.Sort,
                out string name, out decimal amount, out int sort))
                return;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = @"
UPDATE dbo.CondimentItem
SET Name=@n, Amount=@a, Sort=@s, UpdateTime=GETDATE()
WHERE ItemID=@id;";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@n", name.Trim());
                    // Parameters are bound by name, so their order here does not have to follow
                    // the SQL text.
                    cmd.Parameters.AddWithValue("@s", sort);
                    cmd.Parameters.AddWithValue("@a", amount);
                    cmd.Parameters.AddWithValue("@id", selected.ItemID);
                    cmd.ExecuteNonQuery();
                }
            }

            // The reload resets _selectedItemId to 0, so the edited card is no longer highlighted
            // afterwards.
            LoadItems(_currentCategoryId);
        }

        /// <summary>
        /// Deletes the highlighted item after an OK/Cancel confirmation, then reloads the current
        /// category's cards. Text already appended to the result box and the running total are left
        /// as they are.
        /// </summary>
        private void DoDeleteItem()
        {
            if (_currentCategoryId <= 0) return;

            var selected = GetSelectedItem();
            if (selected == null)
            {
                MessageBox.Show(this, Lang.TMulti("condiment.msg.select_item", "请选择一个配料卡片。"),
                    Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ok = MessageBox.Show(this, Lang.TMulti("condiment.msg.delete_item_confirm", "确认删除该配料？"),
                Lang.TMulti("common.confirm", "确认"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (ok != DialogResult.OK) return;

            using (var cn = new SqlConnection(_connStr))
            {
                cn.Open();
                string sql = "DELETE FROM dbo.CondimentItem WHERE ItemID=@id;";
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@id", selected.ItemID);
                    cmd.ExecuteNonQuery();
                }
            }

            LoadItems(_currentCategoryId);
        }

        /// <summary>
        /// Finds the loaded row whose ItemID equals _selectedItemId by scanning the cards' Tag
        /// values. It returns null when no card matches, which is the case after LoadItems or Clear
        /// reset the id to 0 as long as real ItemIDs are nonzero.
        /// </summary>
        private ItemRow GetSelectedItem()
        {
            foreach (Control c in _flowItems.Controls)
            {
                if (c.Tag is ItemRow it && it.ItemID == _selectedItemId)
                    return it;
            }
            return null;
        }

        // ================= Prompt dialogs =================
        private static string PromptText(IWin32Window owner, string title, string label, string def)
        {
            // Generic single-field prompt. It returns the text as entered (not trimmed) on OK and
            // an empty string on Cancel, so a caller cannot tell Cancel apart from an empty entry.
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(420, 150);
                dlg.BackColor = Color.White;
                dlg.Font = new Font("Segoe UI", 10f);

                var lab = new Label
                {
                    Text = label,
                    AutoSize = false,
                    Dock = DockStyle.Top,
                    Height = 34,
                    Padding = new Padding(12, 10, 12, 0)
                };
                dlg.Controls.Add(lab);

                var tb = new TextBox
                {
                    Text = def ?? "",
                    Dock = DockStyle.Top,
                    Height = 30,
                    Margin = new Padding(12)
                };
                tb.Location = new Point(12, 44);
                tb.Width = dlg.ClientSize.Width - 24;
                dlg.Controls.Add(tb);

                var panel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 52,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(12, 10, 12, 10)
                };
                dlg.Controls.Add(panel);

                var btnOk = new Button { Text = Lang.TMulti("common.ok", "确定"), Width = 90, Height = 32, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                panel.Controls.Add(btnOk);
                panel.Controls.Add(btnCancel);

                // AcceptButton and CancelButton map Enter and Escape to the two buttons, whose
                // DialogResult values end ShowDialog.
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                dlg.Shown += (s, e) =>
                {
                    // Focusing and selecting all in Shown lets typing replace the default text
                    // right away.
                    tb.Focus();
                    tb.SelectAll();
                };

                // The text box is read after ShowDialog returns but before the using block
                // disposes the form.
                return dlg.ShowDialog(owner) == DialogResult.OK ? (tb.Text ?? "") : "";
            }
        }

        /// <summary>
        /// Modal two-field dialog for a category. It returns true only on OK with a non-blank name,
        /// and name comes back trimmed. A sort value that does not parse as int becomes 0. For
        /// example "abc" gives 0, which LoadCategories places after all positive Sort values
        /// whenever any exist.
        /// </summary>
        private bool PromptCategory(IWin32Window owner, string title, string defName, int defSort,
            out string name, out int sort)
        {
            // The out parameters must be assigned on every path, including the early false
            // returns.
            name = "";
            sort = 0;

            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(420, 170);
                dlg.BackColor = Color.White;
                dlg.Font = new Font("Segoe UI", 10f);

                var panel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(16, 14, 16, 10)
                };
                dlg.Controls.Add(panel);

                var tbl = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    ColumnCount = 2,
                    RowCount = 2,
                    AutoSize = true
                };
                // A 60 px label column plus a 260 px input column; the text boxes' 260 px
                // MaximumSize matches the second column.
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                panel.Controls.Add(tbl);

                var lab1 = new Label { Text = Lang.TMulti("common.name", "名称"), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
                var tbName = new TextBox
                {
                    Text = defName ?? "",
                    Dock = DockStyle.Fill
                };
                // A height of 0 in MaximumSize means no height limit; only the width is capped.
                tbName.MaximumSize = new Size(260, 0);

                var lab2 = new Label { Text = Lang.TMulti("common.sort", "排序"), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
                var tbSort = new TextBox
                {
                    Text = defSort.ToString(),
                    Dock = DockStyle.Fill
                };
                tbSort.MaximumSize = new Size(260, 0);

                tbl.Controls.Add(lab1, 0, 0);
                tbl.Controls.Add(tbName, 1, 0);
                tbl.Controls.Add(lab2, 0, 1);
                tbl.Controls.Add(tbSort, 1, 1);

                var panelBtn = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 56,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(12, 10, 12, 10)
                };
                dlg.Controls.Add(panelBtn);

                var btnOk = new Button { Text = Lang.TMulti("common.ok", "确定"), Width = 90, Height = 32, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                panelBtn.Controls.Add(btnOk);
                panelBtn.Controls.Add(btnCancel);

                // Enter confirms and Escape cancels, the same as in PromptText.
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                dlg.Shown += (s, e) =>
                {
                    tbName.Focus();
                    tbName.SelectAll();
                };

                // The dialog is owned by the picker, so it is modal to it and centered over it by
                // CenterParent.
                var r = dlg.ShowDialog(owner);
                if (r != DialogResult.OK) return false;

                name = (tbName.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)) return false;

                // On a failed parse TryParse leaves sort at 0, and the explicit assignment makes
                // that fallback visible.
                if (!int.TryParse((tbSort.Text ?? "").Trim(), out sort))
                    sort = 0;

                return true;
            }
        }

        /// <summary>
        /// Three-field variant for items with the same return rule as PromptCategory: true only on
        /// OK with a non-blank, trimmed name. Amount and sort fall back to 0 when they do not
        /// parse.
        /// </summary>
        private bool PromptItem(IWin32Window owner, string title, string defName, decimal defAmount, int defSort,
            out string name, out decimal amount, out int sort)
        {
            name = "";
            amount = 0m;
            sort = 0;

            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(460, 220);
                dlg.BackColor = Color.White;
                dlg.Font = new Font("Segoe UI", 10f);

                var panel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(16, 14, 16, 10)
                };
                dlg.Controls.Add(panel);

                var tbl = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    ColumnCount = 2,
                    RowCount = 3,
                    AutoSize = true
                };
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                panel.Controls.Add(tbl);

                var lab1 = new Label { Text = Lang.TMulti("common.name", "名称"), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
                var tbName = new TextBox
                {
                    Text = defName ?? "",
                    Dock = DockStyle.Fill
                };
                tbName.MaximumSize = new Size(260, 0);

                var lab2 = new Label { Text = Lang.TMulti("common.amount", "金额"), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
                var tbAmt = new TextBox
                {
                    Text = defAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    Dock = DockStyle.Fill
                };
                tbAmt.MaximumSize = new Size(260, 0);

                var lab3 = new Label { Text = Lang.TMulti("common.sort", "排序"), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
                var tbSort = new TextBox
                {
                    Text = defSort.ToString(),
                    Dock = DockStyle.Fill
                };
                tbSort.MaximumSize = new Size(260, 0);

                tbl.Controls.Add(lab1, 0, 0);
                tbl.Controls.Add(tbName, 1, 0);
                tbl.Controls.Add(lab2, 0, 1);
                tbl.Controls.Add(tbAmt, 1, 1);
                tbl.Controls.Add(lab3, 0, 2);
                tbl.Controls.Add(tbSort, 1, 2);

                // The hint is positioned absolutely, to the right of the 320 px of table columns
                // and roughly level with the amount row. It sits in the same panel as the table,
                // not inside it.
                var hint = new Label
                {
                    Text = Lang.TMulti("condiment.hint.amount_zero", "（金额可为 0）"),
                    AutoSize = true,
                    ForeColor = CSubText,
                    Location = new Point(328, 64)
                };
                panel.Controls.Add(hint);

                var panelBtn = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 56,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(12, 10, 12, 10)
                };
                dlg.Controls.Add(panelBtn);

                var btnOk = new Button { Text = Lang.TMulti("common.ok", "确定"), Width = 90, Height = 32, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                panelBtn.Controls.Add(btnOk);
                panelBtn.Controls.Add(btnCancel);

                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                dlg.Shown += (s, e) =>
                {
                    tbName.Focus();
                    tbName.SelectAll();
                };

                var r = dlg.ShowDialog(owner);
                if (r != DialogResult.OK) return false;

                name = (tbName.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)) return false;

                // Commas are turned into dots before an invariant-culture parse, so "1,5" reads as
                // 1.5 and "-2" as -2. Input holding both separators, such as "1,234.50", becomes
                // "1.234.50", fails to parse and gives 0.
                if (!decimal.TryParse((tbAmt.Text ?? "").Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out amount))
                    amount = 0m;

                // Sort accepts plain integers only. Blank input and input that does not parse give
                // 0.
                if (!int.TryParse((tbSort.Text ?? "").Trim(), out sort))
                    sort = 0;

                return true;
            }
        }
    }
}
