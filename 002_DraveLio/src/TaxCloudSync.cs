/*
 * Pulls a shop's fiscal subscription from a cloud HTTP service at startup and mirrors it into the
 * first ShopInfo row of a SQL Server database. RefreshFromCloudOnStartup reads the stored shop
 * UUID, calls TryFetchByUuid, and then saves, clears or keeps the local fiscal fields depending on
 * whether the fetch succeeded, the UUID was reported unknown, or the local expiration date has
 * passed. For the verifactudirecto service it first compares the cloud's highest FS and FC invoice
 * numbers with local records and, if the user confirms, stores the cloud values. Every database
 * query targets the ShopInfo row with the lowest ShopID. JSON replies are read with small regex
 * helpers rather than a JSON parser.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

using System.Threading;
using System.Threading.Tasks;

namespace DraveLio
{
    /// <summary>
    /// Stateless holder for the sync logic; each call opens its own SQL connections and HTTP
    /// clients, so nothing is shared between calls except process-wide TLS settings.
    /// </summary>
    internal static class TaxCloudSync
    {
        /// <summary>
        /// Read through LocalSettings on every access, so a changed setting takes effect on the
        /// next request; the built-in default is used when the Fiscal section has no value.
        /// </summary>
        private static string FiscalApiUrl => LocalSettings.Get("Fiscal", "FiscalApiUrl", "https://fiscal-api.example/declaracion_fiscal_api.asp");
        /// <summary>
        /// Endpoint for the separate max-number lookup used only by TryFetchCloudVfMaxNo; resolved
        /// the same way as FiscalApiUrl.
        /// </summary>
        private static string VfMaxNoGetUrl => LocalSettings.Get("Fiscal", "VfMaxNoGetUrl", "https://maxno-api.example/vfmaxno_get.php");
        /// <summary>
        /// Sent as the key query parameter on every fiscal lookup, escaped with
        /// Uri.EscapeDataString.
        /// </summary>
        private const string FiscalApiKey = "YOUR_FISCAL_API_KEY";

        /// <summary>
        /// Decision order matters: a successful fetch overwrites local data; only an explicit
        /// not-found clears it; any other failure (timeout, bad reply) leaves local data alone
        /// unless its stored expiration date is already in the past. Database errors from
        /// GetShopUuid and the save or clear steps are not caught here and reach the caller.
        /// </summary>
        public static void RefreshFromCloudOnStartup(string connStr)
        {
            // A blank or missing UUID means the shop was never linked, so no request is made and
            // nothing is changed.
            string shopUuid = GetShopUuid(connStr);
            if (string.IsNullOrWhiteSpace(shopUuid))
            {
                return;
            }

            TaxCloudInfo info;
            string apiMessage;
            bool isTimeout;

            // Success means the reply had ok set to true, and info then holds the parsed fields.
            if (TryFetchByUuid(shopUuid, out info, out apiMessage, out isTimeout))
            {
                // Runs before the save because SaveFiscalInfoToShopInfo keeps vfmaxfs and vfmaxfc
                // only in mode 4; this prompt also only acts for verifactudirecto, so a value it
                // writes survives the following save.
                TryPromptAndFixCloudVfMaxNo(connStr, shopUuid, info);
                // Rewrites all fiscal columns from info; an expired subscription or unrecognised
                // service results in FiscalMode 0 with credentials cleared.
                SaveFiscalInfoToShopInfo(connStr, shopUuid, info);
                return;
            }

            // A non-null info here means the server answered with ok false; a timeout or transport
            // failure leaves info null and the check falls back to the message text alone.
            if (IsUuidNotFound(apiMessage, info))
            {
                ClearFiscalInfoKeepUuid(connStr, shopUuid);
                return;
            }

            // Offline fallback: when the cloud cannot be reached, local fiscal data is cleared
            // only once its expiration date is before today, so a shop keeps working offline until
            // then.
            if (IsLocalFiscalExpired(connStr))
            {
                ClearFiscalInfoKeepUuid(connStr, shopUuid);
            }
        }

        /// <summary>
        /// Performs one GET with a 4 second limit and returns true only when the body parses with
        /// ok true. apiMessage carries the server's message, or empty_response, timeout or
        /// request_failed; info is null on transport failure or empty body, and holds just ApiOk
        /// and ApiMessage when the server said ok false. The HTTP status code is not checked, so an
        /// error page with a JSON body is parsed like any other reply.
        /// </summary>
        public static bool TryFetchByUuid(string shopUuid, out TaxCloudInfo info, out string apiMessage, out bool isTimeout)
        {
            info = null;
            apiMessage = "";
            isTimeout = false;

            try
            {
                try
                {
                    // Sets the process-wide protocol list, replacing whatever was configured
                    // before, so other HTTP calls in the process are affected too; failures to set
                    // it are ignored and the request proceeds anyway.
                    System.Net.ServicePointManager.SecurityProtocol =
                        System.Net.SecurityProtocolType.Tls11 |
                        System.Net.SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                // Both the trimmed UUID and the key are percent-escaped so characters such as & or
                // spaces cannot break the query string.
                string url = FiscalApiUrl +
                    "?uuid=" + Uri.EscapeDataString((shopUuid ?? "").Trim()) +
                    "&key=" + Uri.EscapeDataString(FiscalApiKey);

                // The client timeout and the cancellation token both end the request after 4
                // seconds; either way the wait surfaces as an exception handled by the catch
                // blocks below.
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(4);
                    // Blocking on the async calls keeps this method synchronous for the startup
                    // path; the calling thread is held for up to about 4 seconds.
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                    {
                        var resp = http.GetAsync(url, cts.Token).GetAwaiter().GetResult();
                        // Only the GET is bound to the 4 second token; the body read afterwards is
                        // awaited without it.
                        string body = resp == null
                            ? ""
                            : resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        // A whitespace-only body is treated as no answer at all, with info left
                        // null.
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            apiMessage = "empty_response";
                            return false;
                        }

                        // Missing keys read as false or empty, so a body without an ok field is
                        // reported as a failure with an empty message.
                        bool ok = JsonGetBool(body, "ok");
                        apiMessage = JsonGetString(body, "message");

                        // info is created before the ok check so callers such as IsUuidNotFound
                        // can inspect the server's refusal.
                        info = new TaxCloudInfo();
                        info.ApiOk = ok;
                        info.ApiMessage = apiMessage;

                        // With ok false only ApiOk and ApiMessage are filled; all other fields
                        // keep their defaults.
                        if (!ok)
                        {
                            return false;
                        }

                        // Each key is found by its first occurrence anywhere in the body,
                        // case-insensitively, regardless of nesting.
                        info.ShopUuid = JsonGetString(body, "uuid_tienda");
                        info.CompanyName = JsonGetString(body, "nombre_empresa");
                        info.Nif = JsonGetString(body, "nif");

                        info.ActiveService = JsonGetString(body, "active_service");
                        info.ActiveUser = JsonGetString(body, "active_user");
                        info.ActiveKey = JsonGetString(body, "active_key");
                        info.ActiveOpenDate = JsonGetDate(body, "active_fecha_alta");
                        info.ActiveExpiration = JsonGetDate(body, "active_fecha_expiracion");
                        info.AnnualFee = JsonGetDecimal(body, "cuota_anual");
                        info.DaysLeft = JsonGetInt(body, "days_left");
                        info.IsExpired = JsonGetBool(body, "is_expired");
                        info.ServerTime = JsonGetDate(body, "server_time");

                        info.VerifactuEnabled = JsonGetBool(body, "verifactu_enabled");
                        info.VerifactuUser = JsonGetString(body, "verifactu_user");
                        info.VerifactuKey = JsonGetString(body, "verifactu_key");

                        info.TicketBaiEnabled = JsonGetBool(body, "tkbai_enabled");
                        info.TicketBaiUser = JsonGetString(body, "tkbai_user");
                        info.TicketBaiKey = JsonGetString(body, "tkbai_key");

                        info.NoVerifactuEnabled = JsonGetBool(body, "noverifactu_enabled");
                        info.NoVerifactuUser = JsonGetString(body, "noverifactu_user");
                        info.NoVerifactuKey = JsonGetString(body, "noverifactu_key");

                        info.VerifactuDirectoEnabled = JsonGetBool(body, "verifactudirecto_enabled");
                        info.VerifactuDirectoUser = JsonGetString(body, "verifactudirecto_user");
                        info.FiscalStoreNo = JsonGetInt(body, "numero_tienda");
                        // Several alternative key names are tried in order and the first positive
                        // value wins; when none is positive the result is 0.
                        info.CloudVfMaxFs = JsonGetIntAny(body, "maxfs", "vfmaxfs", "max_fs", "cloud_vfmaxfs", "verifactudirecto_max_fs", "vfdirecto_max_fs");
                        info.CloudVfMaxFc = JsonGetIntAny(body, "maxfc", "vfmaxfc", "max_fc", "cloud_vfmaxfc", "verifactudirecto_max_fc", "vfdirecto_max_fc");
                        return true;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Both the client timeout and the token cancellation arrive as a
                // TaskCanceledException, so both are reported as timeout.
                isTimeout = true;
                apiMessage = "timeout";
                return false;
            }
            catch (TimeoutException)
            {
                isTimeout = true;
                apiMessage = "timeout";
                return false;
            }
            catch
            {
                // Any other failure, including DNS, TLS or connection errors, is reported as
                // request_failed with isTimeout false.
                apiMessage = "request_failed";
                return false;
            }
        }

        /// <summary>
        /// True when the parsed reply flags not-found or the message equals not_found after
        /// trimming, ignoring case; a timeout message never matches.
        /// </summary>
        private static bool IsUuidNotFound(string apiMessage, TaxCloudInfo info)
        {
            if (info != null && info.IsNotFound)
            {
                return true;
            }

            // apiMessage is null-guarded so a caller may pass null.
            return string.Equals((apiMessage ?? "").Trim(), "not_found", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps info.ActiveService to a FiscalMode (1 verifactu, 2 tkbai or ticketbai, 3
        /// noverifactu, 4 verifactudirecto, 0 otherwise or when expired) and writes the result into
        /// the first ShopInfo row, inserting a mostly empty row if the table has none. Returns
        /// silently when info is null.
        /// </summary>
        public static void SaveFiscalInfoToShopInfo(string connStr, string shopUuid, TaxCloudInfo info)
        {
            if (info == null)
            {
                return;
            }

            // These defaults are what gets written for an expired subscription or unknown service:
            // mode 0, both services disabled, empty credentials stored as NULL.
            int fiscalMode = 0;
            bool verifactuEnabled = false;
            bool ticketBaiEnabled = false;
            string verifactuUser = "";
            string verifactuKey = "";
            string ticketBaiUser = "";
            string ticketBaiKey = "";

            DateTime? fiscalExpiration = null;
            DateTime? fiscalOpenDate = null;
            decimal? fiscalAnnualFee = null;

            // keepExtendedFiscalFields preserves certificate and software columns (modes 3 and 4);
            // keepFiscalStoreNo also preserves vfmaxfs, vfmaxfc and writes FiscalStoreNo (mode 4
            // only).
            bool keepExtendedFiscalFields = false;
            bool keepFiscalStoreNo = false;
            string producerName = null;
            string producerTaxId = null;
            string fiscalStoreNo = null;
            string fiscalInstallationId = "";

            // Trimmed and lower-cased so a reply such as " VeriFactu " still selects mode 1.
            string service = (info.ActiveService ?? "").Trim().ToLowerInvariant();
            // Expiration, open date and fee are copied only for a live subscription; an expired
            // one writes NULL for all three.
            if (!info.IsExpired)
            {
                fiscalExpiration = info.ActiveExpiration;
                fiscalOpenDate = info.ActiveOpenDate;
                fiscalAnnualFee = info.AnnualFee;

                // FirstNotEmpty picks, in order, the service-specific user, then the generic
                // active user, then the NIF; the key falls back from service key to active key.
                if (service == "verifactu")
                {
                    fiscalMode = 1;
                    verifactuEnabled = true;
                    verifactuUser = VerifactuDirectoService.FirstNotEmpty(info.VerifactuUser, info.ActiveUser, info.Nif);
                    verifactuKey = VerifactuDirectoService.FirstNotEmpty(info.VerifactuKey, info.ActiveKey);
                }
                else if (service == "tkbai" || service == "ticketbai")
                {
                    // tkbai and ticketbai are accepted as the same service.
                    fiscalMode = 2;
                    ticketBaiEnabled = true;
                    ticketBaiUser = VerifactuDirectoService.FirstNotEmpty(info.TicketBaiUser, info.ActiveUser, info.Nif);
                    ticketBaiKey = VerifactuDirectoService.FirstNotEmpty(info.TicketBaiKey, info.ActiveKey);
                }
                else if (service == "noverifactu")
                {
                    // No login is stored for this mode; instead the company name and NIF become
                    // the producer fields.
                    fiscalMode = 3;
                    // Certificate and software columns stay as they are, while the Verifactu and
                    // TicketBAI flags are written as disabled.
                    keepExtendedFiscalFields = true;
                    producerName = (info.CompanyName ?? "").Trim();
                    producerTaxId = (info.Nif ?? "").Trim();

                    try
                    {
                        // Any exception from reading the device UUID leaves the installation id
                        // empty, which AddNullableString stores as NULL.
                        fiscalInstallationId = (LicenseState.GetDeviceUuid() ?? "").Trim();
                    }
                    catch
                    {
                        fiscalInstallationId = "";
                    }
                }
                else if (service == "verifactudirecto")
                {
                    // Same producer and installation handling as mode 3, plus the store number and
                    // the vfmaxfs/vfmaxfc counters.
                    fiscalMode = 4;
                    keepExtendedFiscalFields = true;
                    // Keeping this flag is what lets a value saved by TryPromptAndFixCloudVfMaxNo
                    // survive this update.
                    keepFiscalStoreNo = true;
                    producerName = (info.CompanyName ?? "").Trim();
                    producerTaxId = (info.Nif ?? "").Trim();

                    if (info.FiscalStoreNo > 0)
                    {
                        // Store number 7 becomes "T7"; zero or a negative number leaves
                        // fiscalStoreNo null, so the column is set to NULL.
                        fiscalStoreNo = "T" + info.FiscalStoreNo.ToString();
                    }

                    try
                    {
                        fiscalInstallationId = (LicenseState.GetDeviceUuid() ?? "").Trim();
                    }
                    catch
                    {
                        fiscalInstallationId = "";
                    }
                }
            }

            // Connection and SQL errors are not caught here and propagate to the caller.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // The UPDATE branch targets only the lowest ShopID. The CASE columns copy
                // themselves when their keep flag is 1 and are reset to NULL or 0 otherwise, so
                // switching away from modes 3 or 4 wipes stored certificate data.
                using (SqlCommand cmd = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM ShopInfo)
BEGIN
    UPDATE ShopInfo SET
        ShopUUID = @ShopUUID,
        FiscalMode = @FiscalMode,
        FiscalExpirationDate = @FiscalExpirationDate,
        FiscalOpenDate = @FiscalOpenDate,
        FiscalAnnualFee = @FiscalAnnualFee,
        VerifactuEnabled = @VerifactuEnabled,
        VerifactuUser = @VerifactuUser,
        VerifactuPassword = @VerifactuPassword,
        TicketBAIEnabled = @TicketBAIEnabled,
        TicketBAIUser = @TicketBAIUser,
        TicketBAIPassword = @TicketBAIPassword,
        FiscalProducerName = @FiscalProducerName,
        FiscalProducerTaxID = @FiscalProducerTaxID,
        FiscalStoreNo = @FiscalStoreNo,
        FiscalInstallationID = @FiscalInstallationID,
        FiscalSoftwareName = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalSoftwareName ELSE NULL END,
        FiscalSoftwareVersion = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalSoftwareVersion ELSE NULL END,
        FiscalCertificateEnabled = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateEnabled ELSE 0 END,
        FiscalCertificateName = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateName ELSE NULL END,
        FiscalCertificateThumbprint = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateThumbprint ELSE NULL END,
        FiscalCertificateSerialNumber = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateSerialNumber ELSE NULL END,
        FiscalCertificateIssuer = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateIssuer ELSE NULL END,
        FiscalCertificateValidFrom = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateValidFrom ELSE NULL END,
        FiscalCertificateValidTo = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateValidTo ELSE NULL END,
        FiscalCertificatePfx = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificatePfx ELSE NULL END,
        FiscalCertificatePasswordEnc = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificatePasswordEnc ELSE NULL END,
        FiscalCertificateUpdateTime = CASE WHEN @KeepExtendedFiscalFields = 1 THEN FiscalCertificateUpdateTime ELSE NULL END,
        vfmaxfs = CASE WHEN @KeepFiscalStoreNo = 1 THEN vfmaxfs ELSE NULL END,
        vfmaxfc = CASE WHEN @KeepFiscalStoreNo = 1 THEN vfmaxfc ELSE NULL END,
        UpdateTime = GETDATE()
    WHERE ShopID = (SELECT TOP 1 ShopID FROM ShopInfo ORDER BY ShopID);
END
ELSE
BEGIN
    INSERT INTO ShopInfo
    (
        StoreName, StoreName2, CIF, City, Province, PostCode,
        Address, Phone, Email,
        FooterTicket, FooterInvoice, FooterVale, FooterQuotation, CurrencySymbol, VipPrefix, BudgetMode,
        EnableGlobalDiscount, GlobalDiscountRate, GlobalDiscountMode,
        VerifactuEnabled, VerifactuUser, VerifactuPassword,
        TicketBAIEnabled, TicketBAIUser, TicketBAIPassword,
        ShopUUID, FiscalMode, FiscalExpirationDate, FiscalOpenDate, FiscalAnnualFee,
        FiscalProducerName, FiscalProducerTaxID, FiscalStoreNo,
        FiscalInstallationID,
        FiscalCertificateEnabled,
        CreateTime, UpdateTime
    )
    VALUES
    (
        '', '', '', '', '', '',
        '', '', '',
        '', '', '', '', NULL, NULL, 0,
        0, 0, 0,
        @VerifactuEnabled, @VerifactuUser, @VerifactuPassword,
        @TicketBAIEnabled, @TicketBAIUser, @TicketBAIPassword,
        @ShopUUID, @FiscalMode, @FiscalExpirationDate, @FiscalOpenDate, @FiscalAnnualFee,
        @FiscalProducerName, @FiscalProducerTaxID, @FiscalStoreNo,
        @FiscalInstallationID,
        CASE WHEN @KeepExtendedFiscalFields = 1 THEN 0 ELSE 0 END,
        GETDATE(), GETDATE()
    );
END", conn))
                {
                    // An empty or whitespace UUID is stored as NULL, not as an empty string.
                    AddNullableString(cmd, "@ShopUUID", (shopUuid ?? "").Trim());
                    cmd.Parameters.AddWithValue("@FiscalMode", fiscalMode);

                    // Each nullable value is sent as DBNull when absent so the column is cleared
                    // rather than keeping its old value.
                    if (fiscalExpiration.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@FiscalExpirationDate", fiscalExpiration.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@FiscalExpirationDate", DBNull.Value);
                    }

                    if (fiscalOpenDate.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@FiscalOpenDate", fiscalOpenDate.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@FiscalOpenDate", DBNull.Value);
                    }

                    if (fiscalAnnualFee.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@FiscalAnnualFee", fiscalAnnualFee.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@FiscalAnnualFee", DBNull.Value);
                    }

                    cmd.Parameters.AddWithValue("@VerifactuEnabled", verifactuEnabled);
                    AddNullableString(cmd, "@VerifactuUser", verifactuUser);
                    AddNullableString(cmd, "@VerifactuPassword", verifactuKey);

                    cmd.Parameters.AddWithValue("@TicketBAIEnabled", ticketBaiEnabled);
                    AddNullableString(cmd, "@TicketBAIUser", ticketBaiUser);
                    AddNullableString(cmd, "@TicketBAIPassword", ticketBaiKey);

                    // Flags are sent as 0 or 1 integers to match the CASE comparisons in the SQL.
                    cmd.Parameters.AddWithValue("@KeepExtendedFiscalFields", keepExtendedFiscalFields ? 1 : 0);
                    cmd.Parameters.AddWithValue("@KeepFiscalStoreNo", keepFiscalStoreNo ? 1 : 0);
                    // Producer and installation fields are written only in modes 3 and 4; other
                    // modes pass null, which clears the columns.
                    AddNullableString(cmd, "@FiscalInstallationID", keepExtendedFiscalFields ? fiscalInstallationId : null);
                    AddNullableString(cmd, "@FiscalProducerName", keepExtendedFiscalFields ? producerName : null);
                    AddNullableString(cmd, "@FiscalProducerTaxID", keepExtendedFiscalFields ? producerTaxId : null);
                    // Written only in mode 4; in mode 3 the column is set to NULL even though
                    // other extended fields are kept.
                    AddNullableString(cmd, "@FiscalStoreNo", keepFiscalStoreNo ? fiscalStoreNo : null);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only for a live verifactudirecto subscription, fetches the cloud's highest FS and FC
        /// numbers and compares each with the larger of the local maximum for the current year and
        /// the pending value in ShopInfo. If the cloud is ahead on either series, shows an
        /// OK/Cancel warning and on OK stores the cloud numbers. Every exception is swallowed so
        /// startup continues.
        /// </summary>
        private static void TryPromptAndFixCloudVfMaxNo(string connStr, string shopUuid, TaxCloudInfo info)
        {
            try
            {
                if (info == null)
                {
                    return;
                }

                if (info.IsExpired)
                {
                    return;
                }

                // Same normalisation as SaveFiscalInfoToShopInfo, so only that exact service name
                // after trimming and lower-casing passes.
                if ((info.ActiveService ?? "").Trim().ToLowerInvariant() != "verifactudirecto")
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(shopUuid))
                {
                    return;
                }

                int cloudFs;
                int cloudFc;
                // Uses a second endpoint rather than the max-number fields already parsed into
                // info.
                if (!TryFetchCloudVfMaxNo(shopUuid, out cloudFs, out cloudFc))
                {
                    return;
                }

                // Nothing to compare when the cloud reports no positive number for either series.
                if (cloudFs <= 0 && cloudFc <= 0)
                {
                    return;
                }

                // The server's clock decides the year when the reply supplied one; otherwise the
                // local clock is used.
                int year = (info.ServerTime ?? DateTime.Now).Year;

                int localFs;
                int localFc;

                // Local maximum is taken from issued mode-4 records in that year's number range.
                GetLocalVfMaxNo(connStr, year, out localFs, out localFc);

                int pendingFs;
                int pendingFc;
                // The pending pair is a value previously accepted from the cloud and stored in
                // ShopInfo but possibly not yet reached by issued records.
                GetPendingCloudVfMaxNo(connStr, out pendingFs, out pendingFc);

                // Taking the larger of the two prevents a second prompt for a cloud value that was
                // already accepted.
                int effectiveLocalFs = Math.Max(localFs, pendingFs);
                int effectiveLocalFc = Math.Max(localFc, pendingFc);

                // Example: cloud FS 120, local FS 100, pending 0 gives effective 100 < 120, a
                // mismatch; with pending 130 the effective value is 130 and FS no longer triggers.
                // A series the cloud reports as 0 is ignored.
                bool mismatch = (cloudFs > 0 && effectiveLocalFs < cloudFs) || (cloudFc > 0 && effectiveLocalFc < cloudFc);
                if (!mismatch)
                {
                    return;
                }

                string msg =
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_detected", "检测到云端税务最大号码高于本地参数。") + "\r\n\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_local_fs", "本地 FS: ") + effectiveLocalFs.ToString() + "\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_cloud_fs", "云端 FS: ") + cloudFs.ToString() + "\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_local_fc", "本地 FC: ") + effectiveLocalFc.ToString() + "\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_cloud_fc", "云端 FC: ") + cloudFc.ToString() + "\r\n\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_duplicate_warn", "继续使用本地号码将导致税务上传单据重复。") + "\r\n" +
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_confirm", "点击“确定”将使用云端号码修正本地参数。");

                // Requires a UI thread able to show a modal dialog; the Cancel choice leaves local
                // data unchanged.
                if (System.Windows.Forms.MessageBox.Show(
                    msg,
                    Lang.TMulti("shopinfo.tax.cloud_maxno_fix_title", "税务号码修正提醒"),
                    System.Windows.Forms.MessageBoxButtons.OKCancel,
                    System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
                {
                    // A series whose cloud value is not positive is passed as null, which
                    // SaveCloudVfMaxNo writes as NULL into that column.
                    SaveCloudVfMaxNo(
                        connStr,
                        cloudFs <= 0 ? (int?)null : cloudFs,
                        cloudFc <= 0 ? (int?)null : cloudFc);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the reply parses with ok true; cloudFs and cloudFc are then the
        /// first positive value among the alias keys, or 0. Any failure, including timeout, returns
        /// false with both outputs 0.
        /// </summary>
        private static bool TryFetchCloudVfMaxNo(string shopUuid, out int cloudFs, out int cloudFc)
        {
            cloudFs = 0;
            cloudFc = 0;

            try
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        System.Net.SecurityProtocolType.Tls11 |
                        System.Net.SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                // Unlike the main lookup, this request carries only the shop_uuid parameter.
                string url = VfMaxNoGetUrl + "?shop_uuid=" + Uri.EscapeDataString((shopUuid ?? "").Trim());

                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(4);
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                    {
                        var resp = http.GetAsync(url, cts.Token).GetAwaiter().GetResult();
                        string body = resp == null
                            ? ""
                            : resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        // An empty body is a failure here, not a zero result.
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            return false;
                        }

                        // ok must be present and true or 1; a missing ok counts as false.
                        bool ok = JsonGetBool(body, "ok");
                        if (!ok)
                        {
                            return false;
                        }

                        // Same alias list as in TryFetchByUuid, so both endpoints accept any of
                        // these key spellings.
                        cloudFs = JsonGetIntAny(body, "maxfs", "vfmaxfs", "max_fs", "cloud_vfmaxfs", "verifactudirecto_max_fs", "vfdirecto_max_fs");
                        cloudFc = JsonGetIntAny(body, "maxfc", "vfmaxfc", "max_fc", "cloud_vfmaxfc", "verifactudirecto_max_fc", "vfdirecto_max_fc");
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the highest FS and FC Numero among mode-4 FiscalInvoiceRecord rows for the first
        /// shop and the given year, or 0 when there is no shop, no table or no matching row.
        /// Database errors propagate to TryPromptAndFixCloudVfMaxNo, which swallows them.
        /// </summary>
        private static void GetLocalVfMaxNo(string connStr, int year, out int vfmaxfs, out int vfmaxfc)
        {
            vfmaxfs = 0;
            vfmaxfc = 0;

            // Numbers are scoped by year: for year Y the range is Y*1000000 through
            // Y*1000000+999999, so the 42nd number of year Y is Y*1000000+42. These bounds stay
            // within int for years up to 2146.
            int yearMin = year * 1000000;
            int yearMax = (year + 1) * 1000000 - 1;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // The shop id is read separately so the record query can filter on the same
                // lowest-ShopID row used everywhere else.
                int shopId = 0;
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ShopID FROM dbo.ShopInfo ORDER BY ShopID;", conn))
                {
                    object r = cmd.ExecuteScalar();
                    if (r != null && r != DBNull.Value)
                    {
                        shopId = Convert.ToInt32(r);
                    }
                }

                // No ShopInfo row means there are no local numbers to compare, and both outputs
                // stay 0.
                if (shopId <= 0)
                {
                    return;
                }

                // If the records table does not exist the query returns two zeros instead of
                // failing; null Serie, Numero or ShopID are treated as empty or 0.
                using (SqlCommand cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.FiscalInvoiceRecord','U') IS NULL
BEGIN
    SELECT 0 AS MaxFs, 0 AS MaxFc;
END
ELSE
BEGIN
    SELECT
        ISNULL(MAX(CASE WHEN ISNULL(Serie,'')='FS' THEN ISNULL(Numero,0) END),0) AS MaxFs,
        ISNULL(MAX(CASE WHEN ISNULL(Serie,'')='FC' THEN ISNULL(Numero,0) END),0) AS MaxFc
    FROM dbo.FiscalInvoiceRecord
    WHERE FiscalMode = 4
      AND ISNULL(ShopID,0) = @ShopID
      AND ISNULL(Numero,0) >= @MinNo
      AND ISNULL(Numero,0) <= @MaxNo;
END", conn))
                {
                    cmd.Parameters.AddWithValue("@ShopID", shopId);
                    cmd.Parameters.AddWithValue("@MinNo", yearMin);
                    cmd.Parameters.AddWithValue("@MaxNo", yearMax);

                    // At most one row is returned; the two conversions are guarded separately so
                    // one bad value does not zero the other.
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // A value that cannot convert to int becomes 0.
                            try
                            {
                                vfmaxfs = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                            }
                            catch
                            {
                                vfmaxfs = 0;
                            }

                            try
                            {
                                vfmaxfc = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1));
                            }
                            catch
                            {
                                vfmaxfc = 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads vfmaxfs and vfmaxfc from the lowest-ShopID ShopInfo row, with nulls read as 0;
        /// with no row both outputs stay 0.
        /// </summary>
        private static void GetPendingCloudVfMaxNo(string connStr, out int vfmaxfs, out int vfmaxfc)
        {
            vfmaxfs = 0;
            vfmaxfc = 0;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // COL_LENGTH returns NULL when the named column is absent from metadata, and the
                // CASE then yields 0.
                using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1
    CASE WHEN COL_LENGTH('dbo.ShopInfo','vfmaxfs') IS NOT NULL THEN ISNULL(vfmaxfs,0) ELSE 0 END AS MaxFs,
    CASE WHEN COL_LENGTH('dbo.ShopInfo','vfmaxfc') IS NOT NULL THEN ISNULL(vfmaxfc,0) ELSE 0 END AS MaxFc
FROM dbo.ShopInfo
ORDER BY ShopID;", conn))
                {
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // The same per-column conversion guard as in GetLocalVfMaxNo applies here.
                        if (rd.Read())
                        {
                            try
                            {
                                vfmaxfs = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                            }
                            catch
                            {
                                vfmaxfs = 0;
                            }

                            try
                            {
                                vfmaxfc = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1));
                            }
                            catch
                            {
                                vfmaxfc = 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes both columns on the lowest-ShopID row; a null argument stores NULL. Does nothing
        /// when ShopInfo is empty.
        /// </summary>
        private static void SaveCloudVfMaxNo(string connStr, int? vfmaxfs, int? vfmaxfc)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // UpdateTime is refreshed as well, so this write shows up as a change to the row.
                using (SqlCommand cmd = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM dbo.ShopInfo)
BEGIN
    UPDATE dbo.ShopInfo
       SET vfmaxfs = CASE WHEN COL_LENGTH('dbo.ShopInfo','vfmaxfs') IS NOT NULL THEN @vfmaxfs ELSE vfmaxfs END,
           vfmaxfc = CASE WHEN COL_LENGTH('dbo.ShopInfo','vfmaxfc') IS NOT NULL THEN @vfmaxfc ELSE vfmaxfc END,
           UpdateTime = GETDATE()
     WHERE ShopID = (SELECT TOP 1 ShopID FROM dbo.ShopInfo ORDER BY ShopID);
END", conn))
                {
                    // The object cast is needed so both branches of the conditional share one type
                    // for AddWithValue.
                    cmd.Parameters.AddWithValue("@vfmaxfs", vfmaxfs.HasValue ? (object)vfmaxfs.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@vfmaxfc", vfmaxfc.HasValue ? (object)vfmaxfc.Value : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True only when the first row's FiscalExpirationDate is strictly before today by date; a
        /// null value, an unparseable text value or any database error yields false, so clearing
        /// never happens by accident.
        /// </summary>
        private static bool IsLocalFiscalExpired(string connStr)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    // Reads only the lowest-ShopID row, matching the row the save and clear
                    // methods update.
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 FiscalExpirationDate FROM ShopInfo ORDER BY ShopID;", conn))
                    {
                        object r = cmd.ExecuteScalar();
                        if (r == null || r == DBNull.Value)
                        {
                            return false;
                        }

                        // A native datetime is used directly; other types are converted to text
                        // and parsed with the current culture.
                        DateTime dt;
                        if (r is DateTime)
                        {
                            dt = (DateTime)r;
                        }
                        else
                        {
                            if (!DateTime.TryParse(Convert.ToString(r), out dt))
                            {
                                return false;
                            }
                        }

                        // Time parts are dropped, so an expiration equal to today still counts as
                        // valid.
                        return dt.Date < DateTime.Today;
                    }
                }
            }
            catch
            {
                // Treating errors as not expired keeps local fiscal data intact when the database
                // cannot be read.
                return false;
            }
        }

        /// <summary>
        /// Resets every fiscal, credential, certificate and counter column on the lowest-ShopID row
        /// to NULL or 0 while keeping the shop linked by UUID. Does nothing when ShopInfo is empty;
        /// errors propagate.
        /// </summary>
        private static void ClearFiscalInfoKeepUuid(string connStr, string shopUuid)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // Unlike SaveFiscalInfoToShopInfo this has no keep flags, so certificate data and
                // vfmaxfs/vfmaxfc are cleared in every case.
                using (SqlCommand cmd = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM ShopInfo)
BEGIN
    UPDATE ShopInfo SET
        ShopUUID = @ShopUUID,
        FiscalMode = 0,
        FiscalExpirationDate = NULL,
        FiscalOpenDate = NULL,
        FiscalAnnualFee = NULL,
        VerifactuEnabled = 0,
        VerifactuUser = NULL,
        VerifactuPassword = NULL,
        TicketBAIEnabled = 0,
        TicketBAIUser = NULL,
        TicketBAIPassword = NULL,
        FiscalInstallationID = NULL,
        FiscalSoftwareName = NULL,
        FiscalSoftwareVersion = NULL,
        FiscalProducerName = NULL,
        FiscalProducerTaxID = NULL,
        FiscalStoreNo = NULL,
        vfmaxfs = NULL,
        vfmaxfc = NULL,
        FiscalCertificateEnabled = 0,
        FiscalCertificateName = NULL,
        FiscalCertificateThumbprint = NULL,
        FiscalCertificateSerialNumber = NULL,
        FiscalCertificateIssuer = NULL,
        FiscalCertificateValidFrom = NULL,
        FiscalCertificateValidTo = NULL,
        FiscalCertificatePfx = NULL,
        FiscalCertificatePasswordEnc = NULL,
        FiscalCertificateUpdateTime = NULL,
        UpdateTime = GETDATE()
    WHERE ShopID = (SELECT TOP 1 ShopID FROM ShopInfo ORDER BY ShopID);
END", conn))
                {
                    AddNullableString(cmd, "@ShopUUID", (shopUuid ?? "").Trim());
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the trimmed UUID of the lowest-ShopID row, or "" when there is no row or the
        /// value is NULL; connection errors propagate.
        /// </summary>
        private static string GetShopUuid(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ShopUUID FROM ShopInfo ORDER BY ShopID;", conn))
                {
                    object r = cmd.ExecuteScalar();
                    // Convert.ToString also covers non-string column types before trimming.
                    return r == null || r == DBNull.Value ? "" : Convert.ToString(r).Trim();
                }
            }
        }

        /// <summary>
        /// Normalises text parameters: null, empty or whitespace becomes DBNull, anything else is
        /// stored trimmed, so " abc " is saved as "abc".
        /// </summary>
        private static void AddNullableString(SqlCommand cmd, string name, string value)
        {
            // Trimming happens before the emptiness test, so surrounding spaces are never stored.
            string v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v))
            {
                cmd.Parameters.AddWithValue(name, DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue(name, v);
            }
        }

        /// <summary>
        /// Finds the first "name": followed by true, false, 1 or 0, ignoring case; a missing key, a
        /// quoted value or any other token gives false.
        /// </summary>
        private static bool JsonGetBool(string json, string name)
        {
            try
            {
                // The name is escaped so characters such as dots in key names are matched
                // literally.
                Match m = Regex.Match(json, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*(true|false|1|0)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    return false;
                }

                // Example: "ok": 1 gives true, "ok": FALSE gives false.
                string v = (m.Groups[1].Value ?? "").Trim().ToLowerInvariant();
                return v == "true" || v == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the unescaped text of a quoted value, or "" for null, a missing key or a
        /// non-string value such as a number.
        /// </summary>
        private static string JsonGetString(string json, string name)
        {
            try
            {
                // The inner group accepts backslash pairs or any non-quote character, so an
                // escaped quote does not end the match; Singleline lets the value span lines.
                Match m = Regex.Match(
                    json,
                    "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*(null|\\\"((?:\\\\.|[^\\\"])*)\\\")",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (!m.Success)
                {
                    return "";
                }

                // Group 1 holds either null or the whole quoted value, which tells the two cases
                // apart.
                string raw = m.Groups[1].Value ?? "";
                if (raw.Trim().Equals("null", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                // Group 2 is the text between the quotes, with escape sequences still in place.
                return JsonUnescape(m.Groups[2].Value ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts an unquoted integer first; otherwise tries the value as a string, parsing it as
        /// int, then as a decimal in invariant and then current culture. Anything else, including a
        /// missing key or failed parse, gives 0.
        /// </summary>
        private static int JsonGetInt(string json, string name)
        {
            try
            {
                // An unquoted number too large for int fails TryParse here, and the string
                // fallback then finds no quoted value and returns 0.
                Match m = Regex.Match(json, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*(-?\\d+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    int v;
                    if (int.TryParse(m.Groups[1].Value, out v))
                    {
                        return v;
                    }
                }

                // Handles servers that send numbers as text, such as "numero_tienda": "7".
                string s = JsonGetString(json, name);
                if (string.IsNullOrWhiteSpace(s))
                {
                    return 0;
                }

                int iv;
                if (int.TryParse(s, out iv))
                {
                    return iv;
                }

                // Example: "12.6" fails int parsing, parses as decimal 12.6 and converts to 13;
                // Convert.ToInt32 rounds halves to even, so "12.5" becomes 12.
                decimal dv;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dv))
                {
                    return Convert.ToInt32(dv);
                }

                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out dv))
                {
                    return Convert.ToInt32(dv);
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Tries each non-blank name in order and returns the first value above zero, so zero and
        /// negative values fall through to the next alias. Example: maxfs 0 and vfmaxfs 57 give 57;
        /// no positive match gives 0.
        /// </summary>
        private static int JsonGetIntAny(string json, params string[] names)
        {
            if (names == null)
            {
                return 0;
            }

            for (int i = 0; i < names.Length; i++)
            {
                // Null or blank names in the list are skipped.
                string n = names[i] ?? "";
                if (string.IsNullOrWhiteSpace(n))
                {
                    continue;
                }

                int v = JsonGetInt(json, n);
                // A negative or zero value is never returned, even when it is the only one
                // present.
                if (v > 0)
                {
                    return v;
                }
            }

            return 0;
        }

        /// <summary>
        /// Like JsonGetInt but for decimals: an unquoted number with an optional fraction first,
        /// then a quoted value, with invariant culture tried before the current culture; failure
        /// yields 0.
        /// </summary>
        private static decimal JsonGetDecimal(string json, string name)
        {
            try
            {
                // Only digits with an optional dot and fraction are matched, so for a value such
                // as 1e3 only the leading 1 is captured.
                Match m = Regex.Match(json, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*(-?\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    decimal v;
                    if (decimal.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                    {
                        return v;
                    }

                    if (decimal.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out v))
                    {
                        return v;
                    }
                }

                // A quoted value such as "49,90" fails the invariant parse, where NumberStyles.Any
                // treats the comma as a thousands separator, only if it is rejected there; the
                // current culture is the fallback.
                string s = JsonGetString(json, name);
                if (string.IsNullOrWhiteSpace(s))
                {
                    return 0m;
                }

                decimal v2;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v2))
                {
                    return v2;
                }

                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v2))
                {
                    return v2;
                }

                return 0m;
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns null for a missing, null or unparseable value; the value must be a JSON string.
        /// </summary>
        private static DateTime? JsonGetDate(string json, string name)
        {
            string s = JsonGetString(json, name);
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            DateTime dt;
            // A date-only value in year-month-day form is parsed exactly, independent of the
            // machine's culture.
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }

            // Other forms, such as a date with a time part, fall back to parsing with the current
            // culture.
            if (DateTime.TryParse(s, out dt))
            {
                return dt;
            }

            return null;
        }

        private static string JsonUnescape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash as the last character has nothing to escape and is kept as is.
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }

                // The pre-increment consumes the escape letter so the loop continues after it.
                char e = s[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        else
                        {
                            sb.Append('\\').Append('u');
                        }
                        break;
                    // Covers \", \\ and \/, which decode to the quote, backslash and slash
                    // respectively.
                    default: sb.Append(e); break;
                }
            }

            return sb.ToString();
        }
    }
}
