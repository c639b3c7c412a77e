/*
 * Runs a print service as a Windows tray icon: the constructor sets up autostart, builds a context
 * menu, creates the tray icon, then starts a PrintWorker and a one-second UI timer. Worker state
 * reaches the user through two paths: the worker's StateChanged event rewrites the three disabled
 * status menu items, and the timer polls _worker.State to refresh the tooltip. The menu actions
 * open the template editor, edit print settings stored in the database, clear local print queues,
 * reload templates, or ask the worker to reconnect or restart. Every action catches its own
 * exceptions and reports them in a message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PrintService
{
    internal class TrayAppContext : ApplicationContext
    {
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// The three status items are kept as fields so Worker_StateChanged can rewrite their text.
        /// They are disabled so clicking them does nothing.
        /// </summary>
        private readonly ToolStripMenuItem _miState;
        private readonly ToolStripMenuItem _miDb;
        private readonly ToolStripMenuItem _miQueue;
        private readonly PrintWorker _worker;
        private readonly Timer _uiTimer;

        public TrayAppContext()
        {
            AutoStartHelper.EnsureAutoStart();

            _miState = new ToolStripMenuItem("状态：启动中") { Enabled = false };
            _miDb = new ToolStripMenuItem("数据库：检测中") { Enabled = false };
            _miQueue = new ToolStripMenuItem("队列：0 条") { Enabled = false };

            var menu = new ContextMenuStrip();
            // The handlers that use _worker are lambdas that read the field when clicked, so
            // assigning _worker further down is not a problem.
            menu.Items.AddRange(new ToolStripItem[]
            {
                _miState,
                _miDb,
                _miQueue,
                new ToolStripSeparator(),
                new ToolStripMenuItem("打印模板设置", null, (_, __) => OpenTemplateEditor()),
                new ToolStripMenuItem("打印参数设置", null, (_, __) => OpenPrintSettings()),
                new ToolStripMenuItem("清空所有打印文档", null, (_, __) => ClearAllPrintJobs()),
                new ToolStripMenuItem("重连数据库", null, (_, __) => _worker.ForceReconnect()),
                new ToolStripMenuItem("重启打印服务", null, (_, __) => _worker.Restart()),
                new ToolStripMenuItem("重载打印模板", null, (_, __) => ReloadTemplates())
            });

            _notifyIcon = new NotifyIcon
            {
                Text = "OBSAREN PrintService",
                Visible = true,
                ContextMenuStrip = menu,
                Icon = LoadTrayIcon()
            };
            _notifyIcon.DoubleClick += (_, __) => ShowStatus();

            _worker = new PrintWorker();
            // The handler is subscribed before Start so a state change raised during startup is
            // not missed.
            _worker.StateChanged += Worker_StateChanged;
            _worker.Start();

            // This is the Windows Forms timer, so Tick runs on the UI thread and can touch the
            // NotifyIcon directly.
            _uiTimer = new Timer { Interval = 1000 };
            _uiTimer.Tick += (_, __) => RefreshTrayText();
            _uiTimer.Start();
        }

        /// <summary>
        /// Falls back to the generic application icon when the embedded resource is missing (null
        /// stream) or cannot be read as an icon.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrintService.printer.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch
            {
            }

            return SystemIcons.Application;
        }

        private void Worker_StateChanged(object sender, ServiceState e)
        {
            if (_notifyIcon == null) return;
            _miState.Text = "状态：" + (e.IsRunning ? "运行中" : "已停止");
            _miDb.Text = "数据库：" + (e.DbConnected ? "已连接" : "未连接");
            _miQueue.Text = "队列：" + e.LastPendingCount + " 条";
            RefreshTrayText();
        }

        /// <summary>
        /// Runs every second and after each state change. A failure is swallowed and the previous
        /// tooltip stays.
        /// </summary>
        private void RefreshTrayText()
        {
            try
            {
                ServiceState state = _worker.State;
                _notifyIcon.Text = BuildNotifyIconText(state);
            }
            catch
            {
            }
        }

        private static string BuildNotifyIconText(ServiceState s)
        {
            string baseText = "OBSAREN PrintService";
            string dbText = s.DbConnected ? "数据库已连接" : "等待数据库";
            string queueText = "队列 " + s.LastPendingCount + " 条";
            string result = baseText + " - " + dbText + " - " + queueText;
            // NotifyIcon.Text rejects strings that are too long, so the text is cut to 63
            // characters. For example, with the database connected and 12 jobs queued, the text is
            // 38 characters: 20 + 3 + 5 + 3 + 5 + 2. Only a very large count would reach the cut.
            if (result.Length > 63)
            {
                result = result.Substring(0, 63);
            }
            return result;
        }

        private void ShowStatus()
        {
            try
            {
                MessageBox.Show(_worker.State.BuildStatusText(), "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
            }
        }

        private void OpenTemplateEditor()
        {
            try
            {
                // The editor is expected next to this program's own executable, not in the current
                // working directory.
                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintTemplateEditor.exe");
                if (!File.Exists(exePath))
                {
                    MessageBox.Show("找不到打印模板编辑器：" + exePath, "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开打印模板设置失败：" + ex.Message, "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenPrintSettings()
        {
            try
            {
                string cs = DbConfig.GetConnectionString();
                // A blank connection string is turned into an exception so the catch below shows
                // it like any other failure.
                if (string.IsNullOrWhiteSpace(cs))
                {
                    throw new Exception("dbconfig 无效");
                }

                // The form starts from the settings currently stored in the database.
                using (PrintSettingsForm form = new PrintSettingsForm(PrintTaskRepository.GetPrintSettings(cs)))
                {
                    // Settings are written and the worker triggered only on OK. Cancelling leaves
                    // the database untouched.
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        PrintTaskRepository.SavePrintSettings(cs, form.Settings);
                        _worker.TriggerNow();
                        MessageBox.Show("打印参数已保存。", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开打印参数设置失败：" + ex.Message, "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ClearAllPrintJobs()
        {
            try
            {
                DialogResult confirm = MessageBox.Show(
                    "确定要清空本机所有打印机的所有打印文档吗？",
                    "OBSAREN PrintService",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                // The count shown to the user is whatever the cleaner returns.
                int affectedCount = PrintQueueCleaner.ClearAllLocalPrintJobs();
                MessageBox.Show(
                    "已发送清空打印文档命令。"
                    + Environment.NewLine
                    + "处理任务数：" + affectedCount,
                    "OBSAREN PrintService",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("清空打印文档失败：" + ex.Message, "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ReloadTemplates()
        {
            try
            {
                PrintTemplateCache.Reload();
                MessageBox.Show("打印模板已重载。", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("重载打印模板失败：" + ex.Message, "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ExitApplication()
        {
            try
            {
                _uiTimer.Stop();
                _worker.Stop();
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            catch
            {
            }
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each disposal has its own try, so one failure does not skip the others. The null
                // checks cover a constructor that threw before every field was assigned.
                try { _uiTimer?.Dispose(); } catch { }
                try { _notifyIcon?.Dispose(); } catch { }
                try { _worker?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
