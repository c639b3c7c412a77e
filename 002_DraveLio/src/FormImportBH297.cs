/*
 * Copies categories, products, stock, clients, suppliers and Vale records from a MySQL database
 * into SQL Server tables, through a WinForms window that previews, imports and exports each data
 * set. Each Read method counts a source table, shows up to 300 rows in the grid and records which
 * set is current. The matching Import method will not run until that read has happened; it then
 * re-reads the whole source table, maps the rows into a DataTable shaped like the target, and
 * hands it to a BulkUpsert method. Every BulkUpsert checks the rows against the target schema,
 * bulk-copies them into a session temp table and runs UPDATE-then-INSERT SQL keyed on an ID or
 * code. Stock rows find their target product through the BarCode values that the product import
 * writes, so products must be imported first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

namespace DraveLio
{
    public class FormImportBH297 : Form
    {
        /// <summary>
        /// Fixed parts of the source MySQL connection. GetBohaoConnStr combines them with the host
        /// typed into txtHost, which is the only part a user can change at run time.
        /// </summary>
        private const string BohaoDbName = "bohaosupermarket";
        private const string BohaoUser = "root";
        private const string BohaoPwd = "YOUR_MYSQL_PASSWORD";
        private const int BohaoPort = 3306;
        /// <summary>
        /// Target SQL Server connection string passed to the constructor. Each import,
        /// GetDefaultTaxRate and GetDefaultCategoryId opens a fresh SqlConnection with it, while
        /// all MySQL access goes through GetBohaoConnStr instead.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Palette for the flat card layout. Border is the pen colour used by DrawCardBorder and
        /// DrawTextBoxBorder; the other colours fill panels, labels and buttons.
        /// </summary>
        private readonly Color Bg = Color.FromArgb(248, 248, 248);
        private readonly Color Card = Color.White;
        private readonly Color Border = Color.FromArgb(225, 225, 225);
        private readonly Color Txt = Color.FromArgb(25, 25, 25);
        private readonly Color SubTxt = Color.FromArgb(100, 100, 105);
        private readonly Color Blue = Color.FromArgb(0, 122, 255);
        private readonly Color Green = Color.FromArgb(52, 199, 89);
        private readonly Color Gray = Color.FromArgb(142, 142, 147);

        /// <summary>
        /// Controls created in InitializeComponent. lblStats and progress are the status outputs
        /// shared by the read, import and export methods and by the three progress helpers.
        /// </summary>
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

        /// <summary>
        /// One read/import button pair per data set. Each read button sets the state that its
        /// import button and btnExportExcel depend on.
        /// </summary>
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

        /// <summary>
        /// Latest preview of each data set, at most 300 rows, and the grid's data source. Import
        /// methods only check that the matching table is non-null and then query the full source
        /// table again, so these tables act as a read-first gate rather than as import input.
        /// </summary>
        private DataTable _dtCategory;
        private DataTable _dtProducts;
        private DataTable _dtStock;
        private DataTable _dtClients;
        private DataTable _dtSuppliers;
        private DataTable _dtVale;
        private Button btnExportExcel;
        /// <summary>
        /// Key of the last data set read: Category, Products, Stock, Clients, Suppliers or Vale.
        /// GetFullExportSql switches on it, and while it is still empty the export button shows a
        /// hint instead of exporting.
        /// </summary>
        private string _currentExportType = string.Empty;
        /// <summary>
        /// Stores the target connection string before InitializeComponent runs. InitializeComponent
        /// only builds controls and wires events, so nothing connects to a database until a button
        /// is clicked.
        /// </summary>
        public FormImportBH297(string connStr)
        {
            _connStr = connStr;
            InitializeComponent();
        }

        /// <summary>
        /// Builds the three-band layout and wires every button. panelMid (Dock Fill) is added to
        /// panelRoot before panelBottom and panelTop because WinForms docks the controls added last
        /// first, so the top and bottom bands claim their heights and the fill band takes the rest.
        /// Buttons sit in one row at blockStartX + 74 * i (68 px wide plus a 6 px gap): the Vale
        /// import button, i = 11, starts 814 px right of blockStartX and the export button 888 px.
        /// KeyPreview lets the form see Escape first and close with Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "外部数据导入（博浩2.9X → OBSAREN）";
            this.Icon = new Icon(new MemoryStream(global::DraveLio.Properties.Resources.logo));
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false; MaximizeBox = false; MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = true; ControlBox = true;
            BackColor = Bg;
            Font = new Font("Segoe UI", 11f);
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

            const int topH = 140;
            int screenH = Screen.PrimaryScreen.Bounds.Height;
            int bottomH = 85;
            int gridH = screenH - topH - bottomH - panelRoot.Padding.Top - panelRoot.Padding.Bottom - 4;

            panelTop = new Panel { Dock = DockStyle.Top, Height = topH, BackColor = Bg };

            panelMid = new Panel
            {
                Dock = DockStyle.Fill,
                Height = gridH,
                BackColor = Bg,
                Padding = new Padding(0, 12, 0, 12)
            };

            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = bottomH, BackColor = Bg };

            panelRoot.Controls.Add(panelMid);
            panelRoot.Controls.Add(panelBottom);
            panelRoot.Controls.Add(panelTop);

            var topCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Card,
                Padding = new Padding(20, 18, 20, 18)
            };
            topCard.Paint += (s, e) => DrawCardBorder(e.Graphics, topCard.ClientRectangle, 12);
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
                Text = "博浩2.9X MySQL → OBSAREN",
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
                Font = new Font("Segoe UI", 10.5f),
                Location = new Point(16, 82)
            };
            topCard.Controls.Add(lblHost);

            txtHost = new TextBox
            {
                Text = "127.0.0.1",
                Width = 130,
                Height = 32,
                Location = new Point(lblHost.Right + 10, 78),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(242, 242, 247),
                Font = new Font("Segoe UI", 10.5f)
            };
            txtHost.Paint += (s, e) => DrawTextBoxBorder(e.Graphics, txtHost.ClientRectangle);
            txtHost.Enter += (s, e) => txtHost.BackColor = Color.FromArgb(235, 235, 240);
            txtHost.Leave += (s, e) => txtHost.BackColor = Color.FromArgb(242, 242, 247);
            topCard.Controls.Add(txtHost);

            int startX = txtHost.Right + 12;
            int y = 78;
            int btnW = 68;
            int btnH = 32;

            btnTestConn = MakeSimpleBtn("测试", Gray, startX, y, 68, 32);
            topCard.Controls.Add(btnTestConn);

            int blockStartX = btnTestConn.Right + 20;
            int gap = 6;
            Color importColor = Color.FromArgb(90, 200, 250);

            btnReadCategory = MakeSimpleBtn("读分类", importColor, blockStartX + 0, y, btnW, btnH);
            btnImportCategory = MakeSimpleBtn("导分类", importColor, blockStartX + (btnW + gap) * 1, y, btnW, btnH);

            btnReadProducts = MakeSimpleBtn("读产品", Blue, blockStartX + (btnW + gap) * 2, y, btnW, btnH);
            btnImportProducts = MakeSimpleBtn("导产品", Blue, blockStartX + (btnW + gap) * 3, y, btnW, btnH);

            btnReadStock = MakeSimpleBtn("读库存", Green, blockStartX + (btnW + gap) * 4, y, btnW, btnH);
            btnImportStock = MakeSimpleBtn("导库存", Green, blockStartX + (btnW + gap) * 5, y, btnW, btnH);

            Color clientColor = Color.FromArgb(255, 149, 0);
            btnReadClients = MakeSimpleBtn("读客户", clientColor, blockStartX + (btnW + gap) * 6, y, btnW, btnH);
            btnImportClients = MakeSimpleBtn("导客户", clientColor, blockStartX + (btnW + gap) * 7, y, btnW, btnH);

            Color supplierColor = Color.FromArgb(175, 82, 222);
            btnReadSuppliers = MakeSimpleBtn("读供应商", supplierColor, blockStartX + (btnW + gap) * 8, y, btnW, btnH);
            btnImportSuppliers = MakeSimpleBtn("导供应商", supplierColor, blockStartX + (btnW + gap) * 9, y, btnW, btnH);

            Color valeColor = Color.FromArgb(255, 59, 48);
            btnReadVale = MakeSimpleBtn("读VALE", valeColor, blockStartX + (btnW + gap) * 10, y, btnW, btnH);
            btnImportVale = MakeSimpleBtn("导VALE", valeColor, blockStartX + (btnW + gap) * 11, y, btnW, btnH);
            btnExportExcel = MakeSimpleBtn("导出Excel", Color.FromArgb(44, 44, 46), blockStartX + (btnW + gap) * 12, y, 86, 32);

            topCard.Controls.AddRange(new Control[]
            {
                btnReadCategory, btnImportCategory,
                btnReadProducts, btnImportProducts,
                btnReadStock, btnImportStock,
                btnReadClients, btnImportClients,
                btnReadSuppliers, btnImportSuppliers,
                btnReadVale, btnImportVale,
                btnExportExcel
            });

            var gridCard = new Panel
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
                RowTemplate = { Height = 36 },
                Font = new Font("Segoe UI", 10.5f)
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

            var bottomCard = new Panel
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
                Font = new Font("Segoe UI", 10.5f)
            };
            bottomCard.Controls.Add(lblStats);

            lblHint = new Label
            {
                Text = "提示：先读取预览数据（最多300条），确认无误后再导入。",
                ForeColor = SubTxt,
                Dock = DockStyle.Bottom,
                Height = 22,
                Font = new Font("Segoe UI", 10f),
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

            btnTestConn.Click += (s, e) => TestMySqlConnection();

            btnReadCategory.Click += (s, e) => ReadCategory();
            btnImportCategory.Click += (s, e) => ImportCategory_BulkFast();

            btnReadProducts.Click += (s, e) => ReadProducts();

            btnReadStock.Click += (s, e) => ReadStock();

            btnReadClients.Click += (s, e) => ReadClients();
            btnReadSuppliers.Click += (s, e) => ReadSuppliers();
            btnReadVale.Click += (s, e) => ReadVale();
            btnImportProducts.Click += (s, e) => ImportProducts_BulkFast();
            btnImportClients.Click += (s, e) => ImportClients_BulkFast();
            btnImportSuppliers.Click += (s, e) => ImportSuppliers_BulkFast();
            btnImportStock.Click += (s, e) => ImportStock_BulkFast();
            btnImportVale.Click += (s, e) => ImportVale_BulkFast();
            btnExportExcel.Click += (s, e) => ExportCurrentFullDataToExcel();
        }

        // ======================================================
        private Button MakeSimpleBtn(string text, Color color, int x, int y, int w, int h)
        {
            // Creates a flat, borderless button at an absolute position that is skipped by the Tab
            // key. Its Paint handler fills a rounded shape and redraws the caption on top of the
            // default drawing.
            var btn = new Button
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = w, Height = h,
                Location = new Point(x, y),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderSize = 0 }
            };
            // Runs after the button's own painting. The fill uses radius 8 through RoundedRect,
            // and the caption is measured with the button's font so it can be centred vertically
            // by hand.
            btn.Paint += (s, e) =>
            {
                Button b = (Button)s;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                using (var brush = new SolidBrush(b.BackColor))
                using (var path = RoundedRect(new Rectangle(0, 0, b.Width, b.Height), 8))
                {
                    e.Graphics.FillPath(brush, path);
                }
                var textSize = TextRenderer.MeasureText(b.Text, b.Font);
                // Vertical centring of the text band: for a 32 px button and 19 px high text, y =
                // (32 - 19) / 2 = 6 with integer division.
                var rect = new Rectangle(0, (b.Height - textSize.Height) / 2, b.Width, textSize.Height);
                // Uses TextRenderer for both measuring and drawing, so the measured height matches
                // the drawn text.
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, rect, b.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return btn;
        }


        /// <summary>
        /// Draws a 1 px rounded outline in the Border colour. The Paint events of the top, grid and
        /// bottom cards call it with radius 12.
        /// </summary>
        private void DrawCardBorder(Graphics g, Rectangle rect, int radius)
        {
            // Shrinking the rectangle by one pixel keeps the right and bottom strokes inside the
            // client area. A 200 x 100 area becomes 199 x 99, so the right edge is drawn at x =
            // 199, the last visible column.
            rect.Width -= 1; rect.Height -= 1;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using (Pen pen = new Pen(Border, 1f))
            using (var path = RoundedRect(rect, radius))
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Same outline as DrawCardBorder with a fixed radius of 6, used for the host TextBox.
        /// </summary>
        private void DrawTextBoxBorder(Graphics g, Rectangle rect)
        {
            rect.Width -= 1; rect.Height -= 1;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            using (Pen pen = new Pen(Border, 1f))
            using (var path = RoundedRect(rect, 6))
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path from four quarter arcs, going clockwise from the
        /// top-left corner. Each arc sits in a square of side 2 * radius that is moved from corner
        /// to corner.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Radius 0 would give zero-size arc squares, so a plain rectangle path is returned
            // instead.
            if (radius == 0) { path.AddRectangle(bounds); return path; }
            // For bounds 0,0,100,40 and radius 8, the 16 x 16 square is placed at (0,0), (84,0),
            // (84,24) and then (0,24), with start angles 180, 270, 0 and 90 degrees.
            Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            // GraphicsPath joins each arc to the previous one with a straight edge. CloseFigure
            // adds the last edge, from the bottom-left arc back to the first arc.
            path.CloseFigure();
            return path;
        }

        // ======================================================
        // MySQL 连接（博浩2.9X）
        // ======================================================
        private string GetBohaoConnStr()
        {
            // A null or blank host falls back to the local address, so the connection string
            // always has a Server value.
            string host = (txtHost.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(host)) host = "127.0.0.1";

            // Port, database, user and password come from the constants above. Charset=latin1 sets
            // the character set the driver uses for this session.
            return $"Server={host};Port={BohaoPort};Database={BohaoDbName};Uid={BohaoUser};Pwd={BohaoPwd};Charset=latin1;";
        }

        /// <summary>
        /// Opens a throwaway connection and asks the server for VERSION(). Both the result and any
        /// error message go to lblStats rather than to a dialog, so a failed test leaves the form
        /// usable.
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
                    lblStats.Text = $"MySQL 连接成功 ✅ 版本：{ver} / DB={BohaoDbName}";
                }
            }
            catch (Exception ex)
            {
                lblStats.Text = $"MySQL 连接失败 ❌ {ex.Message}";
            }
        }

        /// <summary>
        /// Runs one query on a fresh MySQL connection and returns all rows as a DataTable. The
        /// connection closes when the using block ends, so each call pays for a new connect. Errors
        /// reach the caller's try/catch.
        /// </summary>
        private DataTable MySqlQuery(string sql)
        {
            using (var conn = new MySqlConnection(GetBohaoConnStr()))
            using (var adapter = new MySqlDataAdapter(sql, conn))
            {
                var dt = new DataTable();
                conn.Open();
                adapter.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Returns the first cell of a query as an int: 0 for no row, for NULL, or for text that
        /// int.TryParse rejects. COUNT(*) arrives as a 64-bit value, so it is converted through its
        /// string form; a count above int.MaxValue would also give 0.
        /// </summary>
        private int MySqlScalarInt(string sql)
        {
            using (var conn = new MySqlConnection(GetBohaoConnStr()))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                var obj = cmd.ExecuteScalar();
                if (obj == null || obj == DBNull.Value) return 0;
                int v;
                return int.TryParse(Convert.ToString(obj), out v) ? v : 0;
            }
        }
        // ======================================================
        // 读取数据（预览 300 条）
        // ======================================================
        private void ReadCategory()
        {
            // Sets the export key before querying, so the export button targets categories even if
            // the preview below fails.
            try
            {
                _currentExportType = "Category";
                // The total comes from a separate COUNT(*), so the status line shows the full size
                // while the grid holds only the LIMIT 300 preview. The query has no ORDER BY, so
                // the server decides which 300 rows appear.
                int total = MySqlScalarInt("SELECT COUNT(*) FROM articuloclase;");

                _dtCategory = MySqlQuery(@"
SELECT ClaseID, NombreES
FROM articuloclase
LIMIT 300;");
                dgv.DataSource = _dtCategory;

                lblStats.Text = $"分类：总数 {total}，预览 {_dtCategory.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        // ======================================================
        // 导入分类（写入 dbo.Articuloclase）
        // ======================================================
        private void ImportCategory_BulkFast()
        {
            // The preview table only gates the import. The rows actually written come from the
            // full query below.
            if (_dtCategory == null) { MessageBox.Show("请先读取分类。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // 全量重读，确保数据最新
                var allCat = MySqlQuery(@"
SELECT ClaseID, NombreES
FROM articuloclase
;");

                var dt = BuildArticuloclaseInsertTable();
                var now = DateTime.Now;
                // Each source row becomes one target row. Orden 0 and Activo and HomeShow true are
                // fixed defaults. One timestamp taken before the loop fills CreateTime and
                // UpdateTime on every row. SafeInt turns a NULL or non-integer ClaseID into 0.
                foreach (DataRow row in allCat.Rows)
                {
                    var r = dt.NewRow();
                    r["ClaseID"] = SafeInt(row["ClaseID"]);
                    r["ClaseName"] = SafeStr(row["NombreES"]);
                    r["Orden"] = 0;
                    r["Activo"] = true;
                    r["CreateTime"] = now;
                    r["UpdateTime"] = now;
                    r["HomeShow"] = true;
                    dt.Rows.Add(r);
                }

                // The progress bar is sized to the row count before the upload; BulkCopyToTemp
                // advances it every 5000 rows.
                StartProgress(dt.Rows.Count, $"分类批量导入中：0/{dt.Rows.Count}");

                // One connection spans the whole upsert, because the temp table created inside it
                // disappears when the session ends.
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertArticuloclase(conn, dt);
                }

                EndProgress($"分类导入完成：{dt.Rows.Count} 条（重复自动更新，自增自动处理）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入分类失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure EndProgress is never reached, so the bar is hidden here. lblStats
                // keeps the last progress text it showed.
                progress.Visible = false;
            }
        }

        /// <summary>
        /// Column names must match both #ImportArticuloclase and dbo.Articuloclase: BulkCopyToTemp
        /// maps columns by name and ValidateDataTableBeforeBulk looks them up by name.
        /// </summary>
        private DataTable BuildArticuloclaseInsertTable()
        {
            var dt = new DataTable();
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
        /// Same export-key, count and preview pattern as ReadCategory, applied to articulo.
        /// </summary>
        private void ReadProducts()
        {
            try
            {
                _currentExportType = "Products";
                int total = MySqlScalarInt("SELECT COUNT(*) FROM articulo;");

                // The tax rate comes from the product's category through ivatipo. The LEFT JOINs
                // keep products that have no category or no rate, and IFNULL shows IVA 0 for them.
                _dtProducts = MySqlQuery(@"
SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
       a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor,
       IFNULL(i.IVA, 0) AS IVA
FROM articulo a
LEFT JOIN articuloclase c ON a.ClaseID = c.ClaseID
LEFT JOIN ivatipo i ON c.IVAID = i.IVAID
LIMIT 300;");
                dgv.DataSource = _dtProducts;

                lblStats.Text = $"产品：总数 {total}，预览 {_dtProducts.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取产品失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same pattern as ReadCategory for the stock table: export key, full count, 300-row
        /// preview.
        /// </summary>
        private void ReadStock()
        {
            try
            {
                _currentExportType = "Stock";
                int total = MySqlScalarInt("SELECT COUNT(*) FROM stock;");

                _dtStock = MySqlQuery(@"SELECT ArticuloID, stock FROM stock LIMIT 300;");
                dgv.DataSource = _dtStock;

                lblStats.Text = $"库存：总数 {total}，预览 {_dtStock.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same pattern for cliente. The columns listed here are the ones ImportClients_BulkFast
        /// later maps into the target.
        /// </summary>
        private void ReadClients()
        {
            try
            {
                _currentExportType = "Clients";
                int total = MySqlScalarInt("SELECT COUNT(*) FROM cliente;");

                _dtClients = MySqlQuery(@"
SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento
FROM cliente
LIMIT 300;");
                dgv.DataSource = _dtClients;

                lblStats.Text = $"客户：总数 {total}，预览 {_dtClients.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取客户失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 读取供应商，NombreCN 按 GBK 转码
        private void ReadSuppliers()
        {
            // Preview of proveedor, using the same column list as the import query, so the grid
            // shows the names the import will build from.
            try
            {
                _currentExportType = "Suppliers";
                int total = MySqlScalarInt("SELECT COUNT(*) FROM proveedor;");

                // CAST AS BINARY drops the column's declared character set, and CONVERT ... USING
                // gbk then reads those raw bytes as GBK text.
                _dtSuppliers = MySqlQuery(@"
SELECT 
    ProveedorID,
    NombreES,
    CONVERT(CAST(NombreCN AS BINARY) USING gbk) AS NombreCN,
    CIF,
    Domicilio,
    CodigoPostal,
    Poblacion,
    Provincia,
    Email,
    Telefono
FROM proveedor
LIMIT 300;");
                dgv.DataSource = _dtSuppliers;

                lblStats.Text = $"供应商：总数 {total}，预览 {_dtSuppliers.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Dates come back as text in the yyyy-MM-dd and yyyy-MM-dd HH:mm:ss formats.
        /// ImportVale_BulkFast parses them back with DateTime.TryParse and uses a fallback when a
        /// value does not parse.
        /// </summary>
        private void ReadVale()
        {
            try
            {
                _currentExportType = "Vale";
                int total = MySqlScalarInt("SELECT COUNT(*) FROM vale;");

                // ⚠️ Fecha/TiempoCreado/TiempoUsado 在 MySql.Data 中会因 '0000-00-00' 解析异常，这里改为字符串输出
                _dtVale = MySqlQuery(@"
SELECT ValeNo, Importe,
       DATE_FORMAT(Fecha, ""%Y-%m-%d"") AS Fecha,
       Localizador,
       DATE_FORMAT(TiempoCreado, ""%Y-%m-%d %H:%i:%s"") AS TiempoCreado,
       Usado,
       DATE_FORMAT(TiempoUsado, ""%Y-%m-%d %H:%i:%s"") AS TiempoUsado,
       Observacion
FROM vale
LIMIT 300;");
                dgv.DataSource = _dtVale;

                lblStats.Text = $"VALE：总数 {total}，预览 {_dtVale.Rows.Count} 条。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取VALE失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Shows the bar and resets it. Maximum is at least 1, so an import of 0 rows still gets a
        /// valid range. DoEvents lets the label and bar repaint; the import runs on the UI thread
        /// and would otherwise block painting until it finishes.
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
        /// Clamps current to 0..total and then to the bar's Maximum, so an out-of-range count
        /// cannot throw. Example: with 12000 rows and NotifyAfter 5000, the bar moves at 5000 and
        /// 10000, then EndProgress hides it.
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
        /// Sets the final status and hides the bar. It does not reset Value; StartProgress does
        /// that on the next run.
        /// </summary>
        private void EndProgress(string text)
        {
            lblStats.Text = text;
            progress.Visible = false;
        }

        // ======================================================
        // 导入产品（博浩2.9X）
        // 目标：字段必须 100% 适配 OBSAREN
        // ======================================================
        private void ImportProducts_BulkFast()
        {
            // Stops with a hint unless ReadProducts has filled _dtProducts.
            if (_dtProducts == null) { MessageBox.Show("请先读取产品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // The full query adds ProveedorID, which the preview leaves out, because it feeds
                // SupplierID.
                var allProducts = MySqlQuery(@"
SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
       a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor, a.ProveedorID,
       IFNULL(i.IVA, 0) AS IVA
FROM articulo a
LEFT JOIN articuloclase c ON a.ClaseID = c.ClaseID
LEFT JOIN ivatipo i ON c.IVAID = i.IVAID;");

                var dt = BuildArticuloInsertTable();
                var now = DateTime.Now;

                foreach (DataRow r in allProducts.Rows)
                {
                    var row = dt.NewRow();

                    // BarCode 按选择保存 2.9x ArticuloID
                    row["BarCode"] = SafeStr(r["ArticuloID"]);

                    // UserCode 保存 2.9x CodigoBarra
                    row["UserCode"] = SafeStr(r["CodigoBarra"]);

                    row["ProductName"] = SafeStr(r["NombreES"]);
                    // A ClaseID of 0 or below, including NULL, which SafeInt maps to 0, falls back
                    // to the lowest CategoryID in the target Category table, or to 1 if that
                    // cannot be read. GetDefaultCategoryId opens a new connection for each such
                    // row.
                    row["CategoryID"] = SafeInt(r["ClaseID"]) > 0 ? SafeInt(r["ClaseID"]) : GetDefaultCategoryId(1);
                    // Carries the source ProveedorID unchanged, matching the IDs the supplier
                    // import keeps; NULL becomes 0.
                    row["SupplierID"] = SafeInt(r["ProveedorID"]);

                    // Prices and IVA pass through SafeDec, so NULL or unparsable values become 0.
                    // Discount is fixed at 0.
                    row["PricePurchase"] = SafeDec(r["PrecioCoste"]);
                    row["UnitPrice"] = SafeDec(r["PrecioDetalle"]);
                    row["UnitPrice2"] = SafeDec(r["PrecioSocio"]);
                    row["UnitPrice3"] = SafeDec(r["PrecioMayor"]);
                    row["Discount"] = 0m;
                    row["Tax"] = SafeDec(r["IVA"]);

                    // Flags are fixed defaults, not source data. The upsert writes them on both
                    // update and insert, so re-importing resets them on existing products.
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
                    // Upsert keyed on BarCode, which holds the source ArticuloID.
                    // ImportStock_BulkFast later looks products up by this value.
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
        /// Column names match #ImportArticulo and dbo.Articulo, so the name-based bulk mapping and
        /// the schema check line up.
        /// </summary>
        private DataTable BuildArticuloInsertTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("BarCode", typeof(string));     // ✅ 条码唯一判断（用于更新/新增）
            dt.Columns.Add("UserCode", typeof(string));    // ✅ 用户自定义编号
            dt.Columns.Add("ProductName", typeof(string));
            dt.Columns.Add("CategoryID", typeof(int));
            dt.Columns.Add("SupplierID", typeof(int));
            dt.Columns.Add("PricePurchase", typeof(decimal));
            dt.Columns.Add("UnitPrice", typeof(decimal));
            dt.Columns.Add("UnitPrice2", typeof(decimal));
            dt.Columns.Add("UnitPrice3", typeof(decimal));
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("Tax", typeof(decimal));
            dt.Columns.Add("Discontinued", typeof(bool));
            dt.Columns.Add("HomeShow", typeof(bool));
            dt.Columns.Add("NoDiscount", typeof(bool));
            dt.Columns.Add("IsWeightProduct", typeof(bool));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        private void ImportClients_BulkFast()
        {
            if (_dtClients == null) { MessageBox.Show("请先读取客户。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // Full-table version of the ReadClients query, with the same columns.
                var all = MySqlQuery(@"
SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento
FROM cliente;");

                var dt = BuildClientsInsertTable();
                var now = DateTime.Now;

                foreach (DataRow r in all.Rows)
                {
                    var row = dt.NewRow();

                    // String fields go through SafeStr, so NULLs become empty strings; the
                    // upsert's blank checks treat those empty strings like missing keys.
                    row["NombreES"] = SafeStr(r["NombreES"]);
                    row["CIF"] = SafeStr(r["CIF"]);
                    row["Domicilio"] = SafeStr(r["Domicilio"]);
                    row["CodigoPostal"] = SafeStr(r["CodigoPostal"]);
                    row["Poblacion"] = SafeStr(r["Poblacion"]);
                    row["Provincia"] = SafeStr(r["Provincia"]);
                    // Country is not read from the source: every client gets the fixed value
                    // 'España'.
                    row["Pais"] = "España";
                    row["Telefono"] = SafeStr(r["Telefono"]);
                    row["Email"] = SafeStr(r["Email"]);

                    // A NULL or unparsable discount becomes 0.
                    row["Descuento"] = SafeDec(r["Descuento"]);

                    // Invoice and pricing flags, Verifatuverificado and IsActive are fixed
                    // defaults and overwrite existing clients when they match.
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
                    // Matches on CIF first, then on phone; BulkUpsertClientsByCifPhone describes
                    // how empty keys are handled.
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

        private DataTable BuildClientsInsertTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("NombreES", typeof(string));
            dt.Columns.Add("CIF", typeof(string));
            dt.Columns.Add("Domicilio", typeof(string));
            dt.Columns.Add("CodigoPostal", typeof(string));
            dt.Columns.Add("Poblacion", typeof(string));
            dt.Columns.Add("Provincia", typeof(string));
            dt.Columns.Add("Pais", typeof(string));
            dt.Columns.Add("Telefono", typeof(string));
            dt.Columns.Add("Email", typeof(string));
            dt.Columns.Add("Descuento", typeof(decimal));
            dt.Columns.Add("facturaconiva", typeof(bool));
            dt.Columns.Add("facturaconReq", typeof(bool));
            dt.Columns.Add("precioconiva", typeof(bool));
            dt.Columns.Add("Verifatuverificado", typeof(bool));
            dt.Columns.Add("IsActive", typeof(bool));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        private void ImportSuppliers_BulkFast()
        {
            // Stops with a hint unless ReadSuppliers has filled _dtSuppliers.
            if (_dtSuppliers == null) { MessageBox.Show("请先读取供应商。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // 使用全量查询，NombreCN 按 GBK 转码
                var allSuppliers = MySqlQuery(@"
SELECT 
    ProveedorID,
    NombreES,
    CONVERT(CAST(NombreCN AS BINARY) USING gbk) AS NombreCN,
    CIF,
    Domicilio,
    CodigoPostal,
    Poblacion,
    Provincia,
    Email,
    Telefono
FROM proveedor;");

                var dt = BuildSuppliersInsertTableWithId();
                var now = DateTime.Now;

                foreach (DataRow r in allSuppliers.Rows)
                {
                    // Keeps the source ProveedorID, so products imported with the same ProveedorID
                    // point at this supplier.
                    int srcId = SafeInt(r["ProveedorID"]);

                    string es = SafeStr(r["NombreES"]);
                    string cn = SafeStr(r["NombreCN"]);
                    // The Chinese name is appended only when present. NombreES 'Sol' with NombreCN
                    // '太阳' gives 'Sol (太阳)'; an empty NombreCN leaves 'Sol'.
                    string supplierName = string.IsNullOrEmpty(cn) ? es : es + " (" + cn + ")";

                    // 地址
                    string addr = (
                        SafeStr(r["Domicilio"]) + " " +
                        SafeStr(r["CodigoPostal"]) + " " +
                        SafeStr(r["Poblacion"]) + " " +
                        SafeStr(r["Provincia"])
                    ).Trim();

                    // The address joins the four parts with single spaces and trims only the ends,
                    // so empty middle parts leave double spaces: 'Calle 1', '', 'Madrid', '' gives
                    // 'Calle 1  Madrid'.
                    var row = dt.NewRow();
                    row["SupplierID"] = srcId;                       // ✅ 保留源库 ProveedorID
                    row["SupplierName"] = supplierName;
                    // The source has no contact name, so the target column receives NULL.
                    row["ContactName"] = DBNull.Value;
                    row["Phone"] = SafeStr(r["Telefono"]);
                    row["Email"] = SafeStr(r["Email"]);
                    row["Address"] = addr;
                    // CIF has no target column of its own, so it is kept in Note as 'CIF: ' plus
                    // the value. An empty CIF gives an empty Note.
                    row["Note"] = string.IsNullOrWhiteSpace(SafeStr(r["CIF"])) ? "" : "CIF: " + SafeStr(r["CIF"]);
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

                EndProgress($"供应商导入完成：{dt.Rows.Count} 条（重复ID自动更新，自增自动处理）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入供应商失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        private DataTable BuildSuppliersInsertTableWithId()
        {
            var dt = new DataTable();
            dt.Columns.Add("SupplierID", typeof(int));      // ✅ 源库 ProveedorID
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

        private void ImportStock_BulkFast()
        {
            // Stops with a hint unless ReadStock has filled _dtStock.
            if (_dtStock == null) { MessageBox.Show("请先读取库存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                var allStock = MySqlQuery(@"SELECT ArticuloID, stock FROM stock;");

                // The product lookup and the upsert share one connection. The reader's using block
                // must close before BulkUpsertInventario runs further commands on it.
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // Maps target BarCode to ProductID. The product import stores the source
                    // ArticuloID in BarCode, so a stock row with ArticuloID 1024 finds the product
                    // whose BarCode is '1024'. Keys are trimmed and compared case-insensitively;
                    // empty barcodes are skipped, and for a repeated barcode the first ProductID
                    // read is kept.
                    var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new SqlCommand("SELECT ProductID, ISNULL(BarCode,'') FROM Articulo;", conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            int productId = Convert.ToInt32(rd.GetValue(0));
                            string barCode = Convert.ToString(rd.GetValue(1)).Trim();
                            if (!string.IsNullOrEmpty(barCode) && !map.ContainsKey(barCode))
                                map.Add(barCode, productId);
                        }
                    }

                    var dt = BuildInventarioInsertTable();
                    int skipNoProduct = 0;
                    var now = DateTime.Now;

                    foreach (DataRow r in allStock.Rows)
                    {
                        string articuloId = SafeStr(r["ArticuloID"]);
                        decimal stockVal = SafeDec(r["stock"]);

                        int targetProductId;
                        // Stock for an article with no matching product is counted in
                        // skipNoProduct and skipped. Before any product import, every row with no
                        // matching barcode is skipped this way.
                        if (!map.TryGetValue(articuloId, out targetProductId))
                        {
                            skipNoProduct++;
                            continue;
                        }

                        var row = dt.NewRow();
                        row["ProductID"] = targetProductId;
                        // Stock values pass through SafeDec, so NULL becomes 0.
                        row["UnitsInStock"] = stockVal;
                        row["UpdateTime"] = now;
                        dt.Rows.Add(row);
                    }

                    // The progress total is the number of matched rows, not the number of source
                    // rows.
                    StartProgress(dt.Rows.Count, $"库存批量导入中：0/{dt.Rows.Count}（无产品跳过:{skipNoProduct}）");

                    BulkUpsertInventario(conn, dt);

                    EndProgress($"库存导入完成：{dt.Rows.Count} 条（重复ProductID自动更新，跳过无产品:{skipNoProduct}）");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入库存失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        /// <summary>
        /// ProductID holds the target ID found through the barcode map, not the source ArticuloID.
        /// </summary>
        private DataTable BuildInventarioInsertTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("ProductID", typeof(int));        // ✅ 已转换为目标库ID
            dt.Columns.Add("UnitsInStock", typeof(decimal));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        // ⚠️ OBSAREN Vale 表没有 Usado 列，转换为 IsUsed + UsedTime + Remark + Razon
        private DataTable BuildValeInsertTable()
        {
            // Column names must exist in dbo.Vale: BulkUpsertValeByCode builds its temp table by
            // copying exactly these columns from that table.
            var dt = new DataTable();
            dt.Columns.Add("Amount", typeof(decimal));
            dt.Columns.Add("ValeCode", typeof(string));
            dt.Columns.Add("CreateTime", typeof(DateTime));
            dt.Columns.Add("IsUsed", typeof(bool));
            dt.Columns.Add("UsedTime", typeof(DateTime));
            dt.Columns.Add("Razon", typeof(string));
            dt.Columns.Add("Remark", typeof(string));
            dt.Columns.Add("UserName", typeof(string));
            return dt;
        }

        private void ImportVale_BulkFast()
        {
            // Stops with a hint unless ReadVale has filled _dtVale.
            if (_dtVale == null) { MessageBox.Show("请先读取VALE。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            try
            {
                // ⚠️ 日期字段以字符串读取，避免 MySql "0000-00-00" 解析异常
                var allVale = MySqlQuery(@"
SELECT ValeNo, Importe,
       DATE_FORMAT(Fecha, ""%Y-%m-%d"") AS Fecha,
       Localizador,
       DATE_FORMAT(TiempoCreado, ""%Y-%m-%d %H:%i:%s"") AS TiempoCreado,
       Usado,
       DATE_FORMAT(TiempoUsado, ""%Y-%m-%d %H:%i:%s"") AS TiempoUsado,
       Observacion
FROM vale;");

                var dt = BuildValeInsertTable();

                foreach (DataRow r in allVale.Rows)
                {
                    var row = dt.NewRow();

                    // Importe and ValeNo go through SafeDec and SafeStr, so NULL gives 0 and an
                    // empty code. Rows with an empty code are dropped later by the upsert SQL.
                    row["Amount"] = SafeDec(r["Importe"]);
                    row["ValeCode"] = SafeStr(r["ValeNo"]);

                    // CreateTime falls back in steps: TiempoCreado if it parses, else Fecha, else
                    // the moment of import. A row whose two date fields are both empty or
                    // unparsable gets the current time.
                    DateTime createTime;
                    if (DateTime.TryParse(Convert.ToString(r["TiempoCreado"]), out createTime))
                        row["CreateTime"] = createTime;
                    else
                    {
                        DateTime fecha;
                        row["CreateTime"] = DateTime.TryParse(Convert.ToString(r["Fecha"]), out fecha) ? fecha : DateTime.Now;
                    }

                    // The Usado column is mapped to a bool by BhValeIsUsed, which accepts the
                    // source's several integer and text forms.
                    bool isUsed = BhValeIsUsed(r["Usado"]);
                    row["IsUsed"] = isUsed;

                    // UsedTime is NULL unless TiempoUsado parses as a date, whatever IsUsed says.
                    DateTime usedTime;
                    if (DateTime.TryParse(Convert.ToString(r["TiempoUsado"]), out usedTime))
                        row["UsedTime"] = usedTime;
                    else
                        row["UsedTime"] = DBNull.Value;

                    // Razon and UserName have no source data and are written as empty strings.
                    row["Razon"] = "";

                    string loc = SafeStr(r["Localizador"]);
                    string obs = SafeStr(r["Observacion"]);
                    // Localizador and Observacion are joined with no separator: 'L7' and 'ok' give
                    // 'L7ok'. Either may be empty.
                    row["Remark"] = (loc + obs).Trim();

                    row["UserName"] = "";

                    dt.Rows.Add(row);
                }

                StartProgress(dt.Rows.Count, $"VALE批量导入中：0/{dt.Rows.Count}");

                // 按 ValeCode 更新已有记录，不存在则新增
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    BulkUpsertValeByCode(conn, dt);
                }

                EndProgress($"VALE导入完成：{dt.Rows.Count} 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入VALE失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                progress.Visible = false;
            }
        }

        private decimal GetDefaultTaxRate()
        {
            // 优先取真正的默认税率；如果没有可用默认税率，返回 0（不中断导入）
            string[] sqlList = new string[]
            {
                "SELECT TOP 1 CAST(iva AS decimal(10,2)) FROM iva WHERE IsDefault=1;"
            };

            // Tries each query in sqlList in order and returns the first result that parses as a
            // decimal. A query that throws or returns NULL moves on to the next one.
            foreach (var sql in sqlList)
            {
                try
                {
                    using (var conn = new SqlConnection(_connStr))
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        conn.Open();
                        var obj = cmd.ExecuteScalar();
                        if (obj == null || obj == DBNull.Value) continue;
                        decimal v;
                        if (decimal.TryParse(Convert.ToString(obj), out v)) return v;
                    }
                }
                catch { }
            }

            return 0m;
        }

        /// <summary>
        /// Returns the smallest CategoryID in the target Category table, or the given fallback when
        /// the table is empty or the query fails.
        /// </summary>
        private int GetDefaultCategoryId(int fallback)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand("SELECT TOP 1 CategoryID FROM Category ORDER BY CategoryID ASC;", conn))
                {
                    conn.Open();
                    object obj = cmd.ExecuteScalar();
                    if (obj == null || obj == DBNull.Value) return fallback;
                    return Convert.ToInt32(obj);
                }
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Export re-runs the full query for the last set that was read, not the preview, and
        /// writes it only after the user picks a file.
        /// </summary>
        private void ExportCurrentFullDataToExcel()
        {
            try
            {
                string title;
                string sql = GetFullExportSql(out title);
                // Empty SQL means no read has set _currentExportType yet.
                if (string.IsNullOrWhiteSpace(sql))
                {
                    MessageBox.Show("请先点击左侧读取按钮，选择要导出的数据类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Title = "导出Excel";
                    sfd.Filter = "Excel 文件 (*.xls)|*.xls";
                    // The default file name is the set title plus a local yyyyMMdd_HHmmss
                    // timestamp.
                    sfd.FileName = title + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";

                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    lblStats.Text = "正在导出Excel，请稍候...";
                    // DoEvents lets the status text paint before the full query blocks the UI
                    // thread.
                    Application.DoEvents();

                    // The query runs only after the dialog returns OK, so cancelling costs no
                    // database work.
                    DataTable dt = MySqlQuery(sql);
                    WriteDataTableToExcelHtml(dt, sfd.FileName, title);

                    lblStats.Text = $"导出完成：{dt.Rows.Count} 条 → {sfd.FileName}";
                    MessageBox.Show("导出完成：\r\n" + sfd.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出Excel失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps the export key to a title and a full SELECT. These queries repeat the Read methods'
        /// SQL without LIMIT, so a change to a read query needs the same change here to keep
        /// exports matching the grid. An unknown or empty key returns an empty string with the
        /// title 'Export'.
        /// </summary>
        private string GetFullExportSql(out string title)
        {
            title = "Export";

            switch ((_currentExportType ?? string.Empty).Trim())
            {
                case "Category":
                    title = "分类";
                    return @"SELECT ClaseID, NombreES FROM articuloclase;";

                // The product export has no ProveedorID, matching the preview rather than the
                // import query.
                case "Products":
                    title = "产品";
                    return @"SELECT a.ArticuloID, a.CodigoBarra, a.NombreES, a.ClaseID,
a.PrecioCoste, a.PrecioDetalle, a.PrecioSocio, a.PrecioMayor, IFNULL(i.IVA, 0) AS IVA
FROM articulo a LEFT JOIN articuloclase c ON a.ClaseID = c.ClaseID LEFT JOIN ivatipo i ON c.IVAID = i.IVAID;";

                case "Stock":
                    title = "库存";
                    return @"SELECT ArticuloID, stock FROM stock;";

                case "Clients":
                    title = "客户";
                    return @"SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono, Descuento FROM cliente;";

                case "Suppliers":
                    title = "供应商";
                    return @"SELECT ProveedorID, NombreES, CONVERT(CAST(NombreCN AS BINARY) USING gbk) AS NombreCN, CIF,
Domicilio, CodigoPostal, Poblacion, Provincia, Email, Telefono FROM proveedor;";

                case "Vale":
                    title = "VALE";
                    return @"SELECT ValeNo, Importe, DATE_FORMAT(Fecha, ""%Y-%m-%d"") AS Fecha, Localizador,
DATE_FORMAT(TiempoCreado, ""%Y-%m-%d %H:%i:%s"") AS TiempoCreado, Usado,
DATE_FORMAT(TiempoUsado, ""%Y-%m-%d %H:%i:%s"") AS TiempoUsado, Observacion FROM vale;";

                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Streams the DataTable into a temp table on the already open connection. Columns are
        /// mapped by name, so every DataTable column must exist in the temp table. The temp table
        /// must be created on this same connection first, because # tables are visible only to
        /// their own session.
        /// </summary>
        private void BulkCopyToTemp(SqlConnection conn, DataTable dt, string tempTableName, string progressText)
        {
            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, null))
            {
                bulk.DestinationTableName = tempTableName;
                // BatchSize and NotifyAfter are both 5000, so progress moves once per batch.
                // BulkCopyTimeout 0 removes the time limit.
                bulk.BatchSize = 5000;
                bulk.BulkCopyTimeout = 0;
                bulk.NotifyAfter = 5000;
                bulk.SqlRowsCopied += (s, e) =>
                {
                    // RowsCopied is a long; the int cast holds because a DataTable's row count is
                    // an int.
                    int copied = (int)e.RowsCopied;
                    SetProgress(copied, dt.Rows.Count, $"{progressText}：{copied}/{dt.Rows.Count}");
                };

                foreach (DataColumn col in dt.Columns)
                    bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);

                bulk.WriteToServer(dt);
            }
        }

        /// <summary>
        /// Turns IDENTITY_INSERT off after a failed upsert batch. The IF checks for an identity
        /// column first, because SET IDENTITY_INSERT fails on a table without one. Any error here
        /// is swallowed, so the caller rethrows the original exception.
        /// </summary>
        private void SafeIdentityOff(SqlConnection conn, string tableName)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "IF OBJECTPROPERTY(OBJECT_ID('" + tableName + "'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT " + tableName + " OFF;",
                    conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        // 写入 dbo.Articuloclase，ClaseID 保留源ID，重复自动更新
        private void BulkUpsertArticuloclase(SqlConnection conn, DataTable dt)
        {
            // An empty table has nothing to write; the caller still reports 0 rows.
            if (dt == null || dt.Rows.Count == 0) return;

            // Checks and trims the rows against dbo.Articuloclase before they reach the temp
            // table. A bad value throws with table, row and column details, which
            // ImportCategory_BulkFast shows in its error dialog.
            ValidateDataTableBeforeBulk(conn, dt, "dbo.Articuloclase");

            // 1) 创建临时表
            using (var cmd = new SqlCommand(@"
CREATE TABLE #ImportArticuloclase
(
    ClaseID int NOT NULL,
    ClaseName nvarchar(100) NULL,
    Orden int NULL,
    Activo bit NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL,
    HomeShow bit NULL
);", conn)) { cmd.ExecuteNonQuery(); }

            // 2) BulkCopy 写入临时表
            BulkCopyToTemp(conn, dt, "#ImportArticuloclase", "分类批量导入中");

            // 3) UPDATE 已存在的记录，INSERT 新记录（跳过已存在）
            const string sql = @"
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

            // The batch first updates existing ClaseIDs, then inserts the rest with explicit IDs.
            // SQL Server accepts explicit identity values only while IDENTITY_INSERT is ON, so the
            // batch switches it on just for the INSERT. ROW_NUMBER keeps one row per ClaseID; it
            // orders by the partition key itself, so the ORDER BY does not choose a particular row
            // among duplicates.
            try
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // CommandTimeout 0 lets large imports run without a time limit.
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // If the batch fails after SET IDENTITY_INSERT ON, the setting would stay on for
                // this session. SafeIdentityOff clears it before the exception goes back to
                // ImportCategory_BulkFast.
                SafeIdentityOff(conn, "dbo.Articuloclase");
                throw;
            }
        }
        /// <summary>
        /// Upserts products by BarCode without identity handling: existing rows are updated, and
        /// for new rows the target assigns the product IDs.
        /// </summary>
        private void BulkUpsertArticuloByBarCode(SqlConnection conn, DataTable dt)
        {
            // An empty table returns before any temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Articulo");

            // Temp column sizes are fixed here. Rows were already trimmed to dbo.Articulo's
            // lengths, not to these.
            using (var cmd = new SqlCommand(@"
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
);", conn))
            { cmd.ExecuteNonQuery(); }

            // Progress text here overrides the initial text from StartProgress once the first 5000
            // rows are copied.
            BulkCopyToTemp(conn, dt, "#ImportArticulo", "产品批量导入中");

            // Rows whose BarCode is NULL, empty or only spaces are dropped in both statements, so
            // they are neither updated nor inserted. COLLATE DATABASE_DEFAULT on both sides avoids
            // a collation conflict, because temp tables use tempdb's default collation, which can
            // differ from the target database's. The UPDATE leaves CreateTime alone, and running
            // it before the INSERT means newly inserted rows are not updated again.
            using (var cmd = new SqlCommand(@"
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
  AND NOT EXISTS (SELECT 1 FROM dbo.Articulo A WHERE ISNULL(A.BarCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.BarCode,'') COLLATE DATABASE_DEFAULT);", conn))
            { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
        }

        // 客户：UPSERT
        // 按 CIF 或 Telefono 判断；CIF 为空时才允许按 Telefono 判断；都为空则不会误覆盖
        private void BulkUpsertClientsByCifPhone(SqlConnection conn, DataTable dt)
        {
            // Duplicates within the import collapse on a key that falls back from trimmed CIF to
            // Telefono to NombreES. Rows with all three blank share a NULL key and form one
            // partition, so only one of them survives. A row matches an existing client by CIF
            // when its CIF is non-blank, otherwise by Telefono; a row with neither never matches,
            // so it is inserted on every run.
            if (dt == null || dt.Rows.Count == 0) return;

            // Validation uses the dbo.Clients schema, so over-long names or addresses are cut to
            // the target lengths before the bulk copy.
            ValidateDataTableBeforeBulk(conn, dt, "dbo.Clients");

            using (var cmd = new SqlCommand(@"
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
);", conn))
            { cmd.ExecuteNonQuery(); }

            BulkCopyToTemp(conn, dt, "#ImportClients", "客户批量导入中");

            // Example: two source rows with CIF 'B123' collapse to one, with ORDER BY NombreES
            // keeping the alphabetically first name. That row updates the target client whose CIF
            // is 'B123', or is inserted if none has it. A row with an empty CIF and Telefono
            // '600000000' is matched on phone instead.
            using (var cmd = new SqlCommand(@"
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
  );", conn))
            { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
        }
        // 供应商：重复ID自动更新 + 自增表 IDENTITY_INSERT
        private void BulkUpsertSuppliers(SqlConnection conn, DataTable dt)
        {
            // An empty table returns before any temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            // Validation uses dbo.Suppliers, so SupplierName, Address and Note are cut to that
            // table's lengths.
            ValidateDataTableBeforeBulk(conn, dt, "dbo.Suppliers");

            using (var cmd = new SqlCommand(@"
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
            { cmd.ExecuteNonQuery(); }

            BulkCopyToTemp(conn, dt, "#ImportSuppliers", "供应商批量导入中");

            // Same update-then-insert pattern as the category upsert, keyed on SupplierID.
            // IDENTITY_INSERT is switched on only around the INSERT, so new suppliers keep their
            // source IDs. A NULL ProveedorID becomes SupplierID 0 and is handled like any other
            // ID.
            const string sql = @"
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
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // No time limit for the combined update and insert batch.
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Clears IDENTITY_INSERT if the batch failed while it was on, then rethrows to
                // ImportSuppliers_BulkFast.
                SafeIdentityOff(conn, "dbo.Suppliers");
                throw;
            }
        }

        // 库存：UPSERT
        private void BulkUpsertInventario(SqlConnection conn, DataTable dt)
        {
            // An empty table, for example when no stock row matched a product, returns before any
            // temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Inventario");

            using (var cmd = new SqlCommand(@"
CREATE TABLE #ImportInventario
(
    ProductID int NOT NULL,
    UnitsInStock decimal(18,2) NULL,
    UpdateTime datetime NULL
);", conn))
            { cmd.ExecuteNonQuery(); }

            BulkCopyToTemp(conn, dt, "#ImportInventario", "库存批量导入中");

            // Rows are grouped by ProductID first: two stock rows that map to ProductID 57 with 3
            // and 2 units become one row with 5. NULL units count as 0, and the latest UpdateTime
            // wins. Existing Inventario rows have their quantity replaced, not added to.
            using (var cmd = new SqlCommand(@"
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
            { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
        }

        // Vale：UPSERT（按 ValeCode），#ImportVale 按 DataTable 列从 Vale 表复制结构
        private void BulkUpsertValeByCode(SqlConnection conn, DataTable dt)
        {
            // An empty table returns before the temp table is created.
            if (dt == null || dt.Rows.Count == 0) return;

            ValidateDataTableBeforeBulk(conn, dt, "dbo.Vale");

            // Builds a bracketed column list from the DataTable, for example [Amount], [ValeCode],
            // ... The temp table copies these columns' types and lengths from dbo.Vale, so every
            // DataTable column must exist there or the SELECT INTO fails.
            string cols = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));
            // TOP 0 copies the structure without any rows.
            using (var cmd = new SqlCommand("SELECT TOP 0 " + cols + " INTO #ImportVale FROM dbo.Vale;", conn))
            { cmd.ExecuteNonQuery(); }

            BulkCopyToTemp(conn, dt, "#ImportVale", "VALE批量导入中");

            // Same pattern as the product upsert, keyed on ValeCode: blank codes are dropped,
            // duplicates collapse to one row, matches are updated and the rest inserted. Unlike
            // the other upserts, the update also overwrites CreateTime.
            using (var cmd = new SqlCommand(@"
;WITH S AS
(
    SELECT *, ROW_NUMBER() OVER(PARTITION BY ValeCode ORDER BY ValeCode) AS rn
    FROM #ImportVale
    WHERE NULLIF(LTRIM(RTRIM(ISNULL(ValeCode,''))), '') IS NOT NULL
)
UPDATE T SET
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
    Amount, ValeCode, CreateTime, IsUsed, UsedTime, Remark, Razon, UserName
)
SELECT
    S.Amount, S.ValeCode, S.CreateTime, S.IsUsed, S.UsedTime, S.Remark, S.Razon, S.UserName
FROM S
WHERE S.rn = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.Vale T WHERE ISNULL(T.ValeCode,'') COLLATE DATABASE_DEFAULT = ISNULL(S.ValeCode,'') COLLATE DATABASE_DEFAULT);", conn))
            { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Writes an HTML table with Office namespaces and an ExcelWorkbook block, which names the
        /// worksheet after sheetName. The td style mso-number-format '\@' asks Excel to treat each
        /// cell as text, so codes with leading zeros stay as written. All headers and cells pass
        /// through HtmlEncode, and NULL cells become empty.
        /// </summary>
        private void WriteDataTableToExcelHtml(DataTable dt, string fileName, string sheetName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns=\"http://www.w3.org/TR/REC-html40\">");
            sb.AppendLine("<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            sb.AppendLine("<!--[if gte mso 9]><xml><x:ExcelWorkbook><x:ExcelWorksheets><x:ExcelWorksheet><x:Name>" + HtmlEncode(sheetName) + "</x:Name><x:WorksheetOptions><x:DisplayGridlines/></x:WorksheetOptions></x:ExcelWorksheet></x:ExcelWorksheets></x:ExcelWorkbook></xml><![endif]-->");
            sb.AppendLine("<style>td{mso-number-format:'\\@';} th{font-weight:bold;background:#f2f2f7;}</style></head><body>");
            sb.AppendLine("<table border='1'>");
            sb.AppendLine("<tr>");
            foreach (DataColumn col in dt.Columns) sb.Append("<th>").Append(HtmlEncode(col.ColumnName)).AppendLine("</th>");
            sb.AppendLine("</tr>");

            foreach (DataRow row in dt.Rows)
            {
                sb.AppendLine("<tr>");
                foreach (DataColumn col in dt.Columns)
                {
                    object val = row[col];
                    // Convert.ToString uses the current culture, so numbers and dates appear in
                    // the machine's local format.
                    string text = val == null || val == DBNull.Value ? string.Empty : Convert.ToString(val);
                    sb.Append("<td>").Append(HtmlEncode(text)).AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table></body></html>");
            // Encoding.UTF8 writes a byte-order mark before the text; together with the meta
            // charset it marks the file as UTF-8.
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        private string HtmlEncode(string text)
        {
            if (text == null) return string.Empty;
            // & is replaced first so the entities added by the later replacements are not escaped
            // again; for example, "a<b & c" becomes "a&lt;b &amp; c".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Runs before each bulk copy. It reads the real destination table's schema, trims
        /// over-long strings in place, then checks each value against its destination column and
        /// throws on the first problem. Columns the destination lacks, and tables whose schema
        /// comes back empty, are skipped rather than rejected.
        /// </summary>
        private void ValidateDataTableBeforeBulk(SqlConnection conn, DataTable data, string destinationTableName)
        {
            if (conn == null || data == null || data.Rows.Count == 0 || string.IsNullOrWhiteSpace(destinationTableName))
                return;

            DataTable schema = GetDestinationSchema(conn, destinationTableName);
            if (schema == null || schema.Columns.Count == 0) return;

            AutoTrimStringColumnsByDestinationSchema(data, schema);

            // Case-insensitive lookup, so a DataTable column 'barcode' would still find a
            // destination column 'BarCode'.
            Dictionary<string, DataColumn> destMap = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn dc in schema.Columns)
            {
                if (!destMap.ContainsKey(dc.ColumnName)) destMap.Add(dc.ColumnName, dc);
            }

            for (int rowIndex = 0; rowIndex < data.Rows.Count; rowIndex++)
            {
                DataRow row = data.Rows[rowIndex];
                foreach (DataColumn sourceCol in data.Columns)
                {
                    DataColumn destCol;
                    if (!destMap.TryGetValue(sourceCol.ColumnName, out destCol)) continue;
                    object value = row[sourceCol];
                    // rowIndex + 1 gives a 1-based row number that counts rows of the mapped
                    // DataTable, not of the MySQL source; skipped stock rows shift it.
                    ValidateSingleValueForDestination(destinationTableName, rowIndex + 1, sourceCol.ColumnName, destCol, value);
                }
            }
        }

        /// <summary>
        /// SELECT TOP 0 returns no rows, but FillSchema still reads each column's type, nullability
        /// and MaxLength from the destination.
        /// </summary>
        private DataTable GetDestinationSchema(SqlConnection conn, string destinationTableName)
        {
            using (var adapter = new SqlDataAdapter("SELECT TOP 0 * FROM " + destinationTableName + ";", conn))
            {
                DataTable table = new DataTable();
                adapter.FillSchema(table, SchemaType.Source);
                return table;
            }
        }

        /// <summary>
        /// Cuts strings to the destination column's MaxLength in place: a 120-character ClaseName
        /// bound for a 100-character column keeps its first 100 characters. Non-string columns, and
        /// columns without a positive MaxLength, are left alone.
        /// </summary>
        private void AutoTrimStringColumnsByDestinationSchema(DataTable data, DataTable schema)
        {
            Dictionary<string, DataColumn> destMap = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn dc in schema.Columns)
            {
                if (!destMap.ContainsKey(dc.ColumnName)) destMap.Add(dc.ColumnName, dc);
            }

            foreach (DataColumn sourceCol in data.Columns)
            {
                DataColumn destCol;
                if (!destMap.TryGetValue(sourceCol.ColumnName, out destCol)) continue;
                if (destCol.DataType != typeof(string) || destCol.MaxLength <= 0) continue;

                for (int i = 0; i < data.Rows.Count; i++)
                {
                    DataRow row = data.Rows[i];
                    if (row[sourceCol] == null || row[sourceCol] == DBNull.Value) continue;
                    string text = Convert.ToString(row[sourceCol]);
                    if (text != null && text.Length > destCol.MaxLength)
                        row[sourceCol] = text.Substring(0, destCol.MaxLength);
                }
            }
        }

        /// <summary>
        /// NULL is rejected only when the destination column disallows it. Numeric and bool columns
        /// are checked by calling the matching Convert method and discarding the result; an
        /// exception there is reported as a conversion failure. DateTime values pass directly,
        /// strings must parse with DateTime.TryParse, and other destination types are not checked.
        /// </summary>
        private void ValidateSingleValueForDestination(string tableName, int rowNumber, string columnName, DataColumn destCol, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                if (!destCol.AllowDBNull)
                    ThrowImportDetail(tableName, rowNumber, columnName, "目标字段不允许为空", value, destCol);
                return;
            }

            Type t = destCol.DataType;
            try
            {
                if (t == typeof(string))
                {
                    string s = Convert.ToString(value);
                    if (destCol.MaxLength > 0 && s != null && s.Length > destCol.MaxLength)
                    {
                        ThrowImportDetail(tableName, rowNumber, columnName,
                            "文本长度超过目标字段长度，目标最大 " + destCol.MaxLength.ToString() + "，当前 " + s.Length.ToString(),
                            value, destCol);
                    }
                    return;
                }

                // Example: a decimal 12.5 bound for an int column passes, because Convert.ToInt32
                // rounds instead of throwing; the text 'abc' would throw and be reported.
                if (t == typeof(int)) { Convert.ToInt32(value); return; }
                if (t == typeof(long)) { Convert.ToInt64(value); return; }
                if (t == typeof(short)) { Convert.ToInt16(value); return; }
                if (t == typeof(decimal)) { Convert.ToDecimal(value); return; }
                if (t == typeof(double)) { Convert.ToDouble(value); return; }
                if (t == typeof(float)) { Convert.ToSingle(value); return; }
                if (t == typeof(bool)) { Convert.ToBoolean(value); return; }
                if (t == typeof(DateTime))
                {
                    if (value is DateTime) return;
                    DateTime dt;
                    if (DateTime.TryParse(Convert.ToString(value), out dt)) return;
                    ThrowImportDetail(tableName, rowNumber, columnName, "日期格式无法转换", value, destCol);
                    return;
                }
            }
            catch
            {
                ThrowImportDetail(tableName, rowNumber, columnName, "数据类型无法转换", value, destCol);
            }
        }

        /// <summary>
        /// Builds a multi-line message with the table, 1-based row, column, reason, destination
        /// type and length. Values longer than 200 characters are cut to 200 plus '...'. The import
        /// method's catch shows this message in its error dialog.
        /// </summary>
        private void ThrowImportDetail(string tableName, int rowNumber, string columnName, string reason, object value, DataColumn destCol)
        {
            string valueText = value == null || value == DBNull.Value ? "NULL" : Convert.ToString(value);
            if (valueText == null) valueText = string.Empty;
            if (valueText.Length > 200) valueText = valueText.Substring(0, 200) + "...";

            throw new Exception(
                "导入数据检查失败：\r\n" +
                "目标表：" + tableName + "\r\n" +
                "行号：" + rowNumber.ToString() + "\r\n" +
                "列名：" + columnName + "\r\n" +
                "原因：" + reason + "\r\n" +
                "目标类型：" + destCol.DataType.Name + "\r\n" +
                "目标长度：" + (destCol.MaxLength > 0 ? destCol.MaxLength.ToString() : "无限制/非文本") + "\r\n" +
                "当前值：" + valueText);
        }

        // helpers
        private string SafeStr(object o)
        {
            // NULL becomes an empty string, never null, so the target receives '' rather than
            // NULL. Surrounding whitespace is removed.
            if (o == null || o == DBNull.Value) return "";
            return Convert.ToString(o).Trim();
        }

        /// <summary>
        /// NULL, or text that decimal.TryParse rejects, gives 0. Parsing uses the current culture,
        /// the same one Convert.ToString used to produce the text.
        /// </summary>
        private decimal SafeDec(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            decimal v;
            return decimal.TryParse(Convert.ToString(o), out v) ? v : 0m;
        }

        private bool BhValeIsUsed(object o)
        {
            // Usado 为 -1（或 1）时表示已使用
            if (o == null || o == DBNull.Value) return false;

            // byte counts any non-zero value as used, while the signed integer types accept only
            // -1 and 1: 2 as an int gives false, 2 as a byte gives true. Strings are compared with
            // 'true' and 'false' before the integer parse, so 'TRUE' and '-1' both give true.
            if (o is bool) return (bool)o;
            if (o is sbyte) return ((sbyte)o) == -1 || ((sbyte)o) == 1;
            if (o is byte) return ((byte)o) != 0;
            if (o is short) return ((short)o) == -1 || ((short)o) == 1;
            if (o is int) return ((int)o) == -1 || ((int)o) == 1;
            if (o is long) return ((long)o) == -1 || ((long)o) == 1;

            string s = Convert.ToString(o).Trim();
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;

            int v;
            return int.TryParse(s, out v) && (v == -1 || v == 1);
        }

        /// <summary>
        /// Returns 0 for NULL and for any text int.TryParse rejects, including values with a
        /// decimal part such as '12.5' and numbers outside int's range.
        /// </summary>
        private int SafeInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            int v;
            if (int.TryParse(Convert.ToString(o), out v)) return v;
            return 0;
        }
    }
}
