/*
 * Shows a fixed-size help dialog listing keyboard shortcuts in two rounded white cards side by
 * side. The constructor builds the whole layout first, then sets the window icon. CreateKeyTable
 * turns an array of key/description pairs into a two-column table, and the rounded cards and key
 * chips are drawn in Paint handlers using paths from GetRoundedRectPath. Because KeyPreview is on,
 * the form sees Escape or F10 before any child control and closes itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    public class FormHotkeysHelp : Form
    {
        // 使用WPF的配色方案
        private readonly Color BackgroundColor = Color.FromArgb(249, 249, 249);     // 背景色
        private readonly Color PanelColor = Color.White;                          // 面板背景色
        private readonly Color PrimaryColor = Color.Black;                         // 主文本色
        private readonly Color SecondaryColor = Color.FromArgb(134, 134, 139);       // 次要文本色
        private readonly Color AccentColor = Color.FromArgb(0, 122, 255);          // 强调色
        private readonly Color BorderColor = Color.FromArgb(230, 230, 230);         // 边框色
        private readonly Color KeyBackground = Color.FromArgb(245, 245, 245);       // 快捷键背景色

        // 声明为类级别变量
        private TableLayoutPanel leftTable;
        /// <summary>
        /// Set only in InitializeComponent: the shopping-cart shortcuts go on the left and the
        /// function keys on the right.
        /// </summary>
        private TableLayoutPanel rightTable;

        public FormHotkeysHelp()
        {
            InitializeComponent();
            // The icon is decoded from the embedded logo bytes through a MemoryStream, after the
            // layout is built.
            this.Icon = new Icon(new System.IO.MemoryStream(Properties.Resources.logo));
        }

        /// <summary>
        /// The title panel is added after mainTable, so its Top docking is applied first and
        /// mainTable fills the space below it.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "快捷键说明";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(820, 650);
            this.BackColor = this.BackgroundColor;
            this.Padding = new Padding(0);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if(e.KeyCode == Keys.Escape || e.KeyCode == Keys.F10) this.Close(); };

            // 创建主布局面板
            var mainTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(15),
                BackColor = Color.Transparent
            };
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // 左侧面板
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = this.PanelColor,
                Margin = new Padding(0, 0, 7, 0)
            };

            var leftTitle = new Label
            {
                Text = "购物车",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = this.PrimaryColor,
                AutoSize = true,
                Location = new Point(20, 15)
            };

            // 定位快捷键表格
            leftTable = CreateKeyTable(new[]
            {
                ("↑ / ↓", "上下选择商品"),
                ("Delete", "删除行"),
                ("+", "数量 +1"),
                ("-", "数量 -1"),
                ("HOME", "修改当前产品名称"),
                ("PAGEUP", "修改当前产品价格"),
                ("PAUSE", "修改数量"),
                ("/", "当前产品折扣"),
                ("Ctrl + /", "整单折扣"),
                ("END", "选择客户"),
                ("INS", "查找产品"),
                ("PAGEDOWN", "结账")
            });
            leftTable.Location = new Point(0, 50);
            leftTable.Size = new Size(leftPanel.Width, leftPanel.Height - 50);
            leftTable.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            leftPanel.Controls.Add(leftTitle);
            leftPanel.Controls.Add(leftTable);

            // 右侧面板
            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = this.PanelColor,
                Margin = new Padding(7, 0, 0, 0)
            };

            var rightTitle = new Label
            {
                Text = "功能键",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = this.PrimaryColor,
                AutoSize = true,
                Location = new Point(20, 15)
            };

            // 定位快捷键表格
            rightTable = CreateKeyTable(new[]
            {
                ("F1", "控制面板"),
                ("F2", "新增商品"),
                ("F3", "开钱箱"),
                ("F4", "取消交易"),
                ("F5", "挂单"),
                ("F6", "取单"),
                ("F7", "编辑商品信息"),
                ("F8", "已结单"),
                ("F9", "打印预算单"),
                ("F10", "帮助（本页）"),
                ("F11", "窗口最小化"),
                ("F12", "重打上一单小票"),
                ("Esc", "关闭窗口")
            });
            rightTable.Location = new Point(0, 50);
            rightTable.Size = new Size(rightPanel.Width, rightPanel.Height - 50);
            rightTable.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            rightPanel.Controls.Add(rightTitle);
            rightPanel.Controls.Add(rightTable);

            // 标题标签
            var titleLabel = new Label
            {
                Text = "快捷键说明 (按 Esc 或 F10 关闭)",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = this.SecondaryColor,
                AutoSize = true,
                Location = new Point(15, 5)
            };

            // 标题容器面板
            var titlePanel = new Panel
            {
                Height = 30,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
            titlePanel.Controls.Add(titleLabel);

            // 添加所有控件到表单
            mainTable.Controls.Add(leftPanel, 0, 0);
            mainTable.Controls.Add(rightPanel, 1, 0);

            this.Controls.Add(mainTable);
            this.Controls.Add(titlePanel);

            // 添加面板绘制事件
            leftPanel.Paint += (s, e) => DrawRoundedPanel(e.Graphics, leftPanel, 8);
            rightPanel.Paint += (s, e) => DrawRoundedPanel(e.Graphics, rightPanel, 8);
        }

        private TableLayoutPanel CreateKeyTable((string Key, string Description)[] items)
        {
            var table = new TableLayoutPanel
            {
                AutoScroll = false,
                ColumnCount = 2,
                AutoSize = false,
                Padding = new Padding(20, 0, 20, 0),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill
            };

            // The key column is fixed at 130 pixels, and the description column takes all
            // remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); // 快捷键宽度
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // 说明宽度

            // Sets one row per item, so an empty array gives a table with no rows.
            table.RowCount = items.Length;
            for (int i = 0; i < items.Length; i++)
            {
                // Fixed 40-pixel rows mean the 13 function-key items need 520 pixels of height.
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // 每行高度40px

                // 快捷键按钮
                var keyPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 5, 10, 5),
                    BackColor = KeyBackground
                };

                // UseMnemonic is false, so an ampersand in a key name is shown as written rather
                // than becoming an access-key underline.
                var keyLabel = new Label
                {
                    Text = items[i].Key,
                    Font = new Font("Consolas", 10F, FontStyle.Bold),
                    ForeColor = this.PrimaryColor,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    UseMnemonic = false
                };

                keyPanel.Controls.Add(keyLabel);
                keyPanel.Paint += (s, e) =>
                {
                    // Fills a radius-5 rounded shape over the chip in its own background colour.
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var brush = new SolidBrush(keyPanel.BackColor))
                    using (var path = GetRoundedRectPath(new Rectangle(0, 0, keyPanel.Width, keyPanel.Height), 5))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                };

                // 功能说明
                var descLabel = new Label
                {
                    Text = items[i].Description,
                    Font = new Font("Segoe UI", 10.5F),
                    ForeColor = this.SecondaryColor,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    AutoEllipsis = true,
                    UseMnemonic = false,
                    Padding = new Padding(6, 0, 0, 0),
                    Margin = new Padding(0, 5, 0, 5)
                };

                // Each pair fills row i, with the key chip in column 0 and the description in
                // column 1.
                table.Controls.Add(keyPanel, 0, i);
                table.Controls.Add(descLabel, 1, i);
            }

            return table;
        }

        // 绘制圆角面板
        private void DrawRoundedPanel(Graphics g, Control panel, int radius)
        {
            // Anti-aliasing smooths the corner arcs of both the fill and the border.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 绘制背景
            using (var brush = new SolidBrush(panel.BackColor))
            using (var path = GetRoundedRectPath(panel.ClientRectangle, radius))
            {
                g.FillPath(brush, path);
            }

            // 绘制边框
            using (var path = GetRoundedRectPath(new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), radius))
            using (var pen = new Pen(BorderColor, 1))
            {
                g.DrawPath(pen, path);
            }
        }

        // 生成圆角矩形路径
        private System.Drawing.Drawing2D.GraphicsPath GetRoundedRectPath(Rectangle rect, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // A zero or negative radius falls back to a plain rectangle.
            if (radius <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }

            // Each corner arc sits in a 2r square, so radius 8 uses 16×16 squares. The arcs go
            // top-left (180°), top-right (270°), bottom-right (0°) and bottom-left (90°), each
            // turning 90°, and the path links consecutive arcs with straight edges.
            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            // CloseFigure draws the final left edge from the bottom-left arc back to the start.
            path.CloseFigure();
            return path;
        }
    }
}
