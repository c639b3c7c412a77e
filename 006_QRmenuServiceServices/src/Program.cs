using AltaRia.Services;
using QRmenuService.Models;
using QRmenuService.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<DbSettingsStore>();
builder.Services.AddSingleton<SqlConnectionFactory>();
builder.Services.AddSingleton<ObsarenRepository>();
var app = builder.Build();

// The repository's own refusals (empty cart, bad e-mail, TABLE_CHANGED ...) go back to the page
// as 400 with their message.
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (InvalidOperationException ex)
    {
        // Only InvalidOperationException becomes 400. Any other exception passes on to the host's
        // default handling.
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { ok = false, message = ex.Message });
    }
});

// deskId and holdId come from the query string; a request lacking either is refused with 400 by
// binding, before the repository runs.
app.MapGet("/api/qr/cart/version", (int deskId, int holdId, ObsarenRepository r) => r.QrCartVersionAsync(deskId, holdId));
app.MapGet("/api/qr/cart", (int deskId, int holdId, ObsarenRepository r) => r.QrCartAsync(deskId, holdId));
app.MapPost("/api/qr/cart/add", (QrCartAddRequest req, ObsarenRepository r) => r.AddQrCartItemsAsync(req));
app.MapPost("/api/qr/cart/qty", (QrCartUpdateQtyRequest req, ObsarenRepository r) => r.UpdateQrCartQtyAsync(req));
app.MapPost("/api/qr/cart/remark", (QrCartUpdateRemarkRequest req, ObsarenRepository r) => r.UpdateQrCartRemarkAsync(req));
app.MapPost("/api/qr/cart/delete", (QrCartDeleteRequest req, ObsarenRepository r) => r.DeleteQrCartLineAsync(req));
// deskId is a plain int, so it binds from the query string on this POST too, not from the body.
app.MapPost("/api/qr/cart/clear", (int deskId, ObsarenRepository r) => r.ClearQrCartAsync(deskId));
// Success carries ok = true next to the hold id, the same shape as the ok = false body that
// refusals get.
app.MapPost("/api/qr/order/submit", async (QrSubmitOrderRequest req, ObsarenRepository r) => new { ok = true, holdId = await r.SubmitQrOrderAsync(req) });
app.MapGet("/api/qr/domicilio/bootstrap", (ObsarenRepository r) => r.QrDomicilioBootstrapAsync());
app.MapGet("/api/qr/domicilio/zones", (ObsarenRepository r) => r.DomicilioZonesAsync());
app.MapPost("/api/qr/domicilio/send-code", (DomicilioSendCodeRequest req, ObsarenRepository r) => r.DomicilioSendCodeAsync(req));
app.MapPost("/api/qr/domicilio/smtp-test", (ObsarenRepository r) => r.TestDomicilioSmtpAsync());
app.Run();
