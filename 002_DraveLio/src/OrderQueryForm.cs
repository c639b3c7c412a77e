/*
 * Opens a read-only view of one finished sale. It looks up the newest header row carrying the
 * given sale number, shows its time and grand total in a top label, and binds the grid to that
 * sale's detail lines in line order. A missing sale and any database error end up as text in the
 * label instead of leaving the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 查看一张已结单据（SalesHeader 抬头 + SalesDetail 明细），由主界面「上一单」标签打开。
    /// </summary>
    public class OrderQueryForm : Form
    {
        public OrderQueryForm(string orderNumber)
        {
            Text = Lang.TMulti("orderquery.title", "订单查询") + " " + orderNumber;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 460);
            Font = new Font("Segoe UI", 10f);
            MinimizeBox = false;

            var lblHead = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8), Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
            var dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // The fill grid is added before the top label, so docking gives the label its strip
            // first and the grid only the space that is left.
            Controls.Add(dgv);
            Controls.Add(lblHead);

            try
            {
                string connStr = DbConfig.GetConnectionString();
                var h = SalesCart.Query(connStr, "SELECT TOP 1 SalesID, SalesDateTime, GrandTotal FROM SalesHeader WHERE SalesNo = @no ORDER BY SalesID DESC", p => p.AddWithValue("@no", orderNumber ?? ""));
                // With no matching header the grid stays empty and the label names the number that
                // was not found.
                if (h.Rows.Count == 0)
                {
                    lblHead.Text = Lang.TMulti("orderquery.not_found", "未找到该订单：") + orderNumber;
                    return;
                }
                lblHead.Text = orderNumber + "    " + Convert.ToDateTime(h.Rows[0]["SalesDateTime"]).ToString("yyyy-MM-dd HH:mm")
                    + "    " + Lang.TMulti("orderquery.total", "合计") + ": " + Convert.ToDecimal(h.Rows[0]["GrandTotal"]).ToString("0.00");
                dgv.DataSource = SalesCart.Query(connStr, @"SELECT ProductName, Qty, UnitPrice, DiscountRate, TaxRate, LineTotal
FROM SalesDetail WHERE SalesID = @id ORDER BY OrderNo", p => p.AddWithValue("@id", h.Rows[0]["SalesID"]));
            }
            catch (Exception ex)
            {
                // Any database or conversion error is shown in the header label, so the window
                // still opens.
                lblHead.Text = ex.Message;
            }
        }
    }
}
