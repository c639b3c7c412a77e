/*
 * Integration tests that drive the shop's fiscal services (Verifactu web API, TicketBAI, direct
 * Verifactu SOAP, the startup subscription sync and the SMS gateway) against a separate
 * FiscalServers process and a SQL Server database. One FiscalServersFixture per test class owns
 * both: it picks a free port, starts the process with a temporary data folder, and offers Exec and
 * Row for parameterised SQL. Tests seed ShopInfo with Shop and sales with NewSale, call a service
 * entry point, then read SalesHeader back. Several tests call Stop and then Start on the fixture
 * to force a failed submission, and the data folder keeps the server's numbering across that
 * restart.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DraveLio;
using Xunit;

namespace DraveLio.Tests
{
    /// <summary>A database of its own and the fiscal servers' stand-in (stubs/FiscalServers) on a free local port.</summary>
    public class FiscalServersFixture : IDisposable
    {
        public const string Aeat = "/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
        /// <summary>
        /// Data is unique per fixture instance, so parallel fixtures never share server state;
        /// Dispose deletes it.
        /// </summary>
        public readonly string ConnStr, Url, Data = Path.Combine(Path.GetTempPath(), "fiscal-" + Guid.NewGuid().ToString("N"));
        readonly int port = FreePort();
        Process proc;

        public FiscalServersFixture()
        {
            // SQL_PORT selects the SQL Server port, falling back to 14330 when unset. The database
            // name gets 8 hex characters of a new GUID, e.g. "Fiscal3f9a0c1b", so each fixture has
            // its own database.
            string sqlPort = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
            ConnStr = "Server=127.0.0.1," + sqlPort + ";Database=Fiscal" + Guid.NewGuid().ToString("N").Substring(0, 8) + ";User Id=sa;Password=Sa12345;";
            Url = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(Data);
            Start();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port, which is read back and
        /// released; the caller binds it again later.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Starts the stand-in; what it answered before (numbers, invoices) stays in its data folder.</summary>
        public void Start()
        {
            // The search starts at the test binaries' folder and climbs at most five parents
            // looking for the built FiscalServers.dll.
            string dir = AppDomain.CurrentDomain.BaseDirectory, dll = null;
            // TrimEnd removes a trailing separator first, because GetDirectoryName on "a/b/"
            // returns "a/b" instead of the parent "a".
            for (int i = 0; i < 6 && dll == null; i++, dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\')))
            {
                string p = Path.Combine(dir, "stubs", "FiscalServers", "bin", "Debug", "net10.0", "FiscalServers.dll");
                if (File.Exists(p)) dll = p;
            }
            // Fails here, with a clear message, when the server project has not been built.
            Assert.NotNull(dll);
            proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --data \"" + Data + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the process prints its first line, so no request is sent
            // before the server is listening.
            Assert.StartsWith("FiscalServers listening", proc.StandardOutput.ReadLine());
        }

        public void Stop()
        {
            // WaitForExit after Kill makes sure the port is released before a following Start
            // binds the same port again.
            proc.Kill();
            proc.WaitForExit();
        }

        public void Dispose()
        {
            // The process is stopped before the folder is deleted, so no running server still
            // holds files in it.
            Stop();
            Directory.Delete(Data, true);
        }

        public object Exec(string sql, params object[] values)
        {
            using (var conn = new SqlConnection(ConnStr))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// SqlDataAdapter opens and closes its own connection. Rows[0] throws when the query
        /// matches nothing, so callers must expect at least one row.
        /// </summary>
        public DataRow Row(string sql, params object[] values)
        {
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(sql, ConnStr))
            {
                for (int i = 0; i < values.Length; i++) da.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
                da.Fill(dt);
            }
            return dt.Rows[0];
        }
    }

    /// <summary>
    /// Fiscal submissions through the services' entry points, called as the checkout (PosCheckout.SubmitFiscal) and the
    /// sales list (resend, cancel, retry) call them, against the stand-in the Local_Settings.ini [Fiscal] URLs point at.
    /// </summary>
    public class FiscalTests : IClassFixture<FiscalServersFixture>
    {
        /// <summary>
        /// xUnit builds one fixture for all tests in this class and a new FiscalTests for each
        /// test, so the database and the server's data persist across tests.
        /// </summary>
        readonly FiscalServersFixture fx;
        string Year => DateTime.Now.Year.ToString();

        public FiscalTests(FiscalServersFixture fx)
        {
            this.fx = fx;
            // Every fiscal URL is pointed at the fixture's server before each test; this also
            // undoes any URL a previous test changed.
            Lang.Load("cn");
            LocalSettings.Set("Fiscal", "VerifactuApiUrl", fx.Url + "/v2/");
            LocalSettings.Set("Fiscal", "TicketBAIApiUrl", fx.Url);
            LocalSettings.Set("Fiscal", "AeatSoapUrl1", fx.Url + FiscalServersFixture.Aeat);
            LocalSettings.Set("Fiscal", "AeatSoapUrl2", fx.Url + FiscalServersFixture.Aeat);
            LocalSettings.Set("Fiscal", "VfMaxNoSaveUrl", fx.Url + "/vfmaxno_save.php");
            LocalSettings.Set("Fiscal", "FiscalApiUrl", fx.Url + "/declaracion_fiscal_api.asp");
            LocalSettings.Set("Fiscal", "VfMaxNoGetUrl", fx.Url + "/vfmaxno_get.php");
        }

        /// <summary>A sale of 12.10 (10.00 + IVA 21 %) as the checkout saves it (simplified F2 with a FacturaNo).</summary>
        string NewSale()
        {
            // "S" plus 10 hex characters gives an 11-character sales number, which is also stored
            // as FacturaNo through the same @p0.
            string no = "S" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // Header totals 10 + 2.10 = 12.10 match the single detail line at a 21 % tax rate,
            // with no REQ surcharge.
            fx.Exec(@"INSERT INTO SalesHeader (SalesNo, Subtotal, TaxTotal, GrandTotal, REQtotal, TipoFactura, FacturaNo) VALUES (@p0, 10, 2.10, 12.10, 0, 'F2', @p0);
INSERT INTO SalesDetail (SalesID, OrderNo, ProductID, ProductName, Qty, UnitPrice, TaxRate, ReqRate, LineaReq, LineSubtotal, LineTax, LineTotal)
VALUES ((SELECT SalesID FROM SalesHeader WHERE SalesNo=@p0), 1, 1, N'Pan', 1, 12.10, 21, 0, 0, 10, 2.10, 12.10);", no);
            return no;
        }

        DataRow Header(string salesNo) => fx.Row("SELECT * FROM SalesHeader WHERE SalesNo=@p0", salesNo);

        void Shop(int mode, string set, params object[] values) =>
            fx.Exec("UPDATE ShopInfo SET CIF='B12345678', VerifactuEnabled=0, TicketBAIEnabled=0, FiscalMode=" + mode + ", " + set, values);

        // ---- Verifactu web API (mode 1) ----

        [Fact]
        public void VerifactuSubmissionWritesSeriesNumberAndQr()
        {
            // With a valid user and password the API accepts the sale. Serie is "S" followed by
            // the current year.
            Shop(1, "VerifactuEnabled=1, VerifactuUser='B12345678', VerifactuPassword='clave1'");
            string no = NewSale();

            var r = VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no);

            Assert.True(r.VerifactuResult.Success, r.RawResponse);
            var h = Header(no);
            Assert.Equal("OK", h["VerifactuEstado"]);
            Assert.Equal("S" + Year, h["VerifactuSerie"]);
            // QR must carry "numserie=S<year>-<numero>&" and end with the 12.10 total, e.g.
            // "numserie=S<year>-7&" when the stored number is 7.
            Assert.Contains("numserie=S" + Year + "-" + h["VerifactuNumero"] + "&", (string)h["VerifactuQR"]);
            Assert.EndsWith("&importe=12.10", (string)h["VerifactuQR"]);
        }

        [Fact]
        public void VerifactuSubmissionWithoutCodigoIsRefusedByTheApi()
        {
            // An empty VerifactuPassword makes the API answer 400, with a body that mentions
            // emisor.codigo; that status is stored in VerifactuEstado.
            Shop(1, "VerifactuEnabled=1, VerifactuUser='B12345678', VerifactuPassword=''");
            string no = NewSale();

            var r = VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no);

            Assert.Equal("HTTP_400", r.VerifactuResult.Estado);
            Assert.Contains("emisor.codigo", r.RawResponse);
            Assert.Equal("HTTP_400", Header(no)["VerifactuEstado"]);
        }

        [Fact]
        public void VerifactuCancellationAnnulsTheRecord()
        {
            Shop(1, "VerifactuEnabled=1, VerifactuUser='B12345678', VerifactuPassword='clave1'");
            string no = NewSale();
            Assert.True(VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no).VerifactuResult.Success);
            // a later resend that fails leaves the serie, number and QR the cancellation needs
            fx.Stop();
            try { Assert.False(VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no).VerifactuResult.Success); }
            finally { fx.Start(); }

            var c = VerifactuService.CancelInvoiceBySalesNo(fx.ConnStr, no);

            Assert.True(c.Success, c.RawResponse);
            Assert.Contains("\"Anulada\"", c.RawResponse);
            Assert.Equal("ANULADO", Header(no)["VerifactuEstado"]);
            Assert.Equal(DBNull.Value, Header(no)["VerifactuQR"]);
            // Cancelling a second time is answered with 409, since the record is already annulled.
            Assert.Equal("HTTP_409", VerifactuService.CancelInvoiceBySalesNo(fx.ConnStr, no).Estado);
        }

        [Fact]
        public void VerifactuSaleLeftPendingIsSentByTheRetry()
        {
            Shop(1, "VerifactuEnabled=1, VerifactuUser='B12345678', VerifactuPassword='clave1'");
            string no = NewSale();
            fx.Stop();
            try
            {
                // With the server stopped the call cannot connect, and the service reports HTTP_EX
                // rather than an HTTP status.
                Assert.Equal("HTTP_EX", VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no).VerifactuResult.Estado);
            }
            finally { fx.Start(); }
            // pending as the sales list counts it: sent JSON kept, state not OK
            Assert.NotEqual("", Header(no)["VerifactuSentJson"]);

            // After restart the same sale is resent and ends as OK.
            Assert.True(VerifactuService.ResendInvoiceBySalesNo(fx.ConnStr, no).VerifactuResult.Success);
            Assert.Equal("OK", Header(no)["VerifactuEstado"]);
        }

        // ---- TicketBAI (mode 2) ----

        void TicketBaiShop() => Shop(2, "TicketBAIEnabled=1, TicketBAIUser='B12345678', TicketBAIPassword='clave2'");

        /// <summary>As PosCheckout.SubmitFiscal does in mode 2.</summary>
        TicketBAIFullResult CheckoutTicketBai(string no)
        {
            // SalesID is read from the header, because the two FiscalTaxHelper updates take the id
            // and not the sales number.
            int salesId = Convert.ToInt32(Header(no)["SalesID"]);
            var r = TicketBAIService.SendInvoiceWithJson(fx.ConnStr, no);
            if (r.TicketBAIResult.Success) FiscalTaxHelper.UpdateSalesHeaderTicketBAIWithJson(fx.ConnStr, salesId, r);
            else FiscalTaxHelper.UpdateSalesHeaderTicketBAIError(fx.ConnStr, salesId, r.TicketBAIResult.ErrorMessage);
            return r;
        }

        [Fact]
        public void TicketBaiSubmissionWritesTbaiCodeQrAndNumber()
        {
            TicketBaiShop();
            string no = NewSale();

            Assert.True(CheckoutTicketBai(no).TicketBAIResult.Success);

            var h = Header(no);
            Assert.Equal("Grabada", h["TicketBAIEstado"]);
            Assert.Equal("S" + Year, h["TicketBAISerie"]);
            // The TBAI code starts with the shop's CIF and today's date as ddMMyy.
            Assert.StartsWith("TBAI-B12345678-" + DateTime.Now.ToString("ddMMyy") + "-", (string)h["TicketBAITBAI"]);
            // Number and the 12.10 total appear in the QR as "&nf=<numero>&i=12.10".
            Assert.Contains("&nf=" + h["TicketBAINumero"] + "&i=12.10", (string)h["TicketBAIQR"]);
            Assert.Equal(DateTime.Now.ToString("dd-MM-yyyy"), h["TicketBAIFecha"]);
            Assert.Equal(12.10m, h["TicketBAITotal"]);

            // a 2xx reply whose estado is not Grabada registers nothing
            string url = "http://127.0.0.1:" + FiscalServersFixture.FreePort() + "/";
            var service = new HttpListener();
            service.Prefixes.Add(url);
            service.Start();
            // BeginGetContext serves exactly one request, which is all this one checkout sends.
            service.BeginGetContext(ar =>
            {
                var c = service.EndGetContext(ar);
                byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"estado\":\"Rechazada\",\"error\":\"NIF\"}");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }, null);
            // HttpListener prefixes must end with "/", while the setting is stored without it,
            // matching the fx.Url form used in the constructor.
            LocalSettings.Set("Fiscal", "TicketBAIApiUrl", url.TrimEnd('/'));
            try { Assert.False(CheckoutTicketBai(NewSale()).TicketBAIResult.Success); }
            finally { service.Close(); LocalSettings.Set("Fiscal", "TicketBAIApiUrl", fx.Url); }
        }

        [Fact]
        public void TicketBaiCancellationAnnulsTheInvoice()
        {
            TicketBaiShop();
            string no = NewSale();
            CheckoutTicketBai(no);
            // a later resend that fails leaves the serie, number and TBAI code the cancellation needs
            fx.Stop();
            try { Assert.False(TicketBAIService.ResendInvoiceBySalesNo(fx.ConnStr, no).TicketBAIResult.Success); }
            finally { fx.Start(); }

            var c = TicketBAIService.CancelInvoiceBySalesNo(fx.ConnStr, no);

            Assert.True(c.Success, c.RawResponse);
            Assert.Equal("Anulada", Header(no)["TicketBAIEstado"]);
        }

        [Fact]
        public void TicketBaiSaleLeftPendingIsSentByTheRetry()
        {
            TicketBaiShop();
            string no = NewSale();
            fx.Stop();
            try
            {
                Assert.False(CheckoutTicketBai(no).TicketBAIResult.Success);
            }
            finally { fx.Start(); }
            // The failed checkout leaves the header in ERROR, which is what the retry later picks
            // up.
            Assert.Equal("ERROR", Header(no)["TicketBAIEstado"]);

            var r = TicketBAIService.ResendInvoiceBySalesNo(fx.ConnStr, no);

            Assert.True(r.TicketBAIResult.Success, r.RawResponse);
            Assert.Equal("Grabada", Header(no)["TicketBAIEstado"]);
            // A TBAI code is written only by the successful retry.
            Assert.NotEqual(DBNull.Value, Header(no)["TicketBAITBAI"]);
        }

        // ---- Verifactu direct to the tax agency (mode 4): XAdES-signed SOAP with the shop's certificate ----

        /// <summary>The shop's certificate, made here with openssl (3DES/SHA1 PKCS#12, which Mono reads).</summary>
        void DirectShop()
        {
            // The certificate is created once per fixture data folder and reused by later mode-4
            // tests.
            string dir = Path.Combine(fx.Data, "cert");
            string pfx = Path.Combine(dir, "shop.pfx");
            if (!File.Exists(pfx))
            {
                Directory.CreateDirectory(dir);
                // The certificate's serialNumber carries the same CIF as FiscalProducerTaxID
                // below, and the export password matches FiscalCertificatePasswordEnc.
                Openssl("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=TIENDA-PRUEBA/serialNumber=B12345678 -keyout key.pem -out cert.pem", dir);
                Openssl("pkcs12 -export -inkey key.pem -in cert.pem -out shop.pfx -passout pass:clave4 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
            }
            // The PFX bytes are bound as @p0; FiscalStoreNo is explicitly cleared.
            Shop(4, @"ShopUUID='uuid-directo', FiscalProducerTaxID='B12345678', FiscalProducerName=N'Tienda Prueba SL', FiscalInstallationID='INST-1',
FiscalSoftwareName='DraveLio', FiscalStoreNo=NULL, FiscalCertificateEnabled=1, FiscalCertificatePfx=@p0, FiscalCertificatePasswordEnc='clave4'",
                File.ReadAllBytes(pfx));
        }

        static void Openssl(string args, string dir)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr to the end before WaitForExit keeps a full error pipe from blocking
            // openssl, which would otherwise hang the wait.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void DirectSubmissionIsSignedChainedAndAccepted()
        {
            DirectShop();
            // Two sales are sent in order so the second record can be checked against the first.
            string first = NewSale(), second = NewSale();

            var r1 = VerifactuDirectoService.SendInvoiceWithJson(fx.ConnStr, first);
            var r2 = VerifactuDirectoService.SendInvoiceWithJson(fx.ConnStr, second);

            Assert.True(r1.VerifactuResult.Success, r1.RawResponse);
            Assert.True(r2.VerifactuResult.Success, r2.RawResponse);
            Assert.Contains("<tikR:EstadoRegistro>Correcto</tikR:EstadoRegistro>", r2.RawResponse);
            var h = Header(second);
            Assert.Equal("OK", h["VerifactuEstado"]);
            Assert.Equal("FS-", h["VerifactuSerie"]);
            // Numbers are consecutive within serie "FS-", e.g. first 5 then second 6.
            Assert.Equal((int)Header(first)["VerifactuNumero"] + 1, h["VerifactuNumero"]);
            Assert.Contains("numserie=FS-" + h["VerifactuNumero"], (string)h["VerifactuQR"]);
            var rec = fx.Row("SELECT * FROM FiscalInvoiceRecord WHERE SalesNo=@p0", second);
            Assert.Equal("OK", rec["Status"]);
            // Chaining: the second record's PrevRecordHash equals the first record's RecordHash.
            Assert.Equal(fx.Row("SELECT RecordHash FROM FiscalInvoiceRecord WHERE SalesNo=@p0", first)[0], rec["PrevRecordHash"]);
        }

        [Fact]
        public void DirectSaleLeftPendingIsSentByTheRetryUnderItsNumber()
        {
            DirectShop();
            string no = NewSale();
            fx.Stop();
            try
            {
                Assert.Equal("ERROR", VerifactuDirectoService.SendInvoiceWithJson(fx.ConnStr, no).VerifactuResult.Estado);
            }
            finally { fx.Start(); }
            // The number is read after the failed send, so the retry can be checked to reuse it
            // instead of taking a new one.
            object numero = Header(no)["VerifactuNumero"];
            Assert.Equal("ERROR", Header(no)["VerifactuEstado"]);

            var r = VerifactuDirectoService.SendInvoiceWithJson(fx.ConnStr, no);

            Assert.True(r.VerifactuResult.Success, r.RawResponse);
            Assert.Equal("OK", Header(no)["VerifactuEstado"]);
            Assert.Equal(numero, Header(no)["VerifactuNumero"]);
        }

        // ---- fiscal subscription at start (TaxCloudSync) ----

        [Fact]
        public void StartupSyncWritesTheShopsSubscriptionIntoShopInfo()
        {
            // The server process was started with --data on this folder; this file gives it one
            // subscription keyed by the UUID that ShopInfo gets below, expiring one year from
            // today.
            File.WriteAllText(Path.Combine(fx.Data, "shops.json"), @"{""uuid-sync"": {""nif"": ""B87654321"", ""nombre_empresa"": ""Bar Sync SL"",
""active_service"": ""verifactu"", ""active_user"": ""B87654321"", ""active_key"": ""k-sync"", ""active_fecha_alta"": ""2025-01-01"",
""active_fecha_expiracion"": """ + DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") + @""", ""cuota_anual"": 120}}");
            fx.Exec("UPDATE ShopInfo SET FiscalMode=0, VerifactuEnabled=0, VerifactuUser=NULL, ShopUUID='uuid-sync'");
            // TaxCloudSync is found by name through reflection, and its RefreshFromCloudOnStartup
            // is invoked as a static method, with null as the target.
            var sync = typeof(VerifactuService).Assembly.GetType("DraveLio.TaxCloudSync").GetMethod("RefreshFromCloudOnStartup");

            sync.Invoke(null, new object[] { fx.ConnStr });

            var s = fx.Row("SELECT * FROM ShopInfo");
            // An active "verifactu" subscription switches the shop to mode 1, and active_user and
            // active_key become VerifactuUser and VerifactuPassword.
            Assert.Equal(1, s["FiscalMode"]);
            Assert.Equal(true, s["VerifactuEnabled"]);
            Assert.Equal("B87654321", s["VerifactuUser"]);
            Assert.Equal("k-sync", s["VerifactuPassword"]);
            Assert.Equal(DateTime.Today.AddYears(1), s["FiscalExpirationDate"]);

            // a UUID the register no longer has: not_found clears the fiscal data, the UUID stays
            File.WriteAllText(Path.Combine(fx.Data, "shops.json"), "{}");
            sync.Invoke(null, new object[] { fx.ConnStr });
            s = fx.Row("SELECT * FROM ShopInfo");
            Assert.Equal(0, s["FiscalMode"]);
            Assert.Equal("uuid-sync", s["ShopUUID"]);
        }

        // ---- SMS gateway ----

        [Fact]
        public void SmsIsRecordedByTheGateway()
        {
            string msg;
            Assert.True(SmsGatewayHelper.SendSms(fx.Url + "/sms/send", "tienda", "pw", "600111222", "Prueba SMS", 5000, out msg), msg);

            // The server lists every SMS it received; the check looks for this message's user,
            // phone and text together in one JSON fragment.
            string list = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(fx.Url + "/sms/messages");
            Assert.Contains("\"user\":\"tienda\",\"phone\":\"600111222\",\"message\":\"Prueba SMS\"", list);
        }
    }
}
