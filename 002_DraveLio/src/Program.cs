/*
 * Starts the WinForms application as a single instance and runs its startup sequence up to the
 * login form. Main clears the WebView2 cache folder and takes a global named mutex. If another
 * process already holds the mutex, Main sends ACTIVATE over a named pipe and exits. The first
 * instance runs a background pipe listener that brings its most relevant open form to the front
 * when that message arrives. After that, startup warms the language tables, tests the database,
 * runs the license gate and state refresh, reads the screen mode, syncs tax data and schedules
 * one-time device initialization before running FormLogin. The finally block raises the stop flag
 * and releases the mutex.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DraveLio
{
    internal static class Program
    {
        // ================== 單例互斥鎖（防止重開 exe） ==================
        private static Mutex _singleInstanceMutex = null;

        /// <summary>
        /// Stays at 1 until Main reads the INI file. It is set before any form opens, so forms read
        /// the final value.
        /// </summary>
        public static int ModoPantalla { get; private set; } = 1;

        // ===================== 单实例激活通道 =====================
        private const string PipeName = "DraveLio_ActivatePipe_v2";
        /// <summary>
        /// Written by the main thread in Main's finally block and read by the pipe listener thread,
        /// so it is volatile.
        /// </summary>
        private static volatile bool _pipeStop = false;

        // ===================== WinAPI：置顶/激活（增强版，解决“跑到后面看不见”） =====================
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
            string section, string key, string def,
            StringBuilder retVal, int size, string filePath);


        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;
        private const int SW_SHOWMAXIMIZED = 3;

        /// <summary>
        /// 傳統 WinForms 啟動 PC 版：每次啟動先清掉 EXE 旁的 .WebView2 快取目錄。
        /// 注意：第二個實例也會執行本方法；此時第一個實例仍持有 WebView2 時可能刪除失敗，已 try/catch 忽略。
        /// </summary>
        private static void DeleteWebView2CacheFolder()
        {
            try
            {
                string cacheDir = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "DraveLio.exe.WebView2"
                );

                if (System.IO.Directory.Exists(cacheDir))
                {
                    System.IO.Directory.Delete(cacheDir, recursive: true);
                }
            }
            catch
            {
                // 清除失敗不影響程式啟動
            }
        }
        // ================== 程式入口 ==================
        [STAThread]
        static void Main()
        {
            // This runs before the single-instance check, so a second launch also tries to delete
            // the folder while the first instance may still be using it.
            DeleteWebView2CacheFolder();
            // ================== 單例鎖檢查 ==================
            // 全域互斥鎖命名，跨程序/用戶一致。
            // Global\\ 互斥體是跨用戶可見的，重開 exe 時一定能查到同一個鎖。
            bool createdNew = false;
            try
            {
                // With initiallyOwned true, the main thread owns the mutex only when this call
                // creates it. When another process already created it, createdNew is false and no
                // ownership is taken.
                _singleInstanceMutex = new Mutex(true, @"Global\DraveLio_SingleInstance", out createdNew);
            }
            catch
            {
                // 极少数环境可能拒绝 Global 权限，此时直接放行
                createdNew = true;
            }

            // Mono keeps a named mutex inside its own process: there a first instance is one whose pipe answers
            if (createdNew && Type.GetType("Mono.Runtime") != null && TrySignalFirstInstanceActivate()) return;

            // This return comes before the try block, so the finally block below does not run for
            // a second instance.
            if (!createdNew)
            {
                // 已有执行中程序 → 通知第一个实例弹到前面，然后关闭这个实例
                TrySignalFirstInstanceActivate();
                return;
            }
            // ==============================================

            Application.EnableVisualStyles();
            // WinForms requires this call before any window is created, which is why it comes
            // ahead of every form and message box.
            Application.SetCompatibleTextRenderingDefault(false);

            // ✅✅✅ 关键：进入 FormLogin 之前就预热 Lang（解决登录页预计算语言问题）
            WarmupLangForStartup();

            // ✅ 启动单实例激活通道（再次开启 exe 时会通过这个通道切换到 UI 窗口）
            StartPipeServer();

            try
            {
                // ===== 啟機前先檢查數據庫 =====
                string connStr = DbConfig.GetConnectionString();
                // Open is tried once with the connection string's own timeout settings. On failure
                // the user may launch the configuration tool, and this instance then ends either
                // way.
                if (!TestConnection(connStr))
                {
                    DialogResult dr = MessageBox.Show(
                        Lang.TMulti("program.db_connect_fail_body", "无法连接到数据库。\n\n请检查服务器地址、数据库名称和账号密码是否正确。\n\n是否打开数据库配置工具进行设置？"),
                        Lang.TMulti("program.db_connect_fail_title", "数据库连接失败"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error
                    );
                    if (dr == DialogResult.Yes)
                    {
                        try
                        {
                            // The tool is started by bare file name, and a failure to start it is
                            // shown to the user instead of being thrown.
                            System.Diagnostics.Process.Start("RenlaVex.exe");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(Lang.TMulti("program.config_tool_start_fail", "无法启动配置工具\n") + ex.Message,
                                Lang.TMulti("common.error", "错误"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                    // This return is inside the try block, so the pipe flag is set and the mutex
                    // is released on the way out.
                    return;
                }
                // ===============================

                // ===================== 啟動前：後台免登錄授權閘門（不再依賴登入成功） =====================
                LicenseGuard.CheckOrExit(connStr);
				
				// ===================== 授权状态：登录状态条显示所需（需在 UI 启动前设置） =====================
				try
				{
					// The message from RefreshOnline is discarded, and any exception is ignored.
					// It runs after CheckOrExit, so a device the gate disabled never reaches this
					// point.
					string __lsMsg;
					LicenseState.RefreshOnline(out __lsMsg);
				}
				catch
				{}
				// ============================================================================

                ModoPantalla = ReadIniInt("Local_Settings.ini", "Default", "Modopantalla", 1);

                // Only screen mode 1 installs the keyboard double-click handler. Any other value,
                // or a missing key, skips it, although a missing key falls back to 1.
                if (ModoPantalla == 1)
                    KeyboardDoubleClickInstaller.Install();

                // ✅ PC 版：只在啟機時自動檢查並更新稅號/VF 資訊到本地 SQL
                try
                {
                    // Tax sync failures are swallowed, so a cloud outage does not block the login
                    // form.
                    TaxCloudSync.RefreshFromCloudOnStartup(connStr);
                }
                catch { }

                // ✅ 首幀後初始化 POS 設備（不阻塞登錄窗顯示）
                try { Application.Idle += Application_Idle_CashlogyStartupInit; } catch { }
                // Blocks until the message loop started for FormLogin ends. The Idle handler
                // subscribed just above first runs once this loop becomes idle for the first time.
                Application.Run(new FormLogin());
            }
            finally
            {
                // 停管道 + 放鎖
                _pipeStop = true;
                // ReleaseMutex throws if the calling thread does not own the mutex. The catch
                // keeps shutdown quiet, and the field is null when the Global mutex could not be
                // created.
                try
                {
                    if (_singleInstanceMutex != null)
                    {
                        _singleInstanceMutex.ReleaseMutex();
                        _singleInstanceMutex.Dispose();
                        _singleInstanceMutex = null;
                    }
                }
                catch { }
            }
        }

        // ✅ POS 初始化只执行一次，避免反复重连。
        private static bool _cashlogyStartupInitTriggered = false;
        /// <summary>
        /// Application.Idle fires repeatedly. The flag, set before unsubscribing, makes sure
        /// StartBackgroundInit is called only once, even if another Idle event arrives before the
        /// handler is removed.
        /// </summary>
        private static void Application_Idle_CashlogyStartupInit(object sender, EventArgs e)
        {
            try
            {
                if (_cashlogyStartupInitTriggered) return;
                _cashlogyStartupInitTriggered = true;
                try { Application.Idle -= Application_Idle_CashlogyStartupInit; } catch { }
                try { CashlogyClient.StartBackgroundInit(0); } catch { }
            }
            catch {}
        }


        // ================== 语言预热（登录页就能正确显示语言） ==================
        private static void WarmupLangForStartup()
        {
            // The language code comes from the INI file next to the exe. A missing or blank value
            // becomes "cn" before it is used.
            try
            {
                // Local_Settings.ini 里：
                // [Default]
                // lang=cn / en / es
                string langInit = ReadIniString("Local_Settings.ini", "Default", "lang", "cn");
                if (string.IsNullOrWhiteSpace(langInit))
                    langInit = "cn";

                langInit = langInit.Trim();

                // ✅ 尝试调用 Lang 可能存在的初始化方法（无侵入式，方法不存在也不会报错）
                try
                {
                    var t = typeof(Lang);
                    if (t != null)
                    {
                        string[] candidates = new string[]
                        {
                    "SetLanguage", "SetLang", "ChangeLanguage", "SwitchLanguage",
                    "Init", "Initialize", "Load", "LoadLanguage", "Reload", "ReloadLanguage"
                        };

                        // Every candidate name that exists is invoked in list order, not just the
                        // first one found. GetMethod throws when a name has several overloads, and
                        // the outer catch then skips all remaining candidates.
                        foreach (var name in candidates)
                        {
                            MethodInfo m = t.GetMethod(
                                name,
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                            );
                            if (m == null) continue;

                            try
                            {
                                var ps = m.GetParameters();
                                // Zero-parameter methods are called plainly and single-string
                                // methods receive the language code. Methods with any other
                                // signature are skipped.
                                if (ps.Length == 0)
                                {
                                    m.Invoke(null, null);
                                }
                                else if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                                {
                                    // 传入 "cn"/"en"/"es"
                                    m.Invoke(null, new object[] { langInit });
                                }
                            }
                            catch
                            {
                                // 忽略单个方法失败，不影响启动
                            }
                        }
                    }
                }
                catch
                {
                    // 忽略反射失败
                }

                // ✅ 最重要：强制“触发一次取值”，让静态构造 / 内部缓存完成初始化
                try { Lang.TMulti("common.ok", "确定"); } catch { }
            }
            catch
            {
                // 预热失败也绝不影响正常启动
            }
        }

        // ================== 单实例：第二次重开 exe 时通知第一个实例切换 ==================
        private static bool TrySignalFirstInstanceActivate()
        {
            // Returns true only when a listener accepted the connection within 800 ms and the line
            // was written. If no first instance is listening, it returns false.
            try
            {
                // "." names the local machine, and the pipe is opened for writing only.
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(800);
                    using (var writer = new StreamWriter(client, Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        // WriteLine ends the message with a newline, because the server reads
                        // exactly one line per connection.
                        writer.WriteLine("ACTIVATE");
                    }
                }
                return true;
            }
            catch
            {
                // 第一个实例没反应也无所谓，不能影响正常关闭
                return false;
            }
        }

        private static void StartPipeServer()
        {
            try
            {
                // Each loop pass creates a fresh single-instance server, handles one client and
                // disposes it. Activations are therefore served one at a time.
                Thread t = new Thread(() =>
                {
                    while (!_pipeStop)
                    {
                        try
                        {
                            using (var server = new NamedPipeServerStream(
                                PipeName,
                                PipeDirection.In,
                                1,
                                PipeTransmissionMode.Byte,
                                PipeOptions.Asynchronous))
                            {
                                // WaitForConnection blocks, and setting _pipeStop does not wake
                                // it. The thread is a background thread, so it does not keep the
                                // process alive.
                                server.WaitForConnection();
                                if (_pipeStop) break;

                                string message = "";
                                using (var reader = new StreamReader(server, Encoding.UTF8))
                                {
                                    // Only the first line is read. It is trimmed and then compared
                                    // case-insensitively, so "activate " also triggers activation.
                                    message = (reader.ReadLine() ?? "").Trim();
                                }

                                if (string.Equals(message, "ACTIVATE", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This runs on the listener thread. ActivateExistingUI moves
                                    // the window work onto the UI thread through BeginInvoke.
                                    ActivateExistingUI();
                                }
                            }
                        }
                        catch
                        {
                            // The short pause after any pipe error, such as the name still being
                            // in use, stops the loop from spinning at full speed.
                            Thread.Sleep(120);
                        }
                    }
                });
                // As a background thread, the listener is ended when Application.Run returns and
                // the process exits.
                t.IsBackground = true;
                t.Name = "ObsarenActivatePipeServer";
                t.Start();
            }
            catch { }
        }

        // ✅ 强力切换：优先把 UI 窗口（非登录页）激活到最前
        private static void ActivateExistingUI()
        {
            try
            {
                // Application.OpenForms is read from the listener thread here, and a collection
                // that changes during enumeration throws into the surrounding catch blocks.
                Form target = null;

                // 0) 优先：先从“活跃窗口”里拿（登录页关闭后，主窗口通常还在）
                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f == null) continue;
                        if (f is FormLogin) continue;
                        target = f; // 取“最后一个可用”，通常是最新打开的 UI 窗口
                    }
                }
                catch { }

                // 1) 如果没找到非登录页，就退而求其次：任意窗口（避免完全切不出来）
                if (target == null)
                {
                    try
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            target = f;
                        }
                    }
                    catch { }
                }

                // 2) 真正激活（一定在 UI 线程做）
                if (target != null && target.IsHandleCreated)
                {
                    // BeginInvoke requires a created handle, which was checked above. The form is
                    // picked again on the UI thread because the set of open forms may have
                    // changed.
                    target.BeginInvoke((Action)(() =>
                    {
                        // 再取一次最新 UI 窗口，避免 target 不是最顶层
                        Form best = PickBestForm();
                        if (best == null) best = target;

                        // 登录页仍然保持置中
                        bool maximize = !(best is FormLogin);

                        // A non-login form is maximized, while FormLogin is only restored and
                        // keeps its centered position.
                        BringWindowToFrontHard(best, maximize);
                    }));
                    return;
                }

                // 3) 如果这会儿窗口还没创建完成，就在线程池轮询等创建好再激活
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    // The loop stops at the first form that has a handle. If no such form appears
                    // within the attempts, activation is dropped silently.
                    for (int k = 0; k < 15; k++) // 最多等 15 次（大约 1.8~2.4 秒）
                    {
                        try
                        {
                            Form best = PickBestForm();
                            if (best != null && best.IsHandleCreated)
                            {
                                best.BeginInvoke((Action)(() =>
                                {
                                    bool maximize = !(best is FormLogin);
                                    BringWindowToFrontHard(best, maximize);
                                }));
                                break;
                            }
                        }
                        catch { }
                        Thread.Sleep(120);
                    }
                });
            }
            catch { }
        }

        // ✅ 优先选“非登录页的最顶层窗口”，都没有就退而求其次
        private static Form PickBestForm()
        {
            // fallback takes every entry, even a null one, while best takes only non-login forms.
            // For [FormLogin, A, B] the result is B, and for [FormLogin] alone it is FormLogin.
            Form best = null;
            Form fallback = null;

            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    fallback = f;
                    if (f == null) continue;
                    if (f is FormLogin) continue;
                    best = f; // 最后一个非登录页窗口通常就是最新打开的 UI
                }
            }
            catch { }

            return best ?? fallback;
        }

        /// <summary>
        /// Called on the UI thread through BeginInvoke. Reading Handle there creates the window
        /// handle if it does not exist yet.
        /// </summary>
        private static void BringWindowToFrontHard(Form f, bool maximize)
        {
            if (f == null) return;

            // 登录页永远保持置中，不强制最大化
            if (f is FormLogin) maximize = false;

            try
            {
                IntPtr h = f.Handle;
                if (h == IntPtr.Zero) return;

                // 先确保窗口非最小化
                try
                {
                    if (maximize)
                    {
                        // The native show call and the WinForms WindowState are both set, so the
                        // form's reported state matches the real window.
                        ShowWindowAsync(h, SW_SHOWMAXIMIZED);
                        f.WindowState = FormWindowState.Maximized;
                    }
                    else
                    {
                        ShowWindowAsync(h, SW_RESTORE);
                        if (f.WindowState == FormWindowState.Minimized)
                            f.WindowState = FormWindowState.Normal;
                    }
                }
                catch { }

                // AttachThreadInput 方式更容易在部分 Windows 上把窗口带到最前
                ForceForegroundWindow(h);

                // 兜底：再走一遍 WinForms 行为
                try
                {
                    f.Show();
                    f.BringToFront();
                    f.Activate();

                    // Switching TopMost on and back off raises the window to the top of the
                    // z-order while keeping its original TopMost setting.
                    bool old = f.TopMost;
                    f.TopMost = true;
                    f.TopMost = old;
                }
                catch { }
            }
            catch { }
        }

        // AttachThreadInput 方式比单纯 SetForegroundWindow 更可靠一些（很多机器上效果明显）
        private static void ForceForegroundWindow(IntPtr hWnd)
        {
            try
            {
                // pFg holds the foreground window's thread id, because GetWindowThreadProcessId
                // returns a thread id when the process-id pointer is zero.
                IntPtr fgWnd = GetForegroundWindow();
                uint pFg = GetWindowThreadProcessId(fgWnd, IntPtr.Zero);
                uint pThis = GetCurrentThreadId();

                BringWindowToTop(hWnd);

                // Attaching input to the foreground window's thread lets SetForegroundWindow and
                // SetFocus take effect. The threads are detached right afterwards, so input stays
                // shared only briefly.
                if (pFg != pThis)
                {
                    AttachThreadInput(pFg, pThis, true);
                    SetForegroundWindow(hWnd);
                    SetFocus(hWnd);
                    AttachThreadInput(pFg, pThis, false);
                }
                else
                {
                    SetForegroundWindow(hWnd);
                    SetFocus(hWnd);
                }
            }
            catch
            {
                try { SetForegroundWindow(hWnd); } catch { }
            }
        }

        // ================== 啟機時測試數據庫（快速探測） ==================
        private static bool TestConnection(string connStr)
        {
            // The connection is opened and disposed straight away. Any exception, including a
            // malformed connection string, simply gives false.
            try
            {
                using (SqlConnection c = new SqlConnection(connStr))
                {
                    c.Open();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        // ================== 讀 INI：整數 ==================
        private static int ReadIniInt(string iniFileName, string section, string key, int def)
        {
            // The default is passed as text, so a missing key yields def. A non-numeric value
            // falls back to def as well, so "Modopantalla=2" gives 2 and "Modopantalla=abc" gives
            // 1.
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniFileName);
                // The buffer holds 256 characters, and longer values come back cut to fit.
                StringBuilder sb = new StringBuilder(256);
                GetPrivateProfileString(section, key, def.ToString(), sb, sb.Capacity, path);
                int v;
                return int.TryParse(sb.ToString().Trim(), out v) ? v : def;
            }
            catch
            {
                return def;
            }
        }

        // ================== 讀 INI：字符串（lang=cn/en/es） ==================
        private static string ReadIniString(string iniFileName, string section, string key, string def)
        {
            // A value that is blank after trimming is replaced by def, so "lang= " returns "cn". A
            // null def is treated as "".
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniFileName);
                StringBuilder sb = new StringBuilder(512);
                GetPrivateProfileString(section, key, def ?? "", sb, sb.Capacity, path);
                string v = (sb.ToString() ?? "").Trim();
                return string.IsNullOrWhiteSpace(v) ? (def ?? "") : v;
            }
            catch
            {
                return def ?? "";
            }
        }
    }
}
