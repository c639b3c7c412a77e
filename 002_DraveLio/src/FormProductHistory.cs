using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 产品经营历程：一个商品的进货与销售流水（按时间），以及当前库存
    /// </summary>
    public class FormProductHistory : Form
    {
        private readonly string _connStr;
        private readonly int _productId;

        private Label lblInfo, lblSummary;
        private DataGridView dgv;

        /// <summary>
        /// Name, barcode, code and both prices are only displayed in the header; only productId is
        /// used in the queries.
        /// </summary>
        public FormProductHistory(string connStr, int productId, string productName, string barcode, string userCode, decimal pricePurchase, decimal unitPrice)
        {
            _connStr = connStr;
            _productId = productId;

            this.Text = Lang.TMulti("articulo_093", "产品经营历程") + " - " + productName;
            this.Size = new Size(980, 620);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 9.5F);
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };

            lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 10, 0, 0),
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                Text = string.Format(CultureInfo.InvariantCulture, "{0}    {1}: {2}    {3}: {4}    {5}: {6:0.00}    {7}: {8:0.00}",
                    productName, Lang.TMulti("articulo_033", "条码"), barcode, Lang.TMulti("articulo_034", "编码"), userCode,
                    Lang.TMulti("articulo_edit.price_purchase", "进价"), pricePurchase, Lang.TMulti("articulo_036", "价格"), unitPrice)
            };
            lblSummary = new Label { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(12, 8, 0, 0) };
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Suppresses the grid's data-error dialog for cells it cannot format.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            // 列在绑定完成后才生成
            dgv.DataBindingComplete += (s, e) => ConfigureGridColumns();
            // The grid is added first and the docked labels after. WinForms docks the later-added
            // controls first, so the labels take the top and bottom edges and the grid fills the
            // space left.
            this.Controls.Add(dgv);
            this.Controls.Add(lblSummary);
            this.Controls.Add(lblInfo);

            LoadData();
        }

        private void ConfigureGridColumns()
        {
            // Returns early while there are no columns yet; the check on Time stands in for all
            // seven columns.
            if (!dgv.Columns.Contains("Time")) return;
            dgv.Columns["Time"].HeaderText = Lang.TMulti("product_history.col_time", "时间");
            dgv.Columns["Type"].HeaderText = Lang.TMulti("product_history.col_type", "类型");
            dgv.Columns["DocNo"].HeaderText = Lang.TMulti("product_history.col_doc", "单号");
            dgv.Columns["Party"].HeaderText = Lang.TMulti("product_history.col_party", "供应商/客户");
            dgv.Columns["Qty"].HeaderText = Lang.TMulti("stockin.col_qty", "数量");
            dgv.Columns["Price"].HeaderText = Lang.TMulti("articulo_036", "价格");
            dgv.Columns["Amount"].HeaderText = Lang.TMulti("common.amount", "金额");
            dgv.Columns["Amount"].DefaultCellStyle.Format = "0.00";
        }

        private void LoadData()
        {
            try
            {
                DataTable dt = new DataTable();
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // 进货（含退货给供应商的负数）与销售（退货为负数量）合并按时间排序
                    SqlCommand cmd = new SqlCommand(@"
SELECT h.CreateTime AS [Time], @in AS [Type], CAST(h.StockInID AS nvarchar(50)) AS DocNo, s.SupplierName AS Party,
       d.Quantity AS Qty, d.PricePurchase AS Price, d.Quantity * d.PricePurchase AS Amount
FROM StockInDetail d
INNER JOIN StockInHeader h ON h.StockInID = d.StockInID
LEFT JOIN Suppliers s ON s.SupplierID = h.SupplierID
WHERE d.ProductID = @pid
UNION ALL
SELECT h.SalesDateTime, @out, h.SalesNo, c.NombreES,
       -d.Qty, d.UnitPrice, d.LineTotal
FROM SalesDetail d
INNER JOIN SalesHeader h ON h.SalesID = d.SalesID
LEFT JOIN Clients c ON c.ClientID = h.ClientID
WHERE d.ProductID = @pid
ORDER BY 1;", conn);
                    // Both halves of the UNION use @pid. Sale quantities are negated so outgoing
                    // lines read negative, while stock-in rows keep their own sign. A sale's
                    // Amount is its LineTotal as stored, and ORDER BY 1 sorts by the time column.
                    cmd.Parameters.AddWithValue("@pid", _productId);
                    // The Type label of each half is passed as a parameter, so the grid shows it
                    // and the loop below can tell the halves apart by comparing against this same
                    // value.
                    cmd.Parameters.AddWithValue("@in", Lang.TMulti("product_history.type_in", "进货"));
                    cmd.Parameters.AddWithValue("@out", Lang.TMulti("product_history.type_sale", "销售"));
                    new SqlDataAdapter(cmd).Fill(dt);

                    SqlCommand stock = new SqlCommand("SELECT ISNULL(SUM(UnitsInStock),0) FROM inventario WHERE ProductID=@pid;", conn);
                    stock.Parameters.AddWithValue("@pid", _productId);
                    // ISNULL makes a product with no inventory rows read as 0 instead of NULL.
                    decimal units = Convert.ToDecimal(stock.ExecuteScalar());

                    decimal qtyIn = 0m, qtySold = 0m, amountSold = 0m;
                    foreach (DataRow r in dt.Rows)
                    {
                        decimal q = r["Qty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Qty"]);
                        // Rows whose Type equals the @in label count as purchases; every other row
                        // is a sale whose negated Qty is flipped back. For example, a sale of 3
                        // shows as -3 and adds 3 to qtySold, while a returned sale shows as 1 and
                        // subtracts 1.
                        if (Convert.ToString(r["Type"]) == Convert.ToString(cmd.Parameters["@in"].Value)) qtyIn += q;
                        else { qtySold -= q; amountSold += r["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Amount"]); }
                    }
                    lblSummary.Text = string.Format(Lang.TMulti("product_history.summary", "进货数量：{0:0.###}    销售数量：{1:0.###}    销售金额：{2:0.00}    当前库存：{3:0.###}"),
                        qtyIn, qtySold, amountSold, units);
                }

                // Binding is done last and fires DataBindingComplete, which renames the generated
                // columns.
                dgv.DataSource = dt;
            }
            catch (Exception ex)
            {
                // Any failure in the queries leaves the grid unbound.
                MessageBox.Show(string.Format(Lang.TMulti("articulo_076", "获取产品信息失败：{0}"), ex.Message), Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
