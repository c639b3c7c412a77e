/*
 * Tests the kitchen print service end to end: tasks are queued as JSON rows in dbo.Printtask,
 * printed by PrintWorker or PrintTaskProcessor to a CUPS PDF printer, and checked by turning the
 * resulting PDFs into text with pdftotext. Each test instance gets its own desk name, and both the
 * PDF search and the PRINT_SEND log lines are filtered by it, so tickets from other tests or
 * earlier runs are ignored. The constructor clears the queue and resets print settings before each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using PrintService;
using Xunit;

namespace PrintService.Tests
{
    // Needs the SQL Server stand-in at 127.0.0.1,SQL_PORT (default 14330) and the CUPS printer
    // PDF_PRINTER (default PDF, cups-pdf writing to PDF_DIR, default ~/PDF).
    public class PrintServiceTests : IDisposable
    {
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string SqlPort = Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330";
        static readonly string Printer = Environment.GetEnvironmentVariable("PDF_PRINTER") ?? "PDF";
        static readonly string PdfDir = Environment.GetEnvironmentVariable("PDF_DIR") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
        const string Db = "PrintServiceTests";
        static readonly string Cs = "Server=127.0.0.1," + SqlPort + ";Database=" + Db + ";User Id=sa;Password=Sa12345;";
        /// <summary>
        /// A new value per test instance; it is the deskName of every queued task and the key for
        /// finding that test's PDFs and log lines.
        /// </summary>
        readonly string _desk = "D" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Two seconds before construction: only PDFs written from then on are considered.
        /// </summary>
        readonly DateTime _start = DateTime.Now.AddSeconds(-2);

        public PrintServiceTests()
        {
            // The dbconfig beside the test dll, with lines separated by CRLF and the password
            // Base64-encoded; Dispose deletes it.
            File.WriteAllText(Path.Combine(AppDir, "dbconfig"), "Server=127.0.0.1," + SqlPort + "\r\nDatabase=" + Db + "\r\nUser=sa\r\nPassword=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Sa12345")) + "\r\n");
            // Emptying the queue keeps tasks from earlier tests away from the worker and from
            // TakeNextTask.
            Sql("DELETE FROM dbo.Printtask");
            // Default PrintSettings, so settings saved by Settings_SaveAndLoad do not change later
            // tickets.
            PrintTaskRepository.SavePrintSettings(Cs, new PrintSettings());
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(AppDir, "dbconfig"));
        }

        [Fact]
        public void QueuedTask_IsPrintedAndRemoved()
        {
            Queue(1, "Cocina", Printer, Item(11, 1, "Paella", 2), Item(12, 2, "Gazpacho", 3));

            using (var worker = new PrintWorker())
            {
                worker.Start();
                string text = WaitForPdf();
                Assert.Contains(_desk, text);
                Assert.Contains("2 x Paella", text);
                Assert.Contains("3 x Gazpacho", text);
                // A printed task no longer counts as pending.
                Assert.Equal(0, PrintTaskRepository.GetPendingCount(Cs));
            }
        }

        [Fact]
        public void TaskForMissingPrinter_IsLoggedAndTheQueueGoesOn()
        {
            // The first task names a printer CUPS does not have; the second, for the real printer,
            // must still come out.
            Queue(1, "Cocina", "NoSuchPrinter", Item(21, 1, "Tortilla", 1));
            Queue(2, "Barra", Printer, Item(22, 2, "Cafe", 4));

            using (var worker = new PrintWorker())
            {
                worker.Start();
                Assert.Contains("4 x Cafe", WaitForPdf());
            }
            Assert.Equal(0, PrintTaskRepository.GetPendingCount(Cs));
            // The failed send still writes a PRINT_SEND line that names the printer and its one
            // item.
            Assert.Contains(SendLog(), l => l.Contains("printer=NoSuchPrinter") && l.Contains("items=1"));
        }

        [Fact]
        public void TwoGroupsForOnePrinter_PrintOneRunnerTicket()
        {
            Queue(1, "Cocina", Printer, Item(31, 1, "Paella", 2));
            Queue(2, "Barra", Printer, Item(32, 2, "Sangria", 1), Item(33, 3, "Cafe", 5));
            // Two tasks are taken from the queue by hand and processed as one batch, without the
            // worker.
            var records = new List<PrintTaskRecord> { PrintTaskRepository.TakeNextTask(Cs), PrintTaskRepository.TakeNextTask(Cs) };

            PrintTaskProcessor.ProcessBatch(Cs, records);

            string text = WaitForPdf();
            // Both group names share one header because both tasks target the same printer.
            Assert.Contains("[Cocina / Barra]", text);
            // Items keep the order of their tasks and OrderNo: Paella, then Sangria, then Cafe.
            Assert.True(text.IndexOf("2 x Paella") < text.IndexOf("1 x Sangria") && text.IndexOf("1 x Sangria") < text.IndexOf("5 x Cafe"));
            Assert.Single(SendLog(), l => l.Contains("items=3"));
            Assert.Single(SendLog());
            // Waits so that any second PDF from the batch would have time to appear before the
            // one-PDF check.
            Thread.Sleep(2000);
            Assert.Single(PdfTexts());
        }

        [Fact]
        public void Settings_SaveAndLoad()
        {
            var saved = new PrintSettings { KitchenSortMode = 3, MergeSameKitchenItems = true, SplitKitchenItemsByQty = true, PrintDomicilioAddressOnKitchenTicket = true };
            PrintTaskRepository.SavePrintSettings(Cs, saved);

            // The settings are compared through their JSON form, which covers every public
            // property without needing an Equals.
            Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(PrintTaskRepository.GetPrintSettings(Cs)));
        }

        static object Item(int detailId, int orderNo, string name, decimal qty)
        {
            // ProductId reuses detailId, so each item has a distinct product.
            return new { DetailId = detailId, OrderNo = orderNo, ProductId = detailId, Qty = qty, User = "u1", ProductName = name, ProductName2 = "", Opt = "" };
        }

        // The payload as 006's QueueKitchenPrintTasks writes it.
        void Queue(int groupId, string groupName, string printer, params object[] items)
        {
            // Serialised by System.Text.Json with these member names as the JSON keys; printers
            // lists one printer for the group, with one copy.
            var payload = new
            {
                cmd = "kitchen",
                source = "hold",
                id = 7,
                storeId = 0,
                printGroupId = groupId,
                printGroupName = groupName,
                printers = new List<object> { new { ID = groupId, PrinterName = printer, Copies = 1, PaperType = 80, PrintMode = 1 } },
                user = "管理员",
                deskName = _desk,
                zonaName = "Salon",
                orderTime = "2026-01-02 12:30:00",
                items = items
            };
            Sql("INSERT INTO dbo.Printtask (Data, [Time]) VALUES (@Data, GETDATE())", JsonSerializer.Serialize(payload));
        }

        static void Sql(string sql, string data = null)
        {
            using (var c = new SqlConnection(Cs))
            {
                c.Open();
                using (var cmd = new SqlCommand(sql, c))
                {
                    // Only statements that use @Data get the parameter.
                    if (data != null) cmd.Parameters.AddWithValue("@Data", data);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // PRINT_SEND lines of this test's desk.
        List<string> SendLog()
        {
            string file = Path.Combine(AppDir, "PrintService.log");
            // With no log file yet, the result is an empty list instead of an error.
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains("PRINT_SEND") && l.Contains("desk=" + _desk)).ToList() : new List<string>();
        }

        // The newest cups-pdf files first; Mono does not pass the document name to CUPS, so a
        // ticket is found by this test's desk name.
        List<string> PdfTexts()
        {
            var texts = new List<string>();
            if (!Directory.Exists(PdfDir)) return texts;
            // Newest first, and only PDFs written since _start; empty files are skipped.
            foreach (var pdf in new DirectoryInfo(PdfDir).GetFiles("*.pdf").Where(f => f.LastWriteTime >= _start && f.Length > 0).OrderByDescending(f => f.LastWriteTime))
            {
                // pdftotext writes the text to standard output ("-"), and -layout keeps the
                // columns of the ticket.
                var p = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + pdf.FullName + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
                string text = p.StandardOutput.ReadToEnd().Replace("\uFB00", "ff"); // pdftotext gives "ff" as the ligature ﬀ
                p.WaitForExit();
                if (text.Contains(_desk)) texts.Add(text);
            }
            return texts;
        }

        string WaitForPdf()
        {
            // Up to 100 polls 300 ms apart, about 30 s plus pdftotext time, before giving up; the
            // newest matching PDF is returned.
            for (int i = 0; i < 100; i++)
            {
                var texts = PdfTexts();
                if (texts.Count > 0) return texts[0];
                Thread.Sleep(300);
            }
            throw new TimeoutException("no kitchen ticket PDF for desk " + _desk + " in " + PdfDir);
        }
    }
}
