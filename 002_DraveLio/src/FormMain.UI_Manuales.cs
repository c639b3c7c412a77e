/*
 * Builds and runs the checkout cart grid and the main form's cart-side buttons: grid setup,
 * last-order label, cash drawer, quote printing, product search and customer selection. The grid
 * runs in virtual mode, so its cells are read and written through the CellValueNeeded and
 * CellValuePushed handlers that InitializeDataGridView wires, and the row bounds are checked
 * against _cartLines. Choosing a customer flows from SelectCustomer into OnCustomerChanged, which
 * calls LoadClientSettings or ResetClientSettingsToDefault, resets rows when no client is set,
 * refreshes the cart, and restyles the customer button last. The _client* flags, _currentClientId
 * and _currentClientName are shared by these methods, so the settings must be loaded before
 * BuildCustomerButtonMetaText reads them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        // ===== 初始化 DataGridView =====
        private void InitializeDataGridView()
        {
            // 【核心修复1】：彻底剥夺系统的 AutoSize 和滚动接管权
            dgvCart = new DataGridView
            {
                Dock = DockStyle.Fill,
                Font = _fontRegular,

                // 恢复为主窗体的标准行高
                RowTemplate = { Height = 38 },
                AllowUserToAddRows = false,

                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = _whiteColor,
                BorderStyle = BorderStyle.None,

                ColumnHeadersVisible = true,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,

                RowHeadersVisible = false,

                // 只保留垂直滚动条，彻底禁用水平滚动条
                ScrollBars = ScrollBars.Vertical,

                // 使用 Fill，让列可以填满空白
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,

                // 分隔线透明度极低
                GridColor = Color.FromArgb(240, 240, 240),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                // 1. 开启虚拟模式：列表内容完全依赖 CellValueNeeded 读取和 CellValuePushed 写入，
                //    避免直接赋值 DataSource 导致的多余刷新和性能抖动。
                VirtualMode = true
            };
            // Double buffering is turned on right after construction, before the styles, columns
            // and handlers are added below.
            EnableDoubleBuffering(dgvCart);

            // 强制将正文和表头颜色完全定死（杜绝系统渲染干扰）
            dgvCart.DefaultCellStyle.Font = _fontBold;
            // The same bold font is set on both DefaultCellStyle and RowsDefaultCellStyle, because
            // a row-level style takes precedence over the grid default when both define a value.
            dgvCart.RowsDefaultCellStyle.Font = _fontBold;

            // 修复默认表头风格
            dgvCart.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                BackColor = _whiteColor,
                ForeColor = Color.Black,
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Padding = new Padding(0, 8, 0, 0),
                SelectionBackColor = _whiteColor,
                SelectionForeColor = Color.Black
            };
            // 【核心修复2】：强制写死选中和未选中时的 Cell 级别样式
            dgvCart.RowsDefaultCellStyle.BackColor = _whiteColor;
            // Selection colours are set at row level as well, so a selected row keeps the dark
            // text on a light blue background instead of the system highlight colours.
            dgvCart.RowsDefaultCellStyle.ForeColor = _darkColor;
            dgvCart.RowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 237, 255);
            dgvCart.RowsDefaultCellStyle.SelectionForeColor = _darkColor;
            dgvCart.RowsDefaultCellStyle.Padding = new Padding(5);
            // Alternating rows get a near-white background; selected alternating rows still use
            // the row-level selection colours above.
            dgvCart.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 250, 250); // 交替行浅色底

            // ===== 添加列 =====
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "ProductID", HeaderText = "ID", Visible = false, ReadOnly = true });

            // Visible columns share width in Fill mode by FillWeight: Barcode 20, ProductName 25,
            // Qty 12, Price 9, Discount 7, Tax 7 and Total 9, 89 in all. With 890 px free, Barcode
            // gets about 200 px, and no column shrinks below its MinimumWidth.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Barcode", HeaderText = Lang.TMulti("main_027", "条码"), FillWeight = 20, MinimumWidth = 90, ReadOnly = true });

            // Hidden columns such as ProductID and UserCode carry per-line data that
            // DgvCart_CellDoubleClick and OnCustomerChanged read and write by column name, so
            // renaming a column breaks those lookups.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "UserCode", HeaderText = "UserCode", Visible = false, ReadOnly = true });

            // 【核心修复3】：给 Name 列左右补齐 5 像素边距
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "ProductName", HeaderText = Lang.TMulti("main_028", "产品"), FillWeight = 25, MinimumWidth = 120, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Padding = new Padding(5, 0, 5, 0) } });

            // Qty uses "0.###", so a numeric 2.5 shows as 2.5 and 3 as 3, with at most three
            // decimals.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Qty", HeaderText = Lang.TMulti("main_029", "数量"), FillWeight = 12, MinimumWidth = 30, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "0.###" } });

            // Price uses "0.00", so 4.5 shows as 4.50; Discount and Tax below use "0.##", which
            // drops trailing zeros.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Price", HeaderText = Lang.TMulti("main_030", "单价"), FillWeight = 9, MinimumWidth = 40, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "0.00" } });

            // Discount is written as text by OnCustomerChanged ("0") when no client is selected
            // and the line was not edited by hand.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Discount", HeaderText = "Dto%", FillWeight = 7, MinimumWidth = 40, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "0.##" } });

            // Tax is shown but DgvCart_CellDoubleClick ignores double-clicks on it, so it cannot
            // be edited from the grid.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Tax", HeaderText = "Iva%", FillWeight = 7, MinimumWidth = 40, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "0.##" } });
            // Price1 is the price OnCustomerChanged restores into Price when no customer is
            // selected, provided it is above zero.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Price1", HeaderText = "Price1", Visible = false, ReadOnly = true });
            // Price2 is kept hidden next to Price1; the code shown here never reads it.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Price2", HeaderText = "Price2", Visible = false, ReadOnly = true });
            // ===== 隐藏列：是否允许整单折扣 =====
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "NoDiscount", HeaderText = "NoDiscount", Visible = false, ReadOnly = true });
            // ExtrasLoaded is stored per line as a hidden value; the code shown here does not read
            // it.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "ExtrasLoaded", HeaderText = "ExtrasLoaded", Visible = false, ReadOnly = true });
            // PriceManualEdited and DiscountManualEdited hold "1" for lines the user changed by
            // hand; OnCustomerChanged compares against that exact text and leaves such lines
            // alone.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "PriceManualEdited", HeaderText = "PriceManualEdited", Visible = false, ReadOnly = true });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "DiscountManualEdited", HeaderText = "DiscountManualEdited", Visible = false, ReadOnly = true });
            // ReqRate and LineaReq are reset to "0.00" by OnCustomerChanged whenever no client is
            // selected.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "ReqRate", HeaderText = "ReqRate", Visible = false, ReadOnly = true });
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "LineaReq", HeaderText = "LineaReq", Visible = false, ReadOnly = true });
            // Total gets its own style: right aligned, two decimals, the danger colour, and a bold
            // font built from the regular font's family and size.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Total", HeaderText = Lang.TMulti("main_031", "小计"), FillWeight = 9, MinimumWidth = 50, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "0.00", ForeColor = _dangerColor, Font = new Font(_fontRegular.FontFamily, _fontRegular.Size, FontStyle.Bold) } });
            // CostPrice and CondimentText are hidden holders for per-line data that the grid never
            // shows.
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "CostPrice", HeaderText = "CostPrice", Visible = false, ReadOnly = true });
            // 挂载隐藏的数据列，用于存储配料文本
            dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "CondimentText", HeaderText = "CondimentText", Visible = false, ReadOnly = true });
            // 【v37.8 修复】：补齐被遗漏的数据隔离挂载通道
            if (!dgvCart.Columns.Contains("CondimentAmount"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "CondimentAmount", HeaderText = "CondimentAmount", Visible = false, ReadOnly = true });
            // Each Contains guard adds the column only if the name is not already present, since a
            // second column with the same name would make lookups by name ambiguous.
            if (!dgvCart.Columns.Contains("BasePrice"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "BasePrice", HeaderText = "BasePrice", Visible = false, ReadOnly = true });
            // IsTicket, TicketCode, TicketType and TicketParam are hidden per-line values kept
            // next to the product data.
            if (!dgvCart.Columns.Contains("IsTicket"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "IsTicket", HeaderText = "IsTicket", Visible = false, ReadOnly = true });
            if (!dgvCart.Columns.Contains("TicketCode"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "TicketCode", HeaderText = "TicketCode", Visible = false, ReadOnly = true });
            if (!dgvCart.Columns.Contains("TicketType"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "TicketType", HeaderText = "TicketType", Visible = false, ReadOnly = true });
            if (!dgvCart.Columns.Contains("TicketParam"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "TicketParam", HeaderText = "TicketParam", Visible = false, ReadOnly = true });
            // ProductDiscount is the last hidden column; columns stay in the order they were added
            // here.
            if (!dgvCart.Columns.Contains("ProductDiscount"))
                dgvCart.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductDiscount", HeaderText = "ProductDiscount", Visible = false, ReadOnly = true });

            // 【核心修复】：行高固定为 38，锁死 AutoSizeRowsMode = None 防坠机！
            try
            {
                // With AutoSizeRowsMode set to None, rows keep the template height of 38 instead
                // of growing to fit wrapped text.
                dgvCart.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                // The template height is set again inside the try so it stays 38 even after the
                // auto-size mode changes.
                dgvCart.RowTemplate.Height = 38;

                // 关闭文字换行
                if (dgvCart.Columns.Contains("ProductName"))
                {
                    // ProductName does not wrap, so long names are cut off in one line at the
                    // fixed row height instead of spilling into a second line.
                    dgvCart.Columns["ProductName"].DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                }
            }
            catch { } // 保留防坠机 Try-Catch 闭合

            // Double-click sends the user to an editor chosen by the clicked column.
            dgvCart.CellDoubleClick += DgvCart_CellDoubleClick;
            // 1. 注册 VirtualMode 必须使用的数据绑定回调
            dgvCart.CellValueNeeded += DgvCart_CellValueNeeded_Virtual;
            // These two handlers are the grid's only data path in virtual mode; assigning a cell's
            // Value elsewhere raises CellValuePushed.
            dgvCart.CellValuePushed += DgvCart_CellValuePushed_Virtual;
            // 3. 颜色动态控制（VirtualMode 下仍可通过 CellFormatting 实时染色，逻辑保护有效）
            dgvCart.CellFormatting += DgvCart_CellFormatting;
            // KeyDown on the grid lets keys pressed while the cart has focus be handled by
            // DgvCart_KeyDown.
            dgvCart.KeyDown += DgvCart_KeyDown; // 全局监听

            // 4. 强制剥夺底层默认选中空行 ID: -1 的能力
            dgvCart.SelectionChanged += (s, e) =>
            {
                // If the first selected cell reports row -1, the selection is cleared so no
                // handler acts on a row that does not exist.
                if (dgvCart.SelectedCells.Count > 0 && dgvCart.SelectedCells[0].RowIndex == -1)
                {
                    // ClearSelection raises SelectionChanged again, but with nothing selected the
                    // check above fails and the handler stops.
                    dgvCart.ClearSelection();
                }
            };
            // ===== 【核心截胡】封包所有数据修改事件，全自动唤醒客户体 =====
            // 5. VirtualMode 下行数变化仍通过 RowsAdded/RowsRemoved 事件触发
            dgvCart.RowsAdded += (s, e) => { try { CustomerDisplay_UpdateFromCart(); } catch { } };
            // Adding or removing rows refreshes the customer display; errors are swallowed so a
            // display failure never stops the cart from changing.
            dgvCart.RowsRemoved += (s, e) => { try { CustomerDisplay_UpdateFromCart(); } catch { } };
            // Cell changes also refresh the customer display, except changes reported for a header
            // row.
            dgvCart.CellValueChanged += (s, e) =>
            {
                try
                {
                    // A null argument is still treated as a change and refreshes the display.
                    if (e == null) { CustomerDisplay_UpdateFromCart(); return; }
                    // RowIndex below zero means a header cell, which holds no cart data.
                    if (e.RowIndex < 0) return;
                    CustomerDisplay_UpdateFromCart();
                }
                catch { }
            };

            // ===== 使用 Paint 事件在表头底部绘制一条细线 =====
            dgvCart.Paint += (s, e) =>
            {
                // The line is drawn only while headers are visible, because its position comes
                // from the header height.
                if (dgvCart.ColumnHeadersVisible)
                {
                    // With ColumnHeadersHeight 40 the line sits at y = 39, the last pixel row of
                    // the header.
                    int bottom = dgvCart.ColumnHeadersHeight - 1;
                    // 用边框色细线分隔表头
                    using (var p = new Pen(_borderColor, 1f))
                    {
                        // The line spans the full grid width, since the header border style is
                        // None and no other separator is drawn.
                        e.Graphics.DrawLine(p, 0, bottom, dgvCart.Width, bottom);
                    }
                }
            };
        }
        // ==========================================================
        // 【v36.1 核心：上一单信息独立悬浮于消费清单上方，不侵犯表头】
        // ==========================================================
        private void RefreshLastOrderSummaryLabel()
        {
            // Every failure here is swallowed, so the label keeps whatever it showed before.
            try
            {
                // The label may not exist yet when this runs, so a missing label makes the call a
                // no-op.
                if (lblLastOrderInfo == null) return;
                string txt = ReceiptPrintService.GetLastOrderSummaryText(_connStr);
                // The order the label shows (the last sale), opened by a click on it.
                var last = SalesCart.Query(_connStr, "SELECT TOP 1 SalesNo FROM SalesHeader ORDER BY SalesID DESC", p => { });
                // The highest SalesID is taken as the last sale; with no rows in SalesHeader,
                // lastOrderNumber becomes null.
                lastOrderNumber = last.Rows.Count > 0 ? Convert.ToString(last.Rows[0][0]) : null;
                // An empty or null summary shows the placeholder in grey instead of an empty
                // label.
                if (string.IsNullOrEmpty(txt))
                {
                    lblLastOrderInfo.Text = Lang.TMulti("main_032", "上一单：--");
                    lblLastOrderInfo.ForeColor = ColorTranslator.FromHtml("#8E8E93");
                }
                else
                {
                    lblLastOrderInfo.Text = txt;
                    // A real summary uses the normal dark text colour.
                    lblLastOrderInfo.ForeColor = _darkColor; // 与客:显示颜色项一致
                }
            }
            catch { }
        }
        // ==========================================================
        // 手动开钱箱功能开关
        // ==========================================================
        private void BtnOpenDrawer_Click(object? sender, EventArgs? e)
        {
            // 直接开箱并记录审计流水
            DraveLio.ReceiptPrintService.OpenCashDrawer();
            // The drawer is opened first and then logged under CASHDRAWER_OPEN for the audit
            // trail.
            LogSensitiveCartOperation("CASHDRAWER_OPEN", "手动开钱箱", "手动直接打开钱箱");
            // Focus goes back to the barcode box so scanning can resume right away.
            txtBarcodeInput.Focus();
        }

        // ==========================================================
        // 打印报价单与送货单功能
        // ==========================================================
        private void BtnPrintQuote_Click(object? sender, EventArgs? e)
        {
            // The permission check comes first; when it is denied nothing is printed and focus
            // returns to the barcode box.
            if (!RequirePerm(CurrentUser.Perm_QuotePrint, Lang.TMulti("main_033", "打印报价单")))
            {
                txtBarcodeInput.Focus();
                return;
            }

            // A refresh is requested before the empty check and the print, so the totals read
            // below are current.
            RequestSmoothRefresh();

            // An empty cart produces only a message box, with no print and no log entry.
            if (_cartLines.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("main_034", "购物车为空，无法生成预算单！"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBarcodeInput.Focus();
                return;
            }

            // When _fullName is empty, the cashier falls back to the administrator label.
            string cashier = string.IsNullOrEmpty(_fullName) ? Lang.TMulti("main_020", "管理员") : _fullName;

            // 调用专属报价单打印
            ReceiptPrintService.PrintQuoteReceipt(_connStr, dgvCart, _subtotalNet, _taxTotal, _total, cashier, _orderDiscountRate, _orderDiscountAmount, _currentClientId);
            // The quote print is logged under BUDGET_PRINT after the print call returns.
            LogSensitiveCartOperation("BUDGET_PRINT", "打印预算单", "打印预算单 / Proforma");

            // ===== 打印完成后尝试发送预算单短信 =====
            try { TrySendBudgetPrintSms(cashier); } catch { }

            // The SMS is tried after printing and logging; its errors are swallowed so they never
            // undo or hide the print.
            txtBarcodeInput.Focus();
        }
        /// <summary>
        /// 预算/送货单 A4 打印（通过反射查找现有 A4 打印实现；找不到则返回 false）
        /// </summary>
        private bool TryPrintQuoteA4(string connStr, DataGridView cart, decimal subtotalNet, decimal taxTotal, decimal total, string cashier, decimal orderDiscountRate, decimal orderDiscountAmount, int clientId)
        {
            // Any exception in the search is caught by the outer handler, which returns false.
            try
            {
                const string NOT_FOUND = "";
                // Every assembly loaded in the AppDomain is searched, not just this one.
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                var cand = new System.Collections.Generic.List<Type>();
                foreach (var asm in asms)
                {
                    try
                    {
                        // GetTypes can throw for an assembly whose types fail to load; the inner
                        // catch skips that assembly and the scan goes on.
                        foreach (var t in asm.GetTypes())
                        {
                            if (t == null) continue;
                            string fn = t.FullName ?? t.Name ?? NOT_FOUND;
                            // A type must have "A4" in its full name, ignoring case, and also
                            // Print, Factura or Invoice; for example Reports.A4Printer passes and
                            // Reports.Printer does not.
                            if (fn.IndexOf("A4", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if (fn.IndexOf("Print", StringComparison.OrdinalIgnoreCase) < 0 &&
                                fn.IndexOf("Factura", StringComparison.OrdinalIgnoreCase) < 0 &&
                                fn.IndexOf("Invoice", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            cand.Add(t);
                        }
                    }
                    catch { }
                }

                // With no candidate type, false is returned at once.
                if (cand.Count == 0) return false;

                var preferredMethods = new[]
                {
                    "PrintQuote","PrintQuoteA4","PrintPresupuesto","PrintBudget","PrintQuoteInvoice","PrintPresupuestoA4"
                };

                // Argument sets are matched by parameter count only, and the counts 9, 7, 6, 5 and
                // 4 are all different, so each method is tried with at most one set.
                object[][] sigs = new object[][]
                {
                    new object[]{connStr, cart, subtotalNet, taxTotal, total, cashier, orderDiscountRate, orderDiscountAmount, clientId},
                    new object[]{connStr, cart, subtotalNet, taxTotal, total, cashier, clientId},
                    new object[]{connStr, cart, subtotalNet, taxTotal, total, cashier},
                    new object[]{connStr, cart, total, cashier, clientId},
                    new object[]{connStr, cart, total, cashier},
                };

                foreach (var t in cand)
                {
                    // Public, non-public, static and instance methods are all considered, in the
                    // order reflection returns them.
                    var methods = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    foreach (var m in methods)
                    {
                        string mn = m.Name ?? NOT_FOUND;
                        // A method qualifies if its name is in the preferred list or contains
                        // Quote, Presupuesto or Budget, ignoring case.
                        bool ok = preferredMethods.Any(x => string.Equals(x, mn, StringComparison.OrdinalIgnoreCase))
                                  || mn.IndexOf("Quote", StringComparison.OrdinalIgnoreCase) >= 0
                                  || mn.IndexOf("Presupuesto", StringComparison.OrdinalIgnoreCase) >= 0
                                  || mn.IndexOf("Budget", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!ok) continue;

                        foreach (var args in sigs)
                        {
                            // A method whose parameter count matches none of the sets is never
                            // invoked.
                            if (m.GetParameters().Length != args.Length) continue;

                            object? target = null;
                            if (!m.IsStatic)
                            {
                                // An instance method needs a new object of its type built with a
                                // parameterless constructor; if that fails, the method is skipped.
                                try { target = Activator.CreateInstance(t); } catch { target = null; }
                                if (target == null) continue;
                            }

                            try
                            {
                                // If the arguments do not fit the parameter types, Invoke throws
                                // and the next candidate is tried; an exception thrown inside the
                                // method is swallowed the same way.
                                m.Invoke(target, args);
                                // The first call that returns without an exception ends the search
                                // with true.
                                return true;
                            }
                            catch { }
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ----------------------------------------------------------
        // Receipt helpers (A4 / 80mm)
        // ----------------------------------------------------------
        private string CenterText(string text, int width)
        {
            // Null or empty text gives an empty string.
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Trim();
            // Text as long as the width or longer is returned as is, trimmed but not cut.
            if (text.Length >= width) return text;
            // Only left padding is added: "ABC" at width 10 gives pad (10-3)/2 = 3, so "   ABC"
            // with no trailing spaces.
            int pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        private string LeftRightText(string left, string right, int width)
        {
            if (left == null) left = "";
            if (right == null) right = "";
            left = left.Trim();
            right = right.Trim();
            // For "Total" and "9.50" at width 20, space = 20 - 5 - 4 = 11, so the right text ends
            // at column 20.
            int space = width - left.Length - right.Length;
            // When the two texts do not fit, one space is still kept, so the result is then longer
            // than width.
            if (space < 1) space = 1;
            return left + new string(' ', space) + right;
        }

        private decimal ToDecimal2(object v)
        {
            if (v == null) return 0m;
            // The value is parsed from its ToString text with the current culture; null or text
            // that does not parse gives 0.
            return decimal.TryParse(v.ToString(), out var d) ? d : 0m;
        }
        // ===== 业务逻辑：查找/选择产品 =====
        // 打开产品查找窗口，适配按 ProductID(int) 返回
        private void BtnFindProduct_Click(object sender, EventArgs e)
        {
            // Any failure while opening the window is shown in a message box, and focus returns to
            // the barcode box in the finally block.
            try
            {
                // 传入 true 表示开启选择模式 (isSelectionMode)
                using (var frm = new FormArticulo(_connStr, true, null, false))
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    // 删除全屏设置，改为普通窗口尺寸
                    frm.FormBorderStyle = FormBorderStyle.Sizable; // 允许用户自行调整大小
                    frm.MaximizeBox = true; // 允许最大化
                    frm.MinimizeBox = true;
                    // The title tells the user that a double-click in the list adds the product to
                    // the cart.
                    frm.Text = Lang.TMulti("main_036", "查找产品（双击产品加入购物车）");
                    // 设置初始窗口大小
                    frm.Width = 1220;
                    frm.Height = 600;

                    // A product is added only when the dialog returns OK; its id, barcode, name,
                    // price and tax come from the window's Selected properties.
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        AddToCart(frm.SelectedProductId, frm.SelectedBarcode, frm.SelectedProductName, frm.SelectedPrice, frm.SelectedTax, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // The translated message has the "{ex.Message}" placeholder replaced with the
                // exception text.
                MessageBox.Show(Lang.TMulti("main_037", "打开产品查找窗口失败：{ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)), Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                txtBarcodeInput.Focus();
            }
        }

        // ===== 业务逻辑：选择客户 =====
        private void SelectCustomer()
        {
            try
            {
                using (var frm = new FormClients(_connStr, true))
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        // The chosen id and name are stored before any restyling, because
                        // UpdateCustomerButtonStyle and OnCustomerChanged both read them.
                        _currentClientId = frm.SelectedClientId;
                        _currentClientName = frm.SelectedClientName;

                        // The button is restyled here with the old client flags; OnCustomerChanged
                        // loads the new client's settings and restyles the button again at its
                        // end.
                        if (_currentClientId > 0)
                        {
                            // 需要时通过 Invoke 切回 UI 线程更新按钮和客户规则
                            if (btnCustomer.InvokeRequired)
                            {
                                // When the call comes from a non-UI thread, both steps are
                                // marshalled to the button's thread so they run in the same order.
                                btnCustomer.Invoke(new System.Action(() =>
                                {
                                    UpdateCustomerButtonStyle(true);
                                    OnCustomerChanged();
                                }));
                            }
                            else
                            {
                                UpdateCustomerButtonStyle(true);
                                OnCustomerChanged();
                            }
                        }
                        else
                        {
                            // An id of 0 or less from the dialog is treated as no customer:
                            // default settings and a plain button.
                            UpdateCustomerButtonStyle(false);
                            ResetClientSettingsToDefault();
                            OnCustomerChanged();
                        }
                    }
                    else
                    {
                        // Cancelling the dialog also clears the customer, because
                        // UpdateCustomerButtonStyle(false) sets _currentClientId to 0 and
                        // _currentClientName to empty.
                        UpdateCustomerButtonStyle(false);
                        ResetClientSettingsToDefault();
                        OnCustomerChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_038", "打开客户选择窗口失败：{ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)), Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            try
            {
                // The barcode text is selected so the next scan replaces it.
                txtBarcodeInput.Focus();
                txtBarcodeInput.SelectAll();
            }
            catch { }
        }

        private string BuildCustomerButtonMetaText()
        {
            var parts = new List<string>();

            // The discount part is added only for a positive rate.
            if (_clientDiscountRate > 0m)
                parts.Add(FormatDiscountDisplay(_clientDiscountRate) + "%");

            if (_clientVerifatuOk)
                parts.Add("FACTURA");

            // Every billing tag depends on _clientVerifatuOk; without it only the discount part
            // can appear.
            if (_clientVerifatuOk)
            {
                // With FACTURA and VAT on, REQ comes before the price mode; for example REQ on,
                // price without VAT and no discount gives "FACTURA|REQ|IVA NO INC".
                if (_clientFacturaConIVA)
                {
                    if (_clientFacturaConREQ)
                        parts.Add("REQ");
                    parts.Add(_clientPrecioConIVA ? "IVA INC" : "IVA NO INC");
                }
                else
                {
                    parts.Add("SIN IVA");
                }
            }

            // Parts are joined with "|"; with no parts the result is an empty string.
            return string.Join("|", parts.ToArray());
        }

        private void UpdateCustomerButtonStyle(bool isSelected)
        {
            // The selected style needs all three: the flag, a positive id and a non-empty name;
            // otherwise the unselected branch runs.
            if (isSelected && _currentClientId > 0 && !string.IsNullOrEmpty(_currentClientName))
            {
                string meta = BuildCustomerButtonMetaText();
                // The name goes on the first line and the meta text on a second line only when
                // meta is not blank.
                btnCustomer.Text = string.IsNullOrWhiteSpace(meta)
                    ? _currentClientName
                    : (_currentClientName + Environment.NewLine + meta);
                // A new Font object is created on every call.
                btnCustomer.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
                btnCustomer.BackColor = _primaryColor;
                btnCustomer.ForeColor = _whiteColor;
                btnCustomer.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 110, 230);
                btnCustomer.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 95, 200);
                btnCustomer.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            }
            else
            {
                btnCustomer.Text = Lang.TMulti("main_019", "选择客户(End)");
                btnCustomer.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                btnCustomer.BackColor = Color.FromArgb(245, 245, 247);
                btnCustomer.ForeColor = _darkColor;
                btnCustomer.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 240);
                btnCustomer.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 225, 230);
                btnCustomer.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

                // The unselected branch also clears the current customer, so calling this with
                // false works as a customer reset.
                _currentClientId = 0;
                _currentClientName = "";
            }
        }


        private void DgvCart_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header row clicks (index -1) and rows past _cartLines are ignored, since _cartLines
            // holds the virtual rows.
            if (e.RowIndex < 0) return;
            if (e.RowIndex >= _cartLines.Count) return;

            var row = dgvCart.Rows[e.RowIndex];
            // The editor is chosen by column name, so renaming a column silently turns off its
            // editor.
            string col = dgvCart.Columns[e.ColumnIndex].Name;

            switch (col)
            {
                case "ProductName":
                    EditProductName(row);
                    break;
                case "Qty":
                    EditQuantity(row);
                    break;
                case "Price":
                    EditPrice(row);
                    break;
                case "Discount":
                    EditDiscount(row);
                    break;
                case "Tax":
                    // 税率列不允许直接修改
                    break;
                case "Total":
                    // 小计列不允许直接修改
                    break;
                // Double-clicking the barcode opens the full product editor, not just a barcode
                // edit.
                case "Barcode":
                    EditProductFullInfo(row);
                    break;
            }
        }
        // ==========================================================
        // 客户开票规则：选择客户后，立即按新客户刷新含 VAT / 不含 VAT，并触发主界面展示
        // ==========================================================
        private void OnCustomerChanged()
        {
            try
            {
                // A positive id loads that client's flags; otherwise defaults are restored.
                if (_currentClientId > 0)
                    LoadClientSettings(_currentClientId);
                else
                    ResetClientSettingsToDefault();

                // With no customer, the order discount rate and amount are zeroed and each row is
                // returned to its base state.
                if (_currentClientId <= 0)
                {
                    _orderDiscountRate = 0m;
                    _orderDiscountAmount = 0m;
                    foreach (DataGridViewRow r in dgvCart.Rows)
                    {
                        if (!r.IsNewRow)
                        {
                            // Lines marked "1" as edited by hand keep their price and discount.
                            bool priceManual = dgvCart.Columns.Contains("PriceManualEdited") && Convert.ToString(r.Cells["PriceManualEdited"].Value ?? "") == "1";
                            bool discManual = dgvCart.Columns.Contains("DiscountManualEdited") && Convert.ToString(r.Cells["DiscountManualEdited"].Value ?? "") == "1";
                            if (!discManual && dgvCart.Columns.Contains("Discount"))
                                r.Cells["Discount"].Value = "0";

                            // 释放客户价格锁定：未选客户时按 Price1 重建单价
                            if (!priceManual && dgvCart.Columns.Contains("Price1"))
                            {
                                decimal p1 = ToDecimal(r.Cells["Price1"].Value);
                                // Price is rebuilt from Price1 only when Price1 is above zero, so
                                // a zero Price1 leaves the current price in place.
                                if (p1 > 0m) r.Cells["Price"].Value = p1.ToString("0.00");
                            }
                            // The REQ rate and line amount go back to "0.00" on every row, whether
                            // edited by hand or not.
                            if (dgvCart.Columns.Contains("ReqRate")) r.Cells["ReqRate"].Value = "0.00";
                            if (dgvCart.Columns.Contains("LineaReq")) r.Cells["LineaReq"].Value = "0.00";
                        }
                    }
                }

                // The client-wide refresh runs after the flags are loaded and the rows reset, so
                // it sees the new customer.
                RefreshCartAllByClient();
                // Promo rows are removed only when ShouldBypassAllPriceRules returns true.
                if (ShouldBypassAllPriceRules()) ClearAllPromoRows();
                RequestSmoothRefresh();
                RefreshCartUI();
                // The button is restyled last, after LoadClientSettings, so its meta text shows
                // the new client's flags.
                UpdateCustomerButtonStyle(_currentClientId > 0 && !string.IsNullOrEmpty(_currentClientName));
                try
                {
                    txtBarcodeInput.Focus();
                    txtBarcodeInput.SelectAll();
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Errors from loading settings or refreshing the cart end up here, including
                // database errors from LoadClientSettings.
                MessageBox.Show(Lang.TMulti("main_039", "刷新客户开票逻辑失败：") + ex.Message, Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block puts focus back in the barcode box even after an error.
                try { txtBarcodeInput.Focus(); } catch { }
            }
        }

        private void ResetClientSettingsToDefault()
        {
            // The defaults are: invoice and price with VAT, no REQ, no VIP price, not verified and
            // a 0 discount.
            _clientFacturaConIVA = true;
            _clientPrecioConIVA = true;
            _clientFacturaConREQ = false;
            _clientUseVipPrice = false;
            _clientVerifatuOk = false;
            _clientDiscountRate = 0m;
        }

        // ==========================================================
        // 读取客户设置（toggle2：适配旧版布尔值）
        // facturaconiva: true=票据含VAT（Factura显示），false=票据不含VAT（Sin-Factura）
        // precioconiva: true=价格含VAT，false=价格不含VAT
        // 联动约束：当 facturaconiva=false 时，强制 precioconiva=false
        // ==========================================================
        private void LoadClientSettings(int clientId)
        {
            // Defaults are applied first, so a client id with no matching row ends up with default
            // settings.
            ResetClientSettingsToDefault();

            using var conn = new SqlConnection(_connStr);
            conn.Open();

            var cmd = new SqlCommand(@"
SELECT 
    SerSocio,
    facturaconiva, precioconiva,
    facturaconReq,
    Verifatuverificado,
    Descuento
FROM Clients
WHERE ClientID = @id;", conn);
            // The id is passed as a SQL parameter, not joined into the query text.
            cmd.Parameters.AddWithValue("@id", clientId);

            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                // A DBNull column reads as false; any other value goes through Convert.ToBoolean.
                _clientUseVipPrice = r["SerSocio"] != DBNull.Value && Convert.ToBoolean(r["SerSocio"]);
                _clientFacturaConIVA = r["facturaconiva"] != DBNull.Value && Convert.ToBoolean(r["facturaconiva"]);
                _clientPrecioConIVA = r["precioconiva"] != DBNull.Value && Convert.ToBoolean(r["precioconiva"]);
                _clientFacturaConREQ = r["facturaconReq"] != DBNull.Value && Convert.ToBoolean(r["facturaconReq"]);

                // 右键菜单 Factura 开关才是唯一真相：开则票据/价格都按含税，REQ 仅作为附加税项；关则票据/价格都不含税。
                if (!_clientFacturaConIVA)
                {
                    // When facturaconiva is false, price-with-VAT and REQ are forced off whatever
                    // the table holds.
                    _clientPrecioConIVA = false;
                    _clientFacturaConREQ = false;
                }

                // The verified flag is read after that override and is not changed by it.
                _clientVerifatuOk = r["Verifatuverificado"] != DBNull.Value && Convert.ToBoolean(r["Verifatuverificado"]);
                // A null Descuento reads as a 0 discount rate.
                _clientDiscountRate = r["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuento"]);
            }
        }
    }
}
