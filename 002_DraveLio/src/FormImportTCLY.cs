/*
 * Reads categories, products, stock, clients and suppliers from a second SQL Server database,
 * whose connection details are typed into the form. It previews up to 300 rows of each in a grid,
 * upserts the full source set into the target database named by the constructor's connection
 * string, and can export the full set to an Excel 2003 XML file. A Read method must run first: it
 * fills the matching cached table, which the import checks, and sets the export type. Each import
 * re-queries the whole source table and reshapes rows into a DataTable. On one open target
 * connection it creates a temp table, bulk-copies into it, then updates existing keys and inserts
 * missing ones. All work runs on the UI thread, so the progress helpers pump messages to keep the
 * status label and bar repainting.
 */
using System;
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
    public class FormImportTCLY : Form
    {
        /// <summary>
        /// Connection string of the target database. Only the import methods use it; every source
        /// read builds its own string from the text boxes through GetSourceConnStr.
        /// </summary>
        private readonly string _connStr;

        private Panel panelRoot, panelTop, panelMid, panelBottom;
        private DataGridView dgv;
        private Label lblStats, lblHint;
        private ProgressBar progress;

        // 同创/凌杨数据库连接
        private TextBox txtServer, txtDatabase, txtUser, txtPwd;

        // 按钮
        private Button btnTestConn;
        private Button btnReadCategories, btnImportCategories;
        private Button btnReadProducts, btnImportProducts;
        private Button btnReadStock, btnImportStock;
        private Button btnReadClients, btnImportClients;
        private Button btnReadSuppliers, btnImportSuppliers;
        private Button btnExportExcel;

        // 缓存读取到的数据
        private DataTable _dtCategories, _dtProducts, _dtStock, _dtClients, _dtSuppliers;
        /// <summary>
        /// Set by each Read method to "categories", "products", "stock", "clients" or "suppliers".
        /// ExportCurrentAllToExcel switches on it; an empty value means nothing has been read yet.
        /// </summary>
        private string _currentExportType = "";

        // ===== UI 风格：参考 SaaS/Apple/ChatGPT 写法 =====
        private readonly Color Bg = Color.FromArgb(248, 248, 248);
        /// <summary>
        /// Palette shared by the panels, cards, labels, text boxes and buttons built in
        /// InitializeComponent.
        /// </summary>
        private readonly Color Card = Color.White;
        private readonly Color Border = Color.FromArgb(225, 225, 225);
        private readonly Color Txt = Color.FromArgb(25, 25, 25);
        private readonly Color SubTxt = Color.FromArgb(100, 100, 105);
        private readonly Color Blue = Color.FromArgb(0, 122, 255);
        private readonly Color Green = Color.FromArgb(52, 199, 89);
        private readonly Color Gray = Color.FromArgb(142, 142, 147);

        /// <summary>
        /// The connection string is stored before the layout is built, and the layout never reads
        /// it, so it is only needed once an import runs.
        /// </summary>
        public FormImportTCLY(string connStr)
        {
            _connStr = connStr;
            InitializeComponent();
        }

        /// <summary>
        /// Builds the whole layout in code and wires every button. panelMid (Fill) is added before
        /// panelBottom and panelTop because WinForms docks the last-added control first, so the
        /// Fill panel gets the space left between the two edge panels. The eleven second-row
        /// buttons sit at x = 16 + i * (68 + 6), so index 10 (export) starts at 756. Escape closes
        /// the form because KeyPreview routes key presses to the form first.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "外部数据导入（同创/凌杨 → OBSAREN）";
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            this.WindowState = FormWindowState.Maximized;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.ControlBox = true;
            this.BackColor = Bg;
            this.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            panelRoot = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(20, 16, 20, 16)
            };
            Controls.Add(panelRoot);

            int topH = 180;
            int botH = 85;
            panelTop = new Panel { Dock = DockStyle.Top, Height = topH, BackColor = Bg };
            panelMid = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(0, 12, 0, 12) };
            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = botH, BackColor = Bg };
            panelRoot.Controls.Add(panelMid);
            panelRoot.Controls.Add(panelBottom);
            panelRoot.Controls.Add(panelTop);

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
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 16)
            };
            topCard.Controls.Add(lblTitle);

            Label lblSub = new Label
            {
                Text = "同创/凌杨 SQL Server → OBSAREN",
                ForeColor = SubTxt,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(16, 46)
            };
            topCard.Controls.Add(lblSub);

            int y1 = 80;
            int y2 = 84;
            int h = 30;
            int left = 16;

            topCard.Controls.Add(MakeLabel("服务器：", left, y2));
            txtServer = MakeTextBox(".", left + 68, y1, 80, h, false);
            topCard.Controls.Add(txtServer);

            left += 160;
            topCard.Controls.Add(MakeLabel("数据库：", left, y2));
            txtDatabase = MakeTextBox("byposk6", left + 68, y1, 110, h, false);
            topCard.Controls.Add(txtDatabase);

            left += 200;
            topCard.Controls.Add(MakeLabel("用户：", left, y2));
            txtUser = MakeTextBox("sa", left + 55, y1, 70, h, false);
            topCard.Controls.Add(txtUser);

            left += 140;
            topCard.Controls.Add(MakeLabel("密码：", left, y2));
            txtPwd = MakeTextBox("", left + 55, y1, 140, h, true);
            topCard.Controls.Add(txtPwd);

            // “测试”按钮放在“密码”输入框后面，避免重叠
            int xTest = left + 200;
            int btnW = 68;
            int btnH = 32;
            int gap = 6;

            btnTestConn = MakeSimpleBtn("测试", Gray, xTest, y1, btnW, btnH);
            topCard.Controls.Add(btnTestConn);

            // 第二排按钮（读取、导入、导出）
            // 第二排起点在连接设置那一行下面，避免遮挡
            int y3 = y1 + 40;      // 40 = 30(输入框高度) + 10(行间距)
            int left2 = 16;

            var c1 = Color.FromArgb(90, 200, 250);
            btnReadCategories = MakeSimpleBtn("读分类", c1, left2 + 0 * (btnW + gap), y3, btnW, btnH);
            btnImportCategories = MakeSimpleBtn("导分类", c1, left2 + 1 * (btnW + gap), y3, btnW, btnH);

            btnReadProducts = MakeSimpleBtn("读产品", Blue, left2 + 2 * (btnW + gap), y3, btnW, btnH);
            btnImportProducts = MakeSimpleBtn("导产品", Blue, left2 + 3 * (btnW + gap), y3, btnW, btnH);

            btnReadStock = MakeSimpleBtn("读库存", Green, left2 + 4 * (btnW + gap), y3, btnW, btnH);
            btnImportStock = MakeSimpleBtn("导库存", Green, left2 + 5 * (btnW + gap), y3, btnW, btnH);

            var c4 = Color.FromArgb(255, 149, 0);
            btnReadClients = MakeSimpleBtn("读客户", c4, left2 + 6 * (btnW + gap), y3, btnW, btnH);
            btnImportClients = MakeSimpleBtn("导客户", c4, left2 + 7 * (btnW + gap), y3, btnW, btnH);

            var c5 = Color.FromArgb(175, 82, 222);
            btnReadSuppliers = MakeSimpleBtn("读供应商", c5, left2 + 8 * (btnW + gap), y3, btnW, btnH);
            btnImportSuppliers = MakeSimpleBtn("导供应商", c5, left2 + 9 * (btnW + gap), y3, btnW, btnH);

            btnExportExcel = MakeSimpleBtn("导出Excel", Gray, left2 + 10 * (btnW + gap), y3, 88, btnH);

            topCard.Controls.AddRange(new Control[]
            {
                btnReadCategories, btnImportCategories,
                btnReadProducts, btnImportProducts,
                btnReadStock, btnImportStock,
                btnReadClients, btnImportClients,
                btnReadSuppliers, btnImportSuppliers,
                btnExportExcel
            });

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
            btnTestConn.Click += (s, e) => TestSourceConnection();

            btnReadCategories.Click += (s, e) => ReadCategories();
            btnImportCategories.Click += (s, e) => ImportCategories_BulkFast();

            btnReadProducts.Click += (s, e) => ReadProducts();
            btnReadStock.Click += (s, e) => ReadStock();
            btnReadClients.Click += (s, e) => ReadClients();
            btnReadSuppliers.Click += (s, e) => ReadSuppliers();

            btnImportProducts.Click += (s, e) => ImportProducts_BulkFast();
            btnImportStock.Click += (s, e) => ImportStock_BulkFast();
            btnImportClients.Click += (s, e) => ImportClients_BulkFast();
            btnImportSuppliers.Click += (s, e) => ImportSuppliers_BulkFast();

            btnExportExcel.Click += (s, e) => ExportCurrentAllToExcel();
        }

        /// <summary>
        /// Caption label in the secondary text color, auto-sized at an absolute position inside the
        /// top card.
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
        /// Flat text box for one connection field. When password is true the system password
        /// character masks the input.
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
        /// Flat, borderless, white-on-color button that takes no tab focus. Its look comes from the
        /// Paint handler below, not from the standard button rendering.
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
            // Repaints the whole face on every Paint, first a rounded rectangle in the button's
            // BackColor and then its text. This covers the square flat-style background, so a
            // BackColor change still shows through.
            btn.Paint += (s, e) =>
            {
                Button b = (Button)s;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                using (SolidBrush brush = new SolidBrush(b.BackColor))
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, b.Width, b.Height), 8))
                    e.Graphics.FillPath(brush, path);

                // Text is measured to center it vertically. For a 32-pixel button and a 19-pixel
                // text height the rectangle starts at (32 - 19) / 2 = 6.
                Size size = TextRenderer.MeasureText(b.Text, b.Font);
                Rectangle textRect = new Rectangle(0, (b.Height - size.Height) / 2, b.Width, size.Height);
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, textRect, b.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return btn;
        }

        /// <summary>
        /// Outlines a card panel with a 1-pixel rounded border in the Border color. The top, grid
        /// and bottom cards call it from their Paint handlers.
        /// </summary>
        private void DrawCardBorder(Graphics g, Rectangle rect, int radius)
        {
            // Shrinks the rectangle by one pixel so the right and bottom strokes fall inside the
            // client area instead of being clipped.
            rect.Width -= 1; rect.Height -= 1;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (Pen p = new Pen(Border, 1f))
            using (GraphicsPath path = RoundedRect(rect, radius))
                g.DrawPath(p, path);
        }

        /// <summary>
        /// Returns a new path that the caller must dispose. Both callers do so with using blocks.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // A zero radius would make zero-size arcs, so a plain rectangle is returned instead.
            if (radius == 0)
            {
                GraphicsPath pathSimple = new GraphicsPath();
                pathSimple.AddRectangle(bounds);
                return pathSimple;
            }

            // Each corner is a quarter arc in a diameter-sized square, added clockwise from
            // top-left (180°), top-right (270°), bottom-right (0°) to bottom-left (90°).
            // CloseFigure joins them with straight edges. For a 68x32 button with radius 8 the
            // squares are 16x16 at (0,0), (52,0), (52,16) and (0,16).
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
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
        /// Built fresh on every call from the current text box values, so edits take effect on the
        /// next read, test or export without reconnecting. It uses SQL Server authentication with
        /// an 8-second connect timeout, and lengths are capped with Cut.
        /// </summary>
        private string GetSourceConnStr()
        {
            var b = new SqlConnectionStringBuilder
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
            // The builder's string form quotes and escapes values, so a server or database name
            // with special characters does not break the connection string.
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
                    lblStats.Text = "同创/凌杨连接成功 ✅ " + Convert.ToString(v);
                }
            }
            catch (Exception ex)
            {
                lblStats.Text = "同创/凌杨连接失败 ❌ " + ex.Message;
            }
        }

        /// <summary>
        /// Opens a new source connection per call, fills a DataTable and returns it after the
        /// connection is disposed. The table stays usable because Fill has already loaded all rows
        /// into memory.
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
        /// Runs a scalar query on its own connection. The result passes through SafeInt, so a null
        /// or unconvertible value comes back as 0.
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

        // ===== 读取（预览最多300条） =====
        private void ReadCategories()
        {
            try
            {
                // The export type is set before the queries run, so it stays "categories" even if
                // the reads below throw.
                _currentExportType = "categories";
                // Counts every source row, while the preview below is capped at TOP 300. The
                // status line shows both numbers.
                int total = SourceScalarInt("SELECT COUNT(*) FROM dbo.t_item_lb;");

                // ISNULL turns a null id into 0 and a null name into an empty string. The import
                // later drops ids of 0.
                string sql = @"
SELECT TOP 300
    ISNULL([c],0) AS ClaseID,
    ISNULL([lqm],'') AS ClaseName
FROM dbo.t_item_lb
ORDER BY [c];";

                // A non-null cache is the only thing ImportCategories_BulkFast checks before
                // running; the import itself re-reads the full table.
                _dtCategories = SourceQuery(sql);
                dgv.DataSource = _dtCategories;
                lblStats.Text = string.Format("分类：总数 {0}，预览 {1} 条。", total, _dtCategories.Rows.Count);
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
                _currentExportType = "products";
                int total = SourceScalarInt("SELECT COUNT(*) FROM dbo.t_item_info;");

                // The LEFT JOIN keeps products that have no matching tax row, and ISNULL then
                // gives them a Tax of 0. Purchase price keeps four decimals here; the import
                // rounds it to two.
                string sql = @"
SELECT TOP 300
    a.[sx#] AS ProductID,
    ISNULL(a.[tm],'') AS BarCode,
    ISNULL(a.[other1],'') AS UserCode,
    ISNULL(a.[na],'') AS ProductName,
    CAST(ISNULL(a.[jj],0) AS decimal(18,4)) AS PricePurchase,
    CAST(ISNULL(a.[lsj],0) AS decimal(18,2)) AS UnitPrice,
    CAST(ISNULL(a.[dj],0) AS decimal(18,2)) AS UnitPrice2,
    CAST(ISNULL(a.[czk_price],0) AS decimal(18,2)) AS UnitPrice3,
    CAST(ISNULL(tt.[taxitembl],0) AS decimal(10,2)) AS Tax,
    ISNULL(a.[dl],0) AS CategoryID,
    ISNULL(a.[hs],0) AS SupplierID
FROM dbo.t_item_info a
LEFT JOIN dbo.t_tax_type tt ON a.[hz] = tt.[taxseq]
ORDER BY a.[sx#];";

                // Caches the preview so ImportProducts_BulkFast will run. The grid is rebound to
                // the new table.
                _dtProducts = SourceQuery(sql);
                dgv.DataSource = _dtProducts;
                lblStats.Text = string.Format("产品：总数 {0}，预览 {1} 条。", total, _dtProducts.Rows.Count);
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
                // Switches the export type to stock before counting.
                _currentExportType = "stock";
                int total = SourceScalarInt("SELECT COUNT(*) FROM dbo.t_item_storage;");

                // Only the product key and quantity are read. A null quantity becomes 0.
                string sql = @"
SELECT TOP 300
    [ks#] AS ProductID,
    CAST(ISNULL([yl],0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.t_item_storage
ORDER BY [ks#];";

                _dtStock = SourceQuery(sql);
                dgv.DataSource = _dtStock;
                lblStats.Text = string.Format("库存：总数 {0}，预览 {1} 条。", total, _dtStock.Rows.Count);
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
                _currentExportType = "clients";
                // Clients count over the whole source table; the preview below names the key
                // CustomerID, whereas the import query names the same column ClientID.
                int total = SourceScalarInt("SELECT COUNT(*) FROM dbo.t_vip_info;");

                string sql = @"
SELECT TOP 300
    [h#] AS CustomerID,
    ISNULL([hr],'') AS CompanyName,
    ISNULL([ten],'') AS Phone,
    ISNULL([dt],'') AS Address,
    ISNULL([z#],'') AS TaxNumber,
    ISNULL([Email],'') AS email,
    CAST(ISNULL([zkl],0) AS decimal(10,2)) AS Discount,
    ISNULL([sVipMemo],'') AS Remark,
    ISNULL([nh#],'') AS CardNo
FROM dbo.t_vip_info
ORDER BY [h#];";

                // Caches the preview for ImportClients_BulkFast and shows it in the grid.
                _dtClients = SourceQuery(sql);
                dgv.DataSource = _dtClients;
                lblStats.Text = string.Format("客户：总数 {0}，预览 {1} 条。", total, _dtClients.Rows.Count);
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
                _currentExportType = "suppliers";
                int total = SourceScalarInt("SELECT COUNT(*) FROM dbo.t_sys_sup_info;");

                // Postal code is read separately here; the supplier import appends it to the
                // address.
                string sql = @"
SELECT TOP 300
    [bx#] AS SupplierID,
    ISNULL([mc],'') AS CompanyName,
    ISNULL([lxr],'') AS ContactName,
    ISNULL([tn],'') AS Phone,
    ISNULL([dz],'') AS Address,
    ISNULL([yb],'') AS PostalCode,
    ISNULL([it],'') AS Remark
FROM dbo.t_sys_sup_info
ORDER BY [bx#];";

                // Caches the preview for ImportSuppliers_BulkFast and shows it in the grid.
                _dtSuppliers = SourceQuery(sql);
                dgv.DataSource = _dtSuppliers;
                lblStats.Text = string.Format("供应商：总数 {0}，预览 {1} 条。", total, _dtSuppliers.Rows.Count);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The maximum is kept at least 1, so an empty import still gives the bar a valid range.
        /// DoEvents lets the label and bar repaint, because the caller then blocks the UI thread on
        /// database work.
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
        /// Clamps the value into [0, total] and then to the bar's maximum. A bulk-copy notice of
        /// 10000 rows against a total of 7500 shows 7500.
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
        /// Hides the bar and leaves the final message in the status label.
        /// </summary>
        private void EndProgress(string text)
        {
            lblStats.Text = text;
            progress.Visible = false;
        }

        // ===== 导入：分类（先导入临时表，再 UPDATE 已存在 / INSERT 不存在） =====
        private void ImportCategories_BulkFast()
        {
            // The cached preview only acts as a gate here: it proves a read was done. The rows
            // actually imported come from the full query below.
            if (_dtCategories == null)
            {
                MessageBox.Show("请先读取分类。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // No TOP limit, so every source category is imported, not just the 300 shown in
                // the grid.
                DataTable source = SourceQuery(@"
SELECT
    ISNULL([c],0) AS ClaseID,
    ISNULL([lqm],'') AS ClaseName
FROM dbo.t_item_lb
ORDER BY [c];");

                DataTable dt = BuildArticuloclaseInsertTable();
                // One timestamp is shared by every row of this import, so all rows get the same
                // CreateTime and UpdateTime.
                DateTime now = DateTime.Now;

                foreach (DataRow r in source.Rows)
                {
                    int classId = SafeInt(r["ClaseID"]);
                    // Rows whose id is null (turned into 0 by ISNULL), zero or negative are
                    // skipped and never reach the target.
                    if (classId <= 0) continue;

                    DataRow x = dt.NewRow();
                    x["ClaseID"] = classId;
                    // Truncated to 100 characters to match nvarchar(100) in the temp table, so the
                    // bulk copy does not fail on length.
                    x["ClaseName"] = Cut(SafeStr(r["ClaseName"]), 100);
                    x["Orden"] = 0;
                    x["Activo"] = true;
                    x["CreateTime"] = now;
                    x["UpdateTime"] = now;
                    x["HomeShow"] = true;
                    dt.Rows.Add(x);
                }

                // The total shown is the count after skipped rows. Duplicate ids are still counted
                // here and are collapsed later in SQL.
                StartProgress(dt.Rows.Count, string.Format("分类批量导入中：0/{0}", dt.Rows.Count));

                // One connection is held open for the whole upsert, because the temp table the
                // bulk copy fills only exists on that session.
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertArticuloclase(conn, dt);
                }

                // The count reported is the number of rows sent, which can be higher than the
                // number of distinct categories written.
                EndProgress(string.Format("分类导入完成：{0} 条（重复 ClaseID 自动更新，不存在自动新增）", dt.Rows.Count));
            }
            catch (Exception ex)
            {
                // The message names the target table and, for SQL errors, the server error number.
                // The bar is hidden after the dialog closes.
                MessageBox.Show(BuildImportErrorMessage("导入分类失败", "dbo.Articuloclase", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        // ===== 导入：产品/库存/客户/供应商（先导入临时表，再 UPDATE 已存在 / INSERT 不存在） =====
        private void ImportProducts_BulkFast()
        {
            if (_dtProducts == null)
            {
                MessageBox.Show("请先读取产品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DataTable source = SourceQuery(@"
SELECT
    a.[sx#] AS ProductID,
    ISNULL(a.[tm],'') AS BarCode,
    ISNULL(a.[other1],'') AS UserCode,
    ISNULL(a.[na],'') AS ProductName,
    CAST(ISNULL(a.[jj],0) AS decimal(18,4)) AS PricePurchase,
    CAST(ISNULL(a.[lsj],0) AS decimal(18,2)) AS UnitPrice,
    CAST(ISNULL(a.[dj],0) AS decimal(18,2)) AS UnitPrice2,
    CAST(ISNULL(a.[czk_price],0) AS decimal(18,2)) AS UnitPrice3,
    CAST(ISNULL(tt.[taxitembl],0) AS decimal(10,2)) AS Tax,
    ISNULL(a.[dl],0) AS CategoryID,
    ISNULL(a.[hs],0) AS SupplierID
FROM dbo.t_item_info a
LEFT JOIN dbo.t_tax_type tt ON a.[hz] = tt.[taxseq]
ORDER BY a.[sx#];");

                DataTable dt = BuildArticuloInsertTableWithId();
                DateTime now = DateTime.Now;

                foreach (DataRow r in source.Rows)
                {
                    // Products with a key of 0 or below are dropped, the same as in the other
                    // imports.
                    int productId = SafeInt(r["ProductID"]);
                    if (productId <= 0) continue;

                    DataRow x = dt.NewRow();
                    x["ProductID"] = productId;
                    x["BarCode"] = Cut(SafeStr(r["BarCode"]), 50);
                    x["UserCode"] = Cut(SafeStr(r["UserCode"]), 50);
                    x["ProductName"] = Cut(SafeStr(r["ProductName"]), 200);

                    // A missing or non-positive category becomes category 1, so every imported
                    // product carries a category id.
                    int catId = SafeInt(r["CategoryID"]);
                    if (catId <= 0) catId = 1;
                    x["CategoryID"] = catId;

                    int supplierId = SafeInt(r["SupplierID"]);
                    // A missing supplier is stored as NULL instead of 0.
                    x["SupplierID"] = supplierId > 0 ? (object)supplierId : DBNull.Value;

                    // Prices are rounded to two places away from zero, so a purchase price of
                    // 1.2345 becomes 1.23 and 1.2350 becomes 1.24.
                    x["PricePurchase"] = ToMoney2(r["PricePurchase"]);
                    x["UnitPrice"] = ToMoney2(r["UnitPrice"]);
                    x["UnitPrice2"] = ToMoney2(r["UnitPrice2"]);
                    x["UnitPrice3"] = ToMoney2(r["UnitPrice3"]);
                    x["Discount"] = 0m;
                    // Tax is clamped to 0..99.99 and rounded to two places.
                    x["Tax"] = ToTax2(r["Tax"]);
                    // Fixed defaults for fields the source does not provide. They overwrite the
                    // same fields on products that already exist, because the update copies them.
                    x["QuantityPerUnit"] = "1";
                    x["QuantityTotal"] = 0m;
                    x["Discontinued"] = false;
                    x["CreateTime"] = now;
                    x["UpdateTime"] = now;
                    x["HomeShow"] = false;
                    x["NoDiscount"] = false;
                    x["IsWeightProduct"] = false;

                    dt.Rows.Add(x);
                }

                StartProgress(dt.Rows.Count, string.Format("产品批量导入中：0/{0}", dt.Rows.Count));

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertArticulo(conn, dt);
                }

                // The count is the number of rows sent to the temp table, duplicates included.
                EndProgress(string.Format("产品导入完成：{0} 条（已自动更新重复 ProductID，不再因为主键重复中断）", dt.Rows.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildImportErrorMessage("导入产品失败", "dbo.Articulo", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        private void ImportStock_BulkFast()
        {
            if (_dtStock == null)
            {
                MessageBox.Show("请先读取库存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Full stock table, not the preview. Several source rows for one product are
                // summed by BulkUpsertInventario.
                DataTable source = SourceQuery(@"
SELECT
    [ks#] AS ProductID,
    CAST(ISNULL([yl],0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.t_item_storage
ORDER BY [ks#];");

                DataTable dt = BuildInventarioInsertTable();
                DateTime now = DateTime.Now;

                foreach (DataRow r in source.Rows)
                {
                    int productId = SafeInt(r["ProductID"]);
                    // Stock rows with a non-positive product key are skipped.
                    if (productId <= 0) continue;

                    DataRow x = dt.NewRow();
                    x["ProductID"] = productId;
                    // Quantity is rounded to two places, like money, so 3.005 becomes 3.01.
                    x["UnitsInStock"] = ToMoney2(r["UnitsInStock"]);
                    x["UpdateTime"] = now;
                    dt.Rows.Add(x);
                }

                StartProgress(dt.Rows.Count, string.Format("库存批量导入中：0/{0}", dt.Rows.Count));

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertInventario(conn, dt);
                }

                EndProgress(string.Format("库存导入完成：{0} 条（重复 ProductID 自动更新库存，不存在自动新增）", dt.Rows.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildImportErrorMessage("导入库存失败", "dbo.Inventario", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        private void ImportClients_BulkFast()
        {
            if (_dtClients == null)
            {
                MessageBox.Show("请先读取客户。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Same columns as the preview, but the key is named ClientID here so it matches
                // the import table's column name.
                DataTable source = SourceQuery(@"
SELECT
    [h#] AS ClientID,
    ISNULL([hr],'') AS CompanyName,
    ISNULL([ten],'') AS Phone,
    ISNULL([dt],'') AS Address,
    ISNULL([z#],'') AS TaxNumber,
    ISNULL([Email],'') AS email,
    CAST(ISNULL([zkl],0) AS decimal(10,2)) AS Discount,
    ISNULL([sVipMemo],'') AS Remark,
    ISNULL([nh#],'') AS CardNo
FROM dbo.t_vip_info
ORDER BY [h#];");

                DataTable dt = BuildClientsInsertTableWithId();
                DateTime now = DateTime.Now;

                foreach (DataRow r in source.Rows)
                {
                    // Clients with a non-positive id are skipped.
                    int clientId = SafeInt(r["ClientID"]);
                    if (clientId <= 0) continue;

                    DataRow x = dt.NewRow();
                    x["ClientID"] = clientId;
                    // Source fields are mapped to the target column names and truncated to the
                    // temp table's lengths (200, 50, 250, 50, 120).
                    x["NombreES"] = Cut(SafeStr(r["CompanyName"]), 200);
                    x["CIF"] = Cut(SafeStr(r["TaxNumber"]), 50);
                    x["Domicilio"] = Cut(SafeStr(r["Address"]), 250);
                    // No source data exists for these fields, so they are sent as NULL. For
                    // existing clients the update then overwrites them with NULL.
                    x["CodigoPostal"] = DBNull.Value;
                    x["Poblacion"] = DBNull.Value;
                    x["Provincia"] = DBNull.Value;
                    x["Pais"] = DBNull.Value;
                    x["CountryID"] = DBNull.Value;
                    x["Telefono"] = Cut(SafeStr(r["Phone"]), 50);
                    x["Email"] = Cut(SafeStr(r["email"]), 120);

                    // The discount is clamped to 0..100 and rounded, so 150 becomes 100, -5
                    // becomes 0 and 12.345 becomes 12.35.
                    decimal disc = SafeDec(r["Discount"]);
                    if (disc > 100m) disc = 100m;
                    if (disc < 0m) disc = 0m;
                    x["Descuento"] = Math.Round(disc, 2, MidpointRounding.AwayFromZero);

                    // Fixed flags for every imported client. Prices include VAT; the other flags
                    // are off, and the client is active.
                    x["SerSocio"] = false;
                    x["facturaconiva"] = false;
                    x["facturaconReq"] = false;
                    x["precioconiva"] = true;
                    x["Verifatuverificado"] = false;
                    x["IsActive"] = true;

                    string remark = SafeStr(r["Remark"]);
                    string card = SafeStr(r["CardNo"]);
                    // A card number is put in front of the remark. Card "A1" with an empty remark
                    // gives "卡号:A1 ", which Trim reduces to "卡号:A1".
                    if (!string.IsNullOrWhiteSpace(card))
                        remark = ("卡号:" + card + " " + remark).Trim();
                    x["Observacion"] = remark;

                    x["CreateTime"] = now;
                    x["UpdateTime"] = now;
                    // Points start at 0. BulkUpsertClients keeps any non-null points an existing
                    // client already has.
                    x["Puntos"] = 0m;

                    dt.Rows.Add(x);
                }

                StartProgress(dt.Rows.Count, string.Format("客户批量导入中：0/{0}", dt.Rows.Count));

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertClients(conn, dt);
                }

                EndProgress(string.Format("客户导入完成：{0} 条（重复 ClientID 自动更新，不存在自动新增）", dt.Rows.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildImportErrorMessage("导入客户失败", "dbo.Clients", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        private void ImportSuppliers_BulkFast()
        {
            if (_dtSuppliers == null)
            {
                MessageBox.Show("请先读取供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Full supplier table. The key is the only column that is required to be positive.
                DataTable source = SourceQuery(@"
SELECT
    [bx#] AS SupplierID,
    ISNULL([mc],'') AS CompanyName,
    ISNULL([lxr],'') AS ContactName,
    ISNULL([tn],'') AS Phone,
    ISNULL([dz],'') AS Address,
    ISNULL([yb],'') AS PostalCode,
    ISNULL([it],'') AS Remark
FROM dbo.t_sys_sup_info
ORDER BY [bx#];");

                DataTable dt = BuildSuppliersInsertTableWithId();
                DateTime now = DateTime.Now;

                foreach (DataRow r in source.Rows)
                {
                    // Suppliers with a non-positive id are skipped.
                    int supplierId = SafeInt(r["SupplierID"]);
                    if (supplierId <= 0) continue;

                    DataRow x = dt.NewRow();
                    x["SupplierID"] = supplierId;
                    x["SupplierName"] = Cut(SafeStr(r["CompanyName"]), 200);
                    x["ContactName"] = Cut(SafeStr(r["ContactName"]), 100);
                    x["Phone"] = Cut(SafeStr(r["Phone"]), 50);
                    // The source has no email, so NULL is sent, and the update clears the email of
                    // existing suppliers.
                    x["Email"] = DBNull.Value;
                    // Address and postal code are joined with a space and trimmed, so an empty
                    // postal code leaves just the address. The result is capped at 300 characters.
                    x["Address"] = Cut((SafeStr(r["Address"]) + " " + SafeStr(r["PostalCode"])).Trim(), 300);
                    // Not truncated, because the temp column is nvarchar(max).
                    x["Note"] = SafeStr(r["Remark"]);
                    x["IsActive"] = true;
                    x["CreateTime"] = now;
                    x["UpdateTime"] = now;

                    dt.Rows.Add(x);
                }

                StartProgress(dt.Rows.Count, string.Format("供应商批量导入中：0/{0}", dt.Rows.Count));

                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertSuppliers(conn, dt);
                }

                EndProgress(string.Format("供应商导入完成：{0} 条（重复 SupplierID 自动更新，不存在自动新增）", dt.Rows.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildImportErrorMessage("导入供应商失败", "dbo.Suppliers", ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Upserts products on the caller's open connection in three steps: create a temp table,
        /// bulk-copy the rows into it, then run the update-then-insert batch. All three must use
        /// the same connection, because the temp table exists only on that session.
        /// </summary>
        private void BulkUpsertArticulo(SqlConnection conn, DataTable dt)
        {
            // With no rows, nothing runs, and no temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            // Column names must match the DataTable's names, because the bulk copy maps by name.
            // PricePurchase is decimal(18,2) here, so the two-place rounding done earlier fits
            // exactly.
            using (SqlCommand cmd = new SqlCommand(@"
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
);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            // The copy runs on the existing connection without an external transaction (null).
            // TableLock takes a bulk-update lock on the temp table for the copy.
            using (SqlBulkCopy bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bc.DestinationTableName = "#ImportArticulo";
                bc.BatchSize = 5000;
                // A timeout of 0 means no limit. Every 5000 rows the SqlRowsCopied event fires;
                // with fewer than 5000 rows it never fires, and the bar stays at 0 until
                // EndProgress hides it.
                bc.BulkCopyTimeout = 0;
                bc.NotifyAfter = 5000;

                bc.SqlRowsCopied += delegate(object s, SqlRowsCopiedEventArgs e)
                {
                    // RowsCopied is a long; the cast is safe because the DataTable row count is an
                    // int.
                    int v = (int)e.RowsCopied;
                    SetProgress(v, dt.Rows.Count, string.Format("产品批量导入中：{0}/{1}", v, dt.Rows.Count));
                };

                // Mapping every column by name makes the copy independent of column order in the
                // temp table.
                foreach (DataColumn col in dt.Columns)
                    bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bc.WriteToServer(dt);
            }

            // 重复主键先 UPDATE 已存在产品；不存在才 INSERT，不直接撞 PK。
            string sql = @"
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

SET IDENTITY_INSERT dbo.Articulo OFF;";

            // Runs the update and insert as one batch with no command timeout.
            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // IDENTITY_INSERT is a session setting, so after a failure it is switched off on
                // the same connection. Any error from that cleanup is swallowed so that the
                // original exception is the one rethrown.
                try
                {
                    using (SqlCommand offCmd = new SqlCommand("IF OBJECTPROPERTY(OBJECT_ID('dbo.Articulo'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT dbo.Articulo OFF;", conn))
                        offCmd.ExecuteNonQuery();
                }
                catch { }
                // A bare throw rethrows the original exception with its stack, and the calling
                // import shows it through BuildImportErrorMessage.
                throw;
            }
        }

        /// <summary>
        /// Same temp-table, bulk-copy, update-then-insert sequence as for products, keyed on
        /// ClaseID. Here IDENTITY_INSERT is switched on only when OBJECTPROPERTY reports an
        /// identity column, so the batch also runs on a table whose ClaseID is a plain key.
        /// </summary>
        private void BulkUpsertArticuloclase(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            using (SqlCommand cmd = new SqlCommand(@"
CREATE TABLE #ImportArticuloclase
(
    ClaseID int NOT NULL,
    ClaseName nvarchar(100) NULL,
    Orden int NULL,
    Activo bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    HomeShow bit NULL
);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (SqlBulkCopy bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bc.DestinationTableName = "#ImportArticuloclase";
                bc.BatchSize = 5000;
                bc.BulkCopyTimeout = 0;
                // Progress is reported every 5000 copied rows, the same as in the other upserts.
                bc.NotifyAfter = 5000;

                bc.SqlRowsCopied += delegate(object s, SqlRowsCopiedEventArgs e)
                {
                    int v = (int)e.RowsCopied;
                    SetProgress(v, dt.Rows.Count, string.Format("分类批量导入中：{0}/{1}", v, dt.Rows.Count));
                };

                foreach (DataColumn col in dt.Columns)
                    bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bc.WriteToServer(dt);
            }

            // One row per ClaseID wins through rn = 1. Existing categories get their name, order,
            // active flag, update time and home flag replaced, but keep CreateTime; missing ones
            // are inserted with explicit ids.
            string sql = @"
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
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Switches IDENTITY_INSERT off only if the table has an identity column, mirroring
                // the guarded batch, then rethrows.
                try
                {
                    using (SqlCommand offCmd = new SqlCommand("IF OBJECTPROPERTY(OBJECT_ID('dbo.Articuloclase'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT dbo.Articuloclase OFF;", conn))
                        offCmd.ExecuteNonQuery();
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Unlike the other upserts, duplicate product rows are merged by summing, not by taking
        /// one row. Two source rows for product 7 with 3 and 4.5 units become a single row of 7.5,
        /// with the latest UpdateTime. No IDENTITY_INSERT is used, so ProductID is inserted as an
        /// ordinary column.
        /// </summary>
        private void BulkUpsertInventario(SqlConnection conn, DataTable dt)
        {
            // With no rows, nothing runs, and no temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            using (SqlCommand cmd = new SqlCommand(@"
CREATE TABLE #ImportInventario
(
    ProductID int NOT NULL,
    UnitsInStock decimal(18,2) NULL,
    UpdateTime datetime NULL
);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (SqlBulkCopy bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bc.DestinationTableName = "#ImportInventario";
                bc.BatchSize = 5000;
                bc.BulkCopyTimeout = 0;
                // Progress callback every 5000 rows, as in the other bulk copies.
                bc.NotifyAfter = 5000;

                bc.SqlRowsCopied += delegate(object s, SqlRowsCopiedEventArgs e)
                {
                    int v = (int)e.RowsCopied;
                    SetProgress(v, dt.Rows.Count, string.Format("库存批量导入中：{0}/{1}", v, dt.Rows.Count));
                };

                foreach (DataColumn col in dt.Columns)
                    bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bc.WriteToServer(dt);
            }

            // Both statements recompute the same grouped CTE. The update replaces the stock
            // quantity of existing products, and the insert adds only products that are not yet in
            // dbo.Inventario.
            using (SqlCommand cmd = new SqlCommand(@"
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
WHERE NOT EXISTS (SELECT 1 FROM dbo.Inventario T WHERE T.ProductID = S.ProductID);", conn))
            {
                // No timeout and no cleanup block; a failure goes straight to the caller's catch.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Client upsert keyed on ClientID, in the same three steps on one connection. Observacion
        /// is nvarchar(max), so the remark with its card prefix is never truncated here.
        /// </summary>
        private void BulkUpsertClients(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            // The temp table's lengths match the Cut limits used when the rows were built.
            using (SqlCommand cmd = new SqlCommand(@"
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
);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (SqlBulkCopy bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bc.DestinationTableName = "#ImportClients";
                bc.BatchSize = 5000;
                bc.BulkCopyTimeout = 0;
                // Progress callback every 5000 rows.
                bc.NotifyAfter = 5000;

                bc.SqlRowsCopied += delegate(object s, SqlRowsCopiedEventArgs e)
                {
                    int v = (int)e.RowsCopied;
                    SetProgress(v, dt.Rows.Count, string.Format("客户批量导入中：{0}/{1}", v, dt.Rows.Count));
                };

                foreach (DataColumn col in dt.Columns)
                    bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bc.WriteToServer(dt);
            }

            // Existing clients get every mapped field replaced, including the NULL address parts.
            // Puntos uses ISNULL(T.Puntos, S.Puntos), so existing points are kept and only a NULL
            // is filled with the imported 0. New clients are inserted with their source ids under
            // IDENTITY_INSERT.
            string sql = @"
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

SET IDENTITY_INSERT dbo.Clients OFF;";

            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Switches IDENTITY_INSERT off for dbo.Clients if it has an identity column,
                // ignores any error from that, then rethrows.
                try
                {
                    using (SqlCommand offCmd = new SqlCommand("IF OBJECTPROPERTY(OBJECT_ID('dbo.Clients'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT dbo.Clients OFF;", conn))
                        offCmd.ExecuteNonQuery();
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Supplier upsert keyed on SupplierID, in the same three steps on one connection, with one
        /// row kept per key.
        /// </summary>
        private void BulkUpsertSuppliers(SqlConnection conn, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            using (SqlCommand cmd = new SqlCommand(@"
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
);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (SqlBulkCopy bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bc.DestinationTableName = "#ImportSuppliers";
                bc.BatchSize = 5000;
                bc.BulkCopyTimeout = 0;
                // Progress callback every 5000 rows.
                bc.NotifyAfter = 5000;

                bc.SqlRowsCopied += delegate(object s, SqlRowsCopiedEventArgs e)
                {
                    int v = (int)e.RowsCopied;
                    SetProgress(v, dt.Rows.Count, string.Format("供应商批量导入中：{0}/{1}", v, dt.Rows.Count));
                };

                foreach (DataColumn col in dt.Columns)
                    bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bc.WriteToServer(dt);
            }

            // Existing suppliers get name, contact, phone, email, address, note, active flag and
            // update time replaced, but keep CreateTime. Missing suppliers are inserted with
            // explicit ids under IDENTITY_INSERT.
            string sql = @"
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

SET IDENTITY_INSERT dbo.Suppliers OFF;";

            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Same session cleanup as the other identity-insert upserts before rethrowing.
                try
                {
                    using (SqlCommand offCmd = new SqlCommand("IF OBJECTPROPERTY(OBJECT_ID('dbo.Suppliers'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT dbo.Suppliers OFF;", conn))
                        offCmd.ExecuteNonQuery();
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Builds the dialog text: the title, then the target table, then the error details.
        /// </summary>
        private string BuildImportErrorMessage(string title, string tableName, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(title + "：");
            sb.AppendLine("目标表：" + tableName);

            SqlException sqlEx = ex as SqlException;
            if (sqlEx != null)
            {
                // Only the first SqlError is reported, because the loop breaks after one pass.
                foreach (SqlError err in sqlEx.Errors)
                {
                    sb.AppendLine("SQL错误号：" + err.Number.ToString());
                    sb.AppendLine("原因：" + err.Message);

                    // For error numbers 2627 and 2601 an advice line is added that treats the
                    // failure as a duplicate primary or unique key. It points to other unique
                    // indexes on the target table.
                    if (err.Number == 2627 || err.Number == 2601)
                    {
                        sb.AppendLine("处理建议：检测到重复主键/唯一键。当前版本已把分类、产品、库存、客户、供应商改为先导入临时表，再按主键自动更新已有资料、新增不存在的资料。若仍出现此错误，请检查数据库是否存在其他唯一索引重复，例如编码/UserCode/BarCode/电话/CIF。");
                    }
                    break;
                }
            }
            else
            {
                sb.AppendLine("原因：" + ex.Message);
            }

            // The inner exception's message is appended when there is one, for both SQL and other
            // errors.
            if (ex.InnerException != null)
                sb.AppendLine("内部错误：" + ex.InnerException.Message);

            return sb.ToString();
        }

        // ===== 导出 Excel：只导出当前读取的数据类型，保留通用 .xls 导出功能 =====
        private void ExportCurrentAllToExcel()
        {
            try
            {
                // Export needs a prior Read so that it knows which data type to export.
                if (string.IsNullOrWhiteSpace(_currentExportType))
                {
                    MessageBox.Show("请先点击 读分类 / 读产品 / 读库存 / 读客户 / 读供应商，确定要导出的数据类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string sql;
                string defaultName;

                // Each case repeats the matching Read query without TOP, so the file holds every
                // source row, not only the 300 previewed.
                switch (_currentExportType)
                {
                    case "categories":
                        sql = @"
SELECT
    ISNULL([c],0) AS ClaseID,
    ISNULL([lqm],'') AS ClaseName
FROM dbo.t_item_lb
ORDER BY [c];";
                        defaultName = "TCLY_分类_";
                        break;

                    case "products":
                        sql = @"
SELECT
    a.[sx#] AS ProductID,
    ISNULL(a.[tm],'') AS BarCode,
    ISNULL(a.[other1],'') AS UserCode,
    ISNULL(a.[na],'') AS ProductName,
    CAST(ISNULL(a.[jj],0) AS decimal(18,4)) AS PricePurchase,
    CAST(ISNULL(a.[lsj],0) AS decimal(18,2)) AS UnitPrice,
    CAST(ISNULL(a.[dj],0) AS decimal(18,2)) AS UnitPrice2,
    CAST(ISNULL(a.[czk_price],0) AS decimal(18,2)) AS UnitPrice3,
    CAST(ISNULL(tt.[taxitembl],0) AS decimal(10,2)) AS Tax,
    ISNULL(a.[dl],0) AS CategoryID,
    ISNULL(a.[hs],0) AS SupplierID
FROM dbo.t_item_info a
LEFT JOIN dbo.t_tax_type tt ON a.[hz] = tt.[taxseq]
ORDER BY a.[sx#];";
                        defaultName = "TCLY_产品_";
                        break;

                    case "stock":
                        sql = @"
SELECT
    [ks#] AS ProductID,
    CAST(ISNULL([yl],0) AS decimal(18,2)) AS UnitsInStock
FROM dbo.t_item_storage
ORDER BY [ks#];";
                        defaultName = "TCLY_库存_";
                        break;

                    case "clients":
                        // Exports clients with the key named CustomerID, as in the preview, not
                        // ClientID as in the import.
                        sql = @"
SELECT
    [h#] AS CustomerID,
    ISNULL([hr],'') AS CompanyName,
    ISNULL([ten],'') AS Phone,
    ISNULL([dt],'') AS Address,
    ISNULL([z#],'') AS TaxNumber,
    ISNULL([Email],'') AS email,
    CAST(ISNULL([zkl],0) AS decimal(10,2)) AS Discount,
    ISNULL([sVipMemo],'') AS Remark,
    ISNULL([nh#],'') AS CardNo
FROM dbo.t_vip_info
ORDER BY [h#];";
                        defaultName = "TCLY_客户_";
                        break;

                    case "suppliers":
                        sql = @"
SELECT
    [bx#] AS SupplierID,
    ISNULL([mc],'') AS CompanyName,
    ISNULL([lxr],'') AS ContactName,
    ISNULL([tn],'') AS Phone,
    ISNULL([dz],'') AS Address,
    ISNULL([yb],'') AS PostalCode,
    ISNULL([it],'') AS Remark
FROM dbo.t_sys_sup_info
ORDER BY [bx#];";
                        defaultName = "TCLY_供应商_";
                        break;

                    default:
                        MessageBox.Show("未知导出类型，请重新点击读取按钮。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                }

                // The full query runs before the save dialog opens, so cancelling the dialog still
                // costs one source read.
                DataTable dt = SourceQuery(sql);

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Title = "导出Excel";
                    sfd.Filter = "Excel 2003 XML (*.xls)|*.xls";
                    // The default name is the type prefix plus a yyyyMMdd_HHmmss timestamp, so
                    // repeated exports do not collide.
                    sfd.FileName = defaultName + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    // Writes the file, then reports the row count and path.
                    WriteExcelXml(dt, sfd.FileName);
                    MessageBox.Show("导出完成：" + dt.Rows.Count.ToString() + " 条\r\n" + sfd.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出Excel失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes a SpreadsheetML 2003 workbook with one sheet: a header row of column names as
        /// text cells, then one row per record. An existing file is overwritten because append is
        /// false. The file is UTF-8 to match the XML declaration's default encoding.
        /// </summary>
        private void WriteExcelXml(DataTable dt, string fileName)
        {
            using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                sw.WriteLine("<?xml version=\"1.0\"?>");
                sw.WriteLine("<?mso-application progid=\"Excel.Sheet\"?>");
                sw.WriteLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:html=\"http://www.w3.org/TR/REC-html40\">");
                sw.WriteLine("<Worksheet ss:Name=\"Sheet1\"><Table>");
                sw.WriteLine("<Row>");
                foreach (DataColumn col in dt.Columns)
                    sw.WriteLine("<Cell><Data ss:Type=\"String\">" + XmlEscape(col.ColumnName) + "</Data></Cell>");
                sw.WriteLine("</Row>");

                foreach (DataRow r in dt.Rows)
                {
                    sw.WriteLine("<Row>");
                    foreach (DataColumn col in dt.Columns)
                    {
                        object v = r[col];
                        // Null or DBNull becomes an empty text cell, so every row keeps the same
                        // number of cells and columns stay aligned.
                        if (v == null || v == DBNull.Value)
                            sw.WriteLine("<Cell><Data ss:Type=\"String\"></Data></Cell>");
                        else if (v is byte || v is short || v is int || v is long || v is decimal || v is double || v is float)
                            sw.WriteLine("<Cell><Data ss:Type=\"Number\">" + Convert.ToString(v, CultureInfo.InvariantCulture) + "</Data></Cell>");
                        else if (v is DateTime)
                        {
                            // Dates are written as text in yyyy-MM-dd HH:mm:ss form, so
                            // spreadsheet software shows them as typed, not as date serials.
                            DateTime dtv = (DateTime)v;
                            sw.WriteLine("<Cell><Data ss:Type=\"String\">" + XmlEscape(dtv.ToString("yyyy-MM-dd HH:mm:ss")) + "</Data></Cell>");
                        }
                        else
                            sw.WriteLine("<Cell><Data ss:Type=\"String\">" + XmlEscape(Convert.ToString(v)) + "</Data></Cell>");
                    }
                    sw.WriteLine("</Row>");
                }

                sw.WriteLine("</Table></Worksheet></Workbook>");
            }
        }

        /// <summary>
        /// Escapes the five XML special characters for element text. Null or empty input gives an
        /// empty string.
        /// </summary>
        private string XmlEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // & is replaced first, so the entities added by later replacements are not escaped a
            // second time.
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;");
        }

        /// <summary>
        /// Column names and order must match the temp table in BulkUpsertArticuloclase, because the
        /// bulk copy maps columns by name.
        /// </summary>
        private DataTable BuildArticuloclaseInsertTable()
        {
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

        /// <summary>
        /// The shape sent to #ImportArticulo. SupplierID is an int column that also accepts DBNull
        /// for products without a supplier.
        /// </summary>
        private DataTable BuildArticuloInsertTableWithId()
        {
            DataTable dt = new DataTable();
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

        /// <summary>
        /// The shape sent to #ImportInventario: key, quantity and update time.
        /// </summary>
        private DataTable BuildInventarioInsertTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ProductID", typeof(int));
            dt.Columns.Add("UnitsInStock", typeof(decimal));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        /// <summary>
        /// The shape sent to #ImportClients. The names are the target column names, not the source
        /// aliases.
        /// </summary>
        private DataTable BuildClientsInsertTableWithId()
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

        /// <summary>
        /// The shape sent to #ImportSuppliers. Email is typed string but is always filled with
        /// DBNull by the import.
        /// </summary>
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

        /// <summary>
        /// Null and empty strings are returned unchanged. Longer strings are cut to len characters,
        /// so Cut("abcdef", 4) gives "abcd".
        /// </summary>
        private string Cut(string s, int len)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length > len) return s.Substring(0, len);
            return s;
        }

        /// <summary>
        /// Null and DBNull become "", so the string helpers downstream never see null from a data
        /// row.
        /// </summary>
        private string SafeStr(object o)
        {
            return o == null || o == DBNull.Value ? "" : Convert.ToString(o);
        }

        /// <summary>
        /// Convert.ToInt32 handles numeric types and rounds decimals to the nearest even number
        /// (2.5 gives 2, 3.7 gives 4). If it throws, a current-culture TryParse is tried. Text such
        /// as "3.7" fails both and gives 0, the same value used for missing keys, so such rows are
        /// skipped.
        /// </summary>
        private int SafeInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch
            {
                int x;
                if (int.TryParse(Convert.ToString(o), out x))
                    return x;
                return 0;
            }
        }

        /// <summary>
        /// Tried in order: invariant conversion, an invariant parse allowing any number style, then
        /// a current-culture parse. Anything still unreadable becomes 0.
        /// </summary>
        private decimal SafeDec(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(o, CultureInfo.InvariantCulture); }
            catch
            {
                decimal x;
                if (decimal.TryParse(Convert.ToString(o), NumberStyles.Any, CultureInfo.InvariantCulture, out x)) return x;
                if (decimal.TryParse(Convert.ToString(o), out x)) return x;
                return 0m;
            }
        }

        /// <summary>
        /// Rounds to two places away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private decimal ToMoney2(object o)
        {
            return Math.Round(SafeDec(o), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Clamps to 0..99.99 before rounding, so 120 becomes 99.99, -3 becomes 0 and 21.005
        /// becomes 21.01.
        /// </summary>
        private decimal ToTax2(object o)
        {
            decimal v = SafeDec(o);
            if (v < 0m) v = 0m;
            if (v > 99.99m) v = 99.99m;
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }
    }
}
