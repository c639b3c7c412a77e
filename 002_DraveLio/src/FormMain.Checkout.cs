using System;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormMain
    {
        // 结账 (PgDn)：收款并保存销售（PosCheckout），成功后清空购物车（含来源挂单）并刷新上一单信息
        private void BtnCheckout_Click(object sender, EventArgs e)
        {
            // Totals are recalculated before the empty check, so PosCheckout receives the current
            // totals.
            CalcSummary();
            if (_cartLines.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("checkout.empty", "购物车为空！"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBarcodeInput.Focus();
                return;
            }

            string cashier = string.IsNullOrEmpty(_fullName) ? Lang.TMulti("main_020", "管理员") : _fullName;
            PosCheckout.Result r = null;
            try
            {
                r = PosCheckout.DoCheckout(this, _connStr, _cartLines, cashier, _userId, _orderDiscountRate, _orderDiscountAmount, _currentClientId, _currentHoldId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("checkout.fail", "结账失败：\n") + ex.Message, Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // r stays null when DoCheckout throws, so after a failure the cart and its source hold
            // stay loaded for another try.
            if (r != null)
            {
                ClearOrder();
                RefreshLastOrderSummaryLabel();
            }
            txtBarcodeInput.Focus();
        }
    }
}
