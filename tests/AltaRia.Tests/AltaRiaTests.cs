/*
 * Tests how the AltaRia web app starts and how DbSettingsStore combines its settings sources. One
 * test launches the built app as a child process in an empty working folder. It expects exit code
 * 1, an error beginning "Activation ", and no "Now listening" output. The other tests use NewApp
 * to build a WebApplicationBuilder in a temporary folder with chosen Obsaren configuration values.
 * They check which source wins for each value: a dbconfig file one level above the content root,
 * the configuration section, or a JSON file under Data.
 */
using System.Diagnostics;
using System.Text;
using Xunit;
using AltaRia.Models;
using AltaRia.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace AltaRia.Tests;

public class AltaRiaTests
{
    // A fresh folder holds the app's content root in app\, so a dbconfig written beside app\ is
    // the one a pda\ install finds one level up.
    private static WebApplicationBuilder NewApp(Dictionary<string, string?> obsaren)
    {
        var root = Directory.CreateTempSubdirectory("altaria").FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = app });
        // Each key gets the "Obsaren:" prefix so it lands in that configuration section, e.g.
        // "TimeoutSeconds" becomes "Obsaren:TimeoutSeconds".
        builder.Configuration.AddInMemoryCollection(obsaren.ToDictionary(kv => "Obsaren:" + kv.Key, kv => kv.Value));
        return builder;
    }

    [Fact]
    public async Task StartStopsWhenActivationRefuses()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "AltaRia.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            WorkingDirectory = Directory.CreateTempSubdirectory("altaria").FullName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Standard error is read at the same time as standard output, so a child that fills the
        // unread pipe cannot block while the test waits on the other one.
        var err = p.StandardError.ReadToEndAsync();
        var output = await p.StandardOutput.ReadToEndAsync();
        // The 60-second token makes the wait throw if the app keeps running instead of stopping.
        await p.WaitForExitAsync(new CancellationTokenSource(60_000).Token);

        Assert.Equal(1, p.ExitCode);
        Assert.StartsWith("Activation ", await err);
        Assert.DoesNotContain("Now listening", output);
    }

    [Fact]
    public void GetTakesConnectionFromDbconfigThenSectionThenLocalFile()
    {
        var builder = NewApp(new()
        {
            ["Encrypt"] = "true",
            ["TrustServerCertificate"] = "false",
            ["TimeoutSeconds"] = "12",
            ["BudgetPrinterPort"] = "9200",
            ["PaperWidthMm"] = "58",
        });
        var app = builder.Environment.ContentRootPath;
        // The lines 001's FormConfig writes, the password in the Base64 its helper falls back to.
        File.WriteAllLines(Path.Combine(app, "..", "dbconfig"), new[]
        {
            "Version=2", "Server=127.0.0.1,14330", "Database=Obsaren_Lite", "User=sa",
            "Password=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")),
        });
        // The test never creates the Data folder it writes into next, so the store is built first
        // and that folder must exist afterwards.
        var store = new DbSettingsStore(builder.Configuration, builder.Environment);
        File.WriteAllText(Path.Combine(app, "Data", "obsaren-settings.json"),
            "{\"BudgetPrinterIp\":\"127.0.0.1\",\"BudgetPrinterPort\":0,\"PaperWidthMm\":76,\"TimeoutSeconds\":30}");

        var s = store.Get();

        // Server, database, user and password all come from dbconfig, and the Base64 password is
        // read back as "secret".
        Assert.Equal(("127.0.0.1,14330", "Obsaren_Lite", "sa", "secret"), (s.SqlServer, s.Database, s.User, s.Password));
        Assert.True(s.Encrypt);
        Assert.False(s.TrustServerCertificate);
        // The section wins for timeout (12 over the file's 30) and port (9200 over 0). The local
        // file wins for paper width (76 over 58) and supplies the printer IP, which the section
        // lacks.
        Assert.Equal(12, s.TimeoutSeconds);
        Assert.Equal(9200, s.BudgetPrinterPort);
        Assert.Equal(76, s.PaperWidthMm);
        Assert.Equal("127.0.0.1", s.BudgetPrinterIp);
    }

    [Fact]
    public void SaveThenGetReadsPrinterBackAndZeroPortBecomes9100()
    {
        var builder = NewApp(new() { ["BudgetPrinterPort"] = "9200" });
        var store = new DbSettingsStore(builder.Configuration, builder.Environment);

        // After Save, Get returns 9100 for the saved zero port, not the section's 9200.
        store.Save(new ObsarenSettings { BudgetPrinterIp = "127.0.0.1", BudgetPrinterPort = 0, PaperWidthMm = 58 });
        var s = store.Get();

        Assert.Equal(("127.0.0.1", 9100, 58), (s.BudgetPrinterIp, s.BudgetPrinterPort, s.PaperWidthMm));
    }
}
