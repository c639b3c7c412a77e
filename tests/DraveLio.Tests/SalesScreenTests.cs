/*
 * Drives the sales screens in both layouts, touch FormMain and keyboard FormMainKeyboard, against
 * a test database with a small catalogue, and checks cart lines, totals, tax, recargo, held orders
 * and refused actions. SalesScreenDb fills the database once for the test class and writes the
 * dbconfig the program reads. Each test opens a screen, feeds it barcodes and shortcut keys
 * through its private handlers by reflection, and reads back private fields such as _cartLines and
 * _total. Ui.Modal runs a trigger that may open dialogs and answers each new window in turn with
 * the given steps. Most tests run once per layout through the bool theory argument.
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

namespace DraveLio.Tests
{
    /// <summary>
    /// A database with a category, three products (IVA 21 % and 10 %) and a client with recargo;
    /// dbconfig beside the test dll points the program at it.
    /// </summary>
    public class SalesScreenDb
    {
        public readonly string ConnStr;

        public SalesScreenDb()
        {
            string port = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
            // Eight hex characters of a new GUID give each fixture its own database name, so
            // separate runs do not see each other's rows.
            string db = "Sales" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ConnStr = "Server=127.0.0.1," + port + ";Database=" + db + ";User Id=sa;Password=Sa12345;";
            // Only one category row is inserted, so Bocadillo's CategoryID 2 has no category: the
            // touch test expects only the two Bebidas cards, while scanning 2001 still finds it.
            // Both IVA rows carry a recargo rate, 5.2 and 1.4, which the client test uses.
            Rows(@"
INSERT INTO iva (tipo, iva, req, IsDefault) VALUES (N'General', 21, 5.2, 1), (N'Reducido', 10, 1.4, 0);
INSERT INTO Articuloclase (ClaseName, Orden) VALUES (N'Bebidas', 1);
INSERT INTO Articulo (BarCode, ProductName, CategoryID, UnitPrice, Tax) VALUES ('1001', N'Agua', 1, 1.00, 21), ('1002', N'Cafe', 1, 1.50, 10), ('2001', N'Bocadillo', 2, 4.00, 10);
INSERT INTO Clients (NombreES, CIF, facturaconiva, precioconiva, facturaconReq, IsActive) VALUES (N'Bar Req', 'B12345678', 1, 1, 1, 1);");
            // The program reads its connection from this dbconfig in the test's base directory,
            // one setting per line, with the password written Base64-encoded while ConnStr uses it
            // as is.
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig"), new[]
            {
                "Server=127.0.0.1," + port, "Database=" + db, "User=sa",
                "Password=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Sa12345"))
            });
        }

        /// <summary>
        /// Runs any SQL batch through a SqlDataAdapter on a new connection from ConnStr and returns
        /// the rows of its result; for plain INSERTs the table just stays empty.
        /// </summary>
        public DataTable Rows(string sql)
        {
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(sql, ConnStr)) da.Fill(dt);
            return dt;
        }
    }

    /// <summary>Driving the program's windows: each step handles the next window that opens.</summary>
    public static class Ui
    {
        /// <summary>
        /// Runs trigger and answers the windows it opens. A 100 ms WinForms timer looks for a
        /// visible form that was not open before, hands it the next step, and fails the call if a
        /// window appears with no step left. The timer only ticks while a message loop runs, so
        /// steps are reached through modal dialogs whose ShowDialog pumps messages inside trigger.
        /// Once trigger returns, the first recorded error is rethrown, and every step must have
        /// been used.
        /// </summary>
        public static void Modal(Action trigger, params Action<Form>[] steps)
        {
            var queue = new Queue<Action<Form>>(steps);
            // Forms already open, such as the sales screen itself, are marked seen so they are
            // never taken for a new dialog.
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            Exception error = null;
            // Closes every open dialog, so that the trigger returns
            Action<Exception> fail = ex =>
            {
                // Only the first error is kept; later ones are dropped.
                error = error ?? ex;
                foreach (var o in Application.OpenForms.Cast<Form>().Where(o => !o.IsDisposed && o.Modal).ToList()) o.Close();
            };
            System.Threading.ThreadExceptionEventHandler crash = (s, e) => fail(e.Exception); // what the program's message loop did not handle
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // One new form is handled per tick; a second dialog that opens in the same
                // interval is picked up on a later tick.
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !seen.Contains(x) && x.Visible);
                if (f == null) return;
                seen.Add(f);
                var step = queue.Count > 0 ? queue.Dequeue() : null;
                // The step is queued on the form with BeginInvoke and runs after this tick handler
                // returns; any exception it throws goes to fail.
                f.BeginInvoke(new Action(() =>
                {
                    // With no step left, the window itself becomes the failure, with its text in
                    // the message.
                    try { (step ?? (x => throw new Exception("unexpected window: " + Text(x))))(f); }
                    catch (Exception ex) { fail(ex); }
                }));
            };
            timer.Start();
            Application.ThreadException += crash;
            try { trigger(); }
            finally { timer.Dispose(); Application.ThreadException -= crash; }
            // The first error stays as InnerException so its stack remains visible; this runs only
            // after finally has removed the timer and the handler.
            if (error != null) throw new Exception(error.Message, error);
            // Fails if trigger ended before every expected window had appeared.
            Assert.Empty(queue);
        }

        /// <summary>
        /// Reads a private instance field by name; an unknown name makes GetField return null, and
        /// GetValue then throws.
        /// </summary>
        public static object Get(object o, string field) =>
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>
        /// Invokes a private instance method by name with args; exceptions from the method arrive
        /// wrapped in TargetInvocationException.
        /// </summary>
        public static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        /// <summary>A message box's text (Mono's MessageBoxForm) or a window's labels.</summary>
        public static string Text(Form f)
        {
            var fi = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // Forms without that field fall back to the Text of all their controls, nested ones
            // included, joined by spaces.
            return fi != null ? (string)fi.GetValue(f) : string.Join(" ", All(f).Select(c => c.Text));
        }

        /// <summary>
        /// Depth-first: each control is followed by all of its descendants.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// The default empty text matches any window, since every string contains the empty string;
        /// setting DialogResult on a modal form closes it and makes its ShowDialog return r.
        /// </summary>
        public static Action<Form> Answer(DialogResult r, string text = "") => f =>
        {
            Assert.Contains(text, Text(f));
            f.DialogResult = r;
        };

        /// <summary>The number pad: types the value and presses OK.</summary>
        public static Action<Form> Pad(string value) => f =>
        {
            ((TextBox)Get(f, "txtDisplay")).Text = value;
            ((FormNumberPad)f).OkButton.PerformClick();
        };
    }

    public class SalesScreenTests : IClassFixture<SalesScreenDb>, IDisposable
    {
        readonly SalesScreenDb db;
        /// <summary>
        /// The screen opened by the current test, disposed after it in Dispose.
        /// </summary>
        Form screen;

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs before each one while the
        /// database fixture is shared.
        /// </summary>
        public SalesScreenTests(SalesScreenDb db)
        {
            this.db = db;
            // The refusal text checked in the layout test is matched in the language loaded here.
            Lang.Load("cn");
            // Removing CartTemp.xml before each test means a new screen does not start from a file
            // another test left behind.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CartTemp.xml"));
            CurrentUser.UserID = 1;
            // Price edit and discount rights are switched on for the price and discount shortcuts
            // tested below.
            CurrentUser.Perm_PriceEdit = CurrentUser.Perm_Discount = true;
        }

        public void Dispose() => screen?.Dispose();

        /// <summary>The screen FormLogin opens: mode 1 FormMain, mode 2 FormMainKeyboard.</summary>
        Form Open(bool keyboard)
        {
            // Show rather than ShowDialog: the screen stays non-modal, so tests call its handlers
            // directly and only dialogs run a message loop.
            screen = keyboard ? (Form)new FormMainKeyboard(1, "Admin", "Admin") : new FormMain(1, "Admin", "Admin");
            screen.Show();
            return screen;
        }

        static void Scan(Form f, params string[] codes)
        {
            foreach (string code in codes)
            {
                ((TextBox)Ui.Get(f, "txtBarcodeInput")).Text = code;
                // Calls the box's KeyDown handler with Enter and a null sender, as pressing Enter
                // in the box would, once per code.
                Ui.Call(f, "TxtBarcodeInput_KeyDown", null, new KeyEventArgs(Keys.Enter));
            }
        }

        /// <summary>A shortcut key as the screen receives it (touch: the form's KeyDown; keyboard: the barcode box).</summary>
        static void Key(Form f, Keys k, params Action<Form>[] steps) =>
            Ui.Modal(() => Ui.Call(f, f is FormMain ? "FormMain_KeyDown" : "TxtBarcodeInput_KeyDown", null, new KeyEventArgs(k)), steps);

        /// <summary>The number pad: presses its keys, then OK.</summary>
        static Action<Form> PadKeys(string keys) => p =>
        {
            // Each character must be the Text of one of the pad's buttons; First throws if no
            // button matches.
            foreach (char k in keys)
                Ui.All(p).OfType<Button>().First(b => b.Text == k.ToString()).PerformClick();
            ((FormNumberPad)p).OkButton.PerformClick();
        };

        static List<VirtualCartLine> Cart(Form f) => (List<VirtualCartLine>)Ui.Get(f, "_cartLines");

        /// <summary>
        /// Formats each line as name, qty x price, discount %, and total, e.g. "Bocadillo
        /// 3x3.50-10%=9.45", joined with "; ".
        /// </summary>
        static string Lines(Form f) => string.Join("; ", Cart(f).Select(l => l.ProductName + " " + l.Qty.ToString("0.###") + "x" + l.Price.ToString("0.00") + "-" + l.Discount.ToString("0.##") + "%=" + l.Total.ToString("0.00")));

        static decimal Total(Form f)
        {
            // CalcSummary recomputes the summary fields, so _total and the tax fields read
            // afterwards are current.
            Ui.Call(f, "CalcSummary");
            return (decimal)Ui.Get(f, "_total");
        }

        [Fact]
        public void TouchScreenShowsCategoriesAndAddsTappedProducts()
        {
            var f = Open(false);
            // Single: the one Bebidas category must be the only button.
            var category = ((TableLayoutPanel)Ui.Get(f, "categoryTable")).Controls.OfType<Button>().Single();
            Assert.Equal("Bebidas", category.Text);
            var cards = ((FlowLayoutPanel)Ui.Get(f, "panelProducts")).Controls.Cast<Control>().ToList();
            // Each card's Tag is a six-item tuple whose second item is the barcode; 2001 has no
            // card because no category row exists for its CategoryID.
            Assert.Equal(new[] { "1001", "1002" }, cards.Select(c => ((Tuple<int, string, string, decimal, decimal, string>)c.Tag).Item2));
            // A tap on the card's name label adds the card's product.
            foreach (var card in new[] { cards[0], cards[1], cards[1] }) Ui.Call(f, "Product_Click", card.Controls[1], EventArgs.Empty);
            Assert.Equal("Agua 1x1.00-0%=1.00; Cafe 2x1.50-0%=3.00", Lines(f));
            Assert.Equal(4.00m, Total(f));
            // Prices include IVA: Agua's 1.00 at 21 % holds 0.1736 of tax and Cafe's 3.00 at 10 %
            // holds 0.2727, 0.4463 in all, shown as 0.44.
            Assert.Equal(0.44m, (decimal)Ui.Get(f, "_taxTotal"));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ScannedProductsGoToTheCartAndTheSameOneAddsToItsLine(bool keyboard)
        {
            var f = Open(keyboard);
            // The second 2001 raises the Bocadillo line to qty 2 instead of adding a line.
            Scan(f, "1001", "2001", "2001");
            Assert.Equal("Agua 1x1.00-0%=1.00; Bocadillo 2x4.00-0%=8.00", Lines(f));
            Assert.Equal(9.00m, Total(f));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void QuantityPriceAndLineDiscountAreChangedWithTheNumberPad(bool keyboard)
        {
            var f = Open(keyboard);
            Scan(f, "2001");
            // OK on an empty entry keeps the pad open, and the line its quantity
            Key(f, Keys.Pause, p => { Ui.Pad("")(p); Assert.Equal(DialogResult.None, p.DialogResult); p.Close(); });
            // Keys.Pause opens the quantity pad, Keys.Prior (Page Up) the price pad, typed key by
            // key, and Keys.Divide the line discount pad.
            Key(f, Keys.Pause, Ui.Pad("3"));
            Key(f, Keys.Prior, PadKeys("3.50"));
            Key(f, Keys.Divide, Ui.Pad("10"));
            // 3 x 3.50 = 10.50, less 10 % = 9.45
            Assert.Equal("Bocadillo 3x3.50-10%=9.45", Lines(f));
            Assert.Equal(9.45m, Total(f));
            // Typing a price marks the line as manually priced.
            Assert.Equal(1, Cart(f)[0].PriceManualEdited);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void WholeOrderDiscountLowersTheTotal(bool keyboard)
        {
            var f = Open(keyboard);
            Scan(f, "1001", "2001");
            // Ctrl+Divide is the whole-order discount, unlike plain Divide, which discounts one
            // line.
            Key(f, Keys.Control | Keys.Divide, Ui.Pad("10"));
            // 5.00 less 10 %: on each line (touch) or on the order (keyboard)
            Assert.Equal(4.50m, Total(f));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ClientWithRecargoAddsItToTheTotal(bool keyboard)
        {
            var f = Open(keyboard);
            Scan(f, "1001", "2001");
            // End opens the client search; the step finds the client by name and selects it.
            Key(f, Keys.End, clients =>
            {
                ((TextBox)Ui.Get(clients, "txtSearch")).Text = "Bar Req";
                ((Button)Ui.Get(clients, "btnSearch")).PerformClick();
                ((Button)Ui.Get(clients, "btnSelect")).PerformClick();
            });
            // The fixture inserts one client only, which gets id 1.
            Assert.Equal(1, (int)Ui.Get(f, "_currentClientId"));
            // Prices include IVA: bases 0.8264 and 3.6364; REQ 5.2 % and 1.4 % = 0.04 + 0.05
            Assert.Equal(5.09m, Total(f));
            Assert.Equal(0.09m, (decimal)Ui.Get(f, "_reqTotal"));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void HoldReopenAndCancelAnOrder(bool keyboard)
        {
            var f = Open(keyboard);
            Scan(f, "1001", "1002", "1002");
            // F5 holds the order: the cart empties, and a HoldHeader with Status 0 plus its
            // HoldDetail rows are written.
            Key(f, Keys.F5);
            Assert.Empty(Cart(f));
            // The newest hold is taken, since all tests of the class share one database.
            var h = db.Rows("SELECT TOP 1 * FROM HoldHeader ORDER BY HoldID DESC").Rows[0];
            Assert.Equal(0, (int)h["Status"]);
            Assert.Equal(4.00m, (decimal)h["GrandTotal"]);
            Assert.Equal(0.44m, (decimal)h["TaxTotal"]);
            var d = db.Rows("SELECT * FROM HoldDetail WHERE HoldID=" + h["HoldID"] + " ORDER BY OrderNo").Rows.Cast<DataRow>();
            // Qty comes back from the database with three decimals, as 1.000 and 2.000.
            Assert.Equal(new[] { "Agua 1.000 1.00", "Cafe 2.000 3.00" }, d.Select(r => r["ProductName"] + " " + r["Qty"] + " " + r["LineTotal"]));

            // F6 brings the hold back into the cart once its dialog is answered with OK.
            Key(f, Keys.F6, Ui.Answer(DialogResult.OK));
            Assert.Equal("Agua 1x1.00-0%=1.00; Cafe 2x1.50-0%=3.00", Lines(f));
            Assert.Equal(4.00m, Total(f));

            // F4 cancels after a Yes, and the hold's header and detail rows must then be gone from
            // the database.
            Key(f, Keys.F4, Ui.Answer(DialogResult.Yes));
            Assert.Empty(Cart(f));
            Assert.Empty(db.Rows("SELECT * FROM HoldHeader WHERE HoldID=" + h["HoldID"]).Rows);
            Assert.Empty(db.Rows("SELECT * FROM HoldDetail WHERE HoldID=" + h["HoldID"]).Rows);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OpenCartIsBackAfterARestart(bool keyboard)
        {
            Scan(Open(keyboard), "1002", "1002");
            // A new screen of the same layout, opened after the first is closed, must show the
            // lines the closed one had.
            screen.Close();
            Assert.Equal("Cafe 2x1.50-0%=3.00", Lines(Open(keyboard)));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void UnknownBarcodeOpensTheNotFoundDialog(bool keyboard)
        {
            var f = Open(keyboard);
            // Scan runs inside Modal because the not-found dialog is modal; Answer checks that the
            // dialog names the scanned 999.
            Ui.Modal(() => Scan(f, "999"), Ui.Answer(DialogResult.OK, "999"));
            Assert.Empty(Cart(f));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void LayoutSwitchIsRefusedWhileTheCartHasLines(bool keyboard)
        {
            // The stored layout is set to match the opened screen, so an unchanged value after
            // Ctrl+L shows that the switch was refused.
            LocalSettings.Set("Default", "Modopantalla", keyboard ? "2" : "1");
            var f = Open(keyboard);
            Scan(f, "1001");
            Key(f, Keys.Control | Keys.L, Ui.Answer(DialogResult.OK, "购物车中还有商品"));
            Assert.Equal(keyboard ? "2" : "1", LocalSettings.Get("Default", "Modopantalla", ""));
        }
    }
}
