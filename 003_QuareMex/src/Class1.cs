/*
 * Runs SQL script files against SQL Server, keeps a one-row version record in dbo.Version, and
 * unpacks zip archives into a folder. SqlRunner reads a file, has SqlBatchSplitter cut it at lone
 * GO lines, and runs each non-empty batch in one transaction. VersionDb creates and seeds the
 * version table, reads the row with Id 1, and updates its appver. ZipUtil replaces a target folder
 * with the contents of an archive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;


namespace QuareMex
{
    //==========================================================
    // 1) SqlBatchSplitter.cs
    //==========================================================
    internal static class SqlBatchSplitter
    {
        /// <summary>
        /// SQL metnini "GO" satırlarına göre ayırır.
        /// - "GO" satırı kendi başına olmalı (trim sonrası "GO" ise ayırır)
        /// - Büyük/küçük harf duyarsız
        /// - Satır sonu \r\n / \n fark etmez
        /// </summary>
        public static List<string> SplitByGo(string sql)
        {
            List<string> batches = new List<string>();
            // A null script yields a list holding one empty string rather than an empty list; the
            // runner trims and skips it.
            if (sql == null)
            {
                batches.Add("");
                return batches;
            }

            StringBuilder current = new StringBuilder();

            // Satırları tek tek işle
            string[] lines = sql.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            foreach (string lineRaw in lines)
            {
                string line = lineRaw ?? "";

                // Only a line that is exactly GO after trimming splits: "  go " matches, but "GO
                // 5" or "GO;" stay in the batch text.
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    // Two GO lines in a row add an empty batch, which the runner skips.
                    batches.Add(current.ToString());
                    current.Length = 0; // yeni batch
                    continue;
                }

                // AppendLine writes Environment.NewLine, so the rebuilt batch may use different
                // endings from the source.
                current.AppendLine(line);
            }

            // Son batch
            if (current.Length > 0)
                batches.Add(current.ToString());

            return batches;
        }
    }

    //==========================================================
    // 2) SqlRunner.cs
    //    - SQL dosyasını batch'ler halinde tek transaction içinde çalıştırır
    //==========================================================
    internal static class SqlRunner
    {
        public static void ExecuteSqlFileIfExists(SqlConnection conn, string sqlFilePath)
        {
            if (!File.Exists(sqlFilePath)) return;

            string sqlAll = File.ReadAllText(sqlFilePath, Encoding.UTF8);
            List<string> batches = SqlBatchSplitter.SplitByGo(sqlAll);

            // BeginTransaction needs an already open connection, and every batch must pass tx, or
            // SqlCommand throws.
            using (SqlTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    foreach (string b in batches)
                    {
                        string sql = (b ?? "").Trim();
                        if (sql.Length == 0) continue;

                        using (SqlCommand cmd = new SqlCommand(sql, conn, tx))
                        {
                            cmd.CommandTimeout = 120;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    tx.Commit();
                }
                catch
                {
                    // Any failing batch undoes all earlier ones; a failure in Rollback is
                    // swallowed so the original exception is the one rethrown.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }
    }

    //==========================================================
    // 3) VersionDb.cs
    //    Version tablosu create + read + update
    //==========================================================
    internal static class VersionDb
    {
        public static void EnsureVersionTable(SqlConnection conn)
        {
            // Safe to run repeatedly: the table is made only when missing, and a seed row is
            // inserted only when no row has Id 1.
            string sql = @"
IF OBJECT_ID(N'dbo.Version', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Version
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Version PRIMARY KEY,
        appver NVARCHAR(50) NOT NULL,
        dbver  INT NOT NULL,
        UpdateTime DATETIME NOT NULL CONSTRAINT DF_Version_UpdateTime DEFAULT(GETDATE())
    );
END

IF NOT EXISTS (SELECT 1 FROM dbo.Version WHERE Id=1)
BEGIN
    INSERT INTO dbo.Version(appver, dbver, UpdateTime)
    VALUES (N'0.0.0', 0, GETDATE());
END
";
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 60;
                cmd.ExecuteNonQuery();
            }
        }

        public static DbVersionInfo GetInfo(SqlConnection conn)
        {
            // NOLOCK lets this read uncommitted data; only the row with Id 1 is ever read.
            string sql = "SELECT appver, dbver, UpdateTime FROM dbo.Version WITH (NOLOCK) WHERE Id=1";
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow))
            {
                // With no row the caller gets "0.0.0", 0 and DateTime.MinValue instead of an
                // error.
                if (!r.Read())
                    return new DbVersionInfo { AppVer = "0.0.0", DbVer = 0, UpdateTime = DateTime.MinValue };

                return new DbVersionInfo
                {
                    AppVer = Convert.ToString(r["appver"]),
                    DbVer = Convert.ToInt32(r["dbver"]),
                    UpdateTime = Convert.ToDateTime(r["UpdateTime"])
                };
            }
        }

        public static void Update(SqlConnection conn, string appver)
        {
            // Only appver and the time change, dbver is left as is; if row 1 is missing nothing is
            // updated and no error is raised.
            string sql = "UPDATE dbo.Version SET appver=@a, UpdateTime=GETDATE() WHERE Id=1";
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // A null version is stored as "0.0.0", matching the seed row.
                cmd.Parameters.AddWithValue("@a", appver ?? "0.0.0");
                cmd.CommandTimeout = 30;
                cmd.ExecuteNonQuery();
            }
        }

        internal class DbVersionInfo
        {
            public string AppVer;
            public int DbVer;
            public DateTime UpdateTime;
        }
    }
    internal static class ZipUtil
    {
        public static void ExtractZip(string zipPath, string destDir)
        {
            // The whole folder is deleted first, so extraction never meets an existing file, but
            // anything already in destDir is lost.
            if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
            Directory.CreateDirectory(destDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, destDir);
        }
    }

}
