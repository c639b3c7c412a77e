using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// A4 文档的打印 / 预览选择 / 邮件发送。createDoc 每次调用生成一个从第一行开始的新文档。
    /// </summary>
    public static class A4PrintPreviewHelper
    {
        /// <summary>
        /// Mono's printer graphics (CUPS) draws text in points and lines in its page unit, while
        /// the A4 pages are laid out in hundredths of an inch: there each page is drawn in points
        /// scaled by 72/100 (fonts come out at 72 % of their size).
        /// </summary>
        private class PointsPrintController : StandardPrintController
        {
            public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
            {
                Graphics g = base.OnStartPage(document, e);
                if (g != null && Type.GetType("Mono.Runtime") != null)
                {
                    g.PageUnit = GraphicsUnit.Point;
                    g.ScaleTransform(0.72f, 0.72f);
                }
                return g;
            }
        }

        internal static void PrintNow(PrintDocument doc)
        {
            doc.PrintController = new PointsPrintController();
            doc.Print();
        }

        public static void DirectPrint(IWin32Window owner, Func<PrintDocument> createDoc)
        {
            try
            {
                using (PrintDocument doc = createDoc())
                {
                    if (!doc.PrinterSettings.IsValid)
                    {
                        MessageBox.Show(owner, "未找到A4打印机配置", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    PrintNow(doc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "A4打印失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The document is written to a PDF named after docNo and mailed to clientEmail with the
        /// shop's SMTP settings.
        /// </summary>
        public static void DirectSendEmail(IWin32Window owner, Func<PrintDocument> createDoc, string clientEmail, string docNo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clientEmail))
                {
                    MessageBox.Show(owner, "客户没有设置邮箱，无法发送。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string name = string.IsNullOrWhiteSpace(docNo) ? "A4_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") : docNo;
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                string pdf = Path.Combine(Path.GetTempPath(), name + ".pdf");
                using (PrintDocument doc = createDoc())
                    A4PrintService.SaveDocumentAsPdf(doc, pdf);
                A4PrintService.SendPdfMail(clientEmail.Trim(), pdf, name);
                MessageBox.Show(owner, "邮件已发送：" + clientEmail, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "A4邮件发送失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the preview, where the user chooses to print, e-mail or close.
        /// </summary>
        public static void PrintWithChoose(IWin32Window owner, Func<PrintDocument> createDoc, bool isFullInvoice, string clientEmail, string docNo)
        {
            using (FormA4PreviewWebView2 f = new FormA4PreviewWebView2(createDoc, isFullInvoice, clientEmail, docNo))
                f.ShowDialog(owner);
        }
    }
}
