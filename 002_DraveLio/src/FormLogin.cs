/*
 * Runs the sign-in window: it builds a borderless two-pane form with user, language and password
 * fields on the left and an on-screen numeric keypad on the right, lists active users from SQL
 * Server, and checks the typed password against each stored hash with
 * FormUserEdit.PasswordMatches. On Load the saved language is read from LocalSettings, and
 * SetLanguage then loads the language pack, relabels the form, rebuilds the keypad and reloads the
 * user list, in that order. On success DoLogin fills the static CurrentUser with identity and
 * permission flags, then shows the main window picked by Program.ModoPantalla as a modal dialog.
 * SimplePasswordTextBox is the password field, drawn with a rounded border whose colour follows
 * focus.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Fixed-size login form; all controls are built in code, and the language-dependent parts are
    /// rebuilt by SetLanguage rather than in the constructor.
    /// </summary>
    public class FormLogin : Form
    {
        // UI 控件
        private Panel panelMainContainer;
        private Panel panelLogin;
        private FlatComboBox cboUser;
        private FlatComboBox cboLang;
        private SimplePasswordTextBox txtPassword;
        private Button btnLogin;
        private Button btnExit;
        private Panel panelKeypad;

        // 白色版本文本颜色
        private readonly Color ColorBackground = Color.FromArgb(249, 249, 249);
        private readonly Color ColorCard = Color.White;
        private readonly Color ColorPrimary = Color.FromArgb(0, 122, 255); // iOS 蓝色
        private readonly Color ColorSecondary = Color.FromArgb(142, 142, 147); // 次要文本
        private readonly Color ColorDanger = Color.FromArgb(255, 59, 48); // 危险红色
        private readonly Color ColorSuccess = Color.FromArgb(52, 199, 89); // 成功绿色
        private readonly Color ColorBorder = Color.FromArgb(230, 230, 230); // 细边框颜色
        private readonly Color ColorTextPrimary = Color.FromArgb(28, 28, 30); // 主要文本
        private readonly Color ColorTextSecondary = Color.FromArgb(142, 142, 147); // 次要文本
        private readonly Color ColorKeypadButton = Color.FromArgb(248, 248, 248); // 数字键盘背景色
        private readonly Color ColorThinBorder = Color.Black; // 黑色细边框
        private Label lblVersion;

        /// <summary>
        /// Read once in the constructor; LoadUsers and DoLogin each open and close their own
        /// connection with it.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Text of item 0 in cboUser. DoLogin compares the selected text against it to detect "no
        /// user chosen", so it must be updated (ApplyLangToLoginUI) before LoadUsers inserts it.
        /// </summary>
        private string _userPlaceholder = "选择用户名"; // 初始占位符
        /// <summary>
        /// Holds the trimmed, lower-cased code last passed to SetLanguage.
        /// </summary>
        private string _langCode = "cn"; // cn / es / en

        public FormLogin()
        {
            // Taken before InitializeComponent so the connection string is ready before any
            // handler that queries the database can run.
            _connStr = DbConfig.GetConnectionString();

            InitializeComponent();
            // Language, keypad labels and the user list are filled here rather than in the
            // constructor.
            Load += FormLogin_Load;
            Resize += FormLogin_Resize;
            // Lets FormLogin_KeyDown see Enter, Escape and Tab while a child control has focus.
            KeyPreview = true;
            KeyDown += FormLogin_KeyDown;
            
            // 应用资源Logo到窗体图标
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
        }

        // ============== 界面布局 ==============
        private void InitializeComponent()
        {
            // 基本窗口设置
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(900, 480); // 增加宽度以容纳左右两部分
            this.BackColor = ColorCard;
            this.Text = "OBSAREN Lite - 登录";
            this.DoubleBuffered = true; // 启用双缓冲，提高绘制性能

            // 主容器面板 - 分为左右两部分
            panelMainContainer = new Panel();
            panelMainContainer.Dock = DockStyle.Fill;
            panelMainContainer.BackColor = ColorCard;
            panelMainContainer.Paint += PanelMainContainer_Paint;

            // 左侧登录面板
            panelLogin = new Panel();
            panelLogin.Size = new Size(400, 430);
            panelLogin.BackColor = Color.Transparent;
            // 初始左侧登录面板位置
            panelLogin.Location = new Point(25, 25);

            // OBSAREN Lite Logo
            PictureBox picLogo = new PictureBox
            {
                Size = new Size(220, 60),
                Location = new Point(0, 0),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = Properties.Resources.LoginLogo
            };

            // 用户名图标 (Emoji)
            Label lblUser = new Label
            {
                Text = "👤",
                Font = new Font("Segoe UI Emoji", 22, FontStyle.Regular),
                ForeColor = ColorTextSecondary,
                AutoSize = true,
                Location = new Point(0, 102),
                BackColor = Color.Transparent
            };

            cboUser = new FlatComboBox();
            cboUser.Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular);
            cboUser.DropDownStyle = ComboBoxStyle.DropDownList;
            cboUser.Size = new Size(350, 48);
            cboUser.Location = new Point(60, 100);
            cboUser.TabStop = false; // 不作为登录界面的默认焦点
            cboUser.SelectedIndexChanged += (s, e) =>
            {
                // 如果选择的不是占位符，则改变文本颜色
                if (cboUser.SelectedIndex > 0)
                {
                    cboUser.ForeColor = ColorTextPrimary;
                }
                else
                {
                    cboUser.ForeColor = Color.FromArgb(180, 180, 180);
                }
            };
            cboUser.KeyDown += CboUser_KeyDown;

            // 密码图标 (Emoji)
            Label lblPassword = new Label
            {
                Text = "🔒",
                Font = new Font("Segoe UI Emoji", 22, FontStyle.Regular),
                ForeColor = ColorTextSecondary,
                AutoSize = true,
                Location = new Point(0, 172),
                BackColor = Color.Transparent
            };

            txtPassword = new SimplePasswordTextBox();
            txtPassword.Font = new Font("Microsoft YaHei UI", 18, FontStyle.Regular);
            txtPassword.Size = new Size(350, 48);
            txtPassword.Location = new Point(60, 170);
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.Text = string.Empty;
            txtPassword.KeyDown += TxtPassword_KeyDown;
            txtPassword.KeyPress += TxtPassword_KeyPress;

            // 语言标签 (Emoji)
            Label lblLang = new Label
            {
                Text = "🌐",
                Font = new Font("Segoe UI Emoji", 22, FontStyle.Regular),
                ForeColor = ColorTextSecondary,
                AutoSize = true,
                Location = new Point(0, 242),
                BackColor = Color.Transparent
            };

            cboLang = new FlatComboBox();
            cboLang.Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular);
            cboLang.DropDownStyle = ComboBoxStyle.DropDownList;
            cboLang.Size = new Size(350, 48);
            cboLang.Location = new Point(60, 240);
            cboLang.TabStop = false; // 不作为登录界面的默认焦点
            cboLang.Items.Add("中文");
            cboLang.Items.Add("Español");
            cboLang.Items.Add("English");
            // cn/es/en 映射在 Load 时初始化
            cboLang.SelectedIndexChanged += (s, e) =>
            {
                string newLang = "cn";
                if (cboLang.SelectedIndex == 1) newLang = "es";
                else if (cboLang.SelectedIndex == 2) newLang = "en";
                SetLanguage(newLang, true); // 下拉即时保存到 Local_Settings.ini
            };

            btnLogin = new Button();
            btnLogin.Text = "登录";
            btnLogin.Font = new Font("Microsoft YaHei UI", 15, FontStyle.Regular);
            btnLogin.Size = new Size(350, 52);
            btnLogin.Location = new Point(0, 308);
            btnLogin.FlatStyle = FlatStyle.Flat;
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.BackColor = ColorPrimary;
            btnLogin.ForeColor = Color.White;
            btnLogin.Cursor = Cursors.Hand;
            btnLogin.Click += BtnLogin_Click;

            // 设置按下/悬停颜色
            StylePrimaryButton(btnLogin);

            btnExit = new Button();
            btnExit.Text = "退出系统";
            btnExit.Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular);
            btnExit.Size = new Size(350, 48);
            btnExit.Location = new Point(0, 373);
            btnExit.FlatStyle = FlatStyle.Flat;
            btnExit.FlatAppearance.BorderSize = 1;
            btnExit.FlatAppearance.BorderColor = ColorBorder;
            btnExit.BackColor = Color.White;
            btnExit.ForeColor = ColorTextSecondary;
            btnExit.Cursor = Cursors.Hand;
            btnExit.Click += (s, e) => Application.Exit();

            // 设置按下/悬停颜色
            StyleSecondaryButton(btnExit);

            // 右侧数字键盘面板
            panelKeypad = new Panel();
            panelKeypad.Size = new Size(400, 430);
            panelKeypad.BackColor = Color.Transparent;
            panelKeypad.Location = new Point(520, 10); // x = 20 + 400 + 100 (中间间距)

            // 创建数字键盘按钮
            BuildKeypadButtons();

            // 添加控件到左侧登录面板
            panelLogin.Controls.Add(picLogo);
            panelLogin.Controls.Add(lblUser);
            panelLogin.Controls.Add(cboUser);
            panelLogin.Controls.Add(lblLang);
            panelLogin.Controls.Add(cboLang);
            panelLogin.Controls.Add(lblPassword);
            panelLogin.Controls.Add(txtPassword);
            panelLogin.Controls.Add(btnLogin);
            panelLogin.Controls.Add(btnExit);

            // 添加控件到主容器面板
            panelMainContainer.Controls.Add(panelLogin);
            panelMainContainer.Controls.Add(panelKeypad);

            this.Controls.Add(panelMainContainer);
        }


    /// <summary>
    /// 样式化主按钮，移除系统默认按下效果
    /// </summary>
    private void StylePrimaryButton(Button btn)
        {
            // 设置按下/悬停颜色
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 105, 230); // 按下时颜色
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 112, 240); // 悬停时颜色
            // Without this the theme background would be painted instead of the BackColor and flat
            // colours set above.
            btn.UseVisualStyleBackColor = false; // 禁用系统默认样式
        }

        /// <summary>
        /// 样式化次要按钮，移除系统默认按下效果
        /// </summary>
        private void StyleSecondaryButton(Button btn)
        {
            // 设置按下/悬停颜色
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 245, 245); // 按下时颜色
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(248, 248, 248); // 悬停时颜色
            btn.UseVisualStyleBackColor = false; // 禁用系统默认样式
        }

        /// <summary>
        /// Blank or null codes fall back to "cn", and the rest are normalised, e.g. " ES " becomes
        /// "es". INI and language-pack failures are swallowed so the labels are still refreshed,
        /// with each TMulti call's Chinese fallback text. The pack is loaded before the three
        /// rebuild calls because they all read text through Lang.TMulti, and ApplyLangToLoginUI
        /// runs before LoadUsers so the new placeholder becomes item 0.
        /// </summary>
        private void SetLanguage(string code, bool saveToIni)
        {
            if (string.IsNullOrWhiteSpace(code)) code = "cn";
            code = code.Trim().ToLowerInvariant();
            _langCode = code;

            if (saveToIni)
            {
                try { LocalSettings.Set("Default", "lang", code); } catch { }
            }

            // ✅ 关键：选择语言后，立即加载对应语言包
            try { Lang.Load(code); } catch { }

            // 更新登录界面文案（多语言）
            ApplyLangToLoginUI();

            // 键盘按钮翻译重建
            BuildKeypadButtons();

            // 用户下拉占位符、用户列表国际化
            LoadUsers();
        }

        private void ApplyLangToLoginUI()
        {
            // Changing the placeholder here, before LoadUsers rebuilds the list, keeps item 0 and
            // DoLogin's comparison in step.
            _userPlaceholder = Lang.TMulti("user_placeholder", "选择用户名");
            this.Text = Lang.TMulti("login_window_title", "OBSAREN Lite - 登录");

            btnLogin.Text = Lang.TMulti("login_btn", "登录");
            btnExit.Text = Lang.TMulti("exit_btn", "退出系统");
        }

        private void BuildKeypadButtons()
        {
            // Removes every keypad control, including lblVersion, which AddOrUpdateVersionLabel
            // puts back at the end.
            panelKeypad.Controls.Clear();

            // 创建键盘标题标签
            Label lblKeypadHeader = new Label
            {
                Font = new Font("Microsoft YaHei UI", 22, FontStyle.Regular),
                ForeColor = ColorTextPrimary,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            panelKeypad.Controls.Add(lblKeypadHeader);

            int buttonWidth = 100;
            int buttonHeight = 70;
            int spacing = 15;
            int startX = 0;
            int startY = 60;

            // 第一行: 1, 2, 3
            string[] row1 = { "1", "2", "3" };
            for (int i = 0; i < row1.Length; i++)
            {
                Button btn = CreateKeyButton(row1[i]);
                // Columns sit at x = i × (100 + 15), giving 0, 115 and 230. Rows start at y = 60
                // and step by 85, so the four rows are at 60, 145, 230 and 315.
                btn.Location = new Point(startX + i * (buttonWidth + spacing), startY);
                panelKeypad.Controls.Add(btn);
            }

            // 第二行: 4, 5, 6
            string[] row2 = { "4", "5", "6" };
            for (int i = 0; i < row2.Length; i++)
            {
                Button btn = CreateKeyButton(row2[i]);
                btn.Location = new Point(startX + i * (buttonWidth + spacing), startY + buttonHeight + spacing);
                panelKeypad.Controls.Add(btn);
            }

            // 第三行: 7, 8, 9
            string[] row3 = { "7", "8", "9" };
            for (int i = 0; i < row3.Length; i++)
            {
                Button btn = CreateKeyButton(row3[i]);
                btn.Location = new Point(startX + i * (buttonWidth + spacing), startY + 2 * (buttonHeight + spacing));
                panelKeypad.Controls.Add(btn);
            }

            // 第四行: 清除, 0, 退格
            Button btnClear = CreateKeyButton(Lang.TMulti("key_clear", "清除"));
            // CreateKeyButton sets Tag to the visible text, which here is translated. A fixed tag
            // lets KeypadButton_Click recognise the key in any language.
            btnClear.Tag = "CLEAR";
            btnClear.BackColor = ColorKeypadButton; // #F8F8F8
            btnClear.ForeColor = ColorTextPrimary;
            btnClear.Size = new Size(buttonWidth, buttonHeight);
            btnClear.Location = new Point(startX, startY + 3 * (buttonHeight + spacing));
            panelKeypad.Controls.Add(btnClear);

            Button btn0 = CreateKeyButton("0");
            btn0.Location = new Point(startX + buttonWidth + spacing, startY + 3 * (buttonHeight + spacing));
            panelKeypad.Controls.Add(btn0);

            // 退格符号（使用左箭头）
            Button btnBack = CreateKeyButton("←");
            // Tagged like Clear, so the arrow is never appended to the password as a digit.
            btnBack.Tag = "BACK";
            btnBack.BackColor = ColorKeypadButton; // #F8F8F8
            btnBack.ForeColor = ColorTextPrimary;
            btnBack.Size = new Size(buttonWidth, buttonHeight);
            btnBack.Location = new Point(startX + 2 * (buttonWidth + spacing), startY + 3 * (buttonHeight + spacing));
            panelKeypad.Controls.Add(btnBack);

            // 版本号标签放在键盘最下方
            AddOrUpdateVersionLabel();
        }

        /// <summary>
        /// Tag equals the label, so digit keys append their own text in KeypadButton_Click. Callers
        /// that need a command key overwrite Tag afterwards.
        /// </summary>
        private Button CreateKeyButton(string text)
        {
            Button btn = new Button
            {
                Text = text,
                Tag = text,
                Font = new Font("Microsoft YaHei UI", 20, FontStyle.Regular),
                Size = new Size(100, 70),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = {
                    BorderSize = 0, // 移除内边框
                    MouseDownBackColor = Color.FromArgb(230, 230, 230), // 按下时颜色
                    MouseOverBackColor = Color.FromArgb(235, 235, 235)  // 悬停时颜色
                },
                UseVisualStyleBackColor = false,
                BackColor = ColorKeypadButton, // #F8F8F8
                ForeColor = ColorTextPrimary,
                Cursor = Cursors.Hand
            };

            // 添加圆角效果
            int radius = 10;
            // Paints the whole button: a rounded fill in BackColor, then centred text.
            // GetRoundedRect treats radius as the size of each corner's arc box, so 10 gives
            // corners of about 5 pixels.
            btn.Paint += (s, e) =>
            {
                Button b = s as Button;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (System.Drawing.Drawing2D.GraphicsPath path = GetRoundedRect(b.ClientRectangle, radius))
                using (SolidBrush brush = new SolidBrush(b.BackColor))
                {
                    e.Graphics.FillPath(brush, path);
                }

                // 绘制文本
                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, b.ClientRectangle, b.ForeColor, flags);
            };

            btn.Click += KeypadButton_Click;
            return btn;
        }

        /// <summary>
        /// The label is created once and reused across keypad rebuilds. The Contains check re-adds
        /// it after BuildKeypadButtons cleared the panel, and BringToFront keeps it on top of the
        /// absolutely placed buttons. Any failure leaves the keypad without a version line.
        /// </summary>
        private void AddOrUpdateVersionLabel()
        {
            try
            {
                if (lblVersion == null)
                {
                    lblVersion = new Label
                    {
                        AutoSize = true,
                        Height = 22,
                        Dock = DockStyle.Bottom,
                        TextAlign = ContentAlignment.MiddleRight,
                        Font = new Font("Microsoft YaHei UI", 12, FontStyle.Regular),
                        BackColor = Color.Transparent,
                        ForeColor = Color.FromArgb(120, 120, 120),
                        Padding = new Padding(100, 0, 0, 0)
                    };
                }

                lblVersion.Text = "Ver: " + GetLocalAppVersion();

                if (!panelKeypad.Controls.Contains(lblVersion))
                    panelKeypad.Controls.Add(lblVersion);
                lblVersion.BringToFront();
            }
            catch { }
        }

        // 直接从本地INI读取，避免调用可能弹框的方法
        private string GetLocalAppVersion()
        {
            try
            {
                // Minimal INI scan of the file beside the executable. It skips blank lines and
                // those starting with ";" or "#", and tracks the current [section]. It returns the
                // trimmed value of the first "Version=" line in section APP, matching both names
                // case-insensitively; for example "Version=2.1.0 " gives "2.1.0". An empty
                // "Version=" is skipped. A missing file, no match or any exception yields "0.0.0".
                string iniPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");
                if (!System.IO.File.Exists(iniPath)) return "0.0.0";
                string section = "";
                foreach (var raw in System.IO.File.ReadAllLines(iniPath))
                {
                    var line = (raw ?? "").Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    if (string.Equals(section, "APP", StringComparison.OrdinalIgnoreCase) && line.StartsWith("Version=", StringComparison.OrdinalIgnoreCase))
                    {
                        int eq = line.IndexOf('=');
                        if (eq >= 0 && eq < line.Length - 1) return line.Substring(eq + 1).Trim();
                    }
                }
                return "0.0.0";
            }
            catch { return "0.0.0"; }
        }

        // ============== 事件处理器 ==============
        private void FormLogin_Load(object sender, EventArgs e)
        {
            // 1) 读取 Local_Settings.ini 的默认语言
            string lang = "cn";
            // An absent key returns "", which falls through to the Chinese index below and becomes
            // "cn" inside SetLanguage. A read failure also means "cn".
            try { lang = LocalSettings.Get("Default", "lang", ""); } catch { lang = "cn"; }

            // 2) 同步下拉框的选中项
            if (string.Equals(lang, "es", StringComparison.OrdinalIgnoreCase)) cboLang.SelectedIndex = 1;
            else if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)) cboLang.SelectedIndex = 2;
            else cboLang.SelectedIndex = 0;

            // 3) 先应用语言（这里会 Lang.Load(lang) + ApplyLangToLoginUI + BuildKeypadButtons + LoadUsers）
            SetLanguage(lang, saveToIni: false);

            // 4) 兜底：如果 users 还没加载出来，再加载一次
            if (cboUser.Items.Count == 0)
                LoadUsers();

            // 5) 光标焦点
            txtPassword.Focus();
            // Sets ActiveControl as well, because Focus has no effect on a form that is not yet
            // visible.
            ActiveControl = txtPassword;
        }

        private void FormLogin_Resize(object sender, EventArgs e)
        {
            // 使用固定大小面板
        }

        /// <summary>
        /// Form-level keys: Enter tries to log in from any control, Escape quits the application,
        /// and Tab is routed in a fixed cycle from user to password to login to exit and back to
        /// user.
        /// </summary>
        private void FormLogin_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    DoLogin();
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    Application.Exit();
                    e.Handled = true;
                    break;
                case Keys.Tab:
                    // 实现登录界面按Tab键的顺序控制：用户名→密码→登录按钮→退出按钮→回到用户名
                    if (cboUser.Focused)
                    {
                        // 用户名 → 密码
                        txtPassword.Focus();
                        e.Handled = true;
                    }
                    else if (txtPassword.Focused)
                    {
                        // 密码 → 登录
                        btnLogin.Focus();
                        e.Handled = true;
                    }
                    else if (btnLogin.Focused)
                    {
                        // 登录 → 退出
                        btnExit.Focus();
                        e.Handled = true;
                    }
                    else if (btnExit.Focused)
                    {
                        // 退出 → 用户名
                        cboUser.Focus();
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void CboUser_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on the user list is consumed here. It moves to the password box only when a
            // real user (index above 0) is selected, so the placeholder keeps focus.
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true; // 防止WinForms默认Enter行为

                if (cboUser.SelectedIndex > 0)
                {
                    // 有效选择 → 跳转到密码框
                    txtPassword.Focus();
                }
                e.Handled = true;
            }
        }

        // ============== 主容器面板绘制事件 ==============
        private void PanelMainContainer_Paint(object sender, PaintEventArgs e)
        {
            // 获取面板的客户端区域
            Rectangle rect = panelMainContainer.ClientRectangle;

            // 启用抗锯齿
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 创建并绘制细边框
            using (GraphicsPath path = GetRoundedRect(rect, 20))
            {
                // 绘制背景
                using (SolidBrush brush = new SolidBrush(panelMainContainer.BackColor))
                {
                    // Fills a rounded outline over the full client area; radius 20 gives corners
                    // of about 10 pixels.
                    e.Graphics.FillPath(brush, path);
                }

                // 绘制与背景色相近的细边框
                using (Pen pen = new Pen(ColorBorder, 1))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            }

            // 绘制分隔线
            int separatorX = panelLogin.Right + 25; // 左侧面板右边 + 中间间距
            using (Pen separatorPen = new Pen(ColorBorder, 1))
            {
                // 绘制垂直分隔线
                e.Graphics.DrawLine(separatorPen, separatorX, 50, separatorX, rect.Height - 50);
            }
        }

        // 创建带圆角的矩形路径
        private GraphicsPath GetRoundedRect(Rectangle rect, int radius)
        {
            // Four quarter arcs are added clockwise, starting with the top-left corner at 180°,
            // and CloseFigure adds the final left edge. The radius argument is the arc's bounding
            // width and height, not a true radius.
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }

        // ============== 数字键盘按钮处理 ==============
        private void KeypadButton_Click(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            // Tag holds either a digit or one of the command tags "BACK" or "CLEAR" set in
            // BuildKeypadButtons.
            string keyValue = btn.Tag.ToString();

            if (keyValue == "BACK")
            {
                // 退格功能
                if (txtPassword.Text.Length > 0)
                {
                    // Drops only the last character; on an empty box nothing happens.
                    txtPassword.Text = txtPassword.Text.Remove(txtPassword.Text.Length - 1);
                }
            }
            else if (keyValue == "CLEAR")
            {
                // 清除功能
                txtPassword.Clear();
            }
            else
            {
                // 添加数字
                txtPassword.Text += keyValue;
            }

            // 将光标移到文本末尾
            txtPassword.SelectionStart = txtPassword.Text.Length;
            // The caret is moved to the end and focus returned so physical typing continues after
            // the keypad input.
            txtPassword.Focus();
        }

        /// <summary>
        /// Rebuilds the list as the placeholder followed by the active login names in alphabetical
        /// order. On a database error a message is shown and the list keeps only the placeholder.
        /// The selection then goes to the last saved user if present, otherwise to the first real
        /// user, or else to the grey placeholder.
        /// </summary>
        private void LoadUsers()
        {
            cboUser.Items.Clear();
            cboUser.Items.Add(_userPlaceholder); // 占位

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(
                        "SELECT LoginName FROM Users " +
                        "WHERE IsActive = 1 " +
                        "ORDER BY LoginName", conn);

                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            cboUser.Items.Add(r.GetString(0));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("msg_load_users_failed", "加载用户失败") + "\n" + ex.Message, Lang.TMulti("msg_error_title", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // —— 读取上次登录用户名 —— //
            try
            {
                string last = LocalSettings.Get("Login", "LastUser", "");
                if (!string.IsNullOrEmpty(last))
                {
                    // FindStringExact ignores case. A saved name equal to the placeholder text
                    // matches index 0, which is rejected below.
                    int idx = cboUser.FindStringExact(last); // 在占位符之后匹配
                    if (idx > 0)                            // 0是占位符
                    {
                        cboUser.SelectedIndex = idx;
                        cboUser.ForeColor = ColorTextPrimary;
                        // Returns early so the default selection below does not override the
                        // remembered user.
                        return; // 命中上次登录用户，直接返回使用者输入密码
                    }
                }
            }
            catch { /* 读取INI异常忽略，回退到默认行为 */ }

            // —— 默认行为：有用户就选中第一个，否则默认占位 —— //
            if (cboUser.Items.Count > 1)
            {
                cboUser.SelectedIndex = 1;
                cboUser.ForeColor = ColorTextPrimary;
            }
            else if (cboUser.Items.Count > 0)
            {
                cboUser.SelectedIndex = 0;
                cboUser.ForeColor = Color.FromArgb(180, 180, 180);
            }
        }

        private void SaveLastUser(string name)
        {
            // Called only after a successful login; INI write errors are ignored.
            try { LocalSettings.Set("Login", "LastUser", name); } catch { }
        }

        private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter here starts a login attempt.
            if (e.KeyCode == Keys.Enter)
                DoLogin();
        }

        private void TxtPassword_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void BtnLogin_Click(object sender, EventArgs e)
        {
            DoLogin();
        }

        private void DoLogin()
        {
            // With no real selection, the first listed user is selected and the login continues
            // with that user and the typed password. It stops with a message only when the list
            // holds nothing but the placeholder.
            if (cboUser.SelectedItem == null || cboUser.SelectedItem.ToString() == _userPlaceholder)
            {
                if (cboUser.Items.Count > 1)
                {
                    cboUser.SelectedIndex = 1;
                    cboUser.ForeColor = ColorTextPrimary;
                }
                else
                {
                    MessageBox.Show(Lang.TMulti("msg_no_user", "没有可用的用户，请先在后台添加用户。"), Lang.TMulti("msg_hint_title", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            string login = cboUser.SelectedItem.ToString();
            string pwd = txtPassword.Text;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@"
SELECT
    UserID,
    LoginName,
    FullName,
    Role,

    Perm_PriceEdit,
    Perm_Discount,
    Perm_QuotePrint,
    Perm_Return,

    Perm_ProductEdit,
    Perm_ClientEdit,
    Perm_Maintenance,
    Perm_DailyClose,
    Perm_StockIn,
ISNULL(Perm_NewVale,0) AS Perm_NewVale,
PasswordHash
FROM Users
WHERE LoginName=@u
  AND IsActive=1", conn);
                    // The name is sent as a parameter, not spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@u", login);

                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // The first active row of that name whose stored password matches (FormUserEdit.PasswordMatches).
                        bool found;
                        // Reads rows until one's PasswordHash matches the typed password; found is
                        // false only when the rows run out first. With several active rows of the
                        // same name, the first matching row wins. A wrong password just clears the
                        // box, with no message.
                        while ((found = r.Read()) && !FormUserEdit.PasswordMatches(pwd, r["PasswordHash"].ToString())) { }
                        if (!found)
                        {
                            // 验证失败时重置输入
                            txtPassword.Clear();
                            txtPassword.Focus();
                            return;
                        }


                        // Ordinals 0–3 follow the SELECT column order; the permission flags are
                        // read by name. A NULL in these columns, or in any flag other than
                        // Perm_NewVale (which the query turns into 0), makes the read throw. The
                        // catch below then reports it as a failed login.
                        CurrentUser.UserID = r.GetInt32(0);
                        CurrentUser.LoginName = r.GetString(1);
                        CurrentUser.FullName = r.GetString(2);
                        CurrentUser.Role = r.GetString(3);

                        CurrentUser.Perm_PriceEdit = Convert.ToBoolean(r["Perm_PriceEdit"]);
                        CurrentUser.Perm_Discount = Convert.ToBoolean(r["Perm_Discount"]);
                        CurrentUser.Perm_QuotePrint = Convert.ToBoolean(r["Perm_QuotePrint"]);
                        CurrentUser.Perm_Return = Convert.ToBoolean(r["Perm_Return"]);

                        CurrentUser.Perm_ProductEdit = Convert.ToBoolean(r["Perm_ProductEdit"]);
                        CurrentUser.Perm_ClientEdit = Convert.ToBoolean(r["Perm_ClientEdit"]);
                        CurrentUser.Perm_Maintenance = Convert.ToBoolean(r["Perm_Maintenance"]);
                        CurrentUser.Perm_DailyClose = Convert.ToBoolean(r["Perm_DailyClose"]);
                        CurrentUser.Perm_StockIn = Convert.ToBoolean(r["Perm_StockIn"]);
                        CurrentUser.Perm_NewVale = Convert.ToBoolean(r["Perm_NewVale"]);
                    }
                }
                // 登录成功：记住用户名
                SaveLastUser(login);

                // 根据屏幕模式选择主界面
                Form mainForm;
                // Mode 2 opens FormMainKeyboard, mode 3 opens FormKiosco, and any other value
                // opens FormMain.
                if (Program.ModoPantalla == 2)
                    mainForm = new FormMainKeyboard();
                else if (Program.ModoPantalla == 3)
                    mainForm = new FormKiosco();
                else
                    mainForm = new FormMain();

                // 登录成功：隐藏登录窗口，打开主界面
                this.Hide();
                mainForm.StartPosition = FormStartPosition.CenterScreen;
                // ShowDialog blocks here until the main window closes, so the Close below runs
                // only afterwards.
                mainForm.ShowDialog();

                // 主界面关闭后 → 登录窗口关闭（即退出整个程序）
                this.Close();

            }
            catch (Exception ex)
            {
                // Any exception during lookup, verification or main-window creation is shown here,
                // and focus returns to the password box for another try.
                MessageBox.Show(Lang.TMulti("msg_login_failed", "登录失败：") + "\n" + ex.Message, Lang.TMulti("msg_error_title", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtPassword.Focus();
            }
        }
    }

    // 简单自定义PasswordTextBox类以复制POS程序的样式
    public class SimplePasswordTextBox : TextBox
    {
        /// <summary>
        /// Set by Enter and Leave; Invalidate forces a repaint so the border colour follows focus.
        /// </summary>
        private bool _isFocused = false;
        private readonly Color ColorThinBorder = Color.Black; // 黑色细边框

        public SimplePasswordTextBox()
        {
            this.BorderStyle = BorderStyle.None;
            UseSystemPasswordChar = true;
            this.Font = new Font("Microsoft YaHei UI", 18);
            this.BackColor = Color.White;
            this.ForeColor = Color.FromArgb(28, 28, 30);
            this.MaxLength = 50; // 增加最大长度限制
            this.ShortcutsEnabled = true; // 启用复制粘贴等快捷键
            this.ImeMode = ImeMode.NoControl; // 允许输入法

            this.Enter += (s, e) => { _isFocused = true; Invalidate(); };
            this.Leave += (s, e) => { _isFocused = false; Invalidate(); };
            this.Paint += SimplePasswordTextBox_Paint;
        }

        private void SimplePasswordTextBox_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 更细的边框，使用单一颜色
            Color borderColor = _isFocused ? Color.FromArgb(0, 122, 255) : ColorThinBorder;
            float borderWidth = 1.0f; // 更细的边框

            using (Pen borderPen = new Pen(borderColor, borderWidth))
            {
                // Width and height are reduced by 1 so the one-pixel pen's right and bottom edges
                // fall inside the control.
                Rectangle rect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
                // With GetRoundedRect's arc-box convention, 6 gives corners of about 3 pixels.
                int radius = 6; // 圆角半径
                using (GraphicsPath path = GetRoundedRect(rect, radius))
                {
                    e.Graphics.DrawPath(borderPen, path);
                }
            }
        }

        /// <summary>
        /// Same construction as FormLogin.GetRoundedRect, which is private to that class and so not
        /// reachable here.
        /// </summary>
        private GraphicsPath GetRoundedRect(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
