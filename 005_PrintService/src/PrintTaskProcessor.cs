/*
 * Turns queued print records into kitchen tickets. Each record's JSON payload is parsed into a
 * task, and only kitchen tasks with items are kept. A task may be enriched with a delivery address
 * and category data, then paired with each printer target, taken from the task itself or from its
 * print group. Jobs are grouped by printer, paper, mode and order identity. A group whose jobs all
 * use mode 1 and span two or more print groups prints as one merged ticket; otherwise each job
 * prints on its own. Settings are loaded once per batch and shared by every job.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PrintService
{
    internal static class PrintTaskProcessor
    {
        /// <summary>
        /// Pairs one parsed task with one printer target. A task with several targets appears in
        /// several jobs as the same instance, so enrichment done before pairing is seen by all of
        /// them.
        /// </summary>
        private class ResolvedPrintJob
        {
            public KitchenTask Task { get; set; }
            public PrintTarget Target { get; set; }
        }

        /// <summary>
        /// Case-insensitive property matching lets JSON keys differ in casing from the KitchenTask
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Runs a single record through the batch path. A null record means nothing to do and
        /// returns true.
        /// </summary>
        public static bool Process(string connStr, PrintTaskRecord record)
        {
            if (record == null) return true;
            return ProcessBatch(connStr, new List<PrintTaskRecord> { record });
        }

        /// <summary>
        /// Returns true when the records are empty and after the batch completes. Exceptions from
        /// loading settings or from deserialization are not caught here.
        /// </summary>
        public static bool ProcessBatch(string connStr, List<PrintTaskRecord> records)
        {
            if (records == null || records.Count == 0) return true;

            var settings = PrintTaskRepository.GetPrintSettings(connStr);

            var resolvedJobs = new List<ResolvedPrintJob>();

            foreach (var record in records)
            {
                KitchenTask task = ParseTask(record);
                if (task == null) continue;
                // A missing TaskType counts as "kitchen". Any other type, compared ignoring case,
                // is skipped.
                if (!string.Equals(task.TaskType ?? "kitchen", "kitchen", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (task.Items == null || task.Items.Count == 0) continue;

                if (settings.PrintDomicilioAddressOnKitchenTicket)
                    TryFillDomicilioKitchenAddress(connStr, task);

                var targets = ResolveTargets(connStr, task);
                if (targets.Count == 0) continue;

                // Category data is loaded only for sort mode 3, and only if some target normalizes
                // to 80 paper in mode 1. For example, a target with PaperType 0 and PrintMode 0
                // normalizes to 80 and 1, so it qualifies.
                if (settings.KitchenSortMode == 3 &&
                    targets.Any(t => NormalizePaperType(t.PaperType) == 80 &&
                                     NormalizePrintMode(t.PrintMode) == 1))
                {
                    TryFillCategoryInfo(connStr, task);
                }

                foreach (var target in targets)
                {
                    // Normalizes the target in place before pairing, so BuildMergeKey and
                    // PrintOnce see the same values. Copies is raised to at least 1.
                    target.Copies = System.Math.Max(1, target.Copies);
                    target.PaperType = NormalizePaperType(target.PaperType);
                    target.PrintMode = NormalizePrintMode(target.PrintMode);

                    resolvedJobs.Add(new ResolvedPrintJob
                    {
                        Task = task,
                        Target = target
                    });
                }
            }

            if (resolvedJobs.Count == 0) return true;

            // GroupBy keeps first-seen key order, so groups print in the order their first job was
            // resolved.
            foreach (var group in resolvedJobs.GroupBy(BuildMergeKey))
            {
                var groupedJobs = group.ToList();

                if (ShouldMergeAsRunnerTicket(groupedJobs))
                {
                    KitchenTask mergedTask = MergeKitchenTasks(groupedJobs.Select(x => x.Task).ToList());
                    PrintTarget mergedTarget = CloneTargetForMergedJob(groupedJobs.Select(x => x.Target).ToList());

                    // The clone's paper type is passed with mode 1, which CloneTargetForMergedJob
                    // always sets.
                    PrintOnce(mergedTask, mergedTarget, mergedTarget.PaperType, mergedTarget.PrintMode, settings);
                }
                else
                {
                    foreach (var job in groupedJobs)
                        PrintOnce(job.Task, job.Target, job.Target.PaperType, job.Target.PrintMode, settings);
                }
            }

            return true;
        }

        private static KitchenTask ParseTask(PrintTaskRecord record)
        {
            string xml = record == null ? null : record.Data;
            // Blank or whitespace Data yields null, so the caller skips the record.
            if (string.IsNullOrWhiteSpace(xml)) return null;

            var task = JsonSerializer.Deserialize<KitchenTask>(xml, _jsonOptions);
            if (task == null) return null;

            // Queue identity and time come from the record, replacing any values in the payload.
            task.QueueId = record.ID;
            task.QueueTime = record.Time;
            return task;
        }

        /// <summary>
        /// Fills the address only when ZonaName or SourceType, trimmed, equals "Domicilio" ignoring
        /// case. Any exception is swallowed and leaves the task unchanged.
        /// </summary>
        private static void TryFillDomicilioKitchenAddress(string connStr, KitchenTask task)
        {
            try
            {
                if (task == null) return;
                string zona = (task.ZonaName ?? string.Empty).Trim();
                string sourceType = (task.SourceType ?? string.Empty).Trim();
                if (!string.Equals(zona, "Domicilio", System.StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(sourceType, "Domicilio", System.StringComparison.OrdinalIgnoreCase))
                    return;

                task.DomicilioKitchenAddress = PrintTaskRepository.LoadDomicilioKitchenAddress(connStr, task);
            }
            catch
            {
            }
        }

        private static void TryFillCategoryInfo(string connStr, KitchenTask task)
        {
            try
            {
                if (task == null || task.Items == null || task.Items.Count == 0) return;

                var categories = PrintTaskRepository.LoadKitchenItemCategories(
                    connStr,
                    task.SourceType,
                    task.HoldId,
                    task.SalesId,
                    task.Items);

                if (categories == null || categories.Count == 0) return;

                // Ids of zero or less are excluded, so they never match. Duplicate ids keep their
                // first row.
                var byDetailId = categories
                    .Where(x => x.DetailId > 0)
                    .GroupBy(x => x.DetailId)
                    .ToDictionary(g => g.Key, g => g.First());

                var byProductId = categories
                    .Where(x => x.ProductId > 0)
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(g => g.Key, g => g.First());

                foreach (var item in task.Items)
                {
                    if (item == null) continue;

                    CategoryLookupInfo info = null;
                    // A DetailId match wins, and ProductId is the fallback. For example, an item
                    // with DetailId 0 and ProductId 15 is looked up only in byProductId under 15.
                    if (item.DetailId > 0) byDetailId.TryGetValue(item.DetailId, out info);
                    if (info == null && item.ProductId > 0) byProductId.TryGetValue(item.ProductId, out info);

                    if (info != null)
                    {
                        // ProductId is filled only when the item lacks one. The category fields
                        // are always overwritten, and a null name becomes empty.
                        if (item.ProductId <= 0 && info.ProductId > 0) item.ProductId = info.ProductId;
                        item.CategoryId = info.CategoryId;
                        item.CategoryName = info.CategoryName ?? string.Empty;
                        item.CategorySortOrder = info.CategorySortOrder;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs before printing, so the attempt is recorded even if printing throws. Exceptions are
        /// swallowed so one failing printer does not stop the remaining jobs in the batch.
        /// </summary>
        private static void PrintOnce(KitchenTask task, PrintTarget target, int paperType, int printMode, PrintSettings settings)
        {
            try
            {
                WritePrintSendLog(task, target, paperType, printMode);
                KitchenTicketPrinter.Print(task, target, paperType, printMode, settings);
            }
            catch
            {
            }
        }

        private static void WritePrintSendLog(KitchenTask task, PrintTarget target, int paperType, int printMode)
        {
            try
            {
                string printerName = target == null ? string.Empty : (target.PrinterName ?? string.Empty);
                string zona = task == null ? string.Empty : (task.ZonaName ?? string.Empty);
                string desk = task == null ? string.Empty : (task.DeskName ?? string.Empty);
                int items = task == null || task.Items == null ? 0 : task.Items.Count;

                string line =
                    "PRINT_SEND printer=" + printerName +
                    "; paper=" + paperType +
                    "; mode=" + printMode +
                    "; zona=" + zona +
                    "; desk=" + desk +
                    "; items=" + items;

                // Appends to PrintService.log in the application base directory, stamped with
                // local time. Write failures are ignored.
                string file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PrintService.log");
                File.AppendAllText(file, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + System.Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Printers listed on the task take precedence. Only when none has a non-blank name does it
        /// fall back to the print group.
        /// </summary>
        private static List<PrintTarget> ResolveTargets(string connStr, KitchenTask task)
        {
            var targets = (task.Printers ?? new List<PrintTarget>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.PrinterName))
                .ToList();

            if (targets.Count == 0)
            {
                PrintGroupInfo group = ResolveGroup(connStr, task);
                if (group != null)
                {
                    // The group's name is copied only when the task has none. That name later
                    // feeds ShouldMergeAsRunnerTicket and MergeGroupNames.
                    if (string.IsNullOrWhiteSpace(task.GroupName))
                        task.GroupName = group.GroupName;

                    targets = group.Targets
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.PrinterName))
                        .ToList();
                }
            }

            return targets;
        }

        /// <summary>
        /// Printer name and source type are compared trimmed and lowercased, so "Bar " and "bar"
        /// share a key. Zona, desk and order time are only trimmed, so their case still separates
        /// groups.
        /// </summary>
        private static string BuildMergeKey(ResolvedPrintJob job)
        {
            KitchenTask task = job.Task;
            PrintTarget target = job.Target;

            return string.Join("|", new[]
            {
                NormalizePrinterName(target.PrinterName),
                target.PaperType.ToString(),
                target.PrintMode.ToString(),
                (task.SourceType ?? string.Empty).Trim().ToLowerInvariant(),
                task.HoldId.ToString(),
                task.SalesId.ToString(),
                (task.ZonaName ?? string.Empty).Trim(),
                (task.DeskName ?? string.Empty).Trim(),
                (task.OrderTime ?? string.Empty).Trim()
            });
        }

        /// <summary>
        /// Requires at least two jobs, all in mode 1. Two or more distinct positive PrintGroupIds
        /// decide a merge. Otherwise distinct non-blank group names ignoring case decide it. For
        /// example, ids 3 and 3 with names "Grill" and "Fryer" merge, while ids 0 and 0 with
        /// "Grill" and "grill" do not.
        /// </summary>
        private static bool ShouldMergeAsRunnerTicket(List<ResolvedPrintJob> jobs)
        {
            if (jobs == null || jobs.Count <= 1) return false;

            if (jobs.Any(x => x.Target == null || x.Target.PrintMode != 1))
                return false;

            int distinctGroups = jobs
                .Select(x => x.Task == null ? 0 : x.Task.PrintGroupId)
                .Where(x => x > 0)
                .Distinct()
                .Count();

            if (distinctGroups >= 2)
                return true;

            int distinctGroupNames = jobs
                .Select(x => (x.Task == null ? string.Empty : (x.Task.GroupName ?? string.Empty)).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Count();

            return distinctGroupNames >= 2;
        }

        /// <summary>
        /// Header fields come from the first task. Items from all tasks are concatenated and
        /// ordered by OrderNo, then DetailId. Printers is empty because the merged target is passed
        /// separately.
        /// </summary>
        private static KitchenTask MergeKitchenTasks(List<KitchenTask> tasks)
        {
            KitchenTask first = tasks.First();

            return new KitchenTask
            {
                QueueId = first.QueueId,
                QueueTime = first.QueueTime,
                TaskType = first.TaskType,
                SourceType = first.SourceType,
                HoldId = first.HoldId,
                SalesId = first.SalesId,
                PrintGroupId = first.PrintGroupId,
                GroupName = MergeGroupNames(tasks),
                UserName = first.UserName,
                DeskName = first.DeskName,
                ZonaName = first.ZonaName,
                OrderTime = first.OrderTime,
                DomicilioKitchenAddress = first.DomicilioKitchenAddress,
                Items = tasks
                    .SelectMany(x => x.Items ?? new List<KitchenTaskItem>())
                    .OrderBy(x => x.OrderNo)
                    .ThenBy(x => x.DetailId)
                    .ToList(),
                Printers = new List<PrintTarget>()
            };
        }

        /// <summary>
        /// Joins distinct trimmed names, keeping the first spelling. For example, "Grill", " grill"
        /// and "Fryer" give "Grill / Fryer"; no names gives an empty string.
        /// </summary>
        private static string MergeGroupNames(List<KitchenTask> tasks)
        {
            var groupNames = tasks
                .Select(x => (x.GroupName ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (groupNames.Count == 0) return string.Empty;
            return string.Join(" / ", groupNames);
        }

        /// <summary>
        /// Keeps the first target's ID, name and paper, and forces mode 1. Copies is the largest in
        /// the group, at least 1; copies of 1 and 2 give 2.
        /// </summary>
        private static PrintTarget CloneTargetForMergedJob(List<PrintTarget> targets)
        {
            PrintTarget first = targets.First();

            return new PrintTarget
            {
                ID = first.ID,
                PrinterName = first.PrinterName,
                Copies = System.Math.Max(1, targets.Max(x => x.Copies)),
                PaperType = first.PaperType,
                PrintMode = 1
            };
        }

        private static string NormalizePrinterName(string printerName)
        {
            return (printerName ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static int NormalizePaperType(int paperType)
        {
            // Any value other than 40 becomes 80.
            return paperType == 40 ? 40 : 80;
        }

        private static int NormalizePrintMode(int printMode)
        {
            // Any value other than 2 becomes 1.
            return printMode == 2 ? 2 : 1;
        }

        /// <summary>
        /// Tries the id lookup when the id is positive, then the trimmed group name. Returns null
        /// when neither lookup finds a group.
        /// </summary>
        private static PrintGroupInfo ResolveGroup(string connStr, KitchenTask task)
        {
            if (task.PrintGroupId > 0)
            {
                PrintGroupInfo byId = PrintTaskRepository.GetPrintGroupById(connStr, task.PrintGroupId);
                if (byId != null) return byId;
            }

            string groupName = (task.GroupName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                PrintGroupInfo byName = PrintTaskRepository.GetPrintGroupByName(connStr, groupName);
                if (byName != null) return byName;
            }

            return null;
        }
    }
}
