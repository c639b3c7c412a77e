/*
 * Collects optional bulk-edit values for products. Every combo starts on a "no change" entry and
 * both text boxes start empty, which leaves the matching nullable property null. Item pairs a
 * stored value with its display text, and DBNull.Value in Value marks the no-change choice.
 * NewCombo prepends that entry unless the list already starts with one. BtnOk_Click validates the
 * two numeric boxes, fills the properties only when both pass, and closes with DialogResult.OK;
 * the caller reads the properties after that.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 批量设置：每一项留空（“不修改”）即不改；确定后由 FormArticulo 一次性写入勾选的商品
    /// </summary>
    public class FormArticuloBatchSet : Form
    {
        private ComboBox cboHomeShow, cboCategory, cboTax, cboSupplier, cboPriceOp;
        private ComboBox cboIsWeight, cboNoDiscount, cboRequireRemark, cboWebShop;
        private TextBox txtDiscount, txtPriceValue;
        private Button btnOk, btnCancel;

        public bool? HomeShow { get; private set; }
        public int? CategoryId { get; private set; }
        public decimal? Tax { get; private set; }
        public int? SupplierId { get; private set; }
        public decimal? Discount { get; private set; }
        public string PriceOp { get; private set; }
        public decimal? PriceValue { get; private set; }
        /// <summary>尾数处理（0=不调）；本窗口不提供选择</summary>
        public int PriceTailMode { get; private set; }
        public bool? IsWeightProduct { get; private set; }
        public bool? NoDiscount { get; private set; }
        public bool? RequireRemark { get; private set; }
        public bool? ShowInWebShop { get; private set; }

        /// <summary>
        /// ToString returns Text, which is what the ComboBox displays. Value holds the id, tax
        /// rate, operation code or bool, or DBNull.Value for no change.
        /// </summary>
        private sealed class Item
        {
            public object Value;
            public string Text;
            public override string ToString() { return Text; }
        }

        public FormArticuloBatchSet(DataTable categories, DataTable suppliers, DataTable taxRates)
        {
            this.Text = Lang.TMulti("articulo_batch.title", "批量设置");
            this.Size = new Size(560, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);

            // Eleven of the twelve 33-pixel rows are used. Each label-and-control pair takes one
            // row, because added controls fill the two columns left to right in the order they are
            // added.
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Top, Height = 440, ColumnCount = 2, RowCount = 12, Padding = new Padding(16) };
            for (int i = 0; i < 12; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            cboCategory = NewCombo(t, Lang.TMulti("articulo_039", "分类"), Rows(categories, "ClaseID", "ClaseName"));
            cboSupplier = NewCombo(t, Lang.TMulti("articulo_040", "供应商"), Rows(suppliers, "SupplierID", "SupplierName"));
            // 税率表第 0 行（TaxValue 为空）即“不修改”
            Item[] taxes = new Item[taxRates.Rows.Count];
            // No no-change entry is built here. NewCombo adds none when row 0's TaxValue is
            // DBNull, and prepends one when it is not or when the table is empty.
            for (int i = 0; i < taxes.Length; i++)
                taxes[i] = new Item { Value = taxRates.Rows[i]["TaxValue"], Text = Convert.ToString(taxRates.Rows[i]["DisplayText"]) };
            cboTax = NewCombo(t, Lang.TMulti("articulo_038", "税%"), taxes);

            txtDiscount = NewText(t, Lang.TMulti("articulo_edit.discount", "折扣%"));
            // The first real item is SET, not DBNull, so NewCombo prepends no-change and the
            // operation defaults to leaving prices alone.
            cboPriceOp = NewCombo(t, Lang.TMulti("articulo_batch.price_op", "售价调整"),
                new Item { Value = "SET", Text = Lang.TMulti("articulo_batch.op_set", "设为") },
                new Item { Value = "ADD", Text = Lang.TMulti("articulo_batch.op_add", "加") },
                new Item { Value = "SUB", Text = Lang.TMulti("articulo_batch.op_sub", "减") },
                new Item { Value = "PCT", Text = Lang.TMulti("articulo_batch.op_pct", "按百分比 (%)") },
                new Item { Value = "FLAT", Text = Lang.TMulti("articulo_batch.op_flat", "整数部分设为") },
                new Item { Value = "PERC", Text = Lang.TMulti("articulo_batch.op_perc", "整数部分设为（加附加费）") },
                new Item { Value = "END", Text = Lang.TMulti("articulo_batch.op_end", "末位加数字 (0-9)") });
            txtPriceValue = NewText(t, Lang.TMulti("articulo_batch.price_value", "数值"));

            cboHomeShow = NewYesNo(t, Lang.TMulti("articulo_030", "首页显示"));
            cboNoDiscount = NewYesNo(t, Lang.TMulti("articulo_031", "禁止打折"));
            cboIsWeight = NewYesNo(t, Lang.TMulti("articulo_085", "称重"));
            cboRequireRemark = NewYesNo(t, Lang.TMulti("articulo_require_remark", "需备注"));
            cboWebShop = NewYesNo(t, Lang.TMulti("articulo_edit.webshop", "网店显示"));
            this.Controls.Add(t);

            btnOk = new Button { Text = Lang.TMulti("articulo_077", "确定"), Size = new Size(110, 36), Location = new Point(300, 460) };
            btnOk.Click += BtnOk_Click;
            btnCancel = new Button { Text = Lang.TMulti("articulo_078", "取消"), Size = new Size(110, 36), Location = new Point(420, 460), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
            this.CancelButton = btnCancel;
        }

        private static string NoChangeText()
        {
            return Lang.TMulti("articulo_batch.no_change", "(不修改)");
        }

        /// <summary>
        /// Builds the items with the no-change entry already at index 0, so NewCombo does not add a
        /// second one; an empty table yields only that entry.
        /// </summary>
        private static Item[] Rows(DataTable dt, string idCol, string nameCol)
        {
            Item[] items = new Item[dt.Rows.Count + 1];
            items[0] = new Item { Value = DBNull.Value, Text = NoChangeText() };
            for (int i = 0; i < dt.Rows.Count; i++)
                items[i + 1] = new Item { Value = dt.Rows[i][idCol], Text = Convert.ToString(dt.Rows[i][nameCol]) };
            return items;
        }

        private static ComboBox NewCombo(TableLayoutPanel t, string label, params Item[] items)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            ComboBox c = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Reference comparison works here because DBNull.Value is a single shared instance.
            if (items.Length == 0 || items[0].Value != DBNull.Value)
                c.Items.Add(new Item { Value = DBNull.Value, Text = NoChangeText() });
            c.Items.AddRange(items);
            // By this point index 0 is always the no-change entry, so every combo opens on "no
            // change".
            c.SelectedIndex = 0;
            t.Controls.Add(c);
            return c;
        }

        private static ComboBox NewYesNo(TableLayoutPanel t, string label)
        {
            // Gives three states, no change, true and false, which YesNo maps to null, true and
            // false.
            return NewCombo(t, label,
                new Item { Value = true, Text = Lang.TMulti("tax.col_default_yes", "是") },
                new Item { Value = false, Text = Lang.TMulti("articulo_batch.no", "否") });
        }

        private static TextBox NewText(TableLayoutPanel t, string label)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            TextBox x = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            t.Controls.Add(x);
            return x;
        }

        private static object Value(ComboBox c)
        {
            // SelectedItem is null only when nothing is selected, and that reads as no change.
            Item it = c.SelectedItem as Item;
            return it == null ? DBNull.Value : it.Value;
        }

        private static bool? YesNo(ComboBox c)
        {
            object v = Value(c);
            // Unboxing to bool holds because only NewYesNo combos are passed in, and their values
            // are true, false or DBNull.
            return v == DBNull.Value ? (bool?)null : (bool)v;
        }

        /// <summary>
        /// Blank text returns true with null, so blank means no change. A comma becomes a point, so
        /// "7,5" parses as 7.5 under the invariant culture. Unparsable text or a negative number
        /// returns false.
        /// </summary>
        private static bool TryNumber(TextBox t, out decimal? value)
        {
            value = null;
            string s = t.Text.Trim().Replace(',', '.');
            if (s.Length == 0) return true;
            decimal d;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) || d < 0) return false;
            value = d;
            return true;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            decimal? discount, priceValue;
            // A blank discount gives null, and null > 100 is false, so blank passes. "150" fails
            // this check, and "-5" fails inside TryNumber.
            if (!TryNumber(txtDiscount, out discount) || discount > 100)
            {
                MessageBox.Show(Lang.TMulti("articulo_batch.discount_invalid", "折扣必须是 0 到 100 之间的数字。"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtDiscount.Focus();
                return;
            }

            object op = Value(cboPriceOp);
            // Bad text in the value box is rejected even when no operation is chosen. With an
            // operation chosen, a blank value is rejected too; for example ADD with an empty box
            // fails here.
            if (!TryNumber(txtPriceValue, out priceValue) || (op != DBNull.Value && !priceValue.HasValue))
            {
                MessageBox.Show(Lang.TMulti("articulo_batch.price_value_required", "请填写售价调整的数值。"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPriceValue.Focus();
                return;
            }

            // Properties are assigned only after both checks pass, so a rejected click leaves them
            // as they were.
            object cat = Value(cboCategory), sup = Value(cboSupplier), tax = Value(cboTax);
            // Convert.ToInt32 and Convert.ToDecimal normalise whatever numeric type the DataTable
            // columns hold.
            CategoryId = cat == DBNull.Value ? (int?)null : Convert.ToInt32(cat);
            SupplierId = sup == DBNull.Value ? (int?)null : Convert.ToInt32(sup);
            Tax = tax == DBNull.Value ? (decimal?)null : Convert.ToDecimal(tax);
            Discount = discount;
            PriceOp = op == DBNull.Value ? null : (string)op;
            // A typed value is dropped when the operation is no change, so PriceValue is non-null
            // only together with PriceOp.
            PriceValue = op == DBNull.Value ? null : priceValue;
            HomeShow = YesNo(cboHomeShow);
            NoDiscount = YesNo(cboNoDiscount);
            IsWeightProduct = YesNo(cboIsWeight);
            RequireRemark = YesNo(cboRequireRemark);
            ShowInWebShop = YesNo(cboWebShop);

            // The OK result tells the caller to apply the values. Cancel returns through the
            // button's own DialogResult, which CancelButton also maps to Esc.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
