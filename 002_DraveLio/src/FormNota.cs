/*
 * Windows Forms window for browsing and maintaining dated records grouped by category in a SQL
 * Server database. The left panel shows the active rows of dbo.NotaCategory as buttons. The right
 * grid shows the dbo.NotaItem rows of the selected category, limited to the date range in the top
 * banner unless all-time mode is on. The constructor only builds controls; OnShown sets the
 * splitter, loads categories (choosing the first one when none is selected), sets today's range
 * and runs the first query. _selectedCategoryId, _allTime and the two date pickers are the state
 * every QueryList call reads, and each add, edit or delete writes through its own short-lived
 * connection and then reloads what it changed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormNota : Form
    {
        /// <summary>
        /// Each query or write opens a new SqlConnection from this string inside a using block; no
        /// connection is kept between calls.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Passed to the record editor. The constructor trims it, or replaces a null or blank value
        /// with a localized default.
        /// </summary>
        private readonly string _currentUserName;

        private Panel topBanner;
        private SplitContainer split;
        private FlowLayoutPanel flpCats;
        private Panel leftBottomBar;
        private DataGridView dgv;
        private Label _lblStatsCount;
        private Label _lblStatsTotal;

        private DateTimePicker dtFrom, dtTo;
        private Button btnQuery, btnToday, btnWeek, btnMonth, btnAllTime;

        /// <summary>
        /// When true, QueryList drops the date conditions and disables both pickers. Query, Today,
        /// This week and This month set it back to false before querying.
        /// </summary>
        private bool _allTime = false;

        private Button btnAdd, btnEdit, btnDel;
        private Button btnCatAdd, btnCatEdit, btnCatDel;

        /// <summary>
        /// Active categories from the last LoadCategories. EditCategory also reads the current name
        /// from these rows to prefill its prompt.
        /// </summary>
        private DataTable _dtCat;
        /// <summary>
        /// Rows bound to the grid by the last QueryList; UpdateStats counts them and sums their
        /// Amount column.
        /// </summary>
        private DataTable _dtList;

        /// <summary>
        /// Category whose records the grid shows; null makes QueryList unbind the grid.
        /// LoadCategories fills it with the first category when it is null, so AddCategory and
        /// DeleteCategory clear it to fall back to the first category.
        /// </summary>
        private int? _selectedCategoryId = null;

        /// <summary>
        /// Lets ApplySplitRatio force the splitter position only on its first run; after that a
        /// splitter the user dragged is kept unless the right panel gets too narrow.
        /// </summary>
        private bool _splitRatioAppliedOnce = false;

        // ✅ 统一样式
        private readonly Color CPrimary = Color.FromArgb(0, 122, 255);
        private readonly Color CBorder = Color.FromArgb(229, 229, 234);
        private readonly Color CText = Color.FromArgb(28, 28, 30);
        private readonly Color CHover = Color.FromArgb(245, 245, 247);
        private readonly Font FBase = new Font("Segoe UI", 10f);

        public FormNota(string connStr, string currentUserName)
        {
            _connStr = connStr;
            _currentUserName = string.IsNullOrWhiteSpace(currentUserName) ? Lang.TMulti("common.system", "系统") : currentUserName.Trim();
            // Only builds controls; no database access happens until OnShown.
            InitializeUI();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Copies the owner's icon. Any exception is swallowed so a missing icon cannot stop
            // the data from loading.
            try
            {
                if (Owner != null && Owner.Icon != null)
                    Icon = Owner.Icon;
            }
            catch
            {
            }

            // ✅ 确保左右比例一定在 OnShown 之后执行（此时 split.Panel2.Width 才是稳定的）
            ApplySplitRatio();

            // Categories must load before QueryList, which shows nothing while no category is
            // selected. LoadCategories selects the first one if needed.
            LoadCategories();

            // Every opening starts in ranged mode on today's date.
            _allTime = false;
            SetTodayFilter();
            QueryList();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The handle check keeps this from running before the split control has a window.
            // Until then OnShown does the first call.
            if (split != null && split.IsHandleCreated)
                ApplySplitRatio();
        }

        private void InitializeUI()
        {
            Text = Lang.TMulti("nota.title", "备忘录");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 700);
            MinimumSize = new Size(1220, 700);
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            // Banner controls use fixed pixel positions, and automatic scaling is turned off so
            // those positions stay as written.
            AutoScaleMode = AutoScaleMode.None;
            // KeyPreview sends key presses to the form before the focused child control, so Escape
            // closes the window wherever focus is.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };

            BuildTopBanner();

            split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                SplitterWidth = 6,
                BackColor = Color.White,
                FixedPanel = FixedPanel.None
            };

            // The Fill control is added before the Top control: WinForms docks controls from the
            // end of the collection backwards, so the banner claims the top strip first and the
            // split fills what is left.
            Controls.Add(split);
            Controls.Add(topBanner);

            // Both builders add controls into split.Panel1 and split.Panel2, so split must already
            // exist.
            BuildLeft();
            BuildRight();
        }

        // ================= 顶部条 =================
        private void BuildTopBanner()
        {
            // The left-hand filter controls use absolute Locations inside this 56-pixel strip.
            // Only the three right-anchored record buttons are repositioned on resize.
            topBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = Color.White,
                Padding = new Padding(12, 10, 12, 10)
            };

            Label lbl = new Label
            {
                Text = Lang.TMulti("nota.daterange", "日期范围"),
                AutoSize = true,
                ForeColor = CText,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location = new Point(0, 16)
            };
            topBanner.Controls.Add(lbl);

            dtFrom = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Width = 120,
                Location = new Point(86, 12)
            };
            topBanner.Controls.Add(dtFrom);

            Label lblTo = new Label
            {
                Text = Lang.TMulti("nota.to", "至"),
                AutoSize = true,
                ForeColor = CText,
                Location = new Point(214, 16)
            };
            topBanner.Controls.Add(lblTo);

            dtTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Width = 120,
                Location = new Point(244, 12)
            };
            topBanner.Controls.Add(dtTo);

            btnQuery = MakeBtn(Lang.TMulti("nota.btn.query", "查询"), 76);
            btnQuery.Location = new Point(374, 10);
            // Query keeps whatever dates are in the pickers and only leaves all-time mode.
            btnQuery.Click += (s, e) =>
            {
                _allTime = false;
                QueryList();
            };
            topBanner.Controls.Add(btnQuery);

            btnToday = MakeBtn(Lang.TMulti("nota.btn.today", "今天"), 70);
            btnToday.Location = new Point(456, 10);
            btnToday.Click += (s, e) =>
            {
                _allTime = false;
                SetTodayFilter();
                QueryList();
            };
            topBanner.Controls.Add(btnToday);

            btnWeek = MakeBtn(Lang.TMulti("nota.btn.week", "本周"), 76);
            btnWeek.Location = new Point(534, 10);
            btnWeek.Click += (s, e) =>
            {
                _allTime = false;
                SetWeekFilter();
                QueryList();
            };
            topBanner.Controls.Add(btnWeek);

            btnMonth = MakeBtn(Lang.TMulti("nota.btn.month", "本月"), 76);
            btnMonth.Location = new Point(616, 10);
            btnMonth.Click += (s, e) =>
            {
                _allTime = false;
                SetMonthFilter();
                QueryList();
            };
            topBanner.Controls.Add(btnMonth);

            btnAllTime = MakeBtn(Lang.TMulti("nota.btn.alltime", "所有时间"), 96);
            btnAllTime.Location = new Point(698, 10);
            // All-time leaves the picker values as they are; QueryList greys them out, and any
            // other date button re-enables them.
            btnAllTime.Click += (s, e) =>
            {
                _allTime = true;
                QueryList();
            };
            topBanner.Controls.Add(btnAllTime);

            // Add, Edit and Delete get no fixed Location; LayoutTopRightButtons places them
            // against the right edge.
            btnAdd = MakeBtn(Lang.TMulti("nota.btn.add", "＋ 新增"), 92);
            btnAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAdd.Click += (s, e) => AddItem();

            btnEdit = MakeBtn(Lang.TMulti("nota.btn.edit", "编辑"), 76);
            btnEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnEdit.Click += (s, e) => EditItem();

            btnDel = MakeBtn(Lang.TMulti("nota.btn.del", "删除"), 76);
            btnDel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDel.ForeColor = Color.FromArgb(255, 59, 48);
            btnDel.Click += (s, e) => DeleteItem();

            topBanner.Controls.Add(btnAdd);
            topBanner.Controls.Add(btnEdit);
            topBanner.Controls.Add(btnDel);

            // Run once now for the initial width, then again on every banner resize.
            LayoutTopRightButtons();
            topBanner.Resize += (s, e) => LayoutTopRightButtons();
        }

        private void LayoutTopRightButtons()
        {
            // Places the buttons from the right edge inward (Delete, then Edit, then Add) with a
            // 10-pixel margin and 8-pixel gaps. Example with a 1200-pixel banner: right starts at
            // 1190, Delete (76) sits at 1114, right becomes 1106, Edit (76) sits at 1030, right
            // becomes 1022, Add (92) sits at 930.
            int right = topBanner.ClientSize.Width - 10;
            int y = 10;

            btnDel.Location = new Point(right - btnDel.Width, y);
            right -= (btnDel.Width + 8);

            btnEdit.Location = new Point(right - btnEdit.Width, y);
            right -= (btnEdit.Width + 8);

            btnAdd.Location = new Point(right - btnAdd.Width, y);
        }

        // ================= 左右比例 =================
        private void ApplySplitRatio()
        {
            if (split == null)
                return;

            // The left panel targets 12% of the width, at least 160 pixels, while the right panel
            // keeps at least 520. Example: width 1200 gives 144, raised to 160, leaving 1040 on
            // the right, which is above 520, so 160 is used.
            double ratio = 0.12;
            int totalW = split.ClientSize.Width;
            if (totalW <= 0)
                return;

            int leftW = (int)(totalW * ratio);
            int minLeft = 160;
            int minRight = 520;

            if (leftW < minLeft)
                leftW = minLeft;
            if (totalW - leftW < minRight)
                leftW = totalW - minRight;

            // The minimum sizes are set on every call, so the user cannot drag either panel below
            // them.
            split.Panel1MinSize = minLeft;
            split.Panel2MinSize = minRight;

            // The first call always applies leftW and records that it did, so later resizes do not
            // undo a position the user chose.
            if (!_splitRatioAppliedOnce)
            {
                split.SplitterDistance = leftW;
                _splitRatioAppliedOnce = true;
                return;
            }

            // After the first call, the splitter moves back to the computed width only when the
            // right panel has shrunk below 520 pixels.
            if (split.Panel2.Width < minRight)
                split.SplitterDistance = leftW;
        }

        // ================= 左侧分类 =================
        private void BuildLeft()
        {
            split.Panel1.BackColor = Color.White;

            // Category buttons stack one per row from the top, with scrolling when there are more
            // than fit.
            flpCats = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(10, 10, 10, 10),
                BackColor = Color.White
            };

            leftBottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 8)
            };

            // All three category buttons act on _selectedCategoryId, the category last clicked in
            // the list.
            btnCatAdd = MakeIconBtn("+");
            btnCatAdd.Click += (s, e) => AddCategory();

            btnCatEdit = MakeIconBtn("✎");
            btnCatEdit.Click += (s, e) => EditCategory();

            btnCatDel = MakeIconBtn("🗑");
            btnCatDel.Click += (s, e) => DeleteCategory();

            FlowLayoutPanel wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            wrap.Controls.Add(btnCatAdd);
            wrap.Controls.Add(btnCatEdit);
            wrap.Controls.Add(btnCatDel);

            leftBottomBar.Controls.Add(wrap);

            // Fill is added before Bottom for the same docking reason as in InitializeUI, so the
            // action bar keeps the bottom strip.
            split.Panel1.Controls.Add(flpCats);
            split.Panel1.Controls.Add(leftBottomBar);
        }

        // ================= 右侧表格 =================
        private void BuildRight()
        {
            split.Panel2.BackColor = Color.White;

            // The grid is read-only with single full-row selection; all changes go through the
            // editor dialog. AutoGenerateColumns is off, so only the columns from BuildGridColumns
            // appear.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoGenerateColumns = false
            };

            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersHeight = 35;
            dgv.RowTemplate.Height = 35;

            // ✅ 单行显示，不换行
            dgv.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

            // A header double-click has row index -1 and is ignored; a data-row double-click opens
            // that row in the editor.
            dgv.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0)
                    EditItem();
            };

            BuildGridColumns();

            // Strip under the grid for the record count and the Amount total that UpdateStats
            // fills in after each query.
            Panel gridStats = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 35,
                BackColor = Color.White,
                Padding = new Padding(10, 6, 10, 6)
            };
            _lblStatsCount = new Label
            {
                AutoSize = true,
                ForeColor = CText,
                Text = Lang.TMulti("nota.stats.count", "条数：0")
            };
            _lblStatsTotal = new Label
            {
                AutoSize = true,
                ForeColor = CText,
                Text = Lang.TMulti("nota.stats.total", "总金额：0.00"),
                Left = 200
            };
            gridStats.Controls.Add(_lblStatsCount);
            gridStats.Controls.Add(_lblStatsTotal);

            // Grid first, stats strip second, so the Bottom strip docks before the grid fills the
            // rest.
            split.Panel2.Controls.Add(dgv);
            split.Panel2.Controls.Add(gridStats);
        }

        /// <summary>
        /// Each column binds by DataPropertyName, so these names must match the columns selected in
        /// QueryList. Clearing first lets a repeat call start fresh.
        /// </summary>
        private void BuildGridColumns()
        {
            dgv.Columns.Clear();

            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", DataPropertyName = "Title", HeaderText = Lang.TMulti("nota.col.title", "名称"), Width = 200 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Party", DataPropertyName = "Party", HeaderText = Lang.TMulti("nota.col.party", "电话"), Width = 180 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Amount",
                DataPropertyName = "Amount",
                HeaderText = Lang.TMulti("nota.col.amount", "金额"),
                Width = 100,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "0.00" }
            });
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "NotaDate",
                DataPropertyName = "NotaDate",
                HeaderText = Lang.TMulti("nota.col.date", "日期"),
                Width = 150,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd HH:mm" }
            });
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Content",
                DataPropertyName = "Content",
                HeaderText = Lang.TMulti("nota.col.content", "内容"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "OurSide", DataPropertyName = "OurSide", HeaderText = Lang.TMulti("nota.col.operator", "操作人员"), Width = 140 });
            // Hidden, but it carries the record key that CurrentNotaId reads for edit and delete.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "NotaID", DataPropertyName = "NotaID", Visible = false });
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CreateTime",
                DataPropertyName = "CreateTime",
                HeaderText = Lang.TMulti("nota.col.createtime", "创建时间"),
                Width = 150,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd HH:mm" }
            });
        }

        // ================= 工具座 =================
        private Button MakeBtn(string text, int w) =>
            new Button
            {
                Text = text,
                Width = w,
                Height = 32,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = CBorder,
                    MouseOverBackColor = CHover
                }
            };

        private Button MakeIconBtn(string text) =>
            new Button
            {
                Text = text,
                Width = 42,
                Height = 36,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 10, 0),
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = CBorder,
                    MouseOverBackColor = CHover
                }
            };

        /// <summary>
        /// Width comes from the left panel's width when the button is built, minus 30 and never
        /// below 140. Example: a 160-pixel panel gives 140, a 200-pixel panel gives 170. Later
        /// splitter moves do not resize existing buttons.
        /// </summary>
        private Button MakeCatButton(string text, int categoryId)
        {
            // 使用左侧面板宽度，确保铺满
            int panelW = split.Panel1.Width;
            int btnW = Math.Max(140, panelW - 30);

            // Tag holds the category id, which RefreshCatButtonStyles reads back to find the
            // selected button.
            Button b = new Button
            {
                Text = text,
                Width = btnW,
                Height = 42,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
                ForeColor = CText,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Tag = categoryId,
                Margin = new Padding(0, 0, 0, 10),
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = CBorder,
                    MouseOverBackColor = CHover
                }
            };

            // Selecting a category keeps the current date range or all-time mode and requeries.
            b.Click += (s, e) =>
            {
                _selectedCategoryId = categoryId;
                RefreshCatButtonStyles();
                QueryList();
            };

            return b;
        }

        /// <summary>
        /// Only the button whose Tag equals _selectedCategoryId gets the highlight colors. All
        /// others are reset, so with no selection every button looks plain.
        /// </summary>
        private void RefreshCatButtonStyles()
        {
            foreach (Control c in flpCats.Controls)
            {
                if (c is Button b)
                {
                    int cid = Convert.ToInt32(b.Tag);
                    bool on = _selectedCategoryId.HasValue && _selectedCategoryId.Value == cid;

                    if (on)
                    {
                        b.BackColor = Color.FromArgb(232, 242, 255);
                        b.ForeColor = CPrimary;
                        b.FlatAppearance.BorderColor = Color.FromArgb(190, 220, 255);
                    }
                    else
                    {
                        b.BackColor = Color.White;
                        b.ForeColor = CText;
                        b.FlatAppearance.BorderColor = CBorder;
                    }
                }
            }
        }

        // ================= 日期快捷 =================
        private void SetTodayFilter()
        {
            // The same day at both ends. QueryList's exclusive end at the next midnight still
            // covers the whole day.
            DateTime today = DateTime.Today;
            dtFrom.Value = today;
            dtTo.Value = today;
        }

        private void SetWeekFilter()
        {
            DateTime today = DateTime.Today;

            // 周一为一周开始
            int diff = (7 + (int)today.DayOfWeek - (int)DayOfWeek.Monday) % 7;
            DateTime weekStart = today.AddDays(-diff);
            // Monday plus six days is the Sunday that ends the week.
            DateTime weekEnd = weekStart.AddDays(6);

            dtFrom.Value = weekStart;
            dtTo.Value = weekEnd;
        }

        private void SetMonthFilter()
        {
            DateTime today = DateTime.Today;
            DateTime monthStart = new DateTime(today.Year, today.Month, 1);
            // One month after the 1st, minus one day, is the last day of the current month,
            // whether it has 28, 29, 30 or 31 days.
            DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

            dtFrom.Value = monthStart;
            dtTo.Value = monthEnd;
        }

        // ================= 数据：分类 =================
        private void LoadCategories()
        {
            // Only active categories, ordered by Sort and then Name. AddCategory inserts with Sort
            // 999, so new categories come after those with lower Sort values.
            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                string sql = @"
SELECT CategoryID, Name, Sort
FROM dbo.NotaCategory
WHERE IsActive=1
ORDER BY Sort, Name;";
                SqlCommand cmd = new SqlCommand(sql, con);
                _dtCat = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    da.Fill(_dtCat);
            }

            // The old buttons are removed before the rebuild, so a reload never shows duplicates.
            flpCats.Controls.Clear();

            // When no active category exists, the panel stays empty and the selection is left
            // unchanged.
            if (_dtCat.Rows.Count > 0)
            {
                // An existing selection is kept across reloads; only a null selection falls back
                // to the first row.
                if (!_selectedCategoryId.HasValue)
                    _selectedCategoryId = Convert.ToInt32(_dtCat.Rows[0]["CategoryID"]);

                foreach (DataRow r in _dtCat.Rows)
                {
                    int id = Convert.ToInt32(r["CategoryID"]);
                    // Convert.ToString turns a DBNull name into an empty string, so a category
                    // with no name still gets a button.
                    string name = Convert.ToString(r["Name"] ?? "");
                    flpCats.Controls.Add(MakeCatButton(name, id));
                }

                RefreshCatButtonStyles();
            }
        }

        // ================= 数据：列表 =================
        private void QueryList()
        {
            // With no category the grid is unbound and the query is skipped, and the stats labels
            // keep their previous text.
            if (!_selectedCategoryId.HasValue)
            {
                dgv.DataSource = null;
                return;
            }

            // Only the date parts are used, so any time of day in the pickers is ignored.
            DateTime dFrom = dtFrom.Value.Date;
            DateTime dTo = dtTo.Value.Date;
            // An end date earlier than the start is pulled up to the start, and the picker is
            // updated to show the correction.
            if (dTo < dFrom)
            {
                // 自动修正
                dTo = dFrom;
                dtTo.Value = dFrom;
            }

            // The end is exclusive at midnight after the last day, so records with any time on
            // that day are included. Example: from and to on the same day select rows from that
            // midnight up to, but not including, the next midnight.
            DateTime dToEnd = dTo.AddDays(1); // [from, toEnd)

            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();

                // Pickers are greyed out in all-time mode and enabled again for any ranged query.
                if (dtFrom != null)
                    dtFrom.Enabled = !_allTime;
                if (dtTo != null)
                    dtTo.Enabled = !_allTime;

                SqlCommand cmd;

                if (_allTime)
                {
                    // All-time mode uses the category condition only, with no date limits.
                    string sqlAll = @"
SELECT
    NotaID, CategoryID, NotaDate, Title, Party, Amount, OurSide, Content, CreateTime
FROM dbo.NotaItem
WHERE CategoryID=@cid
ORDER BY NotaDate ASC, NotaID ASC;";

                    cmd = new SqlCommand(sqlAll, con);
                    cmd.Parameters.AddWithValue("@cid", _selectedCategoryId.Value);
                }
                else
                {
                    // Ordering by NotaID after NotaDate gives a stable order among records with
                    // the same date.
                    string sql = @"
SELECT
    NotaID, CategoryID, NotaDate, Title, Party, Amount, OurSide, Content, CreateTime
FROM dbo.NotaItem
WHERE CategoryID=@cid
  AND NotaDate >= @from
  AND NotaDate <  @toEnd
ORDER BY NotaDate ASC, NotaID ASC;";

                    cmd = new SqlCommand(sql, con);
                    cmd.Parameters.AddWithValue("@cid", _selectedCategoryId.Value);
                    cmd.Parameters.AddWithValue("@from", dFrom);
                    cmd.Parameters.AddWithValue("@toEnd", dToEnd);
                }

                // A new table each time; assigning it to DataSource below rebinds the grid.
                _dtList = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    da.Fill(_dtList);
            }

            dgv.DataSource = _dtList;
            UpdateStats();
        }

        /// <summary>
        /// Count includes every row; the total skips null amounts and values that cannot be
        /// converted to decimal. Example: amounts 12.5, null and 7 give count 3 and total 19.50.
        /// Any exception is swallowed so the stats cannot break a query.
        /// </summary>
        private void UpdateStats()
        {
            try
            {
                int count = 0;
                decimal total = 0m;

                if (_dtList != null)
                {
                    count = _dtList.Rows.Count;
                    foreach (DataRow r in _dtList.Rows)
                    {
                        if (r == null)
                            continue;
                        if (r["Amount"] == null || r["Amount"] == DBNull.Value)
                            continue;

                        decimal v;
                        try
                        {
                            v = Convert.ToDecimal(r["Amount"]);
                        }
                        catch
                        {
                            continue;
                        }

                        total += v;
                    }
                }

                // Labels show the localized prefix followed by the number; the total always has
                // two decimals.
                if (_lblStatsCount != null)
                    _lblStatsCount.Text = Lang.TMulti("nota.stats.count", "条数：") + count.ToString();
                if (_lblStatsTotal != null)
                    _lblStatsTotal.Text = Lang.TMulti("nota.stats.total", "总金额：") + total.ToString("0.00");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the hidden NotaID cell of the current row. Returns null when there is no current
        /// row or the cell is empty, and callers then do nothing.
        /// </summary>
        private int? CurrentNotaId()
        {
            if (dgv.CurrentRow == null)
                return null;

            object o = dgv.CurrentRow.Cells["NotaID"]?.Value;
            if (o == null || o == DBNull.Value)
                return null;

            return Convert.ToInt32(o);
        }

        // ================= 操作：记录 =================
        private void AddItem()
        {
            // A new record needs a category. The editor is given a null record id, the selected
            // category and the current user name.
            if (!_selectedCategoryId.HasValue)
                return;

            using (FormNotaItemEdit f = new FormNotaItemEdit(_connStr, null, _selectedCategoryId.Value, _currentUserName))
            {
                try
                {
                    f.Icon = this.Icon;
                }
                catch
                {
                }

                // The list reloads only when the editor closes with OK.
                if (f.ShowDialog(this) == DialogResult.OK)
                    QueryList();
            }
        }

        private void EditItem()
        {
            int? nid = CurrentNotaId();
            if (!nid.HasValue)
                return;

            // Passes the current record's id together with the selected category.
            using (FormNotaItemEdit f = new FormNotaItemEdit(_connStr, nid.Value, _selectedCategoryId.Value, _currentUserName))
            {
                try
                {
                    f.Icon = this.Icon;
                }
                catch
                {
                }

                // When LoadData returns false, a not-found message is shown and the editor is
                // never displayed.
                if (!f.LoadData())
                {
                    MessageBox.Show(Lang.TMulti("nota.msg.notfound", "记录不存在或已删除。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (f.ShowDialog(this) == DialogResult.OK)
                    QueryList();
            }
        }

        private void DeleteItem()
        {
            int? nid = CurrentNotaId();
            if (!nid.HasValue)
                return;

            // Nothing is deleted unless the user answers Yes. The delete is by record id only, and
            // the list then reloads.
            DialogResult dr = MessageBox.Show(Lang.TMulti("nota.msg.confirm_del_item", "确认删除该记录？"), Lang.TMulti("common.confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes)
                return;

            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("DELETE FROM dbo.NotaItem WHERE NotaID=@id;", con);
                cmd.Parameters.AddWithValue("@id", nid.Value);
                cmd.ExecuteNonQuery();
            }

            QueryList();
        }

        // ================= 操作：分类 =================
        private void AddCategory()
        {
            // PromptText returns an empty string on cancel, so cancelling and entering a blank
            // name both stop here. The name is trimmed and inserted active, with Sort 999 and
            // server timestamps.
            string name = PromptText(Lang.TMulti("nota.cat.add", "新增分类"), Lang.TMulti("nota.cat.name", "分类名称："), "");
            if (string.IsNullOrWhiteSpace(name))
                return;

            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.NotaCategory(Name, Sort, IsActive, CreateTime, UpdateTime)
VALUES(@n, 999, 1, GETDATE(), GETDATE());", con);
                cmd.Parameters.AddWithValue("@n", name.Trim());
                cmd.ExecuteNonQuery();
            }

            // Clearing the selection makes LoadCategories select the first category after the
            // reload, and the list is queried for it.
            _selectedCategoryId = null;
            LoadCategories();
            QueryList();
        }

        private void EditCategory()
        {
            if (!_selectedCategoryId.HasValue)
                return;

            // The current name comes from the cached _dtCat rows to prefill the prompt; it stays
            // empty when the id is not found there.
            string oldName = "";
            if (_dtCat != null)
            {
                foreach (DataRow r in _dtCat.Rows)
                {
                    if (Convert.ToInt32(r["CategoryID"]) == _selectedCategoryId.Value)
                    {
                        oldName = Convert.ToString(r["Name"] ?? "");
                        break;
                    }
                }
            }

            string name = PromptText(Lang.TMulti("nota.cat.edit", "编辑分类"), Lang.TMulti("nota.cat.name", "分类名称："), oldName);
            if (string.IsNullOrWhiteSpace(name))
                return;

            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.NotaCategory SET Name=@n, UpdateTime=GETDATE()
WHERE CategoryID=@id;", con);
                cmd.Parameters.AddWithValue("@n", name.Trim());
                cmd.Parameters.AddWithValue("@id", _selectedCategoryId.Value);
                cmd.ExecuteNonQuery();
            }

            // The selection is still set, so the rebuilt buttons keep the same highlight. The grid
            // is not requeried because the category id has not changed.
            LoadCategories();
            RefreshCatButtonStyles();
        }

        private void DeleteCategory()
        {
            if (!_selectedCategoryId.HasValue)
                return;

            // Only a category with no records can be deleted. COUNT(1) over dbo.NotaItem is
            // checked before the user is even asked to confirm.
            int count = 0;
            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM dbo.NotaItem WHERE CategoryID=@id;", con);
                cmd.Parameters.AddWithValue("@id", _selectedCategoryId.Value);
                count = Convert.ToInt32(cmd.ExecuteScalar());
            }

            if (count > 0)
            {
                MessageBox.Show(Lang.TMulti("nota.msg.cat_has_items", "该分类已有内容，不能删除。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult dr = MessageBox.Show(Lang.TMulti("nota.msg.confirm_del_cat", "确认删除该分类？"), Lang.TMulti("common.confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes)
                return;

            using (SqlConnection con = new SqlConnection(_connStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("DELETE FROM dbo.NotaCategory WHERE CategoryID=@id;", con);
                cmd.Parameters.AddWithValue("@id", _selectedCategoryId.Value);
                cmd.ExecuteNonQuery();
            }

            // After deletion the first remaining category is selected; if none remain, QueryList
            // unbinds the grid.
            _selectedCategoryId = null;
            LoadCategories();
            QueryList();
        }

        // ================= 简易输入框 =================
        private string PromptText(string title, string label, string defaultValue)
        {
            // Small modal name prompt built in code and disposed by the using block once its
            // result is read.
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(360, 150);

                try
                {
                    f.Icon = this.Icon;
                }
                catch
                {
                }

                Label lb = new Label { Text = label, Left = 12, Top = 16, AutoSize = true };
                TextBox tb = new TextBox { Left = 12, Top = 44, Width = 330, Text = defaultValue ?? "" };

                Button ok = new Button
                {
                    Text = Lang.TMulti("common.ok", "确定"),
                    Left = 172,
                    Top = 92,
                    Width = 80,
                    Height = 30
                };
                Button cancel = new Button
                {
                    Text = Lang.TMulti("common.cancel", "取消"),
                    Left = 262,
                    Top = 92,
                    Width = 80,
                    Height = 30
                };

                // Both buttons set DialogResult explicitly before closing, which decides what
                // ShowDialog returns below.
                ok.Click += (s, e) =>
                {
                    f.DialogResult = DialogResult.OK;
                    f.Close();
                };
                cancel.Click += (s, e) =>
                {
                    f.DialogResult = DialogResult.Cancel;
                    f.Close();
                };

                f.Controls.Add(lb);
                f.Controls.Add(tb);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);

                // Returns the text untrimmed on OK. Cancel or closing the dialog returns an empty
                // string, and callers treat that the same as a blank name.
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text : "";
            }
        }
    }
}
