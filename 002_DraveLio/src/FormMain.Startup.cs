/*
 * Drives the main sales screen from startup to keystrokes. Load draws the category buttons first,
 * and through them the products of the first category. It then hands the backup and the customer
 * display to work that runs after the form is shown. A scan with no matching product opens a
 * keyboard-driven three-button dialog, whose result leads to the product editor, the product
 * search (which adds the chosen item to the cart) or nothing. Single keys and Ctrl combinations
 * are sent to cart, order and admin actions, and the condiment editor rewrites a cart row's text,
 * amount and price.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        private void HandleProductNotFound(string barcode)
        {
            // The sound plays before the modal dialog blocks, so the miss is heard at once.
            PlayFailSound();

            // 由 CreateProductNotFoundDialog 统一创建样式化弹窗
            using (Form form = CreateProductNotFoundDialog(barcode))
            {
                // The dialog ends with Yes for add, Retry for search or OK for exit. Any other
                // result, such as closing the window, matches neither branch, so nothing happens
                // here.
                DialogResult dr = form.ShowDialog(this);

                if (dr == DialogResult.Yes)
                {
                    // 当前会员没有商品编辑权限 → 阻止跳转到商品编辑界面
                    if (!RequirePerm(CurrentUser.Perm_ProductEdit, Lang.TMulti("main_072", "商品编辑")))
                    {
                        // On refusal the scanned code is cleared so the next scan starts empty,
                        // and the early return keeps the editor from opening.
                        txtBarcodeInput.Clear();
                        txtBarcodeInput.Focus();
                        return;
                    }

                    // The editor gets a null second argument and the scanned barcode. After OK,
                    // LoadCategories rebuilds the buttons and, when any category exists, makes the
                    // first one current and loads its products. LoadProducts then runs again
                    // whenever a category id is set.
                    using (FormArticuloEdit f = new FormArticuloEdit(_connStr, null, barcode))
                    {
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            LoadCategories();
                            if (_currentCategoryId > 0)
                            {
                                LoadProducts();
                            }
                        }
                    }
                }
                else if (dr == DialogResult.Retry)
                {
                    // The search form receives the scanned barcode. On OK, the selected id,
                    // barcode, name, price and tax go to the cart with an empty last argument.
                    using (FormArticulo f = new FormArticulo(_connStr, true, barcode, true))
                    {
                        f.StartPosition = FormStartPosition.CenterParent;
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            AddToCart(
                                f.SelectedProductId,
                                f.SelectedBarcode,
                                f.SelectedProductName,
                                f.SelectedPrice,
                                f.SelectedTax,
                                ""
                            );
                        }
                    }
                }
                // DialogResult.OK 等价于“退出”
            }

            // Reached after search, exit, any dialog close and any finished or cancelled edit, so
            // scanning can go on straight away.
            txtBarcodeInput.Focus();
        }

        /// <summary>
        /// Builds the dialog but does not show it; the caller shows and disposes it. The three
        /// buttons map to Yes (add), Retry (search) and OK (exit), and arrow keys plus Enter choose
        /// among them through OnKey.
        /// </summary>
        internal static Form CreateProductNotFoundDialog(string barcode)
        {
            // 现代化 macOS 风格的浅色主题
            Color bgColor = Color.FromArgb(242, 242, 247);
            // The lambdas below capture these colours, so changing one here also changes the
            // paint, key and Shown handlers.
            Color cardColor = Color.White;
            Color textColor = Color.FromArgb(28, 28, 30);
            Color subTextColor = Color.FromArgb(99, 99, 102);
            Color borderColor = Color.FromArgb(229, 229, 234);
            Color primaryColor = Color.FromArgb(0, 122, 255);
            Color primaryHover = Color.FromArgb(10, 132, 255);
            Color grayBtnColor = Color.FromArgb(242, 242, 247);
            Color grayHover = Color.FromArgb(235, 235, 240);

            // KeyPreview makes the form receive key events before the focused button does.
            KeyForm form = new KeyForm
            {
                Text = Lang.TMulti("main_070", "商品不存在"),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = bgColor,
                Font = new Font("Microsoft YaHei UI", 9F),
                ClientSize = new Size(420, 185),
                KeyPreview = true
            };
            // The 14 px padding leaves the grey form background showing around the white card.
            form.Padding = new Padding(14);

            // 主卡片面板
            Panel cardPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                BackColor = cardColor
            };
            // The rectangle is one pixel smaller than the panel, so the border stroke stays inside
            // its bounds. Anti-aliasing smooths the radius-12 corners.
            cardPanel.Paint += (s, pe) =>
            {
                Rectangle rect = new Rectangle(0, 0, cardPanel.Width - 1, cardPanel.Height - 1);
                using (GraphicsPath path = GetRoundedRectPath(rect, 12))
                using (SolidBrush br = new SolidBrush(cardPanel.BackColor))
                using (Pen pen = new Pen(borderColor))
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    pe.Graphics.FillPath(br, path);
                    pe.Graphics.DrawPath(pen, path);
                }
            };
            form.Controls.Add(cardPanel);

            // 内层布局：上方文字区域，下方按钮区域
            TableLayoutPanel innerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            // The text row takes all the height left over after the fixed 48 px button row.
            innerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            innerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            cardPanel.Controls.Add(innerLayout);

            // 上方文字区域
            TableLayoutPanel topLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            // The 54 px icon column holds the 44 px circle plus its 10 px right margin; the text
            // column takes the rest of the width.
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            innerLayout.Controls.Add(topLayout, 0, 0);

            // 左侧图标
            Panel iconWrap = new Panel
            {
                Width = 44,
                Height = 44,
                Margin = new Padding(0, 8, 10, 0),
                BackColor = Color.FromArgb(232, 241, 255)
            };
            // Paints a filled ellipse across the whole 44 by 44 panel, behind the icon.
            iconWrap.Paint += (s, pe) =>
            {
                Rectangle rect = new Rectangle(0, 0, iconWrap.Width - 1, iconWrap.Height - 1);
                using (GraphicsPath path = GetEllipsePath(rect))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(232, 241, 255)))
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    pe.Graphics.FillPath(br, path);
                }
            };
            // A 20 px icon at (12, 12) sits centred in the 44 px circle, because (44 − 20) / 2 =
            // 12.
            PictureBox iconBox = new PictureBox
            {
                Image = SystemIcons.Information.ToBitmap(),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Size = new Size(20, 20),
                Location = new Point(12, 12),
                BackColor = Color.Transparent
            };
            iconWrap.Controls.Add(iconBox);

            // 右侧文字内容
            FlowLayoutPanel textPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 4, 0, 0)
            };

            // 主文本：未找到条码为 {barcode} 的商品
            Label lblMessage = new Label
            {
                AutoSize = true,
                ForeColor = textColor,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                Text = Lang.TMulti("main_069", "未找到条码为 {barcode} 的商品").Replace("{barcode}",Convert.ToString(barcode)),
                Margin = new Padding(0, 8, 0, 5)
            };

            // 左右+回车说明文本
            Label lblHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(320, 0),
                ForeColor = subTextColor,
                Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular),
                Text = Lang.T("main.hint.lr_enter","左右键选择，回车确认"),
                Margin = new Padding(0, 0, 0, 0)
            };

            // The panel flows top-down, so the bold message sits above the smaller hint. The hint
            // wraps at 320 px because its maximum height is 0 (unlimited).
            textPanel.Controls.Add(lblMessage);
            textPanel.Controls.Add(lblHint);

            // 将图标和文本放到上方布局中
            topLayout.Controls.Add(iconWrap, 0, 0);
            topLayout.Controls.Add(textPanel, 1, 0);

            // 下方按钮容器
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 8, 0, 0)
            };
            // The buttons go into the second, fixed-height row of the inner layout.
            innerLayout.Controls.Add(buttonPanel, 0, 1);

            // Builds one rounded button. A result of Yes marks the blue primary button, and a
            // result of OK gets a blue starting border instead of the grey one.
            Func<string, DialogResult, Button> createPillButton =
    (text, dr) =>
    {
        bool isPrimary = dr == DialogResult.Yes;
        bool isDefault = dr == DialogResult.OK;
        Button btn = new Button { Text = text };

        // === macOS 风格：圆角矩形 ===
        btn.FlatStyle = FlatStyle.Flat;
        // The exit button's blue starting border does not last: the Shown handler recolours all
        // three so the search button shows as selected.
        btn.FlatAppearance.BorderColor = isDefault
            ? Color.FromArgb(0, 122, 255)   // 默认按钮蓝线
            : borderColor;

        // The flat hover, press and checked colours are set to transparent. The visible fill comes
        // from BackColor through the Paint handler below.
        btn.FlatAppearance.CheckedBackColor = Color.Transparent;
        btn.FlatAppearance.MouseDownBackColor = Color.Transparent;
        btn.FlatAppearance.MouseOverBackColor = Color.Transparent;

        btn.UseVisualStyleBackColor = false;
        btn.BackColor = isPrimary ? primaryColor : grayBtnColor;
        btn.Cursor = Cursors.Hand;
        btn.BackgroundImage = null;

        // Giving a button a DialogResult makes a click on it set the modal form's result.
        btn.DialogResult = dr;
        btn.FlatAppearance.BorderSize = 2;
        btn.Height = 34;
        // The primary button is 110 px wide and the others 90 px. With 4 px side margins the row
        // needs 110 + 90 + 90 + 3 × 8 = 314 px.
        btn.Width = isPrimary ? 110 : 90;
        btn.Margin = new Padding(4, 0, 4, 0);

        // 外观比较“矩形 + 圆角”，符合 macOS 面板风格
        btn.Paint += (s, pe) =>
            {
                Button b = (Button)s;
                // The path is inset by one pixel so the 1 px outline is not clipped. The text is
                // centred over the whole client area, white on the blue button and dark on the
                // grey ones.
                Rectangle rect = new Rectangle(1, 1, b.Width - 2, b.Height - 2);
                using (GraphicsPath path = RoundedPath(rect, 8))
                using (SolidBrush br = new SolidBrush(b.BackColor))
                using (Pen pen = new Pen(b.FlatAppearance.BorderColor, 1f))
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    pe.Graphics.FillPath(br, path);
                    pe.Graphics.DrawPath(pen, path);
                    TextRenderer.DrawText(
                        pe.Graphics,
                        b.Text,
                        b.Font,
                        b.ClientRectangle,
                        isPrimary ? Color.White : textColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
        return btn;
    };

            // 按钮
            Button btnYes = createPillButton(Lang.T("main.btn.add","新增"), DialogResult.Yes);     // 蓝色主按钮
            Button btnRetry = createPillButton(Lang.T("main.btn.find","查找"), DialogResult.Retry); // 查找
            Button btnNo = createPillButton(Lang.T("main.btn.exit","退出"), DialogResult.OK);      // 退出

            buttonPanel.Controls.Add(btnYes);
            buttonPanel.Controls.Add(btnRetry);
            buttonPanel.Controls.Add(btnNo);
            // The order of this list sets the index used by both the click handlers and OnKey: 0
            // is add, 1 is search, 2 is exit. selectedIndex starts at 1 to match the Shown
            // highlight.
            List<Button> buttons = new List<Button> { btnYes, btnRetry, btnNo };
            int selectedIndex = 1; // 默认选中“查找”

            for (int i = 0; i < buttons.Count; i++)
            {
                // A for-loop variable is shared by all iterations. Without this copy every handler
                // would read the final value 3 and fall into the exit branch.
                int idx = i;
                // Each click sets the form result for its index and closes the form explicitly.
                buttons[idx].Click += (s2, e2) =>
                {
                    if (idx == 0)
                    {
                        form.DialogResult = DialogResult.Yes;
                    }
                    else if (idx == 1)
                    {
                        form.DialogResult = DialogResult.Retry;
                    }
                    else
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    form.Close();
                };
            }

            // 左右键切换选中 + Enter 触发当前按钮
            form.OnKey = (k) =>
            {
                // Left and Up move back, Right and Down move forward, both wrapping. For example,
                // Left from 0 gives −1, which becomes 2 (exit), and Right from 2 gives 3, which
                // becomes 0 (add).
                if (k == Keys.Left || k == Keys.Up || k == Keys.Right || k == Keys.Down)
                {
                    if (k == Keys.Left || k == Keys.Up)
                    {
                        selectedIndex--;
                        if (selectedIndex < 0) selectedIndex = buttons.Count - 1;
                    }
                    else
                    {
                        selectedIndex++;
                        if (selectedIndex >= buttons.Count) selectedIndex = 0;
                    }

                    // Selection is shown only by border colour: all three borders are reset, then
                    // the selected button gets the hover blue. Keyboard focus does not move, so
                    // Enter acts on selectedIndex, not on the focused control.
                    btnYes.FlatAppearance.BorderColor = borderColor;
                    btnRetry.FlatAppearance.BorderColor = borderColor;
                    btnNo.FlatAppearance.BorderColor = borderColor;

                    if (selectedIndex == 0)
                        btnYes.FlatAppearance.BorderColor = primaryHover;
                    else if (selectedIndex == 1)
                        btnRetry.FlatAppearance.BorderColor = primaryHover;
                    else
                        btnNo.FlatAppearance.BorderColor = primaryHover;

                    return true;
                }
                else if (k == Keys.Enter)
                {
                    // Enter confirms the highlighted button, using the same index-to-result
                    // mapping as the click handlers.
                    if (selectedIndex == 0)
                    {
                        form.DialogResult = DialogResult.Yes;
                    }
                    else if (selectedIndex == 1)
                    {
                        form.DialogResult = DialogResult.Retry;
                    }
                    else
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    form.Close();
                    return true;
                }

                // Returning false leaves every other key to normal processing.
                return false;
            };

            // Applies the starting highlight once the dialog is visible. It replaces the exit
            // button's initial blue border and agrees with selectedIndex = 1.
            form.Shown += (s3, e3) =>
            {
                // 窗口显示后给中间“查找”按钮高亮当前选中状态
                btnYes.FlatAppearance.BorderColor = borderColor;
                btnRetry.FlatAppearance.BorderColor = primaryHover;
                btnNo.FlatAppearance.BorderColor = borderColor;
            };

            return form;
        }

        // 检查产品编码是否存在
        private bool CheckProductExists(string barcode)
        {
            // Counts non-discontinued products whose BarCode, UserCode or any semicolon-separated
            // MultiCode entry equals the input. Wrapping MultiCode in semicolons lets one pattern
            // match first, middle and last entries: "111;222" becomes ";111;222;", which matches
            // "%;222;%" but not "%;22;%".
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(
                        @"
SELECT COUNT(1)
FROM articulo
WHERE Discontinued = 0
  AND (
        BarCode = @barcode
        OR UserCode = @barcode
        OR (
            MultiCode IS NOT NULL
            AND (';' + MultiCode + ';') LIKE '%;' + @barcode + ';%'
        )
      )", conn);
                    // The barcode is sent as a command parameter, not spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@barcode", barcode);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception ex)
            {
                // Any connection or query error is reported here and then returns false, the same
                // value as a product that does not exist.
                MessageBox.Show(
                    Lang.TMulti("main_073", "检查商品时出错: {ex.Message}").Replace("{ex.Message}",Convert.ToString(ex.Message)),
                    Lang.TMulti("main_004", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return false;
            }
        }


        /// <summary>
        /// Each branch handles its key and returns, so the order of the checks decides precedence.
        /// Ctrl combinations come first, F7 and F8 fire only without Ctrl, and only the final plus
        /// and minus keys need a real current cart row.
        /// </summary>
        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            // === 0. 主窗口全局快捷：Ctrl+I = 结账打印默认设置 ===
            if (e.Control && e.KeyCode == Keys.I)
            {
                try
                {
                    ShowCheckoutPrintDefaultDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        Lang.TMulti("main_004", "错误") + "\n" + ex.Message,
                        Lang.TMulti("main_004", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                // SuppressKeyPress also drops the character event, so the letter is not typed into
                // the focused box.
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.O)
            {
                try
                {
                    OpenCondimentForCurrentCartRow();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.TMulti("main_004", "错误") + ex.Message, Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // Ctrl+L：切换界面布局（左/右）并重启程序以应用。
            // 规定：购物车内还有商品时，切换布局需要先完成或取消当前交易，避免丢失当前销售数据。
            if (e.Control && e.KeyCode == Keys.L)
            {
                if (_cartLines.Count > 0)
                {
                    MessageBox.Show(Lang.TMulti("main_074", "购物车中还有商品，请先完成或取消当前交易后再切换界面布局。"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Handled = true;
                    return;
                }

                // mode starts at 1, but TryParse writes 0 when it fails. An empty or invalid
                // setting therefore gives mode 0, which toggles to 2; only a stored 2 toggles to
                // 1.
                int mode = 1;
                try { int.TryParse(LocalSettings.Get("Default", "Modopantalla", ""), out mode); } catch { mode = 1; }
                int next = (mode == 2) ? 1 : 2;
                // A failed save is ignored, in which case the restarted instance reads the old
                // layout value.
                try { LocalSettings.Set("Default", "Modopantalla", next.ToString()); } catch { }

                // Restart launches a new instance and Exit ends this process, so the saved layout
                // takes effect on the next load.
                Application.Restart();
                Environment.Exit(0);
                e.Handled = true;
                return;
            }
            // 备忘录快捷键 Ctrl+B
            if (e.Control && e.KeyCode == Keys.B)
            {
                OpenNota();
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // 打卡快捷键 Ctrl+F
            if (e.Control && e.KeyCode == Keys.F)
            {
                OpenAttendance();
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // 新建 VALE 快捷键 Ctrl+M
            if (e.Control && e.KeyCode == Keys.M)
            {
                // The Perm_NewVale flag is checked before the dialog opens. The dialog is given
                // DbConfig's connection string, not _connStr.
                if (!CurrentUser.Perm_NewVale)
                {
                    MessageBox.Show(
                        Lang.TMulti("vale.no_permission", "无权限：新建VALE"),
                        Lang.TMulti("common.info", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    e.Handled = true;
                    return;
                }

                FormValeManage.ShowCreateValeDialog(this, DbConfig.GetConnectionString());
                e.Handled = true;
                return;
            }

            // Up and Down move the cart selection only while the barcode box has focus and the
            // cart has rows; otherwise they fall through to the checks below. For example, row 3
            // with Up gives index 2, and no current row with Down gives index 1. The raw index,
            // possibly −1 or past the end, goes to SelectCartRowSafe.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                if (txtBarcodeInput.Focused)
                {
                    if (dgvCart != null && dgvCart.RowCount > 0)
                    {
                        int step = 0;
                        if (e.KeyCode == Keys.Up) step = -1;
                        else if (e.KeyCode == Keys.Down) step = 1;
                        int idx = dgvCart.CurrentRow?.Index ?? 0;
                        idx += step;
                        SelectCartRowSafe(idx);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // ==========================
            // 以下是统一的快捷键切换逻辑
            // ==========================
            if (e.KeyCode == Keys.Escape)
            {
                // Escape closes the main sales form itself, not a dialog.
                this.Close();
                e.Handled = true;
                return;
            }

            // Keys.Next is Page Down, which starts checkout; Keys.Prior below is Page Up, which
            // changes the price.
            if (e.KeyCode == Keys.Next)
            {
                BtnCheckout_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Prior)
            {
                ChangePrice();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F10)
            {
                using (FormHotkeysHelp dlg = new FormHotkeysHelp())
                {
                    dlg.ShowDialog(this);
                }
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Home)
            {
                // Editing the name needs an existing, non-placeholder cart row; otherwise an
                // information message is shown.
                if (dgvCart.CurrentRow != null && !dgvCart.CurrentRow.IsNewRow)
                {
                    EditProductName(dgvCart.CurrentRow);
                }
                else
                {
                    MessageBox.Show(Lang.TMulti("main_054", "请先在购物车中选中要修改的产品！"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                e.Handled = true;
                return;
            }

          
            if (e.KeyCode == Keys.F3)
            {
                BtnOpenDrawer_Click(null, null);
                e.Handled = true;
                return;
            }

            // F8 对账（SalesList / F8 Cierre）
            // 带权限校验：无 Perm_DailyClose 时拦截
            if (!e.Control && e.KeyCode == Keys.F8)
            {
                if (!CurrentUser.Perm_DailyClose)
                {
                    MessageBox.Show(
                        Lang.TMulti("main_075", "没有日结 / 查看订单权限"),
                        Lang.TMulti("main_041", "权限不足"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    txtBarcodeInput.Focus();
                    e.Handled = true;
                    return;
                }

                // The sales list receives the current user's id, full name and role, and focus
                // goes back to scanning afterwards.
                OpenSalesList(this, _connStr, _userId, _fullName, _role);
                txtBarcodeInput.Focus();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F12)
            {
                // Reprints the last order using the main connection string, then returns focus to
                // the barcode box.
                ReceiptPrintService.ReprintLastOrder(_connStr);

                txtBarcodeInput.Focus();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Insert)
            {
                BtnFindProduct_Click(null, null);
                e.Handled = true;
                return;
            }

            // F9：打印报价单（Quote）
            if (e.KeyCode == Keys.F9)
            {
                BtnPrintQuote_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.End)
            {
                SelectCustomer();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Pause)
            {
                // Pause opens the quantity editor only for a real selected row, the same guard
                // Home uses.
                if (dgvCart.CurrentRow != null && !dgvCart.CurrentRow.IsNewRow)
                {
                    BtnQty_Click(null, null);
                }
                else
                {
                    MessageBox.Show(Lang.TMulti("main_054", "请先在购物车中选中要修改的产品！"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                e.Handled = true;
                return;
            }

            // OemClear is treated the same as Delete for removing a cart row.
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.OemClear)
            {
                DeleteRow();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F1)
            {
                BtnManager_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F2)
            {
                BtnNew_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F4)
            {
                CancelOrder_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F5)
            {
                HoldOrder_Click(null, null);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F6)
            {
                RetrieveOrder_Click(null, null);
                e.Handled = true;
                return;
            }

            // F7：编辑产品信息（FullInfo / Product Maintenance）— 不带 Ctrl
            if (!e.Control && e.KeyCode == Keys.F7)
            {
                if (dgvCart != null && dgvCart.CurrentRow != null && !dgvCart.CurrentRow.IsNewRow)
                {
                    EditProductFullInfo(dgvCart.CurrentRow);
                }
                else
                {
                    MessageBox.Show(Lang.TMulti("main_076", "请先在购物车中选中一个商品再编辑。"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // 保持焦点在扫码条码框，便于继续扫码刷新购物车
                    try { txtBarcodeInput.Focus(); txtBarcodeInput.SelectAll(); } catch { }
                }
                e.Handled = true;
                return;
            }

            // Divide and the question-mark key share one branch: with Ctrl they apply the order
            // discount, without Ctrl the line discount.
            if (e.KeyCode == Keys.Divide || e.KeyCode == Keys.OemQuestion)
            {
                if (e.Control)
                    BtnOrderDiscount_Click(null, null);
                else
                    BtnDiscount_Click(null, null);
                e.Handled = true;
                return;
            }

            // Every key below needs an existing cart row. Returning here leaves Handled false, so
            // the key keeps its default behaviour.
            if (dgvCart.CurrentRow == null || dgvCart.CurrentRow.IsNewRow) return;

            // Plus raises the current row's quantity by 1 and minus lowers it by 1, on both the
            // numpad and the main keyboard.
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                ChangeQuantity(1);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                ChangeQuantity(-1);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// 购物车「商品」列在销售界面显示：第一行商品名、其后票号与佐料（同一列分行）。
        /// </summary>
        private void DgvCart_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Changes only the displayed text of the ProductName column, never the cell value. For
            // example, product "Tea" with IsTicket 1, code "A12" and condiment "Sugar" shows three
            // lines: "Tea", the ticket label with "A12", and "Sugar".
            try
            {
                if (dgvCart == null) return;
                // Negative indexes are header cells, which have no product text.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (dgvCart.Columns[e.ColumnIndex].Name != "ProductName") return;

                DataGridViewRow row = dgvCart.Rows[e.RowIndex];
                string product = Convert.ToString(row.Cells["ProductName"].Value) ?? "";
                string condiment = "";
                // Each optional column is checked first, so a grid without CondimentText, IsTicket
                // or TicketCode still shows the plain name.
                if (dgvCart.Columns.Contains("CondimentText"))
                    condiment = Convert.ToString(row.Cells["CondimentText"].Value) ?? "";

                string ticketCode = "";
                int isTicket = 0;
                if (dgvCart.Columns.Contains("IsTicket"))
                    isTicket = ToInt(row.Cells["IsTicket"].Value);
                // A ticket line appears only when IsTicket is exactly 1 and the trimmed code is
                // not blank.
                if (isTicket == 1 && dgvCart.Columns.Contains("TicketCode"))
                    ticketCode = Convert.ToString(row.Cells["TicketCode"].Value ?? "").Trim();

                List<string> lines = new List<string>();
                lines.Add(product);
                if (!string.IsNullOrWhiteSpace(ticketCode))
                    lines.Add(Lang.TMulti("ticket.code.label", "票号") + ": " + ticketCode);
                condiment = (condiment ?? "").Trim();
                if (!string.IsNullOrEmpty(condiment)) lines.Add(condiment);
                // Setting FormattingApplied makes the grid use this joined text as the final
                // display value.
                e.Value = string.Join(Environment.NewLine, lines.ToArray());
                e.FormattingApplied = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ctrl+O：为当前购物车行打开佐料编辑器。
        /// </summary>
        private void OpenCondimentForCurrentCartRow()
        {
            // Returns without doing anything when there is no grid, no current row, or only the
            // new-row placeholder is current.
            if (dgvCart == null || dgvCart.CurrentRow == null || dgvCart.CurrentRow.IsNewRow) return;
            OpenCondimentForCartRow(dgvCart.CurrentRow);
        }

        /// <summary>
        /// 明确针对指定购物车行打开佐料弹窗，并按佐料金额调整该行单价。
        /// </summary>
        private void OpenCondimentForCartRow(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow) return;
            // Rows with a blank product name are skipped, so no condiment dialog opens for them.
            if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["ProductName"].Value) ?? "")) return;

            string initialText = "";
            if (dgvCart.Columns.Contains("CondimentText"))
                initialText = Convert.ToString(row.Cells["CondimentText"].Value) ?? "";

            // The previous condiment amount is parsed with the invariant culture and falls back to
            // 0 when missing or unparsable. Amounts are written back as "0.00", so they parse the
            // same way next time.
            decimal previousCondimentAmount = 0;
            if (dgvCart.Columns.Contains("CondimentAmount"))
                decimal.TryParse(Convert.ToString(row.Cells["CondimentAmount"].Value), NumberStyles.Any, CultureInfo.InvariantCulture, out previousCondimentAmount);

            try
            {
                // Selects the row before the modal dialog so the cashier can see which line is
                // being edited; selection errors are ignored.
                dgvCart.ClearSelection();
                row.Selected = true;
                if (dgvCart.Columns.Contains("ProductName")) dgvCart.CurrentCell = row.Cells["ProductName"];
            }
            catch { }

            using (FormCondiment f = new FormCondiment(_connStr, initialText))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                try { f.Icon = this.Icon; } catch { }
                // Cancelling the dialog leaves the row's text, amount and price untouched.
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    string resultText = (f.ResultText ?? "").Trim();
                    decimal resultAmount = f.ResultAmount;

                    if (dgvCart.Columns.Contains("CondimentText"))
                        row.Cells["CondimentText"].Value = resultText;

                    if (dgvCart.Columns.Contains("CondimentAmount"))
                        row.Cells["CondimentAmount"].Value = resultAmount.ToString("0.00");

                    // A non-zero amount sets price = base + amount. With a stored base of 4.50 and
                    // a new amount of 0.80, the price becomes 5.30.
                    if (resultAmount != 0m && dgvCart.Columns.Contains("Price"))
                    {
                        decimal basePrice = 0;
                        decimal oldAmount = previousCondimentAmount;
                        if (dgvCart.Columns.Contains("BasePrice") && row.Cells["BasePrice"].Value != null && row.Cells["BasePrice"].Value != DBNull.Value)
                            decimal.TryParse(Convert.ToString(row.Cells["BasePrice"].Value), NumberStyles.Any, CultureInfo.InvariantCulture, out basePrice);
                        else
                        {
                            // With no stored base, the old amount is subtracted from the current
                            // price: 5.50 − 1.00 = 4.50. That base is saved so a later edit does
                            // not subtract again.
                            decimal currentPrice = 0;
                            decimal.TryParse(Convert.ToString(row.Cells["Price"].Value), NumberStyles.Any, CultureInfo.InvariantCulture, out currentPrice);
                            basePrice = currentPrice - oldAmount;
                            if (dgvCart.Columns.Contains("BasePrice")) row.Cells["BasePrice"].Value = basePrice.ToString("0.00");
                        }
                        row.Cells["Price"].Value = (basePrice + resultAmount).ToString("0.00");
                        if (dgvCart.Columns.Contains("PriceManualEdited")) row.Cells["PriceManualEdited"].Value = "1";
                        // 单价 = BasePrice + 佐料合计(CondimentAmount)，再用 RecalcRow 重算
                        try { RecalcRow(row); } catch { }
                    }
                    else if (dgvCart.Columns.Contains("BasePrice") && dgvCart.Columns.Contains("Price"))
                    {
                        // A zero amount puts the price back to the stored base. If no base was
                        // ever stored, the price is left as it is.
                        decimal basePrice = 0;
                        if (row.Cells["BasePrice"].Value != null && row.Cells["BasePrice"].Value != DBNull.Value
                            && decimal.TryParse(Convert.ToString(row.Cells["BasePrice"].Value), NumberStyles.Any, CultureInfo.InvariantCulture, out basePrice))
                        {
                            row.Cells["Price"].Value = basePrice.ToString("0.00");
                            if (dgvCart.Columns.Contains("PriceManualEdited")) row.Cells["PriceManualEdited"].Value = "1";
                            try { RecalcRow(row); } catch { }
                        }
                    }

                    // Invalidating the row makes CellFormatting run again, so the new condiment
                    // line appears under the product name.
                    dgvCart.InvalidateRow(row.Index);
                    try { RequestSmoothRefresh(); } catch { }
                    // Focus returns to the barcode box so scanning can continue.
                    txtBarcodeInput?.Focus();
                }
            }
        }

        /// <summary>
        /// Opens the note dialog modally with the connection string and the user's full name; any
        /// exception is shown in an error box.
        /// </summary>
        private void OpenNota()
        {
            try
            {
                using (FormNota dlg = new FormNota(_connStr, _fullName))
                {
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main.nota.err","打开备忘录失败：") + "\n" + ex.Message,Lang.TMulti("main_004","错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenAttendance()
        {
            try
            {
                // The attendance dialog gets the current user id and full name. Copying the icon
                // is wrapped so a failure cannot stop the dialog.
                using (FormAttendance dlg = new FormAttendance(_connStr, _userId, _fullName))
                {
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    try { dlg.Icon = this.Icon; } catch { }
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("attendance.open_failed", "打开打卡页面失败：") + "\n" + ex.Message, Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Categories come first, and loading them also loads the first category's products. Cart
        /// settings, the refresh request and focus follow, and the slower side tasks start last.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // 分类首屏必须先渲染；热区/视觉微调/客显/备份都是次要功能，不能阻塞销售主界面可用时间。
            LoadCategories();
            ApplyTactilCartSettings();
            RequestSmoothRefresh();
            txtBarcodeInput.Focus();
            StartNonBlockingStartupTasks();
        }

        private void StartNonBlockingStartupTasks()
        {
            // 自动备份放后台执行，避免启动瞬间界面停住。
            try
            {
                // The backup check runs on a thread-pool task. Its exceptions are swallowed, so a
                // failing backup never reaches the UI.
                System.Threading.Tasks.Task.Run(delegate
                {
                    try { BackupHelper.CheckAutoBackup(_connStr); }
                    catch { }
                });
            }
            catch { }

            // 客显在主界面显示后再启动；开启客显时单独放到 STA 后台线程初始化。
            try
            {
                // BeginInvoke queues the delegate on the UI message loop, so it runs only after
                // Load has returned.
                this.BeginInvoke(new Action(delegate
                {
                    try
                    {
                        // When the customer display is disabled, SecondScreen.Start runs on the UI
                        // thread. When it is enabled, initialisation moves to its own thread.
                        if (!IsCustomerDisplayEnabled())
                        {
                            SecondScreen.Start();
                        }
                        else
                        {
                            System.Threading.Thread t = new System.Threading.Thread(delegate()
                            {
                                try { InitCustomerDisplayIfEnabled(); }
                                catch { }
                            });
                            // The thread is a background thread, so it does not keep the process
                            // alive. It uses a single-threaded apartment (STA) so components that
                            // need one can be created there.
                            t.IsBackground = true;
                            t.SetApartmentState(System.Threading.ApartmentState.STA);
                            t.Start();
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }

        private void LoadCategories()
        {
            // Without the table there is nothing to fill, so the method returns before touching
            // the database. The old buttons and row styles are cleared so a reload does not stack
            // rows.
            if (categoryTable != null)
            {
                categoryTable.Controls.Clear();
                categoryTable.RowStyles.Clear();
            }
            else return;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Only active categories flagged for the home screen are listed, ordered by
                    // Orden with ClaseID breaking ties.
                    SqlCommand cmd = new SqlCommand(
                        @"
                SELECT ClaseID, ClaseName, Orden, Activo, HomeShow
                FROM articuloclase
                WHERE Activo = 1 AND HomeShow = 1      -- 只显示设置了首页显示的分类
                ORDER BY Orden, ClaseID", conn);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        int row = 0;
                        while (dr.Read())
                        {
                            Button btn = new Button();
                            btn.Text = dr["ClaseName"].ToString();
                            // Tag holds the ClaseID from column 0 as an int, and the cast below
                            // reads it back.
                            btn.Tag = dr.GetInt32(0);
                            btn.Dock = DockStyle.Fill;
                            btn.Margin = new Padding(0, 0, 0, 4);
                            btn.Height = 40;
                            btn.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                            btn.BackColor = Color.FromArgb(245, 245, 247);
                            btn.ForeColor = _darkColor;
                            btn.FlatStyle = FlatStyle.Flat;
                            btn.Cursor = Cursors.Hand;
                            btn.TextAlign = ContentAlignment.MiddleCenter;
                            btn.FlatAppearance.BorderSize = 0;
                            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 247);
                            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 245, 247);
                            btn.TabStop = false;
                            btn.Click += new EventHandler(Category_Click);
                            // Each category adds one 65 px row. The button is docked to fill its
                            // cell, so the row height, not Height = 40, decides its size.
                            categoryTable.RowCount = row + 1;
                            categoryTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 65F));
                            categoryTable.Controls.Add(btn, 0, row);
                            row++;
                        }
                        if (row > 0)
                        {
                            // A final 20 percent filler row takes the leftover height. With three
                            // categories, rows 0 to 2 are 65 px each and row 3 absorbs the rest,
                            // keeping the buttons at the top.
                            categoryTable.RowCount++;
                            categoryTable.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
                            // The first button becomes the current category, is highlighted blue
                            // and resets the product page to 0 before its products load. With no
                            // categories, _currentCategoryId keeps its earlier value.
                            Button first = categoryTable.GetControlFromPosition(0, 0) as Button;
                            if (first != null)
                            {
                                _currentCategoryId = (int)first.Tag;
                                _productPageIndex = 0;
                                first.BackColor = Color.FromArgb(0, 122, 255);
                                first.ForeColor = Color.White;

                                LoadProducts();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended directly to the translated text, with no
                // separator.
                MessageBox.Show(Lang.TMulti("main_077", "加载分类失败") + ex.Message);
            }
        }
    }
}
