/*
 * Thin static wrappers for receipt-printer jobs. Each method passes its arguments unchanged to the
 * matching Ticket method of A4PrintService, which builds and prints the document, so this class
 * keeps no state and needs no call order. Callers get reprints of the last or a given sale, gift,
 * quote and voucher tickets, sales-flow and daily-summary reports, a text summary of the last
 * order, and the cash-drawer pulse. Only OpenCashDrawer catches errors; every other method lets
 * exceptions from the printing layer reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 小票打印机（80/58mm）上的单据与报表。内容由 A4PrintService 的同一套读取逻辑与收据语言文件生成。
    /// </summary>
    public static class ReceiptPrintService
    {
        public static void ReprintLastOrder(string connStr)
        {
            A4PrintService.TicketReprintLastOrder(connStr);
        }

        public static void ReprintReceipt(string connStr, string salesNo, string cashier, int clientId, DateTime saleTime)
        {
            A4PrintService.TicketReprintReceipt(connStr, salesNo, cashier, clientId, saleTime);
        }

        public static void PrintGiftReceipt(string connStr, string salesNo, string cashier, DateTime saleTime, string giftNo)
        {
            A4PrintService.TicketGiftReceipt(connStr, salesNo, cashier, saleTime, giftNo);
        }

        public static void PrintQuoteReceipt(string connStr, DataGridView dgvCart, decimal subtotalNet, decimal taxTotal, decimal total,
            string cashier, decimal discRate, decimal discAmount, int clientId)
        {
            A4PrintService.TicketQuoteReceipt(connStr, dgvCart, subtotalNet, taxTotal, total, cashier, discRate, discAmount, clientId);
        }

        public static void PrintVale(string connStr, string valeCode, decimal amount, string remark)
        {
            A4PrintService.TicketVale(connStr, valeCode, amount, remark);
        }

        /// <summary>
        /// The (salesNo, total) pairs are already chosen by the caller; this method does not look
        /// them up.
        /// </summary>
        public static void PrintSalesFlow(string connStr, DateTime fromDate, DateTime toDate, List<(string salesNo, decimal total)> list)
        {
            A4PrintService.TicketSalesFlow(connStr, fromDate, toDate, list);
        }

        public static void PrintDailySummary(string connStr, DateTime fromDate, DateTime toDate, bool includeExcluded, int userScope)
        {
            A4PrintService.TicketDailySummary(connStr, fromDate, toDate, includeExcluded, userScope);
        }

        public static void PrintDailySummaryPayCompact(string connStr, DateTime fromDate, DateTime toDate)
        {
            A4PrintService.TicketDailySummaryPayCompact(connStr, fromDate, toDate);
        }

        public static void PrintDailySummaryTaxCompact(string connStr, DateTime fromDate, DateTime toDate)
        {
            A4PrintService.TicketDailySummaryTaxCompact(connStr, fromDate, toDate);
        }

        /// <summary>
        /// Returns the summary as text instead of printing it.
        /// </summary>
        public static string GetLastOrderSummaryText(string connStr)
        {
            return A4PrintService.TicketLastOrderSummaryText(connStr);
        }

        /// <summary>
        /// The caller gets no signal when the drawer fails, because the exception is discarded
        /// here.
        /// </summary>
        public static void OpenCashDrawer()
        {
            // 钱箱失败不影响收银
            try { A4PrintService.TicketOpenCashDrawer(); } catch { }
        }
    }
}
