/*
 * Runs the QR menu web service in-process on a real Kestrel port against a fresh SQL Server
 * database and checks its cart, submit and delivery endpoints over HTTP. QrHost, the class
 * fixture, writes the dbconfig the service reads, seeds a print group, a printer, a category, two
 * products and a delivery zone, starts the server, and offers SQL and JSON request helpers. All
 * tests share that one host, so each takes a new desk from NewDesk to keep carts and holds apart.
 * Results are checked in the JSON responses and in the tables the service writes, and the delivery
 * code is read back from MailDev.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Xunit;

namespace QRmenuService.Tests;

// Starts the QR menu service on a free local port against a database of its own on the SQL
// Server stand-in at 127.0.0.1,SQL_PORT (default 14330). Mail goes to the SMTP server at
// SMTP_PORT (default 1025), which MailDev lists on MAILDEV_PORT (default 1080).
public sealed class QrHost : IDisposable
{
    static readonly string SqlPort = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
    public static readonly string MailApi = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("MAILDEV_PORT") ?? "1080") + "/api/email";
    /// <summary>
    /// Eight hex characters of a new GUID name this host's database, so separate runs do not share
    /// data.
    /// </summary>
    readonly string _db = "QrMenuTests" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// The trailing slash of AppContext.BaseDirectory is trimmed so that GetParent gives the folder
    /// above the base directory, not the base directory itself.
    /// </summary>
    readonly string _dbconfig = Path.Combine(Directory.GetParent(AppContext.BaseDirectory.TrimEnd('/'))!.FullName, "dbconfig");
    readonly WebApplicationFactory<Program> _factory;
    readonly HttpClient _client;
    int _lastDesk;
    /// <summary>
    /// Ids of the two seeded products, read back through SCOPE_IDENTITY.
    /// </summary>
    public readonly int Paella, Sangria;

    string Cs => $"Server=127.0.0.1,{SqlPort};Database={_db};User Id=sa;Password=Sa12345;Encrypt=false";

    public QrHost()
    {
        // DbSettingsStore takes the dbconfig one folder above the program first.
        File.WriteAllText(_dbconfig, $"Server=127.0.0.1,{SqlPort}\r\nDatabase={_db}\r\nUser=sa\r\nPassword=Sa12345\r\n");
        // Print group 1 and its printer: the products point at the group through ProductPrinter
        // "1", and the submit test expects KitchenPrinter in the queued task.
        Exec("INSERT INTO dbo.PrintGroup(PrintGroupID, GroupName) VALUES(@id, @n)", ("@id", 1), ("@n", "Cocina"));
        Exec("INSERT INTO dbo.PrintGroupPrinter(ID, PrintGroupID, PrinterName) VALUES(@id, @g, @p)", ("@id", 1), ("@g", 1), ("@p", "KitchenPrinter"));
        // The same batch inserts the category and returns its identity, which both products use.
        int cat = Convert.ToInt32(Scalar("INSERT INTO dbo.Articuloclase(ClaseName, Orden, Activo) VALUES(@n, @o, @a); SELECT CAST(SCOPE_IDENTITY() AS int);", ("@n", "Platos"), ("@o", 1), ("@a", true)));
        // Prices include the 10 % tax: 12.10 is 11.00 before tax and 4.40 is 4.00; allergens are
        // ";"-separated codes.
        Paella = Product("Paella", 12.10m, cat, "gluten;crustaceos");
        Sangria = Product("Sangria", 4.40m, cat, "sulfitos");
        Exec("INSERT INTO dbo.DomicilioAddressZone(ZoneID, ZoneName, PostCode, DeliveryFee, IsActive, SortNo) VALUES(@id, @n, @pc, @fee, @a, @s)",
            ("@id", 1), ("@n", "Centro"), ("@pc", "28001"), ("@fee", 2.50m), ("@a", true), ("@s", 1));

        // Port 0 lets the system choose a free port, and the SMTP port setting points the service
        // at the test mail server.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseUrls("http://127.0.0.1:0")
            .UseSetting("QrMenu:SmtpPort", Environment.GetEnvironmentVariable("SMTP_PORT") ?? "1025"));
        // UseKestrel makes the factory listen on a real port instead of the in-memory test server;
        // the client is created after the server has started.
        _factory.UseKestrel();
        _factory.StartServer();
        _client = _factory.CreateClient();
    }

    public void Dispose()
    {
        // Disposing the factory stops the hosted service, and the dbconfig written by the
        // constructor is removed afterwards.
        _factory.Dispose();
        File.Delete(_dbconfig);
    }

    int Product(string name, decimal price, int cat, string allergens) => Convert.ToInt32(Scalar(
        "INSERT INTO dbo.Articulo(ProductName, UnitPrice, Tax, CategoryID, ProductPrinter, Discontinued, AllergenIDs) VALUES(@n, @p, @t, @c, @pr, @d, @al); SELECT CAST(SCOPE_IDENTITY() AS int);",
        ("@n", name), ("@p", price), ("@t", 10m), ("@c", cat), ("@pr", "1"), ("@d", false), ("@al", allergens)));

    public int NewDesk()
    {
        // Interlocked gives every call a new id (1, 2, 3…) even when tests run at the same time;
        // the desk gets DeskNo "T" plus that id and Status 0.
        int id = Interlocked.Increment(ref _lastDesk);
        Exec("INSERT INTO dbo.DeskTable(DeskID, DeskNo, ZonaName, GuestCount, Status) VALUES(@d, @n, @z, @g, @s)",
            ("@d", id), ("@n", "T" + id), ("@z", "Sala"), ("@g", 2), ("@s", 0));
        return id;
    }

    /// <summary>
    /// Convert.ToInt32 gives 0 when the desk has no row and throws when CurrentHoldID is NULL.
    /// </summary>
    public int HoldOf(int desk) => Convert.ToInt32(Scalar("SELECT CurrentHoldID FROM dbo.DeskTable WHERE DeskID=@d", ("@d", desk)));

    /// <summary>
    /// Runs a statement and discards its result.
    /// </summary>
    public void Exec(string sql, params (string, object)[] ps) => Scalar(sql, ps);

    /// <summary>
    /// The first column of the first row, or null when the statement returns no rows.
    /// </summary>
    public object Scalar(string sql, params (string, object)[] ps) => Rows(sql, ps).FirstOrDefault()?.Values.First();

    public List<Dictionary<string, object>> Rows(string sql, params (string, object)[] ps)
    {
        using var conn = new SqlConnection(Cs);
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        using var rd = cmd.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (rd.Read())
            rows.Add(Enumerable.Range(0, rd.FieldCount).ToDictionary(rd.GetName, i => rd.GetValue(i)));
        return rows;
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Send(string path, object body = null)
    {
        // A null body sends a GET; any other body is POSTed as JSON.
        var res = body == null ? await _client.GetAsync(path) : await _client.PostAsJsonAsync(path, body);
        // The body is parsed as JSON whatever the status, so tests can read error messages too.
        return (res.StatusCode, await res.Content.ReadFromJsonAsync<JsonElement>());
    }

    public async Task<JsonElement> Ok(string path, object body = null)
    {
        var (status, json) = await Send(path, body);
        // On failure the message carries the path, the status and the body.
        Assert.True(status == HttpStatusCode.OK, path + " -> " + status + " " + json);
        return json;
    }
}

public class QrMenuTests : IClassFixture<QrHost>
{
    readonly QrHost _h;

    public QrMenuTests(QrHost h) => _h = h;

    /// <summary>
    /// Adds Paella and Sangria to the desk's cart in one call and returns the hold the desk then
    /// points to.
    /// </summary>
    async Task<int> AddTwo(int desk, decimal paellaQty, decimal sangriaQty)
    {
        await _h.Ok("/api/qr/cart/add", new { deskId = desk, items = new[] { new { productId = _h.Paella, qty = paellaQty }, new { productId = _h.Sangria, qty = sangriaQty } } });
        return _h.HoldOf(desk);
    }

    [Fact]
    public async Task CartLines_AreAddedChangedDeletedAndRead()
    {
        int desk = _h.NewDesk();
        var added = await _h.Ok("/api/qr/cart/add", new { deskId = desk, items = new[] { new { productId = _h.Paella, qty = 1m }, new { productId = _h.Sangria, qty = 2m } } });
        int hold = _h.HoldOf(desk);
        Assert.True(hold > 0);
        var lines = added.GetProperty("addedLines");
        // addedLines follows the order of the posted items.
        int paella = lines[0].GetProperty("cartId").GetInt32(), sangria = lines[1].GetProperty("cartId").GetInt32();
        // Sangria: 2 x 4.40 = 8.80.
        Assert.Equal(8.80m, lines[1].GetProperty("lineTotal").GetDecimal());

        await _h.Ok("/api/qr/cart/qty", new { cartId = paella, deskId = desk, holdId = hold, qty = 3m });
        await _h.Ok("/api/qr/cart/remark", new { cartId = paella, deskId = desk, holdId = hold, itemRemark = "sin gambas" });
        await _h.Ok("/api/qr/cart/delete", new { cartId = sangria, deskId = desk, holdId = hold });

        var line = Assert.Single((await _h.Ok($"/api/qr/cart?deskId={desk}&holdId={hold}")).EnumerateArray());
        Assert.Equal(3m, line.GetProperty("qty").GetDecimal());
        Assert.Equal("sin gambas", line.GetProperty("itemRemark").GetString());
        // Paella: 3 x 12.10 = 36.30 with tax, and 3 x 11.00 = 33.00 without it.
        Assert.Equal(36.30m, line.GetProperty("lineTotal").GetDecimal());
        Assert.Equal(33.00m, line.GetProperty("lineSubtotal").GetDecimal());
        Assert.Equal("gluten;crustaceos", line.GetProperty("allergenCodes").GetString());

        var version = await _h.Ok($"/api/qr/cart/version?deskId={desk}&holdId={hold}");
        // The four changes (add, qty, remark and delete) leave the version at 4.
        Assert.Equal(4, version.GetProperty("cartVersion").GetInt32());
        Assert.Equal(1, version.GetProperty("itemCount").GetInt32());
        Assert.Equal(36.30m, version.GetProperty("totalAmount").GetDecimal());
    }

    [Fact]
    public async Task SubmittedOrder_IsHeldForTheDeskAndQueuedForTheKitchen()
    {
        int desk = _h.NewDesk();
        int hold = await AddTwo(desk, 2m, 1m);

        var res = await _h.Ok("/api/qr/order/submit", new { deskId = desk, holdId = hold });
        Assert.Equal(hold, res.GetProperty("holdId").GetInt32());

        var details = _h.Rows("SELECT ProductName, Qty, LineTotal, isprint FROM dbo.HoldDetail WHERE HoldID=@h ORDER BY OrderNo", ("@h", hold));
        Assert.Equal(new[] { "Paella", "Sangria" }, details.Select(r => (string)r["ProductName"]));
        Assert.Equal(2m, (decimal)details[0]["Qty"]);
        // 2 x 12.10 = 24.20; with one Sangria at 4.40, the hold totals 28.60.
        Assert.Equal(24.20m, (decimal)details[0]["LineTotal"]);
        Assert.All(details, r => Assert.True((bool)r["isprint"]));
        Assert.Equal(28.60m, (decimal)_h.Scalar("SELECT GrandTotal FROM dbo.HoldHeader WHERE HoldID=@h AND DeskID=@d", ("@h", hold), ("@d", desk)));
        // After a submit, the desk's status is 2 and its QR cart rows are gone.
        Assert.Equal(2, Convert.ToInt32(_h.Scalar("SELECT Status FROM dbo.DeskTable WHERE DeskID=@d", ("@d", desk))));
        Assert.Equal(0, Convert.ToInt32(_h.Scalar("SELECT COUNT(1) FROM dbo.QRCart WHERE DeskID=@d", ("@d", desk))));

        // Among all the tasks in the shared database, this one is found by its id, which equals
        // the hold id.
        var task = _h.Rows("SELECT Data FROM dbo.Printtask ORDER BY ID")
            .Select(r => JsonDocument.Parse((string)r["Data"]).RootElement)
            .Single(j => j.GetProperty("id").GetInt32() == hold);
        Assert.Equal("kitchen", task.GetProperty("cmd").GetString());
        Assert.Equal("T" + desk, task.GetProperty("deskName").GetString());
        Assert.Equal("KitchenPrinter", task.GetProperty("printers")[0].GetProperty("PrinterName").GetString());
        Assert.Equal(new[] { "Paella", "Sangria" }, task.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("ProductName").GetString()));
    }

    [Fact]
    public async Task SubmitForAnotherHold_IsRefusedAsTableChanged()
    {
        int desk = _h.NewDesk();
        int hold = await AddTwo(desk, 1m, 1m);

        // A hold id 1000 above the desk's current one does not match it.
        var (status, body) = await _h.Send("/api/qr/order/submit", new { deskId = desk, holdId = hold + 1000 });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("TABLE_CHANGED", body.GetProperty("message").GetString());
        // The refused submit wrote no detail rows for the real hold.
        Assert.Equal(0, Convert.ToInt32(_h.Scalar("SELECT COUNT(1) FROM dbo.HoldDetail WHERE HoldID=@h", ("@h", hold))));
    }

    [Fact]
    public async Task ClearedCart_IsEmptyWithANewVersion()
    {
        int desk = _h.NewDesk();
        int hold = await AddTwo(desk, 1m, 1m);

        // The desk goes in the query string, and the empty body makes Send use POST.
        await _h.Ok($"/api/qr/cart/clear?deskId={desk}", new { });

        Assert.Empty((await _h.Ok($"/api/qr/cart?deskId={desk}&holdId={hold}")).EnumerateArray());
        var version = await _h.Ok($"/api/qr/cart/version?deskId={desk}&holdId={hold}");
        // An add followed by a clear gives version 2.
        Assert.Equal(2, version.GetProperty("cartVersion").GetInt32());
        Assert.Equal(0, version.GetProperty("itemCount").GetInt32());
    }

    [Fact]
    public async Task DomicilioBootstrapAndZones_ComeFromTheDatabase()
    {
        var boot = await _h.Ok("/api/qr/domicilio/bootstrap");
        Assert.True(boot.GetProperty("enabled").GetBoolean());
        Assert.Contains("Platos", boot.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("categoryName").GetString()));
        // The distinct allergen codes of both products, sorted: crustaceos, gluten, sulfitos.
        Assert.Equal(new[] { "crustaceos", "gluten", "sulfitos" }, boot.GetProperty("allergens").EnumerateArray().Select(a => a.GetString()));
        // The config sent to the page has no smtpPassword property.
        Assert.False(boot.GetProperty("config").TryGetProperty("smtpPassword", out _));

        var zone = Assert.Single((await _h.Ok("/api/qr/domicilio/zones")).EnumerateArray());
        Assert.Equal("28001", zone.GetProperty("postCode").GetString());
        Assert.Equal(2.50m, zone.GetProperty("deliveryFee").GetDecimal());
    }

    [Fact]
    public async Task DeliveryCode_ArrivesByMail()
    {
        // A fresh address for each run singles out this test's mail among any others in MailDev.
        string email = "guest" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

        var res = await _h.Ok("/api/qr/domicilio/send-code", new { email });
        Assert.True(res.GetProperty("sent").GetBoolean());

        using var http = new HttpClient();
        JsonElement mail = default;
        // Polls MailDev up to 50 times, 200 ms apart (about 10 s), until a mail to this address
        // shows up; a default JsonElement has ValueKind Undefined.
        for (int i = 0; i < 50 && mail.ValueKind == JsonValueKind.Undefined; i++)
        {
            await Task.Delay(200);
            mail = (await http.GetFromJsonAsync<JsonElement>(QrHost.MailApi)).EnumerateArray()
                .FirstOrDefault(m => m.GetProperty("to")[0].GetProperty("address").GetString() == email);
        }
        Assert.NotEqual(JsonValueKind.Undefined, mail.ValueKind);
        // Only the shape of the code is checked: six digits.
        Assert.Matches(new Regex(@"código de verificación es: \d{6}"), mail.GetProperty("text").GetString());
    }

    [Fact]
    public async Task EmptyEmail_GetsTheMethodsOwnError()
    {
        var (status, body) = await _h.Send("/api/qr/domicilio/send-code", new { email = "" });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        // For an empty address the endpoint answers 400 with its own validation message.
        Assert.Equal("邮箱格式不正确。", body.GetProperty("message").GetString());
    }
}
