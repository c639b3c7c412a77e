/*
 * Handles the checkout key on the keyboard sales form. It refuses an empty cart, then passes the
 * cart lines, cashier, discounts, client and hold id to PosCheckout.DoCheckout. Only a non-null
 * result clears the order and shows the last-sale overlay, so a failed checkout leaves the cart as
 * it was.
 */
using System;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormMainKeyboard
    {
        // PgDn / 结账：收款并保存销售（PosCheckout），成功后清空购物车（含来源挂单）并显示上单信息
        private void BtnCheckout_Click(object sender, EventArgs e)
        {
            // Runs before the emptiness check and before the cart and discount fields are handed
            // to PosCheckout.
            ForceRecalc();
            if (_cartLines.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("checkout.empty", "购物车为空！"), Lang.TMulti("kb_auto_022", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBarcodeInput.Focus();
                return;
            }

            // A blank full name falls back to the localized admin label, so the sale never records
            // an empty cashier.
            string cashier = string.IsNullOrEmpty(_fullName) ? Lang.TMulti("kb_auto_013", "管理员") : _fullName;
            PosCheckout.Result r = null;
            try
            {
                r = PosCheckout.DoCheckout(this, _connStr, _cartLines, cashier, _userId, _orderDiscountRate, _orderDiscountAmount, _currentClientId, _currentHoldId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("checkout.fail", "结账失败：\n") + ex.Message, Lang.TMulti("kb_auto_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // r stays null when DoCheckout throws or returns null, so nothing is cleared and the
            // cashier can retry with the same cart.
            if (r != null)
            {
                ClearOrder();
                RefreshLastOrderSummaryLabel();
                // One overlay is reused across sales and is rebuilt only when it was never created
                // or the user closed and disposed it.
                if (_lastCheckoutOverlay == null || _lastCheckoutOverlay.IsDisposed) _lastCheckoutOverlay = new FormLastCheckoutOverlay();
                _lastCheckoutOverlay.SetDisplayData(r.Total, r.PaySummary, r.Received.ToString("0.00"), r.Change.ToString("0.00"));
                _lastCheckoutOverlay.ShowOverlay(this);
            }
            txtBarcodeInput.Focus();
        }
    }
}
