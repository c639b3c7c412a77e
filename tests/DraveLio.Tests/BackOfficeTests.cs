/*
 * Drives the DraveLio back-office WinForms screens against SQL Server and checks the results with
 * queries. BackOfficeDb holds a connection string to a database whose name is unique to each
 * instance. Its Scalar method serves both setup and assertions, and SignIn copies a Users row into
 * the static CurrentUser. Each test opens FormManager as the signed-in user and presses one of its
 * buttons. The steps then take the windows that open one after another, filling controls found by
 * field name, pressing buttons and answering message boxes with Box. CurrentUser, LocalSettings
 * and the clipboard are static and carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DraveLio;
using Xunit;

namespace DraveLio.Tests
{
    /// <summary>One database (schema applied by the stand-in) for the back-office tests; admin signed in.</summary>
    public class BackOfficeDb
    {
        public readonly string ConnStr;

        public BackOfficeDb()
        {
            string port = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
            // The port defaults to 14330 unless SQL_PORT is set. The name gets eight hex
            // characters of a new GUID, so each instance, including the extra one in the export
            // test, points at its own database.
            ConnStr = "Server=127.0.0.1," + port + ";Database=BackOffice" + Guid.NewGuid().ToString("N").Substring(0, 8)
                + ";User Id=sa;Password=Sa12345;MultipleActiveResultSets=True;";
        }

        public object Scalar(string sql)
        {
            using (var conn = new SqlConnection(ConnStr))
            {
                conn.Open();
                // Each call opens its own connection. It returns the first column of the first
                // row, or null for insert-only batches. COUNT(1) comes back as a boxed int, so it
                // matches int literals, while decimal columns need m literals such as 3.35m.
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>Signs in as FormLogin does: the Users row's permission flags go to CurrentUser.</summary>
        public void SignIn(string login)
        {
            using (var conn = new SqlConnection(ConnStr))
            {
                conn.Open();
                var cmd = new SqlCommand("SELECT * FROM Users WHERE LoginName=@l", conn);
                cmd.Parameters.AddWithValue("@l", login);
                using (var r = cmd.ExecuteReader())
                {
                    // Fails the test if no user has that login.
                    Assert.True(r.Read());
                    CurrentUser.UserID = Convert.ToInt32(r["UserID"]);
                    CurrentUser.LoginName = login;
                    CurrentUser.FullName = r["FullName"].ToString();
                    CurrentUser.Role = r["Role"].ToString();
                    // Every public static CurrentUser field whose name starts with Perm_ is set
                    // from the Users column of the same name, so a new Perm_ field needs a
                    // matching column or the reader's indexer throws.
                    foreach (var f in typeof(CurrentUser).GetFields().Where(f => f.Name.StartsWith("Perm_")))
                        f.SetValue(null, Convert.ToBoolean(r[f.Name]));
                }
            }
        }
    }

    /// <summary>
    /// xUnit shares one BackOfficeDb across all tests here, so rows from one test stay visible to
    /// the others; the queries filter on names each test makes up.
    /// </summary>
    public class BackOfficeTests : IClassFixture<BackOfficeDb>
    {
        readonly BackOfficeDb db;

        public BackOfficeTests(BackOfficeDb db)
        {
            this.db = db;
            // Signing admin in again for each test undoes the switch to cajero1 made by the
            // permissions test.
            db.SignIn("admin");
            Lang.Load("cn"); // no cn.ini: the messages are the code's own texts
        }

        // ---- driving modal windows: each step handles the next window that opens ----

        /// <summary>Clicks the FormManager button, then runs each step on the next new window (forms, message boxes); ImportTests uses it too.</summary>
        void Run(string managerButton, params Action<Form>[] steps) => Run(db.ConnStr, managerButton, steps);

        /// <summary>
        /// FormManager gets its user from CurrentUser, so the last sign-in decides which buttons
        /// are enabled. Single fails if the name matches no control or more than one, and the
        /// Enabled check catches a button locked by permissions.
        /// </summary>
        internal static void Run(string connStr, string managerButton, params Action<Form>[] steps)
        {
            using (var m = new FormManager(connStr, CurrentUser.UserID, CurrentUser.FullName, CurrentUser.Role))
            {
                m.Show();
                var btn = (Button)m.Controls.Find(managerButton, true).Single();
                Assert.True(btn.Enabled);
                Ui.Modal(() => btn.PerformClick(), steps);
            }
        }

        /// <summary>
        /// Reads an instance field by name, public or not, to reach the forms' private control
        /// fields; a wrong name makes GetField return null and the call throw.
        /// </summary>
        static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        static void Click(object form, string button) => Get<Button>(form, button).PerformClick();

        /// <summary>The i-th control of type T in the window (tab order of creation), for dialogs built without fields.</summary>
        static T Nth<T>(Control root, int i) where T : Control => All<T>(root).ElementAt(i);

        /// <summary>
        /// Depth-first: each control comes before its children, so the indexes used by Nth count
        /// nested controls in that order.
        /// </summary>
        static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var d in All<T>(c)) yield return d;
            }
        }

        /// <summary>A step for Mono's file dialog: types the full path as the file name and presses Save/Open.</summary>
        static Action<Form> FileName(string path) => f =>
        {
            // Index 1 is the second combo box and the second button in depth-first order, so this
            // step depends on the file dialog's layout.
            Nth<ComboBox>(f, 1).Text = path;
            Nth<Button>(f, 1).PerformClick();
        };

        /// <summary>Lets the window's message loop run until the condition holds (async loads).</summary>
        static void WaitFor(Func<bool> condition)
        {
            // Ten-second limit. DoEvents lets messages posted to the UI thread, such as finished
            // async loads, run between checks, and the 20 ms sleep keeps the loop from spinning.
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        static Action<Form> Ok(params string[] texts) => f =>
        {
            // Text boxes are filled in creation order, e.g. Ok("Salsas", "1") sets the first two.
            // Setting DialogResult then closes the modal dialog as OK without pressing any button.
            for (int i = 0; i < texts.Length; i++) Nth<TextBox>(f, i).Text = texts[i];
            f.DialogResult = DialogResult.OK;
        };

        static void Set(object form, string textBox, string text) => Get<Control>(form, textBox).Text = text;

        /// <summary>The text of a message box (Mono's MessageBoxForm), or the window title.</summary>
        internal static string MsgText(Form f)
        {
            // Falls back to the title when there is no msgbox_text field, so on an ordinary form
            // the step compares the form's title.
            var fi = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return fi != null ? (string)fi.GetValue(f) : f.Text;
        }

        /// <summary>A step that expects a message box containing text and answers it; CheckoutTests, ImportTests and SalesListTests use it too.</summary>
        internal static Action<Form> Box(string text, DialogResult answer = DialogResult.OK) => f =>
        {
            // Contains rather than equality, so a step needs only part of the message. Setting
            // DialogResult closes the box with the given answer, e.g. Yes for confirmations.
            Assert.Contains(text, MsgText(f));
            f.DialogResult = answer;
        };

        // ---- jobs ----

        [Fact]
        public void AddClientFromClientList()
        {
            // The steps follow the windows as they open: the editor from btnNew, then the
            // empty-name box from the first save, then the success box from the second save.
            Run("btnClients",
                list => { Click(list, "btnNew"); list.Close(); },
                edit =>
                {
                    Click(edit, "btnSave");
                    Set(edit, "txtNombreES", "Cliente Uno");
                    Set(edit, "txtTelefono", "600111222");
                    Click(edit, "btnSave");
                },
                Box("客户西班牙语名称不能为空"),
                Box("客户保存成功"));

            Assert.Equal("600111222", db.Scalar("SELECT Telefono FROM Clients WHERE NombreES=N'Cliente Uno'"));
        }

        [Fact]
        public void PickClientReturnsTheChosenOne()
        {
            db.Scalar("INSERT INTO Clients (NombreES, IsActive) VALUES (N'Cliente Elegido', 1)");
            // Builds FormClients directly without FormManager and checks that btnSelect returns OK
            // with the id and name of the row the search found.
            using (var f = new FormClients(db.ConnStr, true))
            {
                f.Show();
                Set(f, "txtSearch", "Elegido");
                Click(f, "btnSearch");
                Click(f, "btnSelect");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Equal("Cliente Elegido", f.SelectedClientName);
                Assert.Equal(f.SelectedClientId, Convert.ToInt32(db.Scalar("SELECT ClientID FROM Clients WHERE NombreES=N'Cliente Elegido'")));
            }
        }

        [Fact]
        public void ShopDataAndLocalSettingsAreLockedWithoutLicence()
        {
            Run("btnShopInfo", f => { Assert.False(Get<Button>(f, "btnSave").Enabled); Assert.True(Get<TextBox>(f, "txtStoreName").ReadOnly); f.Close(); });
            Run("btnLocalSettings", f => { Assert.False(Get<Button>(f, "btnSave").Enabled); f.Close(); });
        }

        [Fact]
        public void DailySummaryCountsTodaysSale()
        {
            // The seeded sale totals 12.1 and is paid 20 with 7.9 change, so the cash figure
            // expected is 20 − 7.9 = 12.10.
            db.Scalar("INSERT INTO SalesHeader (SalesNo, SalesDateTime, UserID, Subtotal, TaxTotal, GrandTotal) VALUES (N'DS-1', GETDATE(), 1, 10, 2.1, 12.1);" +
                      "INSERT INTO SalesPayment (SalesID, PayMethodID, Amount, [Change]) SELECT SalesID, 1, 20, 7.9 FROM SalesHeader WHERE SalesNo=N'DS-1';");
            string summary = null;
            Run("btnDailySummary", f => { Click(f, "btnSearch"); summary = Get<Label>(f, "lblSummary").Text; f.Close(); });

            // The gross figure sums all of today's rows rather than the seeded one, since other
            // rows in the shared database may also fall on today.
            decimal gross = Convert.ToDecimal(db.Scalar("SELECT SUM(GrandTotal) FROM SalesHeader WHERE SalesDateTime >= CONVERT(date, GETDATE())"));
            Assert.Contains("含税 " + gross.ToString("0.00"), summary);
            Assert.Contains("现金 12.10", summary);
        }

        [Fact]
        public void BackupThenRestoreDropsLaterChanges()
        {
            string bak = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bo_" + Guid.NewGuid().ToString("N") + ".bak");
            Run("btnBackup", FileName(bak), Box("备份完成"));
            // The supplier is added after the backup was taken, so a working restore leaves a
            // count of 0.
            db.Scalar("INSERT INTO Suppliers (SupplierName) VALUES (N'Tras la copia')");

            // The restore asks for confirmation, answered Yes, before its success box.
            Run("btnRestore", FileName(bak), Box("用备份文件覆盖数据库", DialogResult.Yes), Box("数据库已恢复"));

            Assert.Equal(0, db.Scalar("SELECT COUNT(1) FROM Suppliers WHERE SupplierName=N'Tras la copia'"));
        }

        [Fact]
        public void BaseDataExportImportsIntoEmptyDatabase()
        {
            db.Scalar("INSERT INTO iva (tipo, iva, req) VALUES (N'General', 21, 5.2);" +
                      "INSERT INTO Articuloclase (ClaseName) VALUES (N'Bebidas');" +
                      "INSERT INTO articulo (BarCode, ProductName, UnitPrice) VALUES (N'EXP-1', N'Agua', 0.6);");
            string sql = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bo_" + Guid.NewGuid().ToString("N") + ".sql");
            Run("btnExportBase", FileName(sql), Box("基础数据已导出"));

            var empty = new BackOfficeDb();
            // Imports into the new, empty database. The empty step takes the progress window that
            // opens between the confirmation and the success box.
            Run(empty.ConnStr, "btnImportBase", FileName(sql), Box("导入会清空", DialogResult.Yes), progress => { }, Box("基础数据已成功导入"));

            // Comparing counts across both databases shows that every articulo row was exported,
            // not just the seeded one.
            Assert.Equal(db.Scalar("SELECT COUNT(1) FROM articulo"), empty.Scalar("SELECT COUNT(1) FROM articulo"));
            Assert.Equal(0.6m, empty.Scalar("SELECT UnitPrice FROM articulo WHERE BarCode=N'EXP-1'"));
        }

        [Fact]
        public void DataWipeNeedsItsConfirmationCode()
        {
            db.Scalar("INSERT INTO Vale (Amount, ValeCode) VALUES (5, N'WIPE-1')");
            Run("btnInitialize",
                f =>
                {
                    // Only the entry at index 8 is ticked, and the Vale count of 0 below depends
                    // on that entry covering the Vale table.
                    Get<CheckedListBox>(f, "chkListTables").SetItemChecked(8, true);
                    // The first attempt with 1234 must produce the wrong-code box. The second,
                    // with 1688, reaches the Yes/No confirmation and then the completion box.
                    Set(f, "txtConfirmCode", "1234");
                    Click(f, "btnInitialize");
                    Set(f, "txtConfirmCode", "1688");
                    Click(f, "btnInitialize");
                },
                Box("确认码错误"),
                Box("确定要清空所选数据吗", DialogResult.Yes),
                Box("系统初始化完成"));

            Assert.Equal(0, db.Scalar("SELECT COUNT(1) FROM Vale"));
        }

        [Fact]
        public void AddEditFindProductsAndBatchSetCategory()
        {
            db.Scalar("INSERT INTO Articuloclase (ClaseName) VALUES (N'Lote')");
            bool batchDone = false;
            Run("btnArticulo",
                list =>
                {
                    var grid = Get<DataGridView>(list, "dgv");
                    // the list loads asynchronously and disables its buttons meanwhile
                    Action ready = () => WaitFor(() => grid.DataSource != null && !Get<bool>(list, "_isLoading") && Get<Button>(list, "btnNew").Enabled);
                    ready();
                    Click(list, "btnNew");
                    ready();
                    Click(list, "btnNew");
                    ready();
                    // The first product, saved with price "1,20" once its name Pan is set, is
                    // searched for by barcode so it can be edited.
                    Set(list, "txtSearch", "8400000000017");
                    Click(list, "btnSearch");
                    WaitFor(() => grid.Rows.Count == 1 && Convert.ToString(grid.Rows[0].Cells["BarCode"].Value) == "8400000000017");
                    ready();
                    // Setting CurrentCell selects the found row, so btnEdit opens it, and its
                    // editor step checks the name Pan.
                    grid.CurrentCell = grid.Rows[0].Cells["ProductName"];
                    Click(list, "btnEdit");
                    ready();
                    Set(list, "txtSearch", "");
                    Click(list, "btnSearch");
                    WaitFor(() => grid.Rows.Count >= 2);
                    ready();
                    foreach (DataGridViewRow r in grid.Rows)
                        if (Convert.ToString(r.Cells["BarCode"].Value).StartsWith("84000000000")) r.Cells["__Sel"].Value = true;
                    Click(list, "btnEdit"); // two ticked rows: edit opens the batch dialog
                    WaitFor(() => batchDone); // the batch runs asynchronously, then reloads and reports
                    list.Close();
                },
                edit => { Set(edit, "txtBarCode", "8400000000017"); Set(edit, "txtUnitPrice", "1,20"); Click(edit, "btnSave"); Set(edit, "txtName", "Pan"); Click(edit, "btnSave"); },
                Box("产品名称不能为空"),
                Box("新增产品成功"),
                edit => { Set(edit, "txtBarCode", "8400000000024"); Set(edit, "txtName", "Leche"); Set(edit, "txtUnitPrice", "0.95"); Click(edit, "btnSave"); },
                Box("新增产品成功"),
                edit => { Assert.Equal("Pan", Get<TextBox>(edit, "txtName").Text); Set(edit, "txtUnitPrice", "1.35"); Click(edit, "btnSave"); },
                Box("修改产品成功"),
                batch =>
                {
                    var cat = Get<ComboBox>(batch, "cboCategory");
                    cat.SelectedIndex = cat.FindStringExact("Lote");
                    Get<ComboBox>(batch, "cboPriceOp").SelectedIndex = 2; // add
                    Click(batch, "btnOk");
                    Set(batch, "txtPriceValue", "2");
                    Click(batch, "btnOk");
                },
                Box("请填写售价调整的数值"),
                f => { Box("批量设置成功")(f); batchDone = true; });

            Assert.Equal(3.35m, db.Scalar("SELECT UnitPrice FROM articulo WHERE BarCode=N'8400000000017' AND ProductName=N'Pan'")); // 1.35 edited, +2 in batch
            // Leche was saved at 0.95 and the batch adds 2, giving 2.95. Both products end up in
            // Lote, so the count is 2.
            Assert.Equal(2.95m, db.Scalar("SELECT a.UnitPrice FROM articulo a JOIN Articuloclase c ON c.ClaseID=a.CategoryID WHERE c.ClaseName=N'Lote' AND a.BarCode=N'8400000000024'"));
            Assert.Equal(2, db.Scalar("SELECT COUNT(1) FROM articulo a JOIN Articuloclase c ON c.ClaseID=a.CategoryID WHERE c.ClaseName=N'Lote'"));
        }

        [Fact]
        public void AddSupplier()
        {
            Run("btnSuppliers",
                list => { Click(list, "btnNew"); list.Close(); },
                edit => { Click(edit, "btnSave"); Set(edit, "txtSupplierName", "Proveedor Uno"); Set(edit, "txtPhone", "911"); Click(edit, "btnSave"); },
                Box("供应商名称不能为空"),
                Box("供应商信息保存成功"));

            Assert.Equal("911", db.Scalar("SELECT Phone FROM Suppliers WHERE SupplierName=N'Proveedor Uno'"));
        }

        /// <summary>Two tab-separated lines on the clipboard, pasted into the list's paste import and imported: two rows.</summary>
        [Theory]
        [InlineData("btnClients", "btnPasteImport", "确认新增 2 条客户", "成功新增 2 条", "SELECT COUNT(1) FROM Clients WHERE NombreES LIKE N'Pegado %'")]
        [InlineData("btnSuppliers", "btnBatchImport", "确认导入 2 条供应商", "成功导入 2 条", "SELECT COUNT(1) FROM Suppliers WHERE SupplierName LIKE N'Pegado %'")]
        public void PasteImportAddsTwoRows(string managerButton, string pasteButton, string confirm, string done, string count)
        {
            // The paste window is kept so the final step can close it after answering the done
            // box.
            Form paste = null;
            Run(managerButton,
                list => { Click(list, pasteButton); list.Close(); },
                f =>
                {
                    paste = f;
                    // Each line holds two tab-separated cells. The trailing CRLF adds no third
                    // row, so the grid holds 2 rows besides the new-row placeholder.
                    Clipboard.SetText("Pegado Uno\tB1\r\nPegado Dos\tB2\r\n");
                    Click(f, "btnPaste");
                    Assert.Equal(2, Get<DataGridView>(f, "dgv").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                    Application.DoEvents(); // the grid paints its pasted rows
                    Click(f, "btnImport");
                },
                Box(confirm),
                f => { Box(done)(f); paste.Close(); });

            Assert.Equal(2, db.Scalar(count));
        }

        /// <summary>CashDro 管理 with a CashDro address: under Mono the page cannot be shown, so the form shows its error page,
        /// whose reload button works; after it is closed FormManager is still there.</summary>
        [Fact]
        public void CashDroAdminShowsItsErrorPageAndCloses()
        {
            // LocalSettings is static, so this address stays set for any later test.
            LocalSettings.Set("CASHDRO", "BaseUrl", "127.0.0.1:1");
            Func<Form, bool> errorPage = f => All<Label>(f).Any(l => l.Text.StartsWith("当前内嵌浏览器组件不可用"));
            using (var m = new FormManager(db.ConnStr, CurrentUser.UserID, CurrentUser.FullName, CurrentUser.Role))
            {
                m.Show();
                Ui.Modal(() => ((Button)m.Controls.Find("btnCashDro", true).Single()).PerformClick(), f =>
                {
                    WaitFor(() => errorPage(f));
                    // The reload button is found by its text. Waiting for the error label again
                    // shows that reloading lands back on the error page.
                    All<Button>(f).Single(b => b.Text == "重新加载").PerformClick();
                    WaitFor(() => errorPage(f));
                    f.Close();
                });
                // Processes pending messages so the dialog's close is handled before the test
                // checks that the manager is still visible.
                Application.DoEvents();
                Assert.True(m.Visible);
            }
        }

        [Fact]
        public void AddTaxRate()
        {
            Run("btnTax",
                list => { Click(list, "btnNew"); list.Close(); },
                edit => { Click(edit, "btnSave"); Set(edit, "txtName", "Reducido"); Set(edit, "txtRate", "10,5"); Set(edit, "txtReq", "1.4"); Click(edit, "btnSave"); },
                Box("税率名称不能为空"),
                Box("税率保存成功"));

            // The rate typed as "10,5" with a comma is stored as 10.5.
            Assert.Equal(10.5m, db.Scalar("SELECT iva FROM iva WHERE tipo=N'Reducido'"));
        }

        [Fact]
        public void StockInWithTwoLinesRaisesInventario()
        {
            db.Scalar("INSERT INTO Suppliers (SupplierName, IsActive) VALUES (N'Prov StockIn', 1);" +
                      "INSERT INTO articulo (BarCode, ProductName, UnitPrice, PricePurchase) VALUES (N'SI-1', N'Uno', 2, 1), (N'SI-2', N'Dos', 3, 1.5);" +
                      "INSERT INTO inventario (ProductID, UnitsInStock) SELECT ProductID, 4 FROM articulo WHERE BarCode=N'SI-1';");
            Run("btnStockIn",
                list => { Click(list, "btnNew"); list.Close(); },
                edit =>
                {
                    var sup = Get<ComboBox>(edit, "cboSupplier");
                    sup.SelectedIndex = sup.FindStringExact("Prov StockIn");
                    Click(edit, "btnSave");
                    // The first save with no lines gives the "add at least one product" box. SI-2
                    // is scanned twice, yet its stock rises by 2, which the test name counts as
                    // two lines.
                    Set(edit, "txtBarcode", "SI-1"); Click(edit, "btnAddLine");
                    Set(edit, "txtBarcode", "SI-2"); Click(edit, "btnAddLine");
                    Set(edit, "txtBarcode", "SI-2"); Click(edit, "btnAddLine");
                    // Sets the quantity in the private DataTable behind the grid rather than
                    // through a cell.
                    Get<System.Data.DataTable>(edit, "_lines").Rows[0]["Quantity"] = 10m;
                    Click(edit, "btnSave");
                },
                Box("请至少添加一个商品"),
                Box("入库单保存成功"));

            // SI-1 rises from 4 to 4 + 10 = 14, and SI-2 gets a row with 2. The total 13 = 10 × 1
            // + 2 × 1.5, using the PricePurchase values.
            Assert.Equal(14m, db.Scalar("SELECT UnitsInStock FROM inventario i JOIN articulo a ON a.ProductID=i.ProductID WHERE a.BarCode=N'SI-1'"));
            Assert.Equal(2m, db.Scalar("SELECT UnitsInStock FROM inventario i JOIN articulo a ON a.ProductID=i.ProductID WHERE a.BarCode=N'SI-2'"));
            Assert.Equal(13m, db.Scalar("SELECT TotalAmount FROM StockInHeader h JOIN Suppliers s ON s.SupplierID=h.SupplierID WHERE s.SupplierName=N'Prov StockIn'"));
        }

        [Fact]
        public void CreateValeAndFindIt()
        {
            LocalSettings.Set("Printer", "TicketPrinter", ""); // no ticket printer, whatever an earlier test set
            string code = null;
            Run("btnVale",
                list =>
                {
                    Click(list, "btnCreate");
                    // The new vale is found by its reason text, since the form generates the code;
                    // 12.50 is then found as 12.5 in the grid.
                    code = Convert.ToString(db.Scalar("SELECT ValeCode FROM Vale WHERE Razon=N'Devolución'"));
                    Set(list, "txtSearch", code);
                    Click(list, "btnSearch");
                    var grid = Get<DataGridView>(list, "dgv");
                    Assert.Equal(1, grid.Rows.Count);
                    Assert.Equal(12.5m, Convert.ToDecimal(grid.Rows[0].Cells["Amount"].Value));
                    list.Close();
                },
                create => { Click(create, "btnSave"); Set(create, "txtAmount", "12.50"); Set(create, "txtRazon", "Devolución"); Click(create, "btnSave"); },
                Box("请输入大于 0 的金额"),
                Box("未设置小票打印机")); // the new vale goes to the ticket printer, which this machine lacks

            Assert.Equal(12, code.Length);
        }

        [Fact]
        public void AddMemoInNewCategory()
        {
            Run("btnNota",
                nota => { Click(nota, "btnCatAdd"); Click(nota, "btnAdd"); nota.Close(); },
                Ok("Proveedores"),
                item => { Click(item, "btnSave"); Set(item, "txtTitle", "Llamar"); Set(item, "txtAmount", "7,25"); Click(item, "btnSave"); },
                Box("名称不能为空"));

            Assert.Equal(7.25m, db.Scalar("SELECT i.Amount FROM NotaItem i JOIN NotaCategory c ON c.CategoryID=i.CategoryID WHERE c.Name=N'Proveedores' AND i.Title=N'Llamar' AND i.OurSide=N'Admin'"));
        }

        [Fact]
        public void AddCondimentCategoryAndItem()
        {
            Run("btnCondiment",
                form => { Click(form, "_btnCatAdd"); Click(form, "_btnItemAdd"); form.Close(); },
                Ok("Salsas", "1"),
                Ok("Alioli", "0.50", "1"));

            Assert.Equal(0.5m, db.Scalar("SELECT i.Amount FROM CondimentItem i JOIN CondimentCategory c ON c.CategoryID=i.CategoryID WHERE c.Name=N'Salsas' AND i.Name=N'Alioli'"));
        }

        [Fact]
        public void UserWithSomePermissionsSeesOnlyThoseButtons()
        {
            Run("btnUsers",
                list => { Click(list, "btnNew"); list.Close(); },
                edit =>
                {
                    Click(edit, "btnSave");
                    Set(edit, "txtLoginName", "cajero1"); Set(edit, "txtFullName", "Cajero Uno"); Set(edit, "txtPassword", "1234");
                    // Only stock-in and client-edit are ticked for the new user; every other
                    // permission box is left as the editor sets it.
                    Get<CheckBox>(edit, "chkStockIn").Checked = true;
                    Get<CheckBox>(edit, "chkClientEdit").Checked = true;
                    Click(edit, "btnSave");
                },
                Box("登录名不能为空"),
                Box("成功"));

            // Replaces the static CurrentUser with cajero1; the next test's constructor signs
            // admin back in.
            db.SignIn("cajero1");
            using (var m = new FormManager(db.ConnStr, CurrentUser.UserID, CurrentUser.FullName, CurrentUser.Role))
            {
                Func<string, bool> on = n => m.Controls.Find(n, true).Single().Enabled;
                // With those two boxes ticked, stock-in, suppliers, clients and memo are enabled,
                // while users, backup, summary, vale and tax stay disabled. Enabled is read
                // without showing the form.
                Assert.True(on("btnStockIn") && on("btnSuppliers") && on("btnClients") && on("btnNota"));
                Assert.False(on("btnUsers") || on("btnBackup") || on("btnDailySummary") || on("btnVale") || on("btnTax"));
            }
        }
    }
}
