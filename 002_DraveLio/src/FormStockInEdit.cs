/*
 * Dialog for creating or editing a stock-in document: header fields plus product lines held in an
 * in-memory DataTable, added by scanning a barcode or user code. The constructor builds the UI,
 * fills the supplier list and, in edit mode, loads the stored header and lines. The totals label
 * is recomputed after each change. Saving validates the lines and then, in one transaction, writes
 * the header. In edit mode it also takes the old lines' quantities back out of stock and deletes
 * them. For each current line it inserts the detail, overwrites the product's purchase price and
 * adds the quantity to stock. A successful save closes the dialog with DialogResult.OK.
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
    /// 入库单：新增 / 编辑（StockInHeader + StockInDetail），保存时按明细增减库存（inventario）
    /// </summary>
    public class FormStockInEdit : Form
    {
        private readonly string _connStr;
        /// <summary>
        /// Null means a new document; a value is the StockInID being edited and switches both
        /// loading and saving into edit mode.
        /// </summary>
        private readonly int? _id;

        private ComboBox cboSupplier, cboDocumentType, cboPaymentMethod, cboPaymentStatus;
        private CheckBox chkExpectedPay;
        private DateTimePicker dtExpectedPay;
        private TextBox txtRemark, txtBarcode;
        private Button btnAddLine, btnDeleteLine, btnSave, btnCancel;
        private DataGridView dgv;
        private Label lblTotal;
        /// <summary>
        /// Backs the grid. Lines live only here until BtnSave_Click writes them.
        /// </summary>
        private DataTable _lines;

        /// <summary>
        /// Combo item carrying the supplier id. The combo displays ToString, so a null name shows
        /// as empty.
        /// </summary>
        private sealed class SupplierItem
        {
            public int SupplierID;
            public string SupplierName;
            public override string ToString() { return SupplierName ?? ""; }
        }

        public FormStockInEdit(string connStr, int? id)
        {
            _connStr = connStr;
            _id = id;

            _lines = new DataTable();
            _lines.Columns.Add("ProductID", typeof(int));
            _lines.Columns.Add("BarCode", typeof(string));
            _lines.Columns.Add("ProductName", typeof(string));
            _lines.Columns.Add("Quantity", typeof(decimal));
            _lines.Columns.Add("PricePurchase", typeof(decimal));
            // Subtotal is an expression column: it recalculates whenever Quantity or PricePurchase
            // changes and cannot be set directly. A null operand yields null, which UpdateTotal
            // counts as 0.
            _lines.Columns.Add("Subtotal", typeof(decimal), "Quantity * PricePurchase");

            // The controls must exist before suppliers are filled, and suppliers must be filled
            // before LoadData, which selects the saved supplier among them.
            BuildUI();
            this.Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            this.Text = _id.HasValue
                ? Lang.TMulti("stockin.edit_title", "编辑入库单") + " #" + _id.Value
                : Lang.TMulti("stockin.new_title", "新增入库单");

            LoadSuppliers();
            if (_id.HasValue)
                LoadData();
            // Also runs for a new, empty document, so the label starts at zero totals.
            UpdateTotal();
        }

        private void BuildUI()
        {
            this.Size = new Size(900, 640);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 9.5F);
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            // Four 35-pixel rows in a 160-pixel panel. The columns are label, field, label, field,
            // and the two field columns share the spare width equally.
            TableLayoutPanel head = new TableLayoutPanel { Dock = DockStyle.Top, Height = 160, ColumnCount = 4, RowCount = 4, Padding = new Padding(10) };
            for (int i = 0; i < 4; i++) head.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            cboSupplier = NewCombo();
            // The combo texts are saved exactly as shown, and SelectText matches loaded values
            // against them.
            cboDocumentType = NewCombo("Albaran", "Factura");
            cboPaymentMethod = NewCombo("Efectivo", "Tarjeta", "Transferencia", "Pago aplazado", "Cheque", "Otros");
            cboPaymentStatus = NewCombo("Pagado", "Sin pagar");
            chkExpectedPay = new CheckBox { Text = Lang.TMulti("stockin.col_expected_pay_date", "预计支付日期"), AutoSize = true, Anchor = AnchorStyles.Left };
            dtExpectedPay = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 160, Enabled = false };
            // The date can only be picked, and is only saved, while the box is checked; unchecked
            // saves NULL.
            chkExpectedPay.CheckedChanged += (s, e) => { dtExpectedPay.Enabled = chkExpectedPay.Checked; };
            txtRemark = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };

            head.Controls.Add(NewLabel(Lang.TMulti("stockin.col_supplier", "供应商")), 0, 0);
            head.Controls.Add(cboSupplier, 1, 0);
            head.Controls.Add(NewLabel(Lang.TMulti("stockin.col_document_type", "单据类型")), 2, 0);
            head.Controls.Add(cboDocumentType, 3, 0);
            head.Controls.Add(NewLabel(Lang.TMulti("stockin.col_payment_method", "支付方式")), 0, 1);
            head.Controls.Add(cboPaymentMethod, 1, 1);
            head.Controls.Add(NewLabel(Lang.TMulti("stockin.col_payment_status", "支付状态")), 2, 1);
            head.Controls.Add(cboPaymentStatus, 3, 1);
            // Row 2 holds the remark on the left and the expected-pay date on the right.
            head.Controls.Add(chkExpectedPay, 2, 2);
            head.Controls.Add(dtExpectedPay, 3, 2);
            head.Controls.Add(NewLabel(Lang.TMulti("stockin.col_remark", "备注")), 0, 2);
            head.Controls.Add(txtRemark, 1, 2);

            txtBarcode = new TextBox { Width = 200, BorderStyle = BorderStyle.FixedSingle };
            // Enter adds the line; SuppressKeyPress keeps the key from also reaching the box as a
            // key press.
            txtBarcode.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    AddLineByCode(txtBarcode.Text);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            btnAddLine = new Button { Text = Lang.TMulti("stockin.btn_add_line", "添加商品 (Enter)"), AutoSize = true };
            btnAddLine.Click += (s, e) => AddLineByCode(txtBarcode.Text);
            btnDeleteLine = new Button { Text = Lang.TMulti("stockin.btn_delete_line", "删除行"), AutoSize = true };
            // The row is deleted and accepted at once, so it leaves _lines instead of staying as a
            // deleted row, whose fields would throw when later loops read them.
            btnDeleteLine.Click += (s, e) =>
            {
                if (dgv.CurrentRow != null && dgv.CurrentRow.DataBoundItem is DataRowView v)
                {
                    v.Row.Delete();
                    _lines.AcceptChanges();
                    UpdateTotal();
                }
            };
            head.Controls.Add(NewLabel(Lang.TMulti("stockin.barcode_label", "条码/编号")), 0, 3);
            FlowLayoutPanel scan = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            scan.Controls.AddRange(new Control[] { txtBarcode, btnAddLine, btnDeleteLine });
            head.Controls.Add(scan, 1, 3);
            // The scan row spans the three columns right of its label.
            head.SetColumnSpan(scan, 3);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                DataSource = _lines
            };
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            // After any cell edit, the totals label is refreshed from _lines.
            dgv.CellEndEdit += (s, e) => UpdateTotal();
            // Grid columns are generated from _lines on binding; ConfigureGridColumns then sets
            // headers and editability.
            dgv.DataBindingComplete += (s, e) => ConfigureGridColumns();

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 56 };
            lblTotal = new Label { AutoSize = true, Location = new Point(14, 18), Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold) };
            btnSave = new Button { Text = Lang.TMulti("common.save", "保存"), Size = new Size(110, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Text = Lang.TMulti("common.cancel", "取消"), Size = new Size(110, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            bottom.Controls.AddRange(new Control[] { lblTotal, btnSave, btnCancel });
            // Each button is 110 wide with a 10-pixel gap, so they sit 124 and 244 pixels from the
            // right. A 900-pixel panel puts Cancel at 776 and Save at 656.
            bottom.Resize += (s, e) =>
            {
                btnCancel.Location = new Point(bottom.Width - 124, 10);
                btnSave.Location = new Point(bottom.Width - 244, 10);
            };
            // btnCancel carries DialogResult.Cancel, so clicking it closes the dialog with that
            // result.
            this.CancelButton = btnCancel;

            // The Fill grid is added first, so it docks last and takes the space left between the
            // top and bottom panels.
            this.Controls.Add(dgv);
            this.Controls.Add(bottom);
            this.Controls.Add(head);
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
        }

        /// <summary>
        /// Selects the first item when any are given, so these combos always hold a value. The
        /// supplier combo is created empty and has no selection until the user picks one.
        /// </summary>
        private static ComboBox NewCombo(params string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            c.Items.AddRange(items);
            if (items.Length > 0) c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Runs on each binding completion and returns early if no columns exist yet. Only Quantity
        /// and PricePurchase stay editable.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (dgv.Columns.Count == 0) return;
            dgv.Columns["ProductID"].Visible = false;
            dgv.Columns["BarCode"].HeaderText = Lang.TMulti("articulo_033", "条码");
            dgv.Columns["BarCode"].ReadOnly = true;
            dgv.Columns["ProductName"].HeaderText = Lang.TMulti("articulo_035", "名称");
            dgv.Columns["ProductName"].ReadOnly = true;
            dgv.Columns["ProductName"].FillWeight = 200;
            dgv.Columns["Quantity"].HeaderText = Lang.TMulti("stockin.col_qty", "数量");
            dgv.Columns["PricePurchase"].HeaderText = Lang.TMulti("stockin.col_price", "进价");
            dgv.Columns["Subtotal"].HeaderText = Lang.TMulti("stockin.col_subtotal", "小计");
            dgv.Columns["Subtotal"].ReadOnly = true;
            dgv.Columns["Subtotal"].DefaultCellStyle.Format = "0.00";
        }

        private void LoadSuppliers()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // 启用的供应商，编辑时再加上本单的供应商（即使已停用）
                    SqlCommand cmd = new SqlCommand(@"
SELECT SupplierID, SupplierName FROM Suppliers
WHERE ISNULL(IsActive,1)=1 OR SupplierID=(SELECT SupplierID FROM StockInHeader WHERE StockInID=@cur)
ORDER BY SupplierName, SupplierID;", conn);
                    cmd.Parameters.AddWithValue("@cur", _id.HasValue ? (object)_id.Value : DBNull.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                            cboSupplier.Items.Add(new SupplierItem { SupplierID = Convert.ToInt32(rd["SupplierID"]), SupplierName = Convert.ToString(rd["SupplierName"]) });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("stockin.load_fail", "读取入库单失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Edit mode only. It fills the header controls, then appends the stored lines to _lines in
        /// DetailID order.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("SELECT SupplierID, DocumentType, PaymentMethod, PaymentStatus, ExpectedPayTime, Remark FROM StockInHeader WHERE StockInID=@id;", conn);
                    cmd.Parameters.AddWithValue("@id", _id.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // A NULL supplier becomes 0, which selects nothing unless a supplier
                            // has id 0.
                            int sid = rd["SupplierID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["SupplierID"]);
                            foreach (SupplierItem it in cboSupplier.Items)
                                if (it.SupplierID == sid) cboSupplier.SelectedItem = it;
                            SelectText(cboDocumentType, rd["DocumentType"]);
                            SelectText(cboPaymentMethod, rd["PaymentMethod"]);
                            SelectText(cboPaymentStatus, rd["PaymentStatus"]);
                            // A NULL ExpectedPayTime leaves the box unchecked and the picker
                            // disabled.
                            chkExpectedPay.Checked = rd["ExpectedPayTime"] != DBNull.Value;
                            if (chkExpectedPay.Checked) dtExpectedPay.Value = Convert.ToDateTime(rd["ExpectedPayTime"]);
                            txtRemark.Text = Convert.ToString(rd["Remark"]);
                        }
                    }

                    // The line's own barcode takes priority over the product's current one. The
                    // LEFT JOIN keeps lines whose product row is gone, and these load with an
                    // empty name.
                    SqlCommand det = new SqlCommand(@"
SELECT d.ProductID, ISNULL(d.BarCode, a.BarCode) AS BarCode, a.ProductName, d.Quantity, d.PricePurchase
FROM StockInDetail d LEFT JOIN articulo a ON a.ProductID = d.ProductID
WHERE d.StockInID=@id
ORDER BY d.DetailID;", conn);
                    det.Parameters.AddWithValue("@id", _id.Value);
                    using (SqlDataReader rd = det.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // A missing quantity or price loads as 0, and a zero quantity is
                            // rejected at save until it is edited.
                            _lines.Rows.Add(rd["ProductID"], Convert.ToString(rd["BarCode"]), Convert.ToString(rd["ProductName"]),
                                rd["Quantity"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Quantity"]),
                                rd["PricePurchase"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PricePurchase"]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("stockin.load_fail", "读取入库单失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Selects the item equal to the stored text, ignoring case, so "otros" selects "Otros". A
        /// non-empty stored value missing from the list is appended and selected, so saving keeps
        /// it. An empty or NULL value leaves the current selection, the first item.
        /// </summary>
        private static void SelectText(ComboBox c, object value)
        {
            string v = value == DBNull.Value ? "" : Convert.ToString(value);
            int i = c.FindStringExact(v);
            if (i < 0 && v.Length > 0) i = c.Items.Add(v);
            if (i >= 0) c.SelectedIndex = i;
        }

        /// <summary>
        /// 按条码或自编码找商品并加一行（数量 1、进价取商品当前进价）；同一商品再扫一次数量 +1
        /// </summary>
        private void AddLineByCode(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Both the barcode and the user code are tried; if several products match, the
                    // lowest ProductID wins.
                    SqlCommand cmd = new SqlCommand("SELECT TOP 1 ProductID, BarCode, ProductName, PricePurchase FROM articulo WHERE BarCode=@c OR UserCode=@c ORDER BY ProductID;", conn);
                    cmd.Parameters.AddWithValue("@c", code);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // When nothing is found, the text is kept and selected so it can be
                        // retyped.
                        if (!rd.Read())
                        {
                            MessageBox.Show(string.Format(Lang.TMulti("stockin.product_not_found", "找不到商品：{0}"), code), Lang.TMulti("common.tip", "提示"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtBarcode.SelectAll();
                            return;
                        }

                        int pid = Convert.ToInt32(rd["ProductID"]);
                        // A product already in the list only gets its quantity raised by 1, and
                        // pid is set to 0 so that no new row is added. Scanning one code three
                        // times gives one line with quantity 3.
                        foreach (DataRow r in _lines.Rows)
                        {
                            if (Convert.ToInt32(r["ProductID"]) == pid)
                            {
                                r["Quantity"] = Convert.ToDecimal(r["Quantity"]) + 1m;
                                pid = 0;
                                break;
                            }
                        }
                        if (pid != 0)
                        {
                            _lines.Rows.Add(pid, Convert.ToString(rd["BarCode"]), Convert.ToString(rd["ProductName"]), 1m,
                                rd["PricePurchase"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PricePurchase"]));
                        }
                    }
                }
                // The box is cleared only after a successful add or increment.
                txtBarcode.Clear();
                UpdateTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sums _lines rather than the grid cells. Example: quantities 2.5 and 3 at prices 1.20 and
        /// 0.50 give total quantity 5.5 and amount 4.50.
        /// </summary>
        private void UpdateTotal()
        {
            decimal qty = 0m, amount = 0m;
            foreach (DataRow r in _lines.Rows)
            {
                qty += r["Quantity"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Quantity"]);
                amount += r["Subtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Subtotal"]);
            }
            lblTotal.Text = Lang.TMulti("stockin.col_total_qty", "总数量") + ": " + qty.ToString("0.###", CultureInfo.InvariantCulture)
                + "    " + Lang.TMulti("stockin.col_total_amount", "总金额") + ": " + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // EndEdit commits a value still being typed in a cell, so the checks below see it.
            dgv.EndEdit();
            SupplierItem supplier = cboSupplier.SelectedItem as SupplierItem;
            if (supplier == null)
            {
                MessageBox.Show(Lang.TMulti("articulo.quick_stockin.supplier_required", "请选择供应商。"), Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cboSupplier.Focus();
                return;
            }
            if (_lines.Rows.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("stockin.lines_required", "请至少添加一个商品。"), Lang.TMulti("common.warning", "警告"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtBarcode.Focus();
                return;
            }
            foreach (DataRow r in _lines.Rows)
            {
                // 数量可为负（退货给供应商），但不能为 0；进价不能为负
                if (r["Quantity"] == DBNull.Value || Convert.ToDecimal(r["Quantity"]) == 0m || r["PricePurchase"] == DBNull.Value || Convert.ToDecimal(r["PricePurchase"]) < 0m)
                {
                    MessageBox.Show(string.Format(Lang.TMulti("stockin.line_invalid", "商品 {0} 的数量或进价不正确。"), r["ProductName"]), Lang.TMulti("common.warning", "警告"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Totals are recomputed from quantity times price, then rounded once, half away from
            // zero. For example, 3 × 0.335 = 1.005 becomes 1.01, and -1.005 becomes -1.01.
            decimal totalQty = 0m, totalAmount = 0m;
            foreach (DataRow r in _lines.Rows)
            {
                totalQty += Convert.ToDecimal(r["Quantity"]);
                totalAmount += Convert.ToDecimal(r["Quantity"]) * Convert.ToDecimal(r["PricePurchase"]);
            }
            totalAmount = Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero);

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // All writes share one transaction. If any step fails, the rollback undoes the
                    // header, the details, the price and the stock changes together, and the outer
                    // catch shows the error with the dialog still open.
                    using (SqlTransaction tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // Returns _id in edit mode, or the new identity value.
                            int stockInId = SaveHeader(conn, tran, supplier.SupplierID, totalQty, totalAmount);

                            // 编辑：先按旧明细扣回库存，再删旧明细
                            if (_id.HasValue)
                            {
                                // Old lines are grouped per product, so lines of 3 and 2 for one
                                // product subtract 5. Only existing inventario rows are touched,
                                // through the inner join. This must run before the DELETE, which
                                // removes the lines it reads.
                                SqlCommand old = new SqlCommand(@"
UPDATE inventario SET UnitsInStock = ISNULL(UnitsInStock,0) - d.Qty, UpdateTime = GETDATE()
FROM inventario INNER JOIN (SELECT ProductID, SUM(Quantity) AS Qty FROM StockInDetail WHERE StockInID=@id GROUP BY ProductID) d
  ON d.ProductID = inventario.ProductID;
DELETE FROM StockInDetail WHERE StockInID=@id;", conn, tran);
                                old.Parameters.AddWithValue("@id", stockInId);
                                old.ExecuteNonQuery();
                            }

                            // Every current line is inserted and added to stock again, so saving
                            // an edit without changes leaves stock where it was.
                            foreach (DataRow r in _lines.Rows)
                                SaveLine(conn, tran, stockInId, Convert.ToInt32(r["ProductID"]), Convert.ToString(r["BarCode"]),
                                    Convert.ToDecimal(r["Quantity"]), Convert.ToDecimal(r["PricePurchase"]));

                            tran.Commit();
                        }
                        catch
                        {
                            // A failed rollback is ignored, so the original exception is the one
                            // that reaches the message.
                            try { tran.Rollback(); } catch { }
                            throw;
                        }
                    }
                }

                MessageBox.Show(Lang.TMulti("stockin.save_success", "入库单保存成功！"), Lang.TMulti("common.success", "成功"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The OK result is what ShowDialog returns to the caller after a save.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("stockin.save_fail", "保存失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private int SaveHeader(SqlConnection conn, SqlTransaction tran, int supplierId, decimal totalQty, decimal totalAmount)
        {
            SqlCommand cmd;
            // The update echoes @id back through SELECT, so both branches end with one scalar for
            // ExecuteScalar.
            if (_id.HasValue)
            {
                cmd = new SqlCommand(@"
UPDATE StockInHeader SET SupplierID=@SupplierID, TotalQty=@TotalQty, TotalAmount=@TotalAmount, Remark=@Remark,
    PaymentMethod=@PaymentMethod, PaymentStatus=@PaymentStatus, ExpectedPayTime=@ExpectedPayTime, DocumentType=@DocumentType, UpdateTime=GETDATE()
WHERE StockInID=@id;
SELECT @id;", conn, tran);
                cmd.Parameters.AddWithValue("@id", _id.Value);
            }
            else
            {
                cmd = new SqlCommand(@"
INSERT INTO StockInHeader
(SupplierID, CategoryID, TotalQty, TotalAmount, Remark, PaymentMethod, PaymentStatus, ExpectedPayTime, DocumentType, CreatedBy, CreateTime, UpdateTime)
VALUES
(@SupplierID, NULL, @TotalQty, @TotalAmount, @Remark, @PaymentMethod, @PaymentStatus, @ExpectedPayTime, @DocumentType, @CreatedBy, GETDATE(), GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS int);", conn, tran);
                // CreatedBy is only set on insert; an edit keeps the original creator.
                cmd.Parameters.AddWithValue("@CreatedBy", CurrentUser.FullName ?? "");
            }
            cmd.Parameters.AddWithValue("@SupplierID", supplierId);
            cmd.Parameters.AddWithValue("@TotalQty", totalQty);
            cmd.Parameters.AddWithValue("@TotalAmount", totalAmount);
            cmd.Parameters.AddWithValue("@Remark", txtRemark.Text.Trim());
            cmd.Parameters.AddWithValue("@PaymentMethod", Convert.ToString(cboPaymentMethod.SelectedItem));
            cmd.Parameters.AddWithValue("@PaymentStatus", Convert.ToString(cboPaymentStatus.SelectedItem));
            // Only the date part of the picker is stored.
            cmd.Parameters.AddWithValue("@ExpectedPayTime", chkExpectedPay.Checked ? (object)dtExpectedPay.Value.Date : DBNull.Value);
            cmd.Parameters.AddWithValue("@DocumentType", Convert.ToString(cboDocumentType.SelectedItem));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// 一行明细：写明细、更新商品进价、加库存（没有库存行就新建）
        /// </summary>
        private static void SaveLine(SqlConnection conn, SqlTransaction tran, int stockInId, int productId, string barcode, decimal qty, decimal price)
        {
            // Runs in the caller's transaction. The product's purchase price is overwritten with
            // this line's price, so when several lines share a product, the last one saved wins.
            // @@ROWCOUNT refers to the inventario UPDATE just before it: when the product has no
            // stock row, one is created with the line quantity. For example, a first receipt of 12
            // units creates UnitsInStock 12.
            SqlCommand cmd = new SqlCommand(@"
INSERT INTO StockInDetail (StockInID, ProductID, BarCode, Quantity, PricePurchase, CreateTime)
VALUES (@sid, @pid, @bc, @qty, @price, GETDATE());
UPDATE articulo SET PricePurchase=@price, UpdateTime=GETDATE() WHERE ProductID=@pid;
UPDATE inventario SET UnitsInStock = ISNULL(UnitsInStock,0) + @qty, UpdateTime = GETDATE() WHERE ProductID=@pid;
IF @@ROWCOUNT = 0
    INSERT INTO inventario (ProductID, UnitsInStock, UpdateTime) VALUES (@pid, @qty, GETDATE());", conn, tran);
            cmd.Parameters.AddWithValue("@sid", stockInId);
            cmd.Parameters.AddWithValue("@pid", productId);
            cmd.Parameters.AddWithValue("@bc", barcode ?? "");
            cmd.Parameters.AddWithValue("@qty", qty);
            cmd.Parameters.AddWithValue("@price", price);
            cmd.ExecuteNonQuery();
        }
    }
}
