/*
 * Takes full SQL Server backups of the application database, restores them, removes old backup
 * files and decides when an automatic backup is due. CheckAutoBackup drives the automatic path. It
 * reads the database name from the connection string and the folder and intervals from
 * Local_Settings.ini through IniFile. It passes the folder through NormalizeBackupFolder and then
 * FixToSafeBackupFolderIfNeeded, calls BackupDatabase with a timestamped file name and finally
 * calls CleanupOldBackups. Backup files are named dbName_yyyyMMdd_HHmmss.bak, and the daily check,
 * the interval check and the cleanup all find earlier backups by that pattern. A static flag keeps
 * automatic runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DraveLio;
namespace DraveLio
{
    public static class BackupHelper
    {
        /// <summary>
        /// Set to 1 by CheckAutoBackup while an automatic run is in progress and back to 0 in its
        /// finally block; it is changed only through Interlocked, so when calls race exactly one of
        /// them gets to run.
        /// </summary>
        private static int _autoBackupRunning = 0;

        /// <summary>
        /// Every folder-correcting path in this class falls back to this folder, which sits under
        /// the program's own base directory.
        /// </summary>
        public static string GetDefaultBackupFolder()
        {
            // 强制默认：程序根目录\Backup
            // 解决：安装在 D:\DRAVELIO 且设置 D:\ 时，SQL Server 无法写入导致备份失败
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
        }

        /// <summary>
        /// Turns a configured folder into an absolute path. Empty or whitespace input yields the
        /// default folder, and a relative value such as "Backup2" becomes &lt;program
        /// folder&gt;\Backup2.
        /// </summary>
        public static string NormalizeBackupFolder(string folder)
        {
            folder = (folder ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folder))
                return GetDefaultBackupFolder();

            // 相对路径：相对程序根目录
            if (!Path.IsPathRooted(folder))
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);

            // GetFullPath resolves segments such as ".."; if it throws on a malformed path, the
            // default folder is returned instead of an error.
            try { return Path.GetFullPath(folder); }
            catch { return GetDefaultBackupFolder(); }
        }

        /// <summary>
        /// 自动修正备份目录：
        /// - 空/非法/不存在 -> 程序根目录\Backup
        /// - 磁盘根目录（例如 D:\） -> 程序根目录\Backup（避免 SQL Server 权限问题且影响客户备份识别）
        /// 修正后会写回 Local_Settings.ini
        /// </summary>
        public static string FixToSafeBackupFolderIfNeeded(string folder, string settingsPath)
        {
            try
            {
                // IsDriveRoot catches its own errors and returns false, so an unparsable path does
                // not take this branch; it falls through to the directory-creation attempt below.
                if (string.IsNullOrWhiteSpace(folder) || IsDriveRoot(folder))
                {
                    string fixedPath = GetDefaultBackupFolder();

                    // 写回配置，后续统一使用
                    try { IniFile.WriteString(settingsPath, "Backup", "BackupFolder", fixedPath); } catch { }

                    // The default folder is returned without being created here; CheckAutoBackup
                    // and BackupDatabase create it when they need it.
                    return fixedPath;
                }

                // 目录不存在就尝试建；建不了则回退默认 Backup
                try
                {
                    // A folder that exists or can be created is returned unchanged and is not
                    // written back to the settings; only a creation failure switches to the
                    // default.
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    return folder;
                }
                catch
                {
                    string fixedPath = GetDefaultBackupFolder();
                    // Both creating the default folder and writing it back are best effort, and
                    // failures are ignored so the caller still receives a path.
                    try { Directory.CreateDirectory(fixedPath); } catch { }
                    try { IniFile.WriteString(settingsPath, "Backup", "BackupFolder", fixedPath); } catch { }
                    return fixedPath;
                }
            }
            catch
            {
                // Any unexpected failure in the checks above still yields the default folder, so
                // this method never throws.
                return GetDefaultBackupFolder();
            }
        }

        /// <summary>
        /// Returns the Initial Catalog of the connection string. It returns an empty string when
        /// the string cannot be parsed or names no database, and CheckAutoBackup skips the backup
        /// on that empty result.
        /// </summary>
        public static string GetDatabaseName(string connStr)
        {
            try
            {
                var b = new SqlConnectionStringBuilder(connStr);
                return b.InitialCatalog ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 执行数据库全量备份（SQL Server 版）
        /// </summary>
        public static void BackupDatabase(string connStr, string dbName, string backupFilePath)
        {
            // The checks run in this order: empty path, relative path, missing directory part,
            // then a drive root such as D:\ as the directory. Each one throws before any
            // connection is opened. An absolute path is required because the file is written by
            // the SQL Server service, which does not resolve a relative path against this
            // program's folder.
            if (string.IsNullOrWhiteSpace(backupFilePath))
                throw new ArgumentException("backupFilePath is empty.");

            // ✅ SQL Server 必须拿到“完整路径”
            if (!Path.IsPathRooted(backupFilePath))
                throw new InvalidOperationException(Lang.TMulti("dbbackup.err_backup_abs_path", "备份路径必须是绝对路径，禁止使用相对路径。"));

            // "D:\Backup\Shop.bak" gives "D:\Backup", while "D:\Shop.bak" gives "D:\", which the
            // drive-root check rejects.
            string dir = Path.GetDirectoryName(backupFilePath);
            if (string.IsNullOrWhiteSpace(dir))
                throw new InvalidOperationException(Lang.TMulti("dbbackup.err_backup_dir_invalid", "备份目录无效。"));

            // ✅ 禁止写磁盘根目录（带反斜杠也拦截）
            if (IsDriveRoot(dir))
                throw new InvalidOperationException(Lang.TMulti("dbbackup.err_backup_root_forbidden", "禁止写入磁盘根目录（例如 D:\\）。请设置到某个文件夹（例如 D:\\BACKUP），或使用程序目录\\Backup。"));

            // ✅ 确保目录存在（本机路径）
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The directory was created by this process, so that step only helps when SQL Server
            // runs on the same machine and sees the same path.
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();

                // The database name is spliced into the text through QuoteIdentifier, while the
                // file path and backup-set name travel as parameters. WITH INIT overwrites any
                // backup sets already in the target file instead of appending to them.
                string sql = $@"BACKUP DATABASE {QuoteIdentifier(dbName)}
TO DISK = @path
WITH INIT, NAME = @name";

                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@path", backupFilePath);
                    cmd.Parameters.AddWithValue("@name", dbName + "_FullBackup");
                    // 600 seconds, instead of the 30-second default, so that large databases can
                    // finish.
                    cmd.CommandTimeout = 600;

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // 常见：权限不足
                        string msg = ex.Message;
                        // Only permission failures are wrapped, recognised by English or Chinese
                        // "access denied" text in the server message. They become a new Exception
                        // that explains what to change and appends the original text; the
                        // SqlException is not kept as an inner exception.
                        if (msg != null &&
                            (msg.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             msg.IndexOf("访问被拒绝", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             msg.IndexOf("拒绝访问", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            throw new Exception(Lang.TMulti("dbbackup.err_backup_permission", "SQL Server 无法写入备份目录（权限不足）。\n请把备份目录改到：程序根目录\\Backup，或给 SQL Server 服务账号赋予该目录写入权限。\n\n原始错误：\n") + ex.Message);
                        }
                        // Every other SQL error propagates unchanged, with its original stack
                        // trace.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Connects to master rather than the target database, because a session using the target
        /// database would keep it busy and block the restore. The sequence is: force single-user
        /// mode if the database exists, run RESTORE WITH REPLACE, then switch back to multi-user
        /// mode.
        /// </summary>
        public static void RestoreDatabase(string connStr, string dbName, string backupFilePath)
        {
            var b = new SqlConnectionStringBuilder(connStr);
            b.InitialCatalog = "master";

            using (var conn = new SqlConnection(b.ConnectionString))
            {
                conn.Open();

                // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back
                // their open transactions. The IF EXISTS guard lets a restore into a
                // not-yet-existing database proceed without an ALTER error.
                using (var cmdSingle = new SqlCommand($@"
IF EXISTS(SELECT * FROM sys.databases WHERE name = @dbName)
BEGIN
    ALTER DATABASE {QuoteIdentifier(dbName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
END", conn))
                {
                    cmdSingle.Parameters.AddWithValue("@dbName", dbName ?? "");
                    cmdSingle.ExecuteNonQuery();
                }

                try
                {
                    // REPLACE lets the restore overwrite an existing database even when the backup
                    // came from a database with a different name.
                    using (var cmdRestore = new SqlCommand($@"
RESTORE DATABASE {QuoteIdentifier(dbName)}
FROM DISK = @path
WITH REPLACE;", conn))
                    {
                        cmdRestore.Parameters.AddWithValue("@path", backupFilePath);
                        cmdRestore.CommandTimeout = 600;
                        cmdRestore.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // On failure the database is put back into multi-user mode if it still exists.
                    // Errors from that attempt are swallowed, so the caller receives the original
                    // restore exception.
                    try
                    {
                        using (var cmdReset = new SqlCommand($@"
IF EXISTS(SELECT * FROM sys.databases WHERE name = @dbName)
BEGIN
    ALTER DATABASE {QuoteIdentifier(dbName)} SET MULTI_USER;
END", conn))
                        {
                            cmdReset.Parameters.AddWithValue("@dbName", dbName ?? "");
                            cmdReset.ExecuteNonQuery();
                        }
                    }
                    catch { }
                    throw;
                }

                // This runs only after a successful restore, when the database is known to exist,
                // so no IF EXISTS guard is used.
                using (var cmdMulti = new SqlCommand($"ALTER DATABASE {QuoteIdentifier(dbName)} SET MULTI_USER;", conn))
                {
                    cmdMulti.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 清理旧备份文件
        /// </summary>
        public static void CleanupOldBackups(string folder, string dbName, int retainCount)
        {
            // Keeps the newest retainCount files matching dbName_*.bak and deletes the rest. A
            // missing folder or a count of zero or less deletes nothing, and a failure to list the
            // folder returns quietly.
            int keep = retainCount;
            if (!Directory.Exists(folder) || keep <= 0)
                return;

            var files = new List<FileInfo>();
            try
            {
                foreach (string f in Directory.GetFiles(folder, dbName + "_*.bak"))
                    files.Add(new FileInfo(f));
            }
            catch { return; }

            // 按创建时间倒序排序：最新的在前
            files.Sort(delegate (FileInfo a, FileInfo b) {
                // Sorts newest first by file creation time. With keep = 20 and 23 matching files,
                // indices 0..19 stay and the three oldest (20, 21 and 22) are deleted.
                return b.CreationTime.CompareTo(a.CreationTime);
            });

            // 保留 N 个：[0..N-1]，删除 [N..]
            for (int i = keep; i < files.Count; i++)
            {
                // A file that cannot be deleted is skipped, and the loop continues with the
                // remaining files.
                try { files[i].Delete(); }
                catch { /* 删除失败可忽略 */ }
            }
        }
        /// <summary>
        /// 检查并执行自动备份
        /// </summary>
        public static void CheckAutoBackup(string connStr)
        {
            // CompareExchange moves the flag from 0 to 1 and returns the previous value. A nonzero
            // result means another call is running, so this call returns without touching the
            // flag. Every later return passes through the finally block that clears it.
            if (Interlocked.CompareExchange(ref _autoBackupRunning, 1, 0) != 0) return;
            try
            {
            string dbName = GetDatabaseName(connStr);
            if (string.IsNullOrWhiteSpace(dbName)) return;

            // 从设置文件读取配置
            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");

            // An empty setting is replaced with the default folder, which is also written back, so
            // the next run reads a concrete path.
            string rawFolder = IniFile.ReadString(settingsPath, "Backup", "BackupFolder", "").Trim();

            // 没配置就默认：程序根目录\Backup
            if (string.IsNullOrWhiteSpace(rawFolder))
            {
                rawFolder = GetDefaultBackupFolder();
                try { IniFile.WriteString(settingsPath, "Backup", "BackupFolder", rawFolder); } catch { }
            }

            // 先归一化（防止相对路径）
            rawFolder = NormalizeBackupFolder(rawFolder);

            // 再自动修正：磁盘根目录/不可写 -> Backup
            string folder = FixToSafeBackupFolderIfNeeded(rawFolder, settingsPath);
            // AutoBackupDays is the minimum gap in days between automatic backups: 1 means once
            // per calendar day, and 0 or less turns automatic backup off. RetainDays is passed to
            // CleanupOldBackups as a count of files to keep, not as an age.
            int autoDays = IniFile.ReadInt(settingsPath, "Backup", "AutoBackupDays", 1);
            int retain = IniFile.ReadInt(settingsPath, "Backup", "RetainDays", 20);

            // 如果自动备份频率为 0，则直接返回
            if (autoDays <= 0) return;

            // 确保备份目录存在
            if (!Directory.Exists(folder))
            {
                try { Directory.CreateDirectory(folder); }
                catch { return; }
            }

            DateTime now = DateTime.Now;
            bool shouldBackup = false;
            // Daily mode only looks for a file whose name carries today's yyyyMMdd digits. A
            // backup made late yesterday therefore still allows a new one after midnight.
            if (autoDays == 1)
            {
                string prefix = dbName + "_" + now.ToString("yyyyMMdd") + "_";
                string[] existing;
                try { existing = Directory.GetFiles(folder, prefix + "*.bak"); } catch { return; }
                if (existing != null && existing.Length > 0) return;
                shouldBackup = true;
            }
            else
            {
                // Interval mode uses the newest creation time among the matching files. With
                // autoDays = 3, a newest file 2.9 days old means no backup. At 3.0 days or more,
                // or with no files at all (maxCreate left at MinValue), a backup runs.
                DateTime maxCreate = DateTime.MinValue;
                try
                {
                    foreach (var f in Directory.GetFiles(folder, dbName + "_*.bak"))
                    {
                        try
                        {
                            FileInfo info = new FileInfo(f);
                            if (info.CreationTime > maxCreate) maxCreate = info.CreationTime;
                        }
                        catch { }
                    }
                }
                catch { return; }

                if (maxCreate == DateTime.MinValue || (now - maxCreate).TotalDays >= autoDays)
                    shouldBackup = true;
            }

            if (!shouldBackup) return;

            // 执行备份
            string backupName = string.Format("{0}_{1:yyyyMMdd_HHmmss}.bak", dbName, now);
            // The timestamped name matches both the daily prefix check and the dbName_*.bak
            // pattern used by the interval check and by CleanupOldBackups.
            string backupPath = Path.Combine(folder, backupName);

            // If this throws, cleanup and the LastBackupTime write are skipped, and the catch
            // below logs the error.
            BackupDatabase(connStr, dbName, backupPath);

            // 清理旧备份
            if (retain > 0)
            {
                CleanupOldBackups(folder, dbName, retain);
            }

            // 记录本次备份成功的时间
            try
            {
                // Written only after BackupDatabase has returned. The decision to back up is based
                // on file names and creation times, not on this value.
                IniFile.WriteString(settingsPath, "Backup", "LastBackupTime", now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
            }
            catch (Exception ex)
            {
                // Failures are traced rather than rethrown, so callers of CheckAutoBackup never
                // see a backup error.
                Trace.TraceError("Automatic database backup did not complete: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref _autoBackupRunning, 0);
            }
        }

        private static string QuoteIdentifier(string name)
        {
            // Wraps the name in brackets and doubles any closing bracket, so My]Db becomes
            // [My]]Db]; a null name becomes [].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns true when the absolute path, with trailing backslashes removed, equals its root.
        /// "D:\" gives "D:" against "D:" (true), while "D:\BACKUP" gives "D:\BACKUP" against "D:"
        /// (false). Empty input or any exception yields false.
        /// </summary>
        private static bool IsDriveRoot(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                var di = new DirectoryInfo(Path.GetFullPath(path));
                var root = di.Root; // e.g. D:\
                string full = di.FullName.TrimEnd('\\');
                string rootp = root.FullName.TrimEnd('\\');
                return full.Equals(rootp, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }


}
