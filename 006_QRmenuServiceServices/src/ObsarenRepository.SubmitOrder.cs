/*
 * Turns a table's QR cart into saved order lines and backs the Domicilio e-mail login and SMTP
 * test. SubmitQrOrderAsync checks the desk, the hold and the ordering hours first. Then, under a
 * per-desk-and-hold lock and one serializable transaction, it merges the QRCart rows with
 * MergeQrCartRowsForSubmit, writes each one through InsertQrCartHoldDetail, clears the cart and
 * updates the hold and desk. Kitchen tickets are queued only after the commit. The Domicilio
 * members read settings through GetQrConfigAsync, keep six-digit codes in the shared
 * _domicilioCodes map and send mail with SmtpClient.
 */
using System.Net.Mail;
using System.Text;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Returns the hold ID that the lines were written to. Some rejections carry codes the caller
    /// can match: TABLE_CHANGED when the page's hold is no longer the desk's open hold, and
    /// ORDER_SUBMITTING while a submit for the same desk and hold is still running.
    /// </summary>
    public async Task<int> SubmitQrOrderAsync(QrSubmitOrderRequest req)
    {
        if (req.DeskId <= 0) throw new InvalidOperationException("缺少桌台信息。");
        // QRDesk：即 DeskID>0。HoldID 不能传或 <=0 时直接拒绝（禁止 GetCurrentQrHoldId 自动建单，避免误伤其他在用 HoldID）。
        if (req.HoldId <= 0) throw new InvalidOperationException("TABLE_CHANGED");

        var cfg = await GetQrConfigAsync();
        if (!cfg.AllowOrder) throw new InvalidOperationException("当前未开放二维码下单。");
        if (!IsReceiveTimeAllowed(cfg.ReceiveTimeJson)) throw new InvalidOperationException("当前不在接单时间内，暂时不能发送订单。");

        await EnsureQrSchemaAsync();
        var lockKey = req.DeskId + ":" + req.HoldId;
        var submitLock = _qrSubmitLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
        // WaitAsync(0) does not wait, so a second submit for the same desk and hold, such as a
        // double tap, fails at once instead of queueing behind the first.
        if (!await submitLock.WaitAsync(0))
            throw new InvalidOperationException("ORDER_SUBMITTING");

        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Serializable isolation keeps the hold check and the cart rows read below from being
            // changed by other transactions until commit.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            // The committed flag lets the catch below skip the rollback once CommitAsync has run,
            // including on the TABLE_CHANGED path, which commits and then throws.
            var committed = false;
            try
            {
                var pageHoldId = req.HoldId;
                var currentHoldId = await GetCurrentQrHoldIdTx(conn, tx, req.DeskId);
                // A value of 0 from GetCurrentQrHoldIdTx means the desk has no open hold; any
                // mismatch means the page holds an outdated hold.
                if (pageHoldId <= 0 || currentHoldId <= 0 || currentHoldId != pageHoldId)
                {
                    // The stale cart is deleted and the version bumped so other guests' pages
                    // refresh. This is committed before TABLE_CHANGED is thrown, so the cleanup
                    // survives the exception.
                    await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p =>
                    {
                        p.AddWithValue("@d", req.DeskId);
                        p.AddWithValue("@h", pageHoldId);
                    });
                    await BumpQrCartVersionTx(conn, tx, req.DeskId);
                    await tx.CommitAsync();
                    committed = true;
                    throw new InvalidOperationException("TABLE_CHANGED");
                }

                // UPDLOCK and HOLDLOCK keep these cart rows locked until commit, so a concurrent
                // cart edit waits instead of changing rows that are being turned into order lines.
                var rows = await QueryTx(conn, tx, "SELECT * FROM dbo.QRCart WITH (UPDLOCK, HOLDLOCK) WHERE DeskID=@d AND HoldID=@h ORDER BY DisplayOrder, CartID", p =>
                {
                    p.AddWithValue("@d", req.DeskId);
                    p.AddWithValue("@h", pageHoldId);
                });
                if (rows.Count == 0) throw new InvalidOperationException("购物车为空。");
                // 先合并（同种商品数量相加，套餐整组相同者合并），再写 HoldDetail — 这样 HoldDetail 只收合并后的行。
                rows = MergeQrCartRowsForSubmit(rows);

                // The optional combo columns are checked once here and passed to every insert.
                await EnsureKitchenTaskCreatedColumnTx(conn, tx);
                var hasComboMain = await ColumnExistsTx(conn, tx, "HoldDetail", "IsComboMain");
                var hasComboParent = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboParentDetailID");
                var hasComboGroup = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboGroupName");
                var hasComboExtra = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboExtraPrice");

                // map turns a merged row's CartID into its new HoldDetailID. Rows come main row
                // first, so a child's parent is already in map when the child is inserted.
                var map = new Dictionary<int, int>();
                var detailIds = new List<int>();
                foreach (var r in rows)
                {
                    var parentDetail = 0;
                    if (r["ComboParentCartID"] != null && map.TryGetValue(I(r["ComboParentCartID"]), out var mapped)) parentDetail = mapped;
                    var detailId = await InsertQrCartHoldDetail(conn, tx, pageHoldId, r, parentDetail, hasComboMain, hasComboParent, hasComboGroup, hasComboExtra);
                    // A row whose ID read returns 0 is not mapped and not sent to the kitchen, and
                    // its children get no parent ID.
                    if (detailId > 0) { map[I(r["CartID"])] = detailId; detailIds.Add(detailId); }
                }

                // The cart is deleted in the same transaction as the inserts, so a failure leaves
                // both the cart and the hold as they were.
                await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p =>
                {
                    p.AddWithValue("@d", req.DeskId);
                    p.AddWithValue("@h", pageHoldId);
                });
                await BumpQrCartVersionTx(conn, tx, req.DeskId);
                await RefreshTotals(conn, tx, pageHoldId);
                await SyncDesk(conn, tx, pageHoldId, 1);
                await TouchDesk(conn, tx, pageHoldId);
                await tx.CommitAsync();
                committed = true;
                // This runs after the commit, on its own connection. SendKitchenDetailsAsync logs
                // its own failures, so the order stays saved and the hold ID is still returned.
                if (cfg.AutoSendKitchen) await SendKitchenDetailsAsync(req.DeskId, detailIds, "QRmenu");
                return pageHoldId;
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                if (!committed) { try { await tx.RollbackAsync(); } catch { } }
                throw;
            }
        }
        finally
        {
            submitLock.Release();
            // A free semaphore is removed from the shared map; the next submit for that key
            // creates a new one.
            if (submitLock.CurrentCount == 1) _qrSubmitLocks.TryRemove(lockKey, out _);
        }
    }
    private static object? V(Dictionary<string, object?> r, string key) => r.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// The copy keeps merging from changing the rows read from QRCart.
    /// </summary>
    private static Dictionary<string, object?> CloneRow(Dictionary<string, object?> r)
        => new(r, StringComparer.OrdinalIgnoreCase);

    // 合并判定影响最终 HoldDetail 保存的字段（价格、折扣、税、备注、商品、小料、套餐主行组名与额外价）。
    // 不把时间 / CartID 等顺序字段算进去 — 那样根本合并不了。
    private static string SigVal(Dictionary<string, object?> r, string key) => (V(r, key)?.ToString() ?? "").Trim();

    /// <summary>
    /// Recomputes the line amounts for tax-inclusive prices. For example, UnitPrice 10, Qty 3,
    /// DiscountRate 10 and TaxRate 10 give gross 30.00, discount 3.00, LineTotal 27.00,
    /// LineSubtotal 27 / 1.1 = 24.55 and LineTax 2.45.
    /// </summary>
    private static void SetMergedQty(Dictionary<string, object?> r, decimal qty)
    {
        r["Qty"] = qty;
        var unitPrice = D(V(r, "UnitPrice"));
        var taxRate = D(V(r, "TaxRate"));
        var discountRate = D(V(r, "DiscountRate"));
        var gross = R2(unitPrice * qty);
        var disc = R2(gross * discountRate / 100m);
        var netTotal = R2(gross - disc);
        var subtotal = taxRate == 0m ? netTotal : R2(netTotal / (1m + taxRate / 100m));
        var tax = R2(netTotal - subtotal);
        r["LineSubtotal"] = subtotal;
        r["LineTax"] = tax;
        r["LineTotal"] = netTotal;
    }

    /// <summary>同 DeskID+HoldID 下单行字段是否一致（不含数量与行序）。用于合并同种商品、合并套餐。</summary>
    private static string SimpleRowSignature(Dictionary<string, object?> r)
        => string.Join("¦",
            SigVal(r, "ProductID"),
            SigVal(r, "UnitPrice"),
            SigVal(r, "DiscountRate"),
            SigVal(r, "TaxRate"),
            SigVal(r, "ItemRemark"),
            SigVal(r, "CondimentText"),
            SigVal(r, "ProductName"),
            SigVal(r, "ProductName2"),
            SigVal(r, "LineType"),
            SigVal(r, "IsComboMain"),
            SigVal(r, "ComboGroupName"),
            SigVal(r, "ComboExtraPrice"));

    /// <summary>
    /// Joins the main row's signature with each child's signature and quantity, in DisplayOrder
    /// then CartID order. The main row's own quantity is left out, but children must also match in
    /// quantity.
    /// </summary>
    private static string GroupSignature(Dictionary<string, object?> main, List<Dictionary<string, object?>> children)
    {
        var sb = new StringBuilder();
        sb.Append(SimpleRowSignature(main));
        foreach (var ch in children.OrderBy(x => I(V(x, "DisplayOrder"))).ThenBy(x => I(V(x, "CartID"))))
            sb.Append("§").Append(SimpleRowSignature(ch)).Append("#Q").Append(SigVal(ch, "Qty"));
        return sb.ToString();
    }

    /// <summary>
    /// 结账写入前的合并：同订单（HoldID）下、相同商品且配置完全一致 → 数量相加；
    /// 完全相同的套餐（主行 + 子项结构一致）→ 整体数量相加。
    /// </summary>
    private static List<Dictionary<string, object?>> MergeQrCartRowsForSubmit(List<Dictionary<string, object?>> rows)
    {
        // Children are grouped under their main row's CartID, in the same order that
        // GroupSignature uses, so positions line up when groups merge.
        var childrenBy = rows.Where(r => I(V(r, "ComboParentCartID")) > 0)
            .GroupBy(r => I(V(r, "ComboParentCartID")))
            .ToDictionary(g => g.Key, g => g.OrderBy(x => I(V(x, "DisplayOrder"))).ThenBy(x => I(V(x, "CartID"))).ToList());

        var carry = new List<Dictionary<string, object?>>();
        var seen = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);

        // Only main rows and single rows drive the loop. A child is output only inside the group
        // of the main row whose CartID it names.
        foreach (var r in rows.OrderBy(x => I(V(x, "DisplayOrder"))).ThenBy(x => I(V(x, "CartID"))))
        {
            if (I(V(r, "ComboParentCartID")) > 0)
                continue;

            var cid = I(V(r, "CartID"));
            var childList = childrenBy.TryGetValue(cid, out var lst) ? lst : [];
            var sig = GroupSignature(r, childList);

            if (seen.TryGetValue(sig, out var prevGroup))
            {
                // A repeat group adds its quantities position by position into the first copy. For
                // example, two equal combos of Qty 1, each with one child of Qty 1, become one
                // combo of Qty 2 with a child of Qty 2.
                var chain = new List<Dictionary<string, object?>> { r };
                chain.AddRange(childList);
                for (var i = 0; i < prevGroup.Count && i < chain.Count; i++)
                {
                    var cur = D(V(prevGroup[i], "Qty"));
                    var add = D(V(chain[i], "Qty"));
                    SetMergedQty(prevGroup[i], cur + add);
                }
            }
            else
            {
                // The first occurrence is cloned and added to carry at once, so the output keeps
                // the order in which each group was first seen.
                var newGroup = new List<Dictionary<string, object?>> { CloneRow(r) };
                newGroup.AddRange(childList.Select(CloneRow));
                seen[sig] = newGroup;
                carry.AddRange(newGroup);
            }
        }

        return carry;
    }

    private async Task<int> InsertQrCartHoldDetail(SqlConnection conn, SqlTransaction tx, int holdId, Dictionary<string, object?> r, int comboParentDetailId, bool hasComboMain, bool hasComboParent, bool hasComboGroup, bool hasComboExtra)
    {
        var cols = new List<string>();
        var vals = new List<string>();
        // Each optional column and its parameter are added in the same order so they line up;
        // absent columns are left out of the statement.
        if (hasComboMain) { cols.Add("IsComboMain"); vals.Add("@cm"); }
        if (hasComboParent) { cols.Add("ComboParentDetailID"); vals.Add("@cp"); }
        if (hasComboGroup) { cols.Add("ComboGroupName"); vals.Add("@cg"); }
        if (hasComboExtra) { cols.Add("ComboExtraPrice"); vals.Add("@ce"); }
        var optionalCols = cols.Count == 0 ? "" : "," + string.Join(",", cols);
        var optionalVals = vals.Count == 0 ? "" : "," + string.Join(",", vals);
        // isprint, IsSentToKitchen and ordertime start empty; SendKitchenDetailsAsync sets them
        // when lines are sent. SCOPE_IDENTITY reads the ID of this insert.
        var newId = await ScalarTx(conn, tx, $@"INSERT INTO HoldDetail(HoldID, OrderNo, ProductID, ProductName, ProductName2, SplitNo, Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, IsDelivered, ItemRemark, isprint, KitchenTaskCreated, ordertime, printer, camarero, ReturnTime, ReqRate, LineaReq, CostPrice, CondimentText{optionalCols})
VALUES(@h,@no,@pid,@pn,@pn2,@split,@qty,@up,@dr,@taxrate,@sub,@ltax,@total,0,0,0,@remark,0,0,NULL,@printer,@user,NULL,@req,@lineareq,@cost,@cond{optionalVals});
SELECT CAST(ISNULL(SCOPE_IDENTITY(),0) AS int)", p =>
        {
            p.AddWithValue("@h", holdId);
            p.AddWithValue("@no", I(r["OrderNo"]));
            p.AddWithValue("@pid", I(r["ProductID"]));
            p.AddWithValue("@pn", S(r["ProductName"]));
            // Blank second name, remark, condiment and group texts are stored as NULL rather than
            // as empty strings.
            p.Add("@pn2", System.Data.SqlDbType.NVarChar, 200).Value = string.IsNullOrWhiteSpace(S(r["ProductName2"])) ? DBNull.Value : S(r["ProductName2"]);
            // A split number of 0 or below, NULL included, is stored as 1.
            p.AddWithValue("@split", I(r["SplitNo"]) <= 0 ? 1 : I(r["SplitNo"]));
            p.AddWithValue("@qty", D(r["Qty"]));
            p.AddWithValue("@up", D(r["UnitPrice"]));
            p.AddWithValue("@dr", D(r["DiscountRate"]));
            p.AddWithValue("@taxrate", D(r["TaxRate"]));
            p.AddWithValue("@sub", D(r["LineSubtotal"]));
            p.AddWithValue("@ltax", D(r["LineTax"]));
            p.AddWithValue("@total", D(r["LineTotal"]));
            p.Add("@remark", System.Data.SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(S(r["ItemRemark"])) ? DBNull.Value : S(r["ItemRemark"]);
            p.AddWithValue("@printer", S(r["printer"]));
            p.AddWithValue("@user", "QRmenu");
            p.AddWithValue("@req", D(r["ReqRate"]));
            p.AddWithValue("@lineareq", D(r["LineaReq"]));
            p.AddWithValue("@cost", D(r["CostPrice"]));
            p.Add("@cond", System.Data.SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(S(r["CondimentText"])) ? DBNull.Value : S(r["CondimentText"]);
            if (hasComboMain) p.AddWithValue("@cm", I(r["IsComboMain"]) == 1 ? 1 : 0);
            // A parent ID of 0 means no parent line and is written as NULL.
            if (hasComboParent) p.Add("@cp", System.Data.SqlDbType.Int).Value = comboParentDetailId > 0 ? comboParentDetailId : DBNull.Value;
            if (hasComboGroup) p.Add("@cg", System.Data.SqlDbType.NVarChar, 100).Value = string.IsNullOrWhiteSpace(S(r["ComboGroupName"])) ? DBNull.Value : S(r["ComboGroupName"]);
            if (hasComboExtra) p.AddWithValue("@ce", D(r["ComboExtraPrice"]));
        });
        return newId == null || newId == DBNull.Value ? 0 : Convert.ToInt32(newId);
    }

    /// <summary>
    /// Stores a secret as "dpapi:" plus Base64 of a DPAPI blob in the current user's scope. A value
    /// that already has the prefix is returned unchanged, so saving twice does not wrap it twice.
    /// If protection fails, the plain text is returned.
    /// </summary>
    private static string EncryptQrSecret(string plain)
    {
        if (string.IsNullOrWhiteSpace(plain)) return "";
        if (plain.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase)) return plain;
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(bytes);
        }
        catch { return plain; }
    }

    /// <summary>
    /// An unprefixed value is taken as plain text. A value that cannot be decoded or unprotected,
    /// for example one saved under another account, gives "".
    /// </summary>
    private static string DecryptQrSecret(string saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return "";
        if (!saved.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase)) return saved;
        try
        {
            // saved[6..] drops the six characters of the "dpapi:" prefix.
            var bytes = Convert.FromBase64String(saved[6..]);
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Trimming and lower-casing make any spelling of one address map to the same _domicilioCodes
    /// entry.
    /// </summary>
    private static string NormalizeEmail(string? email)
        => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Returns 64 lowercase hex characters from HMAC-SHA256 over a fixed prefix and the e-mail,
    /// keyed with 32 fresh random bytes, so each call differs even for the same address.
    /// </summary>
    private static string NewDomicilioToken(string email)
    {
        email = NormalizeEmail(email);
        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var data = Encoding.UTF8.GetBytes("OBSAREN_QRMENU_DOMICILIO_LOGIN_V1|" + email);
        return Convert.ToHexString(hmac.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>
    /// A delivery guest gets the settings, allergens and categories, plus a fixed visitor with desk
    /// 0 and hold 0 in place of a table.
    /// </summary>
    public async Task<object> QrDomicilioBootstrapAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        var allergens = await AllergensAsync();
        var categories = await CategoriesAsync();
        return new
        {
            config = cfg,
            loggedIn = true,
            enabled = cfg.DomicilioOrderEnabled,
            message = cfg.DomicilioOrderEnabled ? "" : "当前暂不接受 Domicilio 订单。",
            allergens,
            visitor = new
            {
                deskId = 0,
                deskName = "Domicilio",
                tableName = "Domicilio",
                people = 1,
                resumed = true,
                holdId = 0,
                holdType = ""
            },
            categories
        };
    }

    public async Task<List<object>> DomicilioZonesAsync()
    {
        await EnsureQrSchemaAsync();
        // A NULL IsActive counts as active, and zones without a post code are left out.
        var rows = await _db.QueryAsync(@"SELECT ZoneID, ISNULL(ZoneName,'') AS ZoneName, ISNULL(PostCode,'') AS PostCode, ISNULL(DeliveryFee,0) AS DeliveryFee
FROM dbo.DomicilioAddressZone
WHERE ISNULL(IsActive,1)=1 AND ISNULL(PostCode,'')<>''
ORDER BY ISNULL(SortNo,0), PostCode, ZoneID");
        return rows.Select(r => (object)new
        {
            zoneId = I(r["ZoneID"]),
            zoneName = S(r["ZoneName"]),
            postCode = S(r["PostCode"]),
            deliveryFee = D(r["DeliveryFee"])
        }).ToList();
    }

    public async Task<object> DomicilioSendCodeAsync(DomicilioSendCodeRequest req)
    {
        await EnsureQrSchemaAsync();
        var email = NormalizeEmail(req.Email);
        // The only check is for a non-empty address that contains '@'.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new InvalidOperationException("邮箱格式不正确。");

        // One code is allowed per address every 60 seconds, counted from LastSentAt. The entry is
        // written before the mail goes out, so a failed send still starts the cooldown.
        if (_domicilioCodes.TryGetValue(email, out var state) && DateTime.Now.Subtract(state.LastSentAt).TotalSeconds < 60)
            throw new InvalidOperationException("验证码已发送，请 60 秒后再试。");

        var cfg = await GetQrConfigAsync();
        if (string.IsNullOrWhiteSpace(cfg.SmtpHost) || string.IsNullOrWhiteSpace(cfg.SmtpUser) || string.IsNullOrWhiteSpace(cfg.SmtpPassword))
            throw new InvalidOperationException("后台未设置 SMTP 邮箱验证码参数。");

        // GetInt32(0, 1000000) gives 0 to 999999, padded to six digits, so 42 becomes 000042. The
        // new entry replaces any earlier code and expires after five minutes, matching expiresIn
        // 300.
        var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        _domicilioCodes[email] = new DomicilioCodeState(code, DateTime.Now.AddMinutes(5), DateTime.Now);

        // 后台异步发信：让前端点击“发送验证码”后立即弹出输入框，邮件等待时间不会卡住用户界面。
        _ = Task.Run(async () =>
        {
            // Errors are only logged, because the caller has already been told the code was sent.
            try { await SendDomicilioCodeEmailAsync(cfg, email, code); }
            catch (Exception ex) { AppLog.Write(ex, "发送 Domicilio 邮箱验证码失败：" + email); }
        });
        return new { ok = true, sent = true, expiresIn = 300, cooldown = 60 };
    }

    private static async Task SendDomicilioCodeEmailAsync(QrConfigDto cfg, string email, string code)
    {
        using var msg = new MailMessage();
        msg.From = new MailAddress(cfg.SmtpUser, string.IsNullOrWhiteSpace(cfg.SmtpFromName) ? "OBSAREN Domicilio" : cfg.SmtpFromName, Encoding.UTF8);
        msg.To.Add(email);
        msg.Subject = "OBSAREN Domicilio código de verificación";
        msg.Body = $"Su código de verificación es: {code}\r\n\r\nEl código caduca en 5 minutos.";
        msg.BodyEncoding = Encoding.UTF8;
        // A port of 0 or below falls back to 587. The sender address is the SMTP user, with a
        // fixed display name when SmtpFromName is blank.
        using var smtp = new SmtpClient(cfg.SmtpHost, cfg.SmtpPort <= 0 ? 587 : cfg.SmtpPort);
        smtp.EnableSsl = cfg.SmtpEnableSsl;
        smtp.Credentials = new System.Net.NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword);
        await smtp.SendMailAsync(msg);
    }

    /// <summary>
    /// Uses the same SMTP settings as the code mail but sends to ReceiveEmail and waits for the
    /// result, so errors reach the caller instead of the log.
    /// </summary>
    public async Task<object> TestDomicilioSmtpAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        if (string.IsNullOrWhiteSpace(cfg.ReceiveEmail) || !cfg.ReceiveEmail.Contains('@'))
            throw new InvalidOperationException("请先设置收件邮箱。");
        if (string.IsNullOrWhiteSpace(cfg.SmtpHost) || string.IsNullOrWhiteSpace(cfg.SmtpUser) || string.IsNullOrWhiteSpace(cfg.SmtpPassword))
            throw new InvalidOperationException("请先设置 SMTP 参数。");

        using var msg = new MailMessage();
        msg.From = new MailAddress(cfg.SmtpUser, string.IsNullOrWhiteSpace(cfg.SmtpFromName) ? "OBSAREN Domicilio" : cfg.SmtpFromName, Encoding.UTF8);
        msg.To.Add(cfg.ReceiveEmail);
        msg.Subject = "OBSAREN QRmenu SMTP test";
        msg.Body = "SMTP test OK: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        msg.BodyEncoding = Encoding.UTF8;
        using var smtp = new SmtpClient(cfg.SmtpHost, cfg.SmtpPort <= 0 ? 587 : cfg.SmtpPort);
        smtp.EnableSsl = cfg.SmtpEnableSsl;
        smtp.Credentials = new System.Net.NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword);
        await smtp.SendMailAsync(msg);
        return new { success = true, to = cfg.ReceiveEmail };
    }
}
