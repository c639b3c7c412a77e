using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PrintService
{
    internal class ServiceState
    {
        public bool IsRunning { get; set; }
        public bool DbConnected { get; set; }
        public int LastPendingCount { get; set; }
        public int PrintedCount { get; set; }
        public DateTime? LastPrintTime { get; set; }
        public string LastError { get; set; }

        public ServiceState Clone()
        {
            return (ServiceState)MemberwiseClone();
        }

        public string BuildStatusText()
        {
            return "服务：" + (IsRunning ? "运行中" : "已停止") + Environment.NewLine
                + "数据库：" + (DbConnected ? "已连接" : "未连接") + Environment.NewLine
                + "队列：" + LastPendingCount + " 条" + Environment.NewLine
                + "已处理：" + PrintedCount + " 条" + Environment.NewLine
                + "最后打印：" + (LastPrintTime.HasValue ? LastPrintTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-") + Environment.NewLine
                + "最后错误：" + (string.IsNullOrWhiteSpace(LastError) ? "-" : LastError);
        }
    }

    /// <summary>
    /// Polls dbo.Printtask on a background thread. Each cycle takes every pending job (up to
    /// BatchSize) so that jobs queued together can be merged by PrintTaskProcessor.ProcessBatch.
    /// StateChanged is posted to the thread that created the worker (the tray's UI thread).
    /// </summary>
    internal class PrintWorker : IDisposable
    {
        private const int BatchSize = 50;
        private const int PollIntervalMs = 1000;
        private const int ReconnectIntervalMs = 3000;

        private readonly SynchronizationContext _uiContext;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly object _lock = new object();
        private readonly ServiceState _state = new ServiceState();
        private Thread _thread;
        private volatile bool _stopping;
        private volatile bool _needConnect = true;

        public event EventHandler<ServiceState> StateChanged;

        public PrintWorker()
        {
            // Without a UI context (e.g. no message loop yet) events are raised on the thread pool.
            _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public ServiceState State
        {
            get { lock (_lock) return _state.Clone(); }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null) return;
                _stopping = false;
                _needConnect = true;
                _state.IsRunning = true;
                _thread = new Thread(Run) { IsBackground = true, Name = "PrintWorker" };
                _thread.Start();
            }
            RaiseStateChanged();
        }

        public void Stop()
        {
            Thread t;
            lock (_lock)
            {
                t = _thread;
                _thread = null;
                _stopping = true;
                _state.IsRunning = false;
            }
            _wake.Set();
            // The loop may be inside a print or a query; it is given a few seconds to finish.
            if (t != null && t != Thread.CurrentThread) t.Join(5000);
            RaiseStateChanged();
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void ForceReconnect()
        {
            _needConnect = true;
            TriggerNow();
        }

        public void TriggerNow()
        {
            _wake.Set();
        }

        public void Dispose()
        {
            Stop();
            _wake.Dispose();
        }

        private void Run()
        {
            while (!_stopping)
            {
                int wait;
                try
                {
                    wait = RunOnce() ? 0 : PollIntervalMs;
                }
                catch (Exception ex)
                {
                    // Any database error marks the connection lost; the next cycle connects again.
                    // The same error is logged once, not on every retry.
                    _needConnect = true;
                    bool repeated;
                    lock (_lock)
                    {
                        repeated = _state.LastError == ex.Message;
                        _state.DbConnected = false;
                        _state.LastError = ex.Message;
                    }
                    if (!repeated) WriteLog("ERROR " + ex.Message);
                    wait = ReconnectIntervalMs;
                }

                RaiseStateChanged();
                if (_stopping) break;
                if (wait > 0) _wake.WaitOne(wait);
            }
        }

        /// <summary>
        /// Returns true when a batch was printed, so the loop checks the queue again at once.
        /// </summary>
        private bool RunOnce()
        {
            string cs = DbConfig.GetConnectionString();
            if (string.IsNullOrWhiteSpace(cs))
                throw new Exception("dbconfig 无效");

            if (_needConnect)
            {
                PrintTaskRepository.CanConnect(cs);
                _needConnect = false;
                lock (_lock) _state.DbConnected = true;
            }

            int pending = PrintTaskRepository.GetPendingCount(cs);
            lock (_lock) _state.LastPendingCount = pending;
            if (pending <= 0) return false;

            var batch = new List<PrintTaskRecord>();
            while (batch.Count < BatchSize && !_stopping)
            {
                PrintTaskRecord record = PrintTaskRepository.TakeNextTask(cs);
                if (record == null) break;
                batch.Add(record);
            }
            if (batch.Count == 0) return false;

            bool failed = false;
            try
            {
                PrintTaskProcessor.ProcessBatch(cs, batch);
            }
            catch (Exception ex)
            {
                // The batch failed before printing (bad JSON or a lookup error). Each job is tried
                // on its own; a job whose JSON cannot be read is dropped, since it can never print,
                // and a job that fails otherwise goes back to the queue.
                WriteLog("BATCH_FAIL " + ex.Message);
                foreach (var record in batch)
                {
                    try
                    {
                        PrintTaskProcessor.Process(cs, record);
                    }
                    catch (System.Text.Json.JsonException ex2)
                    {
                        WriteLog("DROP id=" + record.ID + "; " + ex2.Message);
                    }
                    catch (Exception ex2)
                    {
                        failed = true;
                        WriteLog("REQUEUE id=" + record.ID + "; " + ex2.Message);
                        PrintTaskRepository.RequeueTask(cs, record.Data);
                    }
                }
            }

            lock (_lock)
            {
                _state.PrintedCount += batch.Count;
                _state.LastPrintTime = DateTime.Now;
                _state.LastPendingCount = Math.Max(0, pending - batch.Count);
                if (!failed) _state.LastError = null;
            }
            // After a requeue the loop waits, so a job that keeps failing does not spin.
            return !failed;
        }

        private void RaiseStateChanged()
        {
            var handler = StateChanged;
            if (handler == null) return;
            ServiceState snapshot = State;
            _uiContext.Post(_ =>
            {
                try { handler(this, snapshot); } catch { }
            }, null);
        }

        private static void WriteLog(string line)
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintService.log");
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
