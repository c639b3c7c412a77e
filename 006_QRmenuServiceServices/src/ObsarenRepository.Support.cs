using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    private readonly SqlConnectionFactory _db;
    private readonly IConfiguration _config;

    // Static so that they hold across requests: one submit per desk and hold at a time, and the
    // e-mail codes until they expire.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _qrSubmitLocks = new();
    private static readonly ConcurrentDictionary<string, DomicilioCodeState> _domicilioCodes = new();

    private sealed record DomicilioCodeState(string Code, DateTime ExpiresAt, DateTime LastSentAt);

    private sealed class ReceiveTimeRange
    {
        public string? Start { get; set; }
        public string? End { get; set; }
    }

    public ObsarenRepository(SqlConnectionFactory db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    // =========================
    // Transaction helpers
    // =========================
    private static async Task<List<Dictionary<string, object?>>> QueryTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? fill = null)
    {
        await using var cmd = new SqlCommand(sql, conn, tx);
        fill?.Invoke(cmd.Parameters);
        return await SqlConnectionFactory.ReadRowsAsync(cmd);
    }

    private static async Task<int> ExecuteTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? fill = null)
    {
        await using var cmd = new SqlCommand(sql, conn, tx);
        fill?.Invoke(cmd.Parameters);
        return await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<object?> ScalarTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? fill = null)
    {
        await using var cmd = new SqlCommand(sql, conn, tx);
        fill?.Invoke(cmd.Parameters);
        var v = await cmd.ExecuteScalarAsync();
        return v is DBNull ? null : v;
    }

    private static async Task<bool> ColumnExistsTx(SqlConnection conn, SqlTransaction tx, string table, string column)
    {
        var n = await ScalarTx(conn, tx, "SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t AND COLUMN_NAME=@c", p =>
        {
            p.AddWithValue("@t", table);
            p.AddWithValue("@c", column);
        });
        return I(n) > 0;
    }

    private static async Task<bool> TableExistsTx(SqlConnection conn, SqlTransaction tx, string table)
    {
        var n = await ScalarTx(conn, tx, "SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@t", p => p.AddWithValue("@t", table));
        return I(n) > 0;
    }

    // =========================
    // Value helpers (NULL reads as 0 or "")
    // =========================
    private static int I(object? v) => v switch
    {
        null or DBNull => 0,
        int i => i,
        bool b => b ? 1 : 0,
        string s => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
        _ => Convert.ToInt32(v, CultureInfo.InvariantCulture)
    };

    private static decimal D(object? v) => v switch
    {
        null or DBNull => 0m,
        decimal d => d,
        bool b => b ? 1m : 0m,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m,
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture)
    };

    // Money is rounded half away from zero, as SQL Server's ROUND does.
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static string S(object? v) => v is null or DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    private static string? IMG(object? v) => v is byte[] { Length: > 0 } bytes ? Convert.ToBase64String(bytes) : null;

    // =========================
    // Schema and settings
    // =========================
    private async Task EnsureQrSchemaAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // The guests' carts live apart from HoldDetail until the order is sent.
            if (!await TableExistsTx(conn, tx, "QRCart"))
            {
                await ExecuteTx(conn, tx, @"
CREATE TABLE dbo.QRCart(
    CartID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_QRCart PRIMARY KEY,
    HoldID INT NOT NULL,
    DeskID INT NOT NULL,
    OrderNo INT NULL,
    ProductID INT NOT NULL,
    ProductName NVARCHAR(200) NULL,
    ProductName2 NVARCHAR(200) NULL,
    SplitNo INT NULL,
    Qty DECIMAL(18,3) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    DiscountRate DECIMAL(18,2) NULL,
    TaxRate DECIMAL(18,2) NULL,
    LineSubtotal DECIMAL(18,2) NULL,
    LineTax DECIMAL(18,2) NULL,
    LineTotal DECIMAL(18,2) NULL,
    IsSentToKitchen BIT NULL,
    IsPrepared BIT NULL,
    IsDelivered BIT NULL,
    ItemRemark NVARCHAR(500) NULL,
    isprint BIT NULL,
    KitchenTaskCreated BIT NULL,
    ordertime DATETIME NULL,
    printer NVARCHAR(50) NULL,
    camarero NVARCHAR(50) NULL,
    ReturnTime DATETIME NULL,
    ReqRate DECIMAL(18,2) NULL,
    LineaReq DECIMAL(18,2) NULL,
    CostPrice DECIMAL(18,2) NULL,
    CondimentText NVARCHAR(500) NULL,
    IsComboMain INT NULL,
    ComboParentCartID INT NULL,
    ComboParentDetailID INT NULL,
    ComboGroupName NVARCHAR(100) NULL,
    ComboExtraPrice DECIMAL(18,2) NULL,
    CartGroupID NVARCHAR(50) NULL,
    LineType INT NULL,
    DisplayOrder INT NULL,
    ClientKey NVARCHAR(100) NULL,
    ComboJson NVARCHAR(MAX) NULL,
    CreateTime DATETIME NULL,
    UpdateTime DATETIME NULL
)");
            }

            // Guests poll this number to see that someone else at the table changed the cart.
            if (!await ColumnExistsTx(conn, tx, "DeskTable", "QRCartVersion"))
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.DeskTable
ADD QRCartVersion INT NOT NULL CONSTRAINT DF_DeskTable_QRCartVersion DEFAULT(0)");
            }
            await tx.CommitAsync();
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    private static async Task BumpQrCartVersionTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        await ExecuteTx(conn, tx, "UPDATE dbo.DeskTable SET QRCartVersion=ISNULL(QRCartVersion,0)+1 WHERE DeskID=@d", p => p.AddWithValue("@d", deskId));
    }

    /// <summary>
    /// Read on every call, so edits to appsettings.json take effect without a restart. A saved
    /// SMTP password may carry the "dpapi:" form that EncryptQrSecret writes.
    /// </summary>
    private Task<QrConfigDto> GetQrConfigAsync()
    {
        var cfg = _config.GetSection("QrMenu").Get<QrConfigDto>() ?? new QrConfigDto();
        cfg.SmtpPassword = DecryptQrSecret(cfg.SmtpPassword ?? "");
        return Task.FromResult(cfg);
    }

    /// <summary>
    /// The setting is a JSON list of daily ranges, e.g. [{"start":"12:00","end":"16:00"},
    /// {"start":"20:00","end":"00:30"}]; a range whose end is before its start runs past
    /// midnight. No setting, or one that cannot be read, means any time.
    /// </summary>
    private static bool IsReceiveTimeAllowed(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return true;
        List<ReceiveTimeRange>? ranges;
        try { ranges = JsonSerializer.Deserialize<List<ReceiveTimeRange>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { return true; }
        if (ranges == null || ranges.Count == 0) return true;

        var now = DateTime.Now.TimeOfDay;
        foreach (var r in ranges)
        {
            if (!TimeSpan.TryParse(r.Start, CultureInfo.InvariantCulture, out var from) || !TimeSpan.TryParse(r.End, CultureInfo.InvariantCulture, out var to)) continue;
            if (from <= to ? now >= from && now < to : now >= from || now < to) return true;
        }
        return false;
    }

    // =========================
    // Desk, hold and product lookups
    // =========================

    /// <summary>
    /// The desk's open hold, opened here when the desk has none, with the desk's price level.
    /// </summary>
    private async Task<(int HoldId, int PriceLevel)> GetCurrentQrHoldTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        int holdId = await EnsureHoldForDeskInternal(conn, tx, deskId, 0);
        return (holdId, await GetQrPriceLevelTx(conn, tx, deskId));
    }

    /// <summary>
    /// The desk's newest open hold, as EnsureHoldForDeskInternal picks it, or 0; opens none.
    /// </summary>
    private static async Task<int> GetCurrentQrHoldIdTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        return I(await ScalarTx(conn, tx, @"
SELECT TOP 1 HoldID
FROM HoldHeader
WHERE DeskID=@d
  AND ISNULL(Status,0)=0
ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId)));
    }

    /// <summary>
    /// 1 = UnitPrice; 2..8 = UnitPrice2..UnitPrice8. A desk takes the level in its PriceLevel
    /// column where the database has one.
    /// </summary>
    private static async Task<int> GetQrPriceLevelTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        if (!await ColumnExistsTx(conn, tx, "DeskTable", "PriceLevel")) return 1;
        int level = I(await ScalarTx(conn, tx, "SELECT PriceLevel FROM dbo.DeskTable WHERE DeskID=@d", p => p.AddWithValue("@d", deskId)));
        return level is >= 1 and <= 8 ? level : 1;
    }

    /// <summary>
    /// A dine-in desk keeps the eat type of its open hold; with no open hold it is 0.
    /// </summary>
    private static async Task<int> GetEatTypeForDeskTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        return I(await ScalarTx(conn, tx, @"
SELECT TOP 1 ISNULL(eat_type,0)
FROM HoldHeader
WHERE DeskID=@d
  AND ISNULL(Status,0)=0
ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId)));
    }

    /// <summary>
    /// The product at the given price level; a level price of 0 or NULL falls back to UnitPrice.
    /// Discontinued products are not found unless includeDiscontinued is set.
    /// </summary>
    private static async Task<QrProductDto?> ProductByIdForQrTxAsync(SqlConnection conn, SqlTransaction tx, int productId, int priceLevel, bool includeDiscontinued)
    {
        // The column name is built only from the level number 2..8.
        string priceCol = priceLevel is >= 2 and <= 8 ? "UnitPrice" + priceLevel : "UnitPrice";
        var rows = await QueryTx(conn, tx, $@"
SELECT TOP 1 ProductID,
       ISNULL(ProductName,'') AS ProductName,
       ISNULL(NULLIF({priceCol},0),ISNULL(UnitPrice,0)) AS Price,
       ISNULL(Tax,0) AS Tax,
       ISNULL(ProductPrinter,'') AS Printer
FROM dbo.Articulo
WHERE ProductID=@id" + (includeDiscontinued ? "" : " AND ISNULL(Discontinued,0)=0"), p => p.AddWithValue("@id", productId));

        var r = rows.FirstOrDefault();
        if (r == null) return null;
        return new QrProductDto
        {
            ProductId = I(r["ProductID"]),
            ProductName = S(r["ProductName"]),
            Price = D(r["Price"]),
            Tax = D(r["Tax"]),
            Printer = S(r["Printer"])
        };
    }

    // =========================
    // Kitchen
    // =========================

    /// <summary>
    /// Marks the given lines of the desk's holds as sent and queues their kitchen tickets in
    /// Printtask for the print service. The order is already saved, so a failure here is logged
    /// and the lines stay unsent for the staff to send from the till.
    /// </summary>
    private async Task SendKitchenDetailsAsync(int deskId, List<int> detailIds, string userName)
    {
        if (detailIds.Count == 0) return;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var holdIds = new HashSet<int>();
                foreach (var id in detailIds.Distinct())
                {
                    int holdId = I(await ScalarTx(conn, tx, @"
SELECT D.HoldID
FROM HoldDetail D
INNER JOIN HoldHeader H ON H.HoldID=D.HoldID
WHERE D.HoldDetailID=@id AND H.DeskID=@d AND D.ReturnTime IS NULL", p =>
                    {
                        p.AddWithValue("@id", id);
                        p.AddWithValue("@d", deskId);
                    }));
                    if (holdId <= 0) continue;

                    await ExecuteTx(conn, tx, @"
UPDATE HoldDetail
SET isprint=1,
    IsSentToKitchen=1,
    ordertime=ISNULL(ordertime,GETDATE())
WHERE HoldDetailID=@id", p => p.AddWithValue("@id", id));
                    holdIds.Add(holdId);
                }

                foreach (var holdId in holdIds)
                {
                    await QueueKitchenPrintTasks(conn, tx, holdId, userName);
                    await SyncDeskByKitchenState(conn, tx, holdId);
                }
                await tx.CommitAsync();
            }
            catch { try { await tx.RollbackAsync(); } catch { } throw; }
        }
        catch (Exception ex)
        {
            AppLog.Write(ex, "QR 订单送厨房失败：桌台 " + deskId);
        }
    }

    // =========================
    // Menu data
    // =========================

    /// <summary>
    /// The allergen codes that products carry in Articulo.AllergenIDs (comma or semicolon
    /// separated), each once; none where the column is absent.
    /// </summary>
    private async Task<List<string>> AllergensAsync()
    {
        var has = await _db.QueryAsync("SELECT COUNT(1) AS N FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t AND COLUMN_NAME=@c", p =>
        {
            p.AddWithValue("@t", "Articulo");
            p.AddWithValue("@c", "AllergenIDs");
        });
        if (I(has[0]["N"]) == 0) return new List<string>();

        var rows = await _db.QueryAsync("SELECT DISTINCT AllergenIDs FROM dbo.Articulo WHERE ISNULL(AllergenIDs,'')<>''");
        return rows
            .SelectMany(r => S(r["AllergenIDs"]).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task<List<object>> CategoriesAsync()
    {
        var rows = await _db.QueryAsync(@"
SELECT ClaseID, ISNULL(ClaseName,'') AS ClaseName
FROM dbo.Articuloclase
WHERE ISNULL(Activo,1)=1
ORDER BY ISNULL(Orden,0), ClaseID");
        return rows.Select(r => (object)new
        {
            categoryId = I(r["ClaseID"]),
            categoryName = S(r["ClaseName"])
        }).ToList();
    }
}
