using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DraveLio
{
    // =========================
    // FormSalesList - 权限、税控状态、打印方式、导出辅助
    // =========================
    public partial class FormSalesList : Form
    {
        // ====== 权限：销售统计（汇总、导出、流水）跟随日结权限 ======
        private bool CanUseSalesStatsActions => CurrentUser.Perm_DailyClose;

        private bool RequireSalesStatsPermission()
        {
            if (CanUseSalesStatsActions) return true;
            MessageBox.Show(Lang.TMulti("SalesList.Msg.NoStatsPermission", "没有销售统计权限。"),
                Lang.TMulti("SalesList.Title.Tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // ====== 税控 ======

        /// <summary>
        /// VeriFactu answers OK; TicketBAI answers Grabada. Case and surrounding blanks are ignored.
        /// </summary>
        private bool IsFiscalSuccessStatus(string estado)
        {
            string s = (estado ?? "").Trim();
            return s.Equals("OK", StringComparison.OrdinalIgnoreCase) || s.Equals("Grabada", StringComparison.OrdinalIgnoreCase);
        }

        private int GetPendingFiscalUploadCount()
        {
            return GetPendingFiscalSalesNos().Count;
        }

        // ====== 手动打印方式 ======

        /// <summary>
        /// With the ticket printer enabled ([Checkout] PrintTicket) the ticket is used. Otherwise the
        /// user picks ticket or, when allowed, A4; closing the picker gives Skip.
        /// </summary>
        private CheckoutPrintMode ResolveReceiptPrintModeForManualAction(bool allowA4, string actionText)
        {
            CheckoutSettingsStore.Load();
            if (CheckoutSettingsStore.PrintTicket) return CheckoutPrintMode.Ticket;

            using (FormManualPrintModePicker f = new FormManualPrintModePicker(allowA4, actionText))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) != DialogResult.OK) return CheckoutPrintMode.Skip;
                return f.SelectedMode;
            }
        }

        /// <summary>
        /// Looks up A4PrintService.PrintA4GiftReceipt(connStr, salesNo, cashier, saleTime, giftNo)
        /// by name and runs it. False when the method is not there.
        /// </summary>
        private bool TryInvokeA4GiftReceipt(string salesNo, string cashier, DateTime saleTime, string giftNo)
        {
            MethodInfo m = typeof(A4PrintService).GetMethod("PrintA4GiftReceipt", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(string), typeof(string), typeof(DateTime), typeof(string) }, null);
            if (m == null) return false;
            m.Invoke(null, new object[] { _connStr, salesNo, cashier, saleTime, giftNo });
            return true;
        }

        // ====== 导出 PDF ======

        /// <summary>
        /// One order as an A4 PDF at filePath, printed to the PDF printer by A4PrintService. The
        /// cashier stored with the sale is printed; the signed-in user only when none is stored.
        /// </summary>
        private void ExportOrderPdfToFileSilent(string salesNo, string filePath)
        {
            A4PrintService.ExportA4SalesListToOnePdf(_connStr, new List<string> { salesNo }, _fullName, filePath);
        }

        /// <summary>
        /// The zip entry name of one order: its title ("S0001 / F-12") with the characters a file
        /// name cannot hold replaced by '_', plus ".pdf".
        /// </summary>
        private string GetPdfFileNameByMode(string title)
        {
            return SanitizeFileName(title) + ".pdf";
        }

        internal partial class FormExportProgress
        {
            internal enum ExportWorkMode
            {
                DownloadAll,
                Hybrid,
                EmailAll
            }

            private readonly List<KeyValuePair<string, string>> _zipEntries = new List<KeyValuePair<string, string>>();

            public ExportWorkMode WorkMode { get; set; } = ExportWorkMode.DownloadAll;

            /// <summary>The file chosen in the save dialog: the PDF of a single order, or beside it the zip of several.</summary>
            public string OutputPath { get; set; }

            public bool CancelRequested => IsCancelRequested;

            /// <summary>
            /// Called by the export worker before order number current. The first call waits until
            /// the dialog is on screen, so SetProgress and SafeClose can post to the UI thread.
            /// </summary>
            public void Report(int current, int total, string text)
            {
                for (int i = 0; i < 100 && !IsHandleCreated && !IsDisposed; i++)
                    System.Threading.Thread.Sleep(50);
                SetProgress(current - 1, total, text);
            }

            /// <summary>
            /// Collects one rendered PDF. When the last order is in, one PDF is copied to OutputPath
            /// and several are packed into OutputPath.zip; the temp files are then removed.
            /// </summary>
            public void AddZipEntry(string filePath, string entryName)
            {
                _zipEntries.Add(new KeyValuePair<string, string>(filePath, entryName));
                SetProgress(_zipEntries.Count, _total, entryName);
                if (_zipEntries.Count < _total || string.IsNullOrWhiteSpace(OutputPath)) return;

                if (_zipEntries.Count == 1)
                {
                    File.Copy(filePath, OutputPath, true);
                }
                else
                {
                    string zipPath = Path.ChangeExtension(OutputPath, ".zip");
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    using (FileStream fs = new FileStream(zipPath, FileMode.CreateNew))
                    using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        foreach (var e in _zipEntries)
                        {
                            using (Stream dst = zip.CreateEntry(e.Value).Open())
                            using (FileStream src = File.OpenRead(e.Key))
                                src.CopyTo(dst);
                        }
                    }
                }

                foreach (var e in _zipEntries) { try { File.Delete(e.Key); } catch { } }
            }
        }

        // ====== 导出 Excel ======

        private string GetExcelShopTaxNo()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(CIF,'') FROM ShopInfo ORDER BY ShopID;", conn))
                {
                    conn.Open();
                    object o = cmd.ExecuteScalar();
                    return o == null || o == DBNull.Value ? "" : o.ToString().Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Drops what a file name cannot hold and every blank: " B-12 345/6 " gives "B-123456".
        /// </summary>
        private string CleanExcelFileNamePart(string s)
        {
            s = (s ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), "");
            return Regex.Replace(s, "\\s+", "");
        }

        /// <summary>
        /// The grid's visible rows as a SpreadsheetML 2003 sheet. A sale with REQ is written on two
        /// rows unless hideReqPlus: the sale without REQ, then a "REQ+" row with the REQ amount, so
        /// the totals column still adds up to the sales.
        /// </summary>
        private void WriteSalesListExcelXml2003(string filePath, bool hideReqPlus)
        {
            var rows = new List<SalesExcelRow>();
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow || !r.Visible) continue;
                int i = r.Index;
                string invoiceNo = GetCellString(i, "FacturaNoFull");
                if (string.IsNullOrWhiteSpace(invoiceNo)) invoiceNo = GetCellString(i, "VerifactuNo");
                if (string.IsNullOrWhiteSpace(invoiceNo)) invoiceNo = GetCellString(i, "NvfFacturaNo");

                // 支付方式：现金 10.00 / 刷卡 5.00
                var pays = new List<string>();
                string[][] payCols = { new[] { "NetCash", "现金" }, new[] { "NetCard", "刷卡" }, new[] { "NetOther", "其他" }, new[] { "NetVip", "VIP" } };
                foreach (string[] p in payCols)
                {
                    decimal v = ToDecimal(r.Cells[p[0]].Value);
                    if (v != 0m) pays.Add(Lang.TMulti("SalesList.Pay." + p[0], p[1]) + " " + v.ToString("0.00"));
                }

                object when = r.Cells["SalesDateTime"].Value;
                rows.Add(new SalesExcelRow
                {
                    SalesID = ToInt(r.Cells["SalesID"].Value),
                    SalesNo = GetCellString(i, "SalesNo"),
                    InvoiceNo = invoiceNo,
                    SalesDateTime = when is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss") : "",
                    ClientName = GetCellString(i, "ClientName"),
                    GrandTotal = ToDecimal(r.Cells["GrandTotal"].Value),
                    TaxTotal = ToDecimal(r.Cells["TaxTotal"].Value),
                    Req = ToDecimal(r.Cells["Req"].Value),
                    PayMethods = string.Join(" / ", pays),
                    Cashier = GetCellString(i, "Cashier"),
                    POSName = GetCellString(i, "POSName")
                });
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\"?>");
            sb.Append("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" ");
            sb.Append("xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.Append("<Styles><Style ss:ID=\"sHeader\"><Font ss:Bold=\"1\"/></Style><Style ss:ID=\"sMoney\"><NumberFormat ss:Format=\"0.00\"/></Style></Styles>");
            sb.Append("<Worksheet ss:Name=\"Facturas\"><Table>");

            string Str(string v) => "<Cell><Data ss:Type=\"String\">" + XmlEscape(v) + "</Data></Cell>";
            string Num(decimal v) => "<Cell ss:StyleID=\"sMoney\"><Data ss:Type=\"Number\">" + v.ToString(CultureInfo.InvariantCulture) + "</Data></Cell>";

            sb.Append("<Row>");
            string[][] heads =
            {
                new[] { "SalesNo", "单号" }, new[] { "InvoiceNo", "发票号" }, new[] { "SalesDateTime", "时间" }, new[] { "ClientName", "客户" },
                new[] { "GrandTotal", "总额" }, new[] { "TaxTotal", "税额" }, new[] { "Req", "REQ" }, new[] { "PayMethods", "支付方式" },
                new[] { "Cashier", "收银员" }, new[] { "POSName", "POS" }
            };
            foreach (string[] h in heads)
                sb.Append("<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">" + XmlEscape(Lang.TMulti("SalesList.Excel.Col." + h[0], h[1])) + "</Data></Cell>");
            sb.Append("</Row>");

            foreach (SalesExcelRow x in rows)
            {
                bool twoRows = !hideReqPlus && x.Req != 0m;
                sb.Append("<Row>" + Str(x.SalesNo) + Str(x.InvoiceNo) + Str(x.SalesDateTime) + Str(x.ClientName)
                    + Num(twoRows ? x.GrandTotal - x.Req : x.GrandTotal) + Num(x.TaxTotal) + Num(x.Req)
                    + Str(x.PayMethods) + Str(x.Cashier) + Str(x.POSName) + "</Row>");
                if (twoRows)
                    sb.Append("<Row>" + Str(x.SalesNo) + Str(x.InvoiceNo) + Str(x.SalesDateTime) + Str("REQ+") + Num(x.Req) + "</Row>");
            }

            sb.Append("</Table></Worksheet></Workbook>");
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }
    }
}
