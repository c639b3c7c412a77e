/*
 * Turns stored fiscal invoice records into a SOAP request for the RegFactuSistemaFacturacion
 * service of the Spanish tax agency, and also holds the sales grid's editing helpers. The export
 * path collects grid rows that carry an NvfRecordID and reads each FiscalInvoiceRecord row into an
 * NvfExportRecord. BuildOfficialAeatRequerimientoXml then writes one header from the first record
 * and one RegistroAlta block per record, built from the breakdown, chaining and system sections.
 * The chaining section reads each predecessor again from the database, so building the XML needs a
 * working connection. The remaining members show a loading bar, derive a count query, turn on grid
 * double buffering, and write the StatIncluded checkbox and the Remark cell directly to
 * SalesHeader.
 */
#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using QRCoder;

#endregion

namespace DraveLio
{
    // =========================
    // FormSalesList - Sales Query
    //  - 可编辑-POS操作备注
    //  - 双击备注列可编辑并直接保存到数据库
    // =========================

    public partial class FormSalesList : Form
    {
        // =========================
        // NVF 导出XML（AEAT 封装版 + 骨架请求）
        // 按 Sales No 导出“可提交给 AEAT RegFactu 的 Web Service 请求骨架 XML”
        // 保留当前 NVF 内部记录链，不强行改写数据库结构
        // =========================
        #region NVF 导出 XML（AEAT 封装版 + 骨架请求）

        private List<int> GetRowsForNvfExport()
        {
            // Two candidate lists are built: rows the user has selected, and every grid row that
            // has a record. The selection wins whenever it is not empty.
            List<int> selectedRows = new List<int>();
            List<int> currentRows = new List<int>();

            // An exception in either scan stops that scan silently and keeps whatever indexes were
            // collected up to that point.
            try
            {
                // With no grid, an empty list is returned.
                if (dgv == null) return currentRows;

                foreach (DataGridViewRow row in dgv.Rows)
                {
                    if (row == null || row.IsNewRow) continue;

                    int nvfId = 0;
                    // A missing NvfRecordID column or a value that cannot be converted counts as
                    // 0, so the row is skipped instead of breaking the scan.
                    try { nvfId = ToInt(row.Cells["NvfRecordID"] == null ? null : row.Cells["NvfRecordID"].Value); } catch { nvfId = 0; }
                    if (nvfId <= 0) continue;

                    currentRows.Add(row.Index);
                }

                // Selected rows go through the same filter, so a selected row without a positive
                // NvfRecordID is ignored.
                foreach (DataGridViewRow row in dgv.SelectedRows)
                {
                    if (row == null || row.IsNewRow) continue;

                    int nvfId = 0;
                    try { nvfId = ToInt(row.Cells["NvfRecordID"] == null ? null : row.Cells["NvfRecordID"].Value); } catch { nvfId = 0; }
                    if (nvfId <= 0) continue;

                    selectedRows.Add(row.Index);
                }
            }
            catch
            {
            }

            // Distinct plus ascending order makes the export follow grid order rather than click
            // order. For example, selecting row 5 and then row 2 gives [2, 5].
            selectedRows = selectedRows.Distinct().OrderBy(x => x).ToList();
            currentRows = currentRows.Distinct().OrderBy(x => x).ToList();

            // If no usable row is selected, all rows with records are exported. If both lists are
            // empty, the result is an empty list.
            if (selectedRows.Count > 0) return selectedRows;
            return currentRows;
        }

        private NvfExportRecord LoadNvfExportRecord(int rowIndex)
        {
            try
            {
                // An index out of range, a missing column, or an exception thrown by
                // LoadNvfExportRecordById all land in the catch and give null.
                int recordId = ToInt(dgv.Rows[rowIndex].Cells["NvfRecordID"] == null ? null : dgv.Rows[rowIndex].Cells["NvfRecordID"].Value);
                if (recordId <= 0) return null;

                return LoadNvfExportRecordById(recordId);
            }
            catch
            {
                return null;
            }
        }

