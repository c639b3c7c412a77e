/*
 * Runs sale and payment operations on a networked cash machine through its HTTP query interface,
 * using connection settings read from an INI file next to the executable. Each operation follows a
 * fixed order: start it and get an id, acknowledge that id, poll its state until the device
 * reports F or C, then finish it with type 1 and mark it imported. Every protocol step builds a
 * query dictionary and sends it through the generic Call, which does a GET, deserializes the JSON
 * reply and returns a (success, message, body) tuple; the step helpers treat any reply code other
 * than 1 as failure. ExecuteSaleWithStatusWindow runs the same flow on a worker thread while a
 * modal status window shows progress and passes the operator's cancel request back into the poll
 * loop. Amounts travel as integer cents, so a euro amount is rounded once, on entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// CashDro 实现（按厂商协议）
// 参考文档重点：
// 1) startOperationId 返回 operationId
// 2) acknowledgeOperationId 必须调用，否则 askOperation 可能只返回 OPERATION_ID_REQUEST_MISSING
// 3) askOperation 轮询 state/total/totalin/totalout
// 4) finishOperation(type=1) 才是"完成/接受"；type=2 是取消
// 5) setOperationImported 用于把操作对账标记为 imported
//
namespace DraveLio
{
    /// <summary>
    /// No state is kept between calls except the fixed INI path; the euro entry points re-read the
    /// settings on every call, so INI edits apply from the next operation onwards.
    /// </summary>
    public static class CashDro
    {
        // -------------------------
        // ini path
        // -------------------------
        private static readonly string _iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");

        // -------------------------
        // DTO
        // -------------------------
        public class CashDroConfig
        {
            /// <summary>
            /// True only when the INI holds exactly 1; both euro entry points return a failed
            /// result without contacting the device otherwise.
            /// </summary>
            public bool Enabled;
            public string Username;
            /// <summary>
            /// Username and Password go out as the name and password query parameters of every
            /// request, next to the operation name.
            /// </summary>
            public string Password;
            /// <summary>
            /// May be a bare host; NormalizeBaseUrl supplies the scheme, the service path and the
            /// trailing "?".
            /// </summary>
            public string BaseUrl;

            // 默认 terminal1 / Cashier
            public string PosId = "terminal1";
            /// <summary>
            /// Overwritten by LoadConfig from the INI and, for a single call, by the posId/posUser
            /// arguments of the euro entry points.
            /// </summary>
            public string PosUser = "Cashier";
        }

        /// <summary>
        /// Outcome of one operation; on failure Success is false and ErrorMessage carries the
        /// reason, with the exact text "CANCELLED" used as a marker that the status window tests
        /// for.
        /// </summary>
        public class CashDroSaleResult
        {
            public bool Success;
            public string ErrorMessage;
            /// <summary>
            /// Stays null when startOperation produced no id, or when an exception was caught
            /// before an id could be recorded.
            /// </summary>
            public string OperationId;

            /// <summary>
            /// All three totals come from string fields in the device reply via ParseInt, so a
            /// missing or unparsable value shows up here as 0.
            /// </summary>
            public int Total;      // 总金额（分）
            public int TotalIn;    // 已投入（分）
            public int TotalOut;   // 已找零/出钞（分）
            /// <summary>
            /// On a cancel requested by the caller this is set to "C" directly, without asking the
            /// device for its final state.
            /// </summary>
            public string State;   // O=开始, P=进行, F=完成, C=取消

            public override string ToString()
            {
                return $"Success={Success}, OpId={OperationId}, State={State}, Total={Total}, In={TotalIn}, Out={TotalOut}, Err={ErrorMessage}";
            }
        }

        // -------------------------
        // UI + Payment
        // -------------------------
        public static CashDroSaleResult ExecuteSaleWithStatusWindow(
            IWin32Window owner,
            decimal amountEur,
            string posId = null,
            string posUser = null,
            string aliasId = null,
            int pollIntervalMs = 400,
            int pollTimeoutMs = 600000
        )
        {
            // LoadConfig never returns null; a missing INI file or a read error yields
            // Enabled=false, which ends up here.
            CashDroConfig cfg = LoadConfig();
            if (cfg == null || !cfg.Enabled)
            {
                return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.not_enabled", "CashDro 未启用（[CASHDRO] Enabled!=1）") };
            }

            // Changes only this call's config object, because LoadConfig builds a new one on every
            // call.
            if (!string.IsNullOrWhiteSpace(posId)) cfg.PosId = posId;
            if (!string.IsNullOrWhiteSpace(posUser)) cfg.PosUser = posUser;

            // Example: 12.345 EUR becomes 1234.5, rounded away from zero to 1235 cents.
            int amountCents = ToCents(amountEur);

            // Written by the worker thread and read only after ShowDialog returns, which means
            // after the window has closed.
            CashDroSaleResult finalRes = null;

            // The form is disposed once the dialog closes; the IsDisposed checks inside the worker
            // stop late callbacks from touching it.
            using (FormCashDroStatus statusForm = new FormCashDroStatus())
            {
                statusForm.TopMost = true;
                // Initial display: the requested amount, nothing inserted, nothing returned, and
                // the placeholder state "-".
                statusForm.UpdateAmounts(amountEur, 0m, 0m, "-");

                // The blocking protocol runs here so that the UI thread stays free to pump the
                // modal dialog and read the cancel button.
                Thread workerThread = new Thread(() =>
                {
                    try
                    {
                        // Progress arrives in cents and is divided by 100 for display; BeginInvoke
                        // queues the update on the UI thread without making the poll loop wait.
                        finalRes = ExecuteSaleCents(cfg, amountCents, aliasId, pollIntervalMs, pollTimeoutMs, (tin, tout, state) =>
                        {
                            try
                            {
                                // Exceptions while updating the window are swallowed so a closing
                                // window cannot abort a sale that is already running on the
                                // device.
                                if (statusForm.IsDisposed) return;
                                statusForm.BeginInvoke((Action)(() =>
                                {
                                    statusForm.UpdateAmounts(amountEur, tin / 100m, tout / 100m, state);
                                }));
                            }
                            catch { }
                        }, () =>
                        {
                            // Called from the worker thread on each poll; an exception while
                            // reading the flag counts as no cancel.
                            try { return statusForm.CancelRequested; }
                            catch { return false; }
                        });

                        try
                        {
                            // Posting the final status is what leads the window to close; until it
                            // closes, ShowDialog does not return.
                            if (!statusForm.IsDisposed)
                            {
                                statusForm.BeginInvoke((Action)(() =>
                                {
                                    // Three outcomes: success gives MarkDone, the exact
                                    // "CANCELLED" marker gives MarkCancelled, and anything else,
                                    // including a null result, gives MarkFailed with "Error" as
                                    // the fallback text.
                                    if (finalRes != null && finalRes.Success) statusForm.MarkDone();
                                    else if (finalRes != null && finalRes.ErrorMessage == "CANCELLED") statusForm.MarkCancelled();
                                    else statusForm.MarkFailed(finalRes?.ErrorMessage ?? "Error");
                                    statusForm.CloseLater(600);
                                }));
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // Catches exceptions raised outside ExecuteSaleCents' own handler, so the
                        // caller still gets a message instead of a null result.
                        finalRes = new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.exception_prefix", "CashDro 异常：") + ex.Message };

                        try
                        {
                            if (!statusForm.IsDisposed)
                            {
                                statusForm.BeginInvoke((Action)(() =>
                                {
                                    statusForm.MarkFailed(finalRes.ErrorMessage);
                                    statusForm.CloseLater(800);
                                }));
                            }
                        }
                        catch { }
                    }
                });

                // A background thread does not keep the process alive if the application exits
                // while the device is still being polled.
                workerThread.IsBackground = true;
                // Starts once the window has its handle: a fast failure's BeginInvoke would otherwise be lost and the window stay open.
                statusForm.Shown += (s, e) => workerThread.Start();

                // Blocks until the status window closes; the worker is started from the Shown
                // handler during this call.
                statusForm.ShowDialog(owner);
            }

            // finalRes is null only if the window closed before the worker assigned a result, for
            // example while polling was still running; the caller then gets a generic failure.
            return finalRes ?? new CashDroSaleResult
            {
                Success = false,
                ErrorMessage = Lang.TMulti("cashdro.no_result", "CashDro 未返回结果")
            };
        }

        /// <summary>
        /// Same flow without a window: there is no progress display and no cancel, so the calling
        /// thread blocks until the device ends the operation, a step fails or the poll timeout
        /// passes.
        /// </summary>
        public static CashDroSaleResult ExecuteSale(decimal amountEur, string posId = null, string posUser = null, string aliasId = null, int pollIntervalMs = 400, int pollTimeoutMs = 600000)
        {
            CashDroConfig cfg = LoadConfig();
            if (cfg == null || !cfg.Enabled)
            {
                return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.not_enabled", "CashDro 未启用（[CASHDRO] Enabled!=1）") };
            }

            if (!string.IsNullOrWhiteSpace(posId)) cfg.PosId = posId;
            if (!string.IsNullOrWhiteSpace(posUser)) cfg.PosUser = posUser;

            int amountCents = ToCents(amountEur);
            // With no cancel callback, only states F or C, a failed step or pollTimeoutMs can end
            // the poll loop.
            return ExecuteSaleCents(cfg, amountCents, aliasId, pollIntervalMs, pollTimeoutMs);
        }

        /// <summary>
        /// Core sale flow on an amount already in cents; a failing step returns at once with the
        /// OperationId obtained so far. Every exception is caught and turned into a failed result,
        /// so this method does not throw to its callers.
        /// </summary>
        public static CashDroSaleResult ExecuteSaleCents(
            CashDroConfig cfg,
            int amountCents,
            string aliasId = null,
            int pollIntervalMs = 400,
            int pollTimeoutMs = 600000,
            Action<int, int, string> onProgress = null,
            Func<bool> isCancelRequested = null
        )
        {
            try
            {
                // 1) startOperation (type=4 销售)
                string operationId = StartSaleOperation(cfg, amountCents, aliasId);
                // StartSaleOperation reduces a transport error, a reply code other than 1 and a
                // missing id all to null or an empty string, so the specific cause does not reach
                // this message.
                if (string.IsNullOrEmpty(operationId))
                {
                    return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.start_no_opid", "startOperation 未返回 operationId") };
                }

                // 2) acknowledgeOperationId（强制调用）
                var ack = AcknowledgeOperation(cfg, operationId);
                // Item1 is the success flag and Item2 the device's errorMessage or the transport
                // error text.
                if (!ack.Item1)
                {
                    return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.ack_fail_prefix", "acknowledgeOperationId 失败：") + ack.Item2 };
                }

                // 3) askOperation 轮询
                var start = Environment.TickCount;
                // Declared outside the loop so that the last reply is still available after the
                // break.
                AskOperationResponse ask = null;

                while (true)
                {
                    // 外部取消：优先取消（type=2）
                    if (isCancelRequested != null && isCancelRequested())
                    {
                        // The cancel request's result and any exception are ignored, so the caller
                        // gets CANCELLED whatever the device answers.
                        try { FinishOperation(cfg, operationId, 2); } catch { }
                        // Totals are not filled in on this path and stay at 0.
                        return new CashDroSaleResult
                        {
                            Success = false,
                            OperationId = operationId,
                            ErrorMessage = "CANCELLED",
                            State = "C"
                        };
                    }

                    var askRes = AskOperation(cfg, operationId);
                    // A single failed poll ends the flow with no retry, and no finishOperation is
                    // sent for the operation.
                    if (!askRes.Item1)
                    {
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.ask_fail_prefix", "askOperation 失败：") + askRes.Item2 };
                    }

                    ask = askRes.Item3;

                    // Any missing level of the nested reply yields "" or 0 instead of throwing, so
                    // an incomplete reply simply keeps the loop polling.
                    string state = Safe(ask?.response?.operation?.operation?.state);
                    int tin = ParseInt(ask?.response?.operation?.operation?.totalin);
                    int tout = ParseInt(ask?.response?.operation?.operation?.totalout);

                    // Progress callback exceptions are swallowed so a display problem cannot end
                    // the operation.
                    try { onProgress?.Invoke(tin, tout, state); } catch { }

                    // Only F and C end polling, compared case-insensitively; any other state,
                    // including "" from an incomplete reply, keeps polling.
                    if (string.Equals(state, "F", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(state, "C", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Checked after the poll so the timeout result carries the latest state and
                    // totals; no finishOperation is sent on this path.
                    if (Environment.TickCount - start > pollTimeoutMs)
                    {
                        // 超时：明确返回 TIMEOUT
                        return new CashDroSaleResult
                        {
                            Success = false,
                            OperationId = operationId,
                            ErrorMessage = Lang.TMulti("cashdro.timeout", "CashDro 交易超时（askOperation 未完成）"),
                            State = state,
                            Total = ParseInt(ask?.response?.operation?.operation?.total),
                            TotalIn = tin,
                            TotalOut = tout
                        };
                    }

                    // A second check after the poll acts on a cancel pressed during the HTTP
                    // request without first sleeping a full interval.
                    if (isCancelRequested != null && isCancelRequested())
                    {
                        // 尝试取消
                        try { FinishOperation(cfg, operationId, 2); } catch { }
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = "CANCELLED", State = "C" };
                    }

                    // Default 400 ms; one iteration can take much longer, because each HTTP call
                    // may wait up to 15 s.
                    Thread.Sleep(pollIntervalMs);
                }

                // Read again from the last reply kept in ask, so these match the values seen in
                // the final loop pass.
                string finalState = Safe(ask?.response?.operation?.operation?.state);
                int total = ParseInt(ask?.response?.operation?.operation?.total);
                int totalIn = ParseInt(ask?.response?.operation?.operation?.totalin);
                int totalOut = ParseInt(ask?.response?.operation?.operation?.totalout);

                // 非完成则直接返回（可能是取消）
                if (!string.Equals(finalState, "F", StringComparison.OrdinalIgnoreCase))
                {
                    // Here the device reached C on its own; this is reported with the same
                    // CANCELLED marker as a local cancel, but it includes the device's totals.
                    return new CashDroSaleResult
                    {
                        Success = false,
                        OperationId = operationId,
                        ErrorMessage = "CANCELLED",
                        State = finalState,
                        Total = total,
                        TotalIn = totalIn,
                        TotalOut = totalOut
                    };
                }

                // 4) finishOperation (type=1 accepted)
                var fin = FinishOperation(cfg, operationId, 1);
                if (!fin.Item1)
                {
                    // 有些设备在 F 状态下重复 finish 会返回 "Operation not in execution"
                    // 这种情况当作已完成，不必失败
                    if ((fin.Item2 ?? "").IndexOf("Operation not in execution", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Any other finish error fails the result even though the device reported
                        // F; the totals are included so the caller can see what money moved.
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.finish_fail_prefix", "finishOperation 失败：") + fin.Item2, State = finalState, Total = total, TotalIn = totalIn, TotalOut = totalOut };
                    }
                }

                // 5) setOperationImported（对账标记）
                var imp = SetOperationImported(cfg, operationId);
                if (!imp.Item1)
                {
                    // A failed import mark also fails the result, although the finish step has
                    // already succeeded or been tolerated.
                    return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.import_fail_prefix", "setOperationImported 失败：") + imp.Item2, State = finalState, Total = total, TotalIn = totalIn, TotalOut = totalOut };
                }

                // On success ErrorMessage is "none" rather than null, the same text the step
                // helpers return.
                return new CashDroSaleResult
                {
                    Success = true,
                    OperationId = operationId,
                    ErrorMessage = "none",
                    State = finalState,
                    Total = total,
                    TotalIn = totalIn,
                    TotalOut = totalOut
                };
            }
            catch (Exception ex)
            {
                // OperationId is not carried into this result, even if one was obtained before the
                // exception.
                return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.exception_prefix", "CashDro 异常：") + ex.Message };
            }
        }

        /// <summary>
        /// Same sequence as ExecuteSaleCents; only the start call differs, since it goes through
        /// StartPaymentOperation. The two loops are written out separately, so a change to one does
        /// not reach the other.
        /// </summary>
        public static CashDroSaleResult ExecutePaymentCents(
            CashDroConfig cfg,
            int amountCents,
            string aliasId = null,
            int pollIntervalMs = 400,
            int pollTimeoutMs = 600000,
            Action<int, int, string> onProgress = null,
            Func<bool> isCancelRequested = null
        )
        {
            try
            {
                // 1) startOperation (type=3 退款)
                string operationId = StartPaymentOperation(cfg, amountCents, aliasId);
                // As with the sale, any start failure reaches this point only as a missing id.
                if (string.IsNullOrEmpty(operationId))
                {
                    return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.start_no_opid", "startOperation 未返回 operationId") };
                }

                // 2) acknowledgeOperationId（强制调用）
                var ack = AcknowledgeOperation(cfg, operationId);
                if (!ack.Item1)
                {
                    return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.ack_fail_prefix", "acknowledgeOperationId 失败：") + ack.Item2 };
                }

                // 3) askOperation 轮询
                var start = Environment.TickCount;
                AskOperationResponse ask = null;

                while (true)
                {
                    // 外部取消：优先取消（type=2）
                    if (isCancelRequested != null && isCancelRequested())
                    {
                        // The cancel result is ignored here too, and the caller gets CANCELLED.
                        try { FinishOperation(cfg, operationId, 2); } catch { }
                        return new CashDroSaleResult
                        {
                            Success = false,
                            OperationId = operationId,
                            ErrorMessage = "CANCELLED",
                            State = "C"
                        };
                    }

                    var askRes = AskOperation(cfg, operationId);
                    if (!askRes.Item1)
                    {
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.ask_fail_prefix", "askOperation 失败：") + askRes.Item2 };
                    }

                    ask = askRes.Item3;

                    string state = Safe(ask?.response?.operation?.operation?.state);
                    int tin = ParseInt(ask?.response?.operation?.operation?.totalin);
                    int tout = ParseInt(ask?.response?.operation?.operation?.totalout);

                    try { onProgress?.Invoke(tin, tout, state); } catch { }

                    if (string.Equals(state, "F", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(state, "C", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (Environment.TickCount - start > pollTimeoutMs)
                    {
                        return new CashDroSaleResult
                        {
                            Success = false,
                            OperationId = operationId,
                            ErrorMessage = Lang.TMulti("cashdro.timeout", "CashDro 交易超时（askOperation 未完成）"),
                            State = state,
                            Total = ParseInt(ask?.response?.operation?.operation?.total),
                            TotalIn = tin,
                            TotalOut = tout
                        };
                    }

                    // Second cancel check after the poll, mirroring the sale loop.
                    if (isCancelRequested != null && isCancelRequested())
                    {
                        try { FinishOperation(cfg, operationId, 2); } catch { }
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = "CANCELLED", State = "C" };
                    }

                    Thread.Sleep(pollIntervalMs);
                }

                string finalState = Safe(ask?.response?.operation?.operation?.state);
                int total = ParseInt(ask?.response?.operation?.operation?.total);
                int totalIn = ParseInt(ask?.response?.operation?.operation?.totalin);
                int totalOut = ParseInt(ask?.response?.operation?.operation?.totalout);

                // A device-side C is reported with the CANCELLED marker together with the device's
                // totals.
                if (!string.Equals(finalState, "F", StringComparison.OrdinalIgnoreCase))
                {
                    return new CashDroSaleResult
                    {
                        Success = false,
                        OperationId = operationId,
                        ErrorMessage = "CANCELLED",
                        State = finalState,
                        Total = total,
                        TotalIn = totalIn,
                        TotalOut = totalOut
                    };
                }

                var fin = FinishOperation(cfg, operationId, 1);
                if (!fin.Item1)
                {
                    // The "Operation not in execution" reply is tolerated here as well and the
                    // flow goes on to the import mark.
                    if ((fin.Item2 ?? "").IndexOf("Operation not in execution", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.finish_fail_prefix", "finishOperation 失败：") + fin.Item2, State = finalState, Total = total, TotalIn = totalIn, TotalOut = totalOut };
                    }
                }

                var imp = SetOperationImported(cfg, operationId);
                if (!imp.Item1)
                {
                    return new CashDroSaleResult { Success = false, OperationId = operationId, ErrorMessage = Lang.TMulti("cashdro.import_fail_prefix", "setOperationImported 失败：") + imp.Item2, State = finalState, Total = total, TotalIn = totalIn, TotalOut = totalOut };
                }

                return new CashDroSaleResult
                {
                    Success = true,
                    OperationId = operationId,
                    ErrorMessage = "none",
                    State = finalState,
                    Total = total,
                    TotalIn = totalIn,
                    TotalOut = totalOut
                };
            }
            catch (Exception ex)
            {
                return new CashDroSaleResult { Success = false, ErrorMessage = Lang.TMulti("cashdro.exception_prefix", "CashDro 异常：") + ex.Message };
            }
        }
        // -------------------------
        // Operation flow
        // -------------------------
        private static string StartSaleOperation(CashDroConfig cfg, int amountCents, string aliasId)
        {
            // parameters 要是字符串形式 payload（文档/其他厂商传递方式）
            string parameters = "{\"amount\":\"" + amountCents + "\"}";

            // Credentials go with every call; the amount travels only inside the parameters JSON
            // text, which BuildUrl escapes as a single value. For example, 1235 cents gives
            // {"amount":"1235"}.
            var q = new Dictionary<string, string>
            {
                { "operation", "startOperation" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "type", "4" },                 // 4 = Sales operation
                { "posid", cfg.PosId },
                { "posuser", cfg.PosUser },
                { "parameters", parameters }
            };

            // Blank or null aliasId leaves the key out of the query entirely.
            if (!string.IsNullOrWhiteSpace(aliasId))
                q["aliasid"] = aliasId;

            var ret = Call<CashDroStartResponse>(cfg, q);
            // Null stands for any failure: transport error, reply not deserialized, or code other
            // than 1.
            if (!ret.Item1) return null;
            if (ret.Item3 == null) return null;

            // code=1 才算成功
            if (ret.Item3.code != 1) return null;

            string opId = ret.Item3.response?.operation?.operationId;
            // A missing id becomes "", which the caller treats the same as null.
            return Safe(opId);
        }

        /// <summary>
        /// Identical to StartSaleOperation except that the operation type is 3.
        /// </summary>
        private static string StartPaymentOperation(CashDroConfig cfg, int amountCents, string aliasId)
        {
            // parameters 要是字符串形式 payload（文档/其他厂商传递方式）
            string parameters = "{\"amount\":\"" + amountCents + "\"}";

            var q = new Dictionary<string, string>
            {
                { "operation", "startOperation" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "type", "3" },                 // 3 = Payment operation
                { "posid", cfg.PosId },
                { "posuser", cfg.PosUser },
                { "parameters", parameters }
            };

            if (!string.IsNullOrWhiteSpace(aliasId))
                q["aliasid"] = aliasId;

            var ret = Call<CashDroStartResponse>(cfg, q);
            if (!ret.Item1) return null;
            if (ret.Item3 == null) return null;

            if (ret.Item3.code != 1) return null;

            string opId = ret.Item3.response?.operation?.operationId;
            return Safe(opId);
        }

        /// <summary>
        /// Returns (ok, message): the device's errorMessage when the code is not 1, "Empty
        /// response" when nothing was deserialized, and "none" on success.
        /// </summary>
        private static Tuple<bool, string> AcknowledgeOperation(CashDroConfig cfg, string operationId)
        {
            var q = new Dictionary<string, string>
            {
                { "operation", "acknowledgeOperationId" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "operationId", operationId }
            };

            var ret = Call<CashDroBaseResponse>(cfg, q);
            if (!ret.Item1) return Tuple.Create(false, ret.Item2);
            if (ret.Item3 == null) return Tuple.Create(false, "Empty response");
            if (ret.Item3.code != 1) return Tuple.Create(false, Safe(ret.Item3.response?.errorMessage));
            return Tuple.Create(true, "none");
        }

        /// <summary>
        /// Unlike the other helpers, it also returns the parsed body when the code is not 1;
        /// callers check Item1 first and use Item3 only on success.
        /// </summary>
        private static Tuple<bool, string, AskOperationResponse> AskOperation(CashDroConfig cfg, string operationId)
        {
            var q = new Dictionary<string, string>
            {
                { "operation", "askOperation" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "operationId", operationId }
            };

            var ret = Call<AskOperationResponse>(cfg, q);
            if (!ret.Item1) return Tuple.Create(false, ret.Item2, (AskOperationResponse)null);
            if (ret.Item3 == null) return Tuple.Create(false, "Empty response", (AskOperationResponse)null);
            if (ret.Item3.code != 1) return Tuple.Create(false, Safe(ret.Item3.response?.errorMessage), ret.Item3);

            return Tuple.Create(true, "none", ret.Item3);
        }

        // type: 1=accepted, 2=refund/cancel（文档这么写）
        private static Tuple<bool, string> FinishOperation(CashDroConfig cfg, string operationId, int type)
        {
            // The flows send type 1 after state F and type 2 when the caller cancels.
            var q = new Dictionary<string, string>
            {
                { "operation", "finishOperation" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "operationId", operationId },
                { "type", type.ToString() }
            };

            var ret = Call<CashDroBaseResponse>(cfg, q);
            if (!ret.Item1) return Tuple.Create(false, ret.Item2);
            if (ret.Item3 == null) return Tuple.Create(false, "Empty response");
            if (ret.Item3.code != 1) return Tuple.Create(false, Safe(ret.Item3.response?.errorMessage));
            return Tuple.Create(true, "none");
        }

        /// <summary>
        /// Same request and reply pattern as AcknowledgeOperation, with only the operation name
        /// changed.
        /// </summary>
        private static Tuple<bool, string> SetOperationImported(CashDroConfig cfg, string operationId)
        {
            var q = new Dictionary<string, string>
            {
                { "operation", "setOperationImported" },
                { "name", cfg.Username },
                { "password", cfg.Password },
                { "operationId", operationId }
            };

            var ret = Call<CashDroBaseResponse>(cfg, q);
            if (!ret.Item1) return Tuple.Create(false, ret.Item2);
            if (ret.Item3 == null) return Tuple.Create(false, "Empty response");
            if (ret.Item3.code != 1) return Tuple.Create(false, Safe(ret.Item3.response?.errorMessage));
            return Tuple.Create(true, "none");
        }

        // -------------------------
        // HTTP + JSON call (generic)
        // -------------------------
        private static Tuple<bool, string, T> Call<T>(CashDroConfig cfg, Dictionary<string, string> query) where T : class
        {
            // Every failure comes back as (false, message, null); the method does not throw.
            try
            {
                // BuildUrl throws when BaseUrl is empty; the exception handler below turns that
                // into a failed tuple with the message.
                string url = BuildUrl(cfg.BaseUrl, query);

                // This sets a process-wide setting, so it applies to every other HttpWebRequest in
                // the application as well.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // 允许自签名 HTTPS（仅限本设备请求）
                req.ServerCertificateValidationCallback = (s, cert, chain, sslPolicyErrors) => true;
                req.Method = "GET";
                // Timeout covers getting the response and ReadWriteTimeout each stream read, 15 s
                // each.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;

                // GetResponse throws WebException for HTTP error statuses; the handler below adds
                // the error body to the message.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                {
                    if (stream == null) return Tuple.Create(false, "No response stream", (T)null);

                    var ser = new DataContractJsonSerializer(typeof(T));
                    // An empty or malformed body throws a SerializationException, which lands in
                    // the general handler below.
                    object obj2 = ser.ReadObject(stream);
                    // If the object is not a T, the result is success with a null body, which the
                    // step helpers report as "Empty response".
                    T obj = obj2 as T;
                    return Tuple.Create(true, "none", obj);
                }
            }
            catch (WebException exWeb)
            {
                // The error response body, if one can be read, is appended after " | " so that
                // device error text reaches the result message.
                string body = "";
                try
                {
                    if (exWeb.Response != null)
                    {
                        using (Stream st = exWeb.Response.GetResponseStream())
                        using (StreamReader sr = new StreamReader(st ?? Stream.Null))
                        {
                            body = sr.ReadToEnd();
                        }
                    }
                }
                catch { }

                string msg = exWeb.Message;
                if (!string.IsNullOrWhiteSpace(body))
                    msg = msg + " | " + body;

                return Tuple.Create(false, msg, (T)null);
            }
            catch (Exception exAny)
            {
                return Tuple.Create(false, exAny.Message, (T)null);
            }
        }

        private static string BuildUrl(string baseUrl, Dictionary<string, string> query)
        {
            string baseNormalized = NormalizeBaseUrl(baseUrl);

            StringBuilder sb = new StringBuilder();
            sb.Append(baseNormalized);

            // Picks the separator: "?" when the base has none, nothing when it already ends in "?"
            // or "&", otherwise "&" before the first pair.
            bool hasQ = baseNormalized.Contains("?");
            if (!hasQ) sb.Append("?");
            else if (!baseNormalized.EndsWith("?") && !baseNormalized.EndsWith("&")) sb.Append("&");

            bool first = true;
            foreach (var kv in query)
            {
                if (!first) sb.Append("&");
                first = false;
                sb.Append(Uri.EscapeDataString(kv.Key));
                sb.Append("=");
                // A null value is sent as an empty parameter instead of being skipped.
                sb.Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        // CashDro 的协议 GET path 固定为：/Cashdro3WS/index3.php
        // 这里做兜底：自动补齐 https:// 与 /Cashdro3WS/index3.php
        private static string NormalizeBaseUrl(string baseUrl)
        {
            // After trimming, an empty value throws; Call catches the exception and returns its
            // message.
            string b = (baseUrl ?? "").Trim();
            if (string.IsNullOrEmpty(b))
                throw new Exception(Lang.TMulti("cashdro.baseurl_empty", "CashDro BaseUrl 为空"));

            if (!b.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !b.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                b = "https://" + b;
            }

            if (!b.ToLowerInvariant().Contains("/cashdro3ws/"))
            {
                if (!b.EndsWith("/")) b += "/";
                b += "Cashdro3WS/index3.php";
            }
            else
            {
                string lower = b.ToLowerInvariant();
                // The folder is present but not the script: index3.php is added. Anything else
                // after the folder is left unchanged.
                if (lower.EndsWith("/cashdro3ws/") || lower.EndsWith("/cashdro3ws"))
                {
                    if (!b.EndsWith("/")) b += "/";
                    b += "index3.php";
                }
            }

            // Guarantees a "?" so that BuildUrl can append parameters directly.
            if (!b.Contains("?")) b += "?";
            return b;
        }

        // -------------------------
        // Config loader
        // -------------------------
        public static CashDroConfig LoadConfig()
        {
            // Never returns null: a missing file or any read error gives a config with
            // Enabled=false.
            try
            {
                if (!File.Exists(_iniPath)) return new CashDroConfig { Enabled = false };

                CashDroConfig cfg = new CashDroConfig();
                // Only the value 1 enables the device; "true", "2" or non-numeric text leave it
                // disabled.
                cfg.Enabled = (CashDroIni.ReadInt(_iniPath, "CASHDRO", "Enabled", 0) == 1);
                cfg.Username = CashDroIni.ReadString(_iniPath, "CASHDRO", "Username", "").Trim();
                cfg.Password = CashDroIni.ReadString(_iniPath, "CASHDRO", "Password", "").Trim();
                cfg.BaseUrl = CashDroIni.ReadString(_iniPath, "CASHDRO", "BaseUrl", "").Trim();
                // The current field values are passed as INI defaults, so a missing key keeps
                // terminal1 or Cashier.
                cfg.PosId = CashDroIni.ReadString(_iniPath, "CASHDRO", "PosId", cfg.PosId).Trim();
                cfg.PosUser = CashDroIni.ReadString(_iniPath, "CASHDRO", "PosUser", cfg.PosUser).Trim();
                return cfg;
            }
            catch
            {
                return new CashDroConfig { Enabled = false };
            }
        }

        // -------------------------
        // JSON DTO
        // -------------------------
        [DataContract]
        private class CashDroBaseResponse
        {
            /// <summary>
            /// Every step helper treats code 1 as success and otherwise reads
            /// response.errorMessage.
            /// </summary>
            [DataMember(Name = "code")] public int code { get; set; }
            [DataMember(Name = "response")] public CashDroResponseBody response { get; set; }
        }

        /// <summary>
        /// The start reply carries the new id at response.operation.operationId; its spelling
        /// differs from the operationid field in the askOperation reply.
        /// </summary>
        [DataContract]
        private class CashDroStartResponse
        {
            [DataMember(Name = "code")] public int code { get; set; }
            [DataMember(Name = "response")] public CashDroStartBody response { get; set; }
        }

        [DataContract]
        private class CashDroStartBody
        {
            [DataMember(Name = "errorMessage")] public string errorMessage { get; set; }
            [DataMember(Name = "operation")] public CashDroStartOperation operation { get; set; }
        }

        [DataContract]
        private class CashDroStartOperation
        {
            [DataMember(Name = "operationId")] public string operationId { get; set; }
        }

        /// <summary>
        /// The askOperation reply nests its detail as response.operation.operation, and every
        /// number in it arrives as a string for ParseInt.
        /// </summary>
        [DataContract]
        private class AskOperationResponse
        {
            [DataMember(Name = "code")] public int code { get; set; }
            [DataMember(Name = "response")] public AskOperationBody response { get; set; }
        }

        [DataContract]
        private class AskOperationBody
        {
            [DataMember(Name = "errorMessage")] public string errorMessage { get; set; }
            [DataMember(Name = "operation")] public AskOperationWrapper operation { get; set; }
        }

        [DataContract]
        private class AskOperationWrapper
        {
            [DataMember(Name = "operation")] public AskOperationDetail operation { get; set; }
        }

        [DataContract]
        private class AskOperationDetail
        {
            [DataMember(Name = "operationid")] public string operationid { get; set; }
            [DataMember(Name = "state")] public string state { get; set; }
            [DataMember(Name = "total")] public string total { get; set; }
            [DataMember(Name = "totalin")] public string totalin { get; set; }
            [DataMember(Name = "totalout")] public string totalout { get; set; }
            [DataMember(Name = "amountchangenotavailable")] public string amountchangenotavailable { get; set; }
        }

        /// <summary>
        /// Only errorMessage is mapped; the serializer ignores other members of the JSON.
        /// </summary>
        [DataContract]
        private class CashDroResponseBody
        {
            [DataMember(Name = "errorMessage")] public string errorMessage { get; set; }
        }

        // -------------------------
        // INI helper (ANSI 不炸)
        // -------------------------
        private static class CashDroIni
        {
            /// <summary>
            /// Unicode entry point, so non-ASCII values are read intact whatever the INI file's
            /// encoding.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetPrivateProfileString(
                string section,
                string key,
                string def,
                StringBuilder retVal,
                int size,
                string filePath
            );

            public static string ReadString(string iniPath, string section, string key, string def)
            {
                // The API truncates values longer than the 2048-character buffer, minus the
                // terminator.
                var sb = new StringBuilder(2048);
                // The return value is ignored; a missing key or section yields def in the buffer.
                GetPrivateProfileString(section, key, def ?? "", sb, sb.Capacity, iniPath);
                return sb.ToString();
            }

            public static int ReadInt(string iniPath, string section, string key, int def)
            {
                int v;
                // Non-numeric text falls back to def, so "yes" for Enabled reads as 0.
                if (!int.TryParse(ReadString(iniPath, section, key, def.ToString()), out v)) return def;
                return v;
            }
        }

        // -------------------------
        // tiny helpers
        // -------------------------
        private static int ToCents(decimal eur)
        {
            // Rounds half away from zero: 2.675 gives 267.5 and then 268, and -1.005 gives -101.
            return (int)Math.Round(eur * 100m, MidpointRounding.AwayFromZero);
        }

        private static int ParseInt(string s)
        {
            // Null, empty or whitespace-only input gives 0, the same as an unparsable value.
            if (string.IsNullOrWhiteSpace(s)) return 0;

            s = s.Trim();

            int n;
            if (int.TryParse(s, out n)) return n;

            // Second attempt with inner spaces removed, so "1 000" parses as 1000; a value such as
            // "12.50" still returns 0.
            s = s.Replace(" ", "");
            if (int.TryParse(s, out n)) return n;

            return 0;
        }

        private static string Safe(string s)
        {
            // Turns null into "" so that state comparisons and message concatenation need no null
            // checks.
            return s ?? "";
        }
    }
}
