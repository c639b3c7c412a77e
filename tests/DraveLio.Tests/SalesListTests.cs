/*
 * Drives the sales list form as a user would. Each test sets its settings and rows on a database
 * with its own random name, opens the form by reflection and searches a date range. It then clicks
 * buttons and menu items while Modal answers, in order, the message boxes, pickers and save
 * dialogs they open. Results are checked in the database through Sql, in the grid and summary
 * label, in files under the per-test temp directory, or in PDFs that PrintingTests.Printed finds
 * by the per-test shop name. Fiscal URLs point at closed local ports so uploads fail, except where
 * FiscalServersFixture answers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static DraveLio.Tests.BackOfficeTests;
using static DraveLio.Tests.PrintingTests;

namespace DraveLio.Tests
{
    /// <summary>
    /// The sales list (F8) as the sales screens open it, on a new database per test with three
    /// sales: S-0001 and S-0002 yesterday (S-0002 with a REQ client), S-0003 today. Needs the SQL
    /// Server stand-in on SQL_PORT and the cups-pdf queue PDF writing to PDF_OUT (default ~/PDF).
    /// </summary>
    public class SalesListTests
    {
        /// <summary>
        /// The per-test database name lets the tests rely on IDs starting at 1. Cliente Uno is
        /// ClientID 1, Cliente Dos is 2, S-0001 is SalesID 1, and the first hold order is HoldID 1.
        /// </summary>
        readonly string connStr;
        static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);
        /// <summary>
        /// Each test gets its own directory for the Excel, PDF and XML files it exports.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "saleslist" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Other tests print to the same queue: the shop name marks this test's PDFs.
        readonly string shop = "Tienda " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public SalesListTests()
        {
            connStr = "Server=127.0.0.1," + (Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330")
                + ";Database=SalesList" + Guid.NewGuid().ToString("N").Substring(0, 8) + ";User Id=sa;Password=Sa12345;";
            Directory.CreateDirectory(tmp);
            Lang.Load("cn"); // no cn.ini: the code's own texts
            LocalSettings.Set("Printer", "TicketPrinter", "PDF");
            LocalSettings.Set("Printer", "A4Printer", "PDF");
            LocalSettings.Set("Checkout", "PrintA4", "1");
            // The fiscal services can't be reached: their settings point at a closed port of this machine
            foreach (string key in new[] { "VerifactuApiUrl", "TicketBAIApiUrl", "AeatSoapUrl1", "AeatSoapUrl2", "VfMaxNoSaveUrl", "FiscalApiUrl", "VfMaxNoGetUrl" })
                LocalSettings.Set("Fiscal", key, "http://127.0.0.1:" + FiscalServersFixture.FreePort());
            // The test acts as user 1, the same UserID the sales rows below carry.
            CurrentUser.UserID = 1;
            CurrentUser.FullName = "Admin";
            CurrentUser.Perm_DailyClose = true;

            Sql("UPDATE ShopInfo SET StoreName=@p0, CIF='B99999999', CurrencySymbol='€', TaxName='IVA', ReceiptLanguage='es' WHERE ShopID=1", shop);
            // Cliente Uno has a full address and no REQ; Cliente Dos, inserted next with
            // facturaconReq 1, is the REQ client S-0002 uses.
            Sql("INSERT INTO Clients (NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Email, facturaconReq, Verifatuverificado) VALUES (@p0,'B11111111','Calle 1','48001','Bilbao','Bizkaia','uno@example.com',0,1)", "Cliente Uno");
            Sql("INSERT INTO Clients (NombreES, CIF, facturaconReq, Verifatuverificado) VALUES (@p0,'B22222222',1,1)", "Cliente Dos");
            // S-0001 is 2 × 6.05 = 12.10, paid 15.00 by method 1 with 2.90 change. It is the only
            // method-1 sale, so the summary's cash figure is 12.10.
            Sale("S-0001", Yesterday.AddHours(10), null, 12.10m, 0m, 1, 15.00m, 2.90m, "Leche entera", 2, 6.05m);
            Sale("S-0002", Yesterday.AddHours(18), 2, 5.26m, 0.26m, 2, 5.26m, 0m, "Pan de molde", 1, 5.26m);
            Sale("S-0003", DateTime.Today.AddHours(9.5), null, 20.00m, 0m, 2, 20.00m, 0m, "Aceite oliva", 1, 20.00m);
        }

        /// <summary>
        /// Inserts one sale with a single line at 21 %. The base is (total − req) / 1.21 rounded to
        /// cents and the tax is the remainder. For S-0002, (5.26 − 0.26) / 1.21 = 4.132… gives a
        /// base of 4.13 and tax of 5.00 − 4.13 = 0.87.
        /// </summary>
        void Sale(string no, DateTime when, int? client, decimal total, decimal req, int payMethod, decimal paid, decimal change, string product, int qty, decimal price)
        {
            // A null client is sent as DBNull.Value, because a parameter whose value is null
            // counts as not supplied.
            Sql("INSERT INTO SalesHeader (SalesNo, SalesDateTime, UserID, ClientID, Subtotal, TaxTotal, GrandTotal, REQtotal, SalesDocType) VALUES (@p0,@p1,1,@p2,@p3,@p4,@p5,@p6,0)",
                no, when, (object)client ?? DBNull.Value, Math.Round((total - req) / 1.21m, 2), total - req - Math.Round((total - req) / 1.21m, 2), total, req);
            // The line subtotal and total are qty × price − req, 5.00 for S-0002. A REQ sale gets
            // ReqRate 5.2 with the req amount in LineaReq.
            Sql("INSERT INTO SalesDetail (SalesID, OrderNo, ProductName, Barcode, Qty, UnitPrice, DiscountRate, TaxRate, ReqRate, LineaReq, LineSubtotal, LineTax, LineTotal) SELECT SalesID, 1, @p1, '841000000001', @p2, @p3, 0, 21, @p5, @p6, @p4, 0, @p4 FROM SalesHeader WHERE SalesNo=@p0",
                no, product, qty, price, qty * price - req, req > 0 ? 5.2m : 0m, req);
            Sql("INSERT INTO SalesPayment (SalesID, PayMethodID, Amount, [Change]) SELECT SalesID, @p1, @p2, @p3 FROM SalesHeader WHERE SalesNo=@p0", no, payMethod, paid, change);
        }

        /// <summary>
        /// ExecuteScalar serves both kinds of statement: it returns the first column of the first
        /// row, or null when the statement yields no rows.
        /// </summary>
        object Sql(string sql, params object[] args)
        {
            using (var conn = new SqlConnection(connStr))
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        // ---- the form, opened as FormMain.OpenSalesList does (reflection, (connStr, userId, fullName, role)) ----

        Form Open(DateTime from, DateTime to)
        {
            Type t = Type.GetType("DraveLio.FormSalesList, DraveLio");
            var ctor = t.GetConstructor(new[] { typeof(string), typeof(int), typeof(string), typeof(string) });
            var f = (Form)ctor.Invoke(new object[] { connStr, 1, "Admin", "Admin" });
            // The form is shown first, then the range is set and searched, so the grid holds that
            // range's sales, newest first.
            f.Show();
            Get<DateTimePicker>(f, "dtFrom").Value = from;
            Get<DateTimePicker>(f, "dtTo").Value = to;
            Get<Button>(f, "btnSearch").PerformClick();
            return f;
        }

        static DataGridView Grid(Form f) => Get<DataGridView>(f, "dgv");

        internal static void Select(Form f, string salesNo)
        {
            var g = Grid(f);
            // Single throws unless exactly one row has this number. The row is both selected and
            // made current before the action runs.
            var row = g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["SalesNo"].Value == salesNo);
            g.ClearSelection();
            row.Selected = true;
            g.CurrentCell = row.Cells["SalesNo"];
        }

        static T Get<T>(object o, string field)
        {
            // The walk goes up through base types because GetField does not return private fields
            // declared on a base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var fi = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi != null) return (T)fi.GetValue(o);
            }
            throw new MissingFieldException(field);
        }

        /// <summary>Runs trigger; each step handles the next window that opens (forms, message boxes, file dialogs).</summary>
        static void Modal(Action trigger, params Action<Form>[] steps)
        {
            // Steps are used in the order windows open, one per new visible window; forms already
            // open before trigger are never handed to a step.
            var queue = new Queue<Action<Form>>(steps);
            var before = Application.OpenForms.Cast<Form>().ToList();
            var seen = new HashSet<Form>(before);
            Exception error = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer keeps ticking while trigger sits blocked in a modal dialog, because that
            // dialog's loop pumps the UI thread's messages.
            timer.Tick += (s, e) =>
            {
                // The export progress window closes itself.
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !seen.Contains(x) && x.Visible && x.GetType().Name != "FormExportProgress");
                if (f == null) return;
                seen.Add(f);
                // A window that arrives after the steps run out gets a null step, which raises
                // "unexpected window" inside the handler.
                var step = queue.Count > 0 ? queue.Dequeue() : null;
                // BeginInvoke runs the step after this tick has returned. A step that itself opens
                // a modal dialog therefore leaves the timer free to hand that window to the next
                // step.
                f.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (step == null) throw new Exception("unexpected window: " + MsgText(f));
                        step(f);
                    }
                    catch (Exception ex)
                    {
                        // Only the first error is kept. Every window opened since the start is
                        // cancelled so the nested modal loops unwind and trigger can return.
                        error = error ?? ex;
                        foreach (var o in Application.OpenForms.Cast<Form>().Where(o => !o.IsDisposed && !before.Contains(o)).ToList()) o.DialogResult = DialogResult.Cancel;
                    }
                }));
            };
            timer.Start();
            try { trigger(); }
            finally { timer.Stop(); timer.Dispose(); }
            // The error is rethrown only after trigger returns, with the original exception kept
            // as the inner one.
            if (error != null) throw new Exception(error.Message, error);
            // Every step must have been used; a window that never appeared fails the test here.
            Assert.Empty(queue);
        }

        /// <summary>Mono's save dialog: types the path and presses Save.</summary>
        static Action<Form> SaveAs(string path) => f =>
        {
            // The save dialog form holds its FileDialog in the owner field; the name box and the
            // Save button are private fields reached through Get.
            var dlg = Get<FileDialog>(f, "owner");
            Get<ComboBox>(dlg, "fileNameComboBox").Text = path;
            Get<Button>(dlg, "openSaveButton").PerformClick();
        };

        /// <summary>Clicks the button with this text on the window (pickers).</summary>
        static Action<Form> Pick(string text) => f =>
            Ui.All(f).OfType<Button>().First(b => b.Text == text).PerformClick();

        /// <summary>The client picker: chooses the client by name and confirms.</summary>
        internal static Action<Form> Client(string name) => f =>
        {
            var g = Get<DataGridView>(f, "_dgv");
            // Single throws unless exactly one row shows this client name.
            g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Nombre"].Value == name).Selected = true;
            // Calling the private Confirm method accepts the selected row without locating the
            // picker's button.
            f.GetType().GetMethod("Confirm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
        };

        // ---- jobs ----

        [Fact]
        public void BrowsesSalesByDatesWithDetailTotalsAndStatFlag()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                var g = Grid(f);
                // Rows come newest first, so row 0 is S-0003 and row 2 is S-0001.
                Assert.Equal(new[] { "S-0003", "S-0002", "S-0001" }, g.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["SalesNo"].Value));
                Assert.Equal("Cliente Dos", g.Rows[1].Cells["ClientName"].Value);
                var summary = Get<Label>(f, "lblSummary");
                // 12.10 + 5.26 + 20.00 = 37.36 over the three sales.
                Assert.Contains("总单：3    统计单：3 / 37.36", summary.Text);
                Assert.Contains("现金：12.10", summary.Text);

                string detail = null;
                // OnCellDoubleClick is protected, so it is invoked by reflection to raise the
                // double click on row 2, S-0001.
                var onDouble = typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);
                Modal(() => onDouble.Invoke(g, new object[] { new DataGridViewCellEventArgs(g.Columns["SalesNo"].Index, 2) }),
                    w => { detail = Ui.All(w).OfType<TextBox>().Single().Text; w.Close(); });
                Assert.Contains("[841000000001]Leche entera", detail);
                Assert.Contains("12.10", detail);

                // Unticking S-0003 writes StatFlag −1 straight away, and the summary drops to
                // 37.36 − 20.00 = 17.36.
                g.Rows[0].Cells["StatIncluded"].Value = false;
                Assert.Equal(-1, Sql("SELECT StatFlag FROM SalesHeader WHERE SalesNo='S-0003'"));
                Assert.Contains("统计单：2 / 17.36    排除：1(20.00)", summary.Text);
            }
        }

        [Fact]
        public void SavesTheRemarkTypedInTheList()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                var g = Grid(f);
                // Row 2 is S-0001, the sale whose Remark is checked below.
                g.CurrentCell = g.Rows[2].Cells["Remark"];
                g.BeginEdit(true);
                g.EditingControl.Text = "Cliente volverá";
                g.EndEdit();
                Assert.Equal("Cliente volverá", Sql("SELECT Remark FROM SalesHeader WHERE SalesNo='S-0001'"));
            }
        }

        [Fact]
        public void EmptyDateRangeShowsTheListsNoDataMessages()
        {
            // No sale falls between 30 and 20 days ago, so the grid is empty.
            using (var f = Open(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(-20)))
            {
                Assert.Equal(0, Grid(f).Rows.Count);
                // With no rows, each button answers with a message box and opens no save dialog or
                // print.
                Modal(() => Get<Button>(f, "btnExportExcel").PerformClick(), Box("没有数据可导出。"));
                Modal(() => Get<Button>(f, "btnPrintFlow").PerformClick(), Box("当前没有数据可打印。"));
            }
        }

        [Fact]
        public void ReprintsTheReceiptAsTicketAndA4()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                // The reprint button first opens a picker, so Modal runs inside Printed; clicking
                // the ticket choice sends the receipt to the ticket queue.
                string ticket = Printed(() => Modal(() => Get<Button>(f, "btnReprint").PerformClick(), Pick("小票")), shop);
                Assert.Contains("Leche entera", ticket);
                // The A4 choice prints through A4Printer, which the constructor points at the same
                // PDF queue with PrintA4 on.
                string a4 = Printed(() => Modal(() => Get<Button>(f, "btnReprint").PerformClick(), Pick("A4票")), shop);
                Assert.Contains("S-0001", a4);
            }
        }

        [Fact]
        public void PrintsAGiftReceipt()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0002");
                // The gift receipt prints without a picker or confirmation.
                string text = Printed(() => Get<Button>(f, "btnGift").PerformClick(), shop);
                Assert.Contains("Pan de molde", text);
                Assert.Contains("S-0002", text);
                // 5.26 is S-0002's total, so its absence shows prices are left off.
                Assert.DoesNotContain("5.26", text);
            }
        }

        [Fact]
        public void TurnsASimplifiedTicketIntoAFullInvoiceWithAClient()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0003");
                // The expected number is the current year followed by 00001, the first full
                // invoice of the year on this database.
                string no = DateTime.Now.Year + "00001";
                // Windows come in this order: the confirmation naming the sale, answered Yes, then
                // the client picker, then the box showing the new FC number.
                Modal(() => Get<ToolStripMenuItem>(f, "miConvertToFull").PerformClick(),
                    Box("S-0003", DialogResult.Yes), Client("Cliente Uno"), Box("FC" + no));
                // One query checks the whole conversion: number, type FC, document type 2 and
                // ClientID 1.
                Assert.Equal(no, Sql("SELECT FacturaNo FROM SalesHeader WHERE SalesNo='S-0003' AND TipoFactura='FC' AND SalesDocType=2 AND ClientID=1"));
                // Row 0 is S-0003, and the grid shows the type and number joined.
                Assert.Equal("FC" + no, Grid(f).Rows[0].Cells["FacturaNoFull"].Value);
            }
        }

        [Fact]
        public void ChangesTheInvoiceClient()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                Modal(() => Get<ToolStripMenuItem>(f, "miChangeClient").PerformClick(), Client("Cliente Uno"), Box("更换客户完成"));
                // ClientID 1 is Cliente Uno, the first client inserted; row 2 of the grid is
                // S-0001.
                Assert.Equal(1, Sql("SELECT ClientID FROM SalesHeader WHERE SalesNo='S-0001'"));
                Assert.Equal("Cliente Uno", Grid(f).Rows[2].Cells["ClientName"].Value);
            }
        }

        [Fact]
        public void FiscalUploadResendCancelAndRetryReportTheServicesAnswers()
        {
            // A pending VeriFactu record: numbered, status not OK. The services cannot be reached here.
            Sql("UPDATE SalesHeader SET VerifactuSerie='F', VerifactuNumero=7, VerifactuEstado='ERROR' WHERE SalesNo='S-0001'");
            // With VeriFactu as the fiscal mode, the retry button shows how many sales are
            // pending.
            Sql("UPDATE ShopInfo SET FiscalMode=1, VerifactuEnabled=1, VerifactuUser='B99999999', VerifactuPassword='x'");
            using (var f = Open(Yesterday, DateTime.Today))
            {
                var retry = Get<Button>(f, "btnRetryFiscal");
                Assert.True(retry.Visible && retry.Enabled);
                // Only S-0001 has a number without an OK status, so the count is 1.
                Assert.Equal("重传税务(1)", retry.Text);
                // The confirmation is answered Yes, and the closed port makes the one retry fail.
                Modal(() => retry.PerformClick(), Box("共 1 单", DialogResult.Yes), Box("失败：1 单"));

                Select(f, "S-0003");
                Modal(() => Get<ToolStripMenuItem>(f, "miUploadVf").PerformClick(), Box("S-0003", DialogResult.Yes), Box("上传 Verifactu 失败"));
                Select(f, "S-0001");
                Modal(() => Get<ToolStripMenuItem>(f, "miResendVf").PerformClick(), Box("S-0001", DialogResult.Yes), Box("重传失败"));
                // The cancel acts on S-0001, which is still selected from the resend above.
                Modal(() => Get<ToolStripMenuItem>(f, "miCancelVf").PerformClick(), Box("anula_factura", DialogResult.Yes), Box("注销"));
            }

            // VeriFactu direct: no certificate, the resend fails.
            Sql("UPDATE ShopInfo SET FiscalMode=4");
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                // With FiscalMode 4 the resend goes another way, but it still fails for S-0001.
                Modal(() => Get<ToolStripMenuItem>(f, "miResendVf").PerformClick(), Box("S-0001", DialogResult.Yes), Box("重传失败"));
            }

            // TicketBAI, looked up by name: the service stores its error status on the sale, which stays pending.
            Sql("UPDATE ShopInfo SET FiscalMode=2, TicketBAIEnabled=1, TicketBAIUser='B99999999', TicketBAIPassword='x'");
            // Giving S-0001 a TicketBAI number with an error status makes it the pending sale in
            // this mode.
            Sql("UPDATE SalesHeader SET TipoFactura='F2', TicketBAISerie='T', TicketBAINumero=3, TicketBAIEstado='ERROR' WHERE SalesNo='S-0001'");
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                Modal(() => Get<ToolStripMenuItem>(f, "miUploadVf").PerformClick(), Box("TicketBAI", DialogResult.Yes), Box("上传 TicketBAI 失败"));
                // The status the service stored begins with HTTP.
                Assert.StartsWith("HTTP", (string)Sql("SELECT TicketBAIEstado FROM SalesHeader WHERE SalesNo='S-0001'"));
                // The sale stays pending, so the count is still 1.
                Assert.Equal("重传税务(1)", Get<Button>(f, "btnRetryFiscal").Text);

                // With the service up, the sale is stored (Grabada) and the upload is reported as done.
                using (var fx = new FiscalServersFixture())
                {
                    // Only the TicketBAI URL is moved to the fixture's server, which is disposed
                    // at the end of the using block.
                    LocalSettings.Set("Fiscal", "TicketBAIApiUrl", fx.Url);
                    Select(f, "S-0001");
                    Modal(() => Get<ToolStripMenuItem>(f, "miUploadVf").PerformClick(), Box("TicketBAI", DialogResult.Yes), Box("已执行 TicketBAI 上传"));
                    Assert.Equal("Grabada", Sql("SELECT TicketBAIEstado FROM SalesHeader WHERE SalesNo='S-0001'"));
                }
            }
        }

        [Fact]
        public void ReturnsAndRepeatsASaleAsNewHeldOrders()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                // A whole return and a whole repeat each create a hold order from S-0001 after a
                // Yes confirmation.
                Modal(() => Get<ToolStripMenuItem>(f, "miWholeReturn").PerformClick(), Box("整单退货", DialogResult.Yes), Box("挂单已创建成功"));
                Modal(() => Get<ToolStripMenuItem>(f, "miWholeDuplicate").PerformClick(), Box("整单重复", DialogResult.Yes), Box("挂单已创建成功"));
            }
            // Hold 1 is the return: its total is −12.10, the negative of S-0001, and its quantity
            // is −2 against the repeat's 2.
            Assert.Equal(-12.10m, Sql("SELECT GrandTotal FROM HoldHeader WHERE HoldID=1"));
            Assert.Equal(-2m, Sql("SELECT Qty FROM HoldDetail WHERE HoldID=1"));
            Assert.Equal(2m, Sql("SELECT Qty FROM HoldDetail WHERE HoldID=2"));
            // The return also marks the original sale's remark.
            Assert.Contains("已整单退货", (string)Sql("SELECT Remark FROM SalesHeader WHERE SalesNo='S-0001'"));
        }

        [Fact]
        public void ExportsTheListedSalesAsPdfFilesInAZip()
        {
            string pdf = Path.Combine(tmp, "ventas.pdf");
            using (var f = Open(Yesterday, DateTime.Today))
                Modal(() => Get<Button>(f, "btnExportPdf").PerformClick(), Pick("全部"), SaveAs(pdf), Box("导出完成"));

            string one = Path.Combine(tmp, "one.pdf");
            // The export writes a zip at the chosen path with a .zip extension, holding one PDF
            // per sale named by its SalesNo.
            using (var zip = new ZipArchive(File.OpenRead(Path.ChangeExtension(pdf, ".zip"))))
            {
                Assert.Equal(new[] { "S-0001.pdf", "S-0002.pdf", "S-0003.pdf" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                // One entry is copied out to a file because PdfText reads from a path.
                using (var src = zip.GetEntry("S-0002.pdf").Open())
                using (var dst = File.Create(one))
                    src.CopyTo(dst);
            }
            Assert.Contains("S-0002", PdfText(one));
        }

        [Fact]
        public void ExportsTheNoVeriFactuAndRequerimientoXml()
        {
            Sql("UPDATE ShopInfo SET FiscalMode=3");
            // SalesID 1 is S-0001. The raw export must write this row's SignatureXml, and the
            // requerimiento XML must carry its FacturaNo NVF1.
            Sql(@"INSERT INTO FiscalInvoiceRecord (SalesID, SalesNo, TipoFactura, Serie, Numero, FacturaNo, IssueDateTime, SellerName, SellerTaxID, TaxTotal, GrandTotal, TaxDetailJson, RecordHash, SignatureXml, SignatureTime)
VALUES (1, 'S-0001', 'F2', 'NVF', 1, 'NVF1', @p0, 'Tienda', 'B99999999', 2.10, 12.10, '[{""taxRate"":21,""base"":10.00,""tax"":2.10}]', 'ABC123', @p1, @p0)",
                Yesterday.AddHours(10), "<Firma>S-0001</Firma>");
            string raw = Path.Combine(tmp, "raw.xml"), req = Path.Combine(tmp, "req.xml");
            using (var f = Open(Yesterday, DateTime.Today))
            {
                Select(f, "S-0001");
                Modal(() => Get<ToolStripMenuItem>(f, "miExportNvfXml").PerformClick(), SaveAs(raw), Box("导出完成"));
                Assert.True(Get<Button>(f, "btnExportFiscalXml").Visible);
                // The first Accept with an empty reference opens the warning box from inside this
                // step; that box is the second window to appear, so its step comes next in the
                // list. The save dialog and the summary box follow.
                Modal(() => Get<Button>(f, "btnExportFiscalXml").PerformClick(),
                    w =>
                    {
                        w.AcceptButton.PerformClick(); // no reference: the dialog stays open
                        Assert.Equal(DialogResult.None, w.DialogResult);
                        Ui.All(w).OfType<TextBox>().Single().Text = "REQ-2024-1";
                        w.AcceptButton.PerformClick();
                    },
                    Box("请先输入 AEAT requerimiento 参考号"), SaveAs(req), Box("共 1 条记录"));
            }
            Assert.Equal("<Firma>S-0001</Firma>", File.ReadAllText(raw));
            string xml = File.ReadAllText(req);
            Assert.Contains("<sum1:RefRequerimiento>REQ-2024-1</sum1:RefRequerimiento>", xml);
            Assert.Contains("<sum1:NumSerieFactura>NVF1</sum1:NumSerieFactura>", xml);
            // The requerimiento file is expected to mark the request as finished with S.
            Assert.Contains("<sum1:FinRequerimiento>S</sum1:FinRequerimiento>", xml);
        }

        [Fact]
        public void ExportsTheListToExcel()
        {
            string xls = Path.Combine(tmp, "ventas.xls");
            using (var f = Open(Yesterday, DateTime.Today))
                Modal(() => Get<Button>(f, "btnExportExcel").PerformClick(), SaveAs(xls), Box("导出完成"));
            // The export is an XML spreadsheet, so plain text search finds its cells.
            string text = File.ReadAllText(xls);
            // 5.00 beside Cliente Dos is S-0002's line amount, 5.26 less the 0.26 REQ.
            Assert.Contains("<Data ss:Type=\"String\">Cliente Dos</Data></Cell><Cell ss:StyleID=\"sMoney\"><Data ss:Type=\"Number\">5.00</Data>", text);
            // S-0002 was paid 5.26 with payment method 2, which is written with its label and
            // amount.
            Assert.Contains("刷卡 5.26", text);
            // The REQ column carries S-0002's 0.26.
            Assert.Contains("<Data ss:Type=\"String\">REQ+</Data></Cell><Cell ss:StyleID=\"sMoney\"><Data ss:Type=\"Number\">0.26</Data>", text);
        }

        [Fact]
        public void PrintsTheSalesFlowAndTheDailySummary()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                string flow = Printed(() => Get<Button>(f, "btnPrintFlow").PerformClick(), shop);
                Assert.Contains("S-0002", flow);
                Assert.Contains("S-0001", flow);
                Assert.Contains("S-0003", flow);
                // Excluding S-0003 leaves 12.10 + 5.26 = 17.36 for the daily summary.
                Grid(f).Rows[0].Cells["StatIncluded"].Value = false;
                // The question box is answered No before the summary prints.
                string daily = Printed(() => Modal(() => Get<Button>(f, "btnPrintDaily").PerformClick(), Box("1 张", DialogResult.No)), shop);
                Assert.Contains("17.36", daily);
            }
        }

        [Fact]
        public void OpensTheCashDrawerThroughTheTicketPrinter()
        {
            using (var f = Open(Yesterday, DateTime.Today))
            {
                // The queue's job list is taken before and after the click; opening the drawer
                // must add a job to the ticket printer's queue, which is PDF.
                string jobs = Lpstat();
                Get<Button>(f, "btnOpenDrawer").PerformClick();
                Assert.NotEqual(jobs, Lpstat());
            }
        }

        static string Lpstat()
        {
            // "-W all" also lists completed jobs, so a job that finished right away still changes
            // the output.
            var psi = new ProcessStartInfo("lpstat", "-W all -o PDF") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s; }
        }
    }
}
