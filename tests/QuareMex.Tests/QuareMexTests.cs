/*
 * Tests the updater. One class checks GO-based batch splitting and the form's private version
 * comparison directly. The other serves a manifest and Release.zip from a local python http.server
 * and writes the settings, dbconfig and menu files into the app directory. It then runs
 * FormUpdater in auto mode on its own STA thread and checks the database, the copied files and the
 * written version. Each test instance gets its own server directory and port, and Dispose removes
 * them and the written files.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuareMex.Tests
{
    public class SplitAndVersionTests
    {
        [Fact]
        public void SplitByGo_SplitsOnlyOnLinesThatAreGoAlone()
        {
            // A line splits only when it holds GO alone, whatever the case or surrounding spaces.
            // "GO 5" and "GO;" stay inside the second batch. The last GO ends a batch with nothing
            // after it, so exactly two batches are expected and no empty trailing batch may
            // appear.
            var batches = SqlBatchSplitter.SplitByGo("CREATE TABLE a (x INT)\r\n go \nSELECT 1\nGO 5\nGO;\rGO");
            // Trimming and CRLF normalization keep the test from depending on whitespace or line
            // endings.
            Assert.Equal(new[] { "CREATE TABLE a (x INT)", "SELECT 1\nGO 5\nGO;" },
                batches.Select(b => b.Trim().Replace("\r\n", "\n")));
        }

        [Fact]
        public void CloudVersionNewer_ComparesNumbers_ElseAnyTextDifference()
        {
            // private method of the form; it uses no state, so no window is made
            var form = (FormUpdater)FormatterServices.GetUninitializedObject(typeof(FormUpdater));
            // The constructor never ran on this object, so its finalizer is suppressed as well.
            GC.SuppressFinalize(form);
            var m = typeof(FormUpdater).GetMethod("IsCloudVersionNewer", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, string, bool> newer = (c, l) => (bool)m.Invoke(form, new object[] { c, l });

            // Numbers are compared, not text: 10 > 9, although "1.10.0" sorts before "1.9.0" as a
            // string.
            Assert.True(newer("1.10.0", "1.9.0"));
            Assert.False(newer("1.9.0", "1.10.0"));
            // "1.1-beta" doesn't parse as numbers, so any text difference counts as newer.
            Assert.True(newer("1.1-beta", "1.1.0"));
            // Case and surrounding whitespace are ignored when the texts are compared.
            Assert.False(newer("v2", " V2 "));
        }
    }

    // runs under xvfb-run: the form opens; needs the SQL Server stand-in at 127.0.0.1,SQL_PORT
    public class UpdateFromLocalServerTests : IDisposable
    {
        /// <summary>
        /// The updater reads its settings here and copies released files here.
        /// </summary>
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Falls back to 14330 when SQL_PORT is unset.
        /// </summary>
        static readonly string SqlPort = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
        const string Db = "QuareMexTests";
        /// <summary>
        /// A new GUID per instance, so tests never share a served directory.
        /// </summary>
        readonly string _srv = Path.Combine(Path.GetTempPath(), "quaremex-srv-" + Guid.NewGuid().ToString("N"));
        readonly Process _http;

        public UpdateFromLocalServerTests()
        {
            Directory.CreateDirectory(_srv);
            // Port 0 makes the OS pick a free port, which is released for http.server to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _http = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + _srv + "\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });

            // Version 1.1.0 is newer than the 1.0.0 written below, so the update proceeds.
            File.WriteAllText(Path.Combine(_srv, "manifest.json"), "{\"app\":{\"version\":\"1.1.0\",\"url\":\"http://127.0.0.1:" + port + "/Release.zip\"}}");
            File.WriteAllText(Path.Combine(AppDir, "Local_Settings.ini"), "[APP]\r\nVersion=1.0.0\r\nManifestUrl=http://127.0.0.1:" + port + "/manifest.json\r\n");
            // The password is stored Base64-encoded. The zip carries another dbconfig that must
            // not replace this one.
            File.WriteAllText(Path.Combine(AppDir, "dbconfig"), "Server=127.0.0.1," + SqlPort + "\r\nDatabase=" + Db + "\r\nUser=sa\r\nPassword=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Sa12345")) + "\r\n");
            File.WriteAllText(Path.Combine(AppDir, "menu.txt"), "v1");
            // Dropping the table lets update.sql create it, and lets the failure test check that
            // it is absent.
            Sql("IF OBJECT_ID(N'dbo.UpdNew', N'U') IS NOT NULL DROP TABLE dbo.UpdNew");

            // Waits up to 50 × 200 ms = 10 s for the server to accept connections, then carries on
            // regardless.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            // Kill throws if the server has already exited, and that is ignored.
            try { _http.Kill(); } catch { }
            Directory.Delete(_srv, true);
            foreach (var f in new[] { "Local_Settings.ini", "dbconfig", "menu.txt", "Release.zip" })
                File.Delete(Path.Combine(AppDir, f));
            if (Directory.Exists(Path.Combine(AppDir, "_tmp_update"))) Directory.Delete(Path.Combine(AppDir, "_tmp_update"), true);
        }

        [Fact]
        public void Update_RunsSqlCopiesFilesKeepsDbconfigAndWritesVersion()
        {
            Publish("CREATE TABLE dbo.UpdNew (Id INT NOT NULL)\r\nGO\r\nINSERT INTO dbo.UpdNew (Id) VALUES (1)\r\nGO\r\n");
            string dbconfig = File.ReadAllText(Path.Combine(AppDir, "dbconfig"));

            RunAuto();

            Assert.Equal(1, Sql("SELECT COUNT(*) FROM dbo.UpdNew"));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(AppDir, "menu.txt")));
            Assert.Equal(dbconfig, File.ReadAllText(Path.Combine(AppDir, "dbconfig")));
            Assert.Contains("Version=1.1.0", File.ReadAllLines(Path.Combine(AppDir, "Local_Settings.ini")));
        }

        [Fact]
        public void FailingUpdateSql_LeavesDatabaseFilesAndVersionAsTheyWere()
        {
            // The second batch fails after the first has created UpdNew, so all batches must be
            // undone together.
            Publish("CREATE TABLE dbo.UpdNew (Id INT NOT NULL)\r\nGO\r\nINSERT INTO dbo.NoSuchTable (Id) VALUES (1)\r\nGO\r\n");

            Assert.Contains("升级失败", RunAuto());

            Assert.Equal(0, Sql("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p", "UpdNew"));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(AppDir, "menu.txt")));
            Assert.Contains("Version=1.0.0", File.ReadAllLines(Path.Combine(AppDir, "Local_Settings.ini")));
        }

        void Publish(string updateSql)
        {
            // Each test builds a fresh archive of three entries: the new menu, a foreign dbconfig
            // and update.sql.
            using (var zip = ZipFile.Open(Path.Combine(_srv, "Release.zip"), ZipArchiveMode.Create))
            {
                foreach (var e in new[] { new[] { "menu.txt", "v2" }, new[] { "dbconfig", "Server=elsewhere" }, new[] { "update.sql", updateSql } })
                    using (var w = new StreamWriter(zip.CreateEntry(e[0]).Open()))
                        w.Write(e[1]);
            }
        }

        // QuareMex --auto: closes its "done" MessageBox (it then closes itself), or closes the form once the log shows a failure
        static string RunAuto()
        {
            FormUpdater form = null;
            var made = new ManualResetEvent(false);
            // Setting the event once form is assigned guarantees that Invoke below sees a non-null
            // form.
            var t = new Thread(() => { form = new FormUpdater(true); made.Set(); Application.Run(form); });
            // Windows Forms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            made.WaitOne();

            string log = "";
            // Polls at most 200 times, Join waiting up to 300 ms each (about 60 s), and stops once
            // the thread ends.
            for (int i = 0; i < 200 && !t.Join(300); i++)
            {
                try
                {
                    // InvalidOperationException is swallowed when the form's handle is not yet
                    // created or already destroyed.
                    log = (string)form.Invoke(new Func<string>(() =>
                    {
                        foreach (var o in Application.OpenForms.Cast<Form>().Where(o => o != form).ToList()) o.Close();
                        // The log is taken as the first TextBox among the form's grandchild
                        // controls, so a layout change breaks this lookup.
                        string text = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TextBox>().First().Text;
                        if (text.Contains("升级失败")) form.Close();
                        return text;
                    }));
                }
                catch (InvalidOperationException) { }
            }
            Assert.False(t.IsAlive, "QuareMex did not finish: " + log);
            return log;
        }

        /// <summary>
        /// ExecuteScalar yields null for statements like DROP, and Convert.ToInt32 turns that into
        /// 0.
        /// </summary>
        static int Sql(string sql, string p = null)
        {
            using (var c = new SqlConnection("Server=127.0.0.1," + SqlPort + ";Database=" + Db + ";User Id=sa;Password=Sa12345;"))
            using (var cmd = new SqlCommand(sql, c))
            {
                c.Open();
                if (p != null) cmd.Parameters.AddWithValue("@p", p);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