                /// <summary>
                /// Reads one FiscalInvoiceRecord by RecordID. NULL text becomes an empty string and
                /// NULL numbers become zero, both in SQL through ISNULL and again through the
                /// DBNull checks.
                /// </summary>
                private NvfExportRecord LoadNvfExportRecordById(int recordId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Fields are read by ordinal, so the SELECT column order must match indexes 0
                    // to 23 below. IssueDateTime and SignatureTime have no ISNULL, so a NULL in
                    // either becomes the current local time.
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT TOP 1 RecordID, ISNULL(PrevRecordID,0), ISNULL(SalesID,0), ISNULL(SalesNo,''), ISNULL(InstallationID,''), ISNULL(ShopUUID,''), ISNULL(RecordType,''), ISNULL(TipoFactura,''), ISNULL(Serie,''), ISNULL(Numero,0), ISNULL(FacturaNo,''), IssueDateTime, ISNULL(SellerName,''), ISNULL(SellerTaxID,''), ISNULL(BuyerName,''), ISNULL(BuyerTaxID,''), ISNULL(TaxTotal,0), ISNULL(GrandTotal,0), ISNULL(TaxDetailJson,''), ISNULL(DetailJson,''), ISNULL(PrevRecordHash,''), ISNULL(RecordHash,''), SignatureTime, ISNULL(IsCancelled,0) FROM FiscalInvoiceRecord WHERE RecordID=@ID;",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@ID", recordId);
                        using (SqlDataReader rd = cmd.ExecuteReader())
                        {
                            // No matching row gives null. BuildEncadenamientoXml treats that null
                            // as having no previous record.
                            if (!rd.Read()) return null;
                            return new NvfExportRecord
                            {
                                RecordID = rd[0] == DBNull.Value ? 0 : Convert.ToInt32(rd[0]),
                                PrevRecordID = rd[1] == DBNull.Value ? 0 : Convert.ToInt32(rd[1]),
                                SalesID = rd[2] == DBNull.Value ? 0 : Convert.ToInt32(rd[2]),
                                SalesNo = rd[3] == DBNull.Value ? "" : Convert.ToString(rd[3]),
                                InstallationID = rd[4] == DBNull.Value ? "" : Convert.ToString(rd[4]),
                                ShopUUID = rd[5] == DBNull.Value ? "" : Convert.ToString(rd[5]),
                                RecordType = rd[6] == DBNull.Value ? "" : Convert.ToString(rd[6]),
                                TipoFactura = rd[7] == DBNull.Value ? "" : Convert.ToString(rd[7]),
                                Serie = rd[8] == DBNull.Value ? "" : Convert.ToString(rd[8]),
                                Numero = rd[9] == DBNull.Value ? 0 : Convert.ToInt32(rd[9]),
                                FacturaNo = rd[10] == DBNull.Value ? "" : Convert.ToString(rd[10]),
                                IssueDateTime = rd[11] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(rd[11]),
                                SellerName = rd[12] == DBNull.Value ? "" : Convert.ToString(rd[12]),
                                SellerTaxID = rd[13] == DBNull.Value ? "" : Convert.ToString(rd[13]),
                                BuyerName = rd[14] == DBNull.Value ? "" : Convert.ToString(rd[14]),
                                BuyerTaxID = rd[15] == DBNull.Value ? "" : Convert.ToString(rd[15]),
                                TaxTotal = rd[16] == DBNull.Value ? 0m : Convert.ToDecimal(rd[16]),
                                GrandTotal = rd[17] == DBNull.Value ? 0m : Convert.ToDecimal(rd[17]),
                                TaxDetailJson = rd[18] == DBNull.Value ? "" : Convert.ToString(rd[18]),
                                DetailJson = rd[19] == DBNull.Value ? "" : Convert.ToString(rd[19]),
                                PrevRecordHash = rd[20] == DBNull.Value ? "" : Convert.ToString(rd[20]),
                                RecordHash = rd[21] == DBNull.Value ? "" : Convert.ToString(rd[21]),
                                SignatureTime = rd[22] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(rd[22]),
                                IsCancelled = rd[23] == DBNull.Value ? 0 : Convert.ToInt32(rd[23])
                            };
                        }
                    }
                }
            }
            catch
            {
                // A missing row returns null; errors are passed on to the caller.
                throw;
            }
        }

        /// <summary>
        /// records must have at least one element, because records[0] throws on an empty list. The
        /// header's NombreRazon and NIF come from the first record only; the seller fields of later
        /// records never reach the header.
        /// </summary>
        private string BuildOfficialAeatRequerimientoXml(List<NvfExportRecord> records, string refRequerimiento, bool finRequerimiento)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" ");
            sb.Append("xmlns:sum=\"https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd\" ");
            sb.Append("xmlns:sum1=\"https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd\">\r\n");
            sb.Append("  <soapenv:Header/>\r\n");
            sb.Append("  <soapenv:Body>\r\n");
            sb.Append("    <sum:RegFactuSistemaFacturacion>\r\n");

            NvfExportRecord first = records[0];

            // Cabecera
            sb.Append("      <sum:Cabecera>\r\n");
            sb.Append("        <sum1:ObligadoEmision>\r\n");
            sb.Append("          <sum1:NombreRazon>" + XmlEscape(first.SellerName) + "</sum1:NombreRazon>\r\n");
            sb.Append("          <sum1:NIF>" + XmlEscape(first.SellerTaxID) + "</sum1:NIF>\r\n");
            sb.Append("        </sum1:ObligadoEmision>\r\n");
            sb.Append("        <sum1:RemisionRequerimiento>\r\n");
            // RefRequerimiento is the reference the caller passes in. FinRequerimiento is written,
            // with the value S, only when finRequerimiento is true.
            sb.Append("          <sum1:RefRequerimiento>" + XmlEscape(refRequerimiento) + "</sum1:RefRequerimiento>\r\n");
            if (finRequerimiento) sb.Append("          <sum1:FinRequerimiento>S</sum1:FinRequerimiento>\r\n");
            sb.Append("        </sum1:RemisionRequerimiento>\r\n");
            sb.Append("      </sum:Cabecera>\r\n");

            // RegistroFactura
            foreach (NvfExportRecord rec in records)
            {
                sb.Append("      <sum:RegistroFactura>\r\n");
                sb.Append(BuildRegistroAltaXml(rec));
                sb.Append("      </sum:RegistroFactura>\r\n");
            }

            sb.Append("    </sum:RegFactuSistemaFacturacion>\r\n");
            sb.Append("  </soapenv:Body>\r\n");
            sb.Append("</soapenv:Envelope>\r\n");

            return sb.ToString();
        }

        private string BuildRegistroAltaXml(NvfExportRecord rec)
        {
            StringBuilder sb = new StringBuilder();

            // FacturaNo is used when it is not blank; otherwise Serie and Numero are joined. For
            // example, FacturaNo "", Serie "FS" and Numero 42 give "FS42".
            string numSerieFactura = !string.IsNullOrWhiteSpace(rec.FacturaNo) ? rec.FacturaNo : (rec.Serie + rec.Numero.ToString());
            string tipoFacturaAeat = MapNvfTipoFacturaToAeat(rec.TipoFactura, rec.Serie);
            string descripcionOperacion = BuildDescripcionOperacion(rec.DetailJson);
            string fechaExpedicion = rec.IssueDateTime.ToString("dd-MM-yyyy");
            // The generation timestamp uses SignatureTime unless it equals DateTime.MinValue, in
            // which case it falls back to IssueDateTime.
            string fechaHoraHuso = FormatAeatDateTimeWithOffset(rec.SignatureTime == DateTime.MinValue ? rec.IssueDateTime : rec.SignatureTime);

            sb.Append("        <sum1:RegistroAlta>\r\n");
            sb.Append("          <sum1:IDVersion>1.0</sum1:IDVersion>\r\n");

            sb.Append("          <sum1:IDFactura>\r\n");
            sb.Append("            <sum1:IDEmisorFactura>" + XmlEscape(rec.SellerTaxID) + "</sum1:IDEmisorFactura>\r\n");
            sb.Append("            <sum1:NumSerieFactura>" + XmlEscape(numSerieFactura) + "</sum1:NumSerieFactura>\r\n");
            sb.Append("            <sum1:FechaExpedicionFactura>" + XmlEscape(fechaExpedicion) + "</sum1:FechaExpedicionFactura>\r\n");
            sb.Append("          </sum1:IDFactura>\r\n");

            sb.Append("          <sum1:NombreRazonEmisor>" + XmlEscape(rec.SellerName) + "</sum1:NombreRazonEmisor>\r\n");
            sb.Append("          <sum1:TipoFactura>" + XmlEscape(tipoFacturaAeat) + "</sum1:TipoFactura>\r\n");
            sb.Append("          <sum1:DescripcionOperacion>" + XmlEscape(descripcionOperacion) + "</sum1:DescripcionOperacion>\r\n");

            // Destinatarios is written only when a buyer name or tax ID exists. Each child element
            // is written only if its own value is not blank.
            if (!string.IsNullOrWhiteSpace(rec.BuyerName) || !string.IsNullOrWhiteSpace(rec.BuyerTaxID))
            {
                sb.Append("          <sum1:Destinatarios>\r\n");
                sb.Append("            <sum1:IDDestinatario>\r\n");
                if (!string.IsNullOrWhiteSpace(rec.BuyerName)) sb.Append("              <sum1:NombreRazon>" + XmlEscape(rec.BuyerName) + "</sum1:NombreRazon>\r\n");
                if (!string.IsNullOrWhiteSpace(rec.BuyerTaxID)) sb.Append("              <sum1:NIF>" + XmlEscape(rec.BuyerTaxID) + "</sum1:NIF>\r\n");
                sb.Append("            </sum1:IDDestinatario>\r\n");
                sb.Append("          </sum1:Destinatarios>\r\n");
            }

            // Each helper returns a complete, already indented fragment. The order of these Append
            // calls fixes the element order in the output.
            sb.Append(BuildDesgloseXml(rec.TaxDetailJson, rec.TaxTotal, rec.GrandTotal));
            sb.Append(BuildEncadenamientoXml(rec));
            sb.Append(BuildSistemaInformaticoXml(rec));

            sb.Append("          <sum1:FechaHoraHusoGenRegistro>" + XmlEscape(fechaHoraHuso) + "</sum1:FechaHoraHusoGenRegistro>\r\n");
            // TipoHuella is fixed at 01. Huella copies the stored RecordHash unchanged; nothing is
            // hashed here.
            sb.Append("          <sum1:TipoHuella>01</sum1:TipoHuella>\r\n");
            sb.Append("          <sum1:Huella>" + XmlEscape(rec.RecordHash) + "</sum1:Huella>\r\n");

            sb.Append("        </sum1:RegistroAlta>\r\n");

            return sb.ToString();
        }

        private string BuildDesgloseXml(string taxDetailJson, decimal cuotaTotal, decimal importeTotal)
        {
            // When the JSON gives no usable lines, a single line is added: rate 0 and base equal
            // to the rounded grand total. Math.Round on a decimal rounds a midpoint to even, so
            // 2.345 becomes 2.34.
            List<TaxDetailItem> items = ParseTaxDetailItems(taxDetailJson);
            if (items.Count <= 0)
            {
                items.Add(new TaxDetailItem { TaxRate = 0m, BaseAmount = Math.Round(importeTotal, 2), TaxAmount = 0m });
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("          <sum1:Desglose>\r\n");
            foreach (TaxDetailItem item in items)
            {
                sb.Append("            <sum1:DetalleDesglose>\r\n");
                // Every breakdown line gets the same ClaveRegimen 01 and CalificacionOperacion S1,
                // whatever its rate.
                sb.Append("              <sum1:ClaveRegimen>01</sum1:ClaveRegimen>\r\n");
                sb.Append("              <sum1:CalificacionOperacion>S1</sum1:CalificacionOperacion>\r\n");
                sb.Append("              <sum1:TipoImpositivo>" + XmlEscape(FormatTaxRate(item.TaxRate)) + "</sum1:TipoImpositivo>\r\n");
                sb.Append("              <sum1:BaseImponibleOimporteNoSujeto>" + XmlEscape(FormatDecimal(item.BaseAmount)) + "</sum1:BaseImponibleOimporteNoSujeto>\r\n");
                sb.Append("              <sum1:CuotaRepercutida>" + XmlEscape(FormatDecimal(item.TaxAmount)) + "</sum1:CuotaRepercutida>\r\n");
                sb.Append("            </sum1:DetalleDesglose>\r\n");
            }
            sb.Append("          </sum1:Desglose>\r\n");
            // CuotaTotal and ImporteTotal come from the record's stored totals, not from adding up
            // the lines above.
            sb.Append("          <sum1:CuotaTotal>" + XmlEscape(FormatDecimal(cuotaTotal)) + "</sum1:CuotaTotal>\r\n");
            sb.Append("          <sum1:ImporteTotal>" + XmlEscape(FormatDecimal(importeTotal)) + "</sum1:ImporteTotal>\r\n");
            return sb.ToString();
        }

        private string BuildEncadenamientoXml(NvfExportRecord rec)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("          <sum1:Encadenamiento>\r\n");

            // Only a positive PrevRecordID triggers a lookup. Zero, which is also what a NULL
            // becomes, goes straight to SinRegistroPrevio.
            if (rec.PrevRecordID > 0)
            {
                // Each record with a predecessor costs one extra database round trip. A
                // missing predecessor is written as SinRegistroPrevio, exactly like a first
                // record; a read error is passed on to the caller.
                NvfExportRecord prev = LoadNvfExportRecordById(rec.PrevRecordID);
                if (prev != null)
                {
                    // The predecessor's number follows the same FacturaNo-or-Serie+Numero rule as
                    // in BuildRegistroAltaXml.
                    string prevNum = !string.IsNullOrWhiteSpace(prev.FacturaNo) ? prev.FacturaNo : (prev.Serie + prev.Numero.ToString());
                    sb.Append("            <sum1:RegistroAnterior>\r\n");
                    sb.Append("              <sum1:IDEmisorFactura>" + XmlEscape(prev.SellerTaxID) + "</sum1:IDEmisorFactura>\r\n");
                    sb.Append("              <sum1:NumSerieFactura>" + XmlEscape(prevNum) + "</sum1:NumSerieFactura>\r\n");
                    sb.Append("              <sum1:FechaExpedicionFactura>" + XmlEscape(prev.IssueDateTime.ToString("dd-MM-yyyy")) + "</sum1:FechaExpedicionFactura>\r\n");
                    // Issuer, number and date come from the loaded predecessor, but the Huella
                    // comes from this record's own PrevRecordHash column.
                    sb.Append("              <sum1:Huella>" + XmlEscape(rec.PrevRecordHash) + "</sum1:Huella>\r\n");
                    sb.Append("            </sum1:RegistroAnterior>\r\n");
                }
                else
                {
                    sb.Append("            <sum1:SinRegistroPrevio>S</sum1:SinRegistroPrevio>\r\n");
                }
            }
            else
            {
                sb.Append("            <sum1:SinRegistroPrevio>S</sum1:SinRegistroPrevio>\r\n");
            }

            sb.Append("          </sum1:Encadenamiento>\r\n");
            return sb.ToString();
        }

        private string BuildSistemaInformaticoXml(NvfExportRecord rec)
        {
            string version = SafeAppVersion();
            // The installation number prefers InstallationID and falls back to ShopUUID. The
            // system ID prefers ShopUUID and falls back to that installation value. With
            // InstallationID "A" and ShopUUID blank, both become "A". With both blank, both
            // elements are empty.
            string instalacion = !string.IsNullOrWhiteSpace(rec.InstallationID) ? rec.InstallationID : rec.ShopUUID;
            string idSistema = !string.IsNullOrWhiteSpace(rec.ShopUUID) ? rec.ShopUUID : instalacion;
            StringBuilder sb = new StringBuilder();
            sb.Append("          <sum1:SistemaInformatico>\r\n");
            sb.Append("            <sum1:NombreRazon>" + XmlEscape(rec.SellerName) + "</sum1:NombreRazon>\r\n");
            sb.Append("            <sum1:NIF>" + XmlEscape(rec.SellerTaxID) + "</sum1:NIF>\r\n");
            // The system name is fixed as DraveLio, and the three usage indicators below are
            // always N.
            sb.Append("            <sum1:NombreSistemaInformatico>DraveLio</sum1:NombreSistemaInformatico>\r\n");
            sb.Append("            <sum1:IdSistemaInformatico>" + XmlEscape(idSistema) + "</sum1:IdSistemaInformatico>\r\n");
            sb.Append("            <sum1:Version>" + XmlEscape(version) + "</sum1:Version>\r\n");
            sb.Append("            <sum1:NumeroInstalacion>" + XmlEscape(instalacion) + "</sum1:NumeroInstalacion>\r\n");
            sb.Append("            <sum1:TipoUsoPosibleSoloVerifactu>N</sum1:TipoUsoPosibleSoloVerifactu>\r\n");
            sb.Append("            <sum1:TipoUsoPosibleMultiOT>N</sum1:TipoUsoPosibleMultiOT>\r\n");
            sb.Append("            <sum1:IndicadorMultiplesOT>N</sum1:IndicadorMultiplesOT>\r\n");
            sb.Append("          </sum1:SistemaInformatico>\r\n");
            return sb.ToString();
        }

        private List<TaxDetailItem> ParseTaxDetailItems(string json)
        {
            List<TaxDetailItem> list = new List<TaxDetailItem>();
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return list;

                // Each brace pair that has no closing brace inside it is treated as one object.
                // This is a regex scan, not a JSON parse, so nesting and array structure are not
                // interpreted.
                MatchCollection objects = Regex.Matches(json, "\\{[^\\}]*\\}");
                foreach (Match m in objects)
                {
                    string seg = m.Value;
                    // For example, {"taxRate":21,"base":100.00,"tax":21.00} gives rate 21, base
                    // 100.00 and tax 21.00.
                    decimal taxRate = ExtractJsonDecimal(seg, "taxRate");
                    decimal baseAmt = ExtractJsonDecimal(seg, "base");
                    decimal taxAmt = ExtractJsonDecimal(seg, "tax");
                    // Objects where all three values are zero, including objects that have none of
                    // the keys, are skipped.
                    if (baseAmt == 0m && taxAmt == 0m && taxRate == 0m) continue;

                    list.Add(new TaxDetailItem
                    {
                        TaxRate = taxRate,
                        BaseAmount = baseAmt,
                        TaxAmount = taxAmt
                    });
                }
            }
            catch
            {
            }
            return list;
        }

        private decimal ExtractJsonDecimal(string jsonObject, string key)
        {
            try
            {
                // The key must be quoted and followed by a colon, so "tax" never matches inside
                // "taxRate". Only unquoted numbers with an optional sign and fraction match. A
                // quoted "21" or exponent notation gives 0.
                string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?[0-9]+(?:\\.[0-9]+)?)";
                // The search ignores case, and the first match in the segment wins.
                Match m = Regex.Match(jsonObject ?? "", pattern, RegexOptions.IgnoreCase);
                if (!m.Success) return 0m;
                decimal val;
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                if (decimal.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val)) return val;
            }
            catch
            {
            }
            return 0m;
        }

        private string BuildDescripcionOperacion(string detailJson)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(detailJson))
                {
                    List<string> names = new List<string>();
                    // Collects every productName string value, ignoring case in the key. Blank
                    // names are dropped.
                    MatchCollection matches = Regex.Matches(detailJson, "\\\"productName\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"", RegexOptions.IgnoreCase);
                    foreach (Match m in matches)
                    {
                        string name = (m.Groups[1].Value ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                    }
                    if (names.Count > 0)
                    {
                        // Distinct keeps the first occurrence of each name in its original order,
                        // and the names are joined with "; ". The 500-character cut happens before
                        // XML escaping, so the escaped text can be longer.
                        string desc = string.Join("; ", names.Distinct().ToArray());
                        if (desc.Length > 500) desc = desc.Substring(0, 500);
                        return desc;
                    }
                }
            }
            catch
            {
            }
            // A description is always present: "Venta" is used when there are no names, the JSON
            // is blank, or an error occurs.
            return "Venta";
        }

        private string MapNvfTipoFacturaToAeat(string tipoFactura, string serie)
        {
            string t = (tipoFactura ?? "").Trim().ToUpperInvariant();
            string s = (serie ?? "").Trim().ToUpperInvariant();

            // Trimmed and upper-cased, so a tipo of " fc " gives F1. A tipo such as "FS" with
            // serie "fc" also gives F1. Anything else, including blanks, gives F2.
            if (t == "FC" || t == "F1") return "F1";
            if (s == "FC") return "F1";
            return "F2";
        }

        private string FormatAeatDateTimeWithOffset(DateTime dt)
        {
            // SpecifyKind treats the value as local whatever Kind it carried. The offset is taken
            // for that instant, so daylight saving time at that moment is applied.
            DateTime local = DateTime.SpecifyKind(dt, DateTimeKind.Local);
            TimeSpan ts = TimeZoneInfo.Local.GetUtcOffset(local);
            // The sign is decided before Duration drops it. An offset of -03:30 gives "-03:30",
            // and +01:00 gives "+01:00", each appended after the seconds.
            string sign = ts < TimeSpan.Zero ? "-" : "+";
            ts = ts.Duration();
            return local.ToString("yyyy-MM-ddTHH:mm:ss") + sign + ts.Hours.ToString("D2") + ":" + ts.Minutes.ToString("D2");
        }

        private string SafeAppVersion()
        {
            try
            {
                // ProductVersion is returned trimmed. Any exception gives "1.0.0".
                string v = (Application.ProductVersion ?? "1.0.0").Trim();
                return v;
            }
            catch
            {
                return "1.0.0";
            }
        }

        private string FormatTaxRate(decimal value)
        {
            // Up to two decimals with no trailing zeros: 21 gives "21", 10.5 gives "10.5".
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string FormatDecimal(decimal value)
        {
            // Always exactly two decimals with a '.' separator: 3.1 gives "3.10".
            return value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string XmlEscape(string s)
        {
            s = s ?? "";
            // The ampersand is replaced first, so the entities produced by the later replacements
            // are not escaped a second time.
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        private string SanitizeFileName(string s)
        {
            s = (s ?? "").Trim();
            // Every character that is invalid in a file name becomes '_'. A name that ends up
            // blank becomes "AEAT".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return string.IsNullOrWhiteSpace(s) ? "AEAT" : s;
        }

        #endregion

        private void InitLoadingUI()
        {
            // A marquee bar and a status label are created hidden. ShowLoading toggles both.
            _loadingBar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 6,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Visible = false
            };

            _loadingLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = Lang.TMulti("SalesList.Loading", "正在加载订单，请稍候…"),
                Visible = false
            };

            // 放在主窗体底部
            Controls.Add(_loadingBar);
            Controls.Add(_loadingLabel);
            // Bringing both to the front keeps them from being covered by other controls docked in
            // the form. The label is brought forward last.
            _loadingBar.BringToFront();
            _loadingLabel.BringToFront();
        }

        private string BuildCountSql(string dataSql)
        {
            // Blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(dataSql)) return dataSql;

            // 取到 ORDER BY 之前的部分
            string s = dataSql;
            // LastIndexOf cuts at the final ORDER BY. The check ord > 0 leaves a query that starts
            // with ORDER BY untouched.
            int ord = s.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
            if (ord > 0) s = s.Substring(0, ord);

            // 把 SELECT ... FROM 替换成 SELECT COUNT(1) FROM
            int fromPos = s.IndexOf("\nFROM", StringComparison.OrdinalIgnoreCase);
            if (fromPos < 0) fromPos = s.IndexOf(" FROM", StringComparison.OrdinalIgnoreCase);

            if (fromPos > 0)
            {
                // 把 SELECT 到 FROM 之前 的列表全部换掉
                s = "SELECT COUNT(1)" + s.Substring(fromPos);
            }

            // If no FROM is found, the original select list is returned, only without the ORDER
            // BY.
            return s;
        }

        private void ShowLoading(bool show)
        {
            // Before InitLoadingUI has run, this does nothing.
            if (_loadingBar == null) return;
            _loadingBar.Visible = show;
            _loadingLabel.Visible = show;
            // DoEvents processes pending messages so the bar paints before the blocking work that
            // follows. Other queued UI events can also run during this call.
            Application.DoEvents(); // 立刻刷新一下UI
        }

        private void TryEnableDgvPerf()
        {
            try
            {
                if (dgv == null) return;
                // Failures are ignored, so the grid simply stays single-buffered.
                SetDoubleBuffered(dgv, true);
            }
            catch { }
        }

        private static bool SetDoubleBuffered(DataGridView dgv, bool value)
        {
            if (dgv == null) return false;
            try
            {
                // DoubleBuffered is a protected member of Control, so it can only be reached
                // through reflection with NonPublic binding. The method returns false when the
                // property is not found or setting it fails.
                var pi = typeof(DataGridView).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (pi == null) return false;
                pi.SetValue(dgv, value, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>当勾选状态为用户意图（脏标记）时立即 Commit，确保 CurrentCellChanged 及时触发。关键在“当前单元格”而非“行号”。</summary>
        private void Dgv_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (dgv == null || dgv.CurrentCell == null) return;
                if (!dgv.IsCurrentCellDirty) return;
                // Only the StatIncluded checkbox column is committed early, so other columns keep
                // normal edit behavior.
                if (!string.Equals(dgv.CurrentCell.OwningColumn.Name, "StatIncluded", StringComparison.OrdinalIgnoreCase)) return;
                // A checkbox edit stays pending until it is committed. Committing here makes
                // CellValueChanged fire right away, which runs the StatFlag save.
                dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
            catch { }
        }

        /// <summary>勾选状态变化时立即保存到 SalesHeader.StatFlag 并更新 DataTable，再刷新汇总显示。仅在用户勾选列单元格时执行。</summary>
        private void Dgv_CellValueChanged_SaveStatFlag(object sender, DataGridViewCellEventArgs e)
        {
            // While data is loading, value changes come from binding rather than the user, so
            // nothing is saved.
            if (_isLoadingData) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!string.Equals(dgv.Columns[e.ColumnIndex].Name, "StatIncluded", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                var row = dgv.Rows[e.RowIndex];
                if (row == null) return;

                int saleId = ToInt(row.Cells["SalesID"]?.Value);
                if (saleId <= 0) return;

                bool included = false;
                var val = row.Cells["StatIncluded"]?.Value;
                // A null or DBNull cell counts as unchecked.
                if (val != null && val != DBNull.Value) included = Convert.ToBoolean(val);
                // Checked maps to 0 and unchecked maps to -1.
                int statFlag = included ? 0 : -1;

                // The database is written first. If it throws, the catch swallows the error, and
                // the bound row and summary stay as they were.
                SaveSalesStatFlag(saleId, statFlag);

                var rowView = row.DataBoundItem as DataRowView;
                // The bound DataRow is updated to match, so both StatFlag and StatIncluded agree
                // with what was saved.
                if (rowView != null) { rowView["StatFlag"] = statFlag; rowView["StatIncluded"] = included; }

                var dt = dgv.DataSource as DataTable;
                // The summary is recalculated only when the grid is bound to a DataTable.
                if (dt != null) CalcSummary(dt);
            }
            catch { }
        }

        /// <summary>将勾选结果写入 SalesHeader.StatFlag。StatFlag = -1 表示 NRD 排除，0 表示未排除。</summary>
        private void SaveSalesStatFlag(int saleId, int statFlag)
        {
            // Exceptions are not caught here. The event handler that calls this swallows them.
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(
                "UPDATE SalesHeader SET StatFlag=@F, UpdateTime=GETDATE() WHERE SalesID=@SID;", conn))
            {
                cmd.Parameters.AddWithValue("@SID", saleId);
                cmd.Parameters.AddWithValue("@F", statFlag);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>双击备注单元格时立即进入编辑模式，让用户可以直接修改。</summary>
        private void Dgv_CellDoubleClick_ForRemark(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Double clicks outside the remark column are ignored.
            if (dgv.Columns[e.ColumnIndex].Name != RemarkColName) return;
            try
            {
                dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex];
                // The current cell is set first so BeginEdit targets it. The argument true selects
                // the existing text.
                dgv.BeginEdit(true);
            }
            catch { }
        }

        /// <summary>用户编辑Remark列后保存到数据库。</summary>
        private void Dgv_CellEndEdit_SaveRemark(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dgv.Columns[e.ColumnIndex].Name != RemarkColName) return;

            try
            {
                var row = dgv.Rows[e.RowIndex];
                if (row == null) return;

                // Rows without a positive SalesID, such as a new row, are not saved.
                int saleId = ToInt(row.Cells["SalesID"]?.Value);
                if (saleId <= 0) return;

                // An empty or null cell is saved as an empty string. The save runs on every end of
                // edit, even when the text did not change.
                string remark = (row.Cells[RemarkColName]?.Value ?? "").ToString();
                SaveSalesRemark(saleId, remark);
            }
            catch { }
        }

        /// <summary>将Remark保存到SalesHeader.Remark字段。</summary>
        private void SaveSalesRemark(int saleId, string remark)
        {
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(
                "UPDATE SalesHeader SET Remark=@R,UpdateTime = GETDATE() WHERE SalesID=@SID;", conn))
            {
                cmd.Parameters.AddWithValue("@SID", saleId);
                // NULL is never stored; a missing remark is written as an empty string.
                cmd.Parameters.AddWithValue("@R", remark ?? "");
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static int ToInt(object v)
        {
            // Null and DBNull become 0. Text is tried as an int first, then as a decimal using the
            // current culture.
            if (v == null || v == DBNull.Value) return 0;
            if (v is int i) return i;
            if (int.TryParse(v.ToString(), out var x)) return x;
            // The decimal cast truncates toward zero: "12.7" gives 12 and "-3.9" gives -3.
            if (decimal.TryParse(v.ToString(), out var dec)) return (int)dec;
            return 0;
        }
        private static decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            if (v is decimal d) return d;
            // Text is parsed with the current culture, and anything that cannot be parsed gives 0.
            if (decimal.TryParse(v.ToString(), out var x)) return x;
            return 0m;
        }

        #region Excel导出

        /// <summary>
        /// One row of sales data with plain fields. The date is kept as text, and the amounts are
        /// decimals.
        /// </summary>
        private sealed class SalesExcelRow
        {
            public int SalesID;
            public string SalesNo;
            public string InvoiceNo;
            public string SalesDateTime;
            public string ClientName;
            public decimal GrandTotal;
            public decimal TaxTotal;
            public decimal Req;
            public string PayMethods;
            public string Cashier;
            public string POSName;
        }

        #endregion

        #region 补充

        internal partial class FormReprintActionPicker : Form
        {
            /// <summary>
            /// The private setter means only FormReprintActionPicker itself can set the chosen
            /// action.
            /// </summary>
            internal ReprintActionKind SelectedAction { get; private set; }
        }

        /// <summary>按 SalesNo 查发送或响应的 JSON 完整内容；isSent 指定哪个字段。</summary>
        private string GetFullJsonBySalesNo(string salesNo, bool isSent)
        {
            try
            {
                // A blank SalesNo returns an empty string without touching the database.
                if (string.IsNullOrWhiteSpace(salesNo)) return "";
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Only the field name is spliced into the SQL text, taken from
                    // FiscalSentJsonFieldName or FiscalRespJsonFieldName. SalesNo is passed as a
                    // parameter.
                    string field = isSent ? FiscalSentJsonFieldName : FiscalRespJsonFieldName;
                    var cmd = new SqlCommand("SELECT ISNULL(" + field + ",'') FROM SalesHeader WHERE SalesNo=@SalesNo", conn);
                    cmd.Parameters.AddWithValue("@SalesNo", salesNo);
                    // No matching row gives null, which becomes an empty string. When several rows
                    // share a SalesNo, the first one the server returns is used.
                    object o = cmd.ExecuteScalar();
                    return (o == null || o == DBNull.Value) ? "" : o.ToString();
                }
            }
            catch { return ""; }
        }

        #endregion
    }
}
