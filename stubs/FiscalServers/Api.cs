// Stand-in for the outside servers of 002_DraveLio (not the real services): shared state and JSON helpers.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FiscalServers;

/// <summary>What earlier requests left: last numbers per series, issued invoices and their state, max numbers per shop.</summary>
public class Store
{
    public Dictionary<string, int> Counters { get; set; } = new();
    public Dictionary<string, string> Invoices { get; set; } = new();
    public Dictionary<string, int[]> MaxNo { get; set; } = new();
    string path;

    public static Store Load(string path)
    {
        var s = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path)) : new Store();
        s.path = path;
        return s;
    }

    public void Save() => File.WriteAllText(path, JsonSerializer.Serialize(this));
}

public static class Api
{
    public static Store State;
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // The clients read the JSON with plain text searches, so '&' and '/' in QR links stay as they are.
    public static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(int status, object o) =>
        Results.Text(JsonSerializer.Serialize(o, Opts), "application/json; charset=utf-8", null, status);

    /// <summary>The error shape of the invoicing APIs: {"estado":"Error","error":"..."}.</summary>
    public static IResult Error(int status, string error) => Json(status, new { estado = "Error", error });

    /// <summary>Value at a dotted path ("emisor.nif"), as text; null when missing or empty.</summary>
    public static string S(JsonNode j, string path)
    {
        foreach (var p in path.Split('.')) j = j is JsonObject o ? o[p] : null;
        string v = j is JsonValue ? j.ToString().Trim() : null;
        return string.IsNullOrEmpty(v) ? null : v;
    }

    public static decimal? D(JsonNode j, string path) => decimal.TryParse(S(j, path), NumberStyles.Number, Inv, out var d) ? d : null;

    /// <summary>The first of the named fields that is missing, or null.</summary>
    public static string Missing(JsonNode j, params string[] paths) => paths.FirstOrDefault(p => S(j, p) == null);

    public static int Next(string series)
    {
        State.Counters[series] = State.Counters.GetValueOrDefault(series) + 1;
        return State.Counters[series];
    }

    public static int[] MaxNo(string uuid) { lock (State) return State.MaxNo.GetValueOrDefault(uuid) ?? [0, 0]; }

    /// <summary>Keeps the highest number reported for each series (FS, FC) of a shop.</summary>
    public static int[] SaveMaxNo(string uuid, int fs, int fc)
    {
        lock (State)
        {
            int[] m = State.MaxNo.GetValueOrDefault(uuid) ?? [0, 0];
            State.MaxNo[uuid] = m = [Math.Max(m[0], fs), Math.Max(m[1], fc)];
            State.Save();
            return m;
        }
    }
}
