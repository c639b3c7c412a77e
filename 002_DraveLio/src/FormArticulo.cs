using DraveLio.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        private readonly string _connStr;
        private readonly bool _isSelectionMode;
        private readonly string _initialSearch;
        private readonly bool _autoSearchOnShown;
        private ContextMenuStrip _cmsProduct;
        private ToolStripMenuItem _miProductHistory;
        private ToolStripMenuItem _miQuickStockIn;

        // ================== 原有业务控件 ==================
        private TextBox txtSearch;
        private ComboBox cboCategory;
        private ComboBox cboSupplier;
        private ComboBox cboTax;
        private bool _filtersLoaded = false;

        private Button btnSearch;
        private Button btnNew, btnEdit, btnDelete, btnRefresh;
        private Button btnBatch, btnExportExcel;
        private Button btnPrintWholesaleTag;   // 批发价签
        private Button btnPrintTag;            // 零售标签
        private Button btnPrintSticker;        // 贴纸

        private DataGridView dgv;
        private Panel panelBottom;
        private Label lblStats;
        private Button btnViewAll;

        // ================== 异步加载 ==================
        private Panel panelLoading;
        private ProgressBar pbLoading;
        private Label lblLoading;
        private CancellationTokenSource _loadCts;
        private CancellationTokenSource _imageMarkCts;

        private const int TopAreaHeight = 90;
        private const int BottomAreaHeight = 44;

        private bool _isLoading = false;
        // ✅ CellValueChanged 事件用
        private object _cellOldValue;

        private const string COL_SEL = "__Sel";
        private const string COL_HAS_IMAGE = "HasImageMark";
        private const string COL_IsWeightProduct = "IsWeightProduct";

        private bool _loadedAll = false;

        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _darkColor = Color.FromArgb(28, 28, 30);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Font _fontRegular = new Font("Microsoft YaHei", 9f);
        private readonly Font _fontMedium = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);

        // Excel 风格多选
        private int _cellOldRow = -1;
        private int _cellOldCol = -1;

        private int _dragStartRow = -1;
        private bool _dragAdditive = false;     // Shift/Ctrl 追加
        private bool _dragTargetChecked = true; // 拖动目标状态：true=勾选，false=取消
        private bool _dragSelecting = false;

        // ===== 选择模式输出结果（给水单等界面使用）=====
        public int SelectedProductId { get; private set; }
        public string SelectedBarcode { get; private set; }
        public string SelectedProductName { get; private set; }
        public decimal SelectedPrice { get; private set; }
        public decimal SelectedTax { get; private set; }

        // ✅ 接收上级界面传入的搜索词，并在窗口加载后自动搜索
        public FormArticulo(string connStr, bool isSelectionMode = false, string initialSearch = null, bool autoSearchOnShown = false)
        {
            _connStr = connStr;
            _isSelectionMode = isSelectionMode;
            _initialSearch = initialSearch;
            _autoSearchOnShown = autoSearchOnShown;

            BuildUI();

            // Lets the form see keys before the focused control, so the shortcuts work in the grid
            // and in the search box.
            KeyPreview = true;

            this.KeyDown += FormArticulo_KeyDown;
            Icon = new Icon(new MemoryStream(DraveLio.Properties.Resources.logo));
            dgv.CurrentCellDirtyStateChanged += Dgv_CurrentCellDirtyStateChanged;
            dgv.CellBeginEdit += Dgv_CellBeginEdit;
            dgv.CellValueChanged += Dgv_CellValueChanged;
            dgv.CellDoubleClick += Dgv_CellDoubleClick;
            dgv.KeyDown += Dgv_KeyDown;

            dgv.MouseDown += Dgv_MouseDown_SelectLikeExcel;
            dgv.MouseMove += Dgv_MouseMove_SelectLikeExcel;
            dgv.MouseUp += Dgv_MouseUp_SelectLikeExcel;

            dgv.ColumnHeaderMouseClick += Dgv_ColumnHeaderMouseClick;

            // ===== 右键菜单（产品档案列表）=====
            InitProductContextMenu();
            // Added after InitProductContextMenu so the menu already exists. It runs alongside the
            // Excel-style MouseDown handler, in subscription order.
            dgv.MouseDown += Dgv_MouseDown_ProductContextMenu;

            Shown += async (s, e) =>
            {
                _loadedAll = false;

                // ✅ 先装载搜索词，避免首次进入界面按空条件查询导致“全表载入/卡死”
                if (!string.IsNullOrWhiteSpace(_initialSearch))
                {
                    txtSearch.Text = _initialSearch;
                }

                // Filter combos load first, so the GetSelected… calls below read their values for
                // the first query.
                await LoadFilterCombosAsync();
                await LoadDataInternalAsync(
                    (txtSearch.Text ?? "").Trim(),
                    300,
                    GetSelectedCategoryId(),
                    GetSelectedSupplierId(),
                    GetSelectedTax()
                );

                // ✅ 选择模式：默认选中第一条记录（Excel式）
                if (_isSelectionMode)
                {
                    try
                    {
                        // Only runs when rows came back; an empty result leaves no current cell.
                        if (dgv.Rows.Count > 0)
                        {
                            dgv.ClearSelection();
                            dgv.Rows[0].Selected = true;
                            dgv.CurrentCell = dgv.Rows[0].Cells[0];
                        }
                    }
                    catch { }
                }

                // ✅ 自动搜索后：焦点定位到搜索框并全选（便于继续输入）
                if (_autoSearchOnShown)
                {
                    try
                    {
                        txtSearch.Focus();
                        txtSearch.SelectAll();
                    }
                    catch { }
                }
            };

            FormClosing += (s, e) =>
            {
                // Stops any pending grid or image-mark load. Cancel can throw on a disposed
                // source, so each call is guarded on its own.
                try { _loadCts?.Cancel(); } catch { }
                try { _imageMarkCts?.Cancel(); } catch { }
            };
        }

        // =========================
        //  产品档案列表右键菜单
        // =========================
        private void InitProductContextMenu()
        {
            _cmsProduct = new ContextMenuStrip();

            // ✅ 单品进货：基于当前选中产品生成新的入库单（不修改旧单）
            _miQuickStockIn = new ToolStripMenuItem(Lang.TMulti("articulo.quick_stockin", "单品进货"));
            _miQuickStockIn.Click += (s, e) => QuickStockInFromCurrentRow();
            _cmsProduct.Items.Add(_miQuickStockIn);

            _miProductHistory = new ToolStripMenuItem(Lang.TMulti("articulo_093", "产品经营历程"));
            _miProductHistory.Click += (s, e) => OpenProductHistoryFromCurrentRow();
            _cmsProduct.Items.Add(_miProductHistory);
        }

        /// <summary>
        /// Right-click only. The clicked row becomes selected and current first, because the menu
        /// actions read dgv.CurrentRow.
        /// </summary>
        private void Dgv_MouseDown_ProductContextMenu(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (dgv == null) return;

            var hit = dgv.HitTest(e.X, e.Y);
            // Clicks on headers or empty space (row -1) show no menu.
            if (hit.RowIndex < 0) return;

            // 右键：选中所点的行
            try
            {
                dgv.ClearSelection();
                dgv.Rows[hit.RowIndex].Selected = true;
                // A row-header click (column -1) falls back to the first column.
                int col = hit.ColumnIndex >= 0 ? hit.ColumnIndex : 0;
                dgv.CurrentCell = dgv.Rows[hit.RowIndex].Cells[col];
            }
            catch { }

            _cmsProduct?.Show(dgv, new Point(e.X, e.Y));
        }

        // =========================
        //  单品进货：基于当前产品生成新的入库单
        // =========================
