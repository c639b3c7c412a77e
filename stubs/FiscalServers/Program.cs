// Stand-in for the outside servers that 002_DraveLio calls (not the real services). One local HTTP server, one path per service:
//   POST /v2/                                                 Verifactu web API (VerifactuService)
//   POST /wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP  the tax agency's Verifactu SOAP service (VerifactuDirectoService)
//   POST /factura/alta, /factura/anulacion                    TicketBAI (TicketBAIService)
//   GET  /declaracion_fiscal_api.asp, /vfmaxno_get.php; POST /vfmaxno_save.php   fiscal subscription and max numbers (TaxCloudSync)
//   POST /sms/send, GET /sms/messages                         SMS gateway (SmsGatewayHelper)
// Usage: FiscalServers --port 5244 --data DIR [--shops shops.json]
// Every answer is computed from the request and from what earlier requests left in DIR/state.json.
// The maker's licence server has no stand-in here: its URL stays unreachable, so no licence check can pass.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using FiscalServers;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string data = opt.GetValueOrDefault("data", Path.Combine(Path.GetTempPath(), "fiscal-servers"));
Directory.CreateDirectory(data);
Api.State = Store.Load(Path.Combine(data, "state.json"));
string shops = opt.GetValueOrDefault("shops", Path.Combine(data, "shops.json"));
string smsLog = Path.Combine(data, "sms.jsonl");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + opt.GetValueOrDefault("port", "5244"));

app.MapPost("/v2/", async (HttpRequest r) => Invoices.Verifactu(await Body(r), r.Headers.Authorization.ToString()));
app.MapPost("/factura/alta", async (HttpRequest r) => Invoices.TicketBaiAlta(await Body(r)));
app.MapPost("/factura/anulacion", async (HttpRequest r) => Invoices.TicketBaiAnulacion(await Body(r)));
app.MapPost("/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP", async (HttpRequest r) => Aeat.Suministro(await Body(r)));

// Fiscal subscription of a shop, looked up by its UUID in the dealer's register (--shops: {"uuid": {"nif":..,"nombre_empresa":..,
// "active_service": verifactu|tkbai|noverifactu|verifactudirecto, "active_user":.., "active_key":.., "active_fecha_alta": "yyyy-MM-dd",
// "active_fecha_expiracion": "yyyy-MM-dd", "cuota_anual":.., "numero_tienda":..}}); days left, expiry and max numbers are computed.
app.MapGet("/declaracion_fiscal_api.asp", (string uuid, string key) =>
{
    if (string.IsNullOrWhiteSpace(key)) return Api.Json(401, new { ok = false, message = "key_required" });
    var reg = File.Exists(shops) ? JsonNode.Parse(File.ReadAllText(shops)) : null;
    if (string.IsNullOrWhiteSpace(uuid) || reg?[uuid.Trim()] is not JsonObject s) return Api.Json(404, new { ok = false, message = "not_found" });
    var o = JsonNode.Parse(s.ToJsonString()).AsObject();
    DateTime exp = DateTime.TryParse((string)o["active_fecha_expiracion"], out var e) ? e : DateTime.MinValue;
    string service = ((string)o["active_service"] ?? "").ToLowerInvariant();
    int[] max = Api.MaxNo(uuid.Trim());
    o["ok"] = true; o["message"] = "OK"; o["uuid_tienda"] = uuid.Trim();
    o["days_left"] = Math.Max(0, (exp.Date - DateTime.Today).Days); o["is_expired"] = exp.Date < DateTime.Today;
    o["server_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    o[service + "_enabled"] = true; o[service + "_user"] = (string)o["active_user"]; o[service + "_key"] = (string)o["active_key"];
    o["maxfs"] = max[0]; o["maxfc"] = max[1];
    return Api.Json(200, o);
});
app.MapGet("/vfmaxno_get.php", (string shop_uuid) =>
{
    int[] max = Api.MaxNo((shop_uuid ?? "").Trim());
    return max[0] + max[1] == 0 ? Api.Json(404, new { ok = false, message = "not_found" })
        : Api.Json(200, new { ok = true, shop_uuid, maxfs = max[0], maxfc = max[1] });
});
app.MapPost("/vfmaxno_save.php", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string uuid = f["shop_uuid"].ToString().Trim();
    if (uuid == "") return Api.Json(400, new { ok = false, message = "shop_uuid_required" });
    int[] max = Api.SaveMaxNo(uuid, int.TryParse(f["maxfs"], out int fs) ? fs : 0, int.TryParse(f["maxfc"], out int fc) ? fc : 0);
    return Api.Json(200, new { ok = true, shop_uuid = uuid, maxfs = max[0], maxfc = max[1] });
});

// SMS gateway: each message is appended to DIR/sms.jsonl; /sms/messages lists them.
app.MapPost("/sms/send", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string phone = f["phone"].ToString().Trim(), message = f["message"].ToString();
    if (phone == "" || message == "") return Api.Json(400, new { ok = false, error = phone == "" ? "phone_required" : "message_required" });
    string user = r.Headers.Authorization.ToString().StartsWith("Basic ")
        ? Encoding.UTF8.GetString(Convert.FromBase64String(r.Headers.Authorization.ToString()[6..])).Split(':')[0] : "";
    lock (Api.State)
    {
        int id = File.Exists(smsLog) ? File.ReadAllLines(smsLog).Length + 1 : 1;
        File.AppendAllText(smsLog, JsonSerializer.Serialize(new { id, time = DateTime.Now, user, phone, message }, Api.Opts) + "\n");
        return Api.Json(200, new { ok = true, id, phone, length = message.Length });
    }
});
app.MapGet("/sms/messages", () => Results.Text("[" + string.Join(",", File.Exists(smsLog) ? File.ReadAllLines(smsLog) : []) + "]", "application/json"));

app.Start();
Console.WriteLine("FiscalServers listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();

static async Task<string> Body(HttpRequest r) { using var sr = new StreamReader(r.Body, Encoding.UTF8); return await sr.ReadToEndAsync(); }
