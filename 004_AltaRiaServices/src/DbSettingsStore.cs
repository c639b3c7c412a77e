/*
 * Builds the database-connection and receipt-printer settings by merging three sources: a
 * key=value dbconfig file found near the app, the "Obsaren" configuration section, and a JSON file
 * under Data in the content root. Get reads every source on each call, with no caching, so edits
 * show on the next call. Save normalizes non-positive numbers and writes only printer, timeout and
 * encryption fields to the JSON file Get reads back. A shared lock keeps Get and Save on one
 * instance from overlapping.
 */
using AltaRia.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace AltaRia.Services;

public class DbSettingsStore
{
    private readonly IConfiguration _config;
    private readonly IWebHostEnvironment _env;
    private readonly string _file;
    /// <summary>
    /// Serializes access only within this instance; it does not coordinate with other instances or
    /// processes.
    /// </summary>
    private readonly object _lock = new();

    public DbSettingsStore(IConfiguration config, IWebHostEnvironment env)
    {
        _config = config;
        _env = env;
        // Created here so File.WriteAllText in Save does not fail on a missing Data directory.
        Directory.CreateDirectory(Path.Combine(_env.ContentRootPath, "Data"));
        _file = Path.Combine(_env.ContentRootPath, "Data", "obsaren-settings.json");
    }

    public ObsarenSettings Get()
    {
        lock (_lock)
        {
            // The precedence is dbconfig file for the connection, then the "Obsaren" section for
            // encryption, timeout, port and width, then the local settings file for the printer
            // address, port and width only.
            var fromDb = ReadDbConfigSettings() ?? new ObsarenSettings();
            var defaults = _config.GetSection("Obsaren").Get<ObsarenSettings>() ?? new ObsarenSettings();
            // Encryption flags come from app configuration even when dbconfig was found, replacing
            // the values ReadDbConfigSettings set.
            fromDb.Encrypt = defaults.Encrypt;
            fromDb.TrustServerCertificate = defaults.TrustServerCertificate;
            // Zero or a negative value from the "Obsaren" section falls back to the built-in
            // value, so a missing key in the app configuration still gives 5 seconds, port 9100
            // and 80 mm paper.
            fromDb.TimeoutSeconds = defaults.TimeoutSeconds <= 0 ? 5 : defaults.TimeoutSeconds;
            fromDb.BudgetPrinterPort = defaults.BudgetPrinterPort <= 0 ? 9100 : defaults.BudgetPrinterPort;
            fromDb.PaperWidthMm = defaults.PaperWidthMm <= 0 ? 80 : defaults.PaperWidthMm;

            if (File.Exists(_file))
            {
                // A file that cannot be read or parsed is skipped, and the values merged so far
                // are returned.
                try
                {
                    var json = File.ReadAllText(_file);
                    var overrideData = JsonSerializer.Deserialize<ObsarenSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (overrideData is not null)
                    {
                        // The IP is replaced unconditionally, so a file with no IP clears it to
                        // empty. Port and width keep earlier values unless the file holds a
                        // positive number.
                        fromDb.BudgetPrinterIp = overrideData.BudgetPrinterIp ?? "";
                        if (overrideData.BudgetPrinterPort > 0) fromDb.BudgetPrinterPort = overrideData.BudgetPrinterPort;
                        if (overrideData.PaperWidthMm > 0) fromDb.PaperWidthMm = overrideData.PaperWidthMm;
                    }
                }
                catch { }
            }

            return fromDb;
        }
    }

    public void Save(ObsarenSettings settings)
    {
        lock (_lock)
        {
            // Server, database, user and password are not copied, so connection details from
            // dbconfig are not written to the JSON file.
            var safeSettings = new ObsarenSettings
            {
                BudgetPrinterIp = settings.BudgetPrinterIp ?? "",
                BudgetPrinterPort = settings.BudgetPrinterPort <= 0 ? 9100 : settings.BudgetPrinterPort,
                PaperWidthMm = settings.PaperWidthMm <= 0 ? 80 : settings.PaperWidthMm,
                TimeoutSeconds = settings.TimeoutSeconds <= 0 ? 5 : settings.TimeoutSeconds,
                Encrypt = settings.Encrypt,
                TrustServerCertificate = settings.TrustServerCertificate
            };

            var json = JsonSerializer.Serialize(safeSettings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_file, json);
        }
    }

    private ObsarenSettings? ReadDbConfigSettings()
    {
        var path = FindDbConfigPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

        // Keys match case-insensitively, and a repeated key keeps its last value.
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            var idx = line.IndexOf('=');
            // Skips lines with no '=' or an empty key. Only the first '=' splits, so "Pwd=a=b"
            // gives the value "a=b".
            if (idx <= 0) continue;
            kv[line[..idx].Trim()] = line[(idx + 1)..].Trim();
        }

        // Aliases are tried in the listed order, so when both Server and Host are present, Server
        // wins.
        var server = GetFirst(kv, "Server", "SqlServer", "DataSource", "Host");
        var db = GetFirst(kv, "Database", "DB", "InitialCatalog");
        var user = GetFirst(kv, "User", "UserID", "Uid", "Username");
        var passwordRaw = GetFirst(kv, "Password", "Pwd");
        var password = DecodePassword(passwordRaw);

        // Without both a server and a database, the whole file is ignored and Get starts from a
        // new settings object.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(db)) return null;

        return new ObsarenSettings
        {
            SqlServer = server,
            Database = db,
            User = user,
            Password = password,
            Encrypt = false,
            TrustServerCertificate = true,
            TimeoutSeconds = 5,
            BudgetPrinterPort = 9100,
            PaperWidthMm = 80
        };
    }

    private string FindDbConfigPath()
    {
        // Trailing separators are trimmed because Directory.GetParent on "C:\app\" returns
        // "C:\app" itself rather than "C:\".
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var contentRoot = _env.ContentRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var curDir = Directory.GetCurrentDirectory().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Parent directories come before the directories themselves, so a dbconfig one level up
        // wins over one beside the app.
        var candidates = new[]
        {
            Path.Combine(Directory.GetParent(baseDir)?.FullName ?? baseDir, "dbconfig"),
            Path.Combine(Directory.GetParent(contentRoot)?.FullName ?? contentRoot, "dbconfig"),
            Path.Combine(Directory.GetParent(curDir)?.FullName ?? curDir, "dbconfig"),
            Path.Combine(AppContext.BaseDirectory, "dbconfig"),
            Path.Combine(_env.ContentRootPath, "dbconfig"),
            Path.Combine(Directory.GetCurrentDirectory(), "dbconfig")
        };

        // Distinct drops repeats when the base directory, content root and current directory
        // coincide. Returns empty when no candidate exists.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists) ?? "";
    }

    private static string GetFirst(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
            if (map.TryGetValue(key, out var value)) return value;
        return "";
    }

    private static string DecodePassword(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        try
        {
            // Text that is not valid Base64, such as one containing '$', throws here and is
            // returned unchanged. A decode that yields an empty string also falls back to the raw
            // text.
            var bytes = Convert.FromBase64String(raw);
            var decoded = System.Text.Encoding.UTF8.GetString(bytes);
            if (!string.IsNullOrEmpty(decoded)) return decoded;
        }
        catch { }
        return raw;
    }
}
