/*
 * End-to-end checkout tests that drive the real sales windows through reflection against a
 * throwaway SQL Server database, then read the written sale back with plain queries. CheckoutDb
 * builds one database per test class, because it is an xUnit class fixture. It fills the database
 * with two products and a client, and it writes the program's own connection and settings files
 * beside the test assembly. Each test opens a screen, scans barcodes, runs the checkout click and
 * answers its dialogs through Ui.Modal. It then asserts on the newest SalesHeader row and its
 * detail and payment rows. All tests in the class share the same data, so they compare stock
 * before and after, or read the newest sale, and do not rely on absolute counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DraveLio;
using Xunit;
using static DraveLio.Tests.BackOfficeTests;

namespace DraveLio.Tests
{
    /// <summary>A database with two products (IVA 21 % and 10 %, stock 10 each) and a client with recargo.</summary>
    public class CheckoutDb
    {
        public readonly string ConnStr;
        public const string BarA = "8400000000011", BarB = "8400000000028";

        public CheckoutDb()
        {
            string port = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
            // The first eight hex digits of a new Guid give each fixture instance its own database
            // name, so parallel or repeated runs do not share rows.
            string db = "Checkout" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ConnStr = "Server=127.0.0.1," + port + ";Database=" + db + ";User Id=sa;Password=Sa12345;MultipleActiveResultSets=True;";
            // Agua and Pan are inserted in this order and then treated as ProductID 1 and 2 by
            // Inventario, by Stock(1) and by Stock(2). The client is likewise used as ClientID 1
            // in the recargo test.
            Exec(@"
INSERT INTO iva (tipo, iva, req, IsDefault) VALUES (N'General', 21, 5.2, 1);
INSERT INTO iva (tipo, iva, req, IsDefault) VALUES (N'Reducido', 10, 1.4, 0);
INSERT INTO Articulo (BarCode, ProductName, UnitPrice, Tax) VALUES ('" + BarA + @"', N'Agua', 2.50, 21);
INSERT INTO Articulo (BarCode, ProductName, UnitPrice, Tax) VALUES ('" + BarB + @"', N'Pan', 7.30, 10);
INSERT INTO Inventario (ProductID, UnitsInStock) VALUES (1, 10);
INSERT INTO Inventario (ProductID, UnitsInStock) VALUES (2, 10);
INSERT INTO Clients (NombreES, CIF, facturaconiva, precioconiva, facturaconReq, IsActive) VALUES (N'Bar Req', 'B12345678', 1, 1, 1, 1);");

            // The program's own settings: its database (dbconfig) and Local_Settings.ini beside the test dll.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The program reads its connection from this dbconfig file, with the password stored
            // as Base64 of its UTF-8 bytes, so the screens under test open the same database the
            // fixture filled.
            File.WriteAllLines(Path.Combine(dir, "dbconfig"), new[]
            {
                "Server=127.0.0.1," + port, "Database=" + db, "User=sa",
                "Password=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Sa12345"))
            });
            // Tickets go to the PDF printer, and the cash machine and card terminal sections are
            // disabled, so no checkout waits on hardware.
            LocalSettings.Set("Printer", "TicketPrinter", "PDF");
            LocalSettings.Set("CASHDRO", "Enabled", "0");
            LocalSettings.Set("REDSYS", "Enabled", "0");
        }

        public void Exec(string sql)
        {
            using (var conn = new SqlConnection(ConnStr))
            {
                conn.Open();
                // The command is not disposed here; only the connection is, when the using block
                // ends.
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        public DataTable Rows(string sql)
        {
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(sql, ConnStr)) da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Rows[0] throws if the product has no Inventario row, so only IDs 1 and 2 (or rows added
        /// by a test) are valid.
        /// </summary>
        public decimal Stock(int productId) =>
            Convert.ToDecimal(Rows("SELECT UnitsInStock FROM Inventario WHERE ProductID=" + productId).Rows[0][0]);
    }

    /// <summary>
    /// xUnit creates a new instance of this class for each test but hands it the same CheckoutDb,
    /// so database changes carry over between tests.
    /// </summary>
    public class CheckoutTests : IClassFixture<CheckoutDb>
    {
        readonly CheckoutDb db;

        public CheckoutTests(CheckoutDb db)
        {
            this.db = db;
            // The box texts the tests expect below are written in Chinese, matching the language
            // loaded here for every test instance.
            Lang.Load("cn");
        }

        // ---- driving windows ----

        static object Get(object o, string field) =>
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        /// <summary>
        /// Only instance methods that are not public are found. A missing or public name makes
        /// GetMethod return null and the Invoke call throw.
        /// </summary>
        static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        /// <summary>The payment dialog: cash received, then OK (or the full-card button when cash is null).</summary>
        static Action<Form> Pay(string cash) => f =>
        {
            // With cash null the card button settles the whole amount. Otherwise the text is typed
            // as received cash and OK is pressed.
            if (cash == null) { ((Button)Get(f, "btnCard")).PerformClick(); return; }
            ((TextBox)Get(f, "txtCash")).Text = cash;
            ((Button)Get(f, "btnOk")).PerformClick();
        };

        /// <summary>
        /// The newest sale is the one with the highest SalesID, which assumes IDs grow with each
        /// insert.
        /// </summary>
        DataRow LastSale() => db.Rows("SELECT TOP 1 * FROM SalesHeader ORDER BY SalesID DESC").Rows[0];

        /// <summary>
        /// Ordering by OrderNo gives the lines in scan order, which the assertions on names,
        /// quantities and totals depend on.
        /// </summary>
        DataTable Lines(DataRow h) => db.Rows("SELECT * FROM SalesDetail WHERE SalesID=" + h["SalesID"] + " ORDER BY OrderNo");

        DataTable Payments(DataRow h) => db.Rows("SELECT * FROM SalesPayment WHERE SalesID=" + h["SalesID"] + " ORDER BY PayMethodID");

        /// <summary>A sales screen as FormLogin opens it (mode 1 FormMain, mode 2 FormMainKeyboard), with an empty cart.</summary>
        static Form OpenScreen(bool keyboard)
        {
            Form f = keyboard ? (Form)new FormMainKeyboard(1, "Admin", "Admin") : new FormMain(1, "Admin", "Admin");
            f.Show();
            // ClearOrder empties any cart left over, so each test starts from zero lines.
            Call(f, "ClearOrder");
            return f;
        }

        static void Scan(Form f, params string[] codes)
        {
            foreach (string c in codes) Call(f, "AddProductByBarcode", c);
        }

        /// <summary>What the screen does with the client FormClients returns.</summary>
        static void SetClient(Form f, int clientId, string name)
        {
            // These are the private fields FormClients' result would fill. OnCustomerChanged must
            // run afterwards so the screen picks up the client's tax settings.
            f.GetType().GetField("_currentClientId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, clientId);
            f.GetType().GetField("_currentClientName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, name);
            Call(f, "OnCustomerChanged");
        }

        /// <summary>
        /// The click handler is invoked with a null sender. The steps are handed to Ui.Modal to
        /// answer the dialogs that the checkout opens.
        /// </summary>
        static void Checkout(Form f, params Action<Form>[] steps) => Ui.Modal(() => Call(f, "BtnCheckout_Click", null, EventArgs.Empty), steps);

        /// <summary>Two of A and one of B, paid 20.00 in cash: 12.30 with 7.70 change, stock down.</summary>
        void AssertCashSale(Action sell)
        {
            // The stock is read first, because earlier tests in the class may already have sold
            // units.
            decimal stockA = db.Stock(1), stockB = db.Stock(2);
            sell();
            var h = LastSale();
            // Worked through: 2 × 2.50 + 7.30 = 12.30. Net values are 5.00 / 1.21 = 4.13 and 7.30
            // / 1.10 = 6.64, which sum to 10.77. Tax is 12.30 − 10.77 = 1.53, and the change is 20
            // − 12.30 = 7.70.
            Assert.Equal(12.30m, (decimal)h["GrandTotal"]);
            Assert.Equal(10.77m, (decimal)h["Subtotal"]);
            Assert.Equal(1.53m, (decimal)h["TaxTotal"]);
            Assert.Equal("F2", h["TipoFactura"]);
            var lines = Lines(h);
            Assert.Equal(new[] { "Agua", "Pan" }, lines.Rows.Cast<DataRow>().Select(r => (string)r["ProductName"]));
            Assert.Equal(new[] { 2m, 1m }, lines.Rows.Cast<DataRow>().Select(r => (decimal)r["Qty"]));
            Assert.Equal(new[] { 5.00m, 7.30m }, lines.Rows.Cast<DataRow>().Select(r => (decimal)r["LineTotal"]));
            Assert.Equal(new[] { 4.13m, 6.64m }, lines.Rows.Cast<DataRow>().Select(r => (decimal)r["LineSubtotal"]));
            var p = Payments(h);
            Assert.Single(p.Rows);
            // PayMethodID 1 is the cash payment here. The card sale below records 2.
            Assert.Equal(1, (int)p.Rows[0]["PayMethodID"]);
            Assert.Equal(20m, (decimal)p.Rows[0]["Amount"]);
            Assert.Equal(7.70m, (decimal)p.Rows[0]["Change"]);
            Assert.Equal(stockA - 2, db.Stock(1));
            Assert.Equal(stockB - 1, db.Stock(2));
        }

        // ---- jobs ----

        /// <summary>The newest ticket turned into a full invoice in the sales list (F8): the next sale gets another F2 number.</summary>
        [Fact]
        public void NextSaleAfterConvertingTheNewestTicketGetsANewF2Number()
        {
            LocalSettings.Set("Checkout", "PrintTicket", "0");
            // The F8 list and its conversion use this permission, which FormLogin would otherwise
            // set for the admin.
            CurrentUser.Perm_DailyClose = true; // admin's, as FormLogin sets it
            // The conversion to a full invoice picks this client, which is given a full address
            // and a verified flag.
            db.Exec("INSERT INTO Clients (NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, facturaconReq, Verifatuverificado, IsActive) VALUES (N'Cliente FC', 'B11111111', 'Calle 1', '48001', 'Bilbao', 'Bizkaia', 0, 1, 1)");
            using (var f = OpenScreen(false))
            {
                Scan(f, CheckoutDb.BarA);
                Checkout(f, Pay("20"));
                var converted = LastSale();
                Ui.Modal(() => Call(f, "FormMain_KeyDown", f, new KeyEventArgs(Keys.F8)),
                    list =>
                    {
                        // The list shows while its Load lists today's sales: the clicks come after that
                        var later = new Timer { Interval = 300, Enabled = true };
                        // The timer disposes itself on its first tick, so the selection and menu
                        // click happen once, 300 ms after the list shows.
                        later.Tick += (s, e) =>
                        {
                            later.Dispose();
                            SalesListTests.Select(list, (string)converted["SalesNo"]);
                            ((ToolStripMenuItem)Get(list, "miConvertToFull")).PerformClick();
                            list.Close();
                        };
                    },
                    Box("确认将该简易发票转换", DialogResult.Yes), SalesListTests.Client("Cliente FC"), Box("FC"));
                Scan(f, CheckoutDb.BarA);
                Checkout(f, Pay("20"));
                // The sale made after the conversion must not reuse the converted ticket's F2
                // FacturaNo.
                Assert.NotEqual(converted["FacturaNo"], LastSale()["FacturaNo"]);
            }
        }

        [Fact]
        public void TouchScreenSellsTwoProductsInCashWithChange()
        {
            LocalSettings.Set("Checkout", "PrintTicket", "0");
            AssertCashSale(() =>
            {
                using (var f = OpenScreen(false))
                {
                    Scan(f, CheckoutDb.BarA, CheckoutDb.BarA, CheckoutDb.BarB);
                    Checkout(f, Pay("20"));
                    // A finished sale leaves the cart empty.
                    Assert.Empty((System.Collections.IList)Get(f, "_cartLines"));
                }
            });
        }

        [Fact]
        public void KeyboardScreenSellsTwoProductsInCashWithChange()
        {
            LocalSettings.Set("Checkout", "PrintTicket", "0");
            AssertCashSale(() =>
            {
                using (var f = OpenScreen(true))
                {
                    Scan(f, CheckoutDb.BarA, CheckoutDb.BarA, CheckoutDb.BarB);
                    Checkout(f, Pay("20"));
                    Assert.Empty((System.Collections.IList)Get(f, "_cartLines"));
                }
            });
        }

        [Fact]
        public void KioscoSellsTwoProductsInCashWithChange()
        {
            // The kiosk prints the ticket (it forces [Checkout] PrintTicket=1): to the CUPS PDF printer.
            AssertCashSale(() =>
            {
                using (var k = new FormKiosco(1, "Admin", "Admin"))
                {
                    k.Show();
                    // The kiosk takes barcodes through its scan textbox. Each Enter keypress adds
                    // the typed code as one line.
                    Call(k, "EnterCheckoutScreen");
                    foreach (string code in new[] { CheckoutDb.BarA, CheckoutDb.BarA, CheckoutDb.BarB })
                    {
                        ((TextBox)Get(k, "txtScan")).Text = code;
                        Call(k, "TxtScan_KeyDown", null, new KeyEventArgs(Keys.Enter));
                    }
                    Ui.Modal(() => Call(k, "PayByCash"), Pay("20"));
                    // The finish panel shows only once the cash payment has gone through.
                    Assert.True(((Panel)Get(k, "pnlFinish")).Visible);
                }
            });
        }

        [Fact]
        public void KioscoPriceBarcodeChargesTheAmountOnItsLabel()
        {
            // FoodBarcodeMode 1 makes the kiosk read price barcodes. The finally block sets it
            // back to 0 so the other tests in the shared database scan normally.
            db.Exec("UPDATE ShopInfo SET FoodBarcodeMode = 1; INSERT INTO Articulo (BarCode, ProductName, UnitPrice, Tax) VALUES ('123456', N'Jamón', 100.00, 10)");
            try
            {
                using (var k = new FormKiosco(1, "Admin", "Admin"))
                {
                    k.Show();
                    Call(k, "EnterCheckoutScreen");
                    ((TextBox)Get(k, "txtScan")).Text = "2123456012370";
                    Call(k, "TxtScan_KeyDown", null, new KeyEventArgs(Keys.Enter));
                    // 12.37 at 100.00 a kilo is 0.124 kg, and the line charges the label's 12.37
                    var line = ((DataGridView)Get(k, "dgvCart")).Rows[0];
                    // Qty is formatted with up to three decimals: 12.37 / 100 = 0.1237 becomes
                    // 0.124. Both values go into one string, so a failure reports them together.
                    string qtyTotal = Convert.ToDecimal(line.Cells["Qty"].Value).ToString("0.###") + ":" + line.Cells["Total"].Value;
                    Call(k, "ShowStartScreen");
                    Assert.Equal("0.124:12.37", qtyTotal);
                }
            }
            finally { db.Exec("UPDATE ShopInfo SET FoodBarcodeMode = 0"); }
        }

        [Fact]
        public void ShortCashPaymentShowsMessageAndWritesNothing()
        {
            // Counts are taken before the attempt so the test can prove that the short payment
            // wrote no header and took no stock.
            int sales = db.Rows("SELECT SalesID FROM SalesHeader").Rows.Count;
            decimal stock = db.Stock(2);
            using (var f = OpenScreen(true))
            {
                Scan(f, CheckoutDb.BarB);
                // Paying 5 against 7.30 leaves 2.30 short. The message box is answered, then the
                // payment dialog is cancelled.
                Checkout(f, pay => { Pay("5")(pay); ((Button)Get(pay, "btnCancel")).PerformClick(); }, Box("实收金额不足，还差 2.30"));
                // The cancelled sale keeps its single Pan line in the cart.
                Assert.Single((System.Collections.IList)Get(f, "_cartLines"));
            }
            Assert.Equal(sales, db.Rows("SELECT SalesID FROM SalesHeader").Rows.Count);
            Assert.Equal(stock, db.Stock(2));
        }

        [Fact]
        public void CardSaleToClientWithRecargoWritesRecargoOnLines()
        {
            LocalSettings.Set("Checkout", "PrintTicket", "0");
            using (var f = OpenScreen(false))
            {
                SetClient(f, 1, "Bar Req");
                Scan(f, CheckoutDb.BarA, CheckoutDb.BarB);
                Call(f, "CalcSummary");
                // With recargo, the screen's total is 2.50 + 7.30 = 9.80 plus 0.11 + 0.09 of
                // recargo, which gives 10.00.
                Assert.Equal(10.00m, (decimal)Get(f, "_total"));
                Checkout(f, Pay(null));
            }
            var h = LastSale();
            Assert.Equal(1, (int)h["ClientID"]);
            Assert.True(Convert.ToBoolean(h["FacturaConREQ"]));
            var lines = Lines(h);
            // Agua 2.50 at 21 %: base 2.07, REQ 5.2 % = 0.11; Pan 7.30 at 10 %: base 6.64, REQ 1.4 % = 0.09.
            Assert.Equal(new[] { 5.2m, 1.4m }, lines.Rows.Cast<DataRow>().Select(r => (decimal)r["ReqRate"]));
            Assert.Equal(new[] { 0.11m, 0.09m }, lines.Rows.Cast<DataRow>().Select(r => (decimal)r["LineaReq"]));
            Assert.Equal(0.20m, (decimal)h["REQtotal"]);
            Assert.Equal(10.00m, (decimal)h["GrandTotal"]);
            var p = Payments(h).Rows[0];
            // Pay(null) pressed the card button, so the single payment uses method 2 for the full
            // 10.00.
            Assert.Equal(2, (int)p["PayMethodID"]);
            Assert.Equal(10.00m, (decimal)p["Amount"]);
        }
    }
}
