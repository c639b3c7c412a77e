/*
 * Builds the point-of-sale product cards and the cart editing and pricing logic, all working on
 * the `_cartLines` list, which is the cart's source of truth, while `dgvCart` shows row i for cart
 * line i. Edit handlers for quantity, price and discounts change a line, recalculate it and call
 * `RequestSmoothRefresh`. The quantity-tier and buy-X-pay-Y rules read their settings from SQL
 * Server per product, using quantities summed over every line of that product. Buy-X-pay-Y
 * promotions appear as extra lines with ProductID ≤ 0, a negative price and a barcode of
 * `PromoBarcodePrefix_BuyXGetY` plus the product id. Many of these steps end by calling
 * `TouchCartTempVersion`, and the second screen mirrors the cart and the totals already shown on
 * the main screen.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using QRCoder;
using DraveLio;


namespace DraveLio
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Creates one clickable product card and packs id, barcode, name, price, tax and user code
        /// into its Tag for the handler bound by `BindProductClick`. The layout comes from the
        /// cards-per-row count: 1 gives a wide row, 2 gives a medium card, and 3 or 4 give compact
        /// cards, with 4 being the densest.
        /// </summary>
        private Panel BuildProductButton(
            int id,
            string barcode,
            string name,
            decimal price,
            byte[] imgBytes,
            decimal tax,
            string userCode = "")
        {
            // When spotlight mode targets this product, the separate spotlight builder creates the
            // card, so the code below only runs for regular cards.
            bool isSpotlightCard = _barcodeSpotlightMode && _barcodeSpotlightProductId == id;
            if (isSpotlightCard)
                return BuildBarcodeSpotlightCard(id, barcode, name, price, imgBytes, tax, userCode);

        decimal basePrice;
        // `GetDynamicProductCardSize` gives the card's pixel size; `basePrice` is an out value it
        // fills.
        Size cardSize = GetDynamicProductCardSize(isSpotlightCard, out basePrice);
        int cardWidth = cardSize.Width;
        int cardHeight = cardSize.Height;
        int cardsPerRow = isSpotlightCard ? 1 : GetTactilCardsPerRow();
        // The count is clamped to 1..4 because the layout below only has branches for 1, 2 and the
        // 3/4 case; for example, 0 becomes 1 and 6 becomes 4.
        if (cardsPerRow <= 0) cardsPerRow = 1;
        if (cardsPerRow > 4) cardsPerRow = 4;

            var btn = new Panel
            {
                Width = cardWidth,
                Height = cardHeight,
                Margin = new Padding(isSpotlightCard ? 6 : 2),
                BackColor = Color.FromArgb(245, 245, 247),
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.None
            };

            var pic = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None
            };
            // Missing or empty image bytes leave the PictureBox blank.
            if (imgBytes != null && imgBytes.Length > 0)
            {
                // Image bytes that cannot be decoded are swallowed, so a bad stored image still
                // yields a usable card without a picture.
                try
                {
                    using (var ms = new MemoryStream(imgBytes))
                        pic.Image = Image.FromStream(ms);
                }
                catch { }
            }
            btn.Controls.Add(pic);

            var lblName = new Label
            {
                Text = name,
                ForeColor = Color.FromArgb(50, 50, 50),
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true
            };
            btn.Controls.Add(lblName);

            var lblBarcode = new Label
            {
                Text = barcode,
                ForeColor = Color.FromArgb(130, 130, 130),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            btn.Controls.Add(lblBarcode);

            // The user label starts empty; only its position and font are set here.
            var lblUser = new Label
            {
                Text = "",
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleLeft
            };
            btn.Controls.Add(lblUser);

            // The price uses a fixed two-decimal pattern, so 3.5 displays as 3.50; the decimal
            // separator follows the current culture.
            var lblPrice = new Label
            {
                Text = price.ToString("0.00"),
                ForeColor = Color.FromArgb(255, 149, 0),
                TextAlign = ContentAlignment.MiddleRight
            };
            btn.Controls.Add(lblPrice);

            if (cardsPerRow == 1)
            {
                // One card per row is a list-style layout: an 80 px image on the left, name and
                // barcode in the middle, and the price on the right.
                const int pad = 10;
                int imgSize = 80;
                int left = pad;
                int top = pad;

                pic.Location = new Point(left, top);
                pic.Size = new Size(imgSize, imgSize);

                int textLeft = left + imgSize + 16;
                int priceW = 110;
                // The text column takes what is left after image, gaps and price, with a 120 px
                // floor. For a 600 px card: textLeft = 10+80+16 = 106, so textW = 600-106-110-16 =
                // 368.
                int textW = Math.Max(120, cardWidth - textLeft - priceW - 16);

                lblName.Location = new Point(textLeft, 14);
                lblName.Size = new Size(textW, 34);
                lblName.Font = new Font("Segoe UI", 14.5f, FontStyle.Bold);

                lblBarcode.Location = new Point(textLeft, 54);
                lblBarcode.Size = new Size(textW, 24);
                lblBarcode.Font = new Font("Segoe UI", 12.5f);

                lblUser.Location = new Point(textLeft, cardHeight - 30);
                lblUser.Size = new Size(70, 20);
                lblUser.Font = new Font("Segoe UI", 9f);

                // This centres the 34 px price label vertically, then shifts it 10 px down; for a
                // 100 px card, y = 33+10 = 43.
                lblPrice.Location = new Point(cardWidth - priceW - 12, (cardHeight - 34) / 2 + 10);
                lblPrice.Size = new Size(priceW, 34);
                lblPrice.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            }
            else if (cardsPerRow == 2)
            {
                // In the two-per-row layout the text sits beside a 110 px image, and the price is
                // pinned to the bottom-right corner.
                int left = 8;
                int top = 10;
                int imgSize = isSpotlightCard ? 150 : 110;
                pic.Location = new Point(left, top);
                pic.Size = new Size(imgSize, imgSize);

                int textLeft = left + imgSize + 14;
                int textW = Math.Max(90, cardWidth - textLeft - 12);

                lblName.Location = new Point(textLeft, 10);
                lblName.Size = new Size(textW, 42);
                lblName.Font = new Font("Segoe UI", isSpotlightCard ? 15f : 11f, FontStyle.Bold);

                lblBarcode.Location = new Point(textLeft, 58);
                lblBarcode.Size = new Size(textW, 20);
                lblBarcode.Font = new Font("Segoe UI", isSpotlightCard ? 13f : 11f);

                lblUser.Location = new Point(textLeft, cardHeight - 34);
                lblUser.Size = new Size(60, 20);
                lblUser.Font = new Font("Segoe UI", isSpotlightCard ? 10f : 8.5f);

                lblPrice.Location = new Point(cardWidth - 96, cardHeight - 30);
                lblPrice.Size = new Size(84, 24);
                lblPrice.Font = new Font("Segoe UI", isSpotlightCard ? 16f : 14f, FontStyle.Bold);
            }
            else
            {
                // Three or four per row share one compact layout; `denseGrid` (4 per row) shrinks
                // the image, fonts and label heights further.
                bool denseGrid = (cardsPerRow == 4);
                int left = 4;
                int top = 4;
                int imgSize = denseGrid ? (isSpotlightCard ? 110 : 58) : (isSpotlightCard ? 120 : 70);
                pic.Location = new Point(left, top);
                pic.Size = new Size(imgSize, imgSize);

                int textLeft = left + imgSize + 8;
                int textW = Math.Max(denseGrid ? 40 : 50, cardWidth - textLeft - 6);
                int nameY = 6;
                int nameH = denseGrid ? (isSpotlightCard ? 44 : 34) : (isSpotlightCard ? 46 : 40);
                // The barcode line overlaps the bottom of the name box slightly. In dense mode,
                // 6+34-4 = 36; with three per row, 6+40-2 = 44.
                int barcodeY = nameY + nameH - (denseGrid ? 4 : 2);
                int labelH = 20;
                // User and price labels share a bottom baseline, 3 px (dense) or 8 px above the
                // card's bottom edge.
                int userY = cardHeight - labelH - (denseGrid ? 3 : 8);

                lblName.Location = new Point(textLeft, nameY);
                lblName.Size = new Size(textW, nameH);
                lblName.Font = new Font("Segoe UI", denseGrid ? (isSpotlightCard ? 13f : 8.8f) : (isSpotlightCard ? 14f : 10f), FontStyle.Bold);

                lblBarcode.Location = new Point(textLeft, barcodeY);
                lblBarcode.Size = new Size(textW, denseGrid ? 14 : 16);
                lblBarcode.Font = new Font("Segoe UI", denseGrid ? (isSpotlightCard ? 10f : 6.8f) : (isSpotlightCard ? 11.5f : 9.5f));

                lblUser.Location = new Point(textLeft, userY);
                lblUser.Size = new Size(0, labelH);
                lblUser.Font = new Font("Segoe UI", isSpotlightCard ? 9f : 8f);

                int pw = denseGrid ? (isSpotlightCard ? 90 : 60) : (isSpotlightCard ? 96 : 72);
                // The price is right-aligned to the end of the text column, on the same row as the
                // user label.
                lblPrice.Location = new Point(textLeft + textW - pw, userY);
                lblPrice.Size = new Size(pw, labelH);
                lblPrice.Font = new Font("Segoe UI", denseGrid ? (isSpotlightCard ? 15f : 9.5f) : (isSpotlightCard ? 16f : 12f), FontStyle.Bold);
            }
            // A null user code is stored as an empty string, so the click handler receives a
            // non-null sixth item.
            btn.Tag = new Tuple<int, string, string, decimal, decimal, string>(id, barcode, name, price, tax, userCode ?? "");
            BindProductClick(btn);


            return btn;
        }
        /// <summary>
        /// Makes Enter confirm a `FormNumberPad` dialog. It tries three ways in order and stops at
        /// the first that applies: a public `OkButton` property, a button captioned "OK" found
        /// anywhere in the control tree, and finally a form-level Enter handler. Any exception is
        /// only written to the console, so the dialog still opens.
        /// </summary>
        private void SetupNumberPadEnterKey(FormNumberPad frm)
        {
            try
            {
                // 优先：如果 FormNumberPad 暴露了确认按钮属性，直接设为 AcceptButton
                var pi = frm.GetType().GetProperty("OkButton");
                // This is a reflection lookup because the dialog type is only probed by name; when
                // no such property exists, `pi` is null and the next strategy runs.
                if (pi != null)
                {
                    var btn = pi.GetValue(frm) as Button;
                    if (btn != null)
                    {
                        frm.AcceptButton = btn;
                        return;
                    }
                }

                // 兼容：扫描标题为 OK 的按钮
                var okBtn = FindButtonByText(frm, "OK");
                if (okBtn != null)
                {
                    frm.AcceptButton = okBtn;
                    // The found button is also given `DialogResult.OK`, so pressing Enter or
                    // clicking it closes the dialog with OK even if it had no result set.
                    okBtn.DialogResult = DialogResult.OK; // 兜底：至少有 DialogResult
                    return;
                }

                // 终极兜底：拦截 Enter 键
                frm.KeyPreview = true;
                frm.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Return && !e.Handled)
                    {
                        // 触发确认
                        var m = frm.GetType().GetMethod("OnOk", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (m != null) m.Invoke(frm, null);
                        else
                        {
                            frm.DialogResult = DialogResult.OK;
                            frm.Close();
                        }
                        // Marking the key handled stops the focused control from also acting on
                        // the same Enter press.
                        e.Handled = true;
                    }
                };
            }
            catch (Exception ex)
            {
                // The localized template contains the literal placeholder `{ex.Message}`, which is
                // replaced by hand here rather than through string interpolation.
                Console.WriteLine(Lang.TMulti("main_082", "设置Enter键支持失败: {ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)));
                // 即使失败也继续运行，不影响主功能
            }
        }

        // 辅助：根据按钮上的文字/对话框结果查找按钮
        private Button FindButtonByDialogResult(Control parent, DialogResult result)
        {
            if (parent is Button btn && btn.DialogResult == result)
                return btn;

            if (parent.HasChildren)
            {
                foreach (Control child in parent.Controls)
                {
                    var foundBtn = FindButtonByDialogResult(child, result);
                    if (foundBtn != null)
                        return foundBtn;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search for the first Button whose Text exactly equals `text`; the comparison
        /// is ordinal and case-sensitive, so "Ok" does not match "OK".
        /// </summary>
        private Button FindButtonByText(Control parent, string text)
        {
            if (parent is Button btn && btn.Text == text)
                return btn;

            if (parent.HasChildren)
            {
                foreach (Control child in parent.Controls)
                {
                    var foundBtn = FindButtonByText(child, text);
                    if (foundBtn != null)
                        return foundBtn;
                }
            }

            return null;
        }

        /// <summary>
        /// Highlights and scrolls to the newest cart line (the last element of `_cartLines`), then
        /// hands focus back to the barcode box so the next scan goes there.
        /// </summary>
        private void SelectLastCartRow()
        {
            if (_cartLines.Count == 0)
                return;

            // Any pending cell edit is committed first so that changing the selection does not
            // drop a half-typed value.
            if (dgvCart.IsCurrentCellInEditMode)
                dgvCart.EndEdit();

            int idx = _cartLines.Count - 1;
            dgvCart.ClearSelection();

            // The index is checked against the grid's row count because the list and the grid are
            // separate collections that can briefly differ in length.
            if (idx >= 0 && idx < dgvCart.RowCount)
            {
                dgvCart.Rows[idx].Selected = true;
                var cell = dgvCart.Rows[idx].Cells["ProductName"];
                if (cell != null) dgvCart.CurrentCell = cell;
                dgvCart.FirstDisplayedScrollingRowIndex = idx;
            }

            // ✅ 延后把焦点还给条码输入框
            BeginInvoke(new Action(() =>
            {
                txtBarcodeInput.Focus();
                txtBarcodeInput.SelectAll();
            }));
        }

        // ====================== 购物车编辑：数量/改价/删除 ======================
        internal static decimal ToDecimal(object v)
        {
            if (v == null) return 0m;
            if (!decimal.TryParse(v.ToString(), out var d)) return 0m;
            return d;
        }

        // ✅ 整单折扣显示：98、8、92（不带 .00、也不带多余 0）
        internal static string FormatDiscountDisplay(decimal value)
        {
            // "0.##" drops trailing zeros and keeps up to two decimals: 98.00 → "98", 7.5 → "7.5",
            // 7.456 → "7.46".
            return value.ToString("0.##");
        }

    // 统一：重算某一行小计/合计
    private void RecalcRow(DataGridViewRow row)
    {
        if (row == null) return;

        // ✅ 虚拟购物车：以内部行为准（DataGridView 只负责显示）
        var vr = GetCartLine(row.Index);
        if (vr != null)
        {
            RecalcCartLine(vr);
            // Repaint failures are ignored; the cart line's data has already been updated by this
            // point.
            try { dgvCart.InvalidateRow(row.Index); } catch { }
            TouchCartTempVersion();
            return;
        }

        // ✅ 兼容：极端情况下仍直接使用 DataGridView 行
        decimal qty = ToDecimal(row.Cells["Qty"].Value);
        decimal price = ToDecimal(row.Cells["Price"].Value);
        decimal disc = ToDecimal(row.Cells["Discount"].Value);
        decimal taxRate = ToDecimal(row.Cells["Tax"].Value);

        // Lines flagged NoDiscount always have their discount forced to 0, both in the calculation
        // and in the cell. A grid without that column is treated as flag 0.
        if (ToInt(dgvCart.Columns.Contains("NoDiscount") ? row.Cells["NoDiscount"].Value : 0) == 1)
        {
            disc = 0m;
            row.Cells["Discount"].Value = "0";
        }

        // Each step rounds to cents, half away from zero. Example: qty 2, price 10.00, discount 10
        // → amt 20.00, discAmt 2.00, total 18.00.
        decimal amt = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
        decimal discAmt = Math.Round(amt * disc / 100m, 2, MidpointRounding.AwayFromZero);
        decimal total = Math.Round(amt - discAmt, 2, MidpointRounding.AwayFromZero);

        decimal reqRate = 0m;
        decimal lineaReq = 0m;
        bool factNfce = _clientFacturaConIVA && taxRate > 0m;
        // The equivalence surcharge (REQ) applies only when the client is invoiced both with IVA
        // and with REQ. A missing or non-positive per-line rate falls back to the rate
        // `GetReqRateByIva` gives for this line's IVA rate.
        if (_clientFacturaConIVA && _clientFacturaConREQ)
        {
            reqRate = ToDecimal(dgvCart.Columns.Contains("ReqRate") ? row.Cells["ReqRate"].Value : 0m);
            if (reqRate <= 0m) reqRate = GetReqRateByIva(taxRate);
            decimal totalBase = total;
            // When prices already include IVA and the line is taxed, the REQ base is the total
            // with IVA removed. Example: 18.00 at 21% → 14.8760; at a 5.2% REQ rate that gives
            // 0.77.
            if (_clientPrecioConIVA && factNfce)
                totalBase = Math.Round(total / (1m + (taxRate / 100m)), 4, MidpointRounding.AwayFromZero);
            lineaReq = Math.Round(totalBase * reqRate / 100m, 2, MidpointRounding.AwayFromZero);
        }

        // REQ cells are written only if those columns exist. Without REQ, both are reset to 0
        // rather than keeping an old value.
        if (dgvCart.Columns.Contains("ReqRate")) row.Cells["ReqRate"].Value = reqRate.ToString("0.####");
        if (dgvCart.Columns.Contains("LineaReq")) row.Cells["LineaReq"].Value = lineaReq.ToString("0.00");
        row.Cells["Total"].Value = total.ToString("0.00");
    }

        // 兼容旧调用：重算当前行
        private void RecalcCurrentRow()
        {
            // No current row means nothing is selected, so nothing is recalculated.
            if (dgvCart.CurrentRow == null) return;
            RecalcRow(dgvCart.CurrentRow);
        }



    /// <summary>
    /// Opens a number pad preset with the current quantity ("0.###", e.g. 1.5 → "1.5"). Entering 0
    /// removes the line; any other value, including a negative one, replaces the quantity.
    /// </summary>
    private void BtnQty_Click(object sender, EventArgs e)
        {
            if (dgvCart.CurrentRow == null) return;

            decimal curQty = ToDecimal(dgvCart.CurrentRow.Cells["Qty"].Value);

            using (var frm = new FormNumberPad(Lang.TMulti("main_048", "修改数量"), curQty.ToString("0.###"), allowDecimal: true, selectAllOnShow: true))
            {
                SetupNumberPadEnterKey(frm);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    decimal newQty = frm.Value;
                    // Removal goes through `RemoveCartLineAt`, so the cart list and the grid stay
                    // aligned instead of only the cell being cleared.
                    if (newQty == 0m)
                    {
                        RemoveCartLineAt(dgvCart.CurrentRow.Index);
                    }
                    else
                    {
                        dgvCart.CurrentRow.Cells["Qty"].Value = newQty;
                        RecalcCurrentRow();
                    }
                    RequestSmoothRefresh();
                }
            }
        }


        /// <summary>
        /// Adds `delta` to the current row's quantity, but never lands on zero: from 1 with delta
        /// -1 it jumps to -1, and from -1 with +1 it jumps to 1. A line therefore flips between a
        /// sale and a return instead of ending up with quantity 0.
        /// </summary>
        private void ChangeQuantity(int delta)
        {
            if (dgvCart.CurrentRow == null) return;
            decimal curQty = ToDecimal(dgvCart.CurrentRow.Cells["Qty"].Value);
            curQty += delta;
            if (curQty == 0m) curQty = (delta < 0) ? -1m : 1m;
            dgvCart.CurrentRow.Cells["Qty"].Value = curQty;
            RecalcCurrentRow();
            RequestSmoothRefresh();
        }

        /// <summary>
        /// Deletes the selected line via `RemoveCartLineAt`, which keeps `_cartLines` and the grid
        /// in step.
        /// </summary>
        private void DeleteRow()
        {
            if (dgvCart.CurrentRow == null) return;
            RemoveCartLineAt(dgvCart.CurrentRow.Index);
            RequestSmoothRefresh();
        }

        /// <summary>
        /// Sets a manual unit price and logs the change with old and new line totals. Negative
        /// input becomes 0. The line is flagged `PriceManualEdited`, which stops
        /// `ApplyQtyPricing_ForProduct` from later overwriting this price.
        /// </summary>
        private void ChangePrice()
        {
            if (dgvCart.CurrentRow == null) return;

            decimal curPrice = ToDecimal(dgvCart.CurrentRow.Cells["Price"].Value);
            using (var frm = new FormNumberPad(Lang.TMulti("main_083", "改价"), curPrice.ToString("0.00"), allowDecimal: true, selectAllOnShow: true))
            {
                SetupNumberPadEnterKey(frm);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    decimal newPrice = frm.Value;
                    if (newPrice < 0m) newPrice = 0m;

                    var line = GetCartLine(dgvCart.CurrentRow.Index);
                    // Quantity and discount come from the cart line when there is one, because it
                    // is the authority; otherwise they come from the grid cells. Both totals for
                    // the log are then calculated with these same values.
                    decimal oldQty = line != null ? line.Qty : ToDecimal(dgvCart.CurrentRow.Cells["Qty"].Value);
                    decimal oldDiscount = line != null ? line.Discount : ToDecimal(dgvCart.CurrentRow.Cells["Discount"].Value);
                    // The old total is computed before the price cell changes, since it has to
                    // reflect the price that was on the line before.
                    decimal oldTotal = CalcSensitiveLineTotal(oldQty, curPrice, oldDiscount);
                    dgvCart.CurrentRow.Cells["Price"].Value = newPrice.ToString("0.00");
                    if (line != null)
                    {
                        line.Price = newPrice;
                        line.PriceManualEdited = 1;
                    }
                    if (dgvCart.Columns.Contains("PriceManualEdited")) dgvCart.CurrentRow.Cells["PriceManualEdited"].Value = "1";
                    // The row is recalculated before the new total is logged, so the displayed
                    // total and the logged one come from the same price.
                    RecalcCurrentRow();
                    decimal newTotal = CalcSensitiveLineTotal(oldQty, newPrice, oldDiscount);
                    LogSensitiveLineOperation("PRICE_CHANGE", "改价", line, curPrice.ToString("0.00"), newPrice.ToString("0.00"), oldTotal, newTotal, "手动修改单价");
                    RequestSmoothRefresh();
                }
            }
        }


        /// <summary>
        /// Per-line discount editing is done entirely by `EditDiscount` on the selected row, after
        /// which the view is refreshed.
        /// </summary>
        private void BtnDiscount_Click(object sender, EventArgs e)
        {
            if (dgvCart.CurrentRow == null) return;
            EditDiscount(dgvCart.CurrentRow);
            RequestSmoothRefresh();
        }
    

    /// <summary>
    /// Applies one percentage discount to every eligible cart line. The user needs `Perm_Discount`;
    /// without it, a warning is shown and focus goes back to the barcode box.
    /// </summary>
    private void BtnOrderDiscount_Click(object sender, EventArgs e)
        {
            if (!CurrentUser.Perm_Discount)
            {
                MessageBox.Show(Lang.TMulti("main_084", "没有批量单折扣权限"),
                                Lang.TMulti("main_041", "权限不足"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                txtBarcodeInput.Focus();
                return;
            }

            // 批量折扣：0~100（%为单位）
            using (var f = new FormNumberPad(Lang.TMulti("main_085", "批量折扣(%)"), FormatDiscountDisplay(_orderDiscountRate), allowDecimal: false, selectAllOnShow: true))
            {
                SetupNumberPadEnterKey(f);
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // 以 % 形式使用
                    decimal rate = f.Value;
                    // The rate is clamped to 0..100; for example, 120 becomes 100 and -5 becomes
                    // 0.
                    if (rate < 0m) rate = 0m;
                    if (rate > 100m) rate = 100m;
                    int skippedNoDiscount = 0;

                    // 批量统一应用到购物车每一行 + 即时计算合计
                    foreach (var rr in _cartLines)
                    {
                        // Null lines and lines with a blank name are skipped; lines flagged
                        // NoDiscount are counted and left unchanged.
                        if (rr != null && !string.IsNullOrWhiteSpace(rr.ProductName))
                        {
                            if (rr.NoDiscount == 1)
                            {
                                skippedNoDiscount++;
                                continue;
                            }

                            rr.Discount = rate;
                            // The `DiscountManualEdited` flag is set on every line that received
                            // the discount.
                            rr.DiscountManualEdited = 1;
                            RecalcCartLine(rr);
                        }
                    }

                    // 清空旧 amount 残留，确保只用 % 口径
                    _orderDiscountRate = 0m;
                    _orderDiscountAmount = 0m;
                    TouchCartTempVersion();
                    try { dgvCart.Invalidate(); } catch { }

                    LogSensitiveCartOperation("DISCOUNT", "整单折扣", "批量折扣 " + FormatDiscountDisplay(rate) + "%");
                    RequestSmoothRefresh();
                }
            }

            txtBarcodeInput.Focus();
        }

    /// <summary>
    /// Copies every non-null cart line to the customer-facing screen as name, price, quantity and
    /// subtotal, with no image. The summary reuses the main screen's label texts instead of
    /// recomputing them, so both screens show the same numbers.
    /// </summary>
    private void UpdateSecondScreenCart()
        {
            if (dgvCart == null) return;

            var items = new List<SecondScreen.CartLine>();
            foreach (var r in _cartLines)
            {
                if (r == null) continue;
                items.Add(new SecondScreen.CartLine
                {
                    Image = null,
                    Name = r.ProductName ?? "",
                    Price = r.Price,
                    Qty = r.Qty,
                    Subtotal = r.Total
                });
            }

            // 摘要：直接使用主屏已计算好的 Quantity 和 Total 标签文本
            string itemsValue = "0";
            // Reading a label can fail, for example if it is unavailable at that moment; "0" is
            // used instead.
            try { itemsValue = lblProductCountValue.Text; } catch { itemsValue = "0"; }

            string totalValue = "0,00";
            try
            {
                // If `lblTotal.Tag` holds a Label, its text is the amount shown; otherwise
                // `lblTotal`'s own text is used. A blank text or an error gives "0,00".
                var payLabel = lblTotal.Tag as Label;
                totalValue = (payLabel != null ? payLabel.Text : lblTotal.Text);
                if (string.IsNullOrWhiteSpace(totalValue)) totalValue = "0,00";
            }
            catch { totalValue = "0,00"; }

            var summary = new SecondScreen.SummarySimple
            {
                ItemsValue = itemsValue,
                TotalValue = totalValue
            };

            SecondScreen.UpdateCart(items, summary);
        }

        // ====================== 价格规则：VIP 客户跳过全部规则 ======================
        private bool ShouldBypassAllPriceRules()
        {
            // True only when a client is selected (id > 0) and that client uses VIP prices; in
            // that case quantity tiers are skipped and promotions are cleared.
            return _currentClientId > 0 && _clientUseVipPrice;
        }

        /// <summary>
        /// Removes every buy-X-pay-Y line. These are recognised by ProductID ≤ 0 and a barcode
        /// starting with the promo prefix, in any letter case.
        /// </summary>
        private void ClearAllPromoRows()
        {
            // The loop runs from the end, so removing line i does not shift the lines that are
            // still to be checked.
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var line = _cartLines[i];
                if (line == null || line.ProductID > 0) continue;

                if ((line.Barcode ?? "").StartsWith(PromoBarcodePrefix_BuyXGetY, StringComparison.OrdinalIgnoreCase))
                    RemoveCartLineAt(i);
            }
        }

        // ====================== 数量阶梯价（PriceLevel 4~8） ======================
        private void ApplyQtyPricing_All()
        {
            if (ShouldBypassAllPriceRules()) return;
            if (_cartLines.Count == 0) return;

            var productIds = new HashSet<int>();
            foreach (var line in _cartLines)
            {
                if (line != null && line.ProductID > 0)
                    productIds.Add(line.ProductID);
            }

            if (productIds.Count == 0) return;

            foreach (int productId in productIds)
                ApplyQtyPricing_ForProduct(productId);
        }

        /// <summary>
        /// Chooses a price tier from the total quantity of this product across all lines and
        /// applies that tier's price to every line of it not manually repriced. A database error, a
        /// missing rule or a non-positive tier price leaves the lines unchanged.
        /// </summary>
        private void ApplyQtyPricing_ForProduct(int productId)
        {
            decimal totalQty = 0m;
            foreach (var line in _cartLines)
            {
                if (line != null && line.ProductID == productId)
                    totalQty += line.Qty;
            }

            // Zero or net-negative quantity, e.g. a sale of 2 plus a return of -2, skips the tier
            // lookup.
            if (totalQty <= 0m) return;

            int priceLevel = 0;
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // The highest reached threshold wins. With rules MinQty 6 → level 5 and MinQty
                    // 12 → level 6, a total of 10 selects level 5, and a total of 12 selects level
                    // 6.
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 PriceLevel
FROM dbo.ArticuloQtyPriceRule
WHERE ProductID=@id AND IsEnabled=1 AND MinQty <= @qty AND PriceLevel BETWEEN 4 AND 8
ORDER BY MinQty DESC, PriceLevel DESC;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", productId);
                        cmd.Parameters.AddWithValue("@qty", totalQty);
                        object v = cmd.ExecuteScalar();
                        if (v != null && v != DBNull.Value)
                            priceLevel = Convert.ToInt32(v);
                    }
                }
            }
            catch
            {
                priceLevel = 0;
            }

            // Only levels 4..8 are used. This range check also limits the column name built below
            // to UnitPrice4..UnitPrice8.
            if (priceLevel < 4 || priceLevel > 8) return;

            decimal levelPrice = 0m;
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // 列名只来自 4~8 的等级数字
                    string column = "UnitPrice" + priceLevel.ToString();
                    using (var cmd = new SqlCommand("SELECT TOP 1 " + column + " FROM dbo.Articulo WHERE ProductID=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", productId);
                        object v = cmd.ExecuteScalar();
                        if (v != null && v != DBNull.Value)
                            levelPrice = Convert.ToDecimal(v);
                    }
                }
            }
            catch
            {
                levelPrice = 0m;
            }

            if (levelPrice <= 0m) return;

            bool changed = false;
            foreach (var line in _cartLines)
            {
                // Lines with `PriceManualEdited` = 1 keep their price, so a price typed through
                // `ChangePrice` survives tier changes.
                if (line != null && line.ProductID == productId && line.PriceManualEdited != 1)
                {
                    line.Price = levelPrice;
                    RecalcCartLine(line);
                    changed = true;
                }
            }

            if (changed) TouchCartTempVersion();
            // The grid is repainted even when nothing changed; any error from that call is
            // ignored.
            try { dgvCart.Invalidate(); } catch { }
        }

        // ====================== 买 X 付 Y 促销 ======================
        private void ApplyBuyXGetY_All()
        {
            if (ShouldBypassAllPriceRules())
            {
                ClearAllPromoRows();
                return;
            }
            if (_cartLines.Count == 0) return;

            var productIds = new HashSet<int>();
            foreach (var line in _cartLines)
            {
                if (line != null && line.ProductID > 0)
                    productIds.Add(line.ProductID);
            }

            foreach (int productId in productIds)
                ApplyBuyXGetY_ForProduct(productId);

            CleanupOrphanPromoRows();
        }

        /// <summary>
        /// Keeps exactly one negative promo line for a product when its rule is active and reached,
        /// and removes that line in every other case. Such cases are a read error, a disabled or
        /// invalid rule, no or non-positive quantity, no free units, or no usable price.
        /// </summary>
        private void ApplyBuyXGetY_ForProduct(int productId)
        {
            bool enabled = false;
            int buyQty = 0;
            int payQty = 0;
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 IsEnabled, BuyQty, PayQty
FROM dbo.ArticuloBuyXGetY
WHERE ProductID=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", productId);
                        using (var rd = cmd.ExecuteReader())
                        {
                            if (rd.Read())
                            {
                                enabled = rd["IsEnabled"] != DBNull.Value && Convert.ToBoolean(rd["IsEnabled"]);
                                buyQty = rd["BuyQty"] == DBNull.Value ? 0 : Convert.ToInt32(rd["BuyQty"]);
                                payQty = rd["PayQty"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PayQty"]);
                            }
                        }
                    }
                }
            }
            catch
            {
                enabled = false;
            }

            // A valid rule needs buyQty > payQty > 0; for example, 3/2 (buy 3, pay 2) is valid,
            // while 2/2 or 0/1 is not.
            if (!enabled || buyQty <= 0 || payQty <= 0 || buyQty <= payQty)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            decimal totalQty = 0m;
            VirtualCartLine firstLine = null;
            foreach (var line in _cartLines)
            {
                if (line != null && line.ProductID == productId)
                {
                    totalQty += line.Qty;
                    if (firstLine == null) firstLine = line;
                }
            }

            if (totalQty <= 0m || firstLine == null)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            // `Math.Floor` is cast to int before dividing, so the division is an integer one.
            // Example: 7 units at 3/2 → 7/3 = 2 full groups × 1 free = 2 free units; 2 units → 0
            // free.
            int freeQty = (int)Math.Floor(totalQty) / buyQty * (buyQty - payQty);
            if (freeQty <= 0)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            // The price comes from the first line of the product, falling back to its `Price1`.
            // Example: 2 free at 1.50 → a promoAmount of 3.00, shown as -3.00.
            decimal unitPrice = firstLine.Price;
            if (unitPrice <= 0m) unitPrice = firstLine.Price1;
            if (unitPrice <= 0m)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            decimal promoAmount = Math.Round(unitPrice * freeQty, 2, MidpointRounding.AwayFromZero);
            if (promoAmount <= 0m)
            {
                RemovePromoRowForProduct(productId);
                return;
            }

            decimal tax = firstLine.Tax;
            string productName = firstLine.ProductName ?? "";
            string promoBarcode = PromoBarcodePrefix_BuyXGetY + productId.ToString();
            // The line name is the localized "Promocion" label, then the product name and the rule
            // as buy*pay, e.g. "…  3*2".
            string promoName = string.Format("{0}: {1}  {2}*{3}", Lang.TMulti("promo_cart_001", "Promocion"), productName, buyQty, payQty);
            string negAmount = (-promoAmount).ToString("0.00");

            var promoLine = FindPromoLineByBarcode(promoBarcode);
            if (promoLine == null)
            {
                // A new promo line is ProductID 0 with quantity 1 and the negative amount as its
                // price, so the line total subtracts the free units' value.
                int idx = AddCartLineFromValues(new object[]
                {
                    0, promoBarcode, promoName, 1m, negAmount, "0", tax.ToString("0.##"),
                    negAmount, negAmount, "1", "1", "0", "0", "0.00", "0.00", "0.00"
                });
                promoLine = GetCartLine(idx);
            }
            else
            {
                // An existing promo line is updated in place so it keeps its cart position. It is
                // reset to quantity 1 and no discount, and flagged NoDiscount so the order-wide
                // discount skips it.
                promoLine.ProductName = promoName;
                promoLine.Price = -promoAmount;
                promoLine.Price1 = -promoAmount;
                promoLine.Price2 = -promoAmount;
                promoLine.Tax = tax;
                promoLine.Discount = 0m;
                promoLine.Qty = 1m;
                promoLine.NoDiscount = 1;
                promoLine.ExtrasLoaded = 1;
            }

            RecalcCartLine(promoLine);
            TouchCartTempVersion();
            try { dgvCart.Invalidate(); } catch { }
        }

        /// <summary>
        /// Returns the first promo line (ProductID ≤ 0) whose barcode matches ignoring case, or
        /// null. Real products are never matched, even if their barcode looks the same.
        /// </summary>
        private VirtualCartLine FindPromoLineByBarcode(string barcode)
        {
            foreach (var line in _cartLines)
            {
                if (line == null || line.ProductID > 0) continue;
                if (string.Equals(line.Barcode ?? "", barcode, StringComparison.OrdinalIgnoreCase))
                    return line;
            }
            return null;
        }

        /// <summary>
        /// Same match as `FindPromoLineByBarcode`, but returns the grid row at the line's index. It
        /// returns null when that index is beyond the grid's current row count.
        /// </summary>
        private DataGridViewRow FindPromoRowByBarcode(string barcode)
        {
            for (int i = 0; i < _cartLines.Count; i++)
            {
                var line = _cartLines[i];
                if (line == null || line.ProductID > 0) continue;
                if (string.Equals(line.Barcode ?? "", barcode, StringComparison.OrdinalIgnoreCase))
                {
                    if (i < 0 || i >= dgvCart.RowCount) return null;
                    return dgvCart.Rows[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Removes every promo line carrying this product's promo barcode; iterating backwards
        /// keeps the remaining indices valid while lines are removed.
        /// </summary>
        private void RemovePromoRowForProduct(int productId)
        {
            string promoBarcode = PromoBarcodePrefix_BuyXGetY + productId.ToString();
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var line = _cartLines[i];
                if (line == null || line.ProductID > 0) continue;
                if (string.Equals(line.Barcode ?? "", promoBarcode, StringComparison.OrdinalIgnoreCase))
                    RemoveCartLineAt(i);
            }
        }

        /// <summary>
        /// Removes promo lines whose product no longer has any line in the cart. It also removes
        /// promo lines whose barcode suffix after the prefix is not an integer, e.g. prefix+"abc".
        /// </summary>
        private void CleanupOrphanPromoRows()
        {
            for (int i = _cartLines.Count - 1; i >= 0; i--)
            {
                var line = _cartLines[i];
                if (line == null || line.ProductID > 0) continue;

                string barcode = line.Barcode ?? "";
                // Lines with ProductID ≤ 0 but a blank barcode, or one without the promo prefix,
                // are left alone, since they are not buy-X-pay-Y lines.
                if (string.IsNullOrWhiteSpace(barcode)) continue;
                if (!barcode.StartsWith(PromoBarcodePrefix_BuyXGetY, StringComparison.OrdinalIgnoreCase)) continue;

                int productId;
                if (!int.TryParse(barcode.Substring(PromoBarcodePrefix_BuyXGetY.Length), out productId))
                {
                    RemoveCartLineAt(i);
                    continue;
                }

                // The linear search for the product id matches any line, so a promo line survives
                // as long as at least one line of its product remains.
                bool exists = false;
                foreach (var x in _cartLines)
                {
                    if (x != null && x.ProductID == productId)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                    RemoveCartLineAt(i);
            }
        }

    }
}
