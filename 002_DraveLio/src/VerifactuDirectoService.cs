/*
 * Sends one sale to the AEAT Verifactu SOAP service as an invoice registration (RegistroAlta).
 * SendInvoiceWithJson loads the shop, sale, client and per-rate tax totals from SQL Server, then
 * picks the invoice type and series and numbers the invoice per series and year. It links the
 * record to the previous record's hash, signs the XML with an XAdES signature from the shop's
 * stored certificate, and posts it to the first endpoint that answers. The outcome always goes
 * back to SalesHeader; a newly numbered invoice is also inserted into FiscalInvoiceRecord, after
 * which any pending number override is cleared and the new maximum is posted to a remote endpoint
 * on a pool thread. A sale that already holds a number in the same series keeps that number, its
 * QR text and, if one was stored, its earlier signed envelope.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace DraveLio
{
    /// <summary>
    /// Static class with no fields of its own. State passes between calls through arguments, the
    /// database and the process-wide ServicePointManager.SecurityProtocol, which is set before each
    /// HTTP request.
    /// </summary>
    public static class VerifactuDirectoService
    {
        /// <summary>
        /// Both SOAP endpoints are expression-bodied, so each read calls LocalSettings.Get again
        /// with the Fiscal section key and a built-in default. PostSoap tries them in this order.
        /// </summary>
        private static string EndpointProd1 => LocalSettings.Get("Fiscal", "AeatSoapUrl1", "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP");
        private static string EndpointProd2 => LocalSettings.Get("Fiscal", "AeatSoapUrl2", "https://www1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP");
        /// <summary>
        /// Base of the QR validation link built in BuildQrContent; the query string is appended
        /// there.
        /// </summary>
        private const string QrBaseUrl = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
        /// <summary>
        /// Target of the background form POST that reports the highest FS or FC number used.
        /// </summary>
        private static string MaxNoApiUrl => LocalSettings.Get("Fiscal", "VfMaxNoSaveUrl", "https://maxno.example/vfmaxno_save.php");

        /// <summary>
        /// Namespace URIs that must match the prefixes written by hand in BuildSoapEnvelopeXml and
        /// BuildRegistroAltaXml.
        /// </summary>
        private const string SoapEnvNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SumNs = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
        private const string Sum1Ns = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
        /// <summary>
        /// Namespace of the xades elements inside the signature's QualifyingProperties.
        /// </summary>
        private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";

        // AEAT oficial:
        // - EstadoRegistro: Correcto | AceptadoConErrores | Incorrecto
        // - EstadoEnvio: Correcto | ParcialmenteCorrecto | Incorrecto
        // Som interna: OK / ERROR
        private static bool IsOkEstadoRegistro(string estadoRegistro)
        {
            // "OK" is accepted as well because ParseSoapResponse rewrites the state to OK or
            // ERROR, and the rewritten value is checked again through NormalizeOverallEstado. Null
            // or empty gives false.
            return string.Equals(estadoRegistro, "Correcto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoRegistro, "AceptadoConErrores", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoRegistro, "OK", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOkEstadoEnvio(string estadoEnvio)
        {
            // Same rule as IsOkEstadoRegistro, for the batch-level state; null or empty gives
            // false.
            return string.Equals(estadoEnvio, "Correcto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoEnvio, "ParcialmenteCorrecto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoEnvio, "OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collapses the two states into the internal OK/ERROR used in SalesHeader,
        /// FiscalInvoiceRecord and the returned result.
        /// </summary>
        private static string NormalizeOverallEstado(string estadoRegistro, string estadoEnvio)
        {
            bool regOk = IsOkEstadoRegistro(estadoRegistro);
            bool envOk = IsOkEstadoEnvio(estadoEnvio);
            // Both must pass. For example, "Correcto" with "ParcialmenteCorrecto" gives OK, while
            // "" with "Correcto" gives ERROR.
            return (regOk && envOk) ? "OK" : "ERROR";
        }

        /// <summary>
        /// Returns a result with Estado set on every path: ARG_ERR, CONFIG_ERR, SKIP, CERT_ERR,
        /// NO_SALES and NO_ITEMS stop early, without network access or writes. OK or ERROR come
        /// from the AEAT reply. Exceptions inside the try become ERROR and are recorded on the
        /// sales header through SaveError.
        /// </summary>
        public static VerifactuFullResult SendInvoiceWithJson(string connStr, string salesNo)
        {
            var result = new VerifactuFullResult();
            result.VerifactuResult = new VerifactuResult();
            result.VerifactuResult.Success = false;
            // INIT is overwritten on every return path below; it only marks a result that has not
            // reached a decision.
            result.VerifactuResult.Estado = "INIT";

            // The argument checks sit outside the try, so they return before any database call and
            // do not call SaveError.
            if (string.IsNullOrWhiteSpace(connStr))
            {
                result.VerifactuResult.Estado = "ARG_ERR";
                result.VerifactuResult.ErrorMessage = "connStr 不能为空";
                return result;
            }

            if (string.IsNullOrWhiteSpace(salesNo))
            {
                result.VerifactuResult.Estado = "ARG_ERR";
                result.VerifactuResult.ErrorMessage = "salesNo 不能为空";
                return result;
            }

            try
            {
                // Only the first ShopInfo row (lowest ShopID) is used; see LoadShopInfo.
                ShopFiscalInfo shop = LoadShopInfo(connStr);
                if (shop == null)
                {
                    result.VerifactuResult.Estado = "CONFIG_ERR";
                    result.VerifactuResult.ErrorMessage = "未读取到 ShopInfo";
                    return result;
                }

                // Any FiscalMode other than 4 returns SKIP without touching the sale.
                if (shop.FiscalMode != 4)
                {
                    result.VerifactuResult.Estado = "SKIP";
                    result.VerifactuResult.ErrorMessage = "当前不是 VerifactuDirecto 模式";
                    return result;
                }

                // These four values feed the XML headers and SistemaInformatico.
                // FiscalSoftwareVersion is not required, because the version written comes from
                // GetAppVersion.
                if (string.IsNullOrWhiteSpace(shop.FiscalProducerTaxID)
                    || string.IsNullOrWhiteSpace(shop.FiscalProducerName)
                    || string.IsNullOrWhiteSpace(shop.FiscalInstallationID)
                    || string.IsNullOrWhiteSpace(shop.FiscalSoftwareName))
                {
                    result.VerifactuResult.Estado = "CONFIG_ERR";
                    result.VerifactuResult.ErrorMessage = "VerifactuDirecto 配置不完整";
                    return result;
                }

                // Checked here so a missing certificate reports CERT_ERR; LoadCertificate throws
                // for the same case, which would otherwise end as ERROR.
                if (!shop.FiscalCertificateEnabled || shop.FiscalCertificatePfx == null || shop.FiscalCertificatePfx.Length == 0)
                {
                    result.VerifactuResult.Estado = "CERT_ERR";
                    result.VerifactuResult.ErrorMessage = "未找到已导入证书";
                    return result;
                }

                // Returns null when no SalesHeader row has exactly this SalesNo.
                SalesHeaderInfo hdr = LoadSalesHeader(connStr, salesNo);
                if (hdr == null)
                {
                    result.VerifactuResult.Estado = "NO_SALES";
                    result.VerifactuResult.ErrorMessage = "未找到该订单：" + salesNo;
                    return result;
                }

                // A ClientID of 0 or below means no client, which forces the F2/FS path below.
                ClientInfo client = (hdr.ClientID > 0) ? LoadClient(connStr, hdr.ClientID) : null;

                // Reglas oficiales:
                // 1) Cliente con NIF/NIE/CIF verificado en AEAT => F1
                // 2) Todo lo demás simplificado => F2
                bool cVerified =
                    client != null
                    && !string.IsNullOrWhiteSpace(client.CIF)
                    && client.Verifactuverificado;

                // Type and internal series are chosen together: F1 always pairs with FC and F2
                // with FS. The internal series is what GetNextNumero and FiscalInvoiceRecord count
                // by.
                string tipo = cVerified ? "F1" : "F2";
                string serieInternal = cVerified ? "FC" : "FS";

                // Prefijo de serie:
                // si prefijo existe => P1-FC- / P6-FS- ...
                // si no existe     => FC- / FS-
                string fiscalStoreNo = NullToEmpty(shop.FiscalStoreNo).Trim().ToUpperInvariant();
                // Example: store number "p1" becomes "P1", so an FC invoice gets "P1-FC-". With no
                // store number the prefix is just "FC-". This prefix is what SalesHeader stores
                // and what the reuse check below compares.
                string seriePrefix = BuildSeriePrefix(fiscalStoreNo, serieInternal);

                // Reutilización controlada del mismo ticket
                bool reusedExisting =
                    hdr.VerifactuNumero > 0
                    && string.Equals((hdr.VerifactuSerie ?? "").Trim(), seriePrefix, StringComparison.OrdinalIgnoreCase);

                // A number is reused only when the header already has one and its stored series
                // equals today's prefix. If the client's verification changed so the series moved
                // from FS to FC, a fresh FC number is drawn and the old FS number is left behind.
                int numero = reusedExisting ? hdr.VerifactuNumero : GetNextNumero(connStr, shop.ShopID, hdr.SalesDateTime, serieInternal);
                // Example: store "P1", series "FC" and number N give "P1-FC-N". This string is the
                // invoice number in the XML, the hash and the QR link.
                string facturaNo = BuildFacturaNo(fiscalStoreNo, serieInternal, numero);
                // The invoice date comes from the sale time, while the generation timestamp below
                // uses the current clock.
                string issueDate = FormatDate(hdr.SalesDateTime);
                // This single instant feeds both FechaHoraHusoGenRegistro and the XAdES
                // SigningTime, so the two always agree.
                DateTime issueLocal = DateTime.Now;
                string genTimestamp = FormatOffsetDateTime(issueLocal);

                // includeReq: false zeroes the surcharge in each group, so the breakdown holds
                // only base and VAT.
                List<TaxGroup> taxGroups = LoadTaxGroupsFromDb(connStr, hdr.SalesID, includeReq: false);
                // No detail rows means no breakdown. This stops before the certificate is loaded
                // or anything is sent.
                if (taxGroups.Count == 0)
                {
                    result.VerifactuResult.Estado = "NO_ITEMS";
                    result.VerifactuResult.ErrorMessage = "订单明细为空或无法统计税额";
                    return result;
                }

                // Throws if the PFX or its password cannot be used; the catch below turns that
                // into ERROR.
                X509Certificate2 cert = LoadCertificate(shop);
                // A QR link already stored on the header is reused as it is when the number is
                // reused, so a resend keeps the link from the first attempt.
                string qr = reusedExisting && !string.IsNullOrWhiteSpace(hdr.VerifactuQR)
                    ? hdr.VerifactuQR
                    : BuildQrContent(shop.FiscalProducerTaxID, facturaNo, issueDate, hdr.GrandTotal);

                // On the resend path these stay empty, because no new record is built or signed.
                string signedRegistroXml = "";
                string signatureValue = "";
                string soapEnvelopeSigned = "";
                string sentXml = "";
                string prevHash = "";
                string recordHash = "";
                PrevRecordInfo prev = null;

                // The stored envelope is posted again byte for byte: no new chain link, hash,
                // timestamp or signature. When the number is reused but no envelope was stored,
                // the else branch builds and signs a new one, yet the insert step below is still
                // skipped because it runs only for new numbers.
                if (reusedExisting && !string.IsNullOrWhiteSpace(hdr.VerifactuSentJson))
                {
                    soapEnvelopeSigned = hdr.VerifactuSentJson;
                    sentXml = soapEnvelopeSigned;
                }
                else
                {
                    // The newest FiscalMode 4 record supplies the hash this record chains to. No
                    // record means this is the first in the chain.
                    prev = LoadPrevRecord(connStr);
                    // Trimmed and upper-cased so the value hashed here matches what
                    // ComputeSha256Upper produced for that earlier record.
                    prevHash = prev == null ? "" : (prev.RecordHash ?? "").Trim().ToUpperInvariant();

                    // Every input here must equal the value written into the XML (invoice number,
                    // date, type, totals, previous hash, timestamp). If one changes without the
                    // other, the Huella sent will not match the record.
                    recordHash = ComputeAltaHash(
                        issuerTaxId: shop.FiscalProducerTaxID,
                        facturaNo: facturaNo,
                        issueDate: issueDate,
                        tipoFactura: tipo,
                        cuotaTotal: hdr.TaxTotal,
                        importeTotal: hdr.GrandTotal,
                        prevHash: prevHash,
                        fechaHoraGen: genTimestamp
                    );

                    // The XML is built only after the hash, because the hash is embedded in it as
                    // Huella.
                    string unsignedRegistroXml = BuildRegistroAltaXml(
                        shop: shop,
                        hdr: hdr,
                        client: client,
                        taxGroups: taxGroups,
                        tipo: tipo,
                        facturaNo: facturaNo,
                        issueDate: issueDate,
                        genTimestamp: genTimestamp,
                        prev: prev,
                        recordHash: recordHash
                    );

                    // Signs the standalone RegistroAlta document. The signed text and the base64
                    // signature value come back through out parameters for storage.
                    SignXmlWithCertificate(unsignedRegistroXml, cert, issueLocal, out signedRegistroXml, out signatureValue);

                    // The signed RegistroAlta is embedded as text in the SOAP body, so what is
                    // posted and stored is exactly what was signed.
                    soapEnvelopeSigned = BuildSoapEnvelopeXml(shop, signedRegistroXml);
                    sentXml = soapEnvelopeSigned;
                }

                // PostSoap returns a result object on each of its paths; when every endpoint
                // fails, that result carries the last exception.
                SoapPostResult post = PostSoap(cert, soapEnvelopeSigned);
                string rawResponse = post == null ? "" : (post.RawResponse ?? "");

                // The record is inserted whatever AEAT answered, so a rejected send still uses up
                // its number and the next call gets number + 1. Resends skip this, so one number
                // never gets two records from this path.
                if (!reusedExisting)
                {
                    SaveFiscalRecord(
                        connStr: connStr,
                        shop: shop,
                        hdr: hdr,
                        client: client,
                        taxGroups: taxGroups,
                        serie: serieInternal,
                        numero: numero,
                        facturaNo: facturaNo,
                        tipo: tipo,
                        prevRecordId: (prev == null ? 0 : prev.RecordID),
                        prevHash: prevHash,
                        recordHash: recordHash,
                        signatureValue: signatureValue,
                        signedRegistroXml: signedRegistroXml,
                        qr: qr,
                        sentXml: sentXml,
                        postResult: post,
                        cert: cert
                    );
                    // Runs after the insert, so the next GetNextNumero falls back to the highest
                    // stored number, which now includes this one.
                    ClearPendingOverrideMaxNo(connStr, serieInternal);
                    // Fire-and-forget; it returns at once and its outcome never affects the
                    // result.
                    QueueSyncMaxNumeroToCloud(shop, serieInternal, numero);
                }

                // SentJson and RawResponse carry the SOAP XML and the reply text despite the
                // property names.
                result.SentJson = sentXml;
                result.RawResponse = rawResponse;
                result.VerifactuResult.Tipo = tipo;
                // The caller sees the prefixed series such as "P1-FC-", not the internal FS/FC.
                result.VerifactuResult.Serie = seriePrefix;
                result.VerifactuResult.Numero = numero;
                result.VerifactuResult.QR = qr;
                result.VerifactuResult.RawResponse = rawResponse;
                // Non-empty only when parsing or transport reported a problem.
                result.VerifactuResult.ErrorMessage = (post == null) ? "" : post.ErrorMessage;

                // ParseSoapResponse has already mapped both states to OK/ERROR, so this just
                // requires both to be OK. An empty state from a failed post gives ERROR.
                string finalEstado = NormalizeOverallEstado(
                    post == null ? "" : post.EstadoRegistro,
                    post == null ? "" : post.EstadoEnvio
                );

                result.VerifactuResult.Estado = finalEstado;
                result.VerifactuResult.Success = string.Equals(finalEstado, "OK", StringComparison.OrdinalIgnoreCase);

                // Stores the prefix, number, QR and envelope that the next call reads to decide on
                // reuse and to resend. This runs for OK and ERROR alike.
                UpdateSalesHeaderFiscalResult(
                    connStr: connStr,
                    salesNo: salesNo,
                    serie: seriePrefix,
                    numero: numero,
                    qr: qr,
                    sentJson: sentXml,
                    respJson: rawResponse,
                    estado: finalEstado
                );

                return result;
            }
            catch (Exception ex)
            {
                // Any exception after the argument checks lands here: database errors, certificate
                // loading, signing, or the insert into FiscalInvoiceRecord.
                result.VerifactuResult.Success = false;
                result.VerifactuResult.Estado = "ERROR";
                result.VerifactuResult.ErrorMessage = ex.Message;
                result.VerifactuResult.RawResponse = ex.ToString();
                result.RawResponse = ex.ToString();

                // salesId 0 makes SaveError match the header by SalesNo.
                SaveError(connStr, 0, salesNo, ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Pushes the new maximum number to the remote service without blocking the caller. It
        /// returns at once when there is no shop, no UUID, or a number of 0 or less.
        /// </summary>
        private static void QueueSyncMaxNumeroToCloud(ShopFiscalInfo shop, string serie, int numero)
        {
            if (shop == null) return;
            if (numero <= 0) return;
            if (string.IsNullOrWhiteSpace(shop.ShopUUID)) return;

            // Values are copied into locals before queuing so the pool thread does not read the
            // shop object later.
            string shopUuid = shop.ShopUUID.Trim();
            string serieCopy = (serie ?? "").Trim().ToUpperInvariant();
            int numeroCopy = numero;

            // Any exception on the pool thread is swallowed so it cannot end the process.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    TrySyncMaxNumeroToCloud(shopUuid, serieCopy, numeroCopy);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Sends one form POST with both counters. Only the series being reported is non-zero; for
        /// example, FS number N sends maxfs=N&amp;maxfc=0. Any series other than FS or FC sends
        /// nothing.
        /// </summary>
        private static void TrySyncMaxNumeroToCloud(string shopUuid, string serie, int numero)
        {
            if (numero <= 0) return;
            if (string.IsNullOrWhiteSpace(shopUuid)) return;

            string serieNormalized = (serie ?? "").Trim().ToUpperInvariant();
            int vfmaxfs = 0;
            int vfmaxfc = 0;
            if (string.Equals(serieNormalized, "FS", StringComparison.OrdinalIgnoreCase))
                vfmaxfs = numero;
            else if (string.Equals(serieNormalized, "FC", StringComparison.OrdinalIgnoreCase))
                vfmaxfc = numero;
            else
                return;

            try
            {
                // Sets the protocol for the whole process before the request, not just for this
                // call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Each value is URL-escaped, so a UUID with reserved characters still forms a
                // valid body.
                string form = "shop_uuid=" + Uri.EscapeDataString(shopUuid)
                           + "&maxfs=" + Uri.EscapeDataString(vfmaxfs.ToString(CultureInfo.InvariantCulture))
                           + "&maxfc=" + Uri.EscapeDataString(vfmaxfc.ToString(CultureInfo.InvariantCulture));
                byte[] data = Encoding.UTF8.GetBytes(form);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(MaxNoApiUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                req.Accept = "application/json";
                // A 2-second limit on connect and on read/write keeps the pool thread from waiting
                // long; a timeout lands in the empty catch.
                req.Timeout = 2000;
                req.ReadWriteTimeout = 2000;
                req.KeepAlive = false;
                req.ContentLength = data.Length;

                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // The reply body is read and discarded; the send has no visible effect on
                    // success or failure.
                    sr.ReadToEnd();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the outcome fields onto the matching SalesHeader row. Any database exception is
        /// swallowed, so a failed update leaves the row as it was and the caller is not told.
        /// </summary>
        private static void UpdateSalesHeaderFiscalResult(
            string connStr,
            string salesNo,
            string serie,
            int numero,
            string qr,
            string sentJson,
            string respJson,
            string estado)
        {
            if (string.IsNullOrWhiteSpace(connStr) || string.IsNullOrWhiteSpace(salesNo))
                return;

            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    conn.Open();

                    cmd.CommandText = @"UPDATE dbo.SalesHeader
SET VerifactuSerie=@Serie,
    VerifactuNumero=@Numero,
    VerifactuQR=@QR,
    VerifactuSentJson=@SentJson,
    VerifactuRespJson=@RespJson,
    VerifactuEstado=@Estado,
    UpdateTime=GETDATE()
WHERE SalesNo=@SalesNo";

                    cmd.Parameters.AddWithValue("@Serie", serie ?? "");
                    // Number 0 or below is stored as NULL rather than 0.
                    cmd.Parameters.AddWithValue("@Numero", numero > 0 ? (object)numero : DBNull.Value);
                    cmd.Parameters.AddWithValue("@QR", qr ?? "");
                    cmd.Parameters.AddWithValue("@SentJson", sentJson ?? "");
                    cmd.Parameters.AddWithValue("@RespJson", respJson ?? "");
                    // A null state is stored as ERROR so the column never receives NULL from here.
                    cmd.Parameters.AddWithValue("@Estado", estado ?? "ERROR");
                    // Trimmed here, while LoadSalesHeader looks the row up with salesNo untrimmed.
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo.Trim());

                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks a sale's Verifactu state as ERROR and stores the error text in VerifactuRespJson.
        /// All exceptions are swallowed, so it can be called from a catch block without throwing
        /// again.
        /// </summary>
        public static void SaveError(string connStr, int salesId, string salesNo, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(connStr))
                return;

            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    conn.Open();

                    // A positive SalesID picks the row by ID; otherwise SalesNo is used, and if
                    // that is blank too nothing is written.
                    if (salesId > 0)
                    {
                        cmd.CommandText = @"UPDATE dbo.SalesHeader
SET VerifactuEstado=@Estado,
    VerifactuRespJson=@Resp,
    UpdateTime=GETDATE()
WHERE SalesID=@SalesID";
                        cmd.Parameters.AddWithValue("@SalesID", salesId);
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(salesNo))
                            return;

                        cmd.CommandText = @"UPDATE dbo.SalesHeader
SET VerifactuEstado=@Estado,
    VerifactuRespJson=@Resp,
    UpdateTime=GETDATE()
WHERE SalesNo=@SalesNo";
                        cmd.Parameters.AddWithValue("@SalesNo", salesNo.Trim());
                    }

                    // State is always the fixed word ERROR; a null message is stored as an empty
                    // string.
                    cmd.Parameters.AddWithValue("@Estado", "ERROR");
                    cmd.Parameters.AddWithValue("@Resp", errorMessage ?? "");

                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the first ShopInfo row by ShopID into ShopFiscalInfo. ISNULL fills blanks, so
        /// string fields come back empty rather than null, FiscalMode defaults to 0 and TaxName to
        /// IVA. Returns null only when the table is empty.
        /// </summary>
        private static ShopFiscalInfo LoadShopInfo(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                conn.Open();

                cmd.CommandText = @"SELECT TOP 1
ISNULL(ShopID,1) AS ShopID,
ISNULL(FiscalMode,0) AS FiscalMode,
ISNULL(StoreName,'') AS StoreName,
ISNULL(StoreName2,'') AS StoreName2,
ISNULL(CIF,'') AS CIF,
ISNULL(ShopUUID,'') AS ShopUUID,
ISNULL(FiscalProducerName,'') AS FiscalProducerName,
ISNULL(FiscalProducerTaxID,'') AS FiscalProducerTaxID,
ISNULL(FiscalSoftwareName,'') AS FiscalSoftwareName,
ISNULL(FiscalSoftwareVersion,'') AS FiscalSoftwareVersion,
ISNULL(FiscalInstallationID,'') AS FiscalInstallationID,
ISNULL(FiscalStoreNo,'') AS FiscalStoreNo,
ISNULL(FiscalCertificateEnabled,0) AS FiscalCertificateEnabled,
ISNULL(FiscalCertificateName,'') AS FiscalCertificateName,
ISNULL(FiscalCertificateThumbprint,'') AS FiscalCertificateThumbprint,
FiscalCertificatePfx,
ISNULL(FiscalCertificatePasswordEnc,'') AS FiscalCertificatePasswordEnc,
ISNULL(TaxName,'IVA') AS TaxName
FROM dbo.ShopInfo ORDER BY ShopID";

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // An empty table gives null, which SendInvoiceWithJson reports as CONFIG_ERR.
                    if (!dr.Read())
                        return null;

                    // The PFX column has no ISNULL, so it is the one field that can come back
                    // null; SendInvoiceWithJson treats null or empty as no certificate.
                    return new ShopFiscalInfo
                    {
                        ShopID = ToInt(dr["ShopID"]),
                        FiscalMode = ToInt(dr["FiscalMode"]),
                        StoreName = ToStr(dr["StoreName"]),
                        StoreName2 = ToStr(dr["StoreName2"]),
                        CIF = ToStr(dr["CIF"]),
                        ShopUUID = ToStr(dr["ShopUUID"]),
                        FiscalProducerName = ToStr(dr["FiscalProducerName"]),
                        FiscalProducerTaxID = ToStr(dr["FiscalProducerTaxID"]),
                        FiscalSoftwareName = ToStr(dr["FiscalSoftwareName"]),
                        FiscalSoftwareVersion = ToStr(dr["FiscalSoftwareVersion"]),
                        FiscalInstallationID = ToStr(dr["FiscalInstallationID"]),
                        FiscalStoreNo = ToStr(dr["FiscalStoreNo"]),
                        FiscalCertificateEnabled = ToBool(dr["FiscalCertificateEnabled"]),
                        FiscalCertificateName = ToStr(dr["FiscalCertificateName"]),
                        FiscalCertificateThumbprint = ToStr(dr["FiscalCertificateThumbprint"]),
                        FiscalCertificatePfx = (dr["FiscalCertificatePfx"] == DBNull.Value ? null : (byte[])dr["FiscalCertificatePfx"]),
                        FiscalCertificatePasswordEnc = ToStr(dr["FiscalCertificatePasswordEnc"]),
                        TaxName = ToStr(dr["TaxName"])
                    };
                }
            }
        }

        /// <summary>
        /// Loads one sale header by exact SalesNo. Numeric fields default to 0 and Verifactu fields
        /// to empty or 0, which is how "not yet numbered" reads in SendInvoiceWithJson.
        /// </summary>
        private static SalesHeaderInfo LoadSalesHeader(string connStr, string salesNo)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                conn.Open();

                cmd.CommandText = @"SELECT TOP 1
SalesID, SalesNo, SalesDateTime,
ISNULL(Subtotal,0) AS Subtotal,
ISNULL(DiscountAmount,0) AS DiscountAmount,
ISNULL(TaxTotal,0) AS TaxTotal,
ISNULL(REQtotal,0) AS REQtotal,
ISNULL(GrandTotal,0) AS GrandTotal,
ISNULL(ClientID,0) AS ClientID,
ISNULL(TipoFactura,'') AS TipoFactura,
ISNULL(VerifactuSerie,'') AS VerifactuSerie,
ISNULL(VerifactuNumero,0) AS VerifactuNumero,
ISNULL(VerifactuQR,'') AS VerifactuQR,
ISNULL(VerifactuSentJson,'') AS VerifactuSentJson
FROM dbo.SalesHeader
WHERE SalesNo=@SalesNo";

                cmd.Parameters.AddWithValue("@SalesNo", salesNo);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // No matching row gives null, reported by the caller as NO_SALES.
                    if (!dr.Read())
                        return null;

                    return new SalesHeaderInfo
                    {
                        SalesID = ToInt(dr["SalesID"]),
                        SalesNo = ToStr(dr["SalesNo"]),
                        SalesDateTime = ToDate(dr["SalesDateTime"]),
                        Subtotal = ToDecimal(dr["Subtotal"]),
                        DiscountAmount = ToDecimal(dr["DiscountAmount"]),
                        TaxTotal = ToDecimal(dr["TaxTotal"]),
                        ReqTotal = ToDecimal(dr["REQtotal"]),
                        GrandTotal = ToDecimal(dr["GrandTotal"]),
                        ClientID = ToInt(dr["ClientID"]),
                        TipoFactura = ToStr(dr["TipoFactura"]),
                        VerifactuSerie = ToStr(dr["VerifactuSerie"]),
                        VerifactuNumero = ToInt(dr["VerifactuNumero"]),
                        VerifactuQR = ToStr(dr["VerifactuQR"]),
                        VerifactuSentJson = ToStr(dr["VerifactuSentJson"])
                    };
                }
            }
        }

        /// <summary>
        /// Loads the client's name, tax ID, address and verification flag. The flag column name is
        /// looked up first on the same open connection.
        /// </summary>
        private static ClientInfo LoadClient(string connStr, int clientId)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // 兼容历史库/当前库字段命名差异
                string verifCol = GetClientVerifiedColumn(conn);

                // The flag column name can only be one of the three fixed names returned by
                // GetClientVerifiedColumn. When none exists, a constant 0 is selected, so every
                // client reads as unverified and gets F2.
                using (SqlCommand cmd = new SqlCommand(@"SELECT TOP 1
ISNULL(NombreES,'') AS NombreES,
ISNULL(CIF,'') AS CIF,
ISNULL(Domicilio,'') AS Domicilio,
ISNULL(CodigoPostal,'') AS CodigoPostal,
ISNULL(Poblacion,'') AS Poblacion,
ISNULL(Provincia,'') AS Provincia,
ISNULL(Pais,'') AS Pais,
" + (string.IsNullOrWhiteSpace(verifCol) ? "CAST(0 AS int) AS Verificado" : "[" + verifCol + "] AS Verificado") + @"
FROM dbo.Clients WHERE ClientID=@ClientID", conn))
                {
                    cmd.Parameters.AddWithValue("@ClientID", clientId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read())
                            return null;

                        // Verifactuverificado goes through ParseBoolish so a bit, int or text
                        // column all work.
                        return new ClientInfo
                        {
                            Name = ToStr(dr["NombreES"]),
                            CIF = ToStr(dr["CIF"]),
                            Address = ToStr(dr["Domicilio"]),
                            PostCode = ToStr(dr["CodigoPostal"]),
                            City = ToStr(dr["Poblacion"]),
                            Province = ToStr(dr["Provincia"]),
                            Country = ToStr(dr["Pais"]),
                            Verifactuverificado = ParseBoolish(dr["Verificado"])
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Example: ("p6", "fs") gives "P6-FS-"; ("", "FC") gives "FC-". The result must match what
        /// BuildFacturaNo puts before the number.
        /// </summary>
        private static string BuildSeriePrefix(string fiscalStoreNo, string serie)
        {
            string pfx = NullToEmpty(fiscalStoreNo).Trim().ToUpperInvariant();
            string ser = NullToEmpty(serie).Trim().ToUpperInvariant();

            if (pfx.Length > 0)
                return pfx + "-" + ser + "-";
            return ser + "-";
        }

        /// <summary>
        /// Returns whichever of three spellings of the client verification column exists, in a
        /// fixed order of preference, or null when none does or the lookup fails.
        /// </summary>
        private static string GetClientVerifiedColumn(SqlConnection conn)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME='Clients'
  AND COLUMN_NAME IN ('Verifatuverificado','Verifactuverificado','VerifactuVerificado')
ORDER BY CASE COLUMN_NAME
    WHEN 'Verifatuverificado' THEN 1
    WHEN 'Verifactuverificado' THEN 2
    WHEN 'VerifactuVerificado' THEN 3
    ELSE 99 END;", conn))
                {
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches, which becomes null here.
                    return (o == null || o == DBNull.Value) ? null : Convert.ToString(o);
                }
            }
            catch
            {
                // A failed schema query is treated like a missing column, so client loading
                // continues with an unverified flag.
                return null;
            }
        }
        /// <summary>
        /// Groups a sale's lines by tax rate and returns one TaxGroup per rate, in ascending rate
        /// order. An empty list means the sale has no detail rows.
        /// </summary>
        private static List<TaxGroup> LoadTaxGroupsFromDb(string connStr, int salesId, bool includeReq)
        {
            List<TaxGroup> list = new List<TaxGroup>();

            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                conn.Open();

                // Rates are cast to decimal(9,2) before grouping, so 21 and 21.00 land in the same
                // group. Each sum is rounded to 2 decimals in SQL.
                cmd.CommandText = @"SELECT
CAST(ISNULL(TaxRate,0) AS decimal(9,2)) AS Rate,
ROUND(SUM(ISNULL(LineSubtotal,0)), 2) AS BaseAmount,
ROUND(SUM(ISNULL(LineTax,0)), 2) AS IvaAmount,
ROUND(SUM(ISNULL(LineaReq,0)), 2) AS ReqAmount,
MAX(CAST(ISNULL(ReqRate,0) AS decimal(9,2))) AS ReqRate,
ROUND(SUM(ISNULL(LineSubtotal,0) + ISNULL(LineTax,0) + ISNULL(LineaReq,0)), 2) AS TotalAmount
FROM dbo.SalesDetail
WHERE SalesID=@SalesID
GROUP BY CAST(ISNULL(TaxRate,0) AS decimal(9,2))
ORDER BY CAST(ISNULL(TaxRate,0) AS decimal(9,2));";

                cmd.Parameters.AddWithValue("@SalesID", salesId);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        TaxGroup g = new TaxGroup();
                        g.Rate = ToDecimal(dr["Rate"]);
                        // Round2 repeats the SQL rounding, so the values stay at 2 decimals,
                        // rounding halves away from zero, whatever the column types.
                        g.Base = Round2(ToDecimal(dr["BaseAmount"]));
                        g.Iva = Round2(ToDecimal(dr["IvaAmount"]));
                        g.Req = Round2(ToDecimal(dr["ReqAmount"]));
                        g.ReqRate = Round2(ToDecimal(dr["ReqRate"]));
                        g.Total = Round2(ToDecimal(dr["TotalAmount"]));

                        // Without the surcharge, Total is rebuilt from base and VAT. For example,
                        // lines at 21% with subtotals 10.00 and 5.50 and taxes 2.10 and 1.16 give
                        // Base 15.50, Iva 3.26 and Total 18.76.
                        if (!includeReq)
                        {
                            g.Req = 0m;
                            g.ReqRate = 0m;
                            g.Total = Round2(g.Base + g.Iva);
                        }

                        list.Add(g);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the FiscalMode 4 record with the highest RecordID across all shops, or null when
        /// there is none. Its FacturaNo, date and hash become the chain link of the next record.
        /// </summary>
        private static PrevRecordInfo LoadPrevRecord(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                conn.Open();

                // Columns are read by position below, so their order here must stay the same.
                cmd.CommandText = @"SELECT TOP 1 RecordID, ISNULL(SalesNo,''), ISNULL(FacturaNo,''), IssueDateTime, ISNULL(RecordHash,'')
FROM dbo.FiscalInvoiceRecord WITH (UPDLOCK, HOLDLOCK)
WHERE FiscalMode=4
ORDER BY RecordID DESC";

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // No earlier record means the caller writes PrimerRegistro and hashes with an
                    // empty previous hash.
                    if (!dr.Read())
                        return null;

                    return new PrevRecordInfo
                    {
                        RecordID = ToInt(dr[0]),
                        SalesNo = ToStr(dr[1]),
                        FacturaNo = ToStr(dr[2]),
                        IssueDateTime = ToDate(dr[3]),
                        RecordHash = ToStr(dr[4])
                    };
                }
            }
        }

        /// <summary>
        /// Maps the shop's TaxName, trimmed and upper-cased, to the Impuesto code used in every
        /// breakdown line. Any name not listed, including IVA and empty, gets "01".
        /// </summary>
        private static string GetVerifactuImpuestoCode(ShopFiscalInfo shop)
        {
            string t = (shop == null) ? "" : (shop.TaxName ?? "").Trim().ToUpperInvariant();

            if (t == "IGIC") return "03";
            if (t == "IPSI") return "02";
            if (t == "OTROS" || t == "OTRO" || t == "OTHER") return "05";

            return "01";
        }

        /// <summary>
        /// Builds the unsigned RegistroAlta XML as a string, with every text value escaped through
        /// E. Element order follows the fixed sequence below, and the invoice ID, totals, previous
        /// hash, timestamp and Huella must match what ComputeAltaHash was given.
        /// </summary>
        private static string BuildRegistroAltaXml(
            ShopFiscalInfo shop,
            SalesHeaderInfo hdr,
            ClientInfo client,
            List<TaxGroup> taxGroups,
            string tipo,
            string facturaNo,
            string issueDate,
            string genTimestamp,
            PrevRecordInfo prev,
            string recordHash)
        {
            StringBuilder sb = new StringBuilder();

            // The sum1 namespace is declared on the root so this fragment parses and signs on its
            // own before it is placed in the envelope.
            sb.Append("<sum1:RegistroAlta xmlns:sum1=\"").Append(Sum1Ns).Append("\">");
            sb.Append("<sum1:IDVersion>1.0</sum1:IDVersion>");

            sb.Append("<sum1:IDFactura>");
            sb.Append("<sum1:IDEmisorFactura>").Append(E(NullToEmpty(shop.FiscalProducerTaxID))).Append("</sum1:IDEmisorFactura>");
            sb.Append("<sum1:NumSerieFactura>").Append(E(facturaNo)).Append("</sum1:NumSerieFactura>");
            sb.Append("<sum1:FechaExpedicionFactura>").Append(E(issueDate)).Append("</sum1:FechaExpedicionFactura>");
            sb.Append("</sum1:IDFactura>");

            sb.Append("<sum1:NombreRazonEmisor>").Append(E(GetIssuerLegalName(shop))).Append("</sum1:NombreRazonEmisor>");
            sb.Append("<sum1:TipoFactura>").Append(E(tipo)).Append("</sum1:TipoFactura>");
            // The description is always "Venta " followed by the internal sale number.
            sb.Append("<sum1:DescripcionOperacion>").Append(E("Venta " + hdr.SalesNo)).Append("</sum1:DescripcionOperacion>");

            // AEAT F1:
            // - Cliente con NIF/NIE/CIF verificado en AEAT => F1
            if (tipo == "F1")
            {
                // Only F1 carries a recipient block. F2 invoices are sent without one.
                sb.Append("<sum1:Destinatarios><sum1:IDDestinatario>");

                // A client with no name is written as "CLIENTE".
                sb.Append("<sum1:NombreRazon>")
                  .Append(E(FirstNotEmpty(client == null ? "" : client.Name, "CLIENTE")))
                  .Append("</sum1:NombreRazon>");

                // For F1 the CIF is always present, since the caller chose F1 only for a verified
                // client with a CIF; this check keeps the block valid if that rule changes.
                if (client != null && !string.IsNullOrWhiteSpace(client.CIF))
                {
                    sb.Append("<sum1:NIF>").Append(E(client.CIF)).Append("</sum1:NIF>");
                }

                sb.Append("</sum1:IDDestinatario></sum1:Destinatarios>");
            }

            sb.Append("<sum1:Desglose>");
            // One DetalleDesglose per tax rate, each with the same Impuesto code and fixed regime
            // and classification values.
            for (int i = 0; i < taxGroups.Count; i++)
            {
                TaxGroup g = taxGroups[i];

                sb.Append("<sum1:DetalleDesglose>");
                sb.Append("<sum1:Impuesto>").Append(E(GetVerifactuImpuestoCode(shop))).Append("</sum1:Impuesto>");
                sb.Append("<sum1:ClaveRegimen>01</sum1:ClaveRegimen>");
                sb.Append("<sum1:CalificacionOperacion>S1</sum1:CalificacionOperacion>");
                // FormatNumber trims trailing zeros, so a 21.00 rate is written as "21" and a base
                // of 10.50 as "10.5".
                sb.Append("<sum1:TipoImpositivo>").Append(FormatNumber(g.Rate)).Append("</sum1:TipoImpositivo>");
                sb.Append("<sum1:BaseImponibleOimporteNoSujeto>").Append(FormatNumber(g.Base)).Append("</sum1:BaseImponibleOimporteNoSujeto>");
                sb.Append("<sum1:CuotaRepercutida>").Append(FormatNumber(g.Iva)).Append("</sum1:CuotaRepercutida>");
                sb.Append("</sum1:DetalleDesglose>");
            }
            sb.Append("</sum1:Desglose>");

            // The totals come from the sale header, not from adding the groups, so they match what
            // ComputeAltaHash hashed.
            sb.Append("<sum1:CuotaTotal>").Append(FormatNumber(hdr.TaxTotal)).Append("</sum1:CuotaTotal>");
            sb.Append("<sum1:ImporteTotal>").Append(FormatNumber(hdr.GrandTotal)).Append("</sum1:ImporteTotal>");

            sb.Append("<sum1:Encadenamiento>");
            // An empty or missing previous hash starts a new chain with PrimerRegistro; otherwise
            // the previous invoice's ID and hash are repeated here.
            if (prev == null || string.IsNullOrWhiteSpace(prev.RecordHash))
            {
                sb.Append("<sum1:PrimerRegistro>S</sum1:PrimerRegistro>");
            }
            else
            {
                sb.Append("<sum1:RegistroAnterior>");
                sb.Append("<sum1:IDEmisorFactura>").Append(E(NullToEmpty(shop.FiscalProducerTaxID))).Append("</sum1:IDEmisorFactura>");
                // Older records without a FacturaNo fall back to their SalesNo.
                sb.Append("<sum1:NumSerieFactura>").Append(E(FirstNotEmpty(prev.FacturaNo, prev.SalesNo))).Append("</sum1:NumSerieFactura>");
                sb.Append("<sum1:FechaExpedicionFactura>").Append(E(FormatDate(prev.IssueDateTime))).Append("</sum1:FechaExpedicionFactura>");
                sb.Append("<sum1:Huella>").Append(E(prev.RecordHash)).Append("</sum1:Huella>");
                sb.Append("</sum1:RegistroAnterior>");
            }
            sb.Append("</sum1:Encadenamiento>");

            // The issuer's name and NIF also fill the software-provider fields.
            sb.Append("<sum1:SistemaInformatico>");
            sb.Append("<sum1:NombreRazon>").Append(E(GetIssuerLegalName(shop))).Append("</sum1:NombreRazon>");
            sb.Append("<sum1:NIF>").Append(E(NullToEmpty(shop.FiscalProducerTaxID))).Append("</sum1:NIF>");
            sb.Append("<sum1:NombreSistemaInformatico>").Append(E(shop.FiscalSoftwareName)).Append("</sum1:NombreSistemaInformatico>");
            // The system ID and the usage flags are fixed values.
            sb.Append("<sum1:IdSistemaInformatico>01</sum1:IdSistemaInformatico>");
            sb.Append("<sum1:Version>").Append(E(GetAppVersion())).Append("</sum1:Version>");
            sb.Append("<sum1:NumeroInstalacion>").Append(E(shop.FiscalInstallationID)).Append("</sum1:NumeroInstalacion>");
            sb.Append("<sum1:TipoUsoPosibleSoloVerifactu>S</sum1:TipoUsoPosibleSoloVerifactu>");
            sb.Append("<sum1:TipoUsoPosibleMultiOT>N</sum1:TipoUsoPosibleMultiOT>");
            sb.Append("<sum1:IndicadorMultiplesOT>N</sum1:IndicadorMultiplesOT>");
            sb.Append("</sum1:SistemaInformatico>");

            // The same timestamp string and hash passed to ComputeAltaHash must appear here
            // unchanged.
            sb.Append("<sum1:FechaHoraHusoGenRegistro>").Append(E(genTimestamp)).Append("</sum1:FechaHoraHusoGenRegistro>");
            sb.Append("<sum1:TipoHuella>01</sum1:TipoHuella>");
            sb.Append("<sum1:Huella>").Append(E(recordHash)).Append("</sum1:Huella>");

            sb.Append("</sum1:RegistroAlta>");

            return sb.ToString();
        }

        private static string GetAppVersion()
        {
            try
            {
                string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");
                if (!File.Exists(iniPath))
                    return "1.0.0.0";

                // The file is read with the system's default ANSI code page, not UTF-8.
                string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
                bool inApp = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line == null) continue;

                    line = line.Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith(";")) continue;

                    // Any section header resets the flag, so only keys between [APP] and the next
                    // header count; the name is matched case-insensitively.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inApp = string.Equals(line, "[APP]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    if (!inApp) continue;

                    // Lines with no '=' or with '=' first have no key and are skipped.
                    int idx = line.IndexOf('=');
                    if (idx <= 0) continue;

                    string key = line.Substring(0, idx).Trim();
                    string value = line.Substring(idx + 1).Trim();

                    if (string.Equals(key, "Version", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first Version key in the section wins, even if it appears again
                        // later.
                        return string.IsNullOrWhiteSpace(value) ? "1.0.0.0" : value;
                    }
                }
            }
            catch
            {
            }

            return "1.0.0.0";
        }

        /// <summary>
        /// Wraps the already signed RegistroAlta in the SOAP envelope: an XML declaration, an empty
        /// Header, and a Body whose Cabecera names the issuer. The signed fragment is appended as
        /// raw text, so it must not be escaped or reparsed here.
        /// </summary>
        private static string BuildSoapEnvelopeXml(ShopFiscalInfo shop, string registroAltaSignedXml)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"").Append(SoapEnvNs).Append("\" ");
            sb.Append("xmlns:sum=\"").Append(SumNs).Append("\" ");
            sb.Append("xmlns:sum1=\"").Append(Sum1Ns).Append("\">");

            sb.Append("<soapenv:Header/>");
            sb.Append("<soapenv:Body>");
            sb.Append("<sum:RegFactuSistemaFacturacion>");

            sb.Append("<sum:Cabecera>");
            sb.Append("<sum1:ObligadoEmision>");
            sb.Append("<sum1:NombreRazon>").Append(E(GetIssuerLegalName(shop))).Append("</sum1:NombreRazon>");
            sb.Append("<sum1:NIF>").Append(E(NullToEmpty(shop.FiscalProducerTaxID))).Append("</sum1:NIF>");
            sb.Append("</sum1:ObligadoEmision>");
            sb.Append("</sum:Cabecera>");

            sb.Append("<sum:RegistroFactura>");
            sb.Append(registroAltaSignedXml);
            sb.Append("</sum:RegistroFactura>");

            sb.Append("</sum:RegFactuSistemaFacturacion>");
            sb.Append("</soapenv:Body></soapenv:Envelope>");

            return sb.ToString();
        }

        /// <summary>
        /// Builds the Huella, the chain fingerprint, from key=value pairs joined by '&amp;' in this
        /// fixed order. The text is hashed with SHA-256 and returned as 64 upper-case hex
        /// characters; for example, the text starts
        /// "IDEmisorFactura=&lt;NIF&gt;&amp;NumSerieFactura=P1-FC-N&amp;FechaExpedicionFactura=dd-MM-yyyy&amp;...".
        /// </summary>
        private static string ComputeAltaHash(
            string issuerTaxId,
            string facturaNo,
            string issueDate,
            string tipoFactura,
            decimal cuotaTotal,
            decimal importeTotal,
            string prevHash,
            string fechaHoraGen)
        {
            // The amounts use FormatHashNumber and the strings are only trimmed, so "12.30" hashes
            // as "12.3" and a blank previous hash hashes as "Huella=" with nothing after it.
            return ComputeSha256Upper(
                "IDEmisorFactura=" + CleanHashValue(issuerTaxId) +
                "&NumSerieFactura=" + CleanHashValue(facturaNo) +
                "&FechaExpedicionFactura=" + CleanHashValue(issueDate) +
                "&TipoFactura=" + CleanHashValue(tipoFactura) +
                "&CuotaTotal=" + FormatHashNumber(cuotaTotal) +
                "&ImporteTotal=" + FormatHashNumber(importeTotal) +
                "&Huella=" + CleanHashValue(prevHash) +
                "&FechaHoraHusoGenRegistro=" + CleanHashValue(fechaHoraGen)
            );
        }

        /// <summary>
        /// Posts the envelope with the certificate as TLS client certificate. It returns the first
        /// endpoint's reply that parses, whether AEAT accepted or rejected it, and tries the next
        /// endpoint only after a transport failure or an unreadable error body. When all endpoints
        /// fail, it returns a failed result built from the last exception.
        /// </summary>
        private static SoapPostResult PostSoap(X509Certificate2 cert, string soapXml)
        {
            Exception lastEx = null;
            // The order matters: the second endpoint is tried only when the first throws.
            string[] endpoints = { EndpointProd1, EndpointProd2 };

            foreach (string endpoint in endpoints)
            {
                try
                {
                    // Set again before each attempt; it is process-wide and other code may change
                    // it.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
                    req.Method = "POST";
                    req.ContentType = "text/xml; charset=utf-8";
                    req.Accept = "text/xml";
                    // A 2-second connect and read limit; a slow reply throws WebException and
                    // moves on to the next endpoint.
                    req.Timeout = 2000;
                    req.ReadWriteTimeout = 2000;
                    req.KeepAlive = false;
                    req.PreAuthenticate = true;
                    // The certificate that signs the XML also authenticates the TLS connection.
                    req.ClientCertificates.Add(cert);

                    byte[] data = Encoding.UTF8.GetBytes(soapXml ?? "");
                    req.ContentLength = data.Length;

                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }

                    string responseText;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        responseText = sr.ReadToEnd();
                    }

                    // A reply that arrives always returns here, even when AEAT rejected the
                    // record, so the second endpoint is not asked for the same record.
                    SoapPostResult parsed = ParseSoapResponse(responseText);
                    parsed.Endpoint = endpoint;
                    parsed.RawResponse = responseText;

                    // Falls back through the error description and the states to a fixed text, so
                    // a failed result never has a blank message.
                    if (!parsed.Success && string.IsNullOrWhiteSpace(parsed.ErrorMessage))
                    {
                        parsed.ErrorMessage = FirstNotEmpty(
                            parsed.DescripcionErrorRegistro,
                            parsed.EstadoRegistro,
                            parsed.EstadoEnvio,
                            "AEAT 返回未通过"
                        );
                    }

                    return parsed;
                }
                catch (WebException wex)
                {
                    // HTTP error statuses throw WebException, but the body may still be a SOAP
                    // reply or fault worth parsing.
                    string body = "";
                    try
                    {
                        if (wex.Response != null)
                        {
                            using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                            {
                                body = sr.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        SoapPostResult parsedErr = ParseSoapResponse(body);
                        parsedErr.Endpoint = endpoint;
                        parsedErr.RawResponse = body;
                        if (string.IsNullOrWhiteSpace(parsedErr.ErrorMessage))
                            parsedErr.ErrorMessage = wex.Message;
                        // ParseSoapResponse sets both states to OK or ERROR whenever the body
                        // loads as XML, so any XML error body is returned here. A non-XML body
                        // leaves them empty and the loop moves on to the next endpoint.
                        if (!string.IsNullOrWhiteSpace(parsedErr.EstadoRegistro) || !string.IsNullOrWhiteSpace(parsedErr.EstadoEnvio))
                            return parsedErr;
                    }

                    lastEx = wex;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                }
            }

            // Reached only when every endpoint threw. Estado fields stay empty, which
            // NormalizeOverallEstado turns into ERROR.
            return new SoapPostResult
            {
                Success = false,
                ErrorMessage = lastEx == null ? "SOAP 上传失败" : lastEx.Message,
                RawResponse = lastEx == null ? "" : lastEx.ToString()
            };
        }

        /// <summary>
        /// Pulls the known fields from a reply by local name, then rewrites EstadoRegistro and
        /// EstadoEnvio to OK or ERROR and sets Success when both pass. It never throws: an empty
        /// reply or XML that fails to load gives a failed result with a message.
        /// </summary>
        private static SoapPostResult ParseSoapResponse(string xml)
        {
            SoapPostResult result = new SoapPostResult();
            result.RawResponse = xml;

            if (string.IsNullOrWhiteSpace(xml))
            {
                result.Success = false;
                result.ErrorMessage = "AEAT 响应为空";
                return result;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // Whitespace is kept so the stored text matches the reply as received.
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);

                // Each lookup takes the first element with that local name anywhere in the
                // document, so a reply with several records reports only the first.
                result.Csv = FindFirstLocalText(doc, "CSV");
                result.EstadoEnvio = FindFirstLocalText(doc, "EstadoEnvio");
                result.EstadoRegistro = FindFirstLocalText(doc, "EstadoRegistro");
                result.CodigoErrorRegistro = FindFirstLocalText(doc, "CodigoErrorRegistro");
                result.DescripcionErrorRegistro = FindFirstLocalText(doc, "DescripcionErrorRegistro");
                result.NifPresentador = FindFirstLocalText(doc, "NIFPresentador");
                result.TimestampPresentacion = FindFirstLocalText(doc, "TimestampPresentacion");

                // A SOAP fault fills DescripcionErrorRegistro only when the body has no AEAT error
                // description of its own.
                string faultString = FindFirstLocalText(doc, "faultstring");
                if (!string.IsNullOrWhiteSpace(faultString) && string.IsNullOrWhiteSpace(result.DescripcionErrorRegistro))
                    result.DescripcionErrorRegistro = faultString;

                bool regOk = IsOkEstadoRegistro(result.EstadoRegistro);
                bool envOk = IsOkEstadoEnvio(result.EstadoEnvio);

                // From here on the AEAT words are gone, and both fields hold only OK or ERROR.
                result.EstadoRegistro = regOk ? "OK" : "ERROR";
                result.EstadoEnvio = envOk ? "OK" : "ERROR";
                result.Success = regOk && envOk;
                // Because EstadoEnvio is already OK or ERROR at this point, a failure with no
                // description or fault text gets that word as its message.
                result.ErrorMessage = result.Success
                    ? ""
                    : FirstNotEmpty(
                        result.DescripcionErrorRegistro,
                        faultString,
                        result.EstadoEnvio,
                        "AEAT 响应未通过");

                return result;
            }
            catch (Exception ex)
            {
                // A load failure leaves both Estado fields empty, which callers treat as ERROR.
                result.Success = false;
                result.ErrorMessage = "解析 AEAT 响应失败: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Inserts one ALTA row into FiscalInvoiceRecord with the sale, buyer, totals, chain link,
        /// signature, QR and AEAT outcome, and returns the new RecordID. Exceptions are not caught,
        /// so a failed insert surfaces in the caller's catch as ERROR.
        /// </summary>
        private static int SaveFiscalRecord(
            string connStr,
            ShopFiscalInfo shop,
            SalesHeaderInfo hdr,
            ClientInfo client,
            List<TaxGroup> taxGroups,
            string serie,
            int numero,
            string facturaNo,
            string tipo,
            int prevRecordId,
            string prevHash,
            string recordHash,
            string signatureValue,
            string signedRegistroXml,
            string qr,
            string sentXml,
            SoapPostResult postResult,
            X509Certificate2 cert)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                // The single insert runs in its own transaction; the identity is read inside it
                // before Commit.
                using (var tran = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tran;
            // FiscalMode is written as 4 and RecordType as ALTA, which LoadPrevRecord and
            // GetNextNumero filter on. SCOPE_IDENTITY returns the ID of this insert alone.
            cmd.CommandText = @"INSERT INTO dbo.FiscalInvoiceRecord
(
    SalesID, SalesNo, FiscalMode, InstallationID, ShopID, ShopUUID,
    RecordType, InvoiceType, TipoFactura, Serie, Numero, FacturaNo,
    IssueDateTime, SellerName, SellerTaxID,
    ClientID, BuyerName, BuyerTaxID, BuyerAddress, BuyerPostCode, BuyerCity, BuyerProvince, BuyerCountry,
    Subtotal, DiscountAmount, TaxTotal, ReqTotal, GrandTotal,
    TaxDetailJson, SourceJson,
    PrevRecordID, PrevRecordHash, RecordHash,
    SignatureFormat, SignatureValue, SignatureXml, SignatureCertificateName, SignatureCertificateThumbprint, SignatureTime,
    QRContent, VerifyText,
    AEATSendStatus, AEATSendTime, AEATResponseCode, AEATResponseText,
    Status, CreateTime, UpdateTime
)
VALUES
(
    @SalesID, @SalesNo, 4, @InstallationID, @ShopID, @ShopUUID,
    N'ALTA', N'VERIFACTU_DIRECTO', @TipoFactura, @Serie, @Numero, @FacturaNo,
    @IssueDateTime, @SellerName, @SellerTaxID,
    @ClientID, @BuyerName, @BuyerTaxID, @BuyerAddress, @BuyerPostCode, @BuyerCity, @BuyerProvince, @BuyerCountry,
    @Subtotal, @DiscountAmount, @TaxTotal, @ReqTotal, @GrandTotal,
    @TaxDetailJson, @SourceJson,
    @PrevRecordID, @PrevRecordHash, @RecordHash,
    @SignatureFormat, @SignatureValue, @SignatureXml, @SignatureCertificateName, @SignatureCertificateThumbprint, @SignatureTime,
    @QRContent, @VerifyText,
    @AEATSendStatus, @AEATSendTime, @AEATResponseCode, @AEATResponseText,
    @Status, GETDATE(), GETDATE()
);
SELECT CAST(SCOPE_IDENTITY() AS int);";

                cmd.Parameters.AddWithValue("@SalesID", hdr.SalesID);
                cmd.Parameters.AddWithValue("@SalesNo", hdr.SalesNo);
                cmd.Parameters.AddWithValue("@InstallationID", shop.FiscalInstallationID ?? "");
                cmd.Parameters.AddWithValue("@ShopID", shop.ShopID);
                cmd.Parameters.AddWithValue("@ShopUUID", shop.ShopUUID ?? "");
                cmd.Parameters.AddWithValue("@TipoFactura", tipo ?? "");
                // Serie stores the internal FS/FC, not the prefixed form, so GetNextNumero counts
                // one sequence per series across store prefixes.
                cmd.Parameters.AddWithValue("@Serie", serie ?? "");
                cmd.Parameters.AddWithValue("@Numero", numero > 0 ? (object)numero : DBNull.Value);
                cmd.Parameters.AddWithValue("@FacturaNo", facturaNo ?? "");
                // A sale with no readable date is stored with the current time.
                cmd.Parameters.AddWithValue("@IssueDateTime", (hdr.SalesDateTime == DateTime.MinValue ? DateTime.Now : hdr.SalesDateTime));
                cmd.Parameters.AddWithValue("@SellerName", GetIssuerLegalName(shop));
                cmd.Parameters.AddWithValue("@SellerTaxID", shop.FiscalProducerTaxID ?? "");

                cmd.Parameters.AddWithValue("@ClientID", hdr.ClientID > 0 ? (object)hdr.ClientID : DBNull.Value);
                // With no client every buyer field is an empty string; DBNull is used only when
                // the field itself is null.
                cmd.Parameters.AddWithValue("@BuyerName", (object)(client == null ? "" : client.Name) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerTaxID", (object)(client == null ? "" : client.CIF) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerAddress", (object)(client == null ? "" : client.Address) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerPostCode", (object)(client == null ? "" : client.PostCode) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerCity", (object)(client == null ? "" : client.City) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerProvince", (object)(client == null ? "" : client.Province) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@BuyerCountry", (object)(client == null ? "" : client.Country) ?? DBNull.Value);

                cmd.Parameters.AddWithValue("@Subtotal", hdr.Subtotal);
                cmd.Parameters.AddWithValue("@DiscountAmount", hdr.DiscountAmount);
                cmd.Parameters.AddWithValue("@TaxTotal", hdr.TaxTotal);
                cmd.Parameters.AddWithValue("@ReqTotal", hdr.ReqTotal);
                cmd.Parameters.AddWithValue("@GrandTotal", hdr.GrandTotal);
                // Per-rate base and VAT as JSON; see BuildTaxJson.
                cmd.Parameters.AddWithValue("@TaxDetailJson", BuildTaxJson(taxGroups));
                // SourceJson receives the SOAP envelope text that was posted.
                cmd.Parameters.AddWithValue("@SourceJson", sentXml ?? "");

                cmd.Parameters.AddWithValue("@PrevRecordID", prevRecordId > 0 ? (object)prevRecordId : DBNull.Value);
                cmd.Parameters.AddWithValue("@PrevRecordHash", prevHash ?? "");
                cmd.Parameters.AddWithValue("@RecordHash", recordHash ?? "");

                cmd.Parameters.AddWithValue("@SignatureFormat", "XAdES-BES-Enveloped-RSA-SHA256");
                cmd.Parameters.AddWithValue("@SignatureValue", signatureValue ?? "");
                cmd.Parameters.AddWithValue("@SignatureXml", signedRegistroXml ?? "");
                // The shop's stored certificate name and thumbprint win; the loaded certificate's
                // subject and thumbprint fill in when they are blank.
                cmd.Parameters.AddWithValue("@SignatureCertificateName", FirstNotEmpty(shop.FiscalCertificateName, (cert == null ? "" : cert.Subject)));
                cmd.Parameters.AddWithValue("@SignatureCertificateThumbprint", FirstNotEmpty(shop.FiscalCertificateThumbprint, (cert == null ? "" : cert.Thumbprint)));
                cmd.Parameters.AddWithValue("@SignatureTime", DateTime.Now);

                cmd.Parameters.AddWithValue("@QRContent", qr ?? "");
                cmd.Parameters.AddWithValue("@VerifyText", "Factura verificable en la sede electrónica de la AEAT");

                // AEATSendStatus and Status come from the same parsed reply, so they agree except
                // when there was no post result at all.
                cmd.Parameters.AddWithValue("@AEATSendStatus", (object)NormalizeOverallEstado(
                    (postResult == null ? "" : postResult.EstadoRegistro),
                    (postResult == null ? "" : postResult.EstadoEnvio)) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@AEATSendTime", DateTime.Now);
                cmd.Parameters.AddWithValue("@AEATResponseCode", (object)(postResult == null ? "" : postResult.CodigoErrorRegistro) ?? DBNull.Value);
                // The AEAT error description is preferred; otherwise the whole raw reply is
                // stored.
                cmd.Parameters.AddWithValue("@AEATResponseText", (object)FirstNotEmpty(postResult == null ? "" : postResult.DescripcionErrorRegistro, postResult == null ? "" : postResult.RawResponse) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Status", postResult != null && postResult.Success ? "OK" : "ERROR");

                // The SELECT after the INSERT makes ExecuteScalar return the new identity as an
                // int.
                object idObj = cmd.ExecuteScalar();
                int recordId = Convert.ToInt32(idObj);

                tran.Commit();
                return recordId;
                }
            }
        }

        /// <summary>
        /// Writes the tax groups as a JSON array by hand. For example, one group at 21% gives
        /// [{"rate":21,"base":15.50,"iva":3.26}]; an empty list gives [].
        /// </summary>
        private static string BuildTaxJson(List<TaxGroup> taxGroups)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < taxGroups.Count; i++)
            {
                if (i > 0) sb.Append(",");
                TaxGroup g = taxGroups[i];
                sb.Append("{");
                // Rate drops trailing zeros while base and VAT always keep 2 decimals, all with
                // invariant culture so the decimal mark is a dot.
                sb.Append("\"rate\":").Append(g.Rate.ToString("0.##", CultureInfo.InvariantCulture)).Append(",");
                sb.Append("\"base\":").Append(g.Base.ToString("0.00", CultureInfo.InvariantCulture)).Append(",");
                sb.Append("\"iva\":").Append(g.Iva.ToString("0.00", CultureInfo.InvariantCulture));
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Every query value is URL-escaped. The amount is written with 2 decimals and a dot, and
        /// the date uses the dd-MM-yyyy text from FormatDate.
        /// </summary>
        private static string BuildQrContent(string cif, string facturaNo, string issueDate, decimal grandTotal)
        {
            // 按官方连续编码模式布局: https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR?nif=NIFEmisor&numserie=NumSerie&fecha=FechaExp&importe=ImporteTotal
            return QrBaseUrl
                + "?nif=" + Uri.EscapeDataString((cif ?? "").Trim())
                + "&numserie=" + Uri.EscapeDataString((facturaNo ?? "").Trim())
                + "&fecha=" + Uri.EscapeDataString(issueDate)
                + "&importe=" + Uri.EscapeDataString(grandTotal.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns the stored certificate password back into plain text. Blank input gives an empty
        /// password.
        /// </summary>
        private static string DecryptCertPassword(string enc)
        {
            if (string.IsNullOrWhiteSpace(enc))
                return "";

            try
            {
                byte[] protectedBytes = Convert.FromBase64String(enc);
                // DPAPI with CurrentUser scope: only the Windows account that protected the value
                // can unprotect it. Any other account fails and falls into the catch.
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // 兼容旧数据：如果库里先存的是明文密码，就直接返回
                return enc;
            }
        }

        /// <summary>
        /// Opens the shop's PFX bytes as an X509Certificate2 with its private key, or throws when
        /// there are no bytes.
        /// </summary>
        private static X509Certificate2 LoadCertificate(ShopFiscalInfo shop)
        {
            if (shop == null || shop.FiscalCertificatePfx == null || shop.FiscalCertificatePfx.Length == 0)
                throw new Exception("VerifactuDirecto certificate not found.");

            string password = DecryptCertPassword(shop.FiscalCertificatePasswordEnc ?? "");

            try
            {
                // Marked Exportable first; if the key cannot be imported that way, the second
                // attempt uses default flags, and a wrong password still throws from there.
                return new X509Certificate2(
                    shop.FiscalCertificatePfx,
                    password,
                    X509KeyStorageFlags.Exportable
                );
            }
            catch
            {
                return new X509Certificate2(
                    shop.FiscalCertificatePfx,
                    password
                );
            }
        }

        /// <summary>
        /// Builds an enveloped XAdES-BES signature over the whole RegistroAlta and appends it as
        /// the last child of the root. It returns the signed XML and the base64 signature value;
        /// any missing certificate or private key throws.
        /// </summary>
        private static void SignXmlWithCertificate(
            string xmlContent,
            X509Certificate2 cert,
            DateTime signingTimeLocal,
            out string signedXml,
            out string signatureValue)
        {
            if (cert == null)
                throw new Exception("VerifactuDirecto certificate is null.");

            XmlDocument doc = new XmlDocument();
            // Whitespace is dropped at load, so the digest covers the document as reparsed here.
            doc.PreserveWhitespace = false;
            doc.LoadXml(xmlContent);

            // Only RSA keys are supported; a certificate with another key type returns null and
            // throws below.
            RSA rsa = cert.GetRSAPrivateKey();
            if (rsa == null)
                throw new Exception("VerifactuDirecto certificate private key is not available.");

            // 必须有 Id，后面 XAdES 引用需要它
            string signatureId = "Signature-" + Guid.NewGuid().ToString("N");
            // Both IDs are fresh per call, so two signatures never share a reference target.
            string signedPropertiesId = "SignedProperties-" + Guid.NewGuid().ToString("N");

            // Local time is converted once to UTC so SigningTime and FechaHoraHusoGenRegistro
            // describe the same instant.
            DateTime signingTimeUtc = (signingTimeLocal.Kind == DateTimeKind.Utc)
                ? signingTimeLocal
                : signingTimeLocal.ToUniversalTime();

            // The subclass is needed so the #SignedProperties reference can be resolved while that
            // element lives only inside the signature's Object.
            XadesSignedXml sxml = new XadesSignedXml(doc);
            sxml.SigningKey = rsa;
            // Exclusive C14N with RSA-SHA256 for SignedInfo.
            sxml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            sxml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            sxml.Signature.Id = signatureId;

            // 原始 XML 部分
            Reference r1 = new Reference("");
            // The empty URI references the whole document, and the enveloped transform removes the
            // signature itself from what is digested.
            r1.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            r1.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            r1.AddTransform(new XmlDsigExcC14NTransform());
            sxml.AddReference(r1);

            // XAdES SignedProperties 必须再被摘要一次
            Reference r2 = new Reference("#" + signedPropertiesId);
            // The Type marks this second reference as the XAdES SignedProperties that the standard
            // requires to be signed.
            r2.Type = "http://uri.etsi.org/01903#SignedProperties";
            r2.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            r2.AddTransform(new XmlDsigExcC14NTransform());
            sxml.AddReference(r2);

            // The certificate is included so the receiver can verify without a separate lookup.
            KeyInfo ki = new KeyInfo();
            ki.AddClause(new KeyInfoX509Data(cert));
            sxml.KeyInfo = ki;

            // 附加 XAdES QualifyingProperties
            XmlDocument xadesDoc = new XmlDocument();
            xadesDoc.PreserveWhitespace = true;

            // QualifyingProperties points back to the signature via Target and carries the
            // SignedProperties ID referenced above.
            XmlElement qualifyingProps = BuildXadesBesQualifyingProperties(
                owner: xadesDoc,
                cert: cert,
                signatureId: signatureId,
                signedPropertiesId: signedPropertiesId,
                signingTimeUtc: signingTimeUtc
            );

            // Imported into its own document so its child nodes can be handed to DataObject.Data.
            xadesDoc.AppendChild(xadesDoc.ImportNode(qualifyingProps, true));

            // The Object holding QualifyingProperties goes inside the Signature element, which is
            // where GetIdElement finds SignedProperties.
            DataObject dObj = new DataObject();
            dObj.Id = "XadesObject-" + Guid.NewGuid().ToString("N");
            dObj.Data = xadesDoc.ChildNodes;
            sxml.AddObject(dObj);

            // 计算签名
            sxml.ComputeSignature();

            // The signature is computed against doc before it is appended; appending afterwards is
            // what the enveloped transform expects.
            XmlElement signature = sxml.GetXml();
            doc.DocumentElement.AppendChild(doc.ImportNode(signature, true));

            // The signed XML comes from doc, so it includes the signature element that was just
            // appended.
            signedXml = doc.OuterXml;
            signatureValue = (sxml.Signature == null || sxml.Signature.SignatureValue == null)
                ? ""
                : Convert.ToBase64String(sxml.Signature.SignatureValue);
        }

        // 最小 XAdES-BES 结构
        private static XmlElement BuildXadesBesQualifyingProperties(
            XmlDocument owner,
            X509Certificate2 cert,
            string signatureId,
            string signedPropertiesId,
            DateTime signingTimeUtc)
        {
            // Builds the minimal QualifyingProperties: SignedProperties with SigningTime and one
            // SigningCertificate entry holding the certificate's SHA-256 digest, issuer name and
            // decimal serial number.
            XmlElement qp = owner.CreateElement("xades", "QualifyingProperties", XadesNs);
            qp.SetAttribute("Target", "#" + signatureId);

            XmlElement signedProps = owner.CreateElement("xades", "SignedProperties", XadesNs);
            signedProps.SetAttribute("Id", signedPropertiesId);
            qp.AppendChild(signedProps);

            XmlElement signedSigProps = owner.CreateElement("xades", "SignedSignatureProperties", XadesNs);
            signedProps.AppendChild(signedSigProps);

            XmlElement signingTime = owner.CreateElement("xades", "SigningTime", XadesNs);
            // ISO form in UTC with a literal Z; seconds precision only.
            signingTime.InnerText = signingTimeUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            signedSigProps.AppendChild(signingTime);

            XmlElement signingCert = owner.CreateElement("xades", "SigningCertificate", XadesNs);
            signedSigProps.AppendChild(signingCert);

            XmlElement certNode = owner.CreateElement("xades", "Cert", XadesNs);
            signingCert.AppendChild(certNode);

            XmlElement certDigest = owner.CreateElement("xades", "CertDigest", XadesNs);
            certNode.AppendChild(certDigest);

            XmlElement digestMethod = owner.CreateElement("ds", "DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            digestMethod.SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
            certDigest.AppendChild(digestMethod);

            XmlElement digestValue = owner.CreateElement("ds", "DigestValue", SignedXml.XmlDsigNamespaceUrl);
            // The digest is taken over the DER bytes of the certificate itself.
            digestValue.InnerText = ComputeBase64Sha256(cert.RawData);
            certDigest.AppendChild(digestValue);

            XmlElement issuerSerial = owner.CreateElement("xades", "IssuerSerial", XadesNs);
            certNode.AppendChild(issuerSerial);

            XmlElement issuerName = owner.CreateElement("ds", "X509IssuerName", SignedXml.XmlDsigNamespaceUrl);
            // The issuer is written in the distinguished-name text form that
            // X509Certificate2.Issuer returns.
            issuerName.InnerText = cert.Issuer;
            issuerSerial.AppendChild(issuerName);

            XmlElement serialNumber = owner.CreateElement("ds", "X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);
            // XML signatures write the serial in decimal, while .NET gives it as hex; see
            // SerialHexToDecimal.
            serialNumber.InnerText = SerialHexToDecimal(cert.SerialNumber);
            issuerSerial.AppendChild(serialNumber);

            return qp;
        }

        /// <summary>
        /// A null input hashes an empty array instead of throwing.
        /// </summary>
        private static string ComputeBase64Sha256(byte[] raw)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(raw ?? new byte[0]);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Converts the hex serial to an unsigned decimal string; blank input gives "0".
        /// </summary>
        private static string SerialHexToDecimal(string serialHex)
        {
            string hex = (serialHex ?? "").Trim();
            if (hex.Length == 0) return "0";

            // .NET 的 X509Certificate2.SerialNumber 返回大端十六进制
            // XMLDSig 里通常写为 X509SerialNumber 十进制
            // 这里按无符号大整数处理
            if (hex.Length % 2 != 0)
                hex = "0" + hex;

            // Each byte comes from two hex digits; a non-hex character throws FormatException.
            byte[] be = new byte[hex.Length / 2];
            for (int i = 0; i < be.Length; i++)
            {
                be[i] = byte.Parse(
                    hex.Substring(i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture
                );
            }

            // 反转为 BigInteger 所需的小端序
            Array.Reverse(be);

            // 再补一个 0 字节，确保解释为无符号大整数
            byte[] unsigned = new byte[be.Length + 1];
            Buffer.BlockCopy(be, 0, unsigned, 0, be.Length);

            // Example: "ABC" is padded to "0ABC", read as bytes 0A BC, reversed and given a zero
            // high byte, giving 2748. Without the extra zero byte, "80" would read as -128 instead
            // of 128.
            return new BigInteger(unsigned).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// UTF-8 bytes hashed with SHA-256 and written as 64 upper-case hex digits. This is the
        /// format stored as RecordHash and compared after ToUpperInvariant in SendInvoiceWithJson.
        /// </summary>
        private static string ComputeSha256Upper(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                byte[] hash = sha.ComputeHash(bytes);

                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the trimmed text of the first element with this local name in document order,
        /// ignoring namespace prefixes, or "" when there is none.
        /// </summary>
        private static string FindFirstLocalText(XmlDocument doc, string localName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(localName))
                return "";

            // local-name() matches whatever prefix or namespace the reply uses for the element.
            XmlNode node = doc.SelectSingleNode("//*[local-name()='" + localName + "']");
            if (node != null)
                return (node.InnerText ?? "").Trim();

            return "";
        }

        /// <summary>
        /// Returns the next invoice number for a series within the sale's year. Numbers for year Y
        /// run from Y×1,000,000+1 up to Y×1,000,000+999,999, and asking past the top throws. A
        /// pending override in ShopInfo takes priority over the stored records.
        /// </summary>
        private static int GetNextNumero(string connStr, int shopId, DateTime issueTime, string serie)
        {
            // A sale with no readable date takes the year from the current clock.
            DateTime dt = (issueTime == DateTime.MinValue) ? DateTime.Now : issueTime;
            int year = dt.Year;

            // 按 门店 + 年度 + 序列类型（FS/FC）计数
            int yearBase = year * 1000000;
            // Example with B = year × 1,000,000: the range is B to B+999,999, the first number of
            // a year is B+1, and B+999,999 is the last value that can be returned.
            int yearMax = ((year + 1) * 1000000) - 1;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                // An override replaces the database maximum. A value below this year's range
                // restarts at B+1, so an override left from an earlier year does not carry over.
                int overrideMaxNo = GetPendingOverrideMaxNo(conn, serie);
                if (overrideMaxNo > 0)
                {
                    if (overrideMaxNo < yearBase)
                        return yearBase + 1;
                    if (overrideMaxNo >= yearMax)
                        throw new Exception("VerifactuDirecto 年度号码已用尽。");

                    return overrideMaxNo + 1;
                }

                // The highest stored number for this shop, series and year range. Numbers from
                // other years fall outside the range and are ignored.
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT TOP 1 ISNULL(Numero,0)
FROM dbo.FiscalInvoiceRecord WITH (UPDLOCK, HOLDLOCK)
WHERE FiscalMode=4
  AND ISNULL(ShopID,0)=@ShopID
  AND ISNULL(Serie,'')=@Serie
  AND ISNULL(Numero,0) >= @MinNo
  AND ISNULL(Numero,0) <= @MaxNo
ORDER BY ISNULL(Numero,0) DESC;";

                    cmd.Parameters.AddWithValue("@ShopID", shopId);
                    cmd.Parameters.AddWithValue("@Serie", serie ?? "");
                    cmd.Parameters.AddWithValue("@MinNo", yearBase);
                    cmd.Parameters.AddWithValue("@MaxNo", yearMax);

                    object o = cmd.ExecuteScalar();

                    // No matching record gives 0, which is below B, so the first number of the
                    // year is B+1.
                    int maxNo = (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);

                    if (maxNo < yearBase)
                        return yearBase + 1;

                    if (maxNo >= yearMax)
                        throw new Exception("VerifactuDirecto 年度号码已用尽。");

                    return maxNo + 1;
                }
            }
        }

        /// <summary>
        /// Reads the pending maximum for FC (vfmaxfc) or any other series (vfmaxfs) from the first
        /// ShopInfo row, using the caller's open connection. NULL or an empty table reads as 0,
        /// meaning no override.
        /// </summary>
        private static int GetPendingOverrideMaxNo(SqlConnection conn, string serie)
        {
            if (conn == null) return 0;

            // The column name is always one of two fixed literals, so only those can be spliced
            // into the SQL.
            string col = string.Equals((serie ?? "").Trim().ToUpperInvariant(), "FC", StringComparison.OrdinalIgnoreCase)
                ? "vfmaxfc"
                : "vfmaxfs";

            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT TOP 1 ISNULL(" + col + @",0) FROM dbo.ShopInfo ORDER BY ShopID;";
                object o = cmd.ExecuteScalar();
                int value = (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
                return value;
            }
        }

        /// <summary>
        /// Sets the series' override column to NULL on the first ShopInfo row, so later numbering
        /// comes from FiscalInvoiceRecord again.
        /// </summary>
        private static void ClearPendingOverrideMaxNo(string connStr, string serie)
        {
            string col = string.Equals((serie ?? "").Trim().ToUpperInvariant(), "FC", StringComparison.OrdinalIgnoreCase)
                ? "vfmaxfc"
                : "vfmaxfs";

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE dbo.ShopInfo SET " + col + @" = NULL, UpdateTime = GETDATE() WHERE ShopID = (SELECT TOP 1 ShopID FROM dbo.ShopInfo ORDER BY ShopID);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Example: ("P1", "FC", N) gives "P1-FC-N"; ("", "FS", N) gives "FS-N". The part before N
        /// must equal BuildSeriePrefix for the same inputs.
        /// </summary>
        private static string BuildFacturaNo(string fiscalStoreNo, string serie, int numero)
        {
            string pfx = NullToEmpty(fiscalStoreNo).Trim().ToUpperInvariant();
            string ser = NullToEmpty(serie).Trim().ToUpperInvariant();
            string num = numero.ToString(CultureInfo.InvariantCulture);

            if (pfx.Length > 0)
                return pfx + "-" + ser + "-" + num;
            return ser + "-" + num;
        }

        /// <summary>
        /// Day-month-year with dashes; DateTime.MinValue, meaning no readable date, is replaced by
        /// today.
        /// </summary>
        private static string FormatDate(DateTime dt)
        {
            if (dt == DateTime.MinValue) dt = DateTime.Now;
            return dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the local offset, as in "yyyy-MM-ddTHH:mm:ss+hh:mm". A Local or Unspecified
        /// DateTime takes the machine's current offset for that instant.
        /// </summary>
        private static string FormatOffsetDateTime(DateTime dt)
        {
            if (dt == DateTime.MinValue) dt = DateTime.Now;
            DateTimeOffset dto = new DateTimeOffset(dt);
            return dto.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// At most 2 decimals, trailing zeros dropped, dot as separator: 21.00 gives "21", 3.50
        /// gives "3.5". A third decimal would be rounded away.
        /// </summary>
        private static string FormatNumber(decimal d)
        {
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps every significant decimal but drops trailing zeros, so 12.30 gives "12.3" and
        /// 18.755 stays "18.755".
        /// </summary>
        private static string FormatHashNumber(decimal d)
        {
            return d.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes "" and surrounding spaces are removed before hashing.
        /// </summary>
        private static string CleanHashValue(string s)
        {
            return (s ?? "").Trim();
        }

        /// <summary>
        /// Midpoint values round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        private static decimal Round2(decimal v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Goes through the current-culture string form; null, DBNull or anything that does not
        /// parse as an int gives 0.
        /// </summary>
        private static int ToInt(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            int x;
            return int.TryParse(Convert.ToString(v), out x) ? x : 0;
        }

        /// <summary>
        /// Tries the invariant string form first, then the current culture; null, DBNull or
        /// unparsable text gives 0.
        /// </summary>
        private static decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            decimal x;
            if (decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out x))
                return x;
            if (decimal.TryParse(Convert.ToString(v), NumberStyles.Any, CultureInfo.CurrentCulture, out x))
                return x;
            return 0m;
        }

        /// <summary>
        /// Round-trips through the current-culture string; failure, null or DBNull gives
        /// DateTime.MinValue, which FormatDate and the callers treat as "use now".
        /// </summary>
        private static DateTime ToDate(object v)
        {
            if (v == null || v == DBNull.Value) return DateTime.MinValue;
            DateTime dt;
            return DateTime.TryParse(Convert.ToString(v), out dt) ? dt : DateTime.MinValue;
        }

        /// <summary>
        /// A SQL bit comes through as "True", which lower-cases to "true"; only "1", "true" and
        /// "yes" count as true.
        /// </summary>
        private static bool ToBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            string s = Convert.ToString(v).Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes";
        }

        /// <summary>
        /// A bool is used directly; other values count as true only when they convert to the
        /// integer 1. Text that does not convert, such as "sí", is compared against a short list of
        /// yes words.
        /// </summary>
        private static bool ParseBoolish(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool) return (bool)v;
            try
            {
                return Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1;
            }
            catch
            {
                string s = Convert.ToString(v).Trim().ToLowerInvariant();
                return s == "1" || s == "true" || s == "yes" || s == "si" || s == "sí";
            }
        }

        /// <summary>
        /// Null and DBNull become ""; everything else uses Convert.ToString.
        /// </summary>
        private static string ToStr(object v)
        {
            return (v == null || v == DBNull.Value) ? "" : Convert.ToString(v);
        }

        /// <summary>
        /// Whitespace-only input gives ""; otherwise the value is trimmed.
        /// </summary>
        private static string NullToEmpty(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? "" : s.Trim();
        }

        private static string GetIssuerLegalName(ShopFiscalInfo shop)
        {
            if (shop == null) return "";
            return NullToEmpty(shop.FiscalProducerName);
        }

        /// <summary>
        /// Returns the first argument that is not null or blank, trimmed, or "" when there is none.
        /// </summary>
        internal static string FirstNotEmpty(params string[] values)
        {
            if (values == null) return "";
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i].Trim();
            }
            return "";
        }

        /// <summary>
        /// Escapes the five XML special characters for text and attribute values. '&amp;' goes
        /// first so the entities added by the later replacements are not escaped twice.
        /// </summary>
        private static string E(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// SignedXml subclass that widens how a "#id" reference is resolved, so the XAdES
        /// SignedProperties held in the signature's own Object can be digested.
        /// </summary>
        private sealed class XadesSignedXml : SignedXml
        {
            public XadesSignedXml(XmlDocument document) : base(document) { }

            /// <summary>
            /// Tries, in order: the base lookup, any element in the document with Id, ID or id
            /// equal to the value, then the nodes of each DataObject in this signature. Returns
            /// null only when all three fail.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                // 先走父类原逻辑
                XmlElement el = base.GetIdElement(document, idValue);
                if (el != null)
                    return el;

                // 备用：在整份 XML 里找 Id / ID / id
                XmlNodeList nodes = document.SelectNodes("//*[@Id='" + idValue + "' or @ID='" + idValue + "' or @id='" + idValue + "']");
                // The first matching element in document order wins.
                if (nodes != null && nodes.Count > 0)
                    return nodes[0] as XmlElement;

                // 再备用：在当前 Signature 的 ObjectList 里找
                if (Signature != null && Signature.ObjectList != null)
                {
                    // The QualifyingProperties is only inside the signature's DataObject during
                    // ComputeSignature, not yet in the document, so it is searched here.
                    foreach (object objObj in Signature.ObjectList)
                    {
                        DataObject obj = objObj as DataObject;
                        if (obj == null || obj.Data == null) continue;

                        foreach (object node in obj.Data)
                        {
                            XmlElement found = FindElementByIdRecursive(node as XmlNode, idValue);
                            if (found != null)
                                return found;
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Depth-first search of a node and its descendants for an Id, ID or id attribute equal
            /// to the value, compared case-sensitively.
            /// </summary>
            private static XmlElement FindElementByIdRecursive(XmlNode node, string idValue)
            {
                if (node == null) return null;

                XmlElement el = node as XmlElement;
                if (el != null)
                {
                    string id = el.GetAttribute("Id");
                    if (string.IsNullOrEmpty(id)) id = el.GetAttribute("ID");
                    if (string.IsNullOrEmpty(id)) id = el.GetAttribute("id");

                    if (string.Equals(id, idValue, StringComparison.Ordinal))
                        return el;
                }

                if (node.ChildNodes != null)
                {
                    foreach (object childObj in node.ChildNodes)
                    {
                        XmlElement found = FindElementByIdRecursive(childObj as XmlNode, idValue);
                        if (found != null)
                            return found;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Settings from the first ShopInfo row; the string fields are never null when filled by
        /// LoadShopInfo.
        /// </summary>
        private sealed class ShopFiscalInfo
        {
            public int ShopID;
            public int FiscalMode;
            public string StoreName;
            public string StoreName2;
            public string CIF;
            public string ShopUUID;
            public string FiscalProducerName;
            public string FiscalProducerTaxID;
            public string FiscalSoftwareName;
            public string FiscalSoftwareVersion;
            public string FiscalInstallationID;
            public string FiscalStoreNo;
            public bool FiscalCertificateEnabled;
            public string FiscalCertificateName;
            public string FiscalCertificateThumbprint;
            /// <summary>
            /// Raw PFX bytes, null when the column is NULL; opened by LoadCertificate with the
            /// password from FiscalCertificatePasswordEnc.
            /// </summary>
            public byte[] FiscalCertificatePfx;
            public string FiscalCertificatePasswordEnc;
            public string TaxName;
        }

        /// <summary>
        /// Sale totals and any Verifactu fields already stored on the header.
        /// </summary>
        private sealed class SalesHeaderInfo
        {
            public int SalesID;
            public string SalesNo;
            public DateTime SalesDateTime;
            public decimal Subtotal;
            public decimal DiscountAmount;
            public decimal TaxTotal;
            public decimal ReqTotal;
            public decimal GrandTotal;
            public int ClientID;
            public string TipoFactura;
            /// <summary>
            /// Holds the prefixed series, such as "P1-FC-", as written by
            /// UpdateSalesHeaderFiscalResult; 0 in VerifactuNumero means not yet numbered.
            /// </summary>
            public string VerifactuSerie;
            public int VerifactuNumero;
            public string VerifactuQR;
            /// <summary>
            /// Despite the name, this holds the signed SOAP envelope XML from the last send, which
            /// a resend posts again unchanged.
            /// </summary>
            public string VerifactuSentJson;
        }

        /// <summary>
        /// Buyer details; Verifactuverificado together with a non-blank CIF decides F1.
        /// </summary>
        private sealed class ClientInfo
        {
            public string Name;
            public string CIF;
            public string Address;
            public string PostCode;
            public string City;
            public string Province;
            public string Country;
            public bool Verifactuverificado;
        }

        /// <summary>
        /// One group per tax rate in the sale; amounts are rounded to 2 decimals, and Req and
        /// ReqRate are 0 when loaded without the surcharge.
        /// </summary>
        private sealed class TaxGroup
        {
            public decimal Rate;
            public decimal Base;
            public decimal Iva;
            public decimal ReqRate;
            public decimal Req;
            public decimal Total;
        }

        /// <summary>
        /// Newest FiscalMode 4 record, used for the chain link in the next RegistroAlta and in its
        /// hash.
        /// </summary>
        private sealed class PrevRecordInfo
        {
            public int RecordID;
            public string SalesNo;
            public string FacturaNo;
            public DateTime IssueDateTime;
            public string RecordHash;
        }

        /// <summary>
        /// Outcome of one SOAP post. After parsing, EstadoEnvio and EstadoRegistro hold OK or ERROR
        /// rather than the AEAT words, and they are empty when the reply could not be parsed or no
        /// reply arrived.
        /// </summary>
        private sealed class SoapPostResult
        {
            public bool Success;
            public string Endpoint;
            public string RawResponse;
            public string EstadoEnvio;
            public string EstadoRegistro;
            public string CodigoErrorRegistro;
            public string DescripcionErrorRegistro;
            public string Csv;
            public string NifPresentador;
            public string TimestampPresentacion;
            public string ErrorMessage;
        }
    }
}
