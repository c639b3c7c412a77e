/*
 * Moves a store's base data between databases as a generated T-SQL script. BuildBaseDataExportSql
 * reads seven base tables and writes one INSERT per row, keeping the original identity values so
 * references between tables survive. ImportBaseDataSql runs that script inside one transaction on
 * the target. It deletes the business tables and then the base tables, reseeds identities, runs
 * the script split on GO lines and checks that Iva, Articuloclase and Articulo are not empty
 * before committing. A failure at any step therefore leaves the target unchanged, and progress is
 * reported as steps 1 to 8 through an optional IProgress.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using DA;
using DraveLio;
namespace DraveLio
{
    /// <summary>
    /// 基础数据导入工具
    ///
    /// 目的：
    /// 1. 导入导出的是门店常用基础数据，而不是整店数据
    /// 2. 导入前自动清空这些基础表，正式覆盖
    ///
    /// 当前基础数据范围：
    /// - Iva
    /// - Articuloclase
    /// - Suppliers
    /// - Clients
    /// - Articulo
    /// - ArticuloBuyXGetY
    /// - ArticuloQtyPriceRule
    ///
    /// 同时会联动清空这些营业/辅助表，避免导入后店家还看到旧营业记录：
    /// - FiscalEventLog
    /// - FiscalInvoiceRecord
    /// - FiscalConfigHistory
    /// - SalesPayment
    /// - SalesDetail
    /// - SalesHeader
    /// - HoldDetail
    /// - HoldHeader
    /// - StockInDetail
    /// - StockInHeader
    /// - Puntoslog
    /// - Vale
    /// - Inventario
    /// </summary>
    public static class BaseDataTransferHelper
    {
        /// <summary>
        /// The connection string must point at the target database, because every table is
        /// addressed as dbo.&lt;name&gt; without a database prefix.
        /// </summary>
        public static void ImportBaseDataSql(string connStr, string importSql, IProgress<ImportProgressInfo> progress)
        {
            if (string.IsNullOrWhiteSpace(importSql))
                throw new Exception(Lang.TMulti("dbbackup.import_sql_empty", "导入 SQL 不能为空。"));

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // Every statement below is bound to this transaction. The deletes stay invisible
                // to other sessions until Commit, and a throw anywhere before Commit undoes all of
                // them.
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    try
                    {
                        Report(progress, 1, Lang.TMulti("dbbackup.import_step_begin", "开始事务"), Lang.TMulti("dbbackup.import_detail_begin", "已连接数据库，准备导入。"));

                        Report(progress, 2, Lang.TMulti("dbbackup.import_step_clear_biz", "清空业务表"), Lang.TMulti("dbbackup.import_detail_clear_biz", "正在清空 Fiscal/Sales/Hold/StockIn/Puntoslog/Vale/Inventario ..."));
                        // Payments and details are deleted before their headers, and all Fiscal,
                        // Sales, Hold and StockIn rows before the base tables. If foreign keys
                        // link these tables, no delete then removes a row that is still
                        // referenced.
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.FiscalEventLog;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.FiscalInvoiceRecord;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.FiscalConfigHistory;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.SalesPayment;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.SalesDetail;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.SalesHeader;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.HoldDetail;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.HoldHeader;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.StockInDetail;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.StockInHeader;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Puntoslog;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Vale;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Inventario;");

                        Report(progress, 3, Lang.TMulti("dbbackup.import_step_clear_base", "清空基础表"), Lang.TMulti("dbbackup.import_detail_clear_base", "正在清空 ArticuloQtyPriceRule / ArticuloBuyXGetY / Articulo / Clients / Suppliers / Articuloclase / Iva ..."));
                        // Rules and Buy-X-Get-Y rows go before Articulo, and Articulo before
                        // Clients, Suppliers, Articuloclase and Iva, again deleting children
                        // before parents.
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.ArticuloQtyPriceRule;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.ArticuloBuyXGetY;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Articulo;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Clients;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Suppliers;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Articuloclase;");
                        ExecNonQuery(conn, tran, "DELETE FROM dbo.Iva;");

                        Report(progress, 4, Lang.TMulti("dbbackup.import_step_reseed", "重置自增"), Lang.TMulti("dbbackup.import_detail_reseed", "正在重置 Identity ..."));
                        // Reseeding to 0 gives identity 1 to the next row in a table that has held
                        // rows. Tables refilled through IDENTITY_INSERT move their identity past
                        // the highest inserted value anyway, so this matters most for the business
                        // tables, which stay empty. DBCC CHECKIDENT fails on a table without an
                        // identity column, and such a failure rolls back the whole import.
                        SafeReseed(conn, tran, "dbo.SalesPayment");
                        SafeReseed(conn, tran, "dbo.SalesDetail");
                        SafeReseed(conn, tran, "dbo.SalesHeader");
                        SafeReseed(conn, tran, "dbo.HoldDetail");
                        SafeReseed(conn, tran, "dbo.HoldHeader");
                        SafeReseed(conn, tran, "dbo.StockInDetail");
                        SafeReseed(conn, tran, "dbo.StockInHeader");
                        SafeReseed(conn, tran, "dbo.Puntoslog");
                        SafeReseed(conn, tran, "dbo.Vale");
                        SafeReseed(conn, tran, "dbo.ArticuloQtyPriceRule");
                        SafeReseed(conn, tran, "dbo.Articulo");
                        SafeReseed(conn, tran, "dbo.Clients");
                        SafeReseed(conn, tran, "dbo.Suppliers");
                        SafeReseed(conn, tran, "dbo.Articuloclase");
                        SafeReseed(conn, tran, "dbo.Iva");
                        SafeReseed(conn, tran, "dbo.FiscalEventLog");
                        SafeReseed(conn, tran, "dbo.FiscalInvoiceRecord");
                        SafeReseed(conn, tran, "dbo.FiscalConfigHistory");

                        Report(progress, 5, Lang.TMulti("dbbackup.import_step_exec_sql", "执行导入 SQL"), Lang.TMulti("dbbackup.import_detail_exec_sql", "正在逐段执行 SQL ..."));
                        // The script runs on the same connection and inside the same transaction
                        // as the deletes, so its inserts commit or roll back together with them.
                        ExecuteSqlBatches(conn, tran, importSql, progress);

                        Report(progress, 6, Lang.TMulti("dbbackup.import_step_validate", "校验结果"), Lang.TMulti("dbbackup.import_detail_validate", "正在检查基础数据导入结果 ..."));
                        // Validation runs before Commit, so an import that leaves a required table
                        // empty is rolled back rather than saved.
                        ValidateAfterImport(conn, tran);

                        Report(progress, 7, Lang.TMulti("dbbackup.import_step_commit", "提交事务"), Lang.TMulti("dbbackup.import_detail_commit", "正在提交事务 ..."));
                        tran.Commit();

                        Report(progress, 8, Lang.TMulti("dbbackup.import_step_done", "完成"), Lang.TMulti("dbbackup.import_detail_done", "基础数据已成功导入。"));
                    }
                    catch
                    {
                        // A failing Rollback is ignored, for example when the server has already
                        // ended the transaction, so the caller receives the original exception.
                        try { tran.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the tables parents first: Iva, Articuloclase, Suppliers, Clients, Articulo, then
        /// the two product-dependent tables. Replaying the script in order therefore inserts
        /// referenced rows before the rows that refer to them. The script contains no GO lines, so
        /// on import it runs as a single batch.
        /// </summary>
        public static string BuildBaseDataExportSql(string connStr)
        {
            StringBuilder sb = new StringBuilder();
            // SET NOCOUNT ON suppresses the per-statement row-count messages while the script is
            // replayed.
            sb.AppendLine("SET NOCOUNT ON;");
            sb.AppendLine("-- Base data export for: Iva / Articuloclase / Suppliers / Clients / Articulo / ArticuloBuyXGetY / ArticuloQtyPriceRule");
            sb.AppendLine();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                AppendIdentityTable(sb, conn,
                    "dbo.Iva",
                    "ivaid",
                    "SELECT ivaid, tipo, iva, req, IsDefault FROM dbo.Iva ORDER BY ivaid");

                AppendIdentityTable(sb, conn,
                    "dbo.Articuloclase",
                    "ClaseID",
                    "SELECT ClaseID, ClaseName, Orden, Activo, CreateTime, UpdateTime, HomeShow FROM dbo.Articuloclase ORDER BY ClaseID");

                AppendIdentityTable(sb, conn,
                    "dbo.Suppliers",
                    "SupplierID",
                    "SELECT SupplierID, SupplierName, ContactName, Phone, Email, Address, Note, IsActive, CreateTime, UpdateTime FROM dbo.Suppliers ORDER BY SupplierID");

                AppendIdentityTable(sb, conn,
                    "dbo.Clients",
                    "ClientID",
                    "SELECT ClientID, NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Provincia, Pais, CountryID, Telefono, Email, Cumpleano, Descuento, SerSocio, TarjetaSocioID, facturaconiva, facturaconReq, precioconiva, Verifatuverificado, IsActive, Observacion, CreateTime, UpdateTime, Puntos FROM dbo.Clients ORDER BY ClientID");

                AppendIdentityTable(sb, conn,
                    "dbo.Articulo",
                    "ProductID",
                    "SELECT ProductID, BarCode, UserCode, ProductName, Remark, Image, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, UnitPrice4, UnitPrice5, UnitPrice6, UnitPrice7, UnitPrice8, UnitPriceLast, Discount, Tax, QuantityPerUnit, QuantityTotal, Discontinued, CreateTime, UpdateTime, HomeShow, NoDiscount, IsWeightProduct, MultiCode, Volume, BoxQty, ShelfLocation, WarehouseLocation, RequireRemark, ProductPrinter FROM dbo.Articulo ORDER BY ProductID");

                // ArticuloBuyXGetY
                sb.AppendLine("-- ArticuloBuyXGetY");
                // This table is written with a fixed column list and without IDENTITY_INSERT. Each
                // reader is closed by its using block before the next command, because a
                // connection without multiple active result sets allows only one open reader.
                using (SqlCommand cmd = new SqlCommand("SELECT ProductID, IsEnabled, BuyQty, PayQty, UpdateTime FROM dbo.ArticuloBuyXGetY ORDER BY ProductID", conn))
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        sb.AppendLine("INSERT INTO dbo.ArticuloBuyXGetY (ProductID, IsEnabled, BuyQty, PayQty, UpdateTime) VALUES (" +
                            ToSqlValue(dr["ProductID"]) + ", " +
                            ToSqlValue(dr["IsEnabled"]) + ", " +
                            ToSqlValue(dr["BuyQty"]) + ", " +
                            ToSqlValue(dr["PayQty"]) + ", " +
                            ToSqlValue(dr["UpdateTime"]) + ");");
                    }
                }
                sb.AppendLine();

                AppendIdentityTable(sb, conn,
                    "dbo.ArticuloQtyPriceRule",
                    "RuleID",
                    "SELECT RuleID, ProductID, MinQty, PriceLevel, SortOrder, IsEnabled, UpdateTime FROM dbo.ArticuloQtyPriceRule ORDER BY RuleID");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Emits IDENTITY_INSERT ON, one INSERT per row covering every selected column, then OFF.
        /// Explicit identity values require IDENTITY_INSERT, and SQL Server allows it on only one
        /// table per session at a time. Each table therefore turns it off before the next table
        /// starts.
        /// </summary>
        private static void AppendIdentityTable(StringBuilder sb, SqlConnection conn, string tableName, string identityColumn, string sql)
        {
            sb.AppendLine("SET IDENTITY_INSERT " + tableName + " ON;");

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                DataTable schema = dr.GetSchemaTable();
                while (dr.Read())
                {
                    List<string> columns = new List<string>();
                    List<string> values = new List<string>();

                    // Column names come from the reader's schema table, so each INSERT lists
                    // exactly the columns of the SELECT, in the same order.
                    foreach (DataRow schemaRow in schema.Rows)
                    {
                        string col = Convert.ToString(schemaRow["ColumnName"]);
                        columns.Add("[" + col + "]");
                        values.Add(ToSqlValue(dr[col]));
                    }

                    // Produces lines such as INSERT INTO dbo.Iva ([ivaid], [tipo], [iva], [req],
                    // [IsDefault]) VALUES (1, N'...', 21, 0, 1);
                    sb.AppendLine("INSERT INTO " + tableName + " (" + string.Join(", ", columns.ToArray()) + ") VALUES (" + string.Join(", ", values.ToArray()) + ");");
                }
            }

            sb.AppendLine("SET IDENTITY_INSERT " + tableName + " OFF;");
            sb.AppendLine();
        }

        /// <summary>
        /// Only these three tables must end up non-empty; Clients, Suppliers and the two rule
        /// tables may import zero rows.
        /// </summary>
        private static void ValidateAfterImport(SqlConnection conn, SqlTransaction tran)
        {
            EnsureAnyRow(conn, tran, "dbo.Iva", Lang.TMulti("dbbackup.table_iva", "税率表 Iva"));
            EnsureAnyRow(conn, tran, "dbo.Articuloclase", Lang.TMulti("dbbackup.table_category", "分类表 Articuloclase"));
            EnsureAnyRow(conn, tran, "dbo.Articulo", Lang.TMulti("dbbackup.table_product", "商品表 Articulo"));
        }

        private static void EnsureAnyRow(SqlConnection conn, SqlTransaction tran, string tableName, string caption)
        {
            // Runs inside the import transaction, so the count includes the uncommitted inserts; a
            // count of zero throws, and that rolls the import back.
            using (SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM " + tableName, conn, tran))
            {
                int cnt = Convert.ToInt32(cmd.ExecuteScalar());
                if (cnt <= 0)
                    throw new Exception(caption + Lang.TMulti("dbbackup.import_empty_after", " 导入后为空，请检查导出 SQL 内容。"));
            }
        }

        /// <summary>
        /// Each non-blank batch runs as its own command in the shared transaction, with a step-5
        /// progress report such as "3 / 7". Blank batches are skipped but still counted in the
        /// total.
        /// </summary>
        private static void ExecuteSqlBatches(SqlConnection conn, SqlTransaction tran, string script, IProgress<ImportProgressInfo> progress)
        {
            List<string> batches = SplitSqlBatches(script);
            for (int i = 0; i < batches.Count; i++)
            {
                string sql = batches[i];
                if (string.IsNullOrWhiteSpace(sql)) continue;

                Report(progress, 5, Lang.TMulti("dbbackup.import_step_exec_sql", "执行导入 SQL"), string.Format(Lang.TMulti("dbbackup.import_detail_exec_batch_fmt", "正在执行第 {0} / {1} 段 SQL"), (i + 1).ToString(), batches.Count.ToString()));
                ExecNonQuery(conn, tran, sql);
            }
        }

        /// <summary>
        /// GO is a batch separator for client tools, not a T-SQL statement, so it is removed here.
        /// After line endings are normalised to \n, a line whose trimmed text is exactly GO (in any
        /// case) closes the current batch. "A\nGO\nGO\nB" yields two batches, A and B, because an
        /// empty batch is never added. "GO 5" or "GO;" are not treated as separators and stay in
        /// the batch text.
        /// </summary>
        private static List<string> SplitSqlBatches(string script)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrWhiteSpace(script)) return list;

            StringBuilder current = new StringBuilder();
            using (StringReader sr = new StringReader(script.Replace("\r\n", "\n").Replace("\r", "\n")))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current.Length > 0)
                        {
                            list.Add(current.ToString());
                            // Resetting the length reuses the builder for the next batch.
                            current.Length = 0;
                        }
                        continue;
                    }

                    current.AppendLine(line);
                }
            }

            // Text after the last GO, or a script with no GO at all, becomes the final batch.
            if (current.Length > 0)
                list.Add(current.ToString());

            return list;
        }

        private static void ExecNonQuery(SqlConnection conn, SqlTransaction tran, string sql)
        {
            using (SqlCommand cmd = new SqlCommand(sql, conn, tran))
            {
                // A value of 0 removes the command timeout, so long deletes or a large script are
                // not cut off at the 30-second default.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        private static void SafeReseed(SqlConnection conn, SqlTransaction tran, string tableName)
        {
            // The table name is placed inside the DBCC text as a quoted literal; every caller in
            // this class passes a fixed dbo.<table> name.
            using (SqlCommand cmd = new SqlCommand("DBCC CHECKIDENT ('" + tableName + "', RESEED, 0);", conn, tran))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null progress makes reporting a no-op. StepIndex follows the step order in
        /// ImportBaseDataSql, and step 5 is reported once before the script and again for each
        /// batch.
        /// </summary>
        private static void Report(IProgress<ImportProgressInfo> progress, int step, string message, string detail)
        {
            if (progress != null)
            {
                progress.Report(new ImportProgressInfo
                {
                    StepIndex = step,
                    Message = message,
                    Detail = detail
                });
            }
        }

        /// <summary>
        /// Renders a reader value as a T-SQL literal. Strings and chars become N'...' with single
        /// quotes doubled (O'Neil becomes N'O''Neil'), bool becomes 1 or 0, and null or DBNull
        /// becomes NULL.
        /// </summary>
        private static string ToSqlValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";

            if (value is string)
                return "N'" + ((string)value).Replace("'", "''") + "'";

            if (value is char)
                return "N'" + value.ToString().Replace("'", "''") + "'";

            if (value is bool)
                return (bool)value ? "1" : "0";

            if (value is byte[])
            {
                // Bytes become a hex literal, so {10, 255} is written as 0x0AFF and an empty array
                // as 0x.
                byte[] bytes = (byte[])value;
                StringBuilder hex = new StringBuilder("0x");
                for (int i = 0; i < bytes.Length; i++)
                    hex.Append(bytes[i].ToString("X2"));
                return hex.ToString();
            }

            // The ISO form with a T separator is read the same way by SQL Server regardless of the
            // session's language or DATEFORMAT; precision stops at milliseconds.
            if (value is DateTime)
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";

            // Invariant culture writes 12.5 as "12.5" even under a culture with a decimal comma,
            // which would otherwise split one value into two SQL arguments.
            if (value is decimal || value is double || value is float)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            if (value is byte || value is short || value is int || value is long || value is sbyte || value is ushort || value is uint || value is ulong)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            // Any other type, such as a Guid, falls back to a quoted N'...' string built from its
            // ToString text.
            return "N'" + Convert.ToString(value).Replace("'", "''") + "'";
        }
    }
}
