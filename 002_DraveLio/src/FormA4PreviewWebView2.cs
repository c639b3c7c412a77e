/*
 * Shows a print preview of a document built by the supplied factory, with print, email and close
 * buttons. The factory is called once to fill the preview. The print and email handlers pass the
 * factory itself to A4PrintPreviewHelper, not the document on screen. Disposing the form disposes
 * the previewed document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// A4 预览窗口：PrintPreviewControl 显示 createDoc 生成的文档，可打印、发送邮件。
    /// </summary>
    public class FormA4PreviewWebView2 : Form
    {
        private readonly Func<PrintDocument> _createDoc;
        private readonly string _clientEmail;
        private readonly string _docNo;
        private readonly PrintPreviewControl _preview;

        public FormA4PreviewWebView2(Func<PrintDocument> createDoc, bool isFullInvoice, string clientEmail, string docNo)
        {
            _createDoc = createDoc;
            _clientEmail = clientEmail;
            _docNo = docNo;

            Text = (isFullInvoice ? "Factura" : "Ticket") + " A4 - " + docNo;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 1000);

            _preview = new PrintPreviewControl { Dock = DockStyle.Fill, Zoom = 1.0, Document = createDoc() };

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6) };
            Button btnPrint = new Button { Text = Lang.TMulti("a4preview.print", "打印"), Width = 100, Height = 32 };
            Button btnEmail = new Button { Text = Lang.TMulti("a4preview.email", "发送邮件"), Width = 100, Height = 32 };
            Button btnClose = new Button { Text = Lang.TMulti("a4preview.close", "关闭"), Width = 100, Height = 32 };
            // Print closes the window as soon as DirectPrint returns; email leaves it open so the
            // user can still print or close.
            btnPrint.Click += (s, e) => { A4PrintPreviewHelper.DirectPrint(this, _createDoc); Close(); };
            btnEmail.Click += (s, e) => A4PrintPreviewHelper.DirectSendEmail(this, _createDoc, _clientEmail, _docNo);
            btnClose.Click += (s, e) => Close();
            bar.Controls.AddRange(new Control[] { btnPrint, btnEmail, btnClose });

            // The Fill preview is added before the Top bar, so docking lays out the bar first and
            // the preview takes the space left below it.
            Controls.Add(_preview);
            Controls.Add(bar);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _preview.Document != null) _preview.Document.Dispose();
            base.Dispose(disposing);
        }
    }
}
