/*
 * Handles editing of point-of-sale cart lines and the barcode input box. Keys on the cart grid
 * open number-pad or text dialogs that change a line's quantity, price, discount or name. Each
 * edit goes to the backing cart line when one exists, or straight into the grid cells otherwise,
 * and is then recalculated and redrawn. Product data from the articulo table fills in missing row
 * fields and pushes product-editor changes into every matching cart line. Client rules (VIP price,
 * client discount, surcharge by VAT rate) are applied per row. Enter in the barcode box tries a
 * VIP card first, then the temporary-product format, then a normal barcode lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Returns the surcharge rate (column req) that the iva table lists for a VAT rate, caching
        /// answers in _reqRateByIva so each rate is queried at most once while the cache holds it.
        /// </summary>
        private decimal GetReqRateByIva(decimal ivaRate)
        {
            // Rounding to two places makes nearby inputs share one cache key and one query, e.g.
            // 20.999 and 21.001 both become 21.00.
            ivaRate = Math.Round(ivaRate, 2, MidpointRounding.AwayFromZero);

            decimal cached;
            // A cache hit skips the database entirely, including rates cached as 0.
            if (_reqRateByIva.TryGetValue(ivaRate, out cached))
                return cached;

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    var cmd = new SqlCommand("SELECT TOP 1 req FROM iva WHERE iva = @iva", conn);
                    cmd.Parameters.AddWithValue("@iva", ivaRate);

                    object result = cmd.ExecuteScalar();
                    // A VAT rate with no row in iva, or a NULL req, yields 0, and that 0 is cached
                    // below like any other answer.
                    decimal reqRate = 0m;

                    if (result != null && result != DBNull.Value)
                        reqRate = Convert.ToDecimal(result);

                    _reqRateByIva[ivaRate] = reqRate;
                    return reqRate;
                }
            }
            catch
            {
                // A failed query gives 0 for this line only; it is not cached, so the next line asks again.
                return 0m;
            }
        }
        /// <summary>
        /// Forces the cart grid to show current data. It commits any cell being edited, tells the
        /// BindingSource to re-read values, repaints, and pumps pending window messages. Every
        /// exception is swallowed, so this never interrupts the caller.
        /// </summary>
        void RefreshCartUI()
        {
            try
            {
                if (dgvCart == null) return;

                // Commits a value still being typed in a cell so the binding reset below does not
                // discard or ignore it.
                dgvCart.EndEdit();

                var bs = dgvCart.DataSource as BindingSource;
                if (bs != null)
                    bs.ResetBindings(false);

                dgvCart.Invalidate(true);
                dgvCart.Refresh();

                // Runs queued window messages now so the repaint is visible before returning;
                // queued input events can also run here.
                Application.DoEvents();
            }
            catch { }
        }

        /// <summary>
        /// Reapplies the current client's pricing rules to every cart line, e.g. after the customer
        /// changes.
        /// </summary>
        private void RefreshCartAllByClient()
        {
            foreach (var line in _cartLines)
            {
                EnsureCartLineExtrasLoaded(line);
                ApplyClientToCartLine(line);
                // Order per line matters: extras supply Price1, Price2 and the discount fields
                // that the client rules read, and recalculation needs the price and discount those
                // rules just set.
                RecalcCartLine(line);
            }

            // Marks the cart as changed once after all lines are updated; the grid repaint failing
            // is ignored.
            TouchCartTempVersion();

            try
            {
                dgvCart.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grid-row counterpart of the line-based extras loader. It fills price, tax, discount and
        /// code cells from articulo when the row looks incomplete. Rows whose ProductID is missing,
        /// non-numeric or not positive are skipped; BtnEditProduct_Click treats ProductID &lt;= 0
        /// as a temporary product.
        /// </summary>
        private void EnsureCartRowExtrasLoaded(DataGridViewRow row)
        {
            if (row == null) return;
            if (row.Cells["ProductID"].Value == null) return;

            int pid;
            if (!int.TryParse(row.Cells["ProductID"].Value.ToString(), out pid)) return;
            if (pid <= 0) return;

            // With an ExtrasLoaded column, anything other than "1" triggers a load. Without it, a
            // blank Price1, Price2 or NoDiscount does. A blank ProductDiscount triggers a load in
            // both cases.
            bool need = false;
            if (dgvCart.Columns.Contains("ExtrasLoaded"))
            {
                string x = (Convert.ToString(row.Cells["ExtrasLoaded"].Value) ?? "").Trim();
                if (!string.Equals(x, "1", StringComparison.OrdinalIgnoreCase))
                    need = true;
            }
            else
            {
                if (dgvCart.Columns.Contains("Price1") && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Price1"].Value))) need = true;
                if (dgvCart.Columns.Contains("Price2") && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Price2"].Value))) need = true;
                if (dgvCart.Columns.Contains("NoDiscount") && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["NoDiscount"].Value))) need = true;
            }

            if (dgvCart.Columns.Contains("ProductDiscount") && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["ProductDiscount"].Value)))
                need = true;

            if (!need) return;

            // Any failure here, from connecting to converting a value, is swallowed, and the row
            // keeps whatever cells it already had.
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Runs before the SELECT below, which reads the UserCode column.
                    EnsureUserCodeStorageColumns(conn, null);
                    var cmd = new SqlCommand(@"
SELECT TOP 1 UnitPrice, UnitPrice2, Tax, NoDiscount, Discount, BarCode, UserCode, ProductName, PricePurchase
FROM articulo
WHERE ProductID = @id", conn);
                    cmd.Parameters.AddWithValue("@id", pid);

                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // NULL database values become 0 or an empty string, so a partly filled
                            // product row still loads.
                            decimal up = r["UnitPrice"] == DBNull.Value ? 0m : Convert.ToDecimal(r["UnitPrice"]);
                            decimal up2 = r["UnitPrice2"] == DBNull.Value ? 0m : Convert.ToDecimal(r["UnitPrice2"]);
                            decimal tax = r["Tax"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Tax"]);
                            int noDisc = r["NoDiscount"] == DBNull.Value ? 0 : Convert.ToInt32(r["NoDiscount"]);
                            decimal pp = r["PricePurchase"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PricePurchase"]);
                            string userCode = r["UserCode"] == DBNull.Value ? "" : Convert.ToString(r["UserCode"]);
                            // CostPrice 始终从 DB 拉取并写入购物车行
                            if (dgvCart.Columns.Contains("CostPrice"))
                                row.Cells["CostPrice"].Value = pp.ToString("0.00");

                            decimal dbDiscount = r["Discount"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Discount"]);
                            // Clamps the stored product discount into 0–100, e.g. 120 becomes 100
                            // and -5 becomes 0.
                            if (dbDiscount < 0) dbDiscount = 0;
                            if (dbDiscount > 100) dbDiscount = 100;

                            if (dgvCart.Columns.Contains("ProductDiscount"))
                                row.Cells["ProductDiscount"].Value = FormatDiscountDisplay(dbDiscount);

                            // Price1, Price2 and NoDiscount are always overwritten from the
                            // database; they are the inputs ApplyClientToCartRow chooses from.
                            if (dgvCart.Columns.Contains("Price1")) row.Cells["Price1"].Value = up.ToString("0.00");
                            if (dgvCart.Columns.Contains("Price2")) row.Cells["Price2"].Value = up2.ToString("0.00");
                            if (dgvCart.Columns.Contains("NoDiscount")) row.Cells["NoDiscount"].Value = noDisc.ToString();

                            // 仅在 Discount 为 0 时才用 DB 初始化（避免覆盖当前 UI 的折扣值）
                            if (dgvCart.Columns.Contains("Discount") && ToDecimal(row.Cells["Discount"].Value) <= 0)
                            {
                                // A no-discount product gets 0 even when articulo holds a positive
                                // Discount.
                                if (noDisc == 1)
                                    row.Cells["Discount"].Value = "0";
                                else
                                    row.Cells["Discount"].Value = FormatDiscountDisplay(dbDiscount);
                            }

                            // Set only when the product row was found. If the article is missing,
                            // nothing is marked and the next call queries again.
                            if (dgvCart.Columns.Contains("ExtrasLoaded"))
                                row.Cells["ExtrasLoaded"].Value = "1";

                            // Tax is shown without trailing zeros, e.g. 21.00 becomes "21" and
                            // 10.50 becomes "10.5".
                            if (dgvCart.Columns.Contains("Tax")) row.Cells["Tax"].Value = tax.ToString("0.##");

                            if (dgvCart.Columns.Contains("Barcode"))
                            {
                                // Barcode and ProductName are filled only when empty, so names or
                                // codes already on the row are kept; UserCode below is always
                                // replaced.
                                if (row.Cells["Barcode"].Value == null || row.Cells["Barcode"].Value.ToString() == "")
                                    row.Cells["Barcode"].Value = r["BarCode"]?.ToString() ?? "";
                            }

                            if (dgvCart.Columns.Contains("UserCode"))
                                row.Cells["UserCode"].Value = userCode;

                            // 同步缓存
                            try
                            {
                                // Keeps the backing cart line's UserCode in step with the cell;
                                // any failure to find the line is ignored.
                                var vLine = GetCartLine(row.Index);
                                if (vLine != null) vLine.UserCode = userCode;
                            }
                            catch { }

                            if (dgvCart.Columns.Contains("ProductName"))
                            {
                                if (row.Cells["ProductName"].Value == null || row.Cells["ProductName"].Value.ToString() == "")
                                    row.Cells["ProductName"].Value = r["ProductName"]?.ToString() ?? "";
                            }
                        }
                    }
                }
            }
            catch { }

        }



        /// <summary>
        /// Sets a grid row's price, discount and surcharge rate from the current client's rules. A
        /// VIP client uses Price2 when it is positive, otherwise Price1, falling back to the row's
        /// current Price when that is zero. For example, Price1 5.00 and Price2 4.50 give 4.50 for
        /// a VIP and 5.00 for anyone else. A VIP with Price2 0 also gets 5.00. Without Price1 or
        /// Price2 columns, both read the Price cell.
        /// </summary>
        private void ApplyClientToCartRow(DataGridViewRow row)
        {
            if (row == null) return;

            decimal origPrice1 = ToDecimal(dgvCart.Columns.Contains("Price1") ? row.Cells["Price1"].Value : row.Cells["Price"].Value);
            decimal origPrice2 = ToDecimal(dgvCart.Columns.Contains("Price2") ? row.Cells["Price2"].Value : row.Cells["Price"].Value);
            decimal tax = ToDecimal(row.Cells["Tax"].Value);

            decimal desiredPrice = (_clientUseVipPrice && origPrice2 > 0) ? origPrice2 : origPrice1;
            if (desiredPrice <= 0)
                desiredPrice = ToDecimal(row.Cells["Price"].Value);
            // A "1" here, set by EditPrice, means the user typed the price, so the client rule
            // below leaves Price alone.
            bool manualPrice = dgvCart.Columns.Contains("PriceManualEdited") && Convert.ToString(row.Cells["PriceManualEdited"].Value ?? "") == "1";

            // Ensure Price
            if (!manualPrice)
                row.Cells["Price"].Value = desiredPrice.ToString("0.00");

            // The surcharge applies only when the client is invoiced both with IVA and with REQ;
            // otherwise it is 0.
            decimal req = (_clientFacturaConIVA && _clientFacturaConREQ) ? GetReqRateByIva(tax) : 0m;

            bool manualDiscount = dgvCart.Columns.Contains("DiscountManualEdited") && Convert.ToString(row.Cells["DiscountManualEdited"].Value ?? "") == "1";

            // Ensure Discount
            if (ToInt(dgvCart.Columns.Contains("NoDiscount") ? row.Cells["NoDiscount"].Value : (object)0) == 1)
            {
                row.Cells["Discount"].Value = "0";
                if (dgvCart.Columns.Contains("DiscountManualEdited"))
                    row.Cells["DiscountManualEdited"].Value = "0";
            }
            else if (!manualDiscount)
            {
                decimal productDiscount = dgvCart.Columns.Contains("ProductDiscount") ? ToDecimal(row.Cells["ProductDiscount"].Value) : 0m;
                row.Cells["Discount"].Value = _clientDiscountRate > 0 ? FormatDiscountDisplay(_clientDiscountRate) : FormatDiscountDisplay(productDiscount);
            }

            // Store req for subtotal calculation
            if (dgvCart.Columns.Contains("ReqRate"))
                row.Cells["ReqRate"].Value = req.ToString("0.####");
        }


        /// <summary>
        /// Lenient integer conversion. Null and DBNull give 0, a bool gives 1 or 0, and "true" or
        /// "false" in any case give 1 or 0. Integer text is parsed with the current culture.
        /// Anything else, including "1.5" or "abc", gives 0.
        /// </summary>
        internal static int ToInt(object val)
        {
            if (val == null || val == DBNull.Value) return 0;
            if (val is bool) return (bool)val ? 1 : 0;
            string s = Convert.ToString(val).Trim();
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return 0;
            int result;
            if (int.TryParse(s, out result)) return result;
            return 0;
        }

        /// <summary>
        /// Keyboard handling for the cart grid. Up and Down move the selection through
        /// SelectCartRowSafe, clamped at both ends. Delete removes the row. Ctrl with plus or minus
        /// changes quantity by one. F2 to F6 open the quantity, name, price, discount and full
        /// product editors. Nothing happens when there is no current row or it is the new-row
        /// placeholder.
        /// </summary>
        private void DgvCart_KeyDown(object sender, KeyEventArgs e)
        {
            if (dgvCart.CurrentRow == null || dgvCart.CurrentRow.IsNewRow) return;

            // 上下键优先服务于行选择；数量/价格/折扣调整保留给专用快捷键。
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                if (dgvCart.RowCount > 0)
                {
                    // Clamped move, e.g. Up on row 0 stays at 0 and Down on the last row stays
                    // there; the key is marked handled and the switch below is skipped.
                    int targetIndex = dgvCart.CurrentRow?.Index ?? 0;

                    if (e.KeyCode == Keys.Up && targetIndex > 0)
                        targetIndex--;
                    else if (e.KeyCode == Keys.Down && targetIndex < dgvCart.RowCount - 1)
                        targetIndex++;

                    SelectCartRowSafe(targetIndex);
                    e.Handled = true;
                    return;
                }
            }

            switch (e.KeyCode)
            {
                case Keys.Delete:
                    DeleteRow();
                    e.Handled = true;
                    break;

                case Keys.Add: // +
                case Keys.Oemplus:
                    // Plus and minus without Ctrl are left unhandled and keep their normal
                    // behaviour.
                    if (e.Control)
                    {
                        ChangeQuantity(1);
                        e.Handled = true;
                    }
                    break;

                case Keys.Subtract: // -
                case Keys.OemMinus:
                    if (e.Control)
                    {
                        ChangeQuantity(-1);
                        e.Handled = true;
                    }
                    break;

                case Keys.F2:
                    EditQuantity(dgvCart.CurrentRow);
                    e.Handled = true;
                    break;


                case Keys.F3:
                    EditProductName(dgvCart.CurrentRow);
                    e.Handled = true;
                    break;

                case Keys.F4:
                    EditPrice(dgvCart.CurrentRow);
                    e.Handled = true;
                    break;

                case Keys.F5:
                    EditDiscount(dgvCart.CurrentRow);
                    e.Handled = true;
                    break;

                case Keys.F6:
                    EditProductFullInfo(dgvCart.CurrentRow);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Opens the full product editor for a row's product when the user has edit permission,
        /// then pushes the saved changes into all cart lines for that product. Past the permission
        /// check, the finally block returns focus to the barcode box on every path, including the
        /// early return and errors.
        /// </summary>
        private void EditProductFullInfo(DataGridViewRow row)
        {
            // 检查编辑权限
            if (!CurrentUser.Perm_ProductEdit)
            {
                MessageBox.Show(Lang.TMulti("main_040", "没有商品编辑权限"),
                    Lang.TMulti("main_041", "权限不足"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtBarcodeInput.Focus();
                return;
            }

            try
            {
                if (row.Cells["ProductID"].Value == null)
                {
                    MessageBox.Show(Lang.TMulti("main_042", "无法获取产品信息"),
                        Lang.TMulti("main_004", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // 获取产品ID
                int productId = Convert.ToInt32(row.Cells["ProductID"].Value);

                using (var f = new FormArticuloEdit(_connStr, productId))
                {
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        // 刷新结果只同步购物车行显示，不重建条码输入框。
                        RefreshProductInfoInCart(productId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The text is not an interpolated string; Replace fills the literal "{ex.Message}"
                // token, so a translation must keep that token for the error text to appear.
                MessageBox.Show(Lang.TMulti("main_043", "打开产品编辑框时出错: {ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)),
                    Lang.TMulti("main_004", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                txtBarcodeInput.Focus();
            }
        }

        /// <summary>
        /// Re-reads a product from articulo and updates every cart line with that ProductID, since
        /// one product can sit on several lines. Discontinued or missing products match no row, so
        /// nothing changes and no message is shown. The stored discount is not re-read here;
        /// ApplyClientToCartLine and RecalcCartLine run per updated line.
        /// </summary>
        private void RefreshProductInfoInCart(int productId)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    EnsureUserCodeStorageColumns(conn, null);

                    var cmd = new SqlCommand(@"
                SELECT BarCode, UserCode, ProductName, UnitPrice, UnitPrice2, Tax, NoDiscount
                FROM articulo
                WHERE ProductID = @ProductID AND Discontinued = 0", conn);
                    cmd.Parameters.AddWithValue("@ProductID", productId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string newBarcode = reader["BarCode"]?.ToString() ?? "";
                            string newUserCode = reader["UserCode"]?.ToString() ?? "";
                            string newProductName = reader["ProductName"]?.ToString() ?? "";
                            // The ordinals 3 to 6 follow the SELECT column order; reordering the
                            // SELECT changes what these read.
                            decimal newPrice1 = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3);
                            decimal newPrice2 = reader.IsDBNull(4) ? 0 : reader.GetDecimal(4);
                            decimal newTax = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5);
                            // Reading through GetValue and Convert.ToInt32 accepts either a bit or
                            // an integer column.
                            int newNoDiscount = reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6));

                            foreach (VirtualCartLine vLine in _cartLines)
                            {
                                if (vLine == null || vLine.ProductID != productId) continue;

                                vLine.Barcode = newBarcode;
                                vLine.UserCode = newUserCode;
                                vLine.ProductName = newProductName;
                                vLine.Price1 = newPrice1;
                                vLine.Price2 = newPrice2;
                                vLine.NoDiscount = newNoDiscount;
                                vLine.Tax = newTax;
                                ApplyClientToCartLine(vLine);
                                RecalcCartLine(vLine);
                            }

                            // Marked changed and redrawn only when the product row was found.
                            TouchCartTempVersion();

                            try
                            {
                                dgvCart.Invalidate();
                            }
                            catch
                            {
                            }

                            RequestSmoothRefresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_044", "刷新产品信息时出错: {ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)),
                    Lang.TMulti("main_004", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Renames a cart line through a text dialog. Enter confirms because the OK button, found
        /// by its DialogResult, becomes the AcceptButton. A name that is empty after trimming shows
        /// a warning and changes nothing. The name goes to the backing line when one exists,
        /// otherwise to the grid cell.
        /// </summary>
        private void EditProductName(DataGridViewRow row)
        {
            string currentName = row.Cells["ProductName"].Value?.ToString() ?? "";

            using (var f = new FormTextInput(Lang.TMulti("main_045", "修改产品名称"), Lang.TMulti("main_046", "请输入新的产品名称:"), currentName))
            {
                // 按 DialogResult 查找确定按钮，设为默认按钮。
                var okBtn = FindButtonByDialogResult(f, DialogResult.OK);
                if (okBtn != null)
                    f.AcceptButton = okBtn;

                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    string newName = f.InputText.Trim();
                    if (!string.IsNullOrEmpty(newName))
                    {
                        VirtualCartLine line = GetCartLine(row.Index);
                        if (line != null)
                            line.ProductName = newName;
                        else
                            row.Cells["ProductName"].Value = newName;
                        TouchCartTempVersion();

                        try
                        {
                            dgvCart.InvalidateRow(row.Index);
                        }
                        catch
                        {
                        }

                        RequestSmoothRefresh();

                        // 返回Focus到输入框
                        txtBarcodeInput.Focus();
                        // Focus returns to the barcode box only on a successful rename.
                        return;
                    }
                    else
                    {
                        MessageBox.Show(Lang.TMulti("main_047", "产品名称不能为空！"), Lang.TMulti("main_002", "提示"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        // 修改数量
        private void EditQuantity(DataGridViewRow row)
        {
            // Non-numeric or empty quantity cells read as the value ToDecimal gives for them,
            // shown with up to three decimals.
            decimal currentQty = ToDecimal(row.Cells["Qty"].Value);

            using (var f = new FormNumberPad(Lang.TMulti("main_048", "修改数量"), currentQty.ToString("0.###"), true, true))
            {
                SetupNumberPadEnterKey(f);
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    decimal newQty = f.Value;

                    // Zero removes the line instead of leaving a zero-quantity row; any other
                    // value the pad returns, negative included, is stored as is.
                    if (newQty == 0m)
                    {
                        // 数量为0时，从购物车中移除此行
                        RemoveCartLineAt(row.Index);
                    }
                    else
                    {
                        VirtualCartLine line = GetCartLine(row.Index);
                        if (line != null)
                            line.Qty = newQty;
                        else
                            row.Cells["Qty"].Value = newQty;
                        // RecalcRow runs after the new quantity is stored so totals reflect it.
                        RecalcRow(row);
                    }

                    RequestSmoothRefresh();
                }
            }
        }

        // 修改单价
        private void EditPrice(DataGridViewRow row)
        {
            // Requires price-edit permission; without it nothing opens.
            if (!RequirePerm(CurrentUser.Perm_PriceEdit, Lang.TMulti("main_049", "修改价格"))) return;
            // The price is read before the dialog so it can serve as the old value in the log
            // entry.
            decimal currentPrice = ToDecimal(row.Cells["Price"].Value);
            using (var f = new FormNumberPad(Lang.TMulti("main_050", "修改单价"), currentPrice.ToString("0.00"), false, true))
            {
                SetupNumberPadEnterKey(f);
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    decimal newPrice = f.Value;
                    // value=0 也是合法的
                    if (newPrice < 0) newPrice = 0m;

                    VirtualCartLine line = GetCartLine(row.Index);
                    decimal oldQty = line != null ? line.Qty : ToDecimal(row.Cells["Qty"].Value);
                    decimal oldDisc = line != null ? line.Discount : ToDecimal(row.Cells["Discount"].Value);
                    // Both logged totals use the same quantity and discount, so their difference
                    // reflects only the price change.
                    decimal oldTotal = CalcSensitiveLineTotal(oldQty, currentPrice, oldDisc);

                    if (line != null)
                    {
                        line.Price = newPrice;
                        // The manual flag stops later client-rule passes from replacing this
                        // price; ApplyClientToCartRow checks the matching column.
                        line.PriceManualEdited = 1;
                    }
                    else
                    {
                        row.Cells["Price"].Value = newPrice.ToString("0.00");
                        if (dgvCart.Columns.Contains("PriceManualEdited"))
                            row.Cells["PriceManualEdited"].Value = "1";
                    }

                    RecalcRow(row);

                    decimal newTotal = CalcSensitiveLineTotal(oldQty, newPrice, oldDisc);
                    // The line passed to the log may be null when the row has no backing cart
                    // line.
                    LogSensitiveLineOperation("PRICE_CHANGE", "改价", line, currentPrice.ToString("0.00"), newPrice.ToString("0.00"), oldTotal, newTotal, "手动修改单价");
                    RequestSmoothRefresh();

                }
            }
        }

        // 修改折扣
        private void EditDiscount(DataGridViewRow row)
        {
            // Changes one line's discount percentage and logs the change. Extras load first,
            // before the permission check, so the NoDiscount flag is current even for rows added
            // without it.
            if (row == null) return;

            VirtualCartLine line = GetCartLine(row.Index);
            try
            {
                if (line != null) EnsureCartLineExtrasLoaded(line);
                else EnsureCartRowExtrasLoaded(row);
            }
            catch { }



            if (!RequirePerm(CurrentUser.Perm_Discount, Lang.TMulti("main_051", "打折"))) return;

            decimal currentDiscount = line != null ? line.Discount : ToDecimal(row.Cells["Discount"].Value);

            int noDisc = line != null ? line.NoDiscount : ToInt(dgvCart.Columns.Contains("NoDiscount") ? row.Cells["NoDiscount"].Value : (object)0);
            // A no-discount product shows a notice, has its discount forced back to 0 and never
            // reaches the dialog.
            if (noDisc == 1)
            {
                MessageBox.Show(Lang.TMulti("main_052", "该商品已设置为【禁止打折】，无法修改折扣。"),
                    Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (line != null)
                    line.Discount = 0m;
                else
                    row.Cells["Discount"].Value = "0";
                try { dgvCart.InvalidateRow(row.Index); } catch { }
                return;
            }

            using (var f = new FormNumberPad(Lang.TMulti("main_053", "修改折扣(%)"), FormatDiscountDisplay(currentDiscount), false, true))
            {
                SetupNumberPadEnterKey(f);
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    decimal newDiscount = f.Value;
                    // Clamps input to 0–100, e.g. 150 becomes 100.
                    if (newDiscount < 0) newDiscount = 0;
                    if (newDiscount > 100) newDiscount = 100;

                    if (line != null)
                    {
                        line.Discount = newDiscount;
                        // The manual flag keeps a client discount from replacing this value,
                        // though NoDiscount still forces 0 in ApplyClientToCartRow.
                        line.DiscountManualEdited = 1;
                    }
                    else
                    {
                        row.Cells["Discount"].Value = FormatDiscountDisplay(newDiscount);
                        if (dgvCart.Columns.Contains("DiscountManualEdited"))
                            row.Cells["DiscountManualEdited"].Value = "1";
                    }

                    // Quantity and price are read before RecalcRow and used for both totals, so
                    // the logged difference comes only from old versus new discount.
                    decimal oldQty = line != null ? line.Qty : ToDecimal(row.Cells["Qty"].Value);
                    decimal oldPrice = line != null ? line.Price : ToDecimal(row.Cells["Price"].Value);
                    decimal oldTotal = CalcSensitiveLineTotal(oldQty, oldPrice, currentDiscount);
                    RecalcRow(row);
                    decimal newTotal = CalcSensitiveLineTotal(oldQty, oldPrice, newDiscount);
                    LogSensitiveLineOperation("DISCOUNT", "折扣", line, FormatDiscountDisplay(currentDiscount), FormatDiscountDisplay(newDiscount), oldTotal, newTotal, "手动修改单品折扣");
                    RequestSmoothRefresh();

                }
            }
        }

        /// <summary>
        /// Button path to the full product editor for the selected cart row. Rows with ProductID
        /// &lt;= 0 are refused as temporary products. After a save, the cart lines are refreshed,
        /// the product list reloads if a category is selected, and a success message is shown.
        /// </summary>
        private void BtnEditProduct_Click(object sender, EventArgs e)
        {
            if (dgvCart.CurrentRow == null || dgvCart.CurrentRow.IsNewRow)
            {
                MessageBox.Show(Lang.TMulti("main_054", "请先在购物车中选中要修改的产品！"), Lang.TMulti("main_002", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBarcodeInput.Focus();
                return;
            }

            try
            {
                var row = dgvCart.CurrentRow;
                if (row.Cells["ProductID"].Value == null)
                {
                    MessageBox.Show(Lang.TMulti("main_042", "无法获取产品信息"), Lang.TMulti("main_004", "错误"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                int productId = Convert.ToInt32(row.Cells["ProductID"].Value);
                if (productId <= 0)
                {
                    MessageBox.Show(Lang.TMulti("main_055", "临时商品不能修改！请先新增为正式商品。"), Lang.TMulti("main_002", "提示"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtBarcodeInput.Focus();
                    return;
                }

                using (var f = new FormArticuloEdit(_connStr, productId))
                {
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        // 刷新购物车中的产品信息
                        RefreshProductInfoInCart(productId);

                        // 刷新当前分类的产品
                        if (_currentCategoryId > 0)
                        {
                            LoadProducts();
                        }
                        MessageBox.Show(Lang.TMulti("main_056", "产品修改成功！"), Lang.TMulti("main_057", "成功"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);

                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_058", "修改产品时出错: {ex.Message}").Replace("{ex.Message}", Convert.ToString(ex.Message)), Lang.TMulti("main_004", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                txtBarcodeInput.Focus();
            }
        }

        /// <summary>
        /// Creates a new product. If the barcode box holds text, an existing barcode is refused;
        /// otherwise the editor opens with that barcode filled in. With an empty box, the editor
        /// opens blank. After a save, categories and the current category's products reload. The
        /// barcode text is not cleared here.
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            string barcode = txtBarcodeInput.Text.Trim();

            if (!string.IsNullOrEmpty(barcode))
            {
                if (CheckProductExists(barcode))
                {
                    MessageBox.Show(Lang.TMulti("main_059", "条码 {barcode} 已存在！").Replace("{barcode}", Convert.ToString(barcode)), Lang.TMulti("main_002", "提示"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtBarcodeInput.Focus();
                    return;
                }

                var edit = new FormArticuloEdit(_connStr, null, barcode);
                try
                {
                    if (edit.ShowDialog(this) == DialogResult.OK)
                    {
                        LoadCategories();
                        if (_currentCategoryId > 0)
                        {
                            LoadProducts();
                        }
                        txtBarcodeInput.Focus();
                    }
                }
                finally
                {
                    if (edit != null)
                        edit.Dispose();
                }
            }
            else
            {
                using (var f = new FormArticuloEdit(_connStr, null))
                {
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        LoadCategories();
                        if (_currentCategoryId > 0)
                        {
                            LoadProducts();
                        }
                        txtBarcodeInput.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Enter in the barcode box is consumed, so no key character or beep reaches the textbox.
        /// Non-empty text is tried first as a VIP card, then as temporary-product input, then as a
        /// normal barcode. Empty text does nothing.
        /// </summary>
        private void TxtBarcodeInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;

                string text = txtBarcodeInput.Text.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    // 先粗判VIP条码：以 ShopInfo.VipPrefix 开头且不含 "."、VIP卡条码
                    if (TryHandleVipCardScan(text))
                    {
                        txtBarcodeInput.Clear();
                        txtBarcodeInput.Focus();
                        return;
                    }

                    // 判断是否为临时商品格式
                    if (IsTemporaryProductInput(text))
                    {
                        // 检查是否包含负数
                        if (text.Contains("-"))
                        {
                            MessageBox.Show(Lang.TMulti("main_060", "临时商品格式不支持负数！\r\n请输入正数价格。"),
                                Lang.TMulti("main_061", "格式错误"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            txtBarcodeInput.Clear();
                            txtBarcodeInput.Focus();
                            return;
                        }

                        AddTemporaryProduct(text);
                        txtBarcodeInput.Clear();
                    }
                    else
                    {
                        AddProductByBarcode(text);
                        txtBarcodeInput.Clear();
                    }
                }
            }
        }


        /// <summary>
        /// Reads the VIP card prefix from the first ShopInfo row by ShopID. It first looks in the
        /// catalog for a user-table column named VipPrefix or VIPPrefix. If neither exists, a value
        /// is NULL, or any query fails, it returns an empty string, which turns off VIP detection.
        /// It opens a new connection on every call.
        /// </summary>
        private string GetVipPrefixFromShopInfo()
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    string colName = null;
                    using (var c = new SqlCommand(@"
SELECT TOP 1 c.name
FROM sys.columns c
JOIN sys.objects o ON c.object_id=o.object_id
WHERE o.type='U' AND o.name='ShopInfo'
  AND (c.name='VipPrefix' OR c.name='VIPPrefix');", conn))
                    {
                        // Convert.ToString turns a null result into an empty string, which the
                        // check below treats as no column.
                        colName = Convert.ToString(c.ExecuteScalar());
                    }

                    if (string.IsNullOrWhiteSpace(colName))
                        return string.Empty;

                    // The bracketed name comes from the catalog query above, which only matches
                    // the two listed names.
                    using (var q = new SqlCommand($"SELECT TOP 1 [{colName}] FROM ShopInfo ORDER BY ShopID;", conn))
                    {
                        object v = q.ExecuteScalar();
                        return v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v).Trim();
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 在结账输入框扫码时，如果识别为 VIP 卡条码，则自动关联客户并刷新购物车上的客户折扣/价格规则。
        /// 规则：以 ShopInfo.VipPrefix 开头（大小写不敏感），且不包含 "."，则认为是 VIP 卡条码。
        /// </summary>
        private bool TryHandleVipCardScan(string scanned)
        {
            try
            {
                scanned = (scanned ?? "").Trim();
                // Inputs shorter than four characters are rejected before any database call.
                if (scanned.Length < 4) return false;

                string prefix = GetVipPrefixFromShopInfo();
                if (string.IsNullOrWhiteSpace(prefix)) return false;
                prefix = prefix.Trim();

                // For example, with prefix "VIP", both "VIP123" and "vip123" pass, while "VIP1.5"
                // is rejected below and goes on to temporary or barcode handling.
                if (!scanned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (scanned.Contains("."))
                    return false;

                int clientId;
                string clientName;
                // The whole scanned text, prefix included, is the card number looked up; an
                // unknown card returns false so the input is treated as a product.
                if (!TryFindClientByVipCardNo(scanned, out clientId, out clientName))
                    return false;

                // A match switches the current customer, restyles the customer button and runs
                // OnCustomerChanged; any exception makes the scan count as not a VIP card.
                _currentClientId = clientId;
                _currentClientName = clientName;
                UpdateCustomerButtonStyle(true);
                OnCustomerChanged();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 按 Clients.TarjetaSocioID 精确匹配查找客户ID与名称。
        /// </summary>
        private bool TryFindClientByVipCardNo(string cardNo, out int clientId, out string clientName)
        {
            // The out values start at 0 and an empty string so every return path leaves them set.
            clientId = 0;
            clientName = "";

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // If several clients share a card number, TOP 1 without ORDER BY returns any
                    // one of them.
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 ClientID, NombreES
FROM Clients
WHERE TarjetaSocioID = @card;", conn))
                    {
                        cmd.Parameters.AddWithValue("@card", cardNo);

                        using (var r = cmd.ExecuteReader())
                        {
                            if (!r.Read()) return false;

                            clientId = r["ClientID"] == DBNull.Value ? 0 : Convert.ToInt32(r["ClientID"]);
                            clientName = r["NombreES"] == DBNull.Value ? "" : Convert.ToString(r["NombreES"]);

                            // A found row still fails when its ClientID is NULL or not positive.
                            return clientId > 0;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }


    }
}
