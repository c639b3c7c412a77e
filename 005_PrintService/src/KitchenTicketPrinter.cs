/*
 * Prints kitchen tickets for one queued kitchen task on one Windows printer through System.Drawing
 * printing. Print rejects missing input and has PrepareItems merge, split and sort the items. It
 * then calls PrintTicket once, or once per item in mode 2. PrintTicket takes its text lines from
 * BuildLines, measures them on an off-screen bitmap to size one page as tall as the ticket, and
 * draws them in the PrintPage handler. Title text, font name and font sizes come from
 * PrintTemplateCache, with built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace PrintService
{
    internal static class KitchenTicketPrinter
    {
        // Cut at the paper edge rather than wrapped (see NoWrap below).
        private static readonly string Separator = new string('-', 48);

        /// <summary>
        /// One printable row. Big selects the larger bold font and Center centers the row. A
        /// separator row is recognised by comparing its text with Separator.
        /// </summary>
        private class TicketLine
        {
            public string Text;
            public bool Big;
            public bool Center;
        }

        /// <summary>
        /// Prints the task's items to target.PrinterName. Mode 2 prints one ticket per item line,
        /// any other mode prints all items on one ticket. An unknown printer throws, and the caller
        /// decides what to do with the error.
        /// </summary>
        public static void Print(KitchenTask task, PrintTarget target, int paperType, int printMode, PrintSettings settings)
        {
            // A missing task, target or printer name returns silently. Only an unknown printer
            // name throws, later in PrintTicket.
            if (task == null || target == null || string.IsNullOrWhiteSpace(target.PrinterName)) return;
            // Null settings mean the defaults: order-sequence sort, with no merging, no splitting
            // and no address.
            settings = settings ?? new PrintSettings();

            List<KitchenTaskItem> items = PrepareItems(task.Items, settings);
            if (items.Count == 0) return;

            // Mode 2 prints one ticket per prepared item, so merging and splitting decide the
            // ticket count. With splitting on, a line of 3 portions gives three tickets.
            if (printMode == 2)
            {
                foreach (var item in items)
                    PrintTicket(task, target, paperType, new List<KitchenTaskItem> { item }, settings);
            }
            else
            {
                PrintTicket(task, target, paperType, items, settings);
            }
        }

        /// <summary>
        /// Merges equal lines (same product, names and options) by adding their quantities, splits
        /// lines into single units when asked, then sorts by the kitchen sort mode.
        /// </summary>
        private static List<KitchenTaskItem> PrepareItems(List<KitchenTaskItem> source, PrintSettings settings)
        {
            // Null entries are dropped and a null list becomes empty, so later steps need no null
            // checks on items.
            var items = (source ?? new List<KitchenTaskItem>()).Where(x => x != null).ToList();

            if (settings.MergeSameKitchenItems)
            {
                // The key joins product id, both names and options with "|". For example, two
                // lines of product 7 "Rice" with Qty 1 and 2 become one line with Qty 3. The
                // merged line keeps the first line's DetailId, OrderNo and category, and these
                // then drive the sort.
                items = items
                    .GroupBy(x => x.ProductId + "|" + x.ProductName + "|" + x.ProductName2 + "|" + x.Opt)
                    .Select(g =>
                    {
                        // The line is cloned so that overwriting Qty does not change the caller's
                        // task items.
                        KitchenTaskItem first = CloneItem(g.First());
                        first.Qty = g.Sum(x => x.Qty);
                        return first;
                    })
                    .ToList();
            }

            if (settings.SplitKitchenItemsByQty)
            {
                // 3 becomes three lines of 1; 2.5 becomes 1, 1 and 0.5.
                var split = new List<KitchenTaskItem>();
                foreach (var item in items)
                {
                    // A Qty of 1 or less, including zero or a negative value, stays as one line
                    // with its own Qty, because the loop runs only while more than 1 is left.
                    decimal left = item.Qty;
                    while (left > 1)
                    {
                        KitchenTaskItem one = CloneItem(item);
                        one.Qty = 1;
                        split.Add(one);
                        left -= 1;
                    }
                    KitchenTaskItem rest = CloneItem(item);
                    rest.Qty = left;
                    split.Add(rest);
                }
                items = split;
            }

            // Mode 2 sorts by product name and mode 3 by category order, then category name. Ties,
            // and every other mode, fall back to order number and then detail id.
            switch (settings.KitchenSortMode)
            {
                case 2:
                    return items.OrderBy(x => x.ProductName ?? string.Empty, StringComparer.CurrentCulture)
                        .ThenBy(x => x.OrderNo).ThenBy(x => x.DetailId).ToList();
                case 3:
                    return items.OrderBy(x => x.CategorySortOrder)
                        .ThenBy(x => x.CategoryName ?? string.Empty, StringComparer.CurrentCulture)
                        .ThenBy(x => x.OrderNo).ThenBy(x => x.DetailId).ToList();
                default:
                    return items.OrderBy(x => x.OrderNo).ThenBy(x => x.DetailId).ToList();
            }
        }

        /// <summary>
        /// Copies every KitchenTaskItem property. A property added to the item class must also be
        /// added here, or merged and split lines will lose it.
        /// </summary>
        private static KitchenTaskItem CloneItem(KitchenTaskItem item)
        {
            return new KitchenTaskItem
            {
                DetailId = item.DetailId,
                OrderNo = item.OrderNo,
                ProductId = item.ProductId,
                Qty = item.Qty,
                User = item.User,
                ProductName = item.ProductName,
                ProductName2 = item.ProductName2,
                Opt = item.Opt,
                CategoryId = item.CategoryId,
                CategoryName = item.CategoryName,
                CategorySortOrder = item.CategorySortOrder
            };
        }

        private static List<TicketLine> BuildLines(KitchenTask task, List<KitchenTaskItem> items, PrintSettings settings)
        {
            var lines = new List<TicketLine>();
            // add appends a row from its text, its big-font flag and its centering flag, in that
            // order.
            Action<string, bool, bool> add = (text, big, center) => lines.Add(new TicketLine { Text = text, Big = big, Center = center });

            add(PrintTemplateCache.Get("KitchenTitle", "厨房单"), true, true);
            // The header holds the centered title, the optional group, the table in the big font,
            // and then the zone, hold number, sales number and user. Zero ids and blank names are
            // left out.
            if (!string.IsNullOrWhiteSpace(task.GroupName)) add("[" + task.GroupName.Trim() + "]", false, true);
            add("台号：" + (task.DeskName ?? string.Empty), true, false);
            if (!string.IsNullOrWhiteSpace(task.ZonaName)) add("区域：" + task.ZonaName, false, false);
            if (task.HoldId > 0) add("单号：" + task.HoldId, false, false);
            if (task.SalesId > 0) add("销售单：" + task.SalesId, false, false);
            if (!string.IsNullOrWhiteSpace(task.UserName)) add("点单：" + task.UserName, false, false);
            // OrderTime is printed as given, and when it is blank the queue time is formatted
            // instead.
            add("时间：" + (string.IsNullOrWhiteSpace(task.OrderTime) ? task.QueueTime.ToString("yyyy-MM-dd HH:mm:ss") : task.OrderTime), false, false);
            // The delivery address is printed in the big font only when the setting is on and the
            // address is not blank.
            if (settings.PrintDomicilioAddressOnKitchenTicket && !string.IsNullOrWhiteSpace(task.DomicilioKitchenAddress))
                add("地址：" + task.DomicilioKitchenAddress, true, false);
            add(Separator, false, false);

            foreach (var item in items)
            {
                // Qty shows up to three decimals without trailing zeros, so 1 prints as "1" and
                // 0.5 as "0.5".
                add(item.Qty.ToString("0.###") + " x " + (item.ProductName ?? string.Empty), true, false);
                if (!string.IsNullOrWhiteSpace(item.ProductName2)) add("    " + item.ProductName2, false, false);
                if (!string.IsNullOrWhiteSpace(item.Opt)) add("    * " + item.Opt, false, false);
            }

            add(Separator, false, false);
            // The footer stamps the local print time, so a reprint of the same task differs here.
            add("打印：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, false);
            return lines;
        }

        private static void PrintTicket(KitchenTask task, PrintTarget target, int paperType, List<KitchenTaskItem> items, PrintSettings settings)
        {
            List<TicketLine> lines = BuildLines(task, items, settings);

            string fontName = PrintTemplateCache.Get("FontName", "SimSun");
            // Both fonts are created for each ticket and disposed after printing. Missing template
            // keys give SimSun at 9 and 12 points.
            using (var font = new Font(fontName, PrintTemplateCache.GetFloat("FontSize", 9f)))
            using (var bigFont = new Font(fontName, PrintTemplateCache.GetFloat("BigFontSize", 12f), FontStyle.Bold))
            using (var doc = new PrintDocument())
            {
                doc.DocumentName = "Kitchen_" + task.QueueId;
                // StandardPrintController prints without the progress dialog that PrintDocument
                // shows by default.
                doc.PrintController = new StandardPrintController();
                doc.PrinterSettings.PrinterName = target.PrinterName;
                // An unknown printer name makes IsValid false and throws before any job is sent.
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidOperationException("打印机不存在：" + target.PrinterName);
                // Copies is clamped to 1..32767, so a zero, negative or oversized value still fits
                // the short field.
                doc.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(short.MaxValue, target.Copies));

                // Widths in hundredths of an inch: 80 mm paper prints 72 mm, 40 mm paper 36 mm.
                int paperWidth = paperType == 40 ? 157 : 315;
                int printWidth = paperType == 40 ? 142 : 283;
                // The margin is half the difference between paper and print width: (315-283)/2 =
                // 16 on 80 mm paper, and (157-142)/2 = 7 on 40 mm paper because integer division
                // truncates. Any paperType other than 40 uses the 80 mm sizes.
                int margin = (paperWidth - printWidth) / 2;

                // The bitmap is measured in hundredths of an inch, the unit of printer graphics, so
                // the page can be made as tall as the ticket (one long page; a roll printer cuts
                // once).
                float ticketHeight = 0;
                using (var bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.PageUnit = GraphicsUnit.Inch;
                    g.PageScale = 0.01f;
                    // Each line is measured wrapped at printWidth, so a long name that wraps adds
                    // its extra rows to the height.
                    foreach (var line in lines)
                        ticketHeight += g.MeasureString(line.Text, line.Big ? bigFont : font, printWidth).Height;
                }

                // Both margins and 20 extra hundredths are added. For example, a measured 412.3
                // gives 413 + 32 + 20 = 465 on 80 mm paper.
                int paperHeight = (int)Math.Ceiling(ticketHeight) + margin * 2 + 20;
                doc.DefaultPageSettings.PaperSize = new PaperSize("Kitchen" + paperType, paperWidth, paperHeight);
                doc.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);

                doc.PrintPage += (s, e) =>
                {
                    // Mono's printer graphics (CUPS) draws in points while page sizes and measured
                    // text are in hundredths of an inch, so text positions are converted there.
                    float k = Type.GetType("Mono.Runtime") != null ? 0.72f : 1f;
                    // The margin origin and width are scaled by k, so a left margin of 16 becomes
                    // 11.52 points under Mono.
                    float x = e.MarginBounds.Left * k;
                    float y = e.MarginBounds.Top * k;
                    float w = printWidth * k;
                    using (var center = new StringFormat { Alignment = StringAlignment.Center })
                    using (var left = new StringFormat { Alignment = StringAlignment.Near })
                    using (var noWrap = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        foreach (var line in lines)
                        {
                            Font f = line.Big ? bigFont : font;
                            // A layout height of 0 leaves the height open, so no wrapped line is
                            // dropped.
                            e.Graphics.DrawString(line.Text, f, Brushes.Black, new RectangleF(x, y, w, 0), line.Text == Separator ? noWrap : line.Center ? center : left);
                            // The advance is measured at the unscaled printWidth and then scaled,
                            // so it matches the heights used to size the page.
                            y += e.Graphics.MeasureString(line.Text, f, printWidth).Height * k;
                        }
                    }
                    // All rows go on a single page, whose height was already sized to fit them.
                    e.HasMorePages = false;
                };

                // Exceptions thrown while printing propagate to the caller of Print.
                doc.Print();
            }
        }
    }
}
