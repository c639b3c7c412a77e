/*
 * Keeps a desk's open hold and its lines in step with the database, always inside a connection and
 * transaction the caller supplies. EnsureHoldForDeskInternal reuses or creates the hold and points
 * DeskTable at it. InsertPendingHoldDetail appends priced lines, and RefreshTotals rebuilds the
 * header totals from lines that have not been returned. SyncDesk, TouchDesk and
 * SyncDeskByKitchenState copy the hold's state back onto its desk. QueueKitchenPrintTasks claims
 * printable lines that are not yet queued and writes one JSON job per print group into Printtask;
 * the Ensure...Tx helpers first add any missing columns so older schemas keep working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services
{
    public partial class ObsarenRepository
    {
        // =========================
        // Internal hold handling
        // =========================
        public async Task<int> EnsureHoldForDeskInternal(SqlConnection conn, SqlTransaction tx, int deskId, int userId)
        {
            // Runs first so the eat_type column written below exists even on an older schema; the
            // same call also adds the kitchen flag columns.
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);

            // The desk's eat type is copied onto the hold on both paths, whether the hold is
            // reused or newly created.
            int eatType = await GetEatTypeForDeskTx(conn, tx, deskId);

            // 先找有没有这桌现有未关闭暂存单
            var rows = await QueryTx(conn, tx, @"
SELECT TOP 1 h.HoldID, h.HoldNo
FROM HoldHeader h
WHERE h.DeskID=@d
  AND ISNULL(h.Status,0)=0
ORDER BY h.HoldID DESC", p =>
{
    p.AddWithValue("@d", deskId);
});

            // A Status of 0 or NULL counts as open. If a desk has several open holds, the one with
            // the highest HoldID is reused.
            var existing = rows.FirstOrDefault();

            if (existing != null)
            {
                int holdId = I(existing["HoldID"]);
                string existingHoldNo = S(existing["HoldNo"]);

                // Re-links the desk to the reused hold. A desk already at status 2 stays at 2 and
                // any other status becomes 1, so reusing a hold never pulls a desk back from 2.
                // OpenTime is set only when it is still empty.
                await ExecuteTx(conn, tx, @"
UPDATE DeskTable
SET CurrentHoldID=@h,
    CurrentHoldNo=@no,
    Status=CASE WHEN ISNULL(Status,0)=2 THEN 2 ELSE 1 END,
    OpenTime=ISNULL(OpenTime,GETDATE()),
    UpdateTime=GETDATE()
WHERE DeskID=@d", p =>
                {
                    p.AddWithValue("@h", holdId);
                    p.AddWithValue("@no", existingHoldNo);
                    p.AddWithValue("@d", deskId);
                });

                // Gives the reused hold to the calling user and refreshes DeskID, eat_type and
                // LastAddTime; an OpenTime that is already set is kept.
                await ExecuteTx(conn, tx, @"
UPDATE HoldHeader
SET UserID=@u,
    DeskID=@d,
    OpenTime=ISNULL(OpenTime,GETDATE()),
    LastAddTime=GETDATE(),
    eat_type=@eat
WHERE HoldID=@h", p =>
                {
                    p.AddWithValue("@u", userId);
                    p.AddWithValue("@d", deskId);
                    p.AddWithValue("@eat", eatType);
                    p.AddWithValue("@h", holdId);
                });

                return holdId;
            }

            // 没有暂存单才创建
            var deskRows = await QueryTx(conn, tx, @"
SELECT DeskNo, ZonaID, ZonaName, GuestCount, OpenTime
FROM DeskTable
WHERE DeskID=@d", p =>
{
    p.AddWithValue("@d", deskId);
});

            // A new hold needs the desk row for its name, zone and guest count. An unknown DeskID
            // throws here, and the transaction is left for the caller to handle.
            var desk = deskRows.FirstOrDefault()
                ?? throw new InvalidOperationException("找不到桌台。");

            // HoldNo is "H" followed by 17 digits of local time, from the year down to the
            // millisecond.
            string holdNo = "H" + DateTime.Now.ToString("yyyyMMddHHmmssfff");

            await ExecuteTx(conn, tx, @"
INSERT INTO HoldHeader(HoldNo, StoreID, UserID, HoldDateTime, Subtotal, DiscountRate, DiscountAmount, TaxTotal, GrandTotal, Status, Remark, ClientID, DeskID, DeskName, ZonaID, ZonaName, GuestCount, OpenTime, LastAddTime, OrderStatus, eat_type)
VALUES(@no, NULL, @u, GETDATE(), 0, 0, 0, 0, 0, 0, NULL, NULL, @d, @dn, @zid, @zn, @g, @ot, GETDATE(), 0, @eat)",
            p =>
            {
                p.AddWithValue("@no", holdNo);
                p.AddWithValue("@u", userId);
                p.AddWithValue("@d", deskId);
                p.AddWithValue("@dn", S(desk["DeskNo"]));
                // The parameter is typed as Int explicitly, so a null zone is sent as DBNull
                // rather than having its type inferred from the value.
                p.Add("@zid", System.Data.SqlDbType.Int).Value = desk["ZonaID"] ?? DBNull.Value;
                p.AddWithValue("@zn", S(desk["ZonaName"]));
                p.AddWithValue("@g", I(desk["GuestCount"]));
                // When the row's OpenTime value is null, the current local time is stored instead.
                p.AddWithValue("@ot", desk["OpenTime"] ?? DateTime.Now);
                p.AddWithValue("@eat", eatType);
            });

            // The new HoldID is read back by matching HoldNo and DeskID, not returned by the
            // INSERT; the newest matching row is taken.
            object? scalar = await ScalarTx(conn, tx, @"
SELECT TOP 1 HoldID
FROM HoldHeader
WHERE HoldNo=@no AND DeskID=@d
ORDER BY HoldID DESC", p =>
{
    p.AddWithValue("@no", holdNo);
    p.AddWithValue("@d", deskId);
});

            if (scalar == null)
                throw new InvalidOperationException("INSERT 后没有查到 HoldID。");

            int newHoldId = Convert.ToInt32(scalar);

            // Unlike the reuse path, a freshly created hold always sets the desk Status to 1.
            await ExecuteTx(conn, tx, @"
UPDATE DeskTable
SET CurrentHoldID=@h,
    CurrentHoldNo=@no,
    Status=1,
    OpenTime=ISNULL(OpenTime,GETDATE()),
    UpdateTime=GETDATE()
WHERE DeskID=@d", p =>
            {
                p.AddWithValue("@h", newHoldId);
                p.AddWithValue("@no", holdNo);
                p.AddWithValue("@d", deskId);
            });
            return newHoldId;
        }

        private async Task<int> InsertPendingHoldDetail(
              SqlConnection conn,
              SqlTransaction tx,
              int holdId,
              string userName,
              PendingItemDto item,
              int comboParentDetailId,
              bool hasComboMain,
              bool hasComboParent,
              bool hasComboGroup,
              bool hasComboExtra)
        {
            // Appends one line to a hold and returns a HoldDetailID. OrderNo is one past the
            // hold's highest, so the first line gets 1 and the next gets 2.
            object? orderNoObj = await ScalarTx(conn, tx, "SELECT ISNULL(MAX(OrderNo),0)+1 FROM HoldDetail WHERE HoldID=@h", p =>
            {
                p.AddWithValue("@h", holdId);
            });
            int nextNo = Convert.ToInt32(orderNoObj ?? 1);

            // Worked example: UnitPrice 4.50, CondimentAmount 0.50 and Qty 2 make unit R2 of 5.00
            // and total R2 of 10.00.
            decimal unit = R2(item.UnitPrice + item.CondimentAmount);
            decimal total = R2(unit * item.Qty);

            // Prices include tax. With Tax 10 and total 11.00, subtotal is R2 of 11.00 / 1.10 =
            // 10.00, and tax is taken as the difference rather than computed from the rate. A Tax
            // of 0 skips the division.
            decimal subtotal = item.Tax == 0
                ? total
                : R2(total / (1 + (item.Tax / 100m)));

            decimal tax = R2(total - subtotal);

            // The has... flags say which optional combo columns exist. Columns and parameters are
            // added in the same order so their positions match, and each list gets a leading comma
            // only when it is non-empty, so the base INSERT is unchanged when none exist.
            var extraColumnsList = new List<string>();
            var extraParamsList = new List<string>();

            if (hasComboMain)
            {
                extraColumnsList.Add("IsComboMain");
                extraParamsList.Add("@cm");
            }

            if (hasComboParent)
            {
                extraColumnsList.Add("ComboParentDetailID");
                extraParamsList.Add("@cp");
            }

            if (hasComboGroup)
            {
                extraColumnsList.Add("ComboGroupName");
                extraParamsList.Add("@cg");
            }

            if (hasComboExtra)
            {
                extraColumnsList.Add("ComboExtraPrice");
                extraParamsList.Add("@ce");
            }

            var extraColumns = extraColumnsList.Count == 0
                ? ""
                : "," + string.Join(",", extraColumnsList);

            var extraParams = extraParamsList.Count == 0
                ? ""
                : "," + string.Join(",", extraParamsList);
            // ItemRemark and CondimentText both receive the condiment text. isprint and
            // KitchenTaskCreated start at 0, so the new line is neither sent nor queued. The
            // printer value is read later by QueueKitchenPrintTasks as a print group ID.
            await ExecuteTx(conn, tx, $@"
INSERT INTO HoldDetail(
   HoldID, OrderNo, ProductID, ProductName, ProductName2,
   Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, IsDelivered,ItemRemark, isprint, KitchenTaskCreated, ordertime,
   printer, camarero, ReturnTime,ReqRate, LineaReq,CostPrice, CondimentText{extraColumns}
)
VALUES(
   @h,@no,@pid,@pn,@pn2,
   @qty,@up,0,@taxrate,@sub,@ltax,@total,0,0,0,@remark,0,0, NULL,
   @printer,@user,NULL,0,0,0,@cond{extraParams}
)",
                p =>
                {
                    p.AddWithValue("@h", holdId);
                    p.AddWithValue("@no", nextNo);
                    p.AddWithValue("@pid", item.ProductId);
                    p.AddWithValue("@pn", item.ProductName ?? "");
                    p.AddWithValue("@pn2",
                        string.IsNullOrWhiteSpace(item.ProductName2) ? DBNull.Value : item.ProductName2);

                    p.AddWithValue("@qty", item.Qty);
                    p.AddWithValue("@up", unit);
                    p.AddWithValue("@taxrate", item.Tax);
                    p.AddWithValue("@sub", subtotal);
                    p.AddWithValue("@ltax", tax);
                    p.AddWithValue("@total", total);

                    p.AddWithValue("@remark",
                        string.IsNullOrWhiteSpace(item.CondimentText) ? DBNull.Value : item.CondimentText);

                    p.AddWithValue("@printer", item.Printer ?? "");
                    p.AddWithValue("@user", userName ?? "");
                    p.AddWithValue("@cond",
                        string.IsNullOrWhiteSpace(item.CondimentText) ? DBNull.Value : item.CondimentText);

                    if (hasComboMain)
                        p.AddWithValue("@cm", item.IsComboMain ? 1 : 0);

                    // A parent ID of 0 or less is stored as NULL, meaning the line has no combo
                    // parent.
                    if (hasComboParent)
                        p.Add("@cp", System.Data.SqlDbType.Int).Value =
                            comboParentDetailId > 0 ? comboParentDetailId : DBNull.Value;

                    if (hasComboGroup)
                        p.AddWithValue("@cg",
                            string.IsNullOrWhiteSpace(item.ComboGroupName)
                                ? DBNull.Value
                                : item.ComboGroupName);

                    if (hasComboExtra)
                        p.AddWithValue("@ce", item.ComboExtraPrice);
                });

            // The returned ID is the highest HoldDetailID on the hold, taken as the row just
            // inserted; 0 is returned when the query yields nothing.
            object? detailIdObj = await ScalarTx(conn, tx, @"
SELECT ISNULL(MAX(HoldDetailID),0)
FROM HoldDetail
WHERE HoldID=@h", p =>
{
    p.AddWithValue("@h", holdId);
});

            return Convert.ToInt32(detailIdObj ?? 0);
        }
        private async Task RefreshTotals(SqlConnection conn, SqlTransaction tx, int holdId)
        {
            // Header totals are sums over lines with no ReturnTime, so returned lines drop out.
            // OUTER APPLY keeps the header row even when the hold has no lines, and ISNULL turns
            // those empty sums into 0.
            await ExecuteTx(conn, tx, @"
UPDATE H
SET Subtotal     = ISNULL(X.Subtotal,0),
    TaxTotal     = ISNULL(X.TaxTotal,0),
    GrandTotal   = ISNULL(X.GrandTotal,0),
    LastAddTime  = GETDATE()
FROM HoldHeader H
OUTER APPLY (
    SELECT
        SUM(ISNULL(LineSubtotal,0)) AS Subtotal,
        SUM(ISNULL(LineTax,0))      AS TaxTotal,
        SUM(ISNULL(LineTotal,0))    AS GrandTotal
    FROM HoldDetail
    WHERE HoldID=H.HoldID
      AND ReturnTime IS NULL
) X
WHERE H.HoldID=@h", p =>
            {
                p.AddWithValue("@h", holdId);
            });
        }

        private async Task SyncDesk(SqlConnection conn, SqlTransaction tx, int holdId, int status)
        {
            // Reaches the desk through the hold's DeskID and sets the given status and the current
            // hold reference. An unknown HoldID updates nothing.
            await ExecuteTx(conn, tx, @"
UPDATE d
SET d.Status=@s,
    d.CurrentHoldID=h.HoldID,
    d.CurrentHoldNo=h.HoldNo,
    d.OpenTime=ISNULL(d.OpenTime,h.OpenTime),
    d.UpdateTime=GETDATE()
FROM DeskTable d
INNER JOIN HoldHeader h ON h.DeskID=d.DeskID
WHERE h.HoldID=@h", p =>
            {
                p.AddWithValue("@s", status);
                p.AddWithValue("@h", holdId);
            });
        }

        private async Task TouchDesk(SqlConnection conn, SqlTransaction tx, int holdId)
        {
            // Sets the same desk link and timestamps as SyncDesk but leaves Status as it is.
            await ExecuteTx(conn, tx, @"
UPDATE d
SET d.UpdateTime=GETDATE(),
    d.OpenTime=ISNULL(d.OpenTime,h.OpenTime),
    d.CurrentHoldID=h.HoldID,
    d.CurrentHoldNo=h.HoldNo
FROM DeskTable d
INNER JOIN HoldHeader h ON h.DeskID=d.DeskID
WHERE h.HoldID=@h", p =>
            {
                p.AddWithValue("@h", holdId);
            });
        }

        private async Task QueueKitchenPrintTasks(SqlConnection conn, SqlTransaction tx, int holdId, string userName)
        {
            // Both schema helpers must run first, because the queries below read
            // KitchenTaskCreated and the PrintGroupPrinter Copies, PaperType and PrintMode
            // columns.
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);
            await EnsurePrintGroupPrinterColumnsTx(conn, tx);

            // Picks lines with isprint=1 that are not yet queued and not returned, that have a
            // product, and whose printer text converts to a positive int. UPDLOCK with HOLDLOCK
            // keeps these rows locked until the transaction ends, so a concurrent call on the same
            // hold waits instead of reading them as unqueued.
            var rows = await QueryTx(conn, tx, @"
SELECT D.HoldDetailID,
       D.ProductID,
       D.OrderNo,
       ISNULL(D.ProductName,'') AS ProductName,
       ISNULL(D.Qty,0) AS Qty,
       TRY_CONVERT(int,D.printer) AS PrintGroupID,
       ISNULL(PG.GroupName,'') AS GroupName,
       D.ordertime,
       ISNULL(A.UserCode,'') AS UserCode,
       ISNULL(D.ProductName2,'') AS ProductName2,
       ISNULL(D.ItemRemark,'') AS ItemRemark,
       ISNULL(D.CondimentText,'') AS CondimentText,
       ISNULL(H.DeskName,'') AS DeskName,
       ISNULL(H.ZonaName,'') AS ZonaName
FROM HoldDetail D WITH (UPDLOCK, HOLDLOCK)
INNER JOIN HoldHeader H ON H.HoldID=D.HoldID
LEFT JOIN Articulo A ON A.ProductID=D.ProductID
LEFT JOIN PrintGroup PG ON PG.PrintGroupID=TRY_CONVERT(int,D.printer)
WHERE D.HoldID=@h
  AND ISNULL(D.isprint,0)=1
  AND ISNULL(D.KitchenTaskCreated,0)=0
  AND D.ReturnTime IS NULL
  AND ISNULL(D.ProductID,0)>0
  AND ISNULL(TRY_CONVERT(int,D.printer),0)>0
ORDER BY D.OrderNo,D.HoldDetailID", p =>
{
p.AddWithValue("@h", holdId);
});

            // With nothing to queue, the method returns before any rows are marked or any job is
            // written.
            if (rows.Count == 0)
                return;

            var detailIds = rows
                .Select(r => I(r["HoldDetailID"]))
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            // Marks every selected line as queued before any job is written. The
            // KitchenTaskCreated=0 guard makes the update a no-op for a line that is already
            // marked.
            foreach (var id in detailIds)
            {
                await ExecuteTx(conn, tx, @"
UPDATE HoldDetail
SET KitchenTaskCreated=1
WHERE HoldDetailID=@id
  AND ISNULL(KitchenTaskCreated,0)=0", p =>
                {
                    p.AddWithValue("@id", id);
                });
            }

            var groupIds = rows
                .Select(r => I(r["PrintGroupID"]))
                .Where(x => x > 0)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            var printersByGroup = new Dictionary<int, List<object>>();

            // If the PrintGroupPrinter table is absent, printersByGroup stays empty and every
            // group takes the no-printer path below.
            if (groupIds.Count > 0 && await TableExistsTx(conn, tx, "PrintGroupPrinter"))
            {
                foreach (int groupId in groupIds)
                {
                    var printerRows = await QueryTx(conn, tx, @"SELECT ID, PrintGroupID, ISNULL(PrinterName,'') AS PrinterName, ISNULL(Copies,1) AS Copies, ISNULL(PaperType,80) AS PaperType, ISNULL(PrintMode,1) AS PrintMode FROM PrintGroupPrinter WHERE PrintGroupID=@g AND ISNULL(PrinterName,'')<>'' ORDER BY ID", p =>
                    {
                        p.AddWithValue("@g", groupId);
                    });

                    // Each printer is normalized: Copies is at least 1, paper type becomes 40, 80
                    // or 210, and print mode becomes 1 or 2. The anonymous objects are cast to
                    // object so they fit one dictionary value type and still serialize with their
                    // properties.
                    printersByGroup[groupId] = printerRows
                        .Select(r => new
                        {
                            ID = I(r["ID"]),
                            PrinterName = S(r["PrinterName"]),
                            Copies = Math.Max(1, I(r["Copies"])),
                            PaperType = NormalizePaperType(I(r["PaperType"])),
                            PrintMode = NormalizePrintMode(I(r["PrintMode"]))
                        })
                        .Cast<object>()
                        .ToList();
                }
            }

            // A single timestamp string is shared by all jobs written in this call.
            string batchOrderTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // One job per print group, in ascending group ID. Header fields come from the group's
            // first row; every row belongs to the same hold.
            foreach (var grp in rows.GroupBy(r => I(r["PrintGroupID"])).OrderBy(g => g.Key))
            {
                var first = grp.First();
                int printGroupId = I(first["PrintGroupID"]);

                // Opt uses CondimentText and falls back to ItemRemark when the condiment text is
                // blank.
                var orderLines = grp.Select(r => new
                {
                    DetailId = I(r["HoldDetailID"]),
                    OrderNo = I(r["OrderNo"]),
                    ProductId = I(r["ProductID"]),
                    Qty = D(r["Qty"]),
                    User = S(r["UserCode"]),
                    ProductName = S(r["ProductName"]),
                    ProductName2 = S(r["ProductName2"]),
                    Opt = string.IsNullOrWhiteSpace(S(r["CondimentText"]))
                        ? S(r["ItemRemark"])
                        : S(r["CondimentText"])
                }).ToList();

                // A group with no entry in the dictionary is treated as having no printers.
                if (!printersByGroup.TryGetValue(printGroupId, out var printers))
                    printers = new List<object>();

                // Groups with no configured printer are skipped and their lines are unmarked
                // again, so they are retried on a later call.
                if (printers.Count == 0)
                {
                    foreach (var r in grp)
                    {
                        int unmarkId = I(r["HoldDetailID"]);
                        await ExecuteTx(conn, tx, @"
UPDATE HoldDetail
SET KitchenTaskCreated=0
WHERE HoldDetailID=@id", p =>
                        {
                            p.AddWithValue("@id", unmarkId);
                        });
                    }
                    continue;
                }

                // With no naming policy set, the top-level keys serialize exactly as written,
                // while items and printer entries keep their PascalCase property names. storeId is
                // fixed at 0, and a blank userName is replaced by the literal shown.
                var payload = new
                {
                    cmd = "kitchen",
                    source = "hold",
                    id = holdId,
                    storeId = 0,
                    printGroupId,
                    printGroupName = S(first["GroupName"]),
                    printers,
                    user = string.IsNullOrWhiteSpace(userName) ? "管理员" : userName,
                    deskName = S(first["DeskName"]),
                    zonaName = S(first["ZonaName"]),
                    orderTime = batchOrderTime,
                    items = orderLines
                };

                string json = JsonSerializer.Serialize(payload);

                // Each job is one row in dbo.Printtask holding the JSON. It is written in the
                // caller's transaction, so a rollback removes both the job and the
                // KitchenTaskCreated marks.
                await ExecuteTx(conn, tx, @"INSERT INTO dbo.Printtask (Data, [Time]) VALUES (@Data, GETDATE())", p =>
                {
                    p.AddWithValue("@Data", json);
                });
            }
        }



        // =========================
        // 菜品划菜字段兼容：没有执行 update_op_db.sql 前也不崩溃
        // =========================
        private async Task EnsureKitchenTaskCreatedColumnTx(SqlConnection conn, SqlTransaction tx)
        {
            // Each column is added only when ColumnExistsTx reports it missing, so calls after the
            // first change nothing. The eat_type columns default to 0 and the kitchen status bits
            // default to 1.
            bool hasEatTypeH = await ColumnExistsTx(conn, tx, "HoldHeader", "eat_type");

            if (!hasEatTypeH)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldHeader
ADD eat_type INT NOT NULL CONSTRAINT DF_HoldHeader_eat_type DEFAULT(0)");
            }

            bool hasEatTypeS = await ColumnExistsTx(conn, tx, "SalesHeader", "eat_type");

            if (!hasEatTypeS)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.SalesHeader
ADD eat_type INT NOT NULL CONSTRAINT DF_SalesHeader_eat_type DEFAULT(0)");
            }

            bool hasSentH = await ColumnExistsTx(conn, tx, "HoldDetail", "IsSentToKitchen");

            if (!hasSentH)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldDetail
ADD IsSentToKitchen BIT NOT NULL CONSTRAINT DF_HoldDetail_IsSentToKitchen DEFAULT(1)");
            }

            bool hasPreparedH = await ColumnExistsTx(conn, tx, "HoldDetail", "IsPrepared");

            if (!hasPreparedH)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldDetail
ADD IsPrepared BIT NOT NULL CONSTRAINT DF_HoldDetail_IsPrepared DEFAULT(1)");
            }

            bool hasDeliveredH = await ColumnExistsTx(conn, tx, "HoldDetail", "IsDelivered");

            if (!hasDeliveredH)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldDetail
ADD IsDelivered BIT NOT NULL CONSTRAINT DF_HoldDetail_IsDelivered DEFAULT(1)");
            }

            bool hasSentS = await ColumnExistsTx(conn, tx, "SalesDetail", "IsSentToKitchen");

            if (!hasSentS)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.SalesDetail
ADD IsSentToKitchen BIT NOT NULL CONSTRAINT DF_SalesDetail_IsSentToKitchen DEFAULT(1)");
            }

            bool hasPreparedS = await ColumnExistsTx(conn, tx, "SalesDetail", "IsPrepared");

            if (!hasPreparedS)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.SalesDetail
ADD IsPrepared BIT NOT NULL CONSTRAINT DF_SalesDetail_IsPrepared DEFAULT(1)");
            }

            bool hasDeliveredS = await ColumnExistsTx(conn, tx, "SalesDetail", "IsDelivered");

            if (!hasDeliveredS)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.SalesDetail
ADD IsDelivered BIT NOT NULL CONSTRAINT DF_SalesDetail_IsDelivered DEFAULT(1)");
            }

            bool has = await ColumnExistsTx(conn, tx, "HoldDetail", "KitchenTaskCreated");

            if (!has)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldDetail
ADD KitchenTaskCreated BIT NOT NULL
CONSTRAINT DF_HoldDetail_KitchenTaskCreated DEFAULT(0)");

                // Runs only when KitchenTaskCreated has just been added. Lines already at
                // isprint=1 are marked as queued, so QueueKitchenPrintTasks does not queue them
                // again, while lines inserted later default to 0.
                await ExecuteTx(conn, tx, @"
UPDATE dbo.HoldDetail
SET KitchenTaskCreated=1
WHERE ISNULL(isprint,0)=1");
            }
        }
        private async Task SyncDeskByKitchenState(SqlConnection conn, SqlTransaction tx, int holdId)
        {
            // Counts the hold's non-returned lines whose isprint is 0 or NULL. For example, three
            // lines with one unsent give a count of 1, and the desk gets status 1.
            object? pendingObj = await ScalarTx(conn, tx, @"
SELECT COUNT(1)
FROM HoldDetail
WHERE HoldID=@h
  AND ReturnTime IS NULL
  AND ISNULL(isprint,0)=0", p =>
{
p.AddWithValue("@h", holdId);
});

            int pending = Convert.ToInt32(pendingObj ?? 0);

            // 全部已发厨房：桌台变 2 待付款
            // 还有未发厨房：桌台保持/恢复 1 用餐
            await SyncDesk(conn, tx, holdId, pending > 0 ? 1 : 2);
        }

        private static int NormalizePaperType(int value)
        {
            // Any paper type other than 40 or 210 becomes 80; for example, 0 and 58 both map to
            // 80.
            return value switch
            {
                40 => 40,
                210 => 210,
                _ => 80
            };
        }

        private static int NormalizePrintMode(int value)
        {
            // Only 2 is kept; every other value, including 0 and negatives, becomes 1.
            return value == 2 ? 2 : 1;
        }

        private async Task EnsurePrintGroupPrinterColumnsTx(SqlConnection conn, SqlTransaction tx)
        {
            // Does nothing when the PrintGroupPrinter table is absent, so callers need not check
            // for it first.
            bool hasTable = await TableExistsTx(conn, tx, "PrintGroupPrinter");
            if (!hasTable)
                return;

            bool hasCopies = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "Copies");
            if (!hasCopies)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.PrintGroupPrinter
ADD Copies INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_Copies DEFAULT(1)");
            }

            bool hasPaperType = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "PaperType");
            if (!hasPaperType)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.PrintGroupPrinter
ADD PaperType INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PaperType DEFAULT(80)");
            }

            bool hasPrintMode = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "PrintMode");
            if (!hasPrintMode)
            {
                await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.PrintGroupPrinter
ADD PrintMode INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PrintMode DEFAULT(1)");
            }

            // These cleanups run on every call, not just after a column is added. They rewrite
            // stored values to the same ranges NormalizePaperType and NormalizePrintMode produce,
            // and set any Copies of 0 or less to 1.
            await ExecuteTx(conn, tx, @"UPDATE dbo.PrintGroupPrinter SET Copies=1 WHERE ISNULL(Copies,0)<=0");
            await ExecuteTx(conn, tx, @"UPDATE dbo.PrintGroupPrinter SET PaperType=80 WHERE ISNULL(PaperType,0) NOT IN (40,80,210)");
            await ExecuteTx(conn, tx, @"UPDATE dbo.PrintGroupPrinter SET PrintMode=1 WHERE ISNULL(PrintMode,0) NOT IN (1,2)");
        }
    }
}
