using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DraveLio
{
    // 键盘收银界面：构造、购物车网格、扫码框快捷键、行编辑、挂单/取单/取消、暂存
    public partial class FormMainKeyboard : Form, IMessageFilter
    {
        private readonly List<VirtualCartLine> _cartLines = new List<VirtualCartLine>();
        private readonly Dictionary<decimal, decimal> _reqRateByIva = new Dictionary<decimal, decimal>();
        private bool _clientFacturaConIVA;
        private bool _clientPrecioConIVA;
        private string _currentClientName = "";
        private string _currentClientNif = "";
        private string _currentClientPhone = "";

        private readonly Color _darkColor = Color.FromArgb(28, 28, 30);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _whiteColor = Color.White;
        private readonly Color _borderColor = Color.FromArgb(229, 229, 234);
        private readonly Font _fontMedium = new Font("Segoe UI", 10f);

        /// <summary>
        /// A blank full name falls back to the login name, and a blank role falls back to "User".
        /// </summary>
        public FormMainKeyboard()
            : this(CurrentUser.UserID,
                   string.IsNullOrWhiteSpace(CurrentUser.FullName) ? CurrentUser.LoginName : CurrentUser.FullName,
                   string.IsNullOrWhiteSpace(CurrentUser.Role) ? "User" : CurrentUser.Role)
        {
        }

        public FormMainKeyboard(int userId, string fullName, string role)
        {
            _userId = userId;
            _fullName = fullName;
            _role = role;
            _connStr = DbConfig.GetConnectionString();

            Text = ReadOemTitleForWindow();
            // Without a window manager (Xvfb) Maximized has no effect, so the size is set as well.
            Size = Screen.PrimaryScreen.WorkingArea.Size;
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            // If the logo resource cannot be read, the window keeps the default icon instead of
            // failing to open.
            try { Icon = new Icon(new MemoryStream(Properties.Resources.logo)); } catch { }

            // Client settings get their defaults before the UI is built, so nothing reads them
            // before they are set.
            ResetClientSettingsToDefault();
            InitializeUI();
            _customerDisplay = SalesCart.OpenCustomerDisplay();

            // 上单覆盖层显示时，任意点击/按键将其关闭
            Application.AddMessageFilter(this);
            // The flag lets FormClosing remove the filter only when it was installed, and only
            // once.
            _overlayMessageFilterInstalled = true;
            // The saved cart is restored before the last-order label and the totals are refreshed,
            // so both reflect the restored lines.
            Load += (s, e) => { RestoreCartTemp(); RefreshLastOrderSummaryLabel(); RequestRecalc(); };
            FormClosing += (s, e) =>
            {
                if (_overlayMessageFilterInstalled) Application.RemoveMessageFilter(this);
                _overlayMessageFilterInstalled = false;
                // Saves without the debounce delay, since the form is closing and a pending timer
                // might never fire; Load restores this cart next time.
                SaveCartTempNow();
                try { _customerDisplay?.Dispose(); } catch { }
                try { _scale?.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// A key press or left click anywhere in the application hides the last-checkout overlay
        /// while it is visible.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            const int WM_KEYDOWN = 0x0100, WM_LBUTTONDOWN = 0x0201;
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_LBUTTONDOWN) && _lastCheckoutOverlay != null && !_lastCheckoutOverlay.IsDisposed && _lastCheckoutOverlay.Visible)
            {
                try { _lastCheckoutOverlay.Hide(); } catch { }
            }
            // The message still goes to its control.
            return false;
        }

        private static decimal ToDecimal(object v) => FormMain.ToDecimal(v);
        private static int ToInt(object v) => FormMain.ToInt(v);
        private static string FormatDiscountDisplay(decimal v) => FormMain.FormatDiscountDisplay(v);

        /// <summary>
        /// Default client terms: invoice and prices with IVA, no REQ, no VIP price, no Verifactu
        /// flag, zero discount.
        /// </summary>
        private void ResetClientSettingsToDefault()
        {
            _clientFacturaConIVA = true;
            _clientPrecioConIVA = true;
            _clientFacturaConREQ = false;
            _clientUseVipPrice = false;
            _clientVerifatuOk = false;
            _clientDiscountRate = 0m;
        }

        private void InitializeDataGridView()
        {
            dgvCart = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                VirtualMode = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = _whiteColor,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                GridColor = _borderColor,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 34,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Font = new Font("Segoe UI", 11f),
                RowTemplate = { Height = 32 },
                TabStop = false
            };
            dgvCart.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvCart.RowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 237, 255);
            dgvCart.RowsDefaultCellStyle.SelectionForeColor = _darkColor;
            // Name, header, fill weight; a weight of 0 is a hidden column.
            var cols = new (string, string, float)[]
            {
                ("RowNo", "#", 4), ("ProductID", "ID", 0), ("Barcode", Lang.TMulti("main_027", "条码"), 16),
                ("ProductName", Lang.TMulti("main_028", "产品"), 34), ("Qty", Lang.TMulti("main_029", "数量"), 8),
                ("Price", Lang.TMulti("main_030", "单价"), 9), ("Discount", "Dto%", 7), ("Tax", "Iva%", 7),
                ("Total", Lang.TMulti("main_031", "小计"), 10)
            };
            foreach (var c in cols)
            {
                // FillWeight must be positive, so hidden columns with weight 0 get 1; they take no
                // space because Visible is false.
                var col = new DataGridViewTextBoxColumn { Name = c.Item1, HeaderText = c.Item2, Visible = c.Item3 > 0, FillWeight = Math.Max(1, c.Item3) };
                if (c.Item1 != "ProductName" && c.Item1 != "Barcode") col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dgvCart.Columns.Add(col);
            }
            dgvCart.Columns["Total"].DefaultCellStyle.ForeColor = _dangerColor;
            // Weighed quantities show up to three decimals without trailing zeros: 1.250 shows as
            // "1.25", 2 as "2".
            dgvCart.Columns["Qty"].DefaultCellStyle.Format = "0.###";
            dgvCart.CellValueNeeded += DgvCart_CellValueNeeded_Virtual;
            dgvCart.CellValuePushed += DgvCart_CellValuePushed_Virtual;
            dgvCart.CellDoubleClick += (s, e) =>
            {
                // Header and corner clicks report index -1 and are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                SelectCartRowSafe(e.RowIndex);
                EditCurrentLine(dgvCart.Columns[e.ColumnIndex].Name);
            };
        }

        private void SelectCartRowSafe(int index) => SalesCart.SelectRow(dgvCart, index);

        /// <summary>The product picture goes on the right when the window is tall enough, else under the totals.</summary>
        private void ApplyResponsiveProductImageLayout()
        {
            if (_rightImageHost == null || _bottomImageHost == null) return;
            // At 900 px client height and above the picture goes on the right; below that it goes
            // under the totals.
            bool right = ClientSize.Height >= 900;
            _rightImageHost.Visible = right;
            _bottomImageHost.Visible = !right;
        }

        // ===================== 扫码框 =====================

        private static void TxtBarcodeInput_KeyPress(object sender, KeyPressEventArgs e) => FormMain.TxtBarcodeInput_KeyPress(sender, e);

        /// <summary>A code typed or scanned shows that product's picture and stock after a short pause.</summary>
        private void TxtBarcodeInput_TextChanged(object sender, EventArgs e)
        {
            string code = txtBarcodeInput.Text.Trim();
            if (code.Length == 0) return;
            // Fast scanning restarts the 400 ms timer, so only the last pause triggers a lookup.
            // The box is read again when the timer fires, not when the text changed.
            _productImageDelayTimer = SalesCart.Debounce(_productImageDelayTimer, 400, () =>
            {
                DataRow r = SalesCart.FindProductByCode(_connStr, txtBarcodeInput.Text.Trim());
                if (r != null) ShowProductPicture(ToInt(r["ProductID"]));
            });
        }

        private void ShowProductPicture(int productId)
        {
            _pendingProductImageId = productId;
            // A product without a row or with empty image bytes clears both pictures.
            DataTable dt = SalesCart.Query(_connStr, "SELECT Image FROM articulo WHERE ProductID=@id", p => p.AddWithValue("@id", productId));
            Image img = null;
            if (dt.Rows.Count > 0 && dt.Rows[0][0] is byte[] bytes && bytes.Length > 0)
                try { using (var ms = new MemoryStream(bytes)) img = new Bitmap(Image.FromStream(ms)); } catch { }
            picLastProductImage.Image = img;
            picLastProductImageRight.Image = img;
            UpdateProductStockOverlay(productId);
        }

        /// <summary>
        /// Enter adds the scanned code (a price with a decimal point is a temporary product); the
        /// other keys are the shortcuts listed on the screen.
        /// </summary>
        private void TxtBarcodeInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Taken before the switch: it tells whether +, -, / and the letter keys are shortcuts
            // or typed characters.
            bool empty = txtBarcodeInput.TextLength == 0;
            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    string text = txtBarcodeInput.Text.Trim();
                    // The box is cleared before the code is handled, so it is ready for the next
                    // scan even when a dialog opens.
                    txtBarcodeInput.Clear();
                    if (text.Length == 0) break;
                    decimal price;
                    // A temporary product has id 0, no barcode and the default tax rate.
                    if (SalesCart.TryParseTemporaryPrice(text, out price))
                    {
                        if (price < 0m)
                            MessageBox.Show(Lang.TMulti("main_060", "临时商品格式不支持负数！\r\n请输入正数价格。"), Lang.TMulti("main_061", "格式错误"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        else
                            AddToCart(0, "", Lang.TMulti("main.temp_product", "临时商品"), price, GetDefaultTaxRate(_connStr), "");
                    }
                    else AddProductByBarcode(text);
                    break;
                case Keys.Up:
                case Keys.Down:
                    // Up on the first row stays on row 0.
                    SelectCartRowSafe(Math.Max(0, CurrentCartRowIndex() + (e.KeyCode == Keys.Up ? -1 : 1)));
                    break;
                case Keys.Delete:
                    RemoveCartLineAt(CurrentCartRowIndex());
                    RequestRecalc();
                    break;
                case Keys.Add:
                case Keys.Oemplus:
                case Keys.Subtract:
                case Keys.OemMinus:
                    // With text in the box these are ordinary characters.
                    if (!empty) { handled = false; break; }
                    var line = GetCurrentCartLine();
                    if (line != null)
                    {
                        line.Qty += (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) ? 1m : -1m;
                        // Stepping never leaves a zero quantity: 1 - 1 gives -1.
                        if (line.Qty == 0m) line.Qty = (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) ? 1m : -1m;
                        RecalcCartLine(line);
                        InvalidateCartLine(line);
                        ScheduleSaveCartTemp();
                        RequestRecalc();
                    }
                    break;
                case Keys.Home: EditCurrentLine("ProductName"); break;
                case Keys.Prior: EditCurrentLine("Price"); break;
                case Keys.Pause: EditCurrentLine("Qty"); break;
                case Keys.Divide:
                case Keys.OemQuestion:
                    // Ctrl+/ opens the order discount even with text in the box. A plain / is a
                    // line-discount shortcut only while the box is empty.
                    if (!empty && !e.Control) { handled = false; break; }
                    if (e.Control) EditOrderDiscount(); else EditCurrentLine("Discount");
                    break;
                case Keys.End: SelectCustomer(); break;
                case Keys.Insert: FindProduct(null); break;
                case Keys.Next: BtnCheckout_Click(null, null); break;
                case Keys.F1: BtnManager_Click(null, null); break;
                case Keys.F2: EditProduct(null); break;
                case Keys.F3: BtnOpenDrawer_Click(null, null); break;
                case Keys.F4: CancelOrder(); break;
                case Keys.F5: HoldOrder(); break;
                case Keys.F6: RetrieveOrder(); break;
                case Keys.F7:
                    var cur = GetCurrentCartLine();
                    if (cur != null && cur.ProductID > 0) EditProduct(cur.ProductID);
                    break;
                case Keys.F8:
                    if (RequirePerm(CurrentUser.Perm_DailyClose, Lang.TMulti("kb.closed_orders", "已结单")))
                        FormMain.OpenSalesList(this, _connStr, _userId, _fullName, _role);
                    break;
                case Keys.F9: BtnPrintQuote_Click(null, null); break;
                case Keys.F10:
                    using (var dlg = new FormHotkeysHelp()) dlg.ShowDialog(this);
                    break;
                case Keys.F11: WindowState = FormWindowState.Minimized; break;
                case Keys.F12: ReceiptPrintService.ReprintLastOrder(_connStr); break;
                case Keys.Escape: Close(); break;
                case Keys.M:
                    if (!e.Control) { handled = false; break; }
                    if (RequirePerm(CurrentUser.Perm_NewVale, "VALE")) FormValeManage.ShowCreateValeDialog(this, _connStr);
                    break;
                case Keys.B:
                    if (!e.Control) { handled = false; break; }
                    using (var nota = new FormNota(_connStr, _fullName)) nota.ShowDialog(this);
                    break;
                case Keys.L:
                    if (!e.Control) { handled = false; break; }
                    SwitchScreenMode();
                    break;
                default:
                    handled = false;
                    break;
            }
            // Unhandled keys go on to the box as normal input.
            if (!handled) return;
            e.Handled = true;
            // SuppressKeyPress keeps the shortcut key from being typed into the box. Focus goes
            // back to the box after any dialog the key opened.
            e.SuppressKeyPress = true;
            try { txtBarcodeInput.Focus(); } catch { }
        }

        /// <summary>
        /// Ctrl+L: writes the other layout to [Default] Modopantalla and restarts. Refused while the
        /// cart holds lines.
        /// </summary>
        private void SwitchScreenMode()
        {
            if (_cartLines.Count > 0)
            {
                MessageBox.Show(Lang.TMulti("main_074", "购物车中还有商品，请先完成或取消当前交易后再切换界面布局。"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An unset value counts as 2 and becomes 1. Any value other than 2 becomes 2.
            LocalSettings.Set("Default", "Modopantalla", LocalSettings.GetInt("Default", "Modopantalla", 2) == 2 ? "1" : "2");
            // The cart was checked to be empty above, so no lines are lost when the application
            // restarts.
            Application.Restart();
            Environment.Exit(0);
        }

        // ===================== 商品 =====================

        private void AddToCart(int productId, string barcode, string name, decimal price, decimal tax, string userCode)
        {
            // Weighed products are never merged, so each weighing gets its own line. Other
            // products with a matching line only add 1 to its quantity.
            bool weigh = SalesCart.IsWeightProduct(_connStr, productId);
            var line = weigh ? null : SalesCart.FindMergeLine(_cartLines, productId, barcode);
            if (line != null)
            {
                line.Qty += 1m;
                RecalcCartLine(line);
                InvalidateCartLine(line);
                SelectCartRowSafe(_cartLines.IndexOf(line));
                ScheduleSaveCartTemp();
            }
            else
            {
                line = NewCartLine(productId, barcode, name, 1m, price, tax, userCode);
                // Temporary lines have no product row, so they start with ExtrasLoaded set.
                // EditProduct sets it back to 0 for lines of an edited product.
                if (productId <= 0) line.ExtrasLoaded = 1;
                // Client terms come first and the order discount second, and both are applied
                // before the line is recalculated and added.
                ApplyClientToCartLine(line);
                ApplyGlobalDiscountToCartLine(line);
                RecalcCartLine(line);
                AddCartLine(line);
            }
            if (productId > 0) ShowProductPicture(productId);
            RequestRecalc();
            // Weighing runs after the line is in the cart with quantity 1. If weighing is
            // cancelled, that quantity stays.
            if (weigh) WeighLine(line);
        }

        /// <summary>A weighed product's own line: the touch screen's scale read (1.8 s), else the weight pad.</summary>
        private async void WeighLine(VirtualCartLine line)
        {
            var wf = new FormWeighAuto();
            wf.Show(this);
            // If the scale cannot be opened, a null scale and the error are passed on; the
            // automatic read waits up to 1800 ms.
            decimal? kg = await FormMain.TryReadAutoStableKgAsync(FormMain.TryEnsureScaleOpened(ref _scale, out string err) ? _scale : null, err, wf, 1800);
            wf.Close();
            wf.Dispose();
            // Null, zero or negative readings fall back to the pad. The pad accepts only positive
            // weights; cancelling gives null.
            if (!(kg > 0m))
                using (var f = new FormNumberPad(Lang.TMulti("main_103", "重量(kg)"), line.Qty.ToString("0.###"), false, true, true))
                    kg = f.ShowDialog(this) == DialogResult.OK && f.Value > 0m ? f.Value : (decimal?)null;
            // The form may have closed while awaiting the scale.
            if (kg == null || IsDisposed) return;
            line.Qty = kg.Value;
            RecalcCartLine(line);
            InvalidateCartLine(line);
            ScheduleSaveCartTemp();
            RequestRecalc();
        }

        private void AddProductByBarcode(string code)
        {
            DataRow r = SalesCart.FindProductByCode(_connStr, code);
            if (r != null)
            {
                AddToCart(ToInt(r["ProductID"]), Convert.ToString(r["BarCode"]), Convert.ToString(r["ProductName"]),
                    ToDecimal(r["UnitPrice"]), ToDecimal(r["Tax"]), Convert.ToString(r["UserCode"]));
                return;
            }
            try { System.Media.SystemSounds.Hand.Play(); } catch { }
            // 与触屏界面同一个「商品不存在」对话框：新增 / 查找 / 退出
            DialogResult dr;
            using (Form f = FormMain.CreateProductNotFoundDialog(code)) dr = f.ShowDialog(this);
            // Creating the product requires the product-edit permission. The new product is not
            // added to the cart; the code must be scanned again.
            if (dr == DialogResult.Yes && RequirePerm(CurrentUser.Perm_ProductEdit, Lang.TMulti("main_072", "商品编辑")))
                using (var f = new FormArticuloEdit(_connStr, null, code)) f.ShowDialog(this);
            else if (dr == DialogResult.Retry)
                FindProduct(code);
        }

        private void FindProduct(string keyword)
        {
            // The keyword is passed only for searches that come from an unknown code; Insert opens
            // the search empty.
            using (var f = new FormArticulo(_connStr, true, keyword, keyword != null))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) == DialogResult.OK)
                    AddToCart(f.SelectedProductId, f.SelectedBarcode, f.SelectedProductName, f.SelectedPrice, f.SelectedTax, "");
            }
        }

        /// <summary>F2 new product (id null) / F7 edit the current line's product.</summary>
        private void EditProduct(int? productId)
        {
            if (!RequirePerm(CurrentUser.Perm_ProductEdit, Lang.TMulti("main_072", "商品编辑"))) return;
            using (var f = new FormArticuloEdit(_connStr, productId))
            {
                // A new product (null id) or a cancelled edit leaves the cart as it is.
                if (f.ShowDialog(this) != DialogResult.OK || productId == null) return;
            }
            foreach (var l in _cartLines.Where(x => x.ProductID == productId))
            {
                // Reset so the edited product's data is applied again to lines already in the
                // cart.
                l.ExtrasLoaded = 0;
                ApplyClientToCartLine(l);
                RecalcCartLine(l);
            }
            RequestRecalc();
        }

        /// <summary>Quantity, price, discount or name of the selected line, through the number pad or text box.</summary>
        private void EditCurrentLine(string field)
        {
            var line = GetCurrentCartLine();
            if (line == null) return;
            // The total before the change goes to the price and discount log entries.
            decimal oldTotal = SalesCart.CalcSensitiveLineTotal(line.Qty, line.Price, line.Discount);
            if (field == "ProductName")
            {
                using (var f = new FormTextInput(Lang.TMulti("main_045", "修改产品名称"), Lang.TMulti("main_046", "请输入新的产品名称:"), line.ProductName))
                    if (f.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(f.InputText)) line.ProductName = f.InputText.Trim();
            }
            else if (field == "Qty")
            {
                // Negative quantities are allowed here, unlike price and discount.
                decimal? v = AskNumber(Lang.TMulti("main_048", "修改数量"), line.Qty.ToString("0.###"), true);
                if (v == null) return;
                // A quantity of 0 removes the line.
                if (v.Value == 0m) { RemoveCartLineAt(_cartLines.IndexOf(line)); RequestRecalc(); return; }
                line.Qty = v.Value;
            }
            else if (field == "Price")
            {
                if (!RequirePerm(CurrentUser.Perm_PriceEdit, Lang.TMulti("main_049", "修改价格"))) return;
                decimal old = line.Price;
                decimal? v = AskNumber(Lang.TMulti("main_050", "修改单价"), old.ToString("0.00"), false);
                if (v == null) return;
                // Negative prices are stored as 0.
                line.Price = Math.Max(0m, v.Value);
                line.PriceManualEdited = 1;
                RecalcCartLine(line);
                LogSensitiveLineOperation("PRICE_CHANGE", "改价", line, old.ToString("0.00"), line.Price.ToString("0.00"), oldTotal, line.Total, "手动修改单价");
            }
            else if (field == "Discount")
            {
                if (!RequirePerm(CurrentUser.Perm_Discount, Lang.TMulti("main_051", "打折"))) return;
                if (line.NoDiscount == 1)
                {
                    MessageBox.Show(Lang.TMulti("main_052", "该商品已设置为【禁止打折】，无法修改折扣。"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                decimal old = line.Discount;
                decimal? v = AskNumber(Lang.TMulti("main_053", "修改折扣(%)"), FormatDiscountDisplay(old), false);
                if (v == null) return;
                // Limited to 0–100: an entry of 150 becomes 100, and -5 becomes 0.
                line.Discount = Math.Min(100m, Math.Max(0m, v.Value));
                line.DiscountManualEdited = 1;
                RecalcCartLine(line);
                LogSensitiveLineOperation("DISCOUNT", "折扣", line, FormatDiscountDisplay(old), FormatDiscountDisplay(line.Discount), oldTotal, line.Total, "手动修改单品折扣");
            }
            else return;
            RecalcCartLine(line);
            InvalidateCartLine(line);
            ScheduleSaveCartTemp();
            RequestRecalc();
        }

        /// <summary>Ctrl+/: a percentage taken off the whole order (lines that allow discounts).</summary>
        private void EditOrderDiscount()
        {
            if (!RequirePerm(CurrentUser.Perm_Discount, Lang.TMulti("main_085", "批量折扣(%)"))) return;
            decimal? v = AskNumber(Lang.TMulti("main_085", "批量折扣(%)"), FormatDiscountDisplay(_orderDiscountRate), false);
            if (v == null) return;
            // Same 0–100 limit. Lines with NoDiscount are skipped during recalculation, not here.
            _orderDiscountRate = Math.Min(100m, Math.Max(0m, v.Value));
            LogSensitiveCartOperation("DISCOUNT", "整单折扣", "批量折扣 " + FormatDiscountDisplay(_orderDiscountRate) + "%");
            ScheduleSaveCartTemp();
            RequestRecalc();
        }

        private decimal? AskNumber(string title, string current, bool allowNegative)
        {
            using (var f = new FormNumberPad(title, current, allowNegative, true, true))
            {
                // Enter in the pad confirms the value.
                f.AcceptButton = f.OkButton;
                return f.ShowDialog(this) == DialogResult.OK ? f.Value : (decimal?)null;
            }
        }

        // ===================== 客户 =====================

        private void SelectCustomer()
        {
            try
            {
                using (var frm = new FormClients(_connStr, true))
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    if (frm.ShowDialog(this) != DialogResult.OK) return;
                    _currentClientId = frm.SelectedClientId;
                    _currentClientName = frm.SelectedClientName ?? "";
                }
                OnCustomerChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_038", "打开客户选择窗口失败：{ex.Message}").Replace("{ex.Message}", ex.Message), Lang.TMulti("kb_auto_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>The button shows the client's name; the row under it the NIF and phone.</summary>
        private void UpdateCustomerMetaLabel()
        {
            bool has = _currentClientId > 0;
            btnCustomer.Text = has ? _currentClientName : Lang.TMulti("kb_auto_012", "选择客户(End)");
            // NIF and phone are joined by two spaces, and blank ones are left out. An empty text
            // collapses the label row to height 0.
            string meta = has ? string.Join("  ", new[] { _currentClientNif, _currentClientPhone }.Where(x => !string.IsNullOrWhiteSpace(x))) : "";
            lblCustomerMeta.Text = meta;
            if (lblCustomerMeta.Parent is TableLayoutPanel t) t.RowStyles[1].Height = meta.Length > 0 ? 14f : 0f;
        }

        private void OpenAttendance()
        {
            try
            {
                using (var dlg = new FormAttendance(_connStr, _userId, _fullName))
                {
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("attendance.open_failed", "打开打卡页面失败：") + "\n" + ex.Message, Lang.TMulti("kb_auto_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnManager_Click(object sender, EventArgs e) => SalesCart.OpenManager(_connStr, _userId, _fullName, _role);

        // ===================== 挂单 / 取单 / 取消 =====================

        private void HoldOrder()
        {
            if (_cartLines.Count == 0) return;
            try
            {
                // Totals are recalculated first so the hold is saved with current figures. A
                // retrieved cart passes its source hold id; a new cart passes 0.
                ForceRecalc();
                var s = SalesCart.Summarize(_cartLines, _clientFacturaConIVA, _clientPrecioConIVA, _clientFacturaConREQ, _orderDiscountRate, GetReqRateByIva);
                _currentHoldId = SalesCart.SaveHold(_connStr, _currentHoldId, GetNextHoldNo(), _userId, _currentClientId, _cartLines, s, _orderDiscountRate);
                // Logged before ClearOrder, which resets the hold id to 0.
                LogSensitiveCartOperation("HOLD", "挂单", "HoldID " + _currentHoldId);
                ClearOrder();
            }
            catch (Exception ex)
            {
                // On failure the cart stays loaded.
                MessageBox.Show(Lang.TMulti("main_099", "挂单失败：") + ex.Message, Lang.TMulti("kb_auto_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RetrieveOrder()
        {
            // Retrieving only into an empty cart keeps held lines from mixing with new ones.
            if (_cartLines.Count > 0)
            {
                MessageBox.Show(Lang.TMulti("main_100", "购物车中还有商品，请先挂单或取消当前交易。"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int holdId = SalesCart.PickHold(this, _connStr);
            // 0 or less means no hold was picked.
            if (holdId <= 0) return;
            int clientId;
            decimal rate;
            _cartLines.AddRange(SalesCart.LoadHold(_connStr, holdId, out clientId, out rate));
            // Kept so that checkout or cancel can deal with the source hold.
            _currentHoldId = holdId;
            _currentClientId = clientId;
            _currentClientName = clientId > 0 ? SalesCart.ClientName(_connStr, clientId) : "";
            RefreshCartRowCount(true);
            OnCustomerChanged();
            // Set after OnCustomerChanged and before ForceRecalc, so the recalculation uses the
            // held rate.
            _orderDiscountRate = rate;
            ForceRecalc();
            ScheduleSaveCartTemp();
        }

        /// <summary>F4: empties the cart after a confirmation; a cart taken from a hold deletes that hold.</summary>
        private void CancelOrder()
        {
            // An empty cart that still has a source hold can be cancelled, which deletes that
            // hold.
            if (_cartLines.Count == 0 && _currentHoldId <= 0) return;
            if (MessageBox.Show(this, Lang.TMulti("main_102", "确定取消当前交易？"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            LogSensitiveCartOperation("CANCEL_ORDER", "取消交易", _currentHoldId > 0 ? "HoldID " + _currentHoldId : "");
            // Errors while deleting the hold are ignored, so the cart is cleared anyway.
            try { SalesCart.DeleteHold(_connStr, _currentHoldId); } catch { }
            ClearOrder();
        }

        private void ClearOrder()
        {
            _currentHoldId = 0;
            _orderDiscountRate = 0m;
            _currentClientId = 0;
            _currentClientName = "";
            ClearCartLines(false);
            ResetClientSettingsToDefault();
            UpdateCustomerMetaLabel();
            ForceRecalc();
            // Saved at once rather than debounced, so a restart right after cannot bring back the
            // cleared cart.
            SaveCartTempNow();
        }

        // ===================== 暂存 / 客显 / 日志 =====================

        private void ScheduleSaveCartTemp()
        {
            // While the saved cart is being loaded, no save is scheduled, so a half-restored cart
            // is never written back.
            if (_isRestoringCartTemp) return;
            // Bursts of edits produce one save 300 ms after the last one.
            _cartTempSaveTimer = SalesCart.Debounce(_cartTempSaveTimer, 300, SaveCartTempNow);
        }

        private void SaveCartTempNow()
        {
            SalesCart.SaveCartTemp(new SalesCart.CartTemp
            {
                ClientId = _currentClientId,
                ClientName = _currentClientName,
                HoldId = _currentHoldId,
                OrderDiscountRate = _orderDiscountRate,
                Lines = _cartLines.ToList()
            });
        }

        private void RestoreCartTemp()
        {
            var t = SalesCart.LoadCartTemp();
            // Null means there is no saved cart.
            if (t == null) return;
            _isRestoringCartTemp = true;
            try
            {
                // Appends to the cart; this runs from Load, while the cart is still empty.
                _cartLines.AddRange(t.Lines);
                _currentHoldId = t.HoldId;
                _orderDiscountRate = t.OrderDiscountRate;
                _currentClientId = t.ClientId;
                _currentClientName = t.ClientName ?? "";
                if (_currentClientId > 0)
                {
                    // Client terms and display data are read again from the database; only the id
                    // and name are saved with the cart.
                    LoadClientSettings(_currentClientId);
                    LoadClientDisplayInfo(_currentClientId);
                }
                UpdateCustomerMetaLabel();
                RefreshCartRowCount(false);
            }
            catch { }
            finally { _isRestoringCartTemp = false; }
        }

        private void CustomerDisplay_UpdateFromCart() => SalesCart.UpdateCustomerDisplay(_customerDisplay, _cartLines, _total);

        private void LogSensitiveCartOperation(string type, string title, string remark) =>
            SalesCart.LogCart(_connStr, _userId, _fullName, _currentClientId, type, title, remark, _total);

        private void LogSensitiveLineOperation(string type, string title, VirtualCartLine line, string oldValue, string newValue, decimal before, decimal after, string remark) =>
            SalesCart.LogLine(_connStr, _userId, _fullName, _currentClientId, type, title, line, oldValue, newValue, before, after, remark, _total);

        private void TrySendBudgetPrintSms_Keyboard(string cashier) => SalesCart.TrySendBudgetSms(_connStr, _currentClientId, _total, cashier);
    }
}
