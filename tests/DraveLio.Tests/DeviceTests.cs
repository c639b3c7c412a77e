using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DraveLio.Tests
{
    // The sales screen's devices (database: CheckoutDb) on their stand-ins, each started here on a free port or its own pty pair:
    // stubs/CashDro (dotnet, built with pos.sln), stubs/Redsys (libtpvpclatente.so beside the dll),
    // stubs/Scale/scale.sh and socat for the serial ports; mono runs with LD_PRELOAD=libptymodem.so
    // (stubs/SerialPty) so that SerialPort opens a pty.
    public class DeviceTests : IClassFixture<CheckoutDb>, IDisposable
    {
        readonly CheckoutDb db;
        static readonly string Repo = FindRepo();
        readonly List<Process> _procs = new List<Process>();
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "devtests" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public DeviceTests(CheckoutDb db)
        {
            this.db = db;
            Lang.Load("cn");
            LocalSettings.Set("Checkout", "PrintTicket", "0");
            Directory.CreateDirectory(_tmp);
        }

        // Other tests expect no devices.
        public void Dispose()
        {
            foreach (var p in _procs) { try { p.Kill(); p.WaitForExit(2000); } catch { } }
            LocalSettings.Set("CashMachine", "Type", "NONE");
            LocalSettings.Set("CASHDRO", "Enabled", "0");
            LocalSettings.Set("REDSYS", "Enabled", "0");
            LocalSettings.Set("CUSTOMER_DISPLAY", "Enabled", "0");
            LocalSettings.Set("SECOND_SCREEN", "Enabled", "0");
            try { Directory.Delete(_tmp, true); } catch { }
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "pos.sln"))) d = d.Parent;
            return d?.FullName;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        Process Start(string file, string args, StringBuilder output = null)
        {
            var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_procs) output?.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _procs.Add(p);
            return p;
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 100 && !condition(); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(condition(), "timed out: " + what);
        }

        /// <summary>Whether the scale on the link gives a weight within 10 s.</summary>
        static bool ScaleAnswers(string link)
        {
            using (var scale = new Scale_ZFOC_RS(link))
            {
                scale.Open();
                for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until;)
                    try { if (scale.ReadWeightKg(out _, out _, out _) != null) return true; } catch (TimeoutException) { }
                return false;
            }
        }

        static bool Listening(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
            catch { return false; }
        }

        void StartCashMachine(string args, int waitPort)
        {
            string dll = Path.Combine(Repo, "stubs", "CashDro", "bin", "Debug", "net10.0", "CashDroStandIn.dll");
            Assert.True(File.Exists(dll), "build stubs/CashDro first: " + dll);
            Start("dotnet", "\"" + dll + "\" " + args);
            WaitFor(() => Listening(waitPort), "CashDro stand-in on " + waitPort);
        }

        /// <summary>A pty pair from socat: the program opens link; the other end goes to the given socat address.</summary>
        string Pty(string name, string otherEnd, bool oneWay)
        {
            string link = Path.Combine(_tmp, name);
            Start("socat", (oneWay ? "-u " : "") + "pty,raw,echo=0,link=" + link + " " + otherEnd);
            WaitFor(() => File.Exists(link), "socat pty " + link);
            return link;
        }

        // ---- jobs ----

        /// <summary>The touch screen (or the keyboard screen) as FormLogin opens it, with an empty cart.</summary>
        static Form OpenScreen(bool keyboard = false)
        {
            var f = keyboard ? (Form)new FormMainKeyboard(1, "Admin", "Admin") : new FormMain(1, "Admin", "Admin");
            f.Show();
            Ui.Call(f, "ClearOrder");
            return f;
        }

        static object Static(Type t, string field) => t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        static void Checkout(Form f, params Action<Form>[] steps) => Ui.Modal(() => Ui.Call(f, "BtnCheckout_Click", null, EventArgs.Empty), steps);

        static Action<Form> Click(string button) => f => ((Button)Ui.Get(f, button)).PerformClick();

        static readonly Action<Form> Wait = f => { }; // a device's status window, which closes itself

        int Sales() => db.Rows("SELECT SalesID FROM SalesHeader").Rows.Count;

        DataRow LastPayment() => db.Rows("SELECT TOP 1 p.* FROM SalesPayment p ORDER BY p.SalesID DESC").Rows[0];

        /// <summary>Pan (7.30) paid by CashDro: a 10 note goes in, 2.70 comes back, and the sale keeps both.</summary>
        [Fact]
        public void CashDroTakesThePaymentAndGivesChange()
        {
            int port = FreePort();
            StartCashMachine("--port " + port + " --user admin --password 4321 --wait-ms 300", port);
            LocalSettings.Set("CASHDRO", "Enabled", "1");
            LocalSettings.Set("CASHDRO", "BaseUrl", "127.0.0.1:" + port);
            LocalSettings.Set("CASHDRO", "Username", "admin");
            LocalSettings.Set("CASHDRO", "Password", "4321");

            using (var f = OpenScreen())
            {
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarB);
                Checkout(f, Click("btnOk"), Wait);
            }

            var p = LastPayment();
            Assert.Equal(1, (int)p["PayMethodID"]);
            Assert.Equal(10.00m, (decimal)p["Amount"]);
            Assert.Equal(2.70m, (decimal)p["Change"]);
        }

        /// <summary>No CashDro at the address: the code's message, and no sale is written.</summary>
        [Fact]
        public void CashDroNotRunningShowsMessageAndWritesNothing()
        {
            LocalSettings.Set("CASHDRO", "Enabled", "1");
            LocalSettings.Set("CASHDRO", "BaseUrl", "127.0.0.1:" + FreePort());
            int sales = Sales();

            using (var f = OpenScreen())
            {
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarB);
                Checkout(f, Click("btnOk"), Wait, Ui.Answer(DialogResult.OK, "operationId"), Click("btnCancel"));
                Assert.Single((System.Collections.IList)Ui.Get(f, "_cartLines"));
            }
            Assert.Equal(sales, Sales());
        }

        /// <summary>Card by Redsys: Agua (2.50) is authorised and sold; Chicles (7.99) declined, not sold.</summary>
        [Fact]
        public void RedsysApprovesAndDeclinesByAmount()
        {
            db.Exec("INSERT INTO Articulo (BarCode, ProductName, UnitPrice, Tax) VALUES ('8400000000035', N'Chicles', 7.99, 21)");
            LocalSettings.Set("REDSYS", "Enabled", "1");
            LocalSettings.Set("REDSYS", "Comercio", "999008881");
            LocalSettings.Set("REDSYS", "Terminal", "1");
            LocalSettings.Set("REDSYS", "ClaveFirma", "clave");

            using (var f = OpenScreen())
            {
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarA);
                Checkout(f, Click("btnCard"), Wait);
                var p = LastPayment();
                Assert.Equal(2, (int)p["PayMethodID"]);
                Assert.Equal(2.50m, (decimal)p["Amount"]);

                int sales = Sales();
                Ui.Call(f, "AddProductByBarcode", "8400000000035");
                Checkout(f, Click("btnCard"), Wait, Ui.Answer(DialogResult.OK, "Denegada"), Click("btnCancel"));
                Assert.Equal(sales, Sales());
                Assert.Single((System.Collections.IList)Ui.Get(f, "_cartLines"));
            }

            // a terminal's "no autorizada" holds the word for authorised, and is a decline
            var declined = new Redsys.PayResult { RawXml = "<resultado>Operación no autorizada</resultado>" };
            typeof(Redsys).GetMethod("FillFromXmlOrText", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { declined });
            Assert.False(declined.Authorized);
        }

        /// <summary>A weighed product scanned on either screen with the scale at [SCALES] COM: the weight becomes the line's quantity.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScaleWeightBecomesTheLineQuantity(bool keyboard)
        {
            string code = keyboard ? "8400000000043" : "8400000000042";
            db.Exec("INSERT INTO Articulo (BarCode, ProductName, UnitPrice, Tax, IsWeightProduct) VALUES ('" + code + "', N'Manzana', 1.20, 10, 1)");
            string link = Pty("scale", "EXEC:\"" + Path.Combine(Repo, "stubs", "Scale", "scale.sh") + " 0.735\"", false);
            LocalSettings.Set("SCALES", "COM", link);
            // The program waits 1.8 s for the scale's first answer: the stand-in answers before the product is added.
            Assert.True(ScaleAnswers(link), "no answer from the scale stand-in on " + link);
            // As under Application.Run, the keyboard screen's weighing goes on on the window's thread after its await.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            using (var f = OpenScreen(keyboard))
            {
                string pad = null; // no weight opens the weight pad: it is closed, and the test fails
                using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    closer.Tick += (s, e) => { foreach (var p in Application.OpenForms.OfType<FormNumberPad>().ToList()) { pad = p.Text; p.Close(); } };
                    closer.Start();
                    Ui.Call(f, "AddProductByBarcode", code);
                    WaitFor(() => !Application.OpenForms.OfType<FormWeighAuto>().Any(), "weighing");
                }
                Assert.True(pad == null, "no weight from the scale, the pad opened: " + pad);
                var line = ((List<VirtualCartLine>)Ui.Get(f, "_cartLines"))[0];

                Assert.Equal(0.735m, line.Qty);
                Assert.Equal(0.88m, Math.Round(line.Total, 2));
            }
        }

        /// <summary>The pole display on [CUSTOMER_DISPLAY] COM: welcome, then the last line and the total.</summary>
        [Fact]
        public void PoleDisplayShowsLineAndTotal()
        {
            string shown = Path.Combine(_tmp, "display.bin");
            LocalSettings.Set("CUSTOMER_DISPLAY", "Enabled", "1");
            LocalSettings.Set("CUSTOMER_DISPLAY", "COM", Pty("display", "CREATE:" + shown, true));

            using (var f = OpenScreen())
            {
                WaitFor(() => Ui.Get(f, "_customerDisplay") != null, "the display opened (mono needs LD_PRELOAD of libptymodem.so)");
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarA);
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarB);
                WaitFor(() => File.ReadAllText(shown, Encoding.ASCII).EndsWith("\x1B@\x0C\rPan 7.30            \n\rTOTAL 9.80          \r"), "display bytes");
            }
            Assert.Contains("WELCOME", File.ReadAllText(shown, Encoding.ASCII));
        }

        /// <summary>The second screen opens on the second screen with the cart, and is empty after the sale; with one screen it only warns.</summary>
        [Fact]
        public void SecondScreenShowsTheCart()
        {
            LocalSettings.Set("SECOND_SCREEN", "Enabled", "1");
            SecondScreen.Stop(); // screens opened by other tests started it while it was off
            Form f = null;
            try
            {
                if (Screen.AllScreens.Length < 2)
                {
                    f = OpenScreen();
                    Ui.Modal(() => { WaitFor(() => (bool)Static(typeof(SecondScreen), "_warned") && !Application.OpenForms.Cast<Form>().Any(x => x.Modal), "warning"); },
                        Ui.Answer(DialogResult.OK, "segundo monitor"));
                    Assert.Null(Static(typeof(SecondScreen), "_form"));
                    return;
                }

                f = OpenScreen();
                WaitFor(() => Static(typeof(SecondScreen), "_form") != null, "second screen");
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarA);
                Ui.Call(f, "AddProductByBarcode", CheckoutDb.BarB);
                var form = (Form)Static(typeof(SecondScreen), "_form");
                WaitFor(() => ((Control)Ui.Get(form, "_list")).Controls.Count == 2, "cart on the second screen");

                Assert.True(form.Visible);
                Assert.Equal(Screen.AllScreens[1].Bounds, form.Bounds);
                Assert.Equal("9.80", ((Label)Ui.Get(form, "_totalValue")).Text);

                Checkout(f, Click("btnOk"));
                WaitFor(() => ((Control)Ui.Get(form, "_list")).Controls.Count == 0, "no lines after the sale");
            }
            finally
            {
                f?.Dispose();
                SecondScreen.Stop();
            }
        }

        /// <summary>Cashlogy at [CASHLOGY] IP:Port: the background start-up connects to the device.</summary>
        [Fact]
        public void CashlogyConnectsAtStartUp()
        {
            int port = FreePort();
            StartCashMachine("--port 0 --cashlogy-port " + port, port);
            LocalSettings.Set("CashMachine", "Type", "CASHLOGY");
            LocalSettings.Set("CASHLOGY", "IP", "127.0.0.1");
            LocalSettings.Set("CASHLOGY", "Port", port.ToString());

            var client = typeof(CashDro).Assembly.GetType("DraveLio.CashlogyClient");
            client.GetMethod("StartBackgroundInit").Invoke(null, new object[] { 0 });

            WaitFor(() => (bool)client.GetProperty("IsConnected").GetValue(null), "Cashlogy connection: " + client.GetProperty("LastError").GetValue(null));
        }
    }
}
