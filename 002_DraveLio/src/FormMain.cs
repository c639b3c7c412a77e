/*
 * Prices cart lines for the client currently applied to the invoice and batches the UI refreshes
 * that follow edits. ApplyClientToCartLine sets a line's price, discount and REQ rate from the
 * client fields, and leaves manually edited values alone. RecalcCartLine then derives the gross
 * amount, discount, total and REQ amount, rounding each to two decimals away from zero. Edits call
 * RequestSmoothRefresh, which restarts a 60 ms timer so a burst of changes ends in one summary
 * recalculation, one second-screen update and one temp-cart save. FlushSmoothRefreshNow runs that
 * same work at once if a refresh is still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using QRCoder;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        #region UI Refresh (debounce 50-100ms)
        /// <summary>
        /// Created lazily on first request; it is a WinForms timer, so Tick runs on the UI thread.
        /// </summary>
        private Timer _uiRefreshTimer;
        /// <summary>
        /// Stays true from a request until the refresh runs, so FlushSmoothRefreshNow does nothing
        /// when no refresh is queued.
        /// </summary>
        private volatile bool _uiRefreshPending;
        private const int UiRefreshDebounceMs = 60; // ~50-100ms

        // Cliente actualmente aplicado a la factura (para recalcular el precio en cada recálculo de línea)
        private bool _clientFacturaConREQ;
        /// <summary>
        /// These client flags feed both pricing methods and must be set before lines are applied or
        /// recalculated.
        /// </summary>
        private bool _clientUseVipPrice;
        private decimal _clientDiscountRate;
        private bool _clientFacturaConIVA;
        private bool _clientPrecioConIVA;

        /// <summary>
        /// Aplica a una línea del carrito el precio/descuento/REQ según el cliente activo.
        /// No sobrescribe valores si la línea fue editada manualmente (PriceManualEdited = 1).
        /// </summary>
        private void ApplyClientToCartLine(VirtualCartLine line)
        {
            if (line == null) return;

            // A zero list price falls back to the line's current price, e.g. Price1 0 and Price 5
            // gives price1 5.
            decimal price1 = line.Price1 > 0 ? line.Price1 : line.Price;
            decimal price2 = line.Price2 > 0 ? line.Price2 : line.Price;

            // Precio del cliente: VIP usa Price2 si existe; si no, Price1
            decimal priceClient = _clientUseVipPrice && price2 > 0 ? price2 : price1;
            if (priceClient <= 0) priceClient = line.Price;

            // Precio
            if (line.PriceManualEdited != 1)
            {
                // A manually edited price is kept, but the discount and REQ rate below are still
                // refreshed.
                line.Price = priceClient;
            }

            decimal reqRate;
            // REQ applies only when the invoice has both IVA and REQ; otherwise the rate is zero.
            if (_clientFacturaConIVA && _clientFacturaConREQ)
            {
                reqRate = GetReqRateByIva(line.Tax);
            }
            else
            {
                reqRate = 0;
            }

            // Descuento
            if (line.NoDiscount == 1)
            {
                line.Discount = 0;
                // The manual-edit flag is cleared too, because these products can never hold a
                // discount.
                line.DiscountManualEdited = 0;
            }
            else if (line.DiscountManualEdited != 1)
            {
                // A positive client rate overrides the product's own discount; a client rate of 0
                // falls back to it.
                line.Discount = _clientDiscountRate > 0 ? _clientDiscountRate : line.ProductDiscount;
            }

            line.ReqRate = reqRate;
        }

        private void RecalcCartLine(VirtualCartLine line)
        {
            if (line == null) return;

            decimal qty = line.Qty;
            decimal price = line.Price;
            decimal discount = line.Discount;
            decimal tax = line.Tax;

            // Producto que no admite descuento: forzar 0
            if (line.NoDiscount == 1)
            {
                discount = 0;
                line.Discount = 0;
            }

            // Example: qty 3, price 10.50, discount 10 gives gross 31.50, discount 3.15, total
            // 28.35.
            decimal lineaBruta = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
            decimal descuento = Math.Round(lineaBruta * discount / 100, 2, MidpointRounding.AwayFromZero);
            decimal total = Math.Round(lineaBruta - descuento, 2, MidpointRounding.AwayFromZero);

            decimal reqRate = 0;
            decimal lineaReq = 0;

            bool aplicaIva = _clientFacturaConIVA && tax > 0;

            if (_clientFacturaConIVA && _clientFacturaConREQ)
            {
                // Aplicar REQ cuando la factura es CON IVA y CON REQ, independientemente del tipo de precio
                reqRate = line.ReqRate > 0 ? line.ReqRate : GetReqRateByIva(tax);

                decimal baseReq = total;
                // With IVA-inclusive prices, REQ is computed on the net amount, e.g. total 121 at
                // 21% gives base 100, and REQ 5.2 gives 5.20.
                if (_clientPrecioConIVA && aplicaIva)
                {
                    // Quitar IVA antes de calcular REQ
                    baseReq = Math.Round(total / (1 + tax / 100), 4, MidpointRounding.AwayFromZero);
                }

                lineaReq = Math.Round(baseReq * reqRate / 100, 2, MidpointRounding.AwayFromZero);
            }

            line.ReqRate = reqRate;
            line.LineaReq = lineaReq;
            line.Total = total;
        }
        #endregion

        #region Constructor con parámetros de usuario
        /// <summary>
        /// Uses the signed-in user; a blank full name falls back to the login name and a blank role
        /// to "User".
        /// </summary>
        public FormMain() : this(CurrentUser.UserID,
                     string.IsNullOrWhiteSpace(CurrentUser.FullName) ? CurrentUser.LoginName : CurrentUser.FullName,
                     string.IsNullOrWhiteSpace(CurrentUser.Role) ? "User" : CurrentUser.Role)
        {
        }

        private void InitSmoothRefreshTimer()
        {
            if (_uiRefreshTimer != null) return;

            _uiRefreshTimer = new Timer();
            _uiRefreshTimer.Interval = UiRefreshDebounceMs;
            _uiRefreshTimer.Tick += (s, e) =>
            {
                // Stopping first makes the timer fire once per request burst.
                _uiRefreshTimer.Stop();
                _uiRefreshPending = false;
                CalcSummary();
                // Each step is wrapped on its own so one failure does not skip the save.
                try { UpdateSecondScreenCart(); } catch { }
                try { ScheduleSaveCartTemp(); } catch { }
            };
        }

        private void RequestSmoothRefresh()
        {
            if (IsDisposed) return;
            if (_uiRefreshTimer == null) InitSmoothRefreshTimer();

            _uiRefreshPending = true;
            // Stop then Start restarts the countdown, so three edits 20 ms apart give one refresh
            // 60 ms after the last one.
            _uiRefreshTimer.Stop();
            _uiRefreshTimer.Start();
        }

        private void FlushSmoothRefreshNow()
        {
            if (_uiRefreshPending)
            {
                try { _uiRefreshTimer.Stop(); } catch { }
                _uiRefreshPending = false;
                CalcSummary();
                try { UpdateSecondScreenCart(); } catch { }
                try { ScheduleSaveCartTemp(); } catch { }
            }
        }

        private static void EnableDoubleBuffering(Control c)
        {
            try
            {
                // DoubleBuffered is not public on Control, so reflection sets it; any failure
                // leaves the control unchanged.
                typeof(Control).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.SetValue(c, true, null);
            }
            catch { }
        }
        #endregion
    }
}
