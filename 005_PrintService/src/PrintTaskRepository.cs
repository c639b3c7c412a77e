/*
 * Reads and writes a SQL Server print database. It drains a print-task queue one row at a time and
 * can put task data back. It maps kitchen items to product categories, builds a one-line delivery
 * address for kitchen tickets, and keeps a one-row settings table and print-group printer lists.
 * Each public method that reaches the database opens its own connection from the given connection
 * string and disposes it before returning, so calls share no state. Settings and print-group reads
 * first run schema steps on that same connection that can safely repeat, so the tables, columns
 * and seed row exist before the SELECT or UPDATE that needs them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PrintService
{
    internal static class PrintTaskRepository
    {
        /// <summary>
        /// Returns true only when opening the connection, the settings-table setup and a trivial
        /// SELECT all succeed; every failure comes out as an exception rather than false, so
        /// callers must catch to treat the database as unreachable.
        /// </summary>
        public static bool CanConnect(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // Because of this call, a successful probe also leaves dbo.Printsetting in place
                // with all of its columns and seed row ID 1.
                EnsurePrintSettingTable(conn);

                using (var cmd = new SqlCommand("SELECT 1", conn))
                {
                    cmd.ExecuteScalar();
                    return true;
                }
            }
        }

        public static int GetPendingCount(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM Printtask", conn))
                {
                    var obj = cmd.ExecuteScalar();
                    // A NULL or missing scalar counts as 0; otherwise the value is the number of
                    // rows in Printtask.
                    return obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
                }
            }
        }

        /// <summary>
        /// Removes the lowest-ID queued row and returns it in one statement, so no other caller can
        /// take the same task. UPDLOCK with ROWLOCK locks only the chosen row, and READPAST skips
        /// rows already locked by concurrent takers instead of waiting on them. Returns null when
        /// the queue is empty or every row is locked.
        /// </summary>
        public static PrintTaskRecord TakeNextTask(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        const string sql = @"
;WITH cte AS (
    SELECT TOP (1) ID, Data, [Time]
    FROM dbo.Printtask WITH (UPDLOCK, READPAST, ROWLOCK)
    ORDER BY ID ASC
)
DELETE FROM cte
OUTPUT deleted.ID, deleted.Data, deleted.[Time];";

                        using (var cmd = new SqlCommand(sql, conn, tx))
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Stays null when the DELETE removed nothing, and the empty
                            // transaction is still committed.
                            PrintTaskRecord result = null;
                            if (rd.Read())
                            {
                                result = new PrintTaskRecord
                                {
                                    ID = rd["ID"] == DBNull.Value ? 0L : Convert.ToInt64(rd["ID"]),
                                    Data = rd["Data"] == DBNull.Value ? string.Empty : Convert.ToString(rd["Data"]),
                                    Time = rd["Time"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rd["Time"]),
                                };
                            }

                            // The reader must be closed before Commit, because the connection
                            // cannot commit while a reader is still open on it; once committed,
                            // the row is gone for good.
                            rd.Close();
                            tx.Commit();
                            return result;
                        }
                    }
                    catch
                    {
                        // Rollback returns the locked row to the queue. A failure inside Rollback
                        // itself is swallowed so that the exception rethrown is the original one,
                        // with its stack intact.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts only Data, so ID and Time come from the table's own defaults; a null argument is
        /// stored as an empty string.
        /// </summary>
        public static void RequeueTask(string connStr, string data)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SqlCommand("INSERT INTO dbo.Printtask (Data) VALUES (@Data)", conn))
                {
                    cmd.Parameters.AddWithValue("@Data", data ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs up to two lookups on one connection. Product rows come first, with DetailId 0,
        /// followed by detail rows carrying their own detail ID, so one item can show up once from
        /// each query. For example, an item with ProductId 5 and DetailId 12 yields a row (0, 5, …)
        /// and a row (12, 5, …). A null or empty list returns an empty list without opening a
        /// connection.
        /// </summary>
        public static List<CategoryLookupInfo> LoadKitchenItemCategories(string connStr, string sourceType, int holdId, int salesId, List<KitchenTaskItem> items)
        {
            var list = new List<CategoryLookupInfo>();
            if (items == null || items.Count == 0)
                return list;

            // Keeps each positive product ID once and skips null items; for example, [3, 3, 0, 7]
            // becomes [3, 7].
            var productIds = items
                .Where(x => x != null && x.ProductId > 0)
                .Select(x => x.ProductId)
                .Distinct()
                .ToList();

            var detailIds = items
                .Where(x => x != null && x.DetailId > 0)
                .Select(x => x.DetailId)
                .Distinct()
                .ToList();

            // Items whose product and detail IDs are both zero or negative leave nothing to query,
            // so no connection is opened.
            if (productIds.Count == 0 && detailIds.Count == 0)
                return list;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();

                if (productIds.Count > 0)
                {
                    // For three IDs this gives "@p0,@p1,@p2". AddIntListParameters binds the
                    // values under the same names in the same order, so IDs never enter the SQL
                    // text. SQL Server accepts at most 2100 parameters per command.
                    var inProduct = BuildInParameters("@p", productIds.Count);
                    // The LEFT JOIN keeps products that have no category, returning CategoryID 0,
                    // an empty name and sort order 0. Product IDs that are missing from Articulo
                    // return no row at all.
                    var sqlByProduct = @"
SELECT 0 AS DetailId,
       a.ProductID,
       ISNULL(c.ClaseID, 0) AS CategoryID,
       ISNULL(c.ClaseName, N'') AS CategoryName,
       ISNULL(c.Orden, 0) AS CategorySortOrder
FROM dbo.Articulo a WITH (NOLOCK)
LEFT JOIN dbo.Articuloclase c WITH (NOLOCK) ON a.CategoryID = c.ClaseID
WHERE a.ProductID IN (" + inProduct + ")";

                    using (var cmd = new SqlCommand(sqlByProduct, conn))
                    {
                        cmd.CommandTimeout = 2; // 关键改动：菜品分类查询 2 秒
                        AddIntListParameters(cmd, "@p", productIds);

                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                list.Add(ReadCategoryLookup(rd));
                            }
                        }
                    }
                }

                if (detailIds.Count > 0)
                {
                    // Sales tables are chosen when the trimmed, lower-cased sourceType contains
                    // "sales" or when salesId is positive. Otherwise hold tables are used. For
                    // example, "Hold" with salesId 0 reads HoldDetail, while "hold" with salesId 9
                    // reads SalesDetail.
                    var isSales = (sourceType ?? string.Empty).Trim().ToLowerInvariant().Contains("sales") || salesId > 0;
                    // Table and column names come only from these literals, so the interpolated
                    // SQL below never contains caller text.
                    var detailTable = isSales ? "dbo.SalesDetail" : "dbo.HoldDetail";
                    var detailIdCol = isSales ? "DetailID" : "HoldDetailID";

                    // The filter by document is added only when the ID matching the chosen table
                    // is positive; without it, the detail IDs alone select rows from any document.
                    var whereDoc = string.Empty;
                    if (isSales && salesId > 0) whereDoc = " AND d.SalesID=@DocID";
                    else if (!isSales && holdId > 0) whereDoc = " AND d.HoldID=@DocID";

                    var inDetail = BuildInParameters("@d", detailIds.Count);
                    // The detail table is on the left of the LEFT JOIN, so a detail whose product
                    // is missing still returns a row; its NULL ProductID becomes 0 in
                    // ReadCategoryLookup.
                    var sqlByDetail = $@"
SELECT d.{detailIdCol} AS DetailId,
       a.ProductID,
       ISNULL(c.ClaseID, 0) AS CategoryID,
       ISNULL(c.ClaseName, N'') AS CategoryName,
       ISNULL(c.Orden, 0) AS CategorySortOrder
FROM {detailTable} d WITH (NOLOCK)
LEFT JOIN dbo.Articulo a WITH (NOLOCK) ON d.ProductID = a.ProductID
LEFT JOIN dbo.Articuloclase c WITH (NOLOCK) ON a.CategoryID = c.ClaseID
WHERE d.{detailIdCol} IN ({inDetail}){whereDoc}";

                    using (var cmd = new SqlCommand(sqlByDetail, conn))
                    {
                        cmd.CommandTimeout = 2; // 关键改动：菜品分类查询 2 秒
                        AddIntListParameters(cmd, "@d", detailIds);
                        // @DocID is bound only when its placeholder was added, and it uses the
                        // same sales/hold choice that built the clause.
                        if (!string.IsNullOrWhiteSpace(whereDoc))
                            cmd.Parameters.AddWithValue("@DocID", isSales ? salesId : holdId);

                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                list.Add(ReadCategoryLookup(rd));
                            }
                        }
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Both category queries alias their columns to these same names, so one reader serves
        /// both. Each DBNull becomes 0 or an empty string.
        /// </summary>
        private static CategoryLookupInfo ReadCategoryLookup(IDataRecord rd)
        {
            return new CategoryLookupInfo
            {
                DetailId = rd["DetailId"] == DBNull.Value ? 0 : Convert.ToInt32(rd["DetailId"]),
                ProductId = rd["ProductID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ProductID"]),
                CategoryId = rd["CategoryID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CategoryID"]),
                CategoryName = rd["CategoryName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["CategoryName"]),
                CategorySortOrder = rd["CategorySortOrder"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CategorySortOrder"]),
            };
        }

        private static string BuildInParameters(string prefix, int count)
        {
            var parameters = new List<string>();
            for (var i = 0; i < count; i++)
                parameters.Add(prefix + i.ToString());
            return string.Join(",", parameters);
        }

        /// <summary>
        /// The names must match those from BuildInParameters: same prefix, same zero-based order.
        /// </summary>
        private static void AddIntListParameters(SqlCommand cmd, string prefix, List<int> values)
        {
            for (var i = 0; i < values.Count; i++)
                cmd.Parameters.AddWithValue(prefix + i.ToString(), values[i]);
        }

        /// <summary>
        /// EnsurePrintSettingTable seeds row ID 1 and clamps its sort mode before the read, so the
        /// row is normally found. The fallbacks passed to ToInt and ToBool (1 and false) match the
        /// table's column defaults.
        /// </summary>
        public static PrintSettings GetPrintSettings(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintSettingTable(conn);
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 KitchenSortMode, MergeSameKitchenItems, SplitKitchenItemsByQty,
       PrintDomicilioAddressOnKitchenTicket
FROM dbo.Printsetting
WHERE ID=1", conn))
                using (var rd = cmd.ExecuteReader())
                {
                    // If the seed row is somehow absent, a fresh PrintSettings instance is
                    // returned instead of null.
                    if (!rd.Read())
                        return new PrintSettings();

                    return new PrintSettings
                    {
                        KitchenSortMode = ToInt(rd["KitchenSortMode"], 1),
                        MergeSameKitchenItems = ToBool(rd["MergeSameKitchenItems"], false),
                        SplitKitchenItemsByQty = ToBool(rd["SplitKitchenItemsByQty"], false),
                        PrintDomicilioAddressOnKitchenTicket = ToBool(rd["PrintDomicilioAddressOnKitchenTicket"], false),
                    };
                }
            }
        }

        /// <summary>
        /// A null argument is replaced by a new PrintSettings, so its values are written. The
        /// UPDATE touches only ID=1 and depends on EnsurePrintSettingTable having inserted that row
        /// first; with no row, zero rows change and no error is raised.
        /// </summary>
        public static void SavePrintSettings(string connStr, PrintSettings settings)
        {
            if (settings == null)
                settings = new PrintSettings();

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintSettingTable(conn);
                using (var cmd = new SqlCommand(@"
UPDATE dbo.Printsetting
   SET KitchenSortMode=@KitchenSortMode,
       MergeSameKitchenItems=@MergeSameKitchenItems,
       SplitKitchenItemsByQty=@SplitKitchenItemsByQty,
       PrintDomicilioAddressOnKitchenTicket=@PrintDomicilioAddressOnKitchenTicket,
       UpdateTime=GETDATE()
 WHERE ID=1;", conn))
                {
                    // The mode is normalized before it is written, so the stored value stays
                    // within 1–3, the same range the setup step enforces.
                    cmd.Parameters.AddWithValue("@KitchenSortMode", NormalizeKitchenSortMode(settings.KitchenSortMode));
                    cmd.Parameters.AddWithValue("@MergeSameKitchenItems", settings.MergeSameKitchenItems);
                    cmd.Parameters.AddWithValue("@SplitKitchenItemsByQty", settings.SplitKitchenItemsByQty);
                    cmd.Parameters.AddWithValue("@PrintDomicilioAddressOnKitchenTicket", settings.PrintDomicilioAddressOnKitchenTicket);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns an empty string unless the order looks like a delivery. It first finds the hold
        /// ID, falling back to the sales header, then reads the hold header's address fields. It
        /// prefers a structured address built from the address table and falls back to the hold
        /// header's free-text address.
        /// </summary>
        public static string LoadDomicilioKitchenAddress(string connStr, KitchenTask task)
        {
            if (task == null)
                return string.Empty;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();

                var holdId = task.HoldId;
                // Reached only when the task has no hold ID; TryGetHoldIdFromSales returns 0 on
                // any failure.
                if (holdId <= 0 && task.SalesId > 0)
                    holdId = TryGetHoldIdFromSales(conn, task.SalesId);

                // Without a hold ID the result is empty, even when the task's zone is "Domicilio".
                if (holdId <= 0)
                    return string.Empty;

                var addressId = 0;
                var legacyAddress = string.Empty;
                var zoneName = string.Empty;

                // The IF guard returns no result set when the table or its address or zone columns are absent,
                // so the reader simply finds no row and the order counts as non-delivery unless
                // the task's zone says otherwise.
                const string holdSql = @"
IF OBJECT_ID(N'dbo.HoldHeader', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.HoldHeader','DomicilioAddressID') IS NOT NULL
   AND COL_LENGTH('dbo.HoldHeader','DomicilioAddress') IS NOT NULL
   AND COL_LENGTH('dbo.HoldHeader','ZonaName') IS NOT NULL
BEGIN
    EXEC sp_executesql N'
    SELECT TOP 1
           ISNULL(DomicilioAddressID,0) AS DomicilioAddressID,
           ISNULL(DomicilioAddress,N'''') AS DomicilioAddress,
           ISNULL(ZonaName,N'''') AS ZonaName
    FROM dbo.HoldHeader WITH (NOLOCK)
    WHERE HoldID=@HoldID;', N'@HoldID INT', @HoldID=@HoldID;
END";

                // The inner SELECT runs through sp_executesql so it is compiled only after the
                // guards pass; written inline, a missing column would fail the whole batch at
                // compile time even inside the IF. The doubled quotes form an empty N'' literal
                // inside that dynamic string.
                using (var cmd = new SqlCommand(holdSql, conn))
                {
                    cmd.CommandTimeout = 2; // 关键改动：门市/外卖地址查询 2 秒
                    cmd.Parameters.AddWithValue("@HoldID", holdId);

                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            addressId = rd["DomicilioAddressID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["DomicilioAddressID"]);
                            legacyAddress = rd["DomicilioAddress"] == DBNull.Value ? string.Empty : Convert.ToString(rd["DomicilioAddress"]);
                            zoneName = rd["ZonaName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["ZonaName"]);
                        }
                    }
                }

                // Any one of four signals is enough. For example, address ID 0, empty legacy text,
                // empty zone and a task zone of " domicilio " match after trimming and
                // case-insensitive comparison. With nothing to build from, the result is still an
                // empty string.
                var isDomicilio = addressId > 0
                                  || !string.IsNullOrWhiteSpace(legacyAddress)
                                  || string.Equals((zoneName ?? string.Empty).Trim(), "Domicilio", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals((task.ZonaName ?? string.Empty).Trim(), "Domicilio", StringComparison.OrdinalIgnoreCase);

                if (!isDomicilio)
                    return string.Empty;

                // The table lookup runs only for a positive address ID. An empty built result
                // falls back to the legacy text, and CleanOneLine flattens whichever is used.
                var builtAddress = addressId > 0 ? TryBuildDomicilioAddressFromAddressTable(conn, addressId) : string.Empty;
                return CleanOneLine(string.IsNullOrWhiteSpace(builtAddress) ? legacyAddress : builtAddress);
            }
        }

        /// <summary>
        /// Returns 0 when the HoldID column or table is absent (the ELSE branch), when no sales row
        /// matches (ExecuteScalar gives null), and when any exception occurs, including the
        /// two-second timeout. The caller treats all of these as "no hold".
        /// </summary>
        private static int TryGetHoldIdFromSales(SqlConnection conn, int salesId)
        {
            try
            {
                const string sql = @"
IF OBJECT_ID(N'dbo.SalesHeader', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.SalesHeader','HoldID') IS NOT NULL
BEGIN
    SELECT TOP 1 ISNULL(HoldID,0) FROM dbo.SalesHeader WITH (NOLOCK) WHERE SalesID=@SalesID;
END
ELSE
BEGIN
    SELECT 0;
END";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 2; // 关键改动：门市/外卖地址查询 2 秒
                    cmd.Parameters.AddWithValue("@SalesID", salesId);
                    var obj = cmd.ExecuteScalar();
                    return obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads one address row and joins its parts into a single line. The main text is
        /// AddressText if present, otherwise street name plus number; then come postcode, zone name
        /// and both remarks. For example, "", "Main St", "12", "28001", "North", "" and "north"
        /// give "Main St 12 28001 North", because the last part repeats the zone. A missing table
        /// yields no result set, so Read fails and an empty string is returned; any exception also
        /// gives an empty string.
        /// </summary>
        private static string TryBuildDomicilioAddressFromAddressTable(SqlConnection conn, int addressId)
        {
            try
            {
                const string sql = @"
IF OBJECT_ID(N'dbo.DomicilioAddress', N'U') IS NOT NULL
BEGIN
    SELECT TOP 1
           ISNULL(a.AddressText,N'') AS AddressText,
           ISNULL(a.StreetName,N'') AS StreetName,
           ISNULL(a.StreetNo,N'') AS StreetNo,
           ISNULL(a.PostCode,N'') AS PostCode,
           ISNULL(a.Remark,N'') AS AddressRemark,
           ISNULL(z.ZoneName,N'') AS ZoneName,
           ISNULL(z.Remark,N'') AS ZoneRemark
    FROM dbo.DomicilioAddress a WITH (NOLOCK)
    LEFT JOIN dbo.DomicilioAddressZone z WITH (NOLOCK) ON z.ZoneID = a.ZoneID
    WHERE a.AddressID=@AddressID;
END";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 2; // 关键改动：门市/外卖地址查询 2 秒
                    cmd.Parameters.AddWithValue("@AddressID", addressId);
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (!rd.Read())
                            return string.Empty;

                        var addressText = Convert.ToString(rd["AddressText"] ?? string.Empty);
                        var streetName = Convert.ToString(rd["StreetName"] ?? string.Empty);
                        var streetNo = Convert.ToString(rd["StreetNo"] ?? string.Empty);
                        var postCode = Convert.ToString(rd["PostCode"] ?? string.Empty);
                        var zoneName = Convert.ToString(rd["ZoneName"] ?? string.Empty);
                        var addressRemark = Convert.ToString(rd["AddressRemark"] ?? string.Empty);
                        var zoneRemark = Convert.ToString(rd["ZoneRemark"] ?? string.Empty);

                        var main = string.IsNullOrWhiteSpace(addressText)
                            ? CleanOneLine((streetName ?? string.Empty).Trim() + " " + (streetNo ?? string.Empty).Trim())
                            : CleanOneLine(addressText);

                        var parts = new List<string>();
                        AddPart(parts, main);
                        AddPart(parts, postCode);
                        AddPart(parts, zoneName);
                        AddPart(parts, addressRemark);
                        AddPart(parts, zoneRemark);

                        return string.Join(" ", parts);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Cleans the value first, then drops it if it is blank or if it equals an existing part
        /// ignoring case. Only whole-part duplicates are removed, not overlapping substrings.
        /// </summary>
        private static void AddPart(List<string> parts, string value)
        {
            value = CleanOneLine(value);
            if (string.IsNullOrWhiteSpace(value))
                return;
            if (!parts.Contains(value, StringComparer.OrdinalIgnoreCase))
                parts.Add(value);
        }

        /// <summary>
        /// Turns CR and LF into spaces and collapses runs of spaces to single spaces. For example,
        /// "  12 Main\r\n St " becomes "12 Main St". Only the space character is split on, so tabs
        /// are kept.
        /// </summary>
        private static string CleanOneLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return string.Join(" ", value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Trim();
        }

        /// <summary>
        /// Adds any missing printer columns and normalizes their values before LoadGroup selects
        /// Copies, PaperType and PrintMode, so that query finds those columns.
        /// </summary>
        public static PrintGroupInfo GetPrintGroupById(string connStr, int printGroupId)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintGroupPrinterColumns(conn);
                return LoadGroup(conn, printGroupId, null);
            }
        }

        /// <summary>
        /// The group name is matched with plain equality under the database collation.
        /// </summary>
        public static PrintGroupInfo GetPrintGroupByName(string connStr, string groupName)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintGroupPrinterColumns(conn);
                return LoadGroup(conn, null, groupName);
            }
        }

        /// <summary>
        /// Statements run as separate batches in a fixed order: create the table, add any missing
        /// columns, seed row ID 1, then clamp the sort mode. A column added by ALTER cannot be
        /// referenced later in the same batch, so the seed and clamp statements must come in later
        /// batches. Every step checks before it acts, so repeating the whole sequence changes
        /// nothing.
        /// </summary>
        private static void EnsurePrintSettingTable(SqlConnection conn)
        {
            const string sql = @"
IF OBJECT_ID(N'dbo.Printsetting', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Printsetting
    (
        ID INT NOT NULL CONSTRAINT PK_Printsetting PRIMARY KEY,
        KitchenSortMode INT NOT NULL CONSTRAINT DF_Printsetting_KitchenSortMode DEFAULT(1),
        MergeSameKitchenItems BIT NOT NULL CONSTRAINT DF_Printsetting_MergeSameKitchenItems DEFAULT(0),
        SplitKitchenItemsByQty BIT NOT NULL CONSTRAINT DF_Printsetting_SplitKitchenItemsByQty DEFAULT(0),
        PrintDomicilioAddressOnKitchenTicket BIT NOT NULL CONSTRAINT DF_Printsetting_PrintDomicilioAddressOnKitchenTicket DEFAULT(0),
        CreateTime DATETIME NOT NULL CONSTRAINT DF_Printsetting_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL
    );
END;";
            ExecuteNonQuery(conn, sql);

            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'KitchenSortMode') IS NULL ALTER TABLE dbo.Printsetting ADD KitchenSortMode INT NOT NULL CONSTRAINT DF_Printsetting_KitchenSortMode2 DEFAULT(1);");
            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'MergeSameKitchenItems') IS NULL ALTER TABLE dbo.Printsetting ADD MergeSameKitchenItems BIT NOT NULL CONSTRAINT DF_Printsetting_MergeSameKitchenItems2 DEFAULT(0);");
            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'SplitKitchenItemsByQty') IS NULL ALTER TABLE dbo.Printsetting ADD SplitKitchenItemsByQty BIT NOT NULL CONSTRAINT DF_Printsetting_SplitKitchenItemsByQty2 DEFAULT(0);");
            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'PrintDomicilioAddressOnKitchenTicket') IS NULL ALTER TABLE dbo.Printsetting ADD PrintDomicilioAddressOnKitchenTicket BIT NOT NULL CONSTRAINT DF_Printsetting_PrintDomicilioAddressOnKitchenTicket2 DEFAULT(0);");
            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'CreateTime') IS NULL ALTER TABLE dbo.Printsetting ADD CreateTime DATETIME NOT NULL CONSTRAINT DF_Printsetting_CreateTime2 DEFAULT(GETDATE());");
            ExecuteNonQuery(conn, "IF COL_LENGTH('dbo.Printsetting', 'UpdateTime') IS NULL ALTER TABLE dbo.Printsetting ADD UpdateTime DATETIME NULL;");

            // Row ID 1 is the only row GetPrintSettings reads and SavePrintSettings updates.
            // Inserting only ID lets the column defaults fill in every other value.
            ExecuteNonQuery(conn, @"
IF NOT EXISTS (SELECT 1 FROM dbo.Printsetting WHERE ID=1)
BEGIN
    INSERT INTO dbo.Printsetting (ID) VALUES (1);
END;");
            // Stored modes outside 1–3 are reset to 1, so a stored 7 or NULL becomes 1, the same
            // rule NormalizeKitchenSortMode applies when writing.
            ExecuteNonQuery(conn, @"
UPDATE dbo.Printsetting
   SET KitchenSortMode = CASE WHEN ISNULL(KitchenSortMode,0) IN (1,2,3) THEN KitchenSortMode ELSE 1 END
 WHERE ID=1;");
        }

        private static void ExecuteNonQuery(SqlConnection conn, string sql)
        {
            using (var cmd = new SqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        private static int NormalizeKitchenSortMode(int mode)
        {
            return mode == 2 || mode == 3 ? mode : 1;
        }

        /// <summary>
        /// Null, DBNull and any value Convert.ToInt32 rejects, such as "abc", give the default.
        /// </summary>
        private static int ToInt(object value, int defaultValue)
        {
            if (value == null || value == DBNull.Value)
                return defaultValue;
            try { return Convert.ToInt32(value); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// A BIT column reads back as bool; numeric values convert with nonzero as true, and
        /// anything unconvertible gives the default.
        /// </summary>
        private static bool ToBool(object value, bool defaultValue)
        {
            if (value == null || value == DBNull.Value)
                return defaultValue;
            try { return Convert.ToBoolean(value); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Does nothing when dbo.PrintGroupPrinter does not exist. Otherwise it adds PaperType
        /// (default 80), PrintMode (default 1) and Copies (default 1) when missing, then rewrites
        /// every row: Copies of 0 or less become 1, PaperType other than 40 or 80 becomes 80, and
        /// PrintMode other than 1 or 2 becomes 1. The UPDATE runs through EXEC so it compiles only
        /// after the columns were added in the same batch.
        /// </summary>
        private static void EnsurePrintGroupPrinterColumns(SqlConnection conn)
        {
            const string sql = @"
IF OBJECT_ID(N'dbo.PrintGroupPrinter', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PrintGroupPrinter', 'PaperType') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD PaperType INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PaperType DEFAULT(80);
    END;

    IF COL_LENGTH('dbo.PrintGroupPrinter', 'PrintMode') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD PrintMode INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PrintMode DEFAULT(1);
    END;

    IF COL_LENGTH('dbo.PrintGroupPrinter', 'Copies') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD Copies INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_Copies DEFAULT(1);
    END;

    EXEC(N'UPDATE dbo.PrintGroupPrinter
       SET Copies = CASE WHEN ISNULL(Copies,0) <= 0 THEN 1 ELSE Copies END,
           PaperType = CASE WHEN ISNULL(PaperType,0) IN (40,80) THEN PaperType ELSE 80 END,
           PrintMode = CASE WHEN ISNULL(PrintMode,0) IN (1,2) THEN PrintMode ELSE 1 END;');
END";
            using (var cmd = new SqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up the group by ID when one is given, otherwise by name, taking the first match;
        /// then it loads the group's printers ordered by ID. Copies are clamped to at least 1, so a
        /// stored 0 reads as 1, and a NULL PaperType or PrintMode reads as 80 or 1.
        /// </summary>
        private static PrintGroupInfo LoadGroup(SqlConnection conn, int? id, string groupName)
        {
            PrintGroupInfo g = null;
            var sql = id.HasValue
                ? "SELECT TOP 1 PrintGroupID, GroupName FROM dbo.PrintGroup WHERE PrintGroupID=@ID"
                : "SELECT TOP 1 PrintGroupID, GroupName FROM dbo.PrintGroup WHERE GroupName=@Name";

            using (var cmd = new SqlCommand(sql, conn))
            {
                if (id.HasValue) cmd.Parameters.AddWithValue("@ID", id.Value);
                else cmd.Parameters.AddWithValue("@Name", groupName ?? string.Empty);

                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        g = new PrintGroupInfo
                        {
                            PrintGroupID = rd["PrintGroupID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PrintGroupID"]),
                            GroupName = rd["GroupName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["GroupName"])
                        };
                    }
                }
            }

            // A missing group returns null, and the printer query is skipped.
            if (g == null) return null;

            const string targetSql = @"
SELECT ID, PrinterName, Copies, PaperType, PrintMode
FROM dbo.PrintGroupPrinter
WHERE PrintGroupID=@ID
ORDER BY ID";

            using (var cmd = new SqlCommand(targetSql, conn))
            {
                cmd.Parameters.AddWithValue("@ID", g.PrintGroupID);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        g.Targets.Add(new PrintTarget
                        {
                            ID = rd["ID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ID"]),
                            PrinterName = rd["PrinterName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["PrinterName"]),
                            Copies = rd["Copies"] == DBNull.Value ? 1 : Math.Max(1, Convert.ToInt32(rd["Copies"])),
                            PaperType = rd["PaperType"] == DBNull.Value ? 80 : Convert.ToInt32(rd["PaperType"]),
                            PrintMode = rd["PrintMode"] == DBNull.Value ? 1 : Convert.ToInt32(rd["PrintMode"])
                        });
                    }
                }
            }

            return g;
        }
    }
}
