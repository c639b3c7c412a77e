/*
 * Polls a scale for a nonzero weight and reports progress to an optional weighing window. The main
 * form's auto-weigh flow reads a weight, then on the UI thread closes that window and either
 * writes the weight into a cart row or falls back to a manual quantity prompt. A small dialog lets
 * the user choose whether checkout prints a ticket or an A4 page by default.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        internal static async Task<decimal?> TryReadAutoStableKgAsync(Scale_ZFOC_RS scale, string stageErr, FormWeighAuto wf, int noCommunicationTimeoutMs)
        {
            if (scale == null)
            {
                // With no scale, the caller's stage error (or a generic "not ready" text) is
                // shown, and the method returns null without polling.
                try { wf?.SetStatus(stageErr ?? Lang.TMulti("main_095", "电子秤未就绪")); } catch { }
                return null;
            }

            try
            {
                wf?.SetStatus(Lang.TMulti("main_094", "请放上商品，等待称重..."));
            }
            catch { }

            // The timeout clock starts once, here, and is never reset inside the loop.
            var restartAt = DateTime.Now;
            var hasCommunication = false;

            while (true)
            {
                var onUnstable = false;
                string pickErr = "";
                string pickRaw = "";
                decimal? w = null;
                try
                {
                    // A throwing read counts the same as no reading for this poll.
                    w = scale.ReadWeightKg(out onUnstable, out pickErr, out pickRaw);
                }
                catch
                {
                    w = null;
                }

                // Any value, even zero, proves the scale is talking, and from then on the timeout
                // below no longer applies.
                if (w.HasValue)
                    hasCommunication = true;

                try
                {
                    // The window is refreshed on every poll, including polls with no value, so it
                    // shows live readings and errors.
                    wf?.SetWeight(w, onUnstable, pickErr);
                }
                catch { }

                // A zero reading means nothing is on the scale yet, so polling continues. Any
                // other value is returned at once, whatever the unstable flag says, and negative
                // values are returned too.
                if (w.HasValue && w.Value != 0m)
                    return w.Value;

                // A timeout of zero or less waits forever. With a 3000 ms timeout and no value
                // ever read, the loop gives up after roughly 25 polls of 120 ms plus read time.
                if (!hasCommunication && noCommunicationTimeoutMs > 0)
                {
                    var elapsed = DateTime.Now - restartAt;
                    if (elapsed.TotalMilliseconds >= noCommunicationTimeoutMs)
                    {
                        try { wf?.SetStatus(Lang.TMulti("main_095", "电子秤未就绪")); } catch { }
                        return null;
                    }
                }

                await Task.Delay(120);
            }
        }

        private async Task ProcessAutoWeighFlowAsync(int productId, bool requireStableForRules, FormWeighAuto wf, int noCommunicationTimeoutMs, int cartRow)
        {
            decimal? kg = null;
            try
            {
                // If the read throws, kg stays null, which leads to the manual prompt below.
                kg = await ReadStableWeightKgAsync(1800, wf);
            }
            catch
            {
                kg = null;
            }

            try
            {
                // The row update has to run on the UI thread, so it is queued with BeginInvoke. A
                // disposed form is skipped.
                if (!IsDisposed)
                {
                    BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            try { wf?.Close(); } catch { }
                            try { wf?.Dispose(); } catch { }

                            // Only a positive weight fills the row. The row is recalculated before
                            // the cart is saved and the display refreshed, and the remark step
                            // runs last.
                            if (kg.HasValue && kg.Value > 0m)
                            {
                                SetCartRowQty(cartRow, kg.Value);
                                RecalcRow(cartRow);
                                ScheduleSaveCartTemp();
                                RequestSmoothRefresh();
                                try { TriggerRemarkIfNeeded(productId, cartRow); } catch { }
                            }
                            else
                            {
                                // When there is no usable weight, the user enters the quantity by
                                // hand.
                                PromptWeightQuantityThenRemark(productId, cartRow);
                            }
                        }
                        catch
                        {
                            // A failure anywhere in the update also falls back to the manual
                            // prompt.
                            try { PromptWeightQuantityThenRemark(productId, cartRow); } catch { }
                        }
                    }));
                }
            }
            catch
            {
                // Reached if BeginInvoke itself fails, so the weighing window is still closed.
                try { wf?.Close(); } catch { }
                try { wf?.Dispose(); } catch { }
            }
        }
    }

    public class FormCheckoutPrintDefault : Form
    {

        private RadioButton rbTicket;
        private RadioButton rbA4;

        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Set only when OK is clicked; after Cancel it keeps its default of false.
        /// </summary>
        public bool UseA4 { get; private set; }

        public FormCheckoutPrintDefault(bool currentUseA4)
        {
            this.Text = Lang.TMulti("main_105", "默认打印设置");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(340, 190);
            this.Font = new Font("Segoe UI", 10);

            Label lb = new Label
            {
                Text = Lang.TMulti("main_106", "结账后默认打印："),
                AutoSize = false,
                Location = new Point(16, 16),
                Size = new Size(310, 24),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            rbTicket = new RadioButton
            {
                Text = Lang.TMulti("main_107", "小票（Ticket）"),
                Location = new Point(22, 55),
                AutoSize = true
            };

            rbA4 = new RadioButton
            {
                Text = Lang.TMulti("main_108", "大票（A4）"),
                Location = new Point(22, 85),
                AutoSize = true
            };

            // The radio buttons start out matching the current setting, so exactly one is
            // selected.
            rbA4.Checked = currentUseA4;
            rbTicket.Checked = !currentUseA4;

            btnOk = new Button
            {
                Text = Lang.TMulti("common.ok", "确定"),
                Width = 110,
                Height = 34,
                Location = new Point(90, 135)
            };

            btnOk.Click += (s, e) =>
            {
                UseA4 = rbA4.Checked;
                this.DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel = new Button
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Width = 110,
                Height = 34,
                Location = new Point(210, 135)
            };

            btnCancel.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.Add(lb);
            Controls.Add(rbTicket);
            Controls.Add(rbA4);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            // Enter triggers OK and Esc triggers Cancel.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
    }
}
