using AltaRia.Services;
using Microsoft.Data.SqlClient;

namespace QRmenuService.Services;

/// <summary>
/// Opens connections to the POS database named in dbconfig, with the encryption settings of the
/// "Obsaren" section.
/// </summary>
public class SqlConnectionFactory
{
    private readonly DbSettingsStore _settings;

    public SqlConnectionFactory(DbSettingsStore settings)
    {
        _settings = settings;
    }

    public SqlConnection CreateConnection()
    {
        // Settings are fetched on every call and not kept in the factory.
        var s = _settings.Get();
        var b = new SqlConnectionStringBuilder
        {
            DataSource = s.SqlServer,
            InitialCatalog = s.Database,
            UserID = s.User,
            Password = s.Password,
            Encrypt = s.Encrypt,
            TrustServerCertificate = s.TrustServerCertificate,
            ConnectTimeout = s.TimeoutSeconds
        };
        // The connection is returned closed. The caller opens and disposes it.
        return new SqlConnection(b.ConnectionString);
    }

    public async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, Action<SqlParameterCollection>? fill = null)
    {
        // Each query opens its own connection, and all rows are read into memory before it closes,
        // so the returned list stays usable.
        await using var conn = CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        fill?.Invoke(cmd.Parameters);
        return await ReadRowsAsync(cmd);
    }

    /// <summary>
    /// Rows as dictionaries keyed by column name, case-insensitive, with DBNull as null.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(SqlCommand cmd)
    {
        var rows = new List<Dictionary<string, object?>>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            // Where two columns share a name, or differ only in case, the later column's value is
            // kept.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rd.FieldCount; i++)
                row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
