/*
 * Shows a fixed-size modal dialog that collects one purchase entry for a single product: supplier,
 * quantity, unit price, payment method, payment status, document type and a remark. The
 * constructor builds every control in code, fills the four drop-down lists and wires the OK and
 * Cancel buttons. Pressing OK checks the supplier and quantity, copies the control values into the
 * public properties and closes with DialogResult.OK. The properties are written only on that path,
 * so callers should read them only after ShowDialog returns OK. After Cancel they keep their
 * defaults of 0 or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 单品进货对话框：供货商 + 进货数量 + 进货单价 + 付款方式 + 付款状态 + 单据类型 + 备注
    /// </summary>
    internal class FormQuickStockIn : Form
    {
        /// <summary>
        /// Kept as fields rather than locals because the OK handler, which runs after the
        /// constructor has returned, reads their values.
        /// </summary>
        private ComboBox cboSupplier;
        private ComboBox cboPaymentMethod;
        private ComboBox cboPaymentStatus;
        private ComboBox cboDocumentType;
        private NumericUpDown nudQty;
        private NumericUpDown nudPrice;
        private TextBox txtRemark;

        /// <summary>选中的供货商ID</summary>
        public int SupplierId { get; private set; }
        /// <summary>进货数量</summary>
        public decimal Quantity { get; private set; }
        /// <summary>进货单价</summary>
        public decimal PricePurchase { get; private set; }
        /// <summary>备注</summary>
        public string Remark { get; private set; }
        /// <summary>付款方式</summary>
        public string PaymentMethod { get; private set; }
        /// <summary>付款状态：Pagado / Pendiente</summary>
        public string PaymentStatus { get; private set; }
        /// <summary>单据类型：Albaran / Factura</summary>
        public string DocumentType { get; private set; }

        /// <summary>
        /// productName only feeds the title label, where null shows as empty text. defaultPrice
        /// seeds the price box, with negatives raised to 0. suppliers becomes the supplier list's
        /// data source.
        /// </summary>
        public FormQuickStockIn(string productName, decimal defaultPrice,
            List<FormArticulo.QuickSupplierItem> suppliers)
        {
            Text = Lang.TMulti("articulo.quick_stockin", "单品进货");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Controls are placed by absolute pixels with an 18-pixel margin on each side. For
            // example, the last combo ends at 402 + 100 = 502, which is 520 - 18.
            ClientSize = new Size(520, 270);
            Font = new Font("Microsoft YaHei", 9f);

            Label lblTitle = new Label
            {
                Left = 18,
                Top = 16,
                Width = 484,
                AutoSize = false,
                Text = string.Format(Lang.TMulti("articulo.quick_stockin.product", "产品：{0}"), productName ?? "")
            };

            // All four combos use DropDownList, so only listed entries can be picked and no free
            // text is typed. The index-based mapping in the OK handler relies on this.
            cboSupplier = new ComboBox
            {
                Left = 18,
                Top = 48,
                Width = 160,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboPaymentMethod = new ComboBox
            {
                Left = 186,
                Top = 48,
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboPaymentStatus = new ComboBox
            {
                Left = 294,
                Top = 48,
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboDocumentType = new ComboBox
            {
                Left = 402,
                Top = 48,
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // With a null or empty list no data source is set and SelectedValue stays null. The OK
            // handler then refuses to close, so the dialog can only be cancelled.
            if (suppliers != null && suppliers.Count > 0)
            {
                cboSupplier.DataSource = suppliers;
                cboSupplier.DisplayMember = "SupplierName";
                // ValueMember makes SelectedValue return the selected item's SupplierID, which the
                // OK handler converts to int.
                cboSupplier.ValueMember = "SupplierID";
                if (cboSupplier.Items.Count > 0)
                    cboSupplier.SelectedIndex = 0;
            }

            // The text of the chosen entry is copied into PaymentMethod as is, so these strings
            // are the values callers receive.
            cboPaymentMethod.Items.Add("Efectivo");
            cboPaymentMethod.Items.Add("Tarjeta");
            cboPaymentMethod.Items.Add("Transferencia");
            cboPaymentMethod.Items.Add("Pago aplazado");
            cboPaymentMethod.Items.Add("Cheque");
            cboPaymentMethod.Items.Add("Otros");
            if (cboPaymentMethod.Items.Count > 0) cboPaymentMethod.SelectedIndex = 0;

            // The OK handler maps index 0 to "Pagado" and any other index to "Pendiente", so the
            // shown "Sin pagar" is returned as "Pendiente". Reordering these items changes the
            // returned status.
            cboPaymentStatus.Items.Add("Pagado");
            cboPaymentStatus.Items.Add("Sin pagar");
            if (cboPaymentStatus.Items.Count > 0) cboPaymentStatus.SelectedIndex = 0;

            // Also mapped by index in the OK handler: 0 gives "Albaran" and any other index gives
            // "Factura".
            cboDocumentType.Items.Add("Albaran");
            cboDocumentType.Items.Add("Factura");
            if (cboDocumentType.Items.Count > 0) cboDocumentType.SelectedIndex = 0;

            Label lblQty = new Label
            {
                Left = 18,
                Top = 92,
                Width = 90,
                Text = Lang.TMulti("articulo.quick_stockin.qty", "进货数量")
            };
            Label lblPrice = new Label
            {
                Left = 18,
                Top = 128,
                Width = 90,
                Text = Lang.TMulti("articulo.quick_stockin.price", "进货单价")
            };
            Label lblRemark = new Label
            {
                Left = 18,
                Top = 164,
                Width = 90,
                Text = Lang.TMulti("common.remark", "备注")
            };

            // With two decimal places and a minimum of 0.01, the smallest quantity accepted is
            // 0.01. The box starts at 1.
            nudQty = new NumericUpDown
            {
                Left = 110,
                Top = 88,
                Width = 120,
                DecimalPlaces = 2,
                Minimum = 0.01m,
                Maximum = 999999m,
                Value = 1m,
                ThousandsSeparator = true
            };

            // A price of zero is allowed. For example, a defaultPrice of -5 starts at 0, and 12.5
            // shows as 12.50.
            nudPrice = new NumericUpDown
            {
                Left = 110,
                Top = 124,
                Width = 120,
                DecimalPlaces = 2,
                Minimum = 0m,
                Maximum = 999999m,
                Value = defaultPrice < 0 ? 0m : defaultPrice,
                ThousandsSeparator = true
            };

            // Prefilled with the default remark text. The OK handler trims it, so a remark of only
            // spaces becomes an empty string.
            txtRemark = new TextBox
            {
                Left = 110,
                Top = 160,
                Width = 392,
                Height = 24,
                Text = Lang.TMulti("articulo.quick_stockin.remark_default", "单品进货")
            };

            Button btnOk = new Button
            {
                Text = Lang.TMulti("common.ok", "确定"),
                Left = 322,
                Top = 224,
                Width = 84,
                Height = 30
            };
            Button btnCancel = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Left = 418,
                Top = 224,
                Width = 84,
                Height = 30
            };

            btnOk.Click += (s, e) =>
            {
                // Checks run in order, supplier first and then quantity. Each failure shows a
                // warning and returns, which leaves the dialog open and the properties unchanged.
                if (cboSupplier.SelectedValue == null)
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo.quick_stockin.supplier_required", "请选择供应商。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
                if (nudQty.Value <= 0m)
                {
                    MessageBox.Show(
                        Lang.TMulti("articulo.quick_stockin.qty_required", "请输入大于 0 的进货数量。"),
                        Lang.TMulti("articulo_044", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // These assignments run only after both checks pass. The supplier id comes from
                // the SupplierID bound through ValueMember.
                SupplierId = Convert.ToInt32(cboSupplier.SelectedValue);
                Quantity = nudQty.Value;
                PricePurchase = nudPrice.Value;
                Remark = (txtRemark.Text ?? "").Trim();
                PaymentMethod = Convert.ToString(cboPaymentMethod.SelectedItem) ?? "Efectivo";
                PaymentStatus = cboPaymentStatus.SelectedIndex == 0 ? "Pagado" : "Pendiente";
                DocumentType = cboDocumentType.SelectedIndex == 0 ? "Albaran" : "Factura";
                // Setting DialogResult on a modal form ends ShowDialog with that result. This is
                // what tells the caller the properties are filled.
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.AddRange(new Control[]
            {
                lblTitle, cboSupplier, cboPaymentMethod, cboPaymentStatus, cboDocumentType,
                lblQty, lblPrice, lblRemark,
                nudQty, nudPrice, txtRemark,
                btnOk, btnCancel
            });

            // Enter runs the OK handler, including its checks, and Escape runs the Cancel handler.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