#if DUPLICATE_COPY // 另一份 QuickSupplierItem（FormArticulo.Types.cs 为构建的一份）
        private sealed class QuickSupplierItem
        {
            public int SupplierID { get; set; }
            public string SupplierName { get; set; }
        }
#endif

        /// <summary>
        /// Reads the current row, and any read error or missing ID (&lt;= 0) aborts silently.
        /// Errors from writing the receipt are shown to the user, not rethrown.
        /// </summary>
        private void QuickStockInFromCurrentRow()
        {
            if (dgv?.CurrentRow == null) return;

            int productId = 0;
            int? categoryId = null;
            string productName = "";
            decimal initialPrice = 0m;

            try
            {
                var row = dgv.CurrentRow;
                if (row.Cells["ProductID"]?.Value != null && row.Cells["ProductID"].Value != DBNull.Value)
                    productId = Convert.ToInt32(row.Cells["ProductID"].Value);

                if (row.Cells["CategoryID"]?.Value != null && row.Cells["CategoryID"].Value != DBNull.Value)
                    categoryId = Convert.ToInt32(row.Cells["CategoryID"].Value);

                productName = Convert.ToString(row.Cells["ProductName"]?.Value) ?? "";

                if (row.Cells["PricePurchase"]?.Value != null && row.Cells["PricePurchase"].Value != DBNull.Value)
                    initialPrice = Convert.ToDecimal(row.Cells["PricePurchase"].Value);
            }
            catch { return; }

            if (productId <= 0) return;

            var suppliers = LoadActiveSupplierItems();
            // The dialog needs at least one supplier to choose from.
            if (suppliers.Count <= 0)
            {
                MessageBox.Show(Lang.TMulti("articulo.quick_stockin.no_supplier", "请先新增并启用供应商，再使用单品快速进货。"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dlg = new FormQuickStockIn(productName, initialPrice, suppliers))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    CreateQuickStockInOrder(
                        productId,
                        categoryId,
                        dlg.SupplierId,
                        dlg.Quantity,
                        dlg.PricePurchase,
                        dlg.Remark,
                        dlg.PaymentMethod,
                        dlg.PaymentStatus,
                        dlg.DocumentType
                    );

                    MessageBox.Show(Lang.TMulti("articulo.quick_stockin.success", "单品进货已生成新的入库单。"), Lang.TMulti("articulo_044", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Reset the same way F5 does before reloading, so the new cost shows in the
                    // list.
                    _loadedAll = false;
                    LoadDataAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.TMulti("articulo.quick_stockin.failed", "单品进货失败：") + ex.Message, Lang.TMulti("articulo_006", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Suppliers with a NULL IsActive count as active. They are sorted by name, then ID, so
        /// duplicate names keep a fixed order.
        /// </summary>
        private List<QuickSupplierItem> LoadActiveSupplierItems()
        {
            var list = new List<QuickSupplierItem>();
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
SELECT SupplierID, SupplierName
FROM Suppliers
WHERE ISNULL(IsActive, 1) = 1
ORDER BY SupplierName, SupplierID;", conn))
            {
                conn.Open();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new QuickSupplierItem
                        {
                            SupplierID = Convert.ToInt32(rd["SupplierID"]),
                            SupplierName = Convert.ToString(rd["SupplierName"]) ?? ""
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the whole quick goods receipt in one transaction: the header, one detail line,
        /// the product's purchase cost, then stock. If any step throws, everything is rolled back
        /// and the exception goes on to the caller, which shows it.
        /// </summary>
        private void CreateQuickStockInOrder(int productId, int? categoryId, int supplierId, decimal quantity, decimal pricePurchase, string remark, string paymentMethod, string paymentStatus, string documentType)
        {
            // Only the header total is rounded, to 2 places with halves away from zero. The detail
            // line keeps the unrounded unit cost. Example: 3 × 1.255 = 3.765 becomes 3.77.
            decimal totalAmount = Math.Round(quantity * pricePurchase, 2, MidpointRounding.AwayFromZero);

            using (var conn = new SqlConnection(_connStr))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        int stockInId;
                        using (var cmd = new SqlCommand(@"
INSERT INTO StockInHeader
(SupplierID, CategoryID, TotalQty, TotalAmount, Remark, PaymentMethod, PaymentStatus, ExpectedPayTime, DocumentType, CreatedBy, CreateTime, UpdateTime)
VALUES
(@SupplierID, @CategoryID, @TotalQty, @TotalAmount, @Remark, @PaymentMethod, @PaymentStatus, @ExpectedPayTime, @DocumentType, @CreatedBy, GETDATE(), GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS int);", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@SupplierID", supplierId);
                            cmd.Parameters.AddWithValue("@CategoryID", (object)categoryId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@TotalQty", quantity);
                            cmd.Parameters.AddWithValue("@TotalAmount", totalAmount);
                            // A blank remark is stored as an empty string, not NULL. A blank
                            // payment method, payment status or document type falls back to a
                            // fixed default. ExpectedPayTime is always NULL here.
                            cmd.Parameters.AddWithValue("@Remark", string.IsNullOrWhiteSpace(remark) ? "" : remark.Trim());
                            cmd.Parameters.AddWithValue("@PaymentMethod", string.IsNullOrWhiteSpace(paymentMethod) ? "Efectivo" : paymentMethod.Trim());
                            cmd.Parameters.AddWithValue("@PaymentStatus", string.IsNullOrWhiteSpace(paymentStatus) ? "Pagado" : paymentStatus.Trim());
                            cmd.Parameters.AddWithValue("@ExpectedPayTime", DBNull.Value);
                            cmd.Parameters.AddWithValue("@DocumentType", string.IsNullOrWhiteSpace(documentType) ? "Albaran" : documentType.Trim());
                            cmd.Parameters.AddWithValue("@CreatedBy", GetCurrentOperatorName());
                            // SCOPE_IDENTITY in the same batch returns the ID created by this
                            // INSERT, and the detail line below needs that ID.
                            stockInId = Convert.ToInt32(cmd.ExecuteScalar());
                        }

                        string barcode = "";
                        // This is read inside the transaction, so the detail row copies the
                        // barcode as it stands now. A missing product or a NULL barcode gives an
                        // empty string.
                        using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(BarCode,'') FROM articulo WHERE ProductID=@ProductID;", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@ProductID", productId);
                            object obj = cmd.ExecuteScalar();
                            barcode = (obj == null || obj == DBNull.Value) ? "" : Convert.ToString(obj);
                        }

                        using (var cmd = new SqlCommand(@"
INSERT INTO StockInDetail
(StockInID, ProductID, BarCode, Quantity, PricePurchase, CreateTime)
VALUES
(@StockInID, @ProductID, @BarCode, @Quantity, @PricePurchase, GETDATE());", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@StockInID", stockInId);
                            cmd.Parameters.AddWithValue("@ProductID", productId);
                            cmd.Parameters.AddWithValue("@BarCode", barcode ?? "");
                            cmd.Parameters.AddWithValue("@Quantity", quantity);
                            cmd.Parameters.AddWithValue("@PricePurchase", pricePurchase);
                            cmd.ExecuteNonQuery();
                        }

                        // The purchase cost is overwritten with this receipt's price, not
                        // averaged. ISNULL keeps the product's current category when the grid row
                        // had none.
                        using (var cmd = new SqlCommand(@"
UPDATE articulo
SET PricePurchase = @PricePurchase,
    CategoryID = ISNULL(@CategoryID, CategoryID),
    UpdateTime = GETDATE()
WHERE ProductID = @ProductID;", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@PricePurchase", pricePurchase);
                            cmd.Parameters.AddWithValue("@CategoryID", (object)categoryId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@ProductID", productId);
                            cmd.ExecuteNonQuery();
                        }

                        // Stock is added before the commit, so the receipt and the stock change
                        // are saved together or not at all.
                        InventoryAdd(conn, tran, productId, quantity);
                        tran.Commit();
                    }
                    catch
                    {
                        // A failing rollback is swallowed so that the caller sees the original
                        // exception, rethrown with its stack.
                        try { tran.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Adds qty to the product's stock row, creating the row when none exists. Must run inside
        /// the caller's transaction. It throws rather than returns, so the whole receipt is rolled
        /// back.
        /// </summary>
        private void InventoryAdd(SqlConnection conn, SqlTransaction tran, int productId, decimal qty)
        {
            // 关键：不要 IF EXISTS，先 UPDATE，没更新到再 INSERT
            using (var chk = new SqlCommand(@"
SELECT COUNT(1)
FROM articulo
WHERE ProductID = @pid;", conn, tran))
            {
                chk.Parameters.AddWithValue("@pid", productId);
                int cnt = Convert.ToInt32(chk.ExecuteScalar());
                // An unknown product stops here, before any stock row could be created for it.
                if (cnt <= 0)
                    throw new Exception(string.Format(Lang.TMulti("stockin.no_product", "无商品：ProductID={0} 在商品表 articulo 中不存在，无法入库。"), productId));
            }

            // ISNULL treats a NULL stock as zero; without it, NULL + qty would stay NULL.
            using (var cmd = new SqlCommand(@"
UPDATE inventario
SET UnitsInStock = ISNULL(UnitsInStock,0) + @qty,
    UpdateTime = GETDATE()
WHERE ProductID = @pid;", conn, tran))
            {
                cmd.Parameters.AddWithValue("@qty", qty);
                cmd.Parameters.AddWithValue("@pid", productId);
                int rows = cmd.ExecuteNonQuery();
                // Zero rows updated means there is no stock row yet, so one is inserted with qty
                // as the opening amount.
                if (rows == 0)
                {
                    using (var ins = new SqlCommand(@"
INSERT INTO inventario(ProductID, UnitsInStock, UpdateTime)
VALUES(@pid, @qty, GETDATE());", conn, tran))
                    {
                        ins.Parameters.AddWithValue("@pid", productId);
                        ins.Parameters.AddWithValue("@qty", qty);
                        ins.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up an operator name by reflection. It tries each type name in turn. On each type
        /// it takes the first non-null static holder (CurrentUser, User, …), reads the name members
        /// on that object, then reads the same members as statics on the type. The first non-blank
        /// value wins. It falls back to the Windows user name, then to an empty string, and every
        /// reflection failure is swallowed.
        /// </summary>
        private string GetCurrentOperatorName()
        {
            try
            {
                var asm = typeof(FormArticulo).Assembly;

                string[] typeNames = new[]
                {
                    "DraveLio.CurrentUser",
                    "DraveLio.LoginInfo",
                    "DraveLio.UserInfo",
                    "DraveLio.GlobalData",
                    "DraveLio.AppInfo"
                };

                string[] memberNames = new[]
                {
                    "FullName", "LoginName", "UserName", "LoginUserName",
                    "CurrentUserName", "Name", "User", "CurrentUser",
                    "OperatorName", "CashierName"
                };

                foreach (var tn in typeNames)
                {
                    var t = Type.GetType(tn) ?? asm.GetType(tn);
                    if (t == null) continue;

                    object currentObj = null;
                    foreach (var key in new[] { "CurrentUser", "User", "Instance", "LoginInfo", "Current", "Info" })
                    {
                        try
                        {
                            // For each key, a property is tried before a field of the same name.
                            var p = t.GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (p != null)
                            {
                                currentObj = p.GetValue(null, null);
                                if (currentObj != null) break;
                            }
                        }
                        catch { }

                        try
                        {
                            var f = t.GetField(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (f != null)
                            {
                                currentObj = f.GetValue(null);
                                if (currentObj != null) break;
                            }
                        }
                        catch { }
                    }

                    if (currentObj != null)
                    {
                        var ot = currentObj.GetType();
                        foreach (var mn in memberNames)
                        {
                            try
                            {
                                // Static is included so static members are also found through the
                                // object's type.
                                var p = ot.GetProperty(mn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                                if (p != null)
                                {
                                    object v = p.GetValue(currentObj, null);
                                    string s = v == null ? "" : Convert.ToString(v).Trim();
                                    if (!string.IsNullOrWhiteSpace(s)) return s;
                                }
                            }
                            catch { }

                            try
                            {
                                var f = ot.GetField(mn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                                if (f != null)
                                {
                                    object v = f.GetValue(currentObj);
                                    string s = v == null ? "" : Convert.ToString(v).Trim();
                                    if (!string.IsNullOrWhiteSpace(s)) return s;
                                }
                            }
                            catch { }
                        }
                    }

                    foreach (var mn in memberNames)
                    {
                        try
                        {
                            var p = t.GetProperty(mn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (p != null)
                            {
                                object v = p.GetValue(null, null);
                                string s = v == null ? "" : Convert.ToString(v).Trim();
                                if (!string.IsNullOrWhiteSpace(s)) return s;
                            }
                        }
                        catch { }

                        try
                        {
                            var f = t.GetField(mn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (f != null)
                            {
                                object v = f.GetValue(null);
                                string s = v == null ? "" : Convert.ToString(v).Trim();
                                if (!string.IsNullOrWhiteSpace(s)) return s;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(Environment.UserName))
                    return Environment.UserName.Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Fields that are missing or NULL pass on as 0 or an empty string; only a missing ID stops
        /// the dialog.
        /// </summary>
        private void OpenProductHistoryFromCurrentRow()
        {
            if (dgv?.CurrentRow == null) return;

            int productId = 0;
            string productName = "";
            string barcode = "";
            string userCode = "";
            decimal pricePurchase = 0m;
            decimal unitPrice = 0m;

            try
            {
                var row = dgv.CurrentRow;
                if (row.Cells["ProductID"]?.Value != null && row.Cells["ProductID"].Value != DBNull.Value)
                    productId = Convert.ToInt32(row.Cells["ProductID"].Value);

                productName = Convert.ToString(row.Cells["ProductName"]?.Value) ?? "";
                barcode = Convert.ToString(row.Cells["BarCode"]?.Value) ?? "";
                userCode = Convert.ToString(row.Cells["UserCode"]?.Value) ?? "";

                if (row.Cells["PricePurchase"]?.Value != null && row.Cells["PricePurchase"].Value != DBNull.Value)
                    pricePurchase = Convert.ToDecimal(row.Cells["PricePurchase"].Value);

                if (row.Cells["UnitPrice"]?.Value != null && row.Cells["UnitPrice"].Value != DBNull.Value)
                    unitPrice = Convert.ToDecimal(row.Cells["UnitPrice"].Value);
            }
            catch { return; }

            if (productId <= 0) return;

            using (var dlg = new FormProductHistory(_connStr, productId, productName, barcode, userCode, pricePurchase, unitPrice))
            {
                dlg.ShowDialog(this);
            }
        }

        private void FormArticulo_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    Close();
                    e.Handled = true;
                    break;

                // 表单级快捷键：F2 新增 / F7 修改
                case Keys.F2:
                    BtnNew_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;

                case Keys.F7:
                    BtnEdit_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;

                // 表单级快捷键：Delete 删除（仅非文本框焦点）
                case Keys.Delete:
                    // 文本框内 Delete 不触发
                    if (this.ActiveControl is TextBoxBase || (txtSearch != null && txtSearch.Focused))
                        break;

                    BtnDelete_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;

                case Keys.F5:
                    _loadedAll = false;
                    LoadDataAsync(); // 按当前筛选条件刷新
                    e.Handled = true;
                    break;

                // ✅ 选择模式：Insert 选定当前产品，上下键导航
                case Keys.Insert:
                    // Insert, Up and Down act only in selection mode; otherwise the key is left
                    // unhandled here.
                    if (!_isSelectionMode) break;
                    SelectCurrentProduct();
                    e.Handled = true;
                    break;

                case Keys.Up:
                    if (!_isSelectionMode) break;
                    MoveSelection(-1);
                    e.Handled = true;
                    break;

                case Keys.Down:
                    if (!_isSelectionMode) break;
                    MoveSelection(1);
                    e.Handled = true;
                    break;
            }
        }

        // ✅ 选择模式下：上下移动当前选中行
        private void MoveSelection(int delta)
        {
            try
            {
                // Clamps at both ends instead of wrapping: with 5 rows, Down on the last row
                // (index 4) stays on 4. The column is clamped the same way.
                if (dgv.Rows.Count <= 0) return;
                int cur = dgv.CurrentRow != null ? dgv.CurrentRow.Index : 0;
                int next = cur + delta;
                if (next < 0) next = 0;
                if (next > dgv.Rows.Count - 1) next = dgv.Rows.Count - 1;

                // 保持当前列（优先保留用户当前单元格列）
                int col = dgv.CurrentCell != null ? dgv.CurrentCell.ColumnIndex : 0;
                if (col < 0) col = 0;
                if (col > dgv.Columns.Count - 1) col = dgv.Columns.Count - 1;

                dgv.ClearSelection();
                dgv.Rows[next].Selected = true;
                dgv.CurrentCell = dgv.Rows[next].Cells[col];
            }
            catch { }
        }

        private Button CreateToolButton(string text)
        {
            var b = new Button
            {
                Text = text,
                Width = 110,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = _primaryColor,
                Font = _fontRegular,
                Margin = new Padding(4, 0, 0, 0),
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = _borderColor,
                    MouseOverBackColor = Color.FromArgb(245, 245, 250),
                    MouseDownBackColor = Color.FromArgb(230, 230, 235)
                }
            };
            return b;
        }

        /// <summary>
        /// The panel's border-coloured background shows through its 1-pixel padding, which draws a
        /// border around the docked combo. DropDownHeight only takes effect with IntegralHeight
        /// off.
        /// </summary>
        private Panel CreateComboBoxLikeTextBox(out ComboBox cb, int width, int height)
        {
            var pnl = new Panel
            {
                Size = new Size(width, height),
                BackColor = _borderColor, // 边框颜色
                Padding = new Padding(1),
                Margin = new Padding(0)
            };

            cb = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = _fontRegular,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(242, 242, 247),
                ForeColor = _darkColor,
                IntegralHeight = false,
                DropDownHeight = 260
            };

            pnl.Controls.Add(cb);
            return pnl;
        }

        /// <summary>
        /// Products print one after another on the thread pool, so the UI stays responsive. The
        /// first failure stops the batch, and products already printed stay printed.
        /// </summary>
        private async void BtnPrintWholesaleTag_Click(object sender, EventArgs e)
        {
            var products = GetSelectedPrintProducts();
            if (products == null || products.Count == 0)
                return;

            // 弹出数量输入框
            var opt = AskTagPrintOptions(
                Lang.TMulti("articulo_print_wholesale_title", "打印批发价签（80×60）"),
                Lang.TMulti("articulo_print_wholesale_qty", "请输入批发价签打印数量："));

            // A cancelled dialog (null) or a quantity of zero prints nothing.
            if (opt == null || opt.Quantity <= 0)
                return;

            int qty = opt.Quantity;

            if (!ConfirmBatchLabelPrint(products.Count, qty))
                return;

            ShowLoading(Lang.TMulti("articulo_print_wholesale_loading", "正在批发价签打印…"), 0);
            try
            {
                int done = 0;
                int total = products.Count;

                foreach (var p in products)
                {
                    var printProduct = new LabelPrint.PrintProduct
                    {
                        Name = p.Name,
                        Barcode = p.Barcode,
                        Price = p.Price,
                        Remark = p.Remark
                    };
                    var r = await Task.Run(() => LabelPrint.Instance.PrintWholesaleTag(printProduct, qty));
                    if (!r.Success)
                        throw new Exception(p.Name + "：" + r.Message);

                    done++;
                    // done * 100L is computed as a long, and Math.Min caps the result at 100.
                    // Example: 3 of 7 gives 42.
                    int pct = (int)Math.Min(100, (done * 100L) / total);
                    ShowLoading(string.Format(Lang.TMulti("articulo_batch_label_printing", "正在批量打印标签… {0}/{1}"), done, total), pct);
                }

                // Total labels = products × quantity, for example 4 products × 5 = 20.
                ShowLoading(string.Format(Lang.TMulti("articulo_batch_label_done", "标签打印完成：{0} 个产品，共 {1} 张"), products.Count, products.Count * qty), 100);
                // Keeps the final status visible briefly before HideLoading runs in finally.
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.TMulti("articulo_print_wholesale_fail", "批发价签打印失败：") + "\n" + ex.Message,
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            finally
            {
                HideLoading();
                FocusSearchBox();
            }

        }
    }
}
