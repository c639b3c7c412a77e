/*
 * Copies data from a source SQL Server, whose connection is typed into text boxes, into the target
 * database reached through the connection string given to the constructor. For each of six data
 * kinds, a Read button loads a row count and at most 300 preview rows into the grid and records
 * the kind in _currentExportType. The matching Import button runs only after that read. It queries
 * the full source table again, maps each row into a DataTable shaped like the target, validates it
 * against the target schema and writes it. Categories, products, stock, clients and suppliers are
 * bulk-copied into a session temp table, then merged by an UPDATE followed by an INSERT keyed on
 * the source ID, while VALE rows are bulk-copied straight into dbo.Vale after dropping codes
 * already imported. Export re-runs the full query for the last-read kind and saves it as an HTML
 * table with an .xls name, all on the UI thread with Application.DoEvents keeping the status
 * repainted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// All state lives in this form: the target connection string, the source connection fields,
    /// the cached preview tables and the current export kind; every control is created and wired in
    /// InitializeComponent, and every database call runs synchronously inside a click handler.
    /// </summary>
    public class FormImportDensen : Form
    {
        /// <summary>
        /// Target connection string from the caller; only the import methods open it, while the
        /// test, the reads and the export go to the source server through GetSourceConnStr.
        /// </summary>
        private readonly string _connStr;

        // ====== 主题颜色 ======
        private readonly Color Bg = Color.FromArgb(248, 248, 248);
        /// <summary>
        /// Card fills the three card panels and Border is the one-pixel outline DrawCardBorder
        /// paints around each of them.
        /// </summary>
        private readonly Color Card = Color.White;
        private readonly Color Border = Color.FromArgb(225, 225, 225);
        /// <summary>
        /// Txt colors the title and the status line; SubTxt colors the field labels, subtitle, hint
        /// and grid header text.
        /// </summary>
        private readonly Color Txt = Color.FromArgb(25, 25, 25);
        private readonly Color SubTxt = Color.FromArgb(100, 100, 105);

        /// <summary>
        /// Blue, Green and Gray fill the product, stock and test buttons; the other read/import
        /// pairs use colors created inline in InitializeComponent.
        /// </summary>
        private readonly Color Blue = Color.FromArgb(0, 122, 255);
        private readonly Color Green = Color.FromArgb(52, 199, 89);
        private readonly Color Gray = Color.FromArgb(142, 142, 147);

        // 页面结构
        private Panel panelRoot;

        // 三块区域（上面固定 / 中间铺满 / 下面统计固定）
        private Panel panelTop;
        /// <summary>
        /// Its Height is computed from the screen in InitializeComponent, but with Dock Fill the
        /// layout sizes it to the space panelTop and panelBottom leave, so that computed value does
        /// not decide the final height.
        /// </summary>
        private Panel panelMid;
        /// <summary>
        /// Fixed 85-pixel strip that holds the status card with lblStats, lblHint and the progress
        /// bar.
        /// </summary>
        private Panel panelBottom;

        /// <summary>
        /// Read-only grid showing whichever preview table a Read method last bound; import and
        /// export never read from it, they query the source again.
        /// </summary>
        private DataGridView dgv;
        /// <summary>
        /// Single status line shared by the connection test, the reads, the progress helpers and
        /// the export, so each overwrites what the previous one wrote.
        /// </summary>
        private Label lblStats;
        private Label lblHint;
        /// <summary>
        /// Hidden except between StartProgress and EndProgress or an import's catch block; it is
        /// docked Bottom after lblHint was added, so it lays out first and sits at the very bottom
        /// of the status card, below the hint.
        /// </summary>
        private ProgressBar progress;

        // 顶部控件
        private TextBox txtServer;
        /// <summary>
        /// The four connection boxes are read again on every GetSourceConnStr call, so an edit
        /// takes effect on the next click without reopening anything.
        /// </summary>
        private TextBox txtDatabase;
        private TextBox txtUser;
        private TextBox txtPwd;

        private Button btnTestConn;

        /// <summary>
        /// Each Read button loads a 300-row preview; its Import partner refuses to run until that
        /// read has filled the matching cache.
        /// </summary>
        private Button btnReadCategories;
        private Button btnImportCategories;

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

        /// <summary>
        /// Exports the full source data for the kind last chosen by a Read button, not the rows
        /// shown in the grid.
        /// </summary>
        private Button btnExportExcel;

        // 数据缓存
        private DataTable _dtCategories;
        /// <summary>
        /// Each cache, _dtCategories included, is assigned only by its Read method; the import
        /// methods test it for null as a read-first gate and then query the whole source table
        /// again, so the cached rows themselves are only shown in the grid.
        /// </summary>
        private DataTable _dtProducts;
        private DataTable _dtStock;
        private DataTable _dtClients;
        private DataTable _dtSuppliers;
        private DataTable _dtVale;

        // 当前导出类型
        private string _currentExportType = string.Empty;

        /// <summary>
        /// Keeps the target connection string for later; no connection is opened while the form is
        /// built.
        /// </summary>
        public FormImportDensen(string connStr)
        {
            _connStr = connStr;
            // Builds all controls and wires the buttons; with KeyPreview on, Escape anywhere in
            // the form closes it.
            InitializeComponent();
        }

        /// <summary>
        /// panelRoot fills the form and its three children dock in reverse order of addition, so
        /// panelTop, added last, takes the top 168 px first, panelBottom the bottom 85 px, and
        /// panelMid, added first, fills what remains. In the top card fieldX moves from 16 by 160,
        /// 200 and 140 to 516, so the password box spans 571 to 711 and the test button starts at
        /// 716. Row-two buttons sit at 16 + 66·k, so the export button (k = 12) starts at 808 and
        /// is 86 px wide.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "外部数据导入（中讯 → OBSAREN）";
            Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ControlBox = true;

            BackColor = Bg;
            Font = new Font("Segoe UI", 11f, FontStyle.Regular);

            KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    this.Close();
            };

            panelRoot = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(20, 16, 20, 16)
            };
            Controls.Add(panelRoot);

            int screenH = Screen.PrimaryScreen.Bounds.Height;
            int topH = 168;
            int bottomH = 85;

            int midH = screenH
                       - topH
                       - bottomH
                       - panelRoot.Padding.Top
                       - panelRoot.Padding.Bottom
                       - 4;

            panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = topH,
                BackColor = Bg
            };

            panelMid = new Panel
            {
                Dock = DockStyle.Fill,
                Height = midH,
                BackColor = Bg,
                Padding = new Padding(0, 12, 0, 12)
            };

            panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = bottomH,
                BackColor = Bg
            };

            panelRoot.Controls.Add(panelMid);
            panelRoot.Controls.Add(panelBottom);
            panelRoot.Controls.Add(panelTop);

            // ===== 顶部卡片 =====
            Panel topCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Card,
                Padding = new Padding(20, 18, 20, 18)
            };
            topCard.Paint += (s, e) => DrawCardBorder(e.Graphics, topCard.ClientRectangle, 12);
            panelTop.Controls.Add(topCard);

            Label lblTitle = new Label
            {
                Text = "外部数据导入",
                ForeColor = Txt,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 16)
            };
            topCard.Controls.Add(lblTitle);

            Label lblSub = new Label
            {
                Text = "中讯 SQL Server → OBSAREN",
                ForeColor = SubTxt,
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(16, 46)
            };
            topCard.Controls.Add(lblSub);

            int row1Y = 80;
            int labelY = 84;
            int row2Y = 118;
            int boxH = 30;
            int fieldX = 16;

            topCard.Controls.Add(MakeLabel("服务器：", fieldX, labelY));
            txtServer = MakeTextBox(".", fieldX + 68, row1Y, 80, boxH, false);
            topCard.Controls.Add(txtServer);
            fieldX += 160;

            topCard.Controls.Add(MakeLabel("数据库：", fieldX, labelY));
            txtDatabase = MakeTextBox("ds_shop", fieldX + 68, row1Y, 110, boxH, false);
            topCard.Controls.Add(txtDatabase);
            fieldX += 200;

            topCard.Controls.Add(MakeLabel("用户：", fieldX, labelY));
            txtUser = MakeTextBox("sa", fieldX + 55, row1Y, 70, boxH, false);
            topCard.Controls.Add(txtUser);
            fieldX += 140;

            topCard.Controls.Add(MakeLabel("密码：", fieldX, labelY));
            txtPwd = MakeTextBox("YOUR_PASSWORD", fieldX + 55, row1Y, 140, boxH, true);
            topCard.Controls.Add(txtPwd);

            int actBtnW = 60;
            int actBtnH = 32;
            int gapBtn = 6;
            int leftStartX = 16;

            int rowActX = fieldX + 200;

            btnTestConn = MakeSimpleBtn("测试", Gray, rowActX, row1Y, actBtnW, actBtnH);
            topCard.Controls.Add(btnTestConn);

            int startX = leftStartX;

            Color catColor = Color.FromArgb(90, 200, 250);
            btnReadCategories = MakeSimpleBtn("读分类", catColor, startX + 0, row2Y, actBtnW, actBtnH);
            btnImportCategories = MakeSimpleBtn("导分类", catColor, startX + (actBtnW + gapBtn) * 1, row2Y, actBtnW, actBtnH);

            btnReadProducts = MakeSimpleBtn("读产品", Blue, startX + (actBtnW + gapBtn) * 2, row2Y, actBtnW, actBtnH);
            btnImportProducts = MakeSimpleBtn("导产品", Blue, startX + (actBtnW + gapBtn) * 3, row2Y, actBtnW, actBtnH);

            btnReadStock = MakeSimpleBtn("读库存", Green, startX + (actBtnW + gapBtn) * 4, row2Y, actBtnW, actBtnH);
            btnImportStock = MakeSimpleBtn("导库存", Green, startX + (actBtnW + gapBtn) * 5, row2Y, actBtnW, actBtnH);

            Color customerColor = Color.FromArgb(255, 149, 0);
            btnReadClients = MakeSimpleBtn("读客户", customerColor, startX + (actBtnW + gapBtn) * 6, row2Y, actBtnW, actBtnH);
            btnImportClients = MakeSimpleBtn("导客户", customerColor, startX + (actBtnW + gapBtn) * 7, row2Y, actBtnW, actBtnH);

            Color supColor = Color.FromArgb(175, 82, 222);
            btnReadSuppliers = MakeSimpleBtn("读供应商", supColor, startX + (actBtnW + gapBtn) * 8, row2Y, actBtnW, actBtnH);
            btnImportSuppliers = MakeSimpleBtn("导供应商", supColor, startX + (actBtnW + gapBtn) * 9, row2Y, actBtnW, actBtnH);

            Color valeColor = Color.FromArgb(162, 132, 94);
            btnReadVale = MakeSimpleBtn("读VALE", valeColor, startX + (actBtnW + gapBtn) * 10, row2Y, actBtnW, actBtnH);
            btnImportVale = MakeSimpleBtn("导VALE", valeColor, startX + (actBtnW + gapBtn) * 11, row2Y, actBtnW, actBtnH);

            btnExportExcel = MakeSimpleBtn("导出Excel", Color.FromArgb(44, 44, 46),
                startX + (actBtnW + gapBtn) * 12, row2Y, 86, actBtnH);

            topCard.Controls.AddRange(new Control[]
            {
                btnReadCategories, btnImportCategories,
                btnReadProducts, btnImportProducts,
                btnReadStock, btnImportStock,
                btnReadClients, btnImportClients,
                btnReadSuppliers, btnImportSuppliers,
                btnReadVale, btnImportVale,
                btnExportExcel
            });

            // ===== 中间表格卡片 =====
            Panel gridCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Card,
                Padding = new Padding(12)
            };
            gridCard.Paint += (s, e) => DrawCardBorder(e.Graphics, gridCard.ClientRectangle, 12);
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
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular)
            };
            dgv.RowTemplate.Height = 36;
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 242, 247);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = SubTxt;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 122, 255);
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            dgv.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            gridCard.Controls.Add(dgv);

            // ===== 底部状态卡片 =====
            Panel bottomCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Card,
                Padding = new Padding(16)
            };
            bottomCard.Paint += (s, e) => DrawCardBorder(e.Graphics, bottomCard.ClientRectangle, 12);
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
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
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

            // 事件
            btnTestConn.Click += (a, b) => TestSourceConnection();

            btnReadCategories.Click += (a, b) => ReadCategories();
            btnImportCategories.Click += (a, b) => ImportCategories_BulkFast();

            btnReadProducts.Click += (a, b) => ReadProducts();
            btnReadStock.Click += (a, b) => ReadStock();
            btnReadClients.Click += (a, b) => ReadClients();
            btnReadSuppliers.Click += (a, b) => ReadSuppliers();
            btnReadVale.Click += (a, b) => ReadVale();

            btnImportProducts.Click += (a, b) => ImportProducts_BulkFast();
            btnImportStock.Click += (a, b) => ImportStock_BulkFast();
            btnImportClients.Click += (a, b) => ImportClients_BulkFast();
            btnImportSuppliers.Click += (a, b) => ImportSuppliers_BulkFast();
            btnImportVale.Click += (a, b) => ImportVale_BulkFast();

            btnExportExcel.Click += (a, b) => ExportCurrentFullDataToExcel();
        }

        /// <summary>
        /// Labels sit at y 84, four pixels below the 30-px text boxes at y 80, and size themselves,
        /// so the x offsets used for the boxes (68 or 55) must leave room for the label text.
        /// </summary>
        private Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                ForeColor = SubTxt,
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                Location = new Point(x, y)
            };
        }

        /// <summary>
        /// Only txtPwd passes password as true, which masks its characters with the system password
        /// glyph.
        /// </summary>
        private TextBox MakeTextBox(string text, int x, int y, int w, int h, bool password)
        {
            return new TextBox
            {
                Text = text,
                Width = w,
                Height = h,
                Location = new Point(x, y),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(242, 242, 247),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                UseSystemPasswordChar = password
            };
        }

        /// <summary>
        /// Flat style with no border is only a base: the Paint handler below fills a rounded shape
        /// in BackColor and draws the text on top, so later changes to BackColor, Text or Font show
        /// on the next repaint.
        /// </summary>
        private Button MakeSimpleBtn(string text, Color color, int x, int y, int w, int h)
        {
            Button btn = new Button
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
            btn.FlatAppearance.BorderSize = 0;

            // Everything is read from the sender, so this handler draws whatever state the button
            // has at paint time.
            btn.Paint += (s, e) =>
            {
                Button b = (Button)s;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

                // Fills the client rectangle with 8-px rounded corners; the brush and path are
                // disposed after each paint.
                using (SolidBrush br = new SolidBrush(b.BackColor))
                using (GraphicsPath p = RoundedRect(new Rectangle(0, 0, b.Width, b.Height), 8))
                    e.Graphics.FillPath(br, p);

                // Text is measured with the same TextRenderer that draws it; a 20-px-tall
                // measurement on a 32-px button gives tr starting at y 6, and VerticalCenter then
                // centers within that band.
                Size ts = TextRenderer.MeasureText(b.Text, b.Font);
                Rectangle tr = new Rectangle(0, (b.Height - ts.Height) / 2, b.Width, ts.Height);
                TextRenderer.DrawText(
                    e.Graphics,
                    b.Text,
                    b.Font,
                    tr,
                    b.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                );
            };

            return btn;
        }

        /// <summary>
        /// Shrinks the rectangle by one pixel each way because a one-pixel pen on ClientRectangle's
        /// right and bottom edges would fall just outside the client area; a 400×200 card gets its
        /// outline on columns 0–399 and rows 0–199.
        /// </summary>
        private void DrawCardBorder(Graphics g, Rectangle rect, int radius)
        {
            rect.Width -= 1;
            rect.Height -= 1;

            // Antialiasing settings for the rounded corners; they change the Graphics passed in by
            // the Paint event, which is discarded after the paint.
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using (Pen pen = new Pen(Border, 1f))
            using (GraphicsPath path = RoundedRect(rect, radius))
                g.DrawPath(pen, path);
        }

        /// <summary>
        /// Builds a closed path of four quarter arcs, clockwise from the top-left corner, each
        /// drawn in a diameter-sized square moved into a corner, and CloseFigure adds the straight
        /// edges between them. For a 300×100 rectangle with radius 12 the squares are 24×24 at
        /// (0,0), (276,0), (276,76) and (0,76). A zero radius takes the plain-rectangle path
        /// instead. The caller owns the returned path; both callers dispose it.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();

            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));

            path.AddArc(arc, 180, 90);

            // Moving only X, then only Y, then only X again walks the same square through
            // top-right, bottom-right and bottom-left; start angles 270, 0 and 90 keep the outline
            // continuous.
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Builds the source connection string from the text boxes on each call, with SQL
        /// authentication, an 8-second connect timeout and lengths capped by Cut: server and
        /// database at 200, user at 100, password not cut.
        /// </summary>
        private string GetSourceConnStr()
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder
            {
                DataSource = Cut(SafeStr(txtServer.Text), 200),
                InitialCatalog = Cut(SafeStr(txtDatabase.Text), 200),
                UserID = Cut(SafeStr(txtUser.Text), 100),
                Password = SafeStr(txtPwd.Text),
                IntegratedSecurity = false,
                ConnectTimeout = 8,
                MultipleActiveResultSets = false,
                PersistSecurityInfo = true
            };
            // The builder quotes values that contain separators such as ';', so each text box maps
            // to exactly one keyword.
            return b.ToString();
        }

        private void TestSourceConnection()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(GetSourceConnStr()))
                using (SqlCommand cmd = new SqlCommand("SELECT @@VERSION;", conn))
                {
                    conn.Open();
                    object v = cmd.ExecuteScalar();
                    lblStats.Text = "中讯连接成功 ✅ " + Convert.ToString(v);
                }
            }
            catch (Exception ex)
            {
                lblStats.Text = "中讯连接失败 ❌ " + ex.Message;
            }
        }

        /// <summary>
        /// Opens a new source connection for each query and buffers the whole result in a
        /// DataTable, so a full import holds every source row in memory; the connection closes when
        /// the using block ends, after Fill returns.
        /// </summary>
        private DataTable SourceQuery(string sql)
        {
            using (SqlConnection conn = new SqlConnection(GetSourceConnStr()))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
            {
                DataTable dt = new DataTable();
                conn.Open();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Runs a scalar query such as COUNT(*) on a fresh connection; a null or unconvertible
        /// result becomes 0 through SafeInt.
        /// </summary>
        private int SourceScalarInt(string sql)
        {
            using (SqlConnection conn = new SqlConnection(GetSourceConnStr()))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                object v = cmd.ExecuteScalar();
                return SafeInt(v);
            }
        }

        // ================= 读取 =================

        private void ReadCategories()
        {
            try
            {
                // The kind is recorded before the queries, so if they throw, Export already
                // targets categories while _dtCategories still holds the previous result.
                _currentExportType = "Category";

                // Total and preview come from two separate connections; with 1,250 categories the
                // status shows a total of 1250 and a preview of 300.
                int total = SourceScalarInt(@"SELECT COUNT(*) FROM dbo.Categories;");
                _dtCategories = SourceQuery(@"
SELECT TOP 300
    CategoryID,
    ISNULL(CategoryName,'') AS CategoryName
FROM dbo.Categories
ORDER BY CategoryID;");

                // Binding a new table replaces the grid's columns with this table's columns.
                dgv.DataSource = _dtCategories;
                lblStats.Text = "分类：总数 " + total + "，预览 " + _dtCategories.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadProducts()
        {
            try
            {
                // Same pattern as ReadCategories; the preview includes UnitsInStock, which the
                // product import query leaves out because stock is imported by
                // ImportStock_BulkFast.
                _currentExportType = "Products";

                int total = SourceScalarInt(@"SELECT COUNT(*) FROM dbo.Products;");
                _dtProducts = SourceQuery(@"
SELECT TOP 300
    ProductID,
    ISNULL(BarCode,'') AS BarCode,
    ISNULL(UserCode,'') AS UserCode,
    ISNULL(ProductName,'') AS ProductName,
    CAST(ISNULL(PricePurchase,0) AS decimal(19,4)) AS PricePurchase,
    CAST(ISNULL(UnitPrice,0) AS decimal(19,4)) AS UnitPrice,
    CAST(ISNULL(UnitPrice2,0) AS decimal(19,4)) AS UnitPrice2,
    CAST(ISNULL(UnitPrice3,0) AS decimal(19,4)) AS UnitPrice3,
    CAST(ISNULL(Tax,0) AS decimal(10,4)) AS Tax,
    ISNULL(SupplierID,0) AS SupplierID,
    ISNULL(CategoryID,0) AS CategoryID,
    CAST(ISNULL(UnitsInStock,0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.Products
ORDER BY ProductID;");

                dgv.DataSource = _dtProducts;
                lblStats.Text = "产品：总数 " + total + "，预览 " + _dtProducts.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取产品失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadStock()
        {
            try
            {
                // Stock comes from the UnitsInStock column of dbo.Products, so its total counts
                // products.
                _currentExportType = "Stock";

                int total = SourceScalarInt(@"SELECT COUNT(*) FROM dbo.Products;");
                _dtStock = SourceQuery(@"
SELECT TOP 300
    ProductID,
    CAST(ISNULL(UnitsInStock,0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.Products
ORDER BY ProductID;");

                dgv.DataSource = _dtStock;
                lblStats.Text = "库存：总数 " + total + "，预览 " + _dtStock.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadClients()
        {
            try
            {
                _currentExportType = "Clients";

                int total = SourceScalarInt(@"SELECT COUNT(*) FROM dbo.Customers;");
                _dtClients = SourceQuery(@"
SELECT TOP 300
    CustomerID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Country,'') AS Country,
    ISNULL(TaxNumber,'') AS TaxNumber,
    ISNULL(email,'') AS email,
    CAST(ISNULL(Discount,0) AS decimal(10,2)) AS Discount,
    ISNULL(Remark,'') AS Remark
FROM dbo.Customers
ORDER BY CustomerID;");

                dgv.DataSource = _dtClients;
                lblStats.Text = "客户：总数 " + total + "，预览 " + _dtClients.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取客户失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadSuppliers()
        {
            try
            {
                _currentExportType = "Suppliers";

                int total = SourceScalarInt(@"SELECT COUNT(*) FROM dbo.Suppliers;");
                _dtSuppliers = SourceQuery(@"
SELECT TOP 300
    SupplierID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(ContactName,'') AS ContactName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Remark,'') AS Remark
FROM dbo.Suppliers
ORDER BY SupplierID;");

                dgv.DataSource = _dtSuppliers;
                lblStats.Text = "供应商：总数 " + total + "，预览 " + _dtSuppliers.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadVale()
        {
            try
            {
                // ISNULL turns a NULL Final into 0, so the count and the preview both keep
                // vouchers whose Final is NULL or 0; the preview lists the highest VouchersID
                // first, while the import reads them in ascending order.
                _currentExportType = "Vale";

                int total = SourceScalarInt(@"
SELECT COUNT(*)
FROM dbo.Vouchers
WHERE ISNULL(Final,0) IS NULL OR ISNULL(Final,0)=0;");

                _dtVale = SourceQuery(@"
SELECT TOP 300
    VouchersID,
    OrderID,
    OrderDate,
    CAST(ISNULL(Cash,0) AS decimal(18,2)) AS Cash
FROM dbo.Vouchers
WHERE ISNULL(Final,0) IS NULL OR ISNULL(Final,0)=0
ORDER BY VouchersID DESC;");

                dgv.DataSource = _dtVale;
                lblStats.Text = "VALE：未使用总数 " + total + "，预览 " + _dtVale.Rows.Count + " 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取VALE失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the bar's range before any rows are copied, with Maximum at least 1 so an empty
        /// import still has a valid range. DoEvents repaints the bar and label before the blocking
        /// work, and it also runs any other queued messages, clicks included.
        /// </summary>
        private void StartProgress(int total, string text)
        {
            progress.Visible = true;
            progress.Minimum = 0;
            progress.Maximum = Math.Max(1, total);
            progress.Value = 0;
            lblStats.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Clamps current into 0..total and then to Maximum, because ProgressBar.Value throws
        /// outside Minimum..Maximum; with total 12,000 and 5,000 rows copied the bar is set to
        /// 5,000. It is called from SqlRowsCopied on the thread running WriteToServer.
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
        /// Replaces the status with the final message and hides the bar; the error paths hide the
        /// bar themselves and leave the last progress text.
        /// </summary>
        private void EndProgress(string text)
        {
            lblStats.Text = text;
            progress.Visible = false;
        }

        // ================= 分类：批量导入 =================

        private void ImportCategories_BulkFast()
        {
            // Only null is checked: a read that found no rows still lets the import run, and the
            // empty table then makes the validation and upsert helpers return without writing.
            if (_dtCategories == null)
            {
                MessageBox.Show("请先读取分类。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Reads the whole table again without TOP 300, so every category is imported, not
                // just the previewed ones.
                DataTable src = SourceQuery(@"
SELECT
    CategoryID,
    ISNULL(CategoryName,'') AS CategoryName
FROM dbo.Categories
ORDER BY CategoryID;");

                DataTable dt = BuildArticuloclaseInsertTableWithId();
                // One timestamp is shared by every row of this import.
                DateTime now = DateTime.Now;

                foreach (DataRow r in src.Rows)
                {
                    DataRow nr = dt.NewRow();
                    // The source CategoryID is kept as ClaseID, so classes with the same ID are
                    // updated and the rest are inserted with that exact ID.
                    nr["ClaseID"] = SafeInt(r["CategoryID"]);
                    nr["ClaseName"] = Cut(SafeStr(r["CategoryName"]), 200);
                    // Orden, Activo and HomeShow are fixed values that the upsert also writes into
                    // existing classes, overwriting what they held.
                    nr["Orden"] = 0;
                    nr["Activo"] = true;
                    nr["CreateTime"] = now;
                    nr["UpdateTime"] = now;
                    nr["HomeShow"] = true;
                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "分类批量导入中：0/" + dt.Rows.Count);

                // Validation, temp table, bulk copy and upsert must share this one connection,
                // because a #temp table exists only in the session that created it.
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Runs before anything is written: it trims strings to the target lengths and
                    // throws on the first value the target cannot take, so a rejected row aborts
                    // the import before any write.
                    ValidateDataTableBeforeBulk(conn, dt, "dbo.Articuloclase");
                    BulkUpsertArticuloclase(conn, dt);
                }

                EndProgress("分类导入完成：" + dt.Rows.Count + " 条");
            }
            catch (Exception ex)
            {
                // The message box shows the exception text, including the table, row and column
                // report built by ThrowImportDetail when validation fails.
                MessageBox.Show("导入分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= 产品：批量导入 =================

        private void ImportProducts_BulkFast()
        {
            if (_dtProducts == null)
            {
                MessageBox.Show("请先读取产品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable src = SourceQuery(@"
SELECT
    ProductID,
    ISNULL(BarCode,'') AS BarCode,
    ISNULL(UserCode,'') AS UserCode,
    ISNULL(ProductName,'') AS ProductName,
    CAST(ISNULL(PricePurchase,0) AS decimal(19,4)) AS PricePurchase,
    CAST(ISNULL(UnitPrice,0) AS decimal(19,4)) AS UnitPrice,
    CAST(ISNULL(UnitPrice2,0) AS decimal(19,4)) AS UnitPrice2,
    CAST(ISNULL(UnitPrice3,0) AS decimal(19,4)) AS UnitPrice3,
    CAST(ISNULL(Tax,0) AS decimal(10,4)) AS Tax,
    ISNULL(SupplierID,0) AS SupplierID,
    ISNULL(CategoryID,0) AS CategoryID
FROM dbo.Products
ORDER BY ProductID;");

                DataTable dt = BuildArticuloInsertTableWithId();
                DateTime now = DateTime.Now;

                foreach (DataRow r in src.Rows)
                {
                    DataRow nr = dt.NewRow();
                    // ProductID keeps the source value, so the upsert matches existing articles on
                    // it.
                    nr["ProductID"] = SafeInt(r["ProductID"]);

                    nr["BarCode"] = Cut(SafeStr(r["BarCode"]), 50);
                    nr["UserCode"] = Cut(SafeStr(r["UserCode"]), 50);
                    nr["ProductName"] = Cut(SafeStr(r["ProductName"]), 200);

                    // CategoryID 不传 NULL，无效时写 0
                    int catID = SafeInt(r["CategoryID"]);
                    nr["CategoryID"] = (catID <= 0 ? 0 : catID);

                    int supID = SafeInt(r["SupplierID"]);
                    // A missing or non-positive supplier becomes NULL, unlike CategoryID, which
                    // becomes 0.
                    nr["SupplierID"] = (supID <= 0 ? (object)DBNull.Value : supID);

                    // Source prices arrive as decimal(19,4) and are rounded half away from zero to
                    // two places, e.g. 1.2345 to 1.23 and 1.235 to 1.24.
                    nr["PricePurchase"] = ToMoney2(r["PricePurchase"]);
                    nr["UnitPrice"] = ToMoney2(r["UnitPrice"]);
                    nr["UnitPrice2"] = ToMoney2(r["UnitPrice2"]);
                    nr["UnitPrice3"] = ToMoney2(r["UnitPrice3"]);

                    // Discount, Discontinued, QuantityPerUnit, QuantityTotal and the three flags
                    // below are constants that the upsert also writes into existing articles.
                    nr["Discount"] = 0m;

                    // 税率 ×100 后导入/更新
                    nr["Tax"] = NormalizeTax(r["Tax"]);

                    nr["Discontinued"] = false;
                    nr["QuantityPerUnit"] = "1";
                    nr["QuantityTotal"] = 0m;
                    nr["HomeShow"] = false;
                    nr["NoDiscount"] = false;
                    nr["IsWeightProduct"] = false;
                    // CreateTime reaches only new articles; the UPDATE sets UpdateTime but leaves
                    // CreateTime alone.
                    nr["CreateTime"] = now;
                    nr["UpdateTime"] = now;

                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "产品批量导入中：0/" + dt.Rows.Count);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    ValidateDataTableBeforeBulk(conn, dt, "dbo.Articulo");
                    BulkUpsertArticulo(conn, dt);
                }

                // Counts rows sent, updated and inserted alike; duplicate IDs are counted here
                // though only one of each is written.
                EndProgress("产品导入完成：" + dt.Rows.Count + " 条（税率已自动 ×100）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入产品失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= 库存：批量导入 =================

        private void ImportStock_BulkFast()
        {
            if (_dtStock == null)
            {
                MessageBox.Show("请先读取库存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable src = SourceQuery(@"
SELECT
    ProductID,
    CAST(ISNULL(UnitsInStock,0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.Products
ORDER BY ProductID;");

                DataTable dt = BuildInventarioInsertTable();
                DateTime now = DateTime.Now;

                foreach (DataRow r in src.Rows)
                {
                    DataRow nr = dt.NewRow();
                    // ProductID keys the stock row; BulkUpsertInventario adds duplicate IDs
                    // together rather than picking one.
                    nr["ProductID"] = SafeInt(r["ProductID"]);
                    // Stock quantities go through the money rounding, so they keep two decimals.
                    nr["UnitsInStock"] = ToMoney2(r["UnitsInStock"]);
                    nr["UpdateTime"] = now;
                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "库存批量导入中：0/" + dt.Rows.Count);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    ValidateDataTableBeforeBulk(conn, dt, "dbo.Inventario");
                    BulkUpsertInventario(conn, dt);
                }

                EndProgress("库存导入完成：" + dt.Rows.Count + " 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= 客户：批量导入 =================

        private void ImportClients_BulkFast()
        {
            if (_dtClients == null)
            {
                MessageBox.Show("请先读取客户。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable src = SourceQuery(@"
SELECT
    CustomerID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Country,'') AS Country,
    ISNULL(TaxNumber,'') AS TaxNumber,
    ISNULL(email,'') AS email,
    CAST(ISNULL(Discount,0) AS decimal(10,2)) AS Discount,
    ISNULL(Remark,'') AS Remark
FROM dbo.Customers
ORDER BY CustomerID;");

                DataTable dt = BuildClientsInsertTable();
                DateTime now = DateTime.Now;

                foreach (DataRow r in src.Rows)
                {
                    DataRow nr = dt.NewRow();
                    // The source CustomerID becomes ClientID, the key the upsert matches on.
                    nr["ClientID"] = SafeInt(r["CustomerID"]);

                    nr["NombreES"] = Cut(SafeStr(r["CompanyName"]), 200);
                    nr["CIF"] = Cut(SafeStr(r["TaxNumber"]), 50);
                    nr["Domicilio"] = Cut(SafeStr(r["Address"]), 250);
                    // The postal code is capped at 20 though the temp column allows 50;
                    // ValidateDataTableBeforeBulk may shorten any of these further to the target
                    // column lengths.
                    nr["CodigoPostal"] = Cut(SafeStr(r["PostalCode"]), 20);
                    nr["Poblacion"] = Cut(SafeStr(r["City"]), 100);
                    nr["Provincia"] = Cut(SafeStr(r["Region"]), 100);
                    nr["Pais"] = Cut(SafeStr(r["Country"]), 100);
                    // CountryID is always sent as NULL and the UPDATE copies it, so existing
                    // clients also end up with a NULL CountryID.
                    nr["CountryID"] = DBNull.Value;

                    nr["Telefono"] = Cut(SafeStr(r["Phone"]), 50);
                    nr["Email"] = Cut(SafeStr(r["email"]), 120);

                    // 折扣 0~100
                    nr["Descuento"] = ToDiscount2(r["Discount"]);

                    // These flags also go through the UPDATE, so re-importing resets them on
                    // existing clients. Their stored Puntos are kept; new clients get 0.
                    nr["SerSocio"] = false;
                    nr["facturaconiva"] = false;
                    nr["facturaconReq"] = false;
                    nr["precioconiva"] = true;
                    nr["Verifatuverificado"] = false;
                    nr["IsActive"] = true;
                    // Remarks are not cut here; the temp column is nvarchar(max), and only the
                    // target schema check can shorten them.
                    nr["Observacion"] = SafeStr(r["Remark"]);
                    nr["CreateTime"] = now;
                    nr["UpdateTime"] = now;
                    nr["Puntos"] = 0m;

                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "客户批量导入中：0/" + dt.Rows.Count);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    ValidateDataTableBeforeBulk(conn, dt, "dbo.Clients");
                    BulkUpsertClients(conn, dt);
                }

                EndProgress("客户导入完成：" + dt.Rows.Count + " 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入客户失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= 供应商：批量导入 =================

        private void ImportSuppliers_BulkFast()
        {
            if (_dtSuppliers == null)
            {
                MessageBox.Show("请先读取供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable src = SourceQuery(@"
SELECT
    SupplierID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(ContactName,'') AS ContactName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Remark,'') AS Remark
FROM dbo.Suppliers
ORDER BY SupplierID;");

                DataTable dt = BuildSuppliersInsertTableWithId();
                DateTime now = DateTime.Now;

                foreach (DataRow r in src.Rows)
                {
                    DataRow nr = dt.NewRow();
                    // The source SupplierID is kept, the same ID the product import writes into
                    // each article's SupplierID.
                    nr["SupplierID"] = SafeInt(r["SupplierID"]);
                    nr["SupplierName"] = Cut(SafeStr(r["CompanyName"]), 200);
                    nr["ContactName"] = Cut(SafeStr(r["ContactName"]), 100);
                    nr["Phone"] = Cut(SafeStr(r["Phone"]), 50);
                    // Email is always NULL and the UPDATE copies it, so re-importing clears the
                    // email of an existing supplier.
                    nr["Email"] = DBNull.Value;
                    // Address, postal code, city and region are joined with single spaces and
                    // trimmed only at the ends, so empty middle parts leave doubled spaces: parts
                    // "A", "", "C", "D" give "A  C D"; the result is capped at 300.
                    nr["Address"] = Cut((SafeStr(r["Address"]) + " "
                                       + SafeStr(r["PostalCode"]) + " "
                                       + SafeStr(r["City"]) + " "
                                       + SafeStr(r["Region"])).Trim(), 300);
                    // Note is not cut here; the temp column is nvarchar(max).
                    nr["Note"] = SafeStr(r["Remark"]);
                    nr["IsActive"] = true;
                    nr["CreateTime"] = now;
                    nr["UpdateTime"] = now;

                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "供应商批量导入中：0/" + dt.Rows.Count);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    ValidateDataTableBeforeBulk(conn, dt, "dbo.Suppliers");
                    BulkUpsertSuppliers(conn, dt);
                }

                EndProgress("供应商导入完成：" + dt.Rows.Count + " 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= VALE：只导入未使用 =================

        private void ImportVale_BulkFast()
        {
            if (_dtVale == null)
            {
                MessageBox.Show("请先读取VALE。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable src = SourceQuery(@"
SELECT
    VouchersID,
    OrderID,
    OrderDate,
    CAST(ISNULL(Cash,0) AS decimal(18,2)) AS Cash
FROM dbo.Vouchers
WHERE ISNULL(Final,0) IS NULL OR ISNULL(Final,0)=0
ORDER BY VouchersID;");

                DataTable dt = BuildValeInsertTable();

                foreach (DataRow src2 in src.Rows)
                {
                    DataRow nr = dt.NewRow();

                    // SalesID and ValeCode both come from OrderID; SalesID keeps the full text
                    // while ValeCode is capped at 50.
                    nr["SalesID"] = SafeStr(src2["OrderID"]);

                    // Amount 一律存正数
                    decimal amt = Math.Abs(ToMoney2(src2["Cash"]));
                    nr["Amount"] = amt;

                    // ValeCode 长度限制在 50
                    nr["ValeCode"] = Cut(SafeStr(src2["OrderID"]), 50);

                    // A NULL or unreadable OrderDate becomes the current time through SafeDate.
                    nr["CreateTime"] = SafeDate(src2["OrderDate"]);
                    // Every imported voucher starts unused and without a user, and the fixed Razon
                    // value is what the duplicate check below looks for.
                    nr["IsUsed"] = false;
                    nr["UsedTime"] = DBNull.Value;
                    nr["Remark"] = "中讯未使用VALE";
                    nr["Razon"] = "Vouchers";
                    nr["UserName"] = DBNull.Value;

                    dt.Rows.Add(nr);
                }

                StartProgress(dt.Rows.Count, "VALE批量导入中：0/" + dt.Rows.Count);

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // Vouchers go straight into dbo.Vale, with no temp table. Vouchers whose
                    // ValeCode was already imported (Razon 'Vouchers') are skipped, so only new
                    // ones are inserted. TableLock holds a bulk-update lock on dbo.Vale while the
                    // copy runs.
                    HashSet<string> existingCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Loads the codes of earlier voucher imports; the set compares
                    // case-insensitively, so a code differing only in letter case counts as
                    // already present.
                    using (SqlCommand existCmd = new SqlCommand("SELECT ValeCode FROM dbo.Vale WHERE Razon = 'Vouchers' AND ValeCode IS NOT NULL;", conn))
                    using (SqlDataReader rd = existCmd.ExecuteReader())
                    {
                        while (rd.Read())
                            existingCodes.Add(Convert.ToString(rd[0]));
                    }
                    // Walks backwards so RemoveAt does not shift rows not yet visited; two source
                    // vouchers with the same OrderID are both kept, since only codes already in
                    // dbo.Vale are checked.
                    for (int i = dt.Rows.Count - 1; i >= 0; i--)
                    {
                        if (existingCodes.Contains(SafeStr(dt.Rows[i]["ValeCode"])))
                            dt.Rows.RemoveAt(i);
                    }

                    using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
                    {
                        bulk.DestinationTableName = "dbo.Vale";
                        bulk.BatchSize = 5000;
                        bulk.BulkCopyTimeout = 0;
                        // NotifyAfter 5000 raises SqlRowsCopied every 5,000 rows, so an import of
                        // fewer rows never moves the bar before EndProgress hides it;
                        // BulkCopyTimeout 0 lets the copy run without a time limit.
                        bulk.NotifyAfter = 5000;

                        bulk.SqlRowsCopied += (s, e) =>
                        {
                            // dt.Rows.Count here is the count after duplicates were removed.
                            int current = (int)e.RowsCopied;
                            SetProgress(current, dt.Rows.Count, "VALE批量导入中：" + current + "/" + dt.Rows.Count);
                        };

                        // Columns are mapped by name, so their order in BuildValeInsertTable need
                        // not match dbo.Vale.
                        foreach (DataColumn c in dt.Columns)
                            bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                        // Runs after duplicate removal, so only rows about to be inserted are
                        // checked, and before WriteToServer, so a failure writes nothing.
                        ValidateDataTableBeforeBulk(conn, dt, bulk.DestinationTableName);
                        bulk.WriteToServer(dt);
                    }
                }

                // Reports rows actually sent: 40 unused vouchers of which 25 were imported earlier
                // give 15.
                EndProgress("VALE导入完成：" + dt.Rows.Count + " 条（仅导入未使用VALE）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入VALE失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ================= Build Table =================

        private DataTable BuildArticuloclaseInsertTableWithId()
        {
            // Column names must equal those of the temp table and dbo.Articuloclase, since both
            // the bulk mapping and the schema check match by name; ClaseID carries the source ID.
            DataTable dt = new DataTable();
            dt.Columns.Add("ClaseID", typeof(int));
            dt.Columns.Add("ClaseName", typeof(string));
            dt.Columns.Add("Orden", typeof(int));
            dt.Columns.Add("Activo", typeof(bool));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            dt.Columns.Add("HomeShow", typeof(bool));
            return dt;
        }

        private DataTable BuildArticuloInsertTableWithId()
        {
            DataTable dt = new DataTable();
            // SupplierID accepts DBNull because a new DataColumn allows nulls by default.
            dt.Columns.Add("ProductID", typeof(int));
            dt.Columns.Add("BarCode", typeof(string));
            dt.Columns.Add("UserCode", typeof(string));
            dt.Columns.Add("ProductName", typeof(string));
            dt.Columns.Add("CategoryID", typeof(int));
            dt.Columns.Add("SupplierID", typeof(int));
            dt.Columns.Add("PricePurchase", typeof(decimal));
            dt.Columns.Add("UnitPrice", typeof(decimal));
            dt.Columns.Add("UnitPrice2", typeof(decimal));
            dt.Columns.Add("UnitPrice3", typeof(decimal));
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("Tax", typeof(decimal));
            dt.Columns.Add("QuantityPerUnit", typeof(string));
            dt.Columns.Add("QuantityTotal", typeof(decimal));
            dt.Columns.Add("Discontinued", typeof(bool));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            dt.Columns.Add("HomeShow", typeof(bool));
            dt.Columns.Add("NoDiscount", typeof(bool));
            dt.Columns.Add("IsWeightProduct", typeof(bool));
            return dt;
        }

        private DataTable BuildInventarioInsertTable()
        {
            DataTable dt = new DataTable();
            // One row per source product; duplicates are summed later in SQL.
            dt.Columns.Add("ProductID", typeof(int));
            dt.Columns.Add("UnitsInStock", typeof(decimal));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        private DataTable BuildClientsInsertTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ClientID", typeof(int));
            dt.Columns.Add("NombreES", typeof(string));
            dt.Columns.Add("CIF", typeof(string));
            dt.Columns.Add("Domicilio", typeof(string));
            dt.Columns.Add("CodigoPostal", typeof(string));
            dt.Columns.Add("Poblacion", typeof(string));
            dt.Columns.Add("Provincia", typeof(string));
            dt.Columns.Add("Pais", typeof(string));
            // Typed string and only ever filled with DBNull by ImportClients_BulkFast.
            dt.Columns.Add("CountryID", typeof(string));
            dt.Columns.Add("Telefono", typeof(string));
            dt.Columns.Add("Email", typeof(string));
            dt.Columns.Add("Descuento", typeof(decimal));
            dt.Columns.Add("SerSocio", typeof(bool));
            dt.Columns.Add("facturaconiva", typeof(bool));
            dt.Columns.Add("facturaconReq", typeof(bool));
            dt.Columns.Add("precioconiva", typeof(bool));
            dt.Columns.Add("Verifatuverificado", typeof(bool));
            dt.Columns.Add("IsActive", typeof(bool));
            dt.Columns.Add("Observacion", typeof(string));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            dt.Columns.Add("Puntos", typeof(decimal));
            return dt;
        }

        private DataTable BuildSuppliersInsertTableWithId()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("SupplierID", typeof(int));
            dt.Columns.Add("SupplierName", typeof(string));
            dt.Columns.Add("ContactName", typeof(string));
            dt.Columns.Add("Phone", typeof(string));
            dt.Columns.Add("Email", typeof(string));
            dt.Columns.Add("Address", typeof(string));
            dt.Columns.Add("Note", typeof(string));
            dt.Columns.Add("IsActive", typeof(bool));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        private DataTable BuildValeInsertTable()
        {
            DataTable dt = new DataTable();
            // No ID column: dbo.Vale receives only these nine mapped columns, and its other
            // columns are filled by the server.
            dt.Columns.Add("SalesID", typeof(string));
            dt.Columns.Add("Amount", typeof(decimal));
            dt.Columns.Add("ValeCode", typeof(string));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("IsUsed", typeof(bool));
            dt.Columns.Add("UsedTime", typeof(DateTime));
            dt.Columns.Add("Remark", typeof(string));
            dt.Columns.Add("Razon", typeof(string));
            dt.Columns.Add("UserName", typeof(string));
            return dt;
        }

        // ================= Bulk Upsert =================

        private void BulkUpsertArticulo(SqlConnection conn, DataTable dt)
        {
            // An empty table returns before the temp table is created, so nothing runs on the
            // target.
            if (dt == null || dt.Rows.Count == 0) return;

            // Mirrors BuildArticuloInsertTableWithId with two-decimal money columns; as a # table
            // it belongs to this session and is dropped when the connection closes or the pool
            // resets it.
            string createTempSql = @"
CREATE TABLE #ImportArticulo
(
    ProductID int NOT NULL,
    BarCode nvarchar(50) NULL,
    UserCode nvarchar(50) NULL,
    ProductName nvarchar(200) NULL,
    CategoryID int NULL,
    SupplierID int NULL,
    PricePurchase decimal(18,2) NULL,
    UnitPrice decimal(18,2) NULL,
    UnitPrice2 decimal(18,2) NULL,
    UnitPrice3 decimal(18,2) NULL,
    Discount decimal(18,2) NULL,
    Tax decimal(18,2) NULL,
    QuantityPerUnit nvarchar(50) NULL,
    QuantityTotal decimal(18,2) NULL,
    Discontinued bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    HomeShow bit NULL,
    NoDiscount bit NULL,
    IsWeightProduct bit NULL
);";
            using (SqlCommand cmd = new SqlCommand(createTempSql, conn))
                cmd.ExecuteNonQuery();

            // TableLock takes a bulk-update lock on the temp table for the copy.
            using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = "#ImportArticulo";
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;

                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, "产品批量导入中：" + current + "/" + dt.Rows.Count);
                };

                foreach (DataColumn c in dt.Columns)
                    bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                bulk.WriteToServer(dt);
            }

            // Updates existing articles first, then inserts the rest, both from S, where
            // ROW_NUMBER keeps one row per ProductID; ordering by the partition key leaves the
            // choice among duplicates to the server. IDENTITY_INSERT is switched on only when
            // dbo.Articulo has an identity column, so the source ProductID can be inserted. With
            // temp IDs 5, 5 and 7 and 5 already present, one row updates 5 and 7 is inserted. No
            // explicit transaction wraps the statements, so the UPDATE stays committed if the
            // INSERT fails.
            string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ProductID ORDER BY ProductID) AS rn
    FROM #ImportArticulo
)
UPDATE A SET
    A.BarCode = S.BarCode,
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
    A.QuantityPerUnit = S.QuantityPerUnit,
    A.QuantityTotal = S.QuantityTotal,
    A.Discontinued = S.Discontinued,
    A.UpdateTime = S.UpdateTime,
    A.HomeShow = S.HomeShow,
    A.NoDiscount = S.NoDiscount,
    A.IsWeightProduct = S.IsWeightProduct
FROM dbo.Articulo A
INNER JOIN S ON A.ProductID = S.ProductID AND S.rn = 1;

IF OBJECTPROPERTY(OBJECT_ID('dbo.Articulo'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Articulo ON;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ProductID ORDER BY ProductID) AS rn
    FROM #ImportArticulo
)
INSERT INTO dbo.Articulo
(
    ProductID, BarCode, UserCode, ProductName, CategoryID, SupplierID,
    PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, Discount, Tax,
    QuantityPerUnit, QuantityTotal, Discontinued, CreateTime, UpdateTime,
    HomeShow, NoDiscount, IsWeightProduct
)
SELECT
    S.ProductID, S.BarCode, S.UserCode, S.ProductName, S.CategoryID, S.SupplierID,
    S.PricePurchase, S.UnitPrice, S.UnitPrice2, S.UnitPrice3, S.Discount, S.Tax,
    S.QuantityPerUnit, S.QuantityTotal, S.Discontinued, S.CreateTime, S.UpdateTime,
    S.HomeShow, S.NoDiscount, S.IsWeightProduct
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Articulo A WHERE A.ProductID = S.ProductID);

IF OBJECTPROPERTY(OBJECT_ID('dbo.Articulo'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Articulo OFF;";

            // If the batch fails after IDENTITY_INSERT was switched on, the setting stays on for
            // the session, and SQL Server allows it on for only one table per session; turning it
            // off before rethrowing keeps the connection usable.
            try
            {
                using (SqlCommand upsertCmd = new SqlCommand(upsertSql, conn))
                {
                    // 0 removes the command timeout, so a large upsert runs until the server
                    // finishes.
                    upsertCmd.CommandTimeout = 0;
                    upsertCmd.ExecuteNonQuery();
                }
            }
            catch
            {
                TryIdentityInsertOff(conn, "dbo.Articulo");
                throw;
            }
        }

        /// <summary>
        /// Same three steps as BulkUpsertArticulo for classes: temp table, bulk copy, then
        /// update-then-insert keyed on ClaseID with identity insert around the INSERT; CreateTime
        /// reaches only new classes.
        /// </summary>
        private void BulkUpsertArticuloclase(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            string createTempSql = @"
CREATE TABLE #ImportArticuloclase
(
    ClaseID int NOT NULL,
    ClaseName nvarchar(200) NULL,
    Orden int NULL,
    Activo bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    HomeShow bit NULL
);";
            using (SqlCommand cmd = new SqlCommand(createTempSql, conn))
                cmd.ExecuteNonQuery();

            using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = "#ImportArticuloclase";
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;

                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, "分类批量导入中：" + current + "/" + dt.Rows.Count);
                };

                foreach (DataColumn c in dt.Columns)
                    bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                bulk.WriteToServer(dt);
            }

            // Duplicates of a ClaseID collapse to the row ROW_NUMBER ranks first; existing classes
            // take name, order, active flag, update time and HomeShow from it.
            string upsertSql = @"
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

            try
            {
                using (SqlCommand upsertCmd = new SqlCommand(upsertSql, conn))
                {
                    upsertCmd.CommandTimeout = 0;
                    upsertCmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Same identity-insert cleanup as for articles.
                TryIdentityInsertOff(conn, "dbo.Articuloclase");
                throw;
            }
        }

        /// <summary>
        /// Same temp-table and bulk-copy flow, without identity handling or a catch block, since
        /// this batch never enables IDENTITY_INSERT.
        /// </summary>
        private void BulkUpsertInventario(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            string createTempSql = @"
CREATE TABLE #ImportInventario
(
    ProductID int NOT NULL,
    UnitsInStock decimal(18,2) NULL,
    UpdateTime datetime NULL
);";
            using (SqlCommand cmd = new SqlCommand(createTempSql, conn))
                cmd.ExecuteNonQuery();

            using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = "#ImportInventario";
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;

                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, "库存批量导入中：" + current + "/" + dt.Rows.Count);
                };

                foreach (DataColumn c in dt.Columns)
                    bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                bulk.WriteToServer(dt);
            }

            // Duplicate ProductIDs are summed rather than deduplicated, keeping the latest
            // UpdateTime: rows for product 3 holding 2.00 and 1.50 write 3.50. Existing stock rows
            // take the sum, and products with no stock row get a new one.
            string upsertSql = @"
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

            using (SqlCommand upsertCmd = new SqlCommand(upsertSql, conn))
            {
                upsertCmd.CommandTimeout = 0;
                upsertCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Client version of the same flow, keyed on ClientID.
        /// </summary>
        private void BulkUpsertClients(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            string createTempSql = @"
CREATE TABLE #ImportClients
(
    ClientID int NOT NULL,
    NombreES nvarchar(200) NULL,
    CIF nvarchar(50) NULL,
    Domicilio nvarchar(250) NULL,
    CodigoPostal nvarchar(50) NULL,
    Poblacion nvarchar(100) NULL,
    Provincia nvarchar(100) NULL,
    Pais nvarchar(100) NULL,
    CountryID nvarchar(50) NULL,
    Telefono nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    Descuento decimal(18,2) NULL,
    SerSocio bit NULL,
    facturaconiva bit NULL,
    facturaconReq bit NULL,
    precioconiva bit NULL,
    Verifatuverificado bit NULL,
    IsActive bit NULL,
    Observacion nvarchar(max) NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    Puntos decimal(18,2) NULL
);";
            using (SqlCommand cmd = new SqlCommand(createTempSql, conn))
                cmd.ExecuteNonQuery();

            using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = "#ImportClients";
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;

                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, "客户批量导入中：" + current + "/" + dt.Rows.Count);
                };

                foreach (DataColumn c in dt.Columns)
                    bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                bulk.WriteToServer(dt);
            }

            // Existing clients take every imported field except CreateTime; Puntos keeps its
            // stored value unless that is NULL, in which case the imported 0 is written.
            string upsertSql = @"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ClientID ORDER BY ClientID) AS rn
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
    T.CountryID = S.CountryID,
    T.Telefono = S.Telefono,
    T.Email = S.Email,
    T.Descuento = S.Descuento,
    T.SerSocio = S.SerSocio,
    T.facturaconiva = S.facturaconiva,
    T.facturaconReq = S.facturaconReq,
    T.precioconiva = S.precioconiva,
    T.Verifatuverificado = S.Verifatuverificado,
    T.IsActive = S.IsActive,
    T.Observacion = S.Observacion,
    T.UpdateTime = S.UpdateTime,
    T.Puntos = ISNULL(T.Puntos, S.Puntos)
FROM dbo.Clients T
INNER JOIN S ON T.ClientID = S.ClientID AND S.rn = 1;

IF OBJECTPROPERTY(OBJECT_ID('dbo.Clients'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Clients ON;

;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ClientID ORDER BY ClientID) AS rn
    FROM #ImportClients
)
INSERT INTO dbo.Clients
(
    ClientID, NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Pais, CountryID,
    Telefono, Email, Descuento, SerSocio, facturaconiva, facturaconReq, precioconiva,
    Verifatuverificado, IsActive, Observacion, CreateTime, UpdateTime, Puntos
)
SELECT
    S.ClientID, S.NombreES, S.CIF, S.Domicilio, S.CodigoPostal, S.Poblacion, S.Provincia, S.Pais, S.CountryID,
    S.Telefono, S.Email, S.Descuento, S.SerSocio, S.facturaconiva, S.facturaconReq, S.precioconiva,
    S.Verifatuverificado, S.IsActive, S.Observacion, S.CreateTime, S.UpdateTime, S.Puntos
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Clients T WHERE T.ClientID = S.ClientID);

IF OBJECTPROPERTY(OBJECT_ID('dbo.Clients'), 'TableHasIdentity') = 1
    SET IDENTITY_INSERT dbo.Clients OFF;";

            try
            {
                using (SqlCommand upsertCmd = new SqlCommand(upsertSql, conn))
                {
                    upsertCmd.CommandTimeout = 0;
                    upsertCmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Same identity-insert cleanup, for dbo.Clients.
                TryIdentityInsertOff(conn, "dbo.Clients");
                throw;
            }
        }

        /// <summary>
        /// Supplier version of the same flow, keyed on SupplierID; existing suppliers keep their
        /// CreateTime.
        /// </summary>
        private void BulkUpsertSuppliers(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            string createTempSql = @"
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
            using (SqlCommand cmd = new SqlCommand(createTempSql, conn))
                cmd.ExecuteNonQuery();

            using (SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = "#ImportSuppliers";
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;

                bulk.SqlRowsCopied += (s, e) =>
                {
                    int current = (int)e.RowsCopied;
                    SetProgress(current, dt.Rows.Count, "供应商批量导入中：" + current + "/" + dt.Rows.Count);
                };

                foreach (DataColumn c in dt.Columns)
                    bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);

                bulk.WriteToServer(dt);
            }

            string upsertSql = @"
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
                using (SqlCommand upsertCmd = new SqlCommand(upsertSql, conn))
                {
                    upsertCmd.CommandTimeout = 0;
                    upsertCmd.ExecuteNonQuery();
                }
            }
            catch
            {
                TryIdentityInsertOff(conn, "dbo.Suppliers");
                throw;
            }
        }

        /// <summary>
        /// Best-effort cleanup called only from the upsert catch blocks: it turns IDENTITY_INSERT
        /// off when the table has an identity column and swallows any error, so the exception the
        /// caller rethrows is the one reported. The name is quoted with doubled apostrophes inside
        /// OBJECT_ID but inserted as given after SET IDENTITY_INSERT; callers pass fixed names such
        /// as dbo.Clients.
        /// </summary>
        private void TryIdentityInsertOff(SqlConnection conn, string tableName)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "IF OBJECTPROPERTY(OBJECT_ID('" + tableName.Replace("'", "''") + "'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT " + tableName + " OFF;",
                    conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the full query for the kind last chosen by a Read method, asks for the file
        /// name first and only then queries the source, so cancelling the dialog costs no database
        /// work.
        /// </summary>
        private void ExportCurrentFullDataToExcel()
        {
            try
            {
                // An empty query means no Read button has been clicked yet.
                string sql = GetFullExportSql(out string title);
                if (string.IsNullOrWhiteSpace(sql))
                {
                    MessageBox.Show("请先点击左侧读取按钮，选择要导出的数据类型。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = "导出Excel";
                sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                // Default name is the title, an underscore, a yyyyMMdd_HHmmss timestamp and the
                // .xls extension.
                sfd.FileName = title + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";

                if (sfd.ShowDialog(this) != DialogResult.OK)
                    return;

                lblStats.Text = "正在导出Excel，请稍候...";
                // Lets the status text paint before the blocking query and file write.
                Application.DoEvents();

                // Runs the untruncated query, so the file can hold far more rows than the 300-row
                // preview.
                DataTable dt = SourceQuery(sql);
                WriteDataTableToExcelHtml(dt, sfd.FileName, title);

                lblStats.Text = "导出完成：" + dt.Rows.Count + " 条 → " + sfd.FileName;
                MessageBox.Show("导出完成：\r\n" + sfd.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出Excel失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps the kind strings set by the Read methods to the same queries the reads use, minus
        /// TOP 300, and sets title for the file and sheet name; an empty or unknown kind returns an
        /// empty string with title Export.
        /// </summary>
        private string GetFullExportSql(out string title)
        {
            title = "Export";
            string type = (_currentExportType ?? string.Empty).Trim();

            switch (type)
            {
                case "Category":
                    title = "分类";
                    return @"
SELECT
    CategoryID,
    ISNULL(CategoryName,'') AS CategoryName
FROM dbo.Categories
ORDER BY CategoryID;";

                case "Products":
                    title = "产品";
                    return @"
SELECT
    ProductID,
    ISNULL(BarCode,'') AS BarCode,
    ISNULL(UserCode,'') AS UserCode,
    ISNULL(ProductName,'') AS ProductName,
    CAST(ISNULL(PricePurchase,0) AS decimal(19,4)) AS PricePurchase,
    CAST(ISNULL(UnitPrice,0) AS decimal(19,4)) AS UnitPrice,
    CAST(ISNULL(UnitPrice2,0) AS decimal(19,4)) AS UnitPrice2,
    CAST(ISNULL(UnitPrice3,0) AS decimal(19,4)) AS UnitPrice3,
    CAST(ISNULL(Tax,0) AS decimal(10,4)) AS Tax,
    ISNULL(SupplierID,0) AS SupplierID,
    ISNULL(CategoryID,0) AS CategoryID,
    CAST(ISNULL(UnitsInStock,0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.Products
ORDER BY ProductID;";

                case "Stock":
                    title = "库存";
                    return @"
SELECT
    ProductID,
    CAST(ISNULL(UnitsInStock,0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.Products
ORDER BY ProductID;";

                case "Clients":
                    title = "客户";
                    return @"
SELECT
    CustomerID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Country,'') AS Country,
    ISNULL(TaxNumber,'') AS TaxNumber,
    ISNULL(email,'') AS email,
    CAST(ISNULL(Discount,0) AS decimal(10,2)) AS Discount,
    ISNULL(Remark,'') AS Remark
FROM dbo.Customers
ORDER BY CustomerID;";

                case "Suppliers":
                    title = "供应商";
                    return @"
SELECT
    SupplierID,
    ISNULL(CompanyName,'') AS CompanyName,
    ISNULL(ContactName,'') AS ContactName,
    ISNULL(Phone,'') AS Phone,
    ISNULL(Address,'') AS Address,
    ISNULL(City,'') AS City,
    ISNULL(Region,'') AS Region,
    ISNULL(PostalCode,'') AS PostalCode,
    ISNULL(Remark,'') AS Remark
FROM dbo.Suppliers
ORDER BY SupplierID;";

                // Same filter and descending order as the VALE preview.
                case "Vale":
                    title = "VALE";
                    return @"
SELECT
    VouchersID,
    OrderID,
    OrderDate,
    CAST(ISNULL(Cash,0) AS decimal(18,2)) AS Cash
FROM dbo.Vouchers
WHERE ISNULL(Final,0) IS NULL OR ISNULL(Final,0)=0
ORDER BY VouchersID DESC;";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Writes an HTML table wrapped in Office namespaces rather than a binary workbook; the
        /// conditional comment names the worksheet, and mso-number-format '\@' on every td makes
        /// Excel treat each cell as text, so leading zeros in codes and long digit strings stay as
        /// written. The file is written as UTF-8 with a byte order mark, matching the meta charset.
        /// </summary>
        private void WriteDataTableToExcelHtml(DataTable dt, string fileName, string sheetName)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns=\"http://www.w3.org/TR/REC-html40\">");
            sb.AppendLine("<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            sb.AppendLine("<!--[if gte mso 9]><xml><x:ExcelWorkbook><x:ExcelWorksheets><x:ExcelWorksheet><x:Name>" +
                          HtmlEncode(sheetName) +
                          "</x:Name><x:WorksheetOptions><x:DisplayGridlines/></x:WorksheetOptions></x:ExcelWorksheet></x:ExcelWorksheets></x:ExcelWorkbook></xml><![endif]-->");
            sb.AppendLine("<style>td{mso-number-format:'\\@';} th{font-weight:bold;background:#f2f2f7;}</style></head><body>");
            sb.AppendLine("<table border='1'>");

            sb.AppendLine("<tr>");
            foreach (DataColumn col in dt.Columns)
                sb.Append("<th>").Append(HtmlEncode(col.ColumnName)).AppendLine("</th>");
            sb.AppendLine("</tr>");

            foreach (DataRow dr in dt.Rows)
            {
                sb.AppendLine("<tr>");
                foreach (DataColumn col in dt.Columns)
                {
                    object value = dr[col];
                    // DBNull becomes an empty cell; other values use Convert.ToString with the
                    // current culture, so a decimal 1.5 appears as 1,5 under a culture whose
                    // decimal separator is a comma.
                    string text = value == null || value == DBNull.Value ? "" : Convert.ToString(value);
                    sb.Append("<td>").Append(HtmlEncode(text)).AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table></body></html>");
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Replaces &amp; first so the ampersands added by the later replacements are not escaped
        /// again: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private string HtmlEncode(string text)
        {
            if (text == null) return "";
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Checks prepared rows against the real target table before any write. Strings are first
        /// cut to the target lengths, then each value in a column the target also has goes through
        /// ValidateSingleValueForDestination, and the first failure throws with a 1-based row
        /// number. A missing connection, no rows, a blank table name or an empty schema makes it
        /// return without checking.
        /// </summary>
        private void ValidateDataTableBeforeBulk(SqlConnection conn, DataTable data, string destinationTableName)
        {
            if (conn == null || data == null || data.Rows.Count == 0 || string.IsNullOrWhiteSpace(destinationTableName))
                return;

            DataTable schema = GetDestinationSchema(conn, destinationTableName);
            if (schema == null || schema.Columns.Count == 0)
                return;

            AutoTrimStringColumnsByDestinationSchema(data, schema);

            // Lookup ignores case, and a repeated column name keeps its first entry.
            Dictionary<string, DataColumn> mapDest = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn dc in schema.Columns)
            {
                if (!mapDest.ContainsKey(dc.ColumnName))
                    mapDest.Add(dc.ColumnName, dc);
            }

            for (int i = 0; i < data.Rows.Count; i++)
            {
                DataRow row = data.Rows[i];

                foreach (DataColumn sourceCol in data.Columns)
                {
                    DataColumn destCol;
                    if (!mapDest.TryGetValue(sourceCol.ColumnName, out destCol))
                        continue;

                    object value = row[sourceCol];
                    ValidateSingleValueForDestination(destinationTableName, i + 1, sourceCol.ColumnName, destCol, value);
                }
            }
        }

        /// <summary>
        /// SELECT TOP 0 returns no rows, while FillSchema still yields each column's .NET type,
        /// nullability and, for text columns, maximum length. The table name is concatenated into
        /// the SQL; callers pass fixed names.
        /// </summary>
        private DataTable GetDestinationSchema(SqlConnection conn, string destinationTableName)
        {
            using (SqlDataAdapter da = new SqlDataAdapter("SELECT TOP 0 * FROM " + destinationTableName + ";", conn))
            {
                DataTable dt = new DataTable();
                da.FillSchema(dt, SchemaType.Source);
                return dt;
            }
        }

        /// <summary>
        /// Shortens text in place to the target length without reporting it: a 45-character value
        /// for a 30-character column keeps its first 30 characters. Only columns whose target type
        /// is string and whose MaxLength is positive are touched.
        /// </summary>
        private void AutoTrimStringColumnsByDestinationSchema(DataTable data, DataTable schema)
        {
            Dictionary<string, DataColumn> mapDest = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn dc in schema.Columns)
            {
                if (!mapDest.ContainsKey(dc.ColumnName))
                    mapDest.Add(dc.ColumnName, dc);
            }

            foreach (DataColumn col in data.Columns)
            {
                DataColumn destCol;
                if (!mapDest.TryGetValue(col.ColumnName, out destCol))
                    continue;

                if (destCol.DataType != typeof(string))
                    continue;

                if (destCol.MaxLength <= 0)
                    continue;

                foreach (DataRow row in data.Rows)
                {
                    if (row[col] == null || row[col] == DBNull.Value)
                        continue;

                    string v = Convert.ToString(row[col]);
                    if (v == null) continue;

                    if (v.Length > destCol.MaxLength)
                        row[col] = v.Substring(0, destCol.MaxLength);
                }
            }
        }

        /// <summary>
        /// A null fails only when the target column disallows NULL; other values are tested by
        /// attempting the .NET conversion for the target type, so a long of 70,000 for a short
        /// column overflows and is reported. Target types not listed here, and decimal precision or
        /// scale, are left to the server.
        /// </summary>
        private void ValidateSingleValueForDestination(string tableName, int rowNumber, string columnName, DataColumn destCol, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                if (!destCol.AllowDBNull)
                    ThrowImportDetail(tableName, rowNumber, columnName, "目标字段不允许为空", value, destCol);
                return;
            }

            Type targetType = destCol.DataType;

            try
            {
                if (targetType == typeof(string))
                {
                    string s = Convert.ToString(value);

                    if (destCol.MaxLength > 0 && s != null && s.Length > destCol.MaxLength)
                    {
                        ThrowImportDetail(tableName, rowNumber, columnName,
                            "文本长度超过目标字段长度，目标最大 " + destCol.MaxLength + "，当前 " + s.Length,
                            value, destCol);
                    }
                    return;
                }

                if (targetType == typeof(int))
                {
                    Convert.ToInt32(value);
                    return;
                }

                if (targetType == typeof(long))
                {
                    Convert.ToInt64(value);
                    return;
                }

                if (targetType == typeof(short))
                {
                    Convert.ToInt16(value);
                    return;
                }

                if (targetType == typeof(decimal))
                {
                    Convert.ToDecimal(value);
                    return;
                }

                if (targetType == typeof(double))
                {
                    Convert.ToDouble(value);
                    return;
                }

                if (targetType == typeof(float))
                {
                    Convert.ToSingle(value);
                    return;
                }

                if (targetType == typeof(bool))
                {
                    Convert.ToBoolean(value);
                    return;
                }

                if (targetType == typeof(DateTime))
                {
                    // A DateTime passes directly; anything else must parse as a date under the
                    // current culture.
                    if (value is DateTime) return;
                    DateTime dt;
                    if (DateTime.TryParse(Convert.ToString(value), out dt)) return;
                    ThrowImportDetail(tableName, rowNumber, columnName, "日期格式无法转换", value, destCol);
                }
            }
            catch
            {
                ThrowImportDetail(tableName, rowNumber, columnName, "数据类型无法转换", value, destCol);
            }
        }

        /// <summary>
        /// Always throws a plain Exception whose multi-line message gives table, row, column,
        /// reason, target type and length, and the value cut to 200 characters plus an ellipsis;
        /// the import methods show that message in their error box.
        /// </summary>
        private void ThrowImportDetail(string tableName, int rowNumber, string columnName, string reason, object value, DataColumn destCol)
        {
            string valueText = value == null || value == DBNull.Value ? "NULL" : Convert.ToString(value);
            if (valueText == null) valueText = "";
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
                "当前值：" + valueText);
        }

        /// <summary>
        /// Null or empty input comes back unchanged; otherwise the first len characters are kept,
        /// so Cut("abcdef", 4) gives "abcd".
        /// </summary>
        private string Cut(string s, int len)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length > len) return s.Substring(0, len);
            return s;
        }

        /// <summary>
        /// Turns null and DBNull into an empty string, so the Cut calls after it never receive
        /// null.
        /// </summary>
        private string SafeStr(object o)
        {
            if (o == null || o == DBNull.Value) return "";
            return Convert.ToString(o);
        }

        /// <summary>
        /// Tries an invariant-culture conversion, then a current-culture parse of the text, and
        /// falls back to 0; a decimal 12.7 becomes 13, while the string "12.7" or a long too large
        /// for int yields 0.
        /// </summary>
        private int SafeInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;

            try
            {
                return Convert.ToInt32(o, CultureInfo.InvariantCulture);
            }
            catch
            {
                int r;
                if (int.TryParse(Convert.ToString(o), out r)) return r;
                return 0;
            }
        }

        /// <summary>
        /// Three attempts in turn: invariant conversion, an invariant parse allowing any number
        /// style, then a current-culture parse; input none of them accepts yields 0, as does null
        /// or DBNull.
        /// </summary>
        private decimal SafeDec(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;

            try
            {
                return Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            }
            catch
            {
                decimal r;
                if (decimal.TryParse(Convert.ToString(o), NumberStyles.Any, CultureInfo.InvariantCulture, out r)) return r;
                if (decimal.TryParse(Convert.ToString(o), out r)) return r;
                return 0m;
            }
        }

        /// <summary>
        /// Rounds half away from zero to two places: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        private decimal ToMoney2(object o)
        {
            return Math.Round(SafeDec(o), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Clamps to 0..100 before rounding, so 150 gives 100, -5 gives 0 and 12.345 gives 12.35.
        /// </summary>
        private decimal ToDiscount2(object o)
        {
            decimal d = SafeDec(o);
            if (d < 0) d = 0;
            if (d > 100) d = 100;
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }

        // 中讯税率 ×100 后再导入 OBSAREN
        private decimal NormalizeTax(object o)
        {
            // Scaling comes before rounding and clamping: 0.21 gives 21.00, 0.12345 gives 12.35,
            // 1.5 gives 150 and is capped to 99.99, and a negative rate becomes 0.
            decimal d = SafeDec(o);
            d = d * 100m;
            d = Math.Round(d, 2, MidpointRounding.AwayFromZero);

            // 转换后上下限保护
            if (d < 0) d = 0m;
            if (d > 99.99m) d = 99.99m;

            return d;
        }

        /// <summary>
        /// A NULL date becomes the current time; otherwise it tries an invariant conversion, an
        /// invariant parse and a current-culture parse, and falls back to the current time when all
        /// fail.
        /// </summary>
        private DateTime SafeDate(object o)
        {
            if (o == null || o == DBNull.Value) return DateTime.Now;

            try
            {
                return Convert.ToDateTime(o, CultureInfo.InvariantCulture);
            }
            catch
            {
                DateTime dt;
                if (DateTime.TryParse(Convert.ToString(o), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
                if (DateTime.TryParse(Convert.ToString(o), out dt)) return dt;
                return DateTime.Now;
            }
        }
    }
}
