/*
 * Serves GET and POST endpoints for the Obsaren settings only after the online activation check
 * allows a start. Otherwise it writes the status to stderr and exits with code 1.
 */
using AltaRia.Models;
using AltaRia.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<DbSettingsStore>();
builder.Services.AddSingleton<ActivationService>();
var app = builder.Build();

// The service only starts on a device that the activation server reports as registered.
var activation = await app.Services.GetRequiredService<ActivationService>().CheckOnlineAsync();
if (!activation.CanStart)
{
    Console.Error.WriteLine($"Activation {activation.Status}: {activation.Message} (device {activation.DeviceId})");
    return 1;
}

var store = app.Services.GetRequiredService<DbSettingsStore>();
app.MapGet("/api/settings", () => store.Get());
// The reply is read back from the store after saving, not echoed from the request.
app.MapPost("/api/settings", (ObsarenSettings settings) => { store.Save(settings); return store.Get(); });
app.Run();
return 0;
