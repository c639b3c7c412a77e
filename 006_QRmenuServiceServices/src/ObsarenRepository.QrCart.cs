/*
 * Manages a table's QR-ordering cart, stored as rows of dbo.QRCart keyed by desk and hold. Every
 * public method first runs EnsureQrSchemaAsync, then opens its own connection and does all of its
 * work in one transaction. On any exception it rolls back, swallowing rollback errors, and
 * rethrows the original. Each write bumps the desk's cart version through BumpQrCartVersionTx.
 * Most writes then return totals from QrCartSummaryTx, read inside the same transaction so they
 * include the change just made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QRCoder;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    // 内部函数
    private async Task<(int CartVersion, int ItemCount, decimal TotalQty, decimal TotalAmount)> QrCartSummaryTx(SqlConnection conn, SqlTransaction tx, int deskId, int holdId)
    {
        // The query starts from DeskTable with a LEFT JOIN, so a desk with no lines still yields
        // one row: COUNT(C.CartID) is 0 and the ISNULLs turn the null sums into 0. An ungrouped
        // aggregate returns one row even for an unknown desk, with every value 0.
        var rows = await QueryTx(conn, tx, @"
SELECT ISNULL(COUNT(C.CartID),0) AS ItemCount,
       ISNULL(SUM(ISNULL(C.Qty,0)),0) AS TotalQty,
       ISNULL(SUM(ISNULL(C.LineTotal,0)),0) AS TotalAmount,
       ISNULL(MAX(D.QRCartVersion),0) AS CartVersion
FROM dbo.DeskTable D
LEFT JOIN dbo.QRCart C ON C.DeskID=D.DeskID AND C.HoldID=@h
WHERE D.DeskID=@d", p=>{p.AddWithValue("@d",deskId);p.AddWithValue("@h",holdId);});
        // A missing row maps to all zeros; the r == null checks only guard against an empty result
        // set.
        var r = rows.FirstOrDefault();
        return (r == null ? 0 : I(r["CartVersion"]), r == null ? 0 : I(r["ItemCount"]), r == null ? 0 : D(r["TotalQty"]), r == null ? 0 : D(r["TotalAmount"]));
    }

    /// <summary>
    /// Returns a light snapshot (version, line count, quantity, amount) without the lines
    /// themselves, so a client can compare cartVersion to tell whether the cart changed.
    /// </summary>
    public async Task<object> QrCartVersionAsync(int deskId, int holdId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var sum = await QrCartSummaryTx(conn, tx, deskId, holdId);
            await tx.CommitAsync();
            return new { ok = true, holdId = holdId, cartVersion = sum.CartVersion, itemCount = sum.ItemCount, totalQty = sum.TotalQty, totalAmount = sum.TotalAmount };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<List<QrCartLineDto>> QrCartAsync(int deskId, int holdId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            // Articulo.Image and Articulo.AllergenIDs are probed at run time. When a column is
            // absent, the query substitutes a typed NULL or an empty string under the same alias,
            // so the row mapping below works unchanged.
            var hasImage = await ColumnExistsTx(conn, tx, "Articulo", "Image");
            var imgSql = hasImage ? ", A.Image" : ", CAST(NULL AS varbinary(max)) AS Image";
            var rows = await QueryTx(conn, tx, @"
SELECT C.*, " + (await ColumnExistsTx(conn, tx, "Articulo", "AllergenIDs") ? "ISNULL(A.AllergenIDs,'')" : "''") + @" AS AllergenCodes " + imgSql + @"
FROM dbo.QRCart C
LEFT JOIN dbo.Articulo A ON A.ProductID=C.ProductID
WHERE C.DeskID=@d AND C.HoldID=@h
ORDER BY ISNULL(C.DisplayOrder,0), C.CartID", p =>
            {
                p.AddWithValue("@d", deskId);
                p.AddWithValue("@h", holdId);
            });
            await tx.CommitAsync();
            // Lines come back ordered by DisplayOrder (null treated as 0), then by CartID.
            // IsComboMain is true only when the stored value is exactly 1.
            return rows.Select(r => new QrCartLineDto
            {
                CartId = I(r["CartID"]),
                DeskId = I(r["DeskID"]),
                HoldId = I(r["HoldID"]),
                ProductId = I(r["ProductID"]),
                ProductName = S(r["ProductName"]),
                ProductName2 = S(r["ProductName2"]),
                Qty = D(r["Qty"]),
                UnitPrice = D(r["UnitPrice"]),
                DiscountRate = D(r["DiscountRate"]),
                TaxRate = D(r["TaxRate"]),
                LineSubtotal = D(r["LineSubtotal"]),
                LineTax = D(r["LineTax"]),
                LineTotal = D(r["LineTotal"]),
                ItemRemark = S(r["ItemRemark"]),
                CondimentText = S(r["CondimentText"]),
                IsComboMain = I(r["IsComboMain"]) == 1,
                ComboParentCartID = r["ComboParentCartID"] == null ? null : I(r["ComboParentCartID"]),
                ComboParentDetailID = r["ComboParentDetailID"] == null ? null : I(r["ComboParentDetailID"]),
                ComboGroupName = S(r["ComboGroupName"]),
                ComboExtraPrice = D(r["ComboExtraPrice"]),
                CartGroupID = S(r["CartGroupID"]),
                LineType = I(r["LineType"]),
                DisplayOrder = I(r["DisplayOrder"]),
                ClientKey = S(r["ClientKey"]),
                ImageBase64 = IMG(r["Image"]),
                AllergenCodes = S(r["AllergenCodes"])
            }).ToList();
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<object> AddQrCartItemsAsync(QrCartAddRequest req)
    {
        // Both checks run before any database work, so a request with a missing desk or no items
        // never opens a connection.
        if (req.DeskId <= 0) throw new InvalidOperationException("缺少桌台信息。");
        if (req.Items == null || req.Items.Count == 0) throw new InvalidOperationException("购物车为空。");
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var holdId = req.HoldId;
            int priceLevel;
            // A HoldId of zero or less means "use the desk's current hold", which also supplies
            // the price level; otherwise only the price level is looked up for the desk.
            if (holdId <= 0) { (holdId, priceLevel) = await GetCurrentQrHoldTx(conn, tx, req.DeskId); }
            else priceLevel = await GetQrPriceLevelTx(conn, tx, req.DeskId);

            // One id is shared by every line inserted in this call and stored as CartGroupID,
            // which marks the lines added together.
            var groupId = Guid.NewGuid().ToString("N");
            // Maps a client-side ComboLocalId to the CartID just inserted. A combo child finds its
            // parent only if the parent appears earlier in req.Items; otherwise its
            // ComboParentCartID stays null.
            var parentMap = new Dictionary<string, int>();
            var addedLines = new List<object>();
            int display = 1;
            int orderNo = 1;
            // New lines continue after the existing ones for this desk and hold. For example, if
            // the existing maximum DisplayOrder is 3 and OrderNo is 5, numbering starts at 4 and
            // 6. Both counters advance once per inserted line.
            using (var cmdSeq = new SqlCommand("SELECT ISNULL(MAX(DisplayOrder),0)+1, ISNULL(MAX(OrderNo),0)+1 FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", conn, tx))
            {
                cmdSeq.Parameters.AddWithValue("@d", req.DeskId);
                cmdSeq.Parameters.AddWithValue("@h", holdId);
                await using var rdSeq = await cmdSeq.ExecuteReaderAsync();
                if (await rdSeq.ReadAsync()) { display = rdSeq.IsDBNull(0) ? 1 : Convert.ToInt32(rdSeq.GetValue(0)); orderNo = rdSeq.IsDBNull(1) ? 1 : Convert.ToInt32(rdSeq.GetValue(1)); }
            }
            foreach (var it in req.Items)
            {
                // Items with a non-positive product id or quantity are skipped silently. A
                // quantity over 99 throws instead, which rolls back the whole batch, including
                // lines already inserted.
                if (it.ProductId <= 0 || it.Qty <= 0) continue;
                if (it.Qty > 99) throw new InvalidOperationException("单个菜品数量不能超过99。");
                var product = await ProductByIdForQrTxAsync(conn, tx, it.ProductId, priceLevel, false);
                // Products that the price-level lookup does not return are skipped without error.
                if (product == null) continue;
                var isComboItem = !string.IsNullOrWhiteSpace(it.ComboParentLocalId);
                // A combo child is priced at its ComboExtraPrice instead of the product price. The
                // condiment amount is added in both cases, then the sum is rounded to two places.
                decimal unit = R2((isComboItem ? it.ComboExtraPrice : product.Price) + it.CondimentAmount);
                decimal discountRate = 0;
                decimal subtotal;
                decimal tax;
                // Prices include tax. The line total is unit × qty less the discount; discountRate
                // is fixed at 0 here, so that step changes nothing. The net amount is then backed
                // out of the total. Example: unit 12.10, qty 2, tax 10 gives a gross of 24.20, a
                // subtotal of 24.20 / 1.10 = 22.00 and tax of 2.20.
                decimal gross = R2(unit * it.Qty);
                decimal discountAmt = R2(gross * discountRate / 100);
                gross = R2(gross - discountAmt);
                subtotal = product.Tax == 0 ? gross : R2(gross / (1 + product.Tax / 100));
                tax = R2(gross - subtotal);
                int? parentCartId = null;
                if (isComboItem && parentMap.TryGetValue(it.ComboParentLocalId!, out var p0)) parentCartId = p0;
                // LineType is 1 for a combo main, 2 for a combo child and 0 for an ordinary line.
                var lineType = it.IsComboMain ? 1 : (isComboItem ? 2 : 0);
                int thisOrderNo = orderNo++;
                // Returns the new CartID through SCOPE_IDENTITY. The item's CondimentText is
                // written to both ItemRemark and CondimentText.
                var cartRes = await ScalarTx(conn, tx, @"
INSERT INTO dbo.QRCart(HoldID, DeskID, OrderNo, ProductID, ProductName, ProductName2, SplitNo, Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, IsDelivered, ItemRemark, isprint, KitchenTaskCreated, ordertime, printer, camarero, ReturnTime, ReqRate, LineaReq, CostPrice, CondimentText, IsComboMain, ComboParentCartID, ComboParentDetailID, ComboGroupName, ComboExtraPrice, CartGroupID, LineType, DisplayOrder, ClientKey, ComboJson, CreateTime, UpdateTime)
VALUES(@h,@d,@no,@pid,@pn,@pn2,1,@qty,@up,@dr,@taxrate,@sub,@ltax,@total,0,0,0,@remark,0,0,NULL,@printer,NULL,NULL,0,0,0,@cond,@cm,@cpc,NULL,@cg,@ce,@gid,@lt,@disp,@ck,NULL,GETDATE(),GETDATE());
SELECT CONVERT(int,SCOPE_IDENTITY());", p=>{p.AddWithValue("@h",holdId);p.AddWithValue("@d",req.DeskId);p.AddWithValue("@no",thisOrderNo);p.AddWithValue("@pid",product.ProductId);p.AddWithValue("@pn",product.ProductName??"");p.Add("@pn2",SqlDbType.NVarChar,200).Value=string.IsNullOrWhiteSpace(product.ProductName2)?DBNull.Value:product.ProductName2;p.AddWithValue("@qty",it.Qty);p.AddWithValue("@up",unit);p.AddWithValue("@dr",discountRate);p.AddWithValue("@taxrate",product.Tax);p.AddWithValue("@sub",subtotal);p.AddWithValue("@ltax",tax);p.AddWithValue("@total",gross);p.Add("@remark",SqlDbType.NVarChar,500).Value=string.IsNullOrWhiteSpace(it.CondimentText)?DBNull.Value:it.CondimentText;p.AddWithValue("@printer",product.Printer??"");p.Add("@cond",SqlDbType.NVarChar,500).Value=string.IsNullOrWhiteSpace(it.CondimentText)?DBNull.Value:it.CondimentText;p.AddWithValue("@cm",it.IsComboMain?1:0);p.Add("@cpc",SqlDbType.Int).Value=parentCartId.HasValue?parentCartId.Value:DBNull.Value;p.Add("@cg",SqlDbType.NVarChar,100).Value=string.IsNullOrWhiteSpace(it.ComboGroupName)?DBNull.Value:it.ComboGroupName;p.AddWithValue("@ce",it.ComboExtraPrice);p.AddWithValue("@gid",groupId);p.AddWithValue("@lt",lineType);p.AddWithValue("@disp",display++);p.AddWithValue("@ck",req.ClientKey??"");});
                // A null identity result becomes 0.
                var cid = Convert.ToInt32(cartRes ?? 0);
                // This line's id is recorded under its ComboLocalId so later children in the same
                // request can point to it.
                if (!string.IsNullOrWhiteSpace(it.ComboLocalId)) parentMap[it.ComboLocalId!] = cid;
                addedLines.Add(new { cartId = cid, productId = product.ProductId, qty = it.Qty, unitPrice = unit, lineSubtotal = subtotal, lineTax = tax, lineTotal = gross, lineType, comboParentCartId = parentCartId, condimentText = it.CondimentText ?? "", comboGroupName = it.ComboGroupName ?? "", comboExtraPrice = it.ComboExtraPrice });
            }
            // The version is bumped once per request, even if every item was skipped.
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var sum = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { cartVersion = sum.CartVersion, itemCount = sum.ItemCount, totalQty = sum.TotalQty, totalAmount = sum.TotalAmount, addedLines };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<object> UpdateQrCartQtyAsync(QrCartUpdateQtyRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var holdId = req.HoldId;
            // The line must belong to the given desk and hold; otherwise the method throws and
            // nothing changes.
            var rows = await QueryTx(conn, tx, "SELECT TOP 1 * FROM dbo.QRCart WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p=>{p.AddWithValue("@id",req.CartId);p.AddWithValue("@d",req.DeskId);p.AddWithValue("@h",holdId);});
            var cur = rows.FirstOrDefault() ?? throw new InvalidOperationException("购物车明细不存在。");
            // A quantity of zero or less removes the line together with any combo children that
            // point to it.
            if (req.Qty <= 0)
            {
                await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE (CartID=@id OR ComboParentCartID=@id) AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            }
            else
            {
                // Totals are recomputed from the stored unit price, discount rate and tax rate
                // using the same inclusive-tax arithmetic as when adding.
                var unit = D(cur["UnitPrice"]);
                var tr = D(cur["TaxRate"]);
                var disc = D(cur["DiscountRate"]);
                var gross = R2(unit * req.Qty);
                var discountAmt = R2(gross * disc / 100);
                gross = R2(gross - discountAmt);
                var subtotal = tr == 0 ? gross : R2(gross / (1 + tr / 100));
                var tax = R2(gross - subtotal);
                await ExecuteTx(conn, tx, "UPDATE dbo.QRCart SET Qty=@q, LineSubtotal=@sub, LineTax=@tax, LineTotal=@total, UpdateTime=GETDATE() WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@q", req.Qty); p.AddWithValue("@sub", subtotal); p.AddWithValue("@tax", tax); p.AddWithValue("@total", gross); p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
                // Combo children are set to the parent's new quantity (an absolute value, not a
                // scaled one). Their totals are recomputed in SQL from their own UnitPrice and
                // TaxRate, with no discount applied. Example: UnitPrice 1.10, qty 3, TaxRate 10
                // gives LineTotal 3.30, LineSubtotal 3.00 and LineTax 0.30.
                await ExecuteTx(conn, tx, "UPDATE dbo.QRCart SET Qty=@q, LineSubtotal=ROUND(UnitPrice*@q/(1+TaxRate/100),2), LineTax=ROUND(UnitPrice*@q-ROUND(UnitPrice*@q/(1+TaxRate/100),2),2), LineTotal=ROUND(UnitPrice*@q,2), UpdateTime=GETDATE() WHERE ComboParentCartID=@id AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@q", req.Qty); p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            }
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var sum = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { cartVersion = sum.CartVersion, itemCount = sum.ItemCount, totalQty = sum.TotalQty, totalAmount = sum.TotalAmount };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<object> UpdateQrCartRemarkAsync(QrCartUpdateRemarkRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var holdId = req.HoldId;
            var affected = await ExecuteTx(conn, tx, "UPDATE dbo.QRCart SET ItemRemark=@r, UpdateTime=GETDATE() WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p =>
            {
                // The remark is trimmed, and a blank or whitespace-only remark is stored as NULL.
                p.Add("@r", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(req.ItemRemark) ? DBNull.Value : req.ItemRemark.Trim();
                p.AddWithValue("@id", req.CartId);
                p.AddWithValue("@d", req.DeskId);
                p.AddWithValue("@h", holdId);
            });
            // Zero affected rows means no matching line; the throw rolls back before the version
            // is bumped.
            if (affected <= 0) throw new InvalidOperationException("购物车明细不存在。");
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var sum = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { cartVersion = sum.CartVersion, itemCount = sum.ItemCount, totalQty = sum.TotalQty, totalAmount = sum.TotalAmount };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<object> DeleteQrCartLineAsync(QrCartDeleteRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var holdId = req.HoldId;
            // Removes the line and its combo children. Nothing checks the affected count, so
            // deleting a line that does not exist still bumps the version and returns totals.
            await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE (CartID=@id OR ComboParentCartID=@id) AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var sum = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { cartVersion = sum.CartVersion, itemCount = sum.ItemCount, totalQty = sum.TotalQty, totalAmount = sum.TotalAmount };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    public async Task<object> ClearQrCartAsync(int deskId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Uses Serializable rather than ReadCommitted, and deletes every line for the desk
        // regardless of hold.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d", p => p.AddWithValue("@d", deskId));
            await BumpQrCartVersionTx(conn, tx, deskId);
            await tx.CommitAsync();
            // The reply is fixed zeros rather than a re-read summary, so cartVersion here is 0 and
            // not the value just bumped.
            return new { cartVersion = 0, itemCount = 0, totalQty = 0m, totalAmount = 0m };
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }
}
