using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrintService
{
    /// <summary>
    /// One row of dbo.Printtask as it was dequeued.
    /// </summary>
    internal class PrintTaskRecord
    {
        public long ID { get; set; }
        public string Data { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// The JSON payload of a queued kitchen job. The writer (QueueKitchenPrintTasks) names some
    /// fields cmd, source, id, printGroupName and user, so those properties carry the writer's
    /// names.
    /// </summary>
    internal class KitchenTask
    {
        public long QueueId { get; set; }
        public DateTime QueueTime { get; set; }

        [JsonPropertyName("cmd")]
        public string TaskType { get; set; }
        [JsonPropertyName("source")]
        public string SourceType { get; set; }
        [JsonPropertyName("id")]
        public int HoldId { get; set; }
        public int SalesId { get; set; }
        public int PrintGroupId { get; set; }
        [JsonPropertyName("printGroupName")]
        public string GroupName { get; set; }
        [JsonPropertyName("user")]
        public string UserName { get; set; }
        public string DeskName { get; set; }
        public string ZonaName { get; set; }
        public string OrderTime { get; set; }
        public string DomicilioKitchenAddress { get; set; }

        public List<KitchenTaskItem> Items { get; set; } = new List<KitchenTaskItem>();
        public List<PrintTarget> Printers { get; set; } = new List<PrintTarget>();
    }

    internal class KitchenTaskItem
    {
        public int DetailId { get; set; }
        public int OrderNo { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public string User { get; set; }
        public string ProductName { get; set; }
        public string ProductName2 { get; set; }
        // Condiments, or the item remark when there are none.
        public string Opt { get; set; }

        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CategorySortOrder { get; set; }
    }

    internal class PrintTarget
    {
        public int ID { get; set; }
        public string PrinterName { get; set; }
        public int Copies { get; set; } = 1;
        // 80 or 40 (paper width in mm).
        public int PaperType { get; set; } = 80;
        // 1 = the whole order on one ticket, 2 = one ticket per item.
        public int PrintMode { get; set; } = 1;
    }

    internal class PrintGroupInfo
    {
        public int PrintGroupID { get; set; }
        public string GroupName { get; set; }
        public List<PrintTarget> Targets { get; } = new List<PrintTarget>();
    }

    internal class CategoryLookupInfo
    {
        public int DetailId { get; set; }
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CategorySortOrder { get; set; }
    }

    /// <summary>
    /// Row ID=1 of dbo.Printsetting. KitchenSortMode: 1 = order sequence, 2 = product name,
    /// 3 = category.
    /// </summary>
    internal class PrintSettings
    {
        public int KitchenSortMode { get; set; } = 1;
        public bool MergeSameKitchenItems { get; set; }
        public bool SplitKitchenItemsByQty { get; set; }
        public bool PrintDomicilioAddressOnKitchenTicket { get; set; }
    }
}
