/*
 * Copies master data from a MySQL source database into a SQL Server destination through a Windows
 * Forms screen. There are six data sets: categories, products, stock, clients, suppliers and
 * vouchers. For each one, a read button loads a row count and a preview of up to 300 rows into the
 * grid. The matching import button works only after that read: it queries the whole source table
 * again, maps every row into a DataTable shaped like the destination, and passes it to a bulk
 * upsert. Each upsert checks the rows against the destination schema, bulk-copies them into a
 * session temp table on one open SqlConnection, then updates existing keys and inserts the rest.
 * The last read also decides which full data set the export button writes to an HTML-based .xls
 * file.
 */
using DraveLio.Properties;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Keeps one preview DataTable per data set plus the name of the last data set read. Those two
    /// pieces of state link the read buttons to the import and export buttons. All database work
    /// runs on the UI thread, so the form stays busy until a query or upsert returns.
    /// </summary>
    public class FormImport : Form
    {
        /// <summary>
        /// These constants fix the source database name, user, password and port. GetBohaoConnStr
        /// combines them with the host typed in the form, so only the host can change at run time.
        /// </summary>
        private const string BohaoDbName = "bohaosupermarket3";
        private const string BohaoUser = "root";
        private const string BohaoPwd = "YOUR_MYSQL_PASSWORD";
        private const int BohaoPort = 3306;

        /// <summary>
        /// Connection string for the destination SQL Server database, supplied by the caller. Every
        /// import and schema lookup opens its own SqlConnection from it.
        /// </summary>
        private readonly string _connStr;

        private Panel panelRoot;
        private Panel panelTop;
        private Panel panelMid;
        private Panel panelBottom;

        private DataGridView dgv;

        private Label lblStats;
        private Label lblHint;
        private ProgressBar progress;

        private TextBox txtHost;
        private Button btnTestConn;

        private Button btnReadCategory;
        private Button btnImportCategory;

        private Button btnReadProducts;
        private Button btnImportProducts;

        private Button btnReadStock;
        private Button btnImportStock;

        private Button btnReadClients;
        private Button btnImportClients;

        private Button btnReadSuppliers;
        private Button btnImportSuppliers;

        private Button btnReadVale;
        private Button btnImportVale;

        private Button btnExportExcel;

        /// <summary>
        /// Each table is set by the matching Read method and holds at most 300 rows. Imports only
        /// test it for null as a "read first" gate; they never import from it and always query the
        /// full source table again.
        /// </summary>
        private DataTable _dtCategory;
        private DataTable _dtProducts;
        private DataTable _dtStock;
        private DataTable _dtClients;
        private DataTable _dtSuppliers;
        private DataTable _dtVale;

        /// <summary>
        /// Set to "Category", "Products", "Stock", "Clients", "Suppliers" or "Vale" by the last
        /// successful read, and empty before any read. GetFullExportSql switches on these exact
        /// strings, so the two lists must stay in step.
        /// </summary>
        private string _currentExportType = string.Empty;

        /// <summary>
        /// Base palette for cards, borders, text and the button colours passed to MakeSimpleBtn.
        /// </summary>
        private readonly Color Bg = Color.FromArgb(248, 248, 248);
        private readonly Color Card = Color.White;
        private readonly Color Border = Color.FromArgb(225, 225, 225);
        private readonly Color Txt = Color.FromArgb(25, 25, 25);
        private readonly Color SubTxt = Color.FromArgb(100, 100, 105);
        private readonly Color Blue = Color.FromArgb(0, 122, 255);
        private readonly Color Green = Color.FromArgb(52, 199, 89);
        private readonly Color Gray = Color.FromArgb(142, 142, 147);
        private readonly Color Dark = Color.FromArgb(44, 44, 46);

        /// <summary>
        /// Hover and pressed shades read only by MakeAppleBtn, and only for buttons whose colour
        /// equals Blue, Green or Gray.
        /// </summary>
        private readonly Color BlueHover = Color.FromArgb(10, 132, 255);
        private readonly Color BluePressed = Color.FromArgb(0, 102, 225);
        private readonly Color GreenHover = Color.FromArgb(62, 209, 99);
        private readonly Color GreenPressed = Color.FromArgb(42, 179, 79);
        private readonly Color GrayHover = Color.FromArgb(152, 152, 157);
        private readonly Color GrayPressed = Color.FromArgb(122, 122, 127);

        /// <summary>
        /// The destination connection string is stored before the UI is built, and no database is
        /// touched until a button is clicked.
        /// </summary>
        public FormImport(string connStr)
        {
            _connStr = connStr;
            InitializeComponent();
        }

        /// <summary>
        /// Builds the whole UI in code. ControlBox, MaximizeBox and MinimizeBox are set to false
        /// and then to true, so the later true values win; Escape closes the form with
        /// DialogResult.Cancel. panelMid is added before the top and bottom panels so that, under
        /// WinForms reverse-order docking, those two claim their fixed heights and the fill panel
        /// takes the space left. Action buttons sit 64 px apart (60 wide plus a 4 px gap), so
        /// button i starts at btnX2 + 64 × i. Header visual styles are switched off so the custom
        /// header colours apply.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "初始化导入（博浩 → OBSAREN）";
            Icon = new Icon(new MemoryStream(Resources.logo));
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;

            MaximizeBox = false;
            MinimizeBox = false;

            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ControlBox = true;

            BackColor = Bg;
            Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };

            panelRoot = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(20, 16, 20, 16)
            };
            Controls.Add(panelRoot);

            // 计算高度
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;
            int topHeight = 182;
            int bottomHeight = 85;
            int midHeight = screenHeight - topHeight - bottomHeight - panelRoot.Padding.Top - panelRoot.Padding.Bottom - 4;  // 多减4像素

            panelTop = new Panel { Dock = DockStyle.Top, Height = topHeight, BackColor = Bg };
            panelMid = new Panel { Dock = DockStyle.Fill, Height = midHeight, BackColor = Bg, Padding = new Padding(0, 12, 0, 12) };
            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = bottomHeight, BackColor = Bg };

            panelRoot.Controls.Add(panelMid);
            panelRoot.Controls.Add(panelBottom);
            panelRoot.Controls.Add(panelTop);

            // 上方卡片：导入设置
            var topCard = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(20, 18, 20, 18) };
            topCard.Paint += (s, e) => { DrawCardBorder(e.Graphics, topCard.ClientRectangle, 12); };
            panelTop.Controls.Add(topCard);

            var lblTitle = new Label
            {
                Text = "外部数据导入",
                ForeColor = Txt,
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 16)
            };
            topCard.Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = "博浩 MySQL → OBSAREN",
                ForeColor = SubTxt,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(16, 46)
            };
            topCard.Controls.Add(lblSub);

            var lblHost = new Label
            {
                Text = "MySQL 地址：",
                ForeColor = SubTxt,
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                Location = new Point(16, 82)
            };
            topCard.Controls.Add(lblHost);

            txtHost = new TextBox
            {
                Text = "127.0.0.1",
                Width = 120,
                Height = 32,
                Location = new Point(lblHost.Right + 10, 78),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(242, 242, 247),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular)
            };
            txtHost.Paint += (s, e) => { DrawTextBoxBorder(e.Graphics, txtHost.ClientRectangle); };
            txtHost.Enter += (s, e) => { txtHost.BackColor = Color.FromArgb(235, 235, 240); };
            txtHost.Leave += (s, e) => { txtHost.BackColor = Color.FromArgb(242, 242, 247); };
            topCard.Controls.Add(txtHost);

            int btnX = txtHost.Right + 12;
            int btnY = 78;
            int btnW = 60;
            int btnH = 32;

            btnTestConn = MakeSimpleBtn("测试", Gray, btnX, btnY, btnW, btnH);
            topCard.Controls.Add(btnTestConn);

            int btnX2 = btnTestConn.Right + 12;
            int gap = 4;

            // 蓝色系
            Color lightBlue = Color.FromArgb(90, 200, 250);  // 浅蓝色
            btnReadCategory = MakeSimpleBtn("读分类", lightBlue, btnX2 + gap * 0, btnY, btnW, btnH);
            btnImportCategory = MakeSimpleBtn("导分类", lightBlue, btnX2 + (60 + gap) * 1, btnY, btnW, btnH);
            btnReadProducts = MakeSimpleBtn("读产品", Blue, btnX2 + (60 + gap) * 2, btnY, btnW, btnH);
            btnImportProducts = MakeSimpleBtn("导产品", Blue, btnX2 + (60 + gap) * 3, btnY, btnW, btnH);

            // 绿色系
            btnReadStock = MakeSimpleBtn("读库存", Green, btnX2 + (60 + gap) * 4, btnY, btnW, btnH);
            btnImportStock = MakeSimpleBtn("导库存", Green, btnX2 + (60 + gap) * 5, btnY, btnW, btnH);

            // 橙色系
            Color Orange = Color.FromArgb(255, 149, 0);
            btnReadClients = MakeSimpleBtn("读客户", Orange, btnX2 + (60 + gap) * 6, btnY, btnW, btnH);
            btnImportClients = MakeSimpleBtn("导客户", Orange, btnX2 + (60 + gap) * 7, btnY, btnW, btnH);

            // 紫色系
            Color Purple = Color.FromArgb(175, 82, 222);
            btnReadSuppliers = MakeSimpleBtn("读供应商", Purple, btnX2 + (60 + gap) * 8, btnY, btnW, btnH);
            btnImportSuppliers = MakeSimpleBtn("导供应商", Purple, btnX2 + (60 + gap) * 9, btnY, btnW, btnH);

            // 红色系
            Color Red = Color.FromArgb(255, 45, 85);
            btnReadVale = MakeSimpleBtn("读VALE", Red, btnX2 + (60 + gap) * 10, btnY, btnW, btnH);
            btnImportVale = MakeSimpleBtn("导VALE", Red, btnX2 + (60 + gap) * 11, btnY, btnW, btnH);

            // 导出按钮
            btnExportExcel = MakeSimpleBtn("导出Excel", Dark, btnX2 + (60 + gap) * 12, btnY, 86, btnH);

            topCard.Controls.Add(btnReadCategory);
            topCard.Controls.Add(btnImportCategory);
            topCard.Controls.Add(btnReadProducts);
            topCard.Controls.Add(btnImportProducts);
            topCard.Controls.Add(btnReadStock);
            topCard.Controls.Add(btnImportStock);
            topCard.Controls.Add(btnReadClients);
            topCard.Controls.Add(btnImportClients);
            topCard.Controls.Add(btnReadSuppliers);
            topCard.Controls.Add(btnImportSuppliers);
            topCard.Controls.Add(btnReadVale);
            topCard.Controls.Add(btnImportVale);
            topCard.Controls.Add(btnExportExcel);

            // 中间卡片：DataGridView（包一层白卡片）
            var gridCard = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(12) };
            gridCard.Paint += (s, e) => { DrawCardBorder(e.Graphics, gridCard.ClientRectangle, 12); };
            panelMid.Controls.Add(gridCard);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 40,
                RowTemplate = { Height = 36 },
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular)
            };

            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 242, 247);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = SubTxt;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 122, 255);
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            dgv.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            gridCard.Controls.Add(dgv);

            // 底部卡片：统计与进度
            var bottomCard = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(16) };
            bottomCard.Paint += (s, e) => { DrawCardBorder(e.Graphics, bottomCard.ClientRectangle, 12); };
            panelBottom.Controls.Add(bottomCard);

            lblStats = new Label
            {
                Text = "就绪",
                ForeColor = Txt,
                Dock = DockStyle.Top,
                Height = 26,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular)
            };
            bottomCard.Controls.Add(lblStats);

            lblHint = new Label
            {
                Text = "提示：先读取预览数据（最多300条），确认无误后再导入。",
                ForeColor = SubTxt,
                Dock = DockStyle.Bottom,
                Height = 22,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                Padding = new Padding(0, 4, 0, 0)
            };
            bottomCard.Controls.Add(lblHint);

            progress = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 6,
                Visible = false,
                Style = ProgressBarStyle.Continuous
            };
            bottomCard.Controls.Add(progress);

            // 事件绑定
            btnTestConn.Click += (s, e) => TestMySqlConnection();

            btnReadCategory.Click += (s, e) => ReadCategory();
            btnImportCategory.Click += (s, e) => ImportCategory_BulkFast();

            btnReadProducts.Click += (s, e) => ReadProducts();
            btnReadStock.Click += (s, e) => ReadStock();
            btnReadClients.Click += (s, e) => ReadClients();
            btnReadSuppliers.Click += (s, e) => ReadSuppliers();

            btnImportProducts.Click += (s, e) => ImportProducts_BulkFast();
            btnImportClients.Click += (s, e) => ImportClients_BulkFast();
            btnImportSuppliers.Click += (s, e) => ImportSuppliers_BulkFast_WithEmpresaId();
            btnImportStock.Click += (s, e) => ImportStock_BulkFast();
            btnReadVale.Click += (s, e) => ReadVale();
            btnImportVale.Click += (s, e) => ImportVale_BulkFast();
            btnExportExcel.Click += (s, e) => ExportCurrentFullDataToExcel();
        }

        /// <summary>
        /// Creates a flat, borderless white-text button at the given position. Its own Paint
        /// handler draws over the default rendering, and it gets no hover or pressed colour
        /// changes.
        /// </summary>
        private Button MakeSimpleBtn(string text, Color color, int x, int y, int w, int h)
        {
            var btn = new Button
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = w,
                Height = h,
                Location = new Point(x, y),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderSize = 0 }
            };

            // On every repaint this fills a path from RoundedRect with a corner radius of 8 in the
            // button's current BackColor, then draws the text. Changing BackColor followed by
            // Invalidate is therefore enough to recolour the button.
            btn.Paint += (s, e) =>
            {
                var b = (Button)s;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                using (var brush = new SolidBrush(b.BackColor))
                using (var path = RoundedRect(new Rectangle(0, 0, b.Width, b.Height), 8))
                {
                    e.Graphics.FillPath(brush, path);
                }
                // The text rectangle spans the full width and is centred vertically using the
                // measured text height. For example, a 32 px button with text measured at 19 px
                // starts at y = (32 − 19) / 2 = 6, after integer division.
                var size = TextRenderer.MeasureText(b.Text, b.Font);
                var textRect = new Rectangle(0, (b.Height - size.Height) / 2, b.Width, size.Height);
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, textRect, b.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            // The caller still has to add the returned button to a container and attach its Click
            // handler.
            return btn;
        }

        /// <summary>
        /// Builds the same painted button as MakeSimpleBtn, and additionally adds
        /// PixelOffsetMode.HighQuality and mouse-driven colour states for three known colours.
        /// </summary>
        private Button MakeAppleBtn(string text, Color color, int x, int y, int w, int h)
        {
            var btn = new Button
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = w,
                Height = h,
                Location = new Point(x, y),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            // These FlatAppearance settings are transparent, so the built-in flat hover and
            // pressed fills add nothing; the Paint handler's fill in BackColor is what shows.
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btn.FlatAppearance.MouseDownBackColor = Color.Transparent;

            btn.Paint += (s, e) =>
            {
                var b = (Button)s;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (var brush = new SolidBrush(b.BackColor))
                using (var path = RoundedRect(new Rectangle(0, 0, b.Width, b.Height), 8))
                {
                    e.Graphics.FillPath(brush, path);
                }
                var size = TextRenderer.MeasureText(b.Text, b.Font);
                var textRect = new Rectangle(0, (b.Height - size.Height) / 2, b.Width, size.Height);
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, textRect, b.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            // This compares against the palette fields by value. Only a button created with
            // exactly Blue, Green or Gray gets hover and pressed handlers; any other colour keeps
            // a fixed appearance.
            if (color == Blue)
            {
                btn.MouseEnter += (s, e) => { btn.BackColor = BlueHover; btn.Invalidate(); };
                btn.MouseLeave += (s, e) => { btn.BackColor = Blue; btn.Invalidate(); };
                btn.MouseDown += (s, e) => { btn.BackColor = BluePressed; btn.Invalidate(); };
                // MouseUp returns to the hover shade rather than the base colour because the
                // pointer is still over the button; MouseLeave is what restores the base colour.
                btn.MouseUp += (s, e) => { btn.BackColor = BlueHover; btn.Invalidate(); };
            }
            else if (color == Green)
            {
                btn.MouseEnter += (s, e) => { btn.BackColor = GreenHover; btn.Invalidate(); };
                btn.MouseLeave += (s, e) => { btn.BackColor = Green; btn.Invalidate(); };
                btn.MouseDown += (s, e) => { btn.BackColor = GreenPressed; btn.Invalidate(); };
                btn.MouseUp += (s, e) => { btn.BackColor = GreenHover; btn.Invalidate(); };
            }
            else if (color == Gray)
            {
                btn.MouseEnter += (s, e) => { btn.BackColor = GrayHover; btn.Invalidate(); };
                btn.MouseLeave += (s, e) => { btn.BackColor = Gray; btn.Invalidate(); };
                btn.MouseDown += (s, e) => { btn.BackColor = GrayPressed; btn.Invalidate(); };
                btn.MouseUp += (s, e) => { btn.BackColor = GrayHover; btn.Invalidate(); };
            }

            return btn;
        }

        /// <summary>
        /// Outlines a card with a 1 px rounded border in the Border colour. It runs from each
        /// card's Paint event, so it is redrawn whenever the card repaints.
        /// </summary>
        private void DrawCardBorder(Graphics g, Rectangle rect, int radius)
        {
            // Shrinking by 1 keeps the right and bottom strokes inside the client area. For a 200
            // × 100 client rectangle the path ends at x = 199 and y = 99 instead of on the first
            // pixel outside.
            rect.Width -= 1;
            rect.Height -= 1;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (var pen = new Pen(Border, 1f))
            using (var path = RoundedRect(rect, radius))
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Same outline as DrawCardBorder but with a fixed 6 px radius and no pixel offset mode,
        /// used for the host text box.
        /// </summary>
        private void DrawTextBoxBorder(Graphics g, Rectangle rect)
        {
            rect.Width -= 1;
            rect.Height -= 1;
            g.SmoothingMode = SmoothingMode.HighQuality;
            using (var pen = new Pen(Border, 1f))
            using (var path = RoundedRect(rect, 6))
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Returns a closed path with quarter-circle corners joined by straight edges. For bounds
        /// (0, 0, 60, 32) and radius 8 the diameter is 16, giving arc boxes at (0, 0), (44, 0),
        /// (44, 16) and (0, 16). The caller owns the path and disposes it.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            var path = new GraphicsPath();
            // A radius of 0 would give zero-size arc boxes, so a plain rectangle is returned
            // instead.
            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            // One arc rectangle is moved in place: right, then down, then left, tracing clockwise
            // from the top-left corner. Each arc sweeps 90° starting at 180°, 270°, 0° and 90° in
            // turn.
            path.AddArc(arc, 180, 90);

            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            // CloseFigure adds the last straight edge from the bottom-left arc back to the first
            // arc.
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The connection string is rebuilt on every call, so a host edited in the text box applies
        /// to the next button click without any other step.
        /// </summary>
        private string GetBohaoConnStr()
        {
            string host = (txtHost.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(host)) host = "127.0.0.1";

            return
                "Server=" + host + ";" +
                "Port=" + BohaoPort + ";" +
                "Database=" + BohaoDbName + ";" +
                "Uid=" + BohaoUser + ";" +
                "Pwd=" + BohaoPwd + ";" +
                "Charset=utf8;";
        }

        /// <summary>
        /// Runs SELECT VERSION() as a connectivity probe. The result, or the exception message,
        /// goes to the status label instead of a dialog box.
        /// </summary>
        private void TestMySqlConnection()
        {
            try
            {
                using (var conn = new MySqlConnection(GetBohaoConnStr()))
                using (var cmd = new MySqlCommand("SELECT VERSION();", conn))
                {
                    conn.Open();
                    string ver = Convert.ToString(cmd.ExecuteScalar());
                    lblStats.Text = "MySQL 连接成功 ✅ 版本：" + ver;
                }
            }
            catch (Exception ex)
            {
                lblStats.Text = "MySQL 连接失败 ❌ " + ex.Message;
            }
        }

        /// <summary>
        /// Opens a new source connection for each call, buffers the whole result into memory and
        /// closes the connection on return. The full-table imports and exports load every source
        /// row this way.
        /// </summary>
        private DataTable MySqlQuery(string sql)
        {
            using (var conn = new MySqlConnection(GetBohaoConnStr()))
            using (var da = new MySqlDataAdapter(sql, conn))
            {
                var dt = new DataTable();
                conn.Open();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as an int. NULL, a missing value or text that
        /// does not parse gives 0, as does a COUNT(*) result larger than int.MaxValue.
        /// </summary>
        private int MySqlScalarInt(string sql)
        {
            using (var conn = new MySqlConnection(GetBohaoConnStr()))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value) return 0;
                int v;
                // The value goes through its string form, so an integer type of any width parses
                // when it is in int range.
                return int.TryParse(Convert.ToString(o), out v) ? v : 0;
            }
        }

        /// <summary>
        /// Shows the category count and up to 300 categories ordered by ClaseID. On success it also
        /// switches the grid and the export mode to categories; on failure the earlier grid and
        /// mode stay.
        /// </summary>
        private void ReadCategory()
        {
            try
            {
                // The count and the preview are separate queries on separate connections, so the
                // label reports the table's full size even though the grid holds at most 300 rows.
                int total = MySqlScalarInt("SELECT COUNT(*) FROM articuloclase;");

                _dtCategory = MySqlQuery(@"
SELECT ClaseID, NombreES
FROM articuloclase
ORDER BY ClaseID
LIMIT 300;");

                // Binding the DataTable replaces whatever data set the grid showed before; its
                // columns come from the query's column names.
                dgv.DataSource = _dtCategory;
                _currentExportType = "Category";
                lblStats.Text = $"分类：总数 {total}，预览 {_dtCategory.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows up to 300 products with each product's tax rate. The rate is found through the
        /// product's category and then the tax type of that category.
        /// </summary>
        private void ReadProducts()
        {
            try
            {
                int total = MySqlScalarInt("SELECT COUNT(*) FROM articulo;");

                // Both joins are LEFT JOINs, so a product without a category or tax type still
                // appears with IVA 0 from IFNULL. With no ORDER BY, which 300 rows are shown is
                // not fixed.
                _dtProducts = MySqlQuery(@"
SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
       a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor,
       IFNULL(it.IVA, 0) AS IVA
FROM articulo a
LEFT JOIN articuloclase ac ON a.ClaseID = ac.ClaseID
LEFT JOIN ivatipo it ON ac.IVAID = it.IVAID
LIMIT 300;");

                dgv.DataSource = _dtProducts;
                _currentExportType = "Products";
                lblStats.Text = $"产品：总数 {total}，预览 {_dtProducts.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取产品失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Previews the raw source stock rows, keyed by ArticuloID, without checking whether a
        /// matching product exists in the destination.
        /// </summary>
        private void ReadStock()
        {
            try
            {
                int total = MySqlScalarInt("SELECT COUNT(*) FROM stock;");
                _dtStock = MySqlQuery("SELECT ArticuloID, stock FROM stock LIMIT 300;");
                dgv.DataSource = _dtStock;
                _currentExportType = "Stock";
                lblStats.Text = $"库存：总数 {total}，预览 {_dtStock.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Previews clients without any ID column; the later import matches clients by CIF or phone
        /// instead.
        /// </summary>
        private void ReadClients()
        {
            try
            {
                int total = MySqlScalarInt("SELECT COUNT(*) FROM cliente;");
                _dtClients = MySqlQuery(@"
SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento
FROM cliente
LIMIT 300;");
                dgv.DataSource = _dtClients;
                _currentExportType = "Clients";
                lblStats.Text = $"客户：总数 {total}，预览 {_dtClients.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取客户失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Previews suppliers including EmpresaID, the ID the supplier import tries to keep.
        /// </summary>
        private void ReadSuppliers()
        {
            try
            {
                int total = MySqlScalarInt("SELECT COUNT(*) FROM proveedor;");
                _dtSuppliers = MySqlQuery(@"
SELECT EmpresaID, NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono
FROM proveedor
LIMIT 300;");
                dgv.DataSource = _dtSuppliers;
                _currentExportType = "Suppliers";
                lblStats.Text = $"供应商：总数 {total}，预览 {_dtSuppliers.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Previews the newest vouchers first, ordered by DocumentoNo descending. The import reads
        /// them in ascending order.
        /// </summary>
        private void ReadVale()
        {
            try
            {
                int total = MySqlScalarInt("SELECT COUNT(*) FROM vale;");
                _dtVale = MySqlQuery(@"
SELECT DocumentoNo, Importe, Fecha, Localizador, Origen, Usado, TiempoCreado, TiempoUsado, Observacion
FROM vale
ORDER BY DocumentoNo DESC
LIMIT 300;");
                dgv.DataSource = _dtVale;
                _currentExportType = "Vale";
                lblStats.Text = $"VALE：总数 {total}，预览 {_dtVale.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取VALE失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows the progress bar and sets its range to 0 to at least 1, so an empty import still
        /// gets a valid range. The status text is applied before the long-running work starts.
        /// </summary>
        private void StartProgress(int total, string text)
        {
            progress.Visible = true;
            progress.Minimum = 0;
            progress.Maximum = Math.Max(1, total);
            progress.Value = 0;
            lblStats.Text = text;
            // DoEvents lets the label and bar repaint during the synchronous import. It also
            // processes any pending clicks, so other buttons can run while an import is under way.
            Application.DoEvents();
        }

        /// <summary>
        /// Moves the bar to current, clamped to 0..total and then to the bar's Maximum.
        /// BulkCopyToTemp calls it from the SqlRowsCopied event.
        /// </summary>
        private void SetProgress(int current, int total, string text)
        {
            if (current < 0) current = 0;
            if (current > total) current = total;
            progress.Value = Math.Min(progress.Maximum, current);
            lblStats.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Replaces the status text and hides the bar. The error paths hide the bar themselves and
        /// leave the last progress text in the label.
        /// </summary>
        private void EndProgress(string text)
        {
            lblStats.Text = text;
            progress.Visible = false;
        }

        /// <summary>
        /// Full category import. ClaseID from the source becomes the destination key and is written
        /// even when the destination column is an identity.
        /// </summary>
        private void ImportCategory_BulkFast()
        {
            // The preview must have been read at least once. Its contents are not used after this
            // check.
            if (_dtCategory == null)
            {
                MessageBox.Show("请先读取分类。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The whole source table is read again here, so the import covers every category,
                // not just the 300 previewed rows.
                var data = MySqlQuery(@"
SELECT ClaseID, NombreES
FROM articuloclase
ORDER BY ClaseID;");

                var dt = BuildCategoryInsertTable();
                // One timestamp serves as both CreateTime and UpdateTime for every row, so all
                // rows of one run carry the same time.
                var now = DateTime.Now;

                foreach (DataRow r in data.Rows)
                {
                    var row = dt.NewRow();
                    // SafeInt turns a NULL or unparsable ID into 0. The temp table's ClaseID
                    // column is NOT NULL, and 0 is a value it accepts.
                    row["ClaseID"] = SafeInt(r["ClaseID"]);
                    row["ClaseName"] = SafeStr(r["NombreES"]);
                    row["Orden"] = 0;
                    row["Activo"] = true;
                    row["CreateTime"] = now;
                    row["UpdateTime"] = now;
                    row["HomeShow"] = true;
                    dt.Rows.Add(row);
                }

                // The bar's maximum is the row count; BulkCopyToTemp advances it every 5000 copied
                // rows.
                StartProgress(dt.Rows.Count, $"分类批量导入中：0/{dt.Rows.Count}");

                // Temp table creation, bulk copy and upsert all happen on this one connection,
                // because a # temp table exists only in the session that created it.
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertArticuloclase(conn, dt);
                }

                EndProgress($"分类导入完成：{dt.Rows.Count} 条（重复自动更新，自增自动处理）");
            }
            catch (Exception ex)
            {
                // A failure anywhere in query, mapping, validation, bulk copy or upsert ends here.
                // Steps already completed in the destination are not undone.
                MessageBox.Show("导入分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Column names must match the #ImportArticuloclase columns exactly, because BulkCopyToTemp
        /// maps columns by name.
        /// </summary>
        private DataTable BuildCategoryInsertTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "ClaseID", typeof(int) },
                    { "ClaseName", typeof(string) },
                    { "Orden", typeof(int) },
                    { "Activo", typeof(bool) },
                    { "CreateTime", typeof(DateTime) },
                    { "UpdateTime", typeof(DateTime) },
                    { "HomeShow", typeof(bool) }
                }
            };
        }

        /// <summary>
        /// Full product import, keyed on BarCode in the destination. The destination generates its
        /// own product IDs, and the later stock import maps back to them by BarCode.
        /// </summary>
        private void ImportProducts_BulkFast()
        {
            if (_dtProducts == null)
            {
                MessageBox.Show("请先读取产品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var data = MySqlQuery(@"
SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
       a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor, a.EmpresaID,
       IFNULL(it.IVA, 0) AS IVA
FROM articulo a
LEFT JOIN articuloclase ac ON a.ClaseID = ac.ClaseID
LEFT JOIN ivatipo it ON ac.IVAID = it.IVAID;");

                var dt = BuildArticuloInsertTable();
                var now = DateTime.Now;

                foreach (DataRow r in data.Rows)
                {
                    var row = dt.NewRow();
                    // The source ArticuloID is stored as BarCode and the source CodigoBarra as
                    // UserCode. ImportStock_BulkFast relies on BarCode holding the source
                    // ArticuloID to find ProductID.
                    row["BarCode"] = SafeStr(r["ArticuloID"]);
                    row["UserCode"] = SafeStr(r["CodigoBarra"]);
                    row["ProductName"] = SafeStr(r["NombreES"]);
                    row["CategoryID"] = SafeInt(r["ClaseID"]);
                    // EmpresaID is copied unchanged. A supplier whose ID the supplier import
                    // reassigned will not have this number in the destination.
                    row["SupplierID"] = SafeInt(r["EmpresaID"]);
                    row["PricePurchase"] = SafeDec(r["PrecioCoste"]);
                    row["UnitPrice"] = SafeDec(r["PrecioDetalle"]);
                    row["UnitPrice2"] = SafeDec(r["PrecioSocio"]);
                    row["UnitPrice3"] = SafeDec(r["PrecioMayor"]);
                    // Discount and all the flags start at fixed values for every imported product.
                    // On update they overwrite whatever the destination row had.
                    row["Discount"] = 0.0m;
                    row["Tax"] = SafeDec(r["IVA"]);
                    row["Discontinued"] = false;
                    row["HomeShow"] = false;
                    row["NoDiscount"] = false;
                    row["IsWeightProduct"] = false;
                    row["CreateTime"] = now;
                    row["UpdateTime"] = now;
                    dt.Rows.Add(row);
                }

                StartProgress(dt.Rows.Count, $"产品批量导入中：0/{dt.Rows.Count}");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertArticuloByBarCode(conn, dt);
                }

                EndProgress($"产品导入完成：{dt.Rows.Count} 条（重复条码自动更新，不存在自动新增）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入产品失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Column names match #ImportArticulo; the destination's own ID column is absent, so
        /// inserts let the destination assign it.
        /// </summary>
        private DataTable BuildArticuloInsertTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "BarCode", typeof(string) },
                    { "UserCode", typeof(string) },
                    { "ProductName", typeof(string) },
                    { "CategoryID", typeof(int) },
                    { "SupplierID", typeof(int) },
                    { "PricePurchase", typeof(decimal) },
                    { "UnitPrice", typeof(decimal) },
                    { "UnitPrice2", typeof(decimal) },
                    { "UnitPrice3", typeof(decimal) },
                    { "Discount", typeof(decimal) },
                    { "Tax", typeof(decimal) },
                    { "Discontinued", typeof(bool) },
                    { "HomeShow", typeof(bool) },
                    { "NoDiscount", typeof(bool) },
                    { "IsWeightProduct", typeof(bool) },
                    { "CreateTime", typeof(DateTime) },
                    { "UpdateTime", typeof(DateTime) }
                }
            };
        }

        /// <summary>
        /// Full client import. Clients have no source ID here, so the upsert matches on CIF first
        /// and phone second.
        /// </summary>
        private void ImportClients_BulkFast()
        {
            if (_dtClients == null)
            {
                MessageBox.Show("请先读取客户。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var data = MySqlQuery(@"
SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento
FROM cliente;");

                var dt = BuildClientsInsertTable();
                var now = DateTime.Now;

                foreach (DataRow r in data.Rows)
                {
                    var row = dt.NewRow();
                    row["NombreES"] = SafeStr(r["NombreES"]);
                    row["CIF"] = SafeStr(r["CIF"]);
                    row["Domicilio"] = SafeStr(r["Domicilio"]);
                    row["CodigoPostal"] = SafeStr(r["CodigoPostal"]);
                    row["Poblacion"] = SafeStr(r["Poblacion"]);
                    row["Provincia"] = SafeStr(r["Provincia"]);
                    // Every imported client gets the same fixed country text and the same fixed
                    // flag values. On a match these overwrite the existing row's values.
                    row["Pais"] = "España";
                    row["Telefono"] = SafeStr(r["Telefono"]);
                    row["Email"] = SafeStr(r["Email"]);
                    row["Descuento"] = SafeDec(r["Descuento"]);
                    row["facturaconiva"] = true;
                    row["facturaconReq"] = false;
                    row["precioconiva"] = true;
                    row["Verifatuverificado"] = false;
                    row["IsActive"] = true;
                    row["CreateTime"] = now;
                    row["UpdateTime"] = now;
                    dt.Rows.Add(row);
                }

                StartProgress(dt.Rows.Count, $"客户批量导入中：0/{dt.Rows.Count}");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertClientsByCifPhone(conn, dt);
                }

                EndProgress($"客户导入完成：{dt.Rows.Count} 条（重复CIF/电话自动更新，不存在自动新增）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入客户失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Column names match #ImportClients and the column list of dbo.Clients used by the upsert.
        /// </summary>
        private DataTable BuildClientsInsertTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "NombreES", typeof(string) },
                    { "CIF", typeof(string) },
                    { "Domicilio", typeof(string) },
                    { "CodigoPostal", typeof(string) },
                    { "Poblacion", typeof(string) },
                    { "Provincia", typeof(string) },
                    { "Pais", typeof(string) },
                    { "Telefono", typeof(string) },
                    { "Email", typeof(string) },
                    { "Descuento", typeof(decimal) },
                    { "facturaconiva", typeof(bool) },
                    { "facturaconReq", typeof(bool) },
                    { "precioconiva", typeof(bool) },
                    { "Verifatuverificado", typeof(bool) },
                    { "IsActive", typeof(bool) },
                    { "CreateTime", typeof(DateTime) },
                    { "UpdateTime", typeof(DateTime) }
                }
            };
        }

        /// <summary>
        /// Full supplier import that keeps each source EmpresaID as SupplierID where it can. An ID
        /// that is not positive, or repeats an ID already taken in this run, gets a fresh one. IDs
        /// are only made unique within this run; existing destination rows with the same ID are
        /// updated by the upsert.
        /// </summary>
        private void ImportSuppliers_BulkFast_WithEmpresaId()
        {
            if (_dtSuppliers == null)
            {
                MessageBox.Show("请先读取供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var data = MySqlQuery(@"
SELECT EmpresaID, NombreES, NombreCN, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono
FROM proveedor;");

                var dt = BuildSuppliersInsertTableWithId();
                var now = DateTime.Now;

                // reassignedCount counts both kinds of replaced ID; the other two counters split
                // it into repeated IDs and non-positive IDs for the final message.
                int reassignedCount = 0;
                int duplicateSourceCount = 0;
                int emptySourceCount = 0;
                var usedIds = new HashSet<int>();
                // nextAvailableId is kept greater than every ID in usedIds, so a handed-out ID has
                // not yet been used in this run.
                int nextAvailableId = 1;

                foreach (DataRow r in data.Rows)
                {
                    int originalSourceId = SafeInt(r["EmpresaID"]);
                    int finalSupplierId;

                    // Non-positive covers NULL and unparsable source IDs, which SafeInt turns into
                    // 0.
                    if (originalSourceId <= 0)
                    {
                        finalSupplierId = nextAvailableId++;
                        emptySourceCount++;
                        reassignedCount++;
                    }
                    else if (usedIds.Contains(originalSourceId))
                    {
                        // An ID is treated as repeated if any earlier row took it, including an ID
                        // handed out by reassignment. For source IDs [5, 5, 6], the rows get 5,
                        // then 6 (reassigned), then 7, because 6 is already taken.
                        finalSupplierId = nextAvailableId++;
                        duplicateSourceCount++;
                        reassignedCount++;
                    }
                    else
                    {
                        // A new positive ID is kept. Source IDs [5, 0, 3] give 5, then 6 for the
                        // 0, then 3, which stays because it is unused.
                        finalSupplierId = originalSourceId;

                        // Raising the counter past a kept ID keeps the invariant. Without it, a
                        // later reassignment could hand out the same number.
                        if (finalSupplierId >= nextAvailableId)
                        {
                            nextAvailableId = finalSupplierId + 1;
                        }
                    }

                    // This loop redraws until the ID is unused and positive before it is recorded.
                    while (usedIds.Contains(finalSupplierId) || finalSupplierId <= 0)
                    {
                        finalSupplierId = nextAvailableId++;
                    }

                    // Recording the final ID is what lets later rows detect it as a repeat.
                    usedIds.Add(finalSupplierId);

                    string nameEs = SafeStr(r["NombreES"]);
                    string nameCn = SafeStr(r["NombreCN"]);
                    // The Chinese name, when present, is added in parentheses. "Alpha" with "B"
                    // gives "Alpha (B)"; with an empty NombreCN only "Alpha" is used.
                    string supplierName = string.IsNullOrEmpty(nameCn) ? nameEs : nameEs + " (" + nameCn + ")";
                    string cif = SafeStr(r["CIF"]);
                    string address = SafeStr(r["Domicilio"]);
                    string cp = SafeStr(r["CodigoPostal"]);
                    string poblacion = SafeStr(r["Poblacion"]);
                    string provincia = SafeStr(r["Provincia"]);
                    // The address parts are joined with single spaces and only the ends are
                    // trimmed. Empty middle parts leave double spaces, for example "Calle 1
                    // Madrid".
                    string fullAddress = (address + " " + cp + " " + poblacion + " " + provincia).Trim();

                    var row = dt.NewRow();
                    row["SupplierID"] = finalSupplierId;
                    row["SupplierName"] = supplierName;
                    // The source has no contact name, so on update an existing ContactName is
                    // overwritten with NULL.
                    row["ContactName"] = DBNull.Value;
                    row["Phone"] = SafeStr(r["Telefono"]);
                    row["Email"] = SafeStr(r["Email"]);
                    row["Address"] = fullAddress;
                    // The CIF is kept only inside Note with a "CIF: " prefix, because the supplier
                    // table has no CIF column in this mapping.
                    row["Note"] = string.IsNullOrWhiteSpace(cif) ? "" : ("CIF: " + cif);
                    row["IsActive"] = true;
                    row["CreateTime"] = now;
                    row["UpdateTime"] = now;

                    dt.Rows.Add(row);
                }

                StartProgress(dt.Rows.Count, $"供应商批量导入中：0/{dt.Rows.Count}");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertSuppliers(conn, dt);
                }

                // The counters describe ID handling in the source rows only; they say nothing
                // about which rows were inserted and which were updated in the destination.
                EndProgress($"供应商导入完成：{dt.Rows.Count} 条（重复ID自动更新，自增自动处理；重新分配ID：{reassignedCount}，源重复：{duplicateSourceCount}，无效ID：{emptySourceCount}）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Column names match #ImportSuppliers. SupplierID is included because the upsert writes
        /// explicit IDs, with IDENTITY_INSERT when needed.
        /// </summary>
        private DataTable BuildSuppliersInsertTableWithId()
        {
            return new DataTable
            {
                Columns =
                {
                    { "SupplierID", typeof(int) },
                    { "SupplierName", typeof(string) },
                    { "ContactName", typeof(string) },
                    { "Phone", typeof(string) },
                    { "Email", typeof(string) },
                    { "Address", typeof(string) },
                    { "Note", typeof(string) },
                    { "IsActive", typeof(bool) },
                    { "CreateTime", typeof(DateTime) },
                    { "UpdateTime", typeof(DateTime) }
                }
            };
        }

        /// <summary>
        /// Reads every destination SupplierID into a set, skipping values that are not positive
        /// integers. The caller's connection must already be open.
        /// </summary>
        private HashSet<int> GetExistingSupplierIds(SqlConnection conn)
        {
            var existingIds = new HashSet<int>();
            string sql = "SELECT SupplierID FROM dbo.Suppliers;";
            using (var cmd = new SqlCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    int dbId;
                    // The value is parsed from its string form, so NULL (empty text) and
                    // non-numeric IDs are left out instead of throwing.
                    if (int.TryParse(Convert.ToString(reader[0]), out dbId) && dbId > 0)
                    {
                        existingIds.Add(dbId);
                    }
                }
            }
            return existingIds;
        }

        /// <summary>
        /// Returns the highest destination SupplierID plus one; ISNULL makes an empty table give 1.
        /// A maximum of 41 returns 42.
        /// </summary>
        private int GetNextSupplierId(SqlConnection conn)
        {
            string sql = "SELECT ISNULL(MAX(SupplierID), 0) + 1 FROM dbo.Suppliers;";
            using (var cmd = new SqlCommand(sql, conn))
            {
                object result = cmd.ExecuteScalar();
                int nextId;
                if (result != null && result != DBNull.Value && int.TryParse(Convert.ToString(result), out nextId) && nextId > 0)
                {
                    return nextId;
                }
            }
            return 1;
        }

        /// <summary>
        /// Full stock import that turns each source ArticuloID into a destination ProductID by
        /// looking it up as BarCode. It gives useful results only after products have been
        /// imported.
        /// </summary>
        private void ImportStock_BulkFast()
        {
            if (_dtStock == null)
            {
                MessageBox.Show("请先读取库存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Both the source stock query and the BarCode lookup run before any row is built.
                // The destination connection then stays open for the lookup and the upsert alike.
                var stockData = MySqlQuery("SELECT ArticuloID, stock FROM stock;");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // The lookup ignores case, so source IDs "ab1" and "AB1" find the same
                    // product.
                    var productMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new SqlCommand("SELECT ProductID, ISNULL(BarCode,'') FROM Articulo;", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int productId = Convert.ToInt32(reader.GetValue(0));
                            string barcode = Convert.ToString(reader.GetValue(1)).Trim();
                            // When two destination products share a BarCode, the first one the
                            // reader returns wins. Without an ORDER BY, which one that is depends
                            // on the server.
                            if (!string.IsNullOrEmpty(barcode) && !productMap.ContainsKey(barcode))
                            {
                                productMap.Add(barcode, productId);
                            }
                        }
                    }

                    var dt = BuildInventarioInsertTable();
                    int skippedNoProduct = 0;
                    var now = DateTime.Now;

                    foreach (DataRow r in stockData.Rows)
                    {
                        string articuloId = SafeStr(r["ArticuloID"]);
                        decimal stockQty = SafeDec(r["stock"]);

                        int productId;
                        // Stock rows with no product of that BarCode are counted and left out;
                        // they are not created as products.
                        if (!productMap.TryGetValue(articuloId, out productId))
                        {
                            skippedNoProduct++;
                            continue;
                        }

                        var row = dt.NewRow();
                        row["ProductID"] = productId;
                        row["UnitsInStock"] = stockQty;
                        row["UpdateTime"] = now;
                        dt.Rows.Add(row);
                    }

                    // The skipped count is shown both while running and in the final status text.
                    StartProgress(dt.Rows.Count, $"库存批量导入中：0/{dt.Rows.Count}（无产品跳过:{skippedNoProduct}）");
                    BulkUpsertInventario(conn, dt);
                    EndProgress($"库存导入完成：{dt.Rows.Count} 条（重复ProductID自动更新，跳过无产品:{skippedNoProduct}）");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// ProductID is the key for the Inventario upsert; several source rows for the same
        /// ProductID are summed there.
        /// </summary>
        private DataTable BuildInventarioInsertTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "ProductID", typeof(int) },
                    { "UnitsInStock", typeof(decimal) },
                    { "UpdateTime", typeof(DateTime) }
                }
            };
        }

        /// <summary>
        /// This import upserts into dbo.Vale keyed on ValeCode, so a repeated run updates existing
        /// vouchers instead of appending them again. No transaction wraps the upsert, so work
        /// already written stays if a later step fails.
        /// </summary>
        private void ImportVale_BulkFast()
        {
            // As with the other imports, the preview only gates the action; the source vouchers
            // are queried again in full.
            if (_dtVale == null)
            {
                MessageBox.Show("请先读取VALE。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // This query takes more columns than the preview (origin and destination document
                // numbers and the creator ID), because the mapping below needs them.
                var sourceTable = MySqlQuery(@"
SELECT DocumentoNo, Fecha, DocumentoOrigenNo, DocumentoDestinoNo, Importe, Localizador, Origen, Usado, TiempoCreado, TiempoUsado, Observacion, CreadorID
FROM vale
ORDER BY DocumentoNo;");

                // The target table's column types, lengths and nullability are read from dbo.Vale
                // itself. Each value below is converted to fit those.
                var dt = BuildValeInsertTableFromDestination();

                foreach (DataRow sourceRow in sourceTable.Rows)
                {
                    var newRow = dt.NewRow();
                    string documentoNo = SafeStr(sourceRow["DocumentoNo"]);
                    string localizador = SafeStr(sourceRow["Localizador"]);
                    // DocumentoNo becomes ValeCode, the key the upsert matches on.
                    string valeCode = documentoNo;
                    string documentoOrigenNo = SafeStr(sourceRow["DocumentoOrigenNo"]);
                    // SalesID comes from the origin document number. It falls back to the
                    // destination document number when the origin is blank or "0".
                    if (string.IsNullOrWhiteSpace(documentoOrigenNo) || documentoOrigenNo == "0")
                    {
                        documentoOrigenNo = SafeStr(sourceRow["DocumentoDestinoNo"]);
                    }
                    string observacion = SafeStr(sourceRow["Observacion"]);
                    // The locator and the remark text are joined with a space and trimmed, so one
                    // empty part leaves only the other.
                    string remark = ((localizador ?? string.Empty) + " " + (observacion ?? string.Empty)).Trim();

                    newRow["SalesID"] = ConvertStringToTargetValue(dt.Columns["SalesID"], documentoOrigenNo);
                    // The amount is rounded to 2 decimals with .NET's default round-half-to-even
                    // for decimal, so 2.345 becomes 2.34 and 2.355 becomes 2.36.
                    newRow["Amount"] = ConvertObjectToTargetValue(dt.Columns["Amount"], Math.Round(SafeDec(sourceRow["Importe"]), 2));
                    newRow["ValeCode"] = ConvertStringToTargetValue(dt.Columns["ValeCode"], valeCode);
                    // CreateTime comes from TiempoCreado, else from Fecha, else from the current
                    // time, whichever is the first to parse.
                    newRow["CreateTime"] = ConvertObjectToTargetValue(dt.Columns["CreateTime"], SafeDateTime(sourceRow["TiempoCreado"], SafeDateTime(sourceRow["Fecha"], DateTime.Now)));
                    // Usado goes through ParseBoolish, so 1, -1, any non-zero integer or "True"
                    // become true, and anything else becomes false.
                    newRow["IsUsed"] = ConvertObjectToTargetValue(dt.Columns["IsUsed"], ParseBoolish(sourceRow["Usado"]));
                    // A missing or unparsable TiempoUsado gives DBNull, which
                    // ConvertObjectToTargetValue keeps if the column allows NULL.
                    newRow["UsedTime"] = ConvertObjectToTargetValue(dt.Columns["UsedTime"], SafeDateTimeOrNull(sourceRow["TiempoUsado"]));
                    newRow["Remark"] = ConvertStringToTargetValue(dt.Columns["Remark"], remark);
                    newRow["Razon"] = ConvertStringToTargetValue(dt.Columns["Razon"], SafeStr(sourceRow["Origen"]));
                    // The creator's ID is stored as text in UserName.
                    newRow["UserName"] = ConvertStringToTargetValue(dt.Columns["UserName"], SafeStr(sourceRow["CreadorID"]));

                    dt.Rows.Add(newRow);
                }

                StartProgress(dt.Rows.Count, $"VALE批量导入中：0/{dt.Rows.Count}");

                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // Validation runs inside the upsert and also cuts over-long strings in dt in
                    // place.
                    BulkUpsertValeByCode(conn, dt);
                }

                EndProgress($"VALE导入完成：{dt.Rows.Count} 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入VALE失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Returns an empty DataTable with the schema of the nine listed dbo.Vale columns. It opens
        /// and closes its own destination connection for this.
        /// </summary>
        private DataTable BuildValeInsertTableFromDestination()
        {
            using (var conn = new SqlConnection(_connStr))
            using (var da = new SqlDataAdapter(@"
SELECT TOP 0 SalesID, Amount, ValeCode, CreateTime, IsUsed, UsedTime, Remark, Razon, UserName
FROM dbo.Vale;", conn))
            {
                var dt = new DataTable();
                conn.Open();
                // FillSchema with SchemaType.Source copies each column's DataType, MaxLength and
                // AllowDBNull from the server. ConvertStringToTargetValue and
                // ConvertObjectToTargetValue then rely on these.
                da.FillSchema(dt, SchemaType.Source);
                return dt;
            }
        }

        /// <summary>
        /// Exports the full source table of the last-read data set, not the grid contents, so the
        /// file can hold far more than 300 rows.
        /// </summary>
        private void ExportCurrentFullDataToExcel()
        {
            try
            {
                string title;
                // An empty SQL string means no read has succeeded yet in this form.
                string sql = GetFullExportSql(out title);
                if (string.IsNullOrWhiteSpace(sql))
                {
                    MessageBox.Show("请先点击上方的读取按钮，选择要导出的数据类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The whole result is buffered in memory before the save dialog opens, so an empty
                // result is reported without asking for a file name.
                var dt = MySqlQuery(sql);
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("没有可以导出的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "导出Excel";
                    sfd.Filter = "Excel文件 (*.xls)|*.xls";
                    // The default name is the data set title, a fixed suffix and a yyyyMMdd_HHmmss
                    // stamp. Successive exports therefore sort by time and do not collide within
                    // the same second.
                    sfd.FileName = title + "_全部_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";
                    sfd.OverwritePrompt = true;

                    if (sfd.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    // The status label and the confirmation change only after the file is written;
                    // cancelling the dialog leaves both unchanged.
                    WriteDataTableToExcelHtml(dt, sfd.FileName, title);
                    lblStats.Text = "导出完成：" + title + "，共 " + dt.Rows.Count.ToString() + " 条。";
                    MessageBox.Show("导出完成：\r\n" + sfd.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出Excel失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps _currentExportType to an unlimited, ordered version of that data set's query and
        /// sets a display title. Products and suppliers include EmpresaID or NombreCN, which the
        /// previews leave out.
        /// </summary>
        private string GetFullExportSql(out string title)
        {
            title = string.Empty;
            string mode = (_currentExportType ?? string.Empty).Trim();

            switch (mode)
            {
                case "Category":
                    title = "分类";
                    return @"
SELECT ClaseID, NombreES
FROM articuloclase
ORDER BY ClaseID;";

                case "Products":
                    title = "产品";
                    return @"
SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
       a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor, a.EmpresaID,
       IFNULL(it.IVA, 0) AS IVA
FROM articulo a
LEFT JOIN articuloclase ac ON a.ClaseID = ac.ClaseID
LEFT JOIN ivatipo it ON ac.IVAID = it.IVAID
ORDER BY a.ArticuloID;";

                case "Stock":
                    title = "库存";
                    return @"
SELECT ArticuloID, stock
FROM stock
ORDER BY ArticuloID;";

                case "Clients":
                    title = "客户";
                    return @"
SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento
FROM cliente
ORDER BY NombreES;";

                case "Suppliers":
                    title = "供应商";
                    return @"
SELECT EmpresaID, NombreES, NombreCN, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono
FROM proveedor
ORDER BY EmpresaID;";

                case "Vale":
                    title = "VALE";
                    return @"
SELECT DocumentoNo, Importe, Fecha, Localizador, Origen, Usado, TiempoCreado, TiempoUsado, Observacion
FROM vale
ORDER BY DocumentoNo DESC;";

                // Unknown or empty modes return an empty string with an empty title, which the
                // caller treats as "nothing read yet".
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Streams every row of dt into the named temp table on the caller's open connection and
        /// reports progress as it goes.
        /// </summary>
        private void BulkCopyToTemp(SqlConnection conn, DataTable dt, string tempTableName, string progressText)
        {
            // TableLock takes a bulk-update lock on the destination table, here a session-private
            // temp table.
            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = tempTableName;
                bulk.BatchSize = 5000;
                // A timeout of 0 removes the time limit, so large tables are not cut off.
                bulk.BulkCopyTimeout = 0;
                // The progress event fires every 5000 rows. With 12,000 rows it reports 5000 and
                // 10000; the caller's EndProgress then hides the bar.
                bulk.NotifyAfter = 5000;
                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, $"{progressText}：{current}/{dt.Rows.Count}");
                };

                // Columns are mapped by name, so the DataTable's column order does not matter.
                // Each name must also exist in the temp table, or WriteToServer fails.
                foreach (DataColumn col in dt.Columns)
                {
                    bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                }

                bulk.WriteToServer(dt);
            }
        }

        /// <summary>
        /// Turns IDENTITY_INSERT off for the table on this session when the table has an identity
        /// column. Any error is swallowed so the caller's original exception is the one rethrown.
        /// </summary>
        private void SafeIdentityOff(SqlConnection conn, string tableName)
        {
            try
            {
                string sql = $"IF OBJECTPROPERTY(OBJECT_ID('{tableName}'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT {tableName} OFF;";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Upserts categories by ClaseID, writing explicit ClaseID values on insert. An update
        /// leaves CreateTime as it was.
        /// </summary>
        private void BulkUpsertArticuloclase(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            // Validation cuts over-long strings in dt to the destination lengths and throws for
            // values the destination cannot take, all before anything is written.
            ValidateDataTableBeforeBulk(conn, dt, "dbo.Articuloclase");

            // The temp table is created by a command without parameters, so it lives in the
            // session and not inside an inner scope. That is what lets SqlBulkCopy and the upsert
            // below see it.
            const string createTemp = @"
CREATE TABLE #ImportArticuloclase
(
    ClaseID int NOT NULL,
    ClaseName nvarchar(100) NULL,
    Orden int NULL,
    Activo bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    HomeShow bit NULL
);";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            // All rows go into the temp table before any destination row changes, so a bulk-copy
            // failure leaves dbo.Articuloclase untouched.
            BulkCopyToTemp(conn, dt, "#ImportArticuloclase", "分类批量导入中");

            // The update runs first so it touches only rows that existed before this run. The
            // insert then adds keys still missing. ROW_NUMBER keeps one row per ClaseID; because
            // it orders by the key itself, which duplicate survives is not fixed. IDENTITY_INSERT
            // is turned on only around the insert and only when the table has an identity.
            const string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ClaseID ORDER BY ClaseID) AS rn
    FROM #ImportArticuloclase
)
UPDATE T SET
    T.ClaseName = S.ClaseName,
    T.Orden = S.Orden,
    T.Activo = S.Activo,
    T.UpdateTime = S.UpdateTime,
    T.HomeShow = S.HomeShow
FROM dbo.Articuloclase T
INNER JOIN S ON T.ClaseID = S.ClaseID AND S.rn = 1;

IF OBJECTPROPERTY(OBJECT_ID('dbo.Articuloclase'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Articuloclase ON;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ClaseID ORDER BY ClaseID) AS rn
    FROM #ImportArticuloclase
)
INSERT INTO dbo.Articuloclase
(
    ClaseID, ClaseName, Orden, Activo, CreateTime, UpdateTime, HomeShow
)
SELECT
    S.ClaseID, S.ClaseName, S.Orden, S.Activo, S.CreateTime, S.UpdateTime, S.HomeShow
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Articuloclase T WHERE T.ClaseID = S.ClaseID);

IF OBJECTPROPERTY(OBJECT_ID('dbo.Articuloclase'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Articuloclase OFF;";
            // IDENTITY_INSERT is a session setting, and SQL Server allows it for only one table
            // per session at a time, so a batch that fails after turning it on must switch it off
            // on this connection.
            try
            {
                using (var cmd = new SqlCommand(upsertSql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Turns IDENTITY_INSERT off on the same session before the exception propagates.
                SafeIdentityOff(conn, "dbo.Articuloclase");
                throw;
            }
        }

        /// <summary>
        /// Upserts products by BarCode. The destination assigns its own product ID, and an update
        /// leaves CreateTime untouched.
        /// </summary>
        private void BulkUpsertArticuloByBarCode(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Articulo");

            const string createTemp = @"
CREATE TABLE #ImportArticulo
(
    BarCode nvarchar(100) NULL,
    UserCode nvarchar(100) NULL,
    ProductName nvarchar(200) NULL,
    CategoryID int NULL,
    SupplierID int NULL,
    PricePurchase decimal(18,2) NULL,
    UnitPrice decimal(18,2) NULL,
    UnitPrice2 decimal(18,2) NULL,
    UnitPrice3 decimal(18,2) NULL,
    Discount decimal(18,2) NULL,
    Tax decimal(18,2) NULL,
    Discontinued bit NULL,
    HomeShow bit NULL,
    NoDiscount bit NULL,
    IsWeightProduct bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            BulkCopyToTemp(conn, dt, "#ImportArticulo", "产品批量导入中");

            // Rows whose BarCode is blank after trimming are dropped from both statements, so they
            // are neither inserted nor used to update. COLLATE DATABASE_DEFAULT makes the BarCode
            // comparison use one collation, because the temp table lives in tempdb while
            // dbo.Articulo uses the database's collation.
            const string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY BarCode ORDER BY BarCode) AS rn
    FROM #ImportArticulo
    WHERE NULLIF(LTRIM(RTRIM(ISNULL(BarCode,''))), '') IS NOT NULL
)
UPDATE A SET
    A.UserCode = S.UserCode,
    A.ProductName = S.ProductName,
    A.CategoryID = S.CategoryID,
    A.SupplierID = S.SupplierID,
    A.PricePurchase = S.PricePurchase,
    A.UnitPrice = S.UnitPrice,
    A.UnitPrice2 = S.UnitPrice2,
    A.UnitPrice3 = S.UnitPrice3,
    A.Discount = S.Discount,
    A.Tax = S.Tax,
    A.Discontinued = S.Discontinued,
    A.HomeShow = S.HomeShow,
    A.NoDiscount = S.NoDiscount,
    A.IsWeightProduct = S.IsWeightProduct,
    A.UpdateTime = S.UpdateTime
FROM dbo.Articulo A
INNER JOIN S ON ISNULL(A.BarCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.BarCode,'') COLLATE DATABASE_DEFAULT AND S.rn = 1;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY BarCode ORDER BY BarCode) AS rn
    FROM #ImportArticulo
    WHERE NULLIF(LTRIM(RTRIM(ISNULL(BarCode,''))), '') IS NOT NULL
)
INSERT INTO dbo.Articulo
(
    BarCode, UserCode, ProductName, CategoryID, SupplierID,
    PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, Discount, Tax,
    Discontinued, HomeShow, NoDiscount, IsWeightProduct, CreateTime, UpdateTime
)
SELECT
    S.BarCode, S.UserCode, S.ProductName, S.CategoryID, S.SupplierID,
    S.PricePurchase, S.UnitPrice, S.UnitPrice2, S.UnitPrice3, S.Discount, S.Tax,
    S.Discontinued, S.HomeShow, S.NoDiscount, S.IsWeightProduct, S.CreateTime, S.UpdateTime
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Articulo A WHERE ISNULL(A.BarCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.BarCode,'') COLLATE DATABASE_DEFAULT);";
            // No identity handling is needed because the insert does not list a product ID column.
            using (var cmd = new SqlCommand(upsertSql, conn))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts clients keyed on CIF, or on phone when CIF is blank. An update leaves CreateTime
        /// untouched.
        /// </summary>
        private void BulkUpsertClientsByCifPhone(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Clients");

            const string createTemp = @"
CREATE TABLE #ImportClients
(
    NombreES nvarchar(200) NULL,
    CIF nvarchar(50) NULL,
    Domicilio nvarchar(250) NULL,
    CodigoPostal nvarchar(50) NULL,
    Poblacion nvarchar(100) NULL,
    Provincia nvarchar(100) NULL,
    Pais nvarchar(100) NULL,
    Telefono nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    Descuento decimal(18,2) NULL,
    facturaconiva bit NULL,
    facturaconReq bit NULL,
    precioconiva bit NULL,
    Verifatuverificado bit NULL,
    IsActive bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            BulkCopyToTemp(conn, dt, "#ImportClients", "客户批量导入中");

            // Duplicates collapse on the first non-blank value among CIF, phone and name, keeping
            // the row whose name sorts first. A row with CIF "" and phone "600" is keyed "600". A
            // non-blank CIF matches only on CIF, so a matching phone alone does not update that
            // row. Rows with neither CIF nor phone match no existing row, so every run inserts
            // them as new rows. Rows whose CIF, phone and name are all blank share one NULL key,
            // and only one of them is kept.
            const string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY COALESCE(NULLIF(LTRIM(RTRIM(CIF)),''), NULLIF(LTRIM(RTRIM(Telefono)),''), NULLIF(LTRIM(RTRIM(NombreES)),'')) ORDER BY NombreES) AS rn
    FROM #ImportClients
)
UPDATE T SET
    T.NombreES = S.NombreES,
    T.CIF = S.CIF,
    T.Domicilio = S.Domicilio,
    T.CodigoPostal = S.CodigoPostal,
    T.Poblacion = S.Poblacion,
    T.Provincia = S.Provincia,
    T.Pais = S.Pais,
    T.Telefono = S.Telefono,
    T.Email = S.Email,
    T.Descuento = S.Descuento,
    T.facturaconiva = S.facturaconiva,
    T.facturaconReq = S.facturaconReq,
    T.precioconiva = S.precioconiva,
    T.Verifatuverificado = S.Verifatuverificado,
    T.IsActive = S.IsActive,
    T.UpdateTime = S.UpdateTime
FROM dbo.Clients T
INNER JOIN S ON S.rn = 1 AND
(
    (NULLIF(LTRIM(RTRIM(ISNULL(S.CIF,''))), '') IS NOT NULL AND ISNULL(T.CIF,'') COLLATE DATABASE_DEFAULT = ISNULL(S.CIF,'') COLLATE DATABASE_DEFAULT)
    OR
    (NULLIF(LTRIM(RTRIM(ISNULL(S.CIF,''))), '') IS NULL AND NULLIF(LTRIM(RTRIM(ISNULL(S.Telefono,''))), '') IS NOT NULL AND ISNULL(T.Telefono,'') COLLATE DATABASE_DEFAULT = ISNULL(S.Telefono,'') COLLATE DATABASE_DEFAULT)
);

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY COALESCE(NULLIF(LTRIM(RTRIM(CIF)),''), NULLIF(LTRIM(RTRIM(Telefono)),''), NULLIF(LTRIM(RTRIM(NombreES)),'')) ORDER BY NombreES) AS rn
    FROM #ImportClients
)
INSERT INTO dbo.Clients
(
    NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Pais,
    Telefono, Email, Descuento, facturaconiva, facturaconReq, precioconiva,
    Verifatuverificado, IsActive, CreateTime, UpdateTime
)
SELECT
    S.NombreES, S.CIF, S.Domicilio, S.CodigoPostal, S.Poblacion, S.Provincia, S.Pais,
    S.Telefono, S.Email, S.Descuento, S.facturaconiva, S.facturaconReq, S.precioconiva,
    S.Verifatuverificado, S.IsActive, S.CreateTime, S.UpdateTime
FROM S
WHERE S.rn = 1
  AND NOT EXISTS
  (
      SELECT 1 FROM dbo.Clients T WHERE
      (NULLIF(LTRIM(RTRIM(ISNULL(S.CIF,''))), '') IS NOT NULL AND ISNULL(T.CIF,'') COLLATE DATABASE_DEFAULT = ISNULL(S.CIF,'') COLLATE DATABASE_DEFAULT)
      OR
      (NULLIF(LTRIM(RTRIM(ISNULL(S.CIF,''))), '') IS NULL AND NULLIF(LTRIM(RTRIM(ISNULL(S.Telefono,''))), '') IS NOT NULL AND ISNULL(T.Telefono,'') COLLATE DATABASE_DEFAULT = ISNULL(S.Telefono,'') COLLATE DATABASE_DEFAULT)
  );";
            // Update and insert run as one batch on the same session, after the temp table is
            // filled.
            using (var cmd = new SqlCommand(upsertSql, conn))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts suppliers by SupplierID, the ID chosen in
        /// ImportSuppliers_BulkFast_WithEmpresaId. Existing rows with the same ID are overwritten,
        /// except for CreateTime.
        /// </summary>
        private void BulkUpsertSuppliers(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Suppliers");

            const string createTemp = @"
CREATE TABLE #ImportSuppliers
(
    SupplierID int NOT NULL,
    SupplierName nvarchar(200) NULL,
    ContactName nvarchar(100) NULL,
    Phone nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    Address nvarchar(300) NULL,
    Note nvarchar(max) NULL,
    IsActive bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            BulkCopyToTemp(conn, dt, "#ImportSuppliers", "供应商批量导入中");

            // This follows the same update-then-insert pattern as categories. Explicit SupplierID
            // values are inserted with IDENTITY_INSERT on only when dbo.Suppliers has an identity
            // column. Duplicate IDs cannot reach here, because the caller already made the IDs
            // unique.
            const string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY SupplierID ORDER BY SupplierID) AS rn
    FROM #ImportSuppliers
)
UPDATE T SET
    T.SupplierName = S.SupplierName,
    T.ContactName = S.ContactName,
    T.Phone = S.Phone,
    T.Email = S.Email,
    T.Address = S.Address,
    T.Note = S.Note,
    T.IsActive = S.IsActive,
    T.UpdateTime = S.UpdateTime
FROM dbo.Suppliers T
INNER JOIN S ON T.SupplierID = S.SupplierID AND S.rn = 1;

IF OBJECTPROPERTY(OBJECT_ID('dbo.Suppliers'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Suppliers ON;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY SupplierID ORDER BY SupplierID) AS rn
    FROM #ImportSuppliers
)
INSERT INTO dbo.Suppliers
(
    SupplierID, SupplierName, ContactName, Phone, Email, Address, Note, IsActive, CreateTime, UpdateTime
)
SELECT
    S.SupplierID, S.SupplierName, S.ContactName, S.Phone, S.Email, S.Address, S.Note, S.IsActive, S.CreateTime, S.UpdateTime
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Suppliers T WHERE T.SupplierID = S.SupplierID);

IF OBJECTPROPERTY(OBJECT_ID('dbo.Suppliers'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Suppliers OFF;";
            try
            {
                using (var cmd = new SqlCommand(upsertSql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Turns IDENTITY_INSERT back off on this session before rethrowing, for the same
                // reason as the category upsert.
                SafeIdentityOff(conn, "dbo.Suppliers");
                throw;
            }
        }

        /// <summary>
        /// Upserts stock quantities by ProductID.
        /// </summary>
        private void BulkUpsertInventario(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Inventario");

            const string createTemp = @"
CREATE TABLE #ImportInventario
(
    ProductID int NOT NULL,
    UnitsInStock decimal(18,2) NULL,
    UpdateTime datetime NULL
);";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            BulkCopyToTemp(conn, dt, "#ImportInventario", "库存批量导入中");

            // Rows for the same ProductID are summed rather than deduplicated, with NULL
            // quantities counted as 0. Source rows "A1" with 3 and "a1" with 2 that map to the
            // same product store 5. The summed value replaces the stored quantity; it is not added
            // to it.
            const string upsertSql = @"
;WITH S AS
(
    SELECT ProductID, SUM(ISNULL(UnitsInStock,0)) AS UnitsInStock, MAX(UpdateTime) AS UpdateTime
    FROM #ImportInventario
    GROUP BY ProductID
)
UPDATE T SET
    T.UnitsInStock = S.UnitsInStock,
    T.UpdateTime = S.UpdateTime
FROM dbo.Inventario T
INNER JOIN S ON T.ProductID = S.ProductID;

;WITH S AS
(
    SELECT ProductID, SUM(ISNULL(UnitsInStock,0)) AS UnitsInStock, MAX(UpdateTime) AS UpdateTime
    FROM #ImportInventario
    GROUP BY ProductID
)
INSERT INTO dbo.Inventario
(
    ProductID, UnitsInStock, UpdateTime
)
SELECT
    S.ProductID, S.UnitsInStock, S.UpdateTime
FROM S
WHERE NOT EXISTS (SELECT 1 FROM dbo.Inventario T WHERE T.ProductID = S.ProductID);";
            // The update runs before the insert, so products that already have an Inventario row
            // are never inserted twice.
            using (var cmd = new SqlCommand(upsertSql, conn))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts vouchers by ValeCode. The temp table copies its column types from dbo.Vale
        /// instead of using a hand-written definition.
        /// </summary>
        private void BulkUpsertValeByCode(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Vale");

            // The column list comes from dt, which BuildValeInsertTableFromDestination read from
            // dbo.Vale. The temp table and dt therefore share names and order.
            string cols = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));
            // SELECT TOP 0 ... INTO creates an empty temp table with the types of the selected
            // dbo.Vale columns.
            string createTemp = "SELECT TOP 0 " + cols + " INTO #ImportVale FROM dbo.Vale;";
            using (var createCmd = new SqlCommand(createTemp, conn))
            {
                createCmd.ExecuteNonQuery();
            }

            BulkCopyToTemp(conn, dt, "#ImportVale", "VALE批量导入中");

            // Rows with a blank ValeCode are skipped in both statements. One row per code is kept,
            // and the update only affects vouchers already present; CreateTime is overwritten too.
            // COLLATE DATABASE_DEFAULT avoids collation conflicts between tempdb and the
            // destination database.
            const string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ValeCode ORDER BY ValeCode) AS rn
    FROM #ImportVale
    WHERE NULLIF(LTRIM(RTRIM(ISNULL(ValeCode,''))), '') IS NOT NULL
)
UPDATE T SET
    T.SalesID = S.SalesID,
    T.Amount = S.Amount,
    T.CreateTime = S.CreateTime,
    T.IsUsed = S.IsUsed,
    T.UsedTime = S.UsedTime,
    T.Remark = S.Remark,
    T.Razon = S.Razon,
    T.UserName = S.UserName
FROM dbo.Vale T
INNER JOIN S ON ISNULL(T.ValeCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.ValeCode,'') COLLATE DATABASE_DEFAULT AND S.rn = 1;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ValeCode ORDER BY ValeCode) AS rn
    FROM #ImportVale
    WHERE NULLIF(LTRIM(RTRIM(ISNULL(ValeCode,''))), '') IS NOT NULL
)
INSERT INTO dbo.Vale
(
    SalesID, Amount, ValeCode, CreateTime, IsUsed, UsedTime, Remark, Razon, UserName
)
SELECT
    S.SalesID, S.Amount, S.ValeCode, S.CreateTime, S.IsUsed, S.UsedTime, S.Remark, S.Razon, S.UserName
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Vale T WHERE ISNULL(T.ValeCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.ValeCode,'') COLLATE DATABASE_DEFAULT);";
            using (var cmd = new SqlCommand(upsertSql, conn))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the table as an HTML document that Excel opens as a worksheet, named after
        /// sheetName. It has one header row of column names and one row per DataRow.
        /// </summary>
        private void WriteDataTableToExcelHtml(DataTable dt, string fileName, string sheetName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns=\"http://www.w3.org/TR/REC-html40\">");
            sb.AppendLine("<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            sb.AppendLine("<!--[if gte mso 9]><xml><x:ExcelWorkbook><x:ExcelWorksheets><x:ExcelWorksheet><x:Name>" + HtmlEncode(sheetName) + "</x:Name><x:WorksheetOptions><x:DisplayGridlines/></x:WorksheetOptions></x:ExcelWorksheet></x:ExcelWorksheets></x:ExcelWorkbook></xml><![endif]-->");
            // mso-number-format '\@' tells Excel to treat each cell as text, so codes such as
            // "0012" keep their leading zeros instead of becoming 12.
            sb.AppendLine("<style>td{mso-number-format:'\\@';} th{font-weight:bold;background:#f2f2f7;}</style></head><body>");
            sb.AppendLine("<table border='1'>");

            sb.AppendLine("<tr>");
            foreach (DataColumn col in dt.Columns)
            {
                sb.Append("<th>").Append(HtmlEncode(col.ColumnName)).AppendLine("</th>");
            }
            sb.AppendLine("</tr>");

            foreach (DataRow row in dt.Rows)
            {
                sb.AppendLine("<tr>");
                foreach (DataColumn col in dt.Columns)
                {
                    object v = row[col];
                    // NULL becomes an empty cell; other values use Convert.ToString, so dates and
                    // decimals appear in the current culture's format.
                    string text = (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v);
                    sb.Append("<td>").Append(HtmlEncode(text)).AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table></body></html>");
            // Encoding.UTF8 writes a byte order mark, which, together with the charset meta tag,
            // lets Excel read non-ASCII text. An existing file is replaced.
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Escapes the four characters that would break the HTML markup. Single quotes are left as
        /// they are.
        /// </summary>
        private string HtmlEncode(string text)
        {
            if (text == null) return string.Empty;
            // The ampersand is replaced first, so the entities added afterwards are not escaped
            // again. "A<B & C" becomes "A&lt;B &amp; C".
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Checks every value of every row against the destination table's schema before any bulk
        /// copy. It stops at the first bad value with a detailed exception. Columns without a
        /// destination column of the same name are skipped.
        /// </summary>
        private void ValidateDataTableBeforeBulk(SqlConnection conn, DataTable data, string destinationTableName)
        {
            // Nothing is checked when there is no connection, data or table name, or when the data
            // has no rows.
            if (conn == null || data == null || data.Rows.Count == 0 || string.IsNullOrWhiteSpace(destinationTableName))
                return;

            DataTable schema = GetDestinationSchema(conn, destinationTableName);
            if (schema == null || schema.Columns.Count == 0)
                return;

            // Strings are cut to the destination lengths first, changing the caller's DataTable in
            // place, so over-long text is shortened instead of rejected.
            AutoTrimStringColumnsByDestinationSchema(data, schema);

            // Column names are matched without regard to case, and only the first schema column
            // with a given name is kept.
            var schemaColumns = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in schema.Columns)
            {
                if (!schemaColumns.ContainsKey(c.ColumnName))
                    schemaColumns.Add(c.ColumnName, c);
            }

            for (int rowIndex = 0; rowIndex < data.Rows.Count; rowIndex++)
            {
                DataRow row = data.Rows[rowIndex];

                foreach (DataColumn sourceCol in data.Columns)
                {
                    DataColumn destCol;
                    if (!schemaColumns.TryGetValue(sourceCol.ColumnName, out destCol))
                        continue;

                    object value = row[sourceCol];
                    // Row numbers in error messages start at 1, so the first DataRow is reported
                    // as row 1.
                    ValidateSingleValueForDestination(destinationTableName, rowIndex + 1, sourceCol.ColumnName, destCol, value);
                }
            }
        }

        /// <summary>
        /// Gets an empty result from the named table and reads its column metadata. The caller's
        /// connection must already be open.
        /// </summary>
        private DataTable GetDestinationSchema(SqlConnection conn, string destinationTableName)
        {
            string safeName = (destinationTableName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safeName))
                return null;

            string sql = "SELECT TOP 0 * FROM " + safeName + ";";
            using (var da = new SqlDataAdapter(sql, conn))
            {
                var dt = new DataTable();
                // FillSchema fills DataType, MaxLength and AllowDBNull; MaxLength stays at -1 for
                // non-text and unlimited text columns.
                da.FillSchema(dt, SchemaType.Source);
                return dt;
            }
        }

        /// <summary>
        /// Cuts every string value that is longer than the matching destination text column's
        /// MaxLength, row by row.
        /// </summary>
        private void AutoTrimStringColumnsByDestinationSchema(DataTable data, DataTable schema)
        {
            if (data == null || schema == null)
                return;

            var schemaColumns = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in schema.Columns)
            {
                if (!schemaColumns.ContainsKey(c.ColumnName))
                    schemaColumns.Add(c.ColumnName, c);
            }

            foreach (DataColumn sourceCol in data.Columns)
            {
                DataColumn destCol;
                if (!schemaColumns.TryGetValue(sourceCol.ColumnName, out destCol))
                    continue;

                if (destCol.DataType != typeof(string))
                    continue;

                int maxLength = destCol.MaxLength;
                // A MaxLength of 0 or less marks non-text or unlimited columns, and these are left
                // alone.
                if (maxLength <= 0)
                    continue;

                foreach (DataRow row in data.Rows)
                {
                    object value = row[sourceCol];
                    if (value == null || value == DBNull.Value)
                        continue;

                    string text = Convert.ToString(value);
                    // With a limit of 5, "ABCDEFG" becomes "ABCDE". Shorter values and NULLs are
                    // not touched.
                    if (text != null && text.Length > maxLength)
                        row[sourceCol] = text.Substring(0, maxLength);
                }
            }
        }

        /// <summary>
        /// Throws through ThrowImportDetail when a value is NULL for a non-null column, too long
        /// for a text column, or not convertible to the column's type.
        /// </summary>
        private void ValidateSingleValueForDestination(string tableName, int rowNumber, string columnName, DataColumn destCol, object value)
        {
            // NULL passes wherever the column allows NULL; no type check applies to it.
            if (value == null || value == DBNull.Value)
            {
                if (!destCol.AllowDBNull)
                {
                    ThrowImportDetail(tableName, rowNumber, columnName, "目标字段不允许为空", value, destCol);
                }
                return;
            }

            Type destType = destCol.DataType;

            if (destType == typeof(string))
            {
                string text = Convert.ToString(value);
                int maxLength = destCol.MaxLength;
                if (maxLength > 0 && text != null && text.Length > maxLength)
                {
                    ThrowImportDetail(tableName, rowNumber, columnName, "文本长度超过目标字段长度，目标最大 " + maxLength + "，当前 " + text.Length, value, destCol);
                }
                return;
            }

            // Each conversion is attempted and its result dropped; any exception becomes a type
            // error. A long of 3,000,000,000 for an int column overflows Convert.ToInt32 and is
            // reported. A bool column always passes, because ParseBoolish does not throw. Column
            // types outside this list are not checked.
            try
            {
                if (destType == typeof(int)) Convert.ToInt32(value);
                else if (destType == typeof(long)) Convert.ToInt64(value);
                else if (destType == typeof(short)) Convert.ToInt16(value);
                else if (destType == typeof(decimal)) Convert.ToDecimal(value);
                else if (destType == typeof(double)) Convert.ToDouble(value);
                else if (destType == typeof(float)) Convert.ToSingle(value);
                else if (destType == typeof(bool)) ParseBoolish(value);
                else if (destType == typeof(DateTime))
                {
                    if (value is DateTime) return;
                    DateTime dt;
                    if (!DateTime.TryParse(Convert.ToString(value), out dt))
                    {
                        ThrowImportDetail(tableName, rowNumber, columnName, "日期格式无法转换", value, destCol);
                    }
                }
            }
            catch
            {
                ThrowImportDetail(tableName, rowNumber, columnName, "数据类型无法转换", value, destCol);
            }
        }

        /// <summary>
        /// Always throws. The message holds the table, the 1-based row, the column, the reason, the
        /// destination type and length, and the offending value.
        /// </summary>
        private void ThrowImportDetail(string tableName, int rowNumber, string columnName, string reason, object value, DataColumn destCol)
        {
            string valueText = value == null || value == DBNull.Value ? "NULL" : Convert.ToString(value);
            if (valueText == null) valueText = string.Empty;
            // Values longer than 200 characters are cut to 200 characters followed by "...",
            // keeping the message readable.
            if (valueText.Length > 200)
                valueText = valueText.Substring(0, 200) + "...";

            throw new Exception(
                "导入数据检查失败：\r\n" +
                "目标表：" + tableName + "\r\n" +
                "行号：" + rowNumber + "\r\n" +
                "列名：" + columnName + "\r\n" +
                "原因：" + reason + "\r\n" +
                "目标类型：" + destCol.DataType.Name + "\r\n" +
                "目标长度：" + (destCol.MaxLength > 0 ? destCol.MaxLength.ToString() : "无限制/非文本") + "\r\n" +
                "当前值：" + valueText
            );
        }

        /// <summary>
        /// Trims surrounding whitespace, then cuts text to MaxLength for string columns. "  ABCDEFG
        /// " with a limit of 5 gives "ABCDE"; for non-text columns only the trim applies.
        /// </summary>
        private string FitStringToColumn(DataColumn column, string value)
        {
            string text = (value ?? string.Empty).Trim();

            if (column == null)
                return text;

            if (column.DataType != typeof(string))
                return text;

            if (column.MaxLength > 0 && text.Length > column.MaxLength)
                text = text.Substring(0, column.MaxLength);

            return text;
        }

        /// <summary>
        /// Turns source text into a value that the given destination column accepts, using its type
        /// and nullability. A value that cannot be parsed falls back to NULL, or to a type default
        /// when NULL is not allowed.
        /// </summary>
        private object ConvertStringToTargetValue(DataColumn column, string value)
        {
            if (column == null)
                return value ?? string.Empty;

            value = FitStringToColumn(column, value);

            // Blank text becomes DBNull for a nullable column; for a column that disallows NULL an
            // empty string is returned.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (!column.AllowDBNull)
                    return string.Empty;
                return DBNull.Value;
            }

            Type targetType = column.DataType;

            if (targetType == typeof(string))
                return FitStringToColumn(column, value);

            if (targetType == typeof(long))
            {
                long lv;
                if (long.TryParse(value, out lv))
                    return lv;
                // For a long column, "A12" does not parse and returns DBNull if NULL is allowed,
                // otherwise 0.
                return column.AllowDBNull ? DBNull.Value : (object)0L;
            }

            if (targetType == typeof(int))
            {
                int iv;
                if (int.TryParse(value, out iv))
                    return iv;
                return column.AllowDBNull ? DBNull.Value : (object)0;
            }

            if (targetType == typeof(short))
            {
                short sv;
                if (short.TryParse(value, out sv))
                    return sv;
                return column.AllowDBNull ? DBNull.Value : (object)(short)0;
            }

            if (targetType == typeof(decimal))
            {
                decimal dv;
                if (decimal.TryParse(value, out dv))
                    return dv;
                return column.AllowDBNull ? DBNull.Value : (object)0m;
            }

            if (targetType == typeof(bool))
            {
                return ParseBoolish(value);
            }

            if (targetType == typeof(DateTime))
            {
                DateTime dt;
                if (DateTime.TryParse(value, out dt))
                    return dt;
                // For a non-null date column, unparsable text is replaced by the current time.
                return column.AllowDBNull ? DBNull.Value : (object)DateTime.Now;
            }

            return FitStringToColumn(column, value);
        }

        /// <summary>
        /// Turns an already-typed source value into one the destination column accepts. Failed
        /// conversions become NULL or a default instead of throwing.
        /// </summary>
        private object ConvertObjectToTargetValue(DataColumn column, object value)
        {
            if (column == null)
                return value ?? DBNull.Value;

            if (value == null || value == DBNull.Value)
            {
                // NULL for a non-null value-type column becomes that type's default: 0, false or
                // DateTime.MinValue.
                if (!column.AllowDBNull)
                    return Activator.CreateInstance(column.DataType);
                return DBNull.Value;
            }

            Type targetType = column.DataType;

            try
            {
                // Text is trimmed and cut to the column length, just like string input.
                if (targetType == typeof(string))
                    return FitStringToColumn(column, Convert.ToString(value));

                if (targetType == typeof(bool))
                    return ParseBoolish(value);

                if (targetType == typeof(DateTime))
                {
                    if (value is DateTime)
                        return value;
                    DateTime dt;
                    if (DateTime.TryParse(Convert.ToString(value), out dt))
                        return dt;
                    return column.AllowDBNull ? DBNull.Value : (object)DateTime.Now;
                }

                if (targetType == typeof(decimal))
                    return Convert.ToDecimal(value);

                if (targetType == typeof(long))
                    return Convert.ToInt64(value);

                if (targetType == typeof(int))
                    return Convert.ToInt32(value);

                if (targetType == typeof(short))
                    return Convert.ToInt16(value);
            }
            catch
            {
                // Any conversion error, such as overflow or bad text, gives NULL where allowed,
                // otherwise the type's default value.
                if (column.AllowDBNull)
                    return DBNull.Value;
                return Activator.CreateInstance(column.DataType);
            }

            // Column types not handled above get the value back unchanged.
            return value;
        }

        /// <summary>
        /// Returns the first parsable rate from the listed destination queries, trying each in
        /// turn. A NULL, an unparsable value or any error moves on to the next query, and 0 is
        /// returned when none succeeds.
        /// </summary>
        private decimal GetDefaultTaxRate()
        {
            string[] queries = new[]{
                "SELECT TOP 1 CAST(iva AS decimal(10,2)) FROM iva WHERE IsDefault=1;"
            };

            foreach (var q in queries)
            {
                try
                {
                    using (var conn = new SqlConnection(_connStr))
                    using (var cmd = new SqlCommand(q, conn))
                    {
                        conn.Open();
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) continue;
                        decimal v;
                        if (decimal.TryParse(Convert.ToString(o), out v))
                            return v;
                    }
                }
                catch { }
            }

            return 0m;
        }

        /// <summary>
        /// Returns the lowest CategoryID in the destination Category table. An empty table or any
        /// error gives the fallback.
        /// </summary>
        private int GetDefaultCategoryId(int fallback)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand("SELECT TOP 1 CategoryID FROM Category ORDER BY CategoryID ASC;", conn))
                {
                    conn.Open();
                    object o = cmd.ExecuteScalar();
                    if (o == null || o == DBNull.Value) return fallback;
                    return Convert.ToInt32(o);
                }
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// NULL and DBNull become an empty string; everything else is converted with the current
        /// culture and trimmed.
        /// </summary>
        private string SafeStr(object o)
        {
            if (o == null || o == DBNull.Value) return "";
            return Convert.ToString(o).Trim();
        }

        /// <summary>
        /// Round-trips through the current culture's text, so a source 12.50 becomes "12.50" and
        /// then 12.50. NULL or unparsable text gives 0.
        /// </summary>
        private decimal SafeDec(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            decimal v;
            return decimal.TryParse(Convert.ToString(o), out v) ? v : 0m;
        }

        /// <summary>
        /// Parses the value's text form as an int. A decimal 12.0 gives "12.0", which does not
        /// parse, so it returns 0, as do NULL and values outside the int range.
        /// </summary>
        private int SafeInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            int v;
            return int.TryParse(Convert.ToString(o), out v) ? v : 0;
        }

        /// <summary>
        /// Reads flags stored as numbers, words or booleans: "1", "-1", "True" and any non-zero
        /// integer text give true. NULL, blank, "0" and other words such as "yes" give false.
        /// </summary>
        private bool ParseBoolish(object o)
        {
            if (o == null || o == DBNull.Value)
                return false;

            string text = Convert.ToString(o).Trim();

            if (string.IsNullOrEmpty(text))
                return false;

            // "1" and "-1" are tested directly before the general parses, as the two most common
            // true encodings.
            if (text == "-1" || text == "1")
                return true;

            bool b;
            if (bool.TryParse(text, out b))
                return b;

            int iv;
            // Any other integer counts as true when it is non-zero, so "2" gives true.
            if (int.TryParse(text, out iv))
                return iv != 0;

            return false;
        }

        /// <summary>
        /// Parses the value's current-culture text form. That string form drops fractions of a
        /// second, so sub-second parts are lost. NULL or unparsable text gives the fallback.
        /// </summary>
        private DateTime SafeDateTime(object o, DateTime fallback)
        {
            if (o == null || o == DBNull.Value) return fallback;
            DateTime v;
            return DateTime.TryParse(Convert.ToString(o), out v) ? v : fallback;
        }

        /// <summary>
        /// Like SafeDateTime, but returns DBNull instead of a fallback, so the result can be stored
        /// directly in a nullable DataRow column.
        /// </summary>
        private object SafeDateTimeOrNull(object o)
        {
            if (o == null || o == DBNull.Value) return DBNull.Value;
            DateTime v;
            return DateTime.TryParse(Convert.ToString(o), out v) ? (object)v : DBNull.Value;
        }
    }
}
