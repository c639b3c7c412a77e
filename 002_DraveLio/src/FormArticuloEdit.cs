/*
 * Adds or edits one row of the articulo table. The constructor builds the controls and fills the
 * category, supplier and tax lists before loading the product, because LoadData selects combo
 * entries by value. Category and supplier lists get a blank first row whose Id is DBNull, which is
 * saved as SQL NULL; the tax list has no blank row. Saving validates the name and prices and
 * rejects a barcode already used by another product. It then runs an UPDATE for an existing id or
 * an INSERT otherwise, and closes with DialogResult.OK only after the write succeeds.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 商品资料：新增 / 编辑（表 articulo）。新增时可带入扫到的条码
    /// </summary>
    public class FormArticuloEdit : Form
    {
        private readonly string _connStr;
        /// <summary>
        /// Null means a new product; a value selects the row with that ProductID for editing.
        /// </summary>
        private readonly int? _productId;

        private TextBox txtBarCode, txtUserCode, txtName, txtMultiCode, txtRemark;
        private TextBox txtPricePurchase, txtUnitPrice, txtUnitPrice2, txtDiscount;
        private ComboBox cboCategory, cboSupplier, cboTax;
        private CheckBox chkHomeShow, chkNoDiscount, chkIsWeight, chkRequireRemark, chkWebShop;
        private Button btnSave, btnCancel;

        public FormArticuloEdit(string connStr, int? productId, string barcode = null)
        {
            _connStr = connStr;
            _productId = productId;

            BuildUI();
            // The window icon is read from the embedded logo bytes.
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            this.Text = _productId.HasValue ? Lang.TMulti("articulo_edit.title_edit", "编辑产品") : Lang.TMulti("articulo_edit.title_new", "新增产品");

            // Must run before LoadData, because SelectValue and the tax selection only work once
            // the combos have data sources.
            LoadLookups();
            if (_productId.HasValue)
            {
                LoadData();
            }
            else
            {
                // New products default to showing on the home page; every other flag starts
                // unchecked.
                chkHomeShow.Checked = true;
                txtBarCode.Text = (barcode ?? "").Trim();
                // 带条码进来时光标直接放到名称
                this.Shown += (s, e) => { if (txtBarCode.Text.Length > 0) txtName.Focus(); else txtBarCode.Focus(); };
            }
        }

        private void BuildUI()
        {
            this.Size = new Size(760, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            // KeyPreview lets the form see Esc before the focused control does, so Esc closes the
            // dialog from any field.
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            // Columns alternate label and field: two 100-pixel label columns, and two field
            // columns that share the remaining width equally.
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Top, Height = 380, ColumnCount = 4, Padding = new Padding(16, 16, 16, 0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            txtBarCode = NewText();
            txtUserCode = NewText();
            txtName = NewText();
            cboCategory = NewCombo();
            cboSupplier = NewCombo();
            txtPricePurchase = NewText();
            txtUnitPrice = NewText();
            txtUnitPrice2 = NewText();
            txtDiscount = NewText();
            cboTax = NewCombo();
            txtMultiCode = NewText();
            txtRemark = NewText();

            // AddPair puts the label at the given column and the control one column to its right,
            // so columns 0 and 2 give two pairs per row.
            AddPair(t, 0, 0, Lang.TMulti("articulo_033", "条码"), txtBarCode);
            AddPair(t, 2, 0, Lang.TMulti("articulo_034", "编码"), txtUserCode);
            AddPair(t, 0, 1, Lang.TMulti("articulo_035", "名称"), txtName);
            // Spanning three columns lets the name field stretch across both field columns and the
            // second label column.
            t.SetColumnSpan(txtName, 3);
            AddPair(t, 0, 2, Lang.TMulti("articulo_039", "分类"), cboCategory);
            AddPair(t, 2, 2, Lang.TMulti("articulo_040", "供应商"), cboSupplier);
            AddPair(t, 0, 3, Lang.TMulti("articulo_edit.price_purchase", "进价"), txtPricePurchase);
            AddPair(t, 2, 3, Lang.TMulti("articulo_036", "价格"), txtUnitPrice);
            AddPair(t, 0, 4, Lang.TMulti("articulo_edit.price2", "会员价"), txtUnitPrice2);
            AddPair(t, 2, 4, Lang.TMulti("articulo_edit.discount", "折扣%"), txtDiscount);
            AddPair(t, 0, 5, Lang.TMulti("articulo_038", "税%"), cboTax);
            AddPair(t, 2, 5, Lang.TMulti("articulo_edit.multicode", "多条码"), txtMultiCode);
            AddPair(t, 0, 6, Lang.TMulti("common.remark", "备注"), txtRemark);
            t.SetColumnSpan(txtRemark, 3);

            FlowLayoutPanel flags = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 40, Margin = new Padding(0, 8, 0, 0) };
            chkHomeShow = NewCheck(Lang.TMulti("articulo_030", "首页显示"));
            chkNoDiscount = NewCheck(Lang.TMulti("articulo_031", "禁止打折"));
            chkIsWeight = NewCheck(Lang.TMulti("articulo_085", "称重"));
            chkRequireRemark = NewCheck(Lang.TMulti("articulo_require_remark", "需备注"));
            chkWebShop = NewCheck(Lang.TMulti("articulo_edit.webshop", "网店显示"));
            flags.Controls.AddRange(new Control[] { chkHomeShow, chkNoDiscount, chkIsWeight, chkRequireRemark, chkWebShop });
            // Row 7 holds all five flags across the full width.
            t.Controls.Add(flags, 0, 7);
            t.SetColumnSpan(flags, 4);
            this.Controls.Add(t);

            btnSave = new Button { Text = Lang.TMulti("common.save", "保存"), Size = new Size(110, 36), Location = new Point(500, 420) };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Size = new Size(110, 36), Location = new Point(620, 420), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);
            this.CancelButton = btnCancel;
        }

        private static TextBox NewText()
        {
            return new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        }

        private static ComboBox NewCombo()
        {
            return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        }

        private static CheckBox NewCheck(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, Margin = new Padding(0, 0, 18, 0) };
        }

        private static void AddPair(TableLayoutPanel t, int col, int row, string label, Control c)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, col, row);
            t.Controls.Add(c, col + 1, row);
        }

        /// <summary>
        /// Runs fixed SQL text on the caller's already open connection; Fill leaves an open
        /// connection open, so one connection serves every lookup.
        /// </summary>
        private DataTable Query(SqlConnection conn, string sql)
        {
            DataTable dt = new DataTable();
            new SqlDataAdapter(sql, conn).Fill(dt);
            return dt;
        }

        /// <summary>
        /// 分类、供应商、税率下拉；第一项为空（不指定）。新增时默认选中 IsDefault 的税率
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    Bind(cboCategory, Query(conn, "SELECT ClaseID AS Id, ClaseName AS Name FROM Articuloclase ORDER BY ClaseName;"));
                    // Only active suppliers are listed, and a NULL IsActive counts as active. A
                    // product linked to an inactive supplier therefore shows a blank supplier, and
                    // saving without changing it writes NULL.
                    Bind(cboSupplier, Query(conn, "SELECT SupplierID AS Id, SupplierName AS Name FROM Suppliers WHERE ISNULL(IsActive,1)=1 ORDER BY SupplierName;"));

                    DataTable tax = Query(conn, "SELECT iva, tipo, IsDefault FROM iva ORDER BY iva;");
                    // A separate table with a decimal Id column holds the rates, so LoadData's
                    // decimal SelectedValue compares against decimals.
                    DataTable items = new DataTable();
                    items.Columns.Add("Id", typeof(decimal));
                    items.Columns.Add("Name", typeof(string));
                    int defIndex = -1;
                    foreach (DataRow r in tax.Rows)
                    {
                        // A NULL rate is listed as 0. The text uses up to two decimals with a
                        // point, followed by the row's tipo in brackets: 21 shows as "21% (...)"
                        // and 10.5 as "10.5% (...)".
                        decimal iva = r["iva"] == DBNull.Value ? 0m : Convert.ToDecimal(r["iva"]);
                        items.Rows.Add(iva, iva.ToString("0.##", CultureInfo.InvariantCulture) + "% (" + Convert.ToString(r["tipo"]) + ")");
                        // Only the first row flagged IsDefault is remembered; later flagged rows
                        // are ignored.
                        if (r["IsDefault"] != DBNull.Value && Convert.ToBoolean(r["IsDefault"]) && defIndex < 0)
                            defIndex = items.Rows.Count - 1;
                    }
                    cboTax.DisplayMember = "Name";
                    cboTax.ValueMember = "Id";
                    cboTax.DataSource = items;
                    // With no default row, Math.Max turns -1 into 0 and the lowest rate is chosen;
                    // an empty table leaves no selection. For an edit, LoadData replaces this
                    // choice when the product has a tax.
                    cboTax.SelectedIndex = items.Rows.Count == 0 ? -1 : Math.Max(0, defIndex);
                }
            }
            catch (Exception ex)
            {
                // A failing query leaves that list and every list after it unbound, but the form
                // still opens.
                MessageBox.Show(Lang.TMulti("articulo_047", "加载分类/供应商/税率失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void Bind(ComboBox c, DataTable dt)
        {
            // The new row's Id is DBNull by default and its Name is blank. This gives a selectable
            // "none" entry at index 0, which IdOrNull turns into NULL on save.
            DataRow empty = dt.NewRow();
            empty["Name"] = "";
            dt.Rows.InsertAt(empty, 0);
            c.DisplayMember = "Name";
            c.ValueMember = "Id";
            // DisplayMember and ValueMember are set before DataSource, so the binding uses them
            // from the start.
            c.DataSource = dt;
        }

        private static void SelectValue(ComboBox c, object value)
        {
            // NULL in the database selects the blank first row.
            if (value == null || value == DBNull.Value) { c.SelectedIndex = 0; return; }
            c.SelectedValue = value;
            // 已删除的分类/供应商：显示为空
            if (c.SelectedIndex < 0) c.SelectedIndex = 0;
        }

        private void LoadData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@"
SELECT BarCode, UserCode, MultiCode, ProductName, Remark, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2, Discount, Tax,
       HomeShow, NoDiscount, IsWeightProduct, RequireRemark, ShowInWebShop
FROM articulo WHERE ProductID=@id;", conn);
                    cmd.Parameters.AddWithValue("@id", _productId.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // An id with no matching row leaves every field blank and returns without
                        // any message.
                        if (!rd.Read()) return;
                        txtBarCode.Text = Convert.ToString(rd["BarCode"]);
                        txtUserCode.Text = Convert.ToString(rd["UserCode"]);
                        txtMultiCode.Text = Convert.ToString(rd["MultiCode"]);
                        txtName.Text = Convert.ToString(rd["ProductName"]);
                        txtRemark.Text = Convert.ToString(rd["Remark"]);
                        SelectValue(cboCategory, rd["CategoryID"]);
                        SelectValue(cboSupplier, rd["SupplierID"]);
                        // Money formats with two decimals and a point, so 3.5 shows as "3.50",
                        // which TryMoney parses back. NULL becomes blank, which is saved as 0.
                        txtPricePurchase.Text = Money(rd["PricePurchase"]);
                        txtUnitPrice.Text = Money(rd["UnitPrice"]);
                        txtUnitPrice2.Text = Money(rd["UnitPrice2"]);
                        txtDiscount.Text = Money(rd["Discount"]);
                        // A NULL tax keeps the default rate chosen in LoadLookups. A rate missing
                        // from the iva list leaves no selection, and saving then writes 0.
                        if (rd["Tax"] != DBNull.Value)
                        {
                            cboTax.SelectedValue = Convert.ToDecimal(rd["Tax"]);
                        }
                        // Flag treats NULL as unchecked.
                        chkHomeShow.Checked = Flag(rd["HomeShow"]);
                        chkNoDiscount.Checked = Flag(rd["NoDiscount"]);
                        chkIsWeight.Checked = Flag(rd["IsWeightProduct"]);
                        chkRequireRemark.Checked = Flag(rd["RequireRemark"]);
                        chkWebShop.Checked = Flag(rd["ShowInWebShop"]);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("articulo_076", "获取产品信息失败：{0}"), ex.Message), Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string Money(object v)
        {
            return v == DBNull.Value ? "" : Convert.ToDecimal(v).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static bool Flag(object v)
        {
            return v != DBNull.Value && Convert.ToBoolean(v);
        }

        /// <summary>
        /// 空 = 0；小数点或逗号都可以；负数无效
        /// </summary>
        private static bool TryMoney(TextBox t, out decimal value)
        {
            // A comma is read as a decimal point, so "2,50" parses as 2.5.
            string s = t.Text.Trim().Replace(',', '.');
            if (s.Length == 0) { value = 0m; return true; }
            // Text such as "abc" fails TryParse, and a parsed negative such as -1 also yields
            // false.
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        private static object IdOrNull(ComboBox c)
        {
            // Both the blank first row's DBNull Id and an empty selection become DBNull, which is
            // stored as SQL NULL.
            return c.SelectedValue == null || c.SelectedValue == DBNull.Value ? DBNull.Value : c.SelectedValue;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            string name = txtName.Text.Trim();
            string barcode = txtBarCode.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(Lang.TMulti("articulo_edit.name_required", "产品名称不能为空！"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }

            decimal pricePurchase, unitPrice, unitPrice2, discount;
            // Unit price must be typed, even though TryMoney would read a blank as 0; the other
            // three fields may be blank and become 0. Every failure here, including a discount
            // over 100, puts focus on the unit price box.
            if (txtUnitPrice.Text.Trim().Length == 0 || !TryMoney(txtUnitPrice, out unitPrice) || !TryMoney(txtPricePurchase, out pricePurchase)
                || !TryMoney(txtUnitPrice2, out unitPrice2) || !TryMoney(txtDiscount, out discount) || discount > 100)
            {
                MessageBox.Show(Lang.TMulti("articulo_edit.price_invalid", "请填写正确的价格（数字，不能为负）。"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtUnitPrice.Focus();
                return;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    // 条码不能与其他商品重复
                    if (barcode.Length > 0)
                    {
                        SqlCommand chk = new SqlCommand("SELECT COUNT(1) FROM articulo WHERE BarCode=@bc AND ProductID<>@id;", conn);
                        chk.Parameters.AddWithValue("@bc", barcode);
                        // New products pass 0, so the count covers every row with this barcode
                        // except one whose ProductID is 0.
                        chk.Parameters.AddWithValue("@id", _productId ?? 0);
                        if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
                        {
                            MessageBox.Show(string.Format(Lang.TMulti("articulo_edit.barcode_exists", "条码 {0} 已被其他产品使用。"), barcode), Lang.TMulti("articulo_044", "提示"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtBarCode.Focus();
                            return;
                        }
                    }

                    SqlCommand cmd;
                    if (_productId.HasValue)
                    {
                        // An edit refreshes UpdateTime and leaves CreateTime unchanged.
                        cmd = new SqlCommand(@"
UPDATE articulo SET BarCode=@BarCode, UserCode=@UserCode, MultiCode=@MultiCode, ProductName=@ProductName, Remark=@Remark,
    CategoryID=@CategoryID, SupplierID=@SupplierID, PricePurchase=@PricePurchase, UnitPrice=@UnitPrice, UnitPrice2=@UnitPrice2,
    Discount=@Discount, Tax=@Tax, HomeShow=@HomeShow, NoDiscount=@NoDiscount, IsWeightProduct=@IsWeightProduct,
    RequireRemark=@RequireRemark, ShowInWebShop=@ShowInWebShop, UpdateTime=GETDATE()
WHERE ProductID=@id;", conn);
                        cmd.Parameters.AddWithValue("@id", _productId.Value);
                    }
                    else
                    {
                        // New rows start with Discontinued = 0 and both timestamps set to the
                        // server's current time.
                        cmd = new SqlCommand(@"
INSERT INTO articulo (BarCode, UserCode, MultiCode, ProductName, Remark, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2,
    Discount, Tax, HomeShow, NoDiscount, IsWeightProduct, RequireRemark, ShowInWebShop, Discontinued, CreateTime, UpdateTime)
VALUES (@BarCode, @UserCode, @MultiCode, @ProductName, @Remark, @CategoryID, @SupplierID, @PricePurchase, @UnitPrice, @UnitPrice2,
    @Discount, @Tax, @HomeShow, @NoDiscount, @IsWeightProduct, @RequireRemark, @ShowInWebShop, 0, GETDATE(), GETDATE());", conn);
                    }
                    // Both statements use the same parameters; @id is added only for the UPDATE.
                    cmd.Parameters.AddWithValue("@BarCode", barcode);
                    cmd.Parameters.AddWithValue("@UserCode", txtUserCode.Text.Trim());
                    cmd.Parameters.AddWithValue("@MultiCode", txtMultiCode.Text.Trim());
                    cmd.Parameters.AddWithValue("@ProductName", name);
                    cmd.Parameters.AddWithValue("@Remark", txtRemark.Text.Trim());
                    cmd.Parameters.AddWithValue("@CategoryID", IdOrNull(cboCategory));
                    cmd.Parameters.AddWithValue("@SupplierID", IdOrNull(cboSupplier));
                    cmd.Parameters.AddWithValue("@PricePurchase", pricePurchase);
                    cmd.Parameters.AddWithValue("@UnitPrice", unitPrice);
                    cmd.Parameters.AddWithValue("@UnitPrice2", unitPrice2);
                    cmd.Parameters.AddWithValue("@Discount", discount);
                    // SelectedValue is null when the tax list is empty or no rate matched, and 0
                    // is written in that case.
                    cmd.Parameters.AddWithValue("@Tax", cboTax.SelectedValue == null ? (object)0m : cboTax.SelectedValue);
                    cmd.Parameters.AddWithValue("@HomeShow", chkHomeShow.Checked);
                    cmd.Parameters.AddWithValue("@NoDiscount", chkNoDiscount.Checked);
                    cmd.Parameters.AddWithValue("@IsWeightProduct", chkIsWeight.Checked);
                    cmd.Parameters.AddWithValue("@RequireRemark", chkRequireRemark.Checked);
                    cmd.Parameters.AddWithValue("@ShowInWebShop", chkWebShop.Checked);
                    cmd.ExecuteNonQuery();
                }

                // Reached only after ExecuteNonQuery succeeds; any exception above shows a message
                // and keeps the dialog open with the user's input.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("articulo_edit.save_fail", "保存失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
