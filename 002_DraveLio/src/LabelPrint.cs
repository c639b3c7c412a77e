/*
 * Prints product labels on the label printer named in local settings. Three public methods fix the
 * label size in millimetres and a kind name, and all pass through Print. Print checks the input
 * and the printer, builds a page the size of the label, and prints qty identical pages, each drawn
 * by DrawLabel. Failures come back as a PrintResult with a message instead of an exception.
 * DrawLabel stacks the name, the price, an optional remark, then the barcode image and its text
 * from top to bottom, switching to points under Mono.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using ZXing;
using ZXing.Common;

namespace DraveLio
{
    /// <summary>
    /// 标签打印机（Local_Settings.ini [Printer] LabelPrinter）：价签 80×40、贴纸 40×25、批发价签 80×60。
    /// 每张标签一页，条码为 CODE128。
    /// </summary>
    public sealed class LabelPrint
    {
        /// <summary>
        /// One shared instance. The private constructor stops any other instance, and the methods
        /// keep no instance state.
        /// </summary>
        public static LabelPrint Instance { get; } = new LabelPrint();

        private LabelPrint()
        {
        }

        public class PrintProduct
        {
            public string Name;
            public string Barcode;
            public decimal Price;
            public string Remark;
        }

        public class PrintResult
        {
            public bool Success;
            public string Message;
        }

        public PrintResult PrintPriceTag(PrintProduct p, int qty)
        {
            return Print(p, qty, 80, 40, "PriceTag");
        }

        public PrintResult PrintSticker(PrintProduct p, int qty)
        {
            return Print(p, qty, 40, 25, "Sticker");
        }

        public PrintResult PrintWholesaleTag(PrintProduct p, int qty)
        {
            return Print(p, qty, 80, 60, "WholesaleTag");
        }

        /// <summary>
        /// kind names the paper size and also steers DrawLabel: PriceTag adds the arrow, Sticker
        /// uses small fonts, and WholesaleTag adds the remark and the largest price font.
        /// </summary>
        private static PrintResult Print(PrintProduct p, int qty, int widthMm, int heightMm, string kind)
        {
            // A null product or a qty of 0 or less fails before any printer setting is read.
            if (p == null || qty <= 0) return new PrintResult { Success = false, Message = "没有要打印的标签" };
            string printer = LocalSettings.Get("Printer", "LabelPrinter", "").Trim();
            if (printer == "") return new PrintResult { Success = false, Message = "未设置标签打印机" };

            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = kind + "_" + p.Barcode;
                    // Checked against the installed list: under Mono an unknown name throws when set.
                    if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer, StringComparer.OrdinalIgnoreCase))
                        return new PrintResult { Success = false, Message = "打印机不存在：" + printer };
                    doc.PrinterSettings.PrinterName = printer;

                    // Hundredths of an inch.
                    int w = (int)Math.Round(widthMm / 0.254), h = (int)Math.Round(heightMm / 0.254);
                    // Millimetres divided by 0.254 give hundredths of an inch: 80 becomes 314.96,
                    // rounded to 315, and 40 becomes 157.48, rounded to 157. These sizes form a
                    // custom paper named after kind.
                    doc.DefaultPageSettings.PaperSize = new PaperSize(kind, w, h);
                    // Margins of 8 on each side are why DrawLabel receives w - 16 and h - 16.
                    doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
                    // StandardPrintController prints without showing a progress dialog.
                    doc.PrintController = new StandardPrintController();

                    // 价签箭头（FormArticulo 保存在 [Etiqueta] flecha）
                    string arrow = kind == "PriceTag" ? LocalSettings.Get("Etiqueta", "flecha", "").Trim() : "";
                    // Counts pages already drawn. With qty 3, HasMorePages is true after pages 1
                    // and 2 and false after page 3.
                    int printed = 0;
                    doc.PrintPage += (s, e) =>
                    {
                        DrawLabel(e.Graphics, p, w - 16, h - 16, kind, arrow);
                        e.HasMorePages = ++printed < qty;
                    };
                    doc.Print();
                }
                // Success means Print returned without throwing.
                return new PrintResult { Success = true, Message = "" };
            }
            catch (Exception ex)
            {
                return new PrintResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// w and h are the printable area in hundredths of an inch.
        /// </summary>
        private static void DrawLabel(Graphics g, PrintProduct p, int w, int h, string kind, string arrow)
        {
            // Mono's printer graphics (CUPS) draws text in points and lines in its page unit, the
            // page is in hundredths of an inch: there all is drawn in points.
            float k = Type.GetType("Mono.Runtime") != null ? 0.72f : 1f;
            // 0.72 turns hundredths of an inch into points, since an inch is 72 points or 100
            // hundredths, so a width of 299 becomes about 215 points.
            if (k != 1f) g.PageUnit = GraphicsUnit.Point;
            // Drawing starts at the 8-unit margin, and y moves down as each part is drawn.
            float x = 8 * k, y = 8 * k, fw = w * k, fh = h * k;
            bool small = kind == "Sticker";
            float nameSize = small ? 6f : 10f;
            // Price font: 10 on stickers, 24 on wholesale tags, 20 on price tags.
            float priceSize = small ? 10f : kind == "WholesaleTag" ? 24f : 20f;

            using (Font fName = new Font("Arial", nameSize, FontStyle.Bold))
            using (Font fPrice = new Font("Arial", priceSize, FontStyle.Bold))
            using (Font fSmall = new Font("Arial", small ? 5f : 7f))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            {
                // A layout height of 0 lets long names wrap (a fixed height clips them under Mono).
                g.DrawString(p.Name ?? "", fName, Brushes.Black, new RectangleF(x, y, fw, 0), center);
                // Measuring at width fw includes wrapped lines, so the price starts below the
                // whole name.
                y += g.MeasureString(p.Name ?? "", fName, (int)fw).Height;

                // Two decimals in the current culture's format, followed by the arrow only when
                // one is set.
                string price = p.Price.ToString("0.00") + (arrow != "" ? " " + arrow : "");
                g.DrawString(price, fPrice, Brushes.Black, new RectangleF(x, y, fw, 0), center);
                y += fPrice.GetHeight(g);

                if (kind == "WholesaleTag" && !string.IsNullOrWhiteSpace(p.Remark))
                {
                    g.DrawString(p.Remark, fSmall, Brushes.Black, new RectangleF(x, y, fw, 0), center);
                    y += fSmall.GetHeight(g);
                }

                // Without a barcode, the label ends after the price or remark.
                if (string.IsNullOrWhiteSpace(p.Barcode)) return;
                float textH = fSmall.GetHeight(g);
                // The bars fill from y down to the bottom of the printable area, fh + 8k, minus
                // one text line, with a floor of 6k when the text above is tall. Without Mono on a
                // price tag, fh is 141 and the bottom is 149, so y 70 with textH 11 gives a barH
                // of 68.
                float barH = Math.Max(6 * k, fh + 8 * k - y - textH);
                var writer = new BarcodeWriter
                {
                    Format = BarcodeFormat.CODE_128,
                    Options = new EncodingOptions { Width = (int)fw, Height = (int)barH, PureBarcode = true, Margin = 0 }
                };
                // The trimmed code is rendered at fw by barH pixels and drawn into the same box.
                using (Bitmap bmp = writer.Write(p.Barcode.Trim()))
                    g.DrawImage(bmp, x, y, fw, barH);
                // The readable code goes directly under the bars.
                g.DrawString(p.Barcode.Trim(), fSmall, Brushes.Black, new RectangleF(x, y + barH, fw, 0), center);
            }
        }
    }
}
