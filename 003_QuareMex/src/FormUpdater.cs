/*
 * Compares the version numbers recorded in a local INI file with a cloud manifest for four
 * modules: the main program, the print service, the PDA service and the QR service. When any
 * module is behind, it downloads, extracts and installs that module's package. On Shown,
 * RefreshOnce fetches the manifest on a background thread, BuildModules works out each module's
 * NeedUpdate flag, and UpdateHeader displays the result. StartUpgrade runs its own worker thread:
 * download, extract, stop services, close the main program, run update.sql, copy files, write
 * versions, then restart services. _cloud and _modules are shared between the UI thread and these
 * workers, and every UI change is marshalled through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuareMex
{
    /// <summary>
    /// The window shows local and cloud versions, a timestamped log and two buttons; in auto mode
    /// it needs no user input.
    /// </summary>
    public class FormUpdater : Form
    {
        private Label lblLocal;
        private Label lblCloud;
        private Label lblStatus;
        private TextBox txtLog;
        private Button btnUpgrade;
        private Button btnClose;

        /// <summary>
        /// Default manifest location, used only when the [APP] section of the INI has no
        /// ManifestUrl entry.
        /// </summary>
        private const string ManifestUrl = "https://update.example/restaurante/manifest.json";
        /// <summary>
        /// Used to find the install directory, as the main module's check file and process name,
        /// and as the program launched after a successful upgrade.
        /// </summary>
        private const string PosExeName = "DraveLio.exe";
        /// <summary>
        /// Read and written relative to _appDir, not the updater's own base directory.
        /// </summary>
        private const string LocalIniName = "Local_Settings.ini";

        private const string LocalIniSection = "APP";
        private const string LocalIniAppVersionKey = "Version";
        private const string LocalIniUpdaterVersionKey = "UpdaterVersion";
        private const string LocalIniPrintVersionKey = "PrintVersion";
        private const string LocalIniPdaVersionKey = "PdaVersion";
        private const string LocalIniQrVersionKey = "QrVersion";
        private const string LocalIniManifestUrlKey = "ManifestUrl";

        /// <summary>
        /// Set from the --auto command-line switch.
        /// </summary>
        private bool _autoMode = false;
        /// <summary>
        /// Guards against creating the auto-upgrade timer more than once.
        /// </summary>
        private bool _autoTriggered = false;
        /// <summary>
        /// Written by the refresh worker thread and read by the UI-thread timer, hence volatile;
        /// set even when the refresh fails.
        /// </summary>
        private volatile bool _refreshDone = false;

        /// <summary>
        /// Install directory from ResolveAppDir. INI access and module target paths use it, while
        /// downloads and temporary extraction use the base directory.
        /// </summary>
        private readonly string _appDir;
        /// <summary>
        /// Filled on first need by EnsureConnStrReady and reused for later upgrades in the same
        /// session.
        /// </summary>
        private string _connStr;

        /// <summary>
        /// Stays null until a manifest fetch succeeds; auto mode and StartUpgrade both treat null
        /// as "nothing known".
        /// </summary>
        private SimpleManifest _cloud;
        /// <summary>
        /// Replaced as a whole by each BuildModules call, so references to an older list keep their
        /// per-run flags.
        /// </summary>
        private List<UpdateModule> _modules = new List<UpdateModule>();

        public FormUpdater(bool autoMode)
        {
            _autoMode = autoMode;
            _appDir = ResolveAppDir(AppDomain.CurrentDomain.BaseDirectory);
            InitializeComponent();

            // The refresh starts only once the window is visible, so the log and labels can show
            // progress.
            Shown += (s, e) =>
            {
                RefreshOnce();

                if (_autoMode && !_autoTriggered)
                {
                    _autoTriggered = true;

                    // A WinForms timer ticks on the UI thread and polls every 900 ms until the
                    // refresh finishes. If the manifest could not be fetched, _cloud is null, so
                    // the timer stops and the window stays open showing the error.
                    var t = new System.Windows.Forms.Timer();
                    t.Interval = 900;
                    t.Tick += (ss, ee) =>
                    {
                        if (!_refreshDone) return;
                        t.Stop();
                        if (_cloud != null && NeedUpgrade())
                        {
                            StartUpgrade();
                        }
                        else if (_cloud != null && !NeedUpgrade())
                        {
                            // Nothing needs updating, so auto mode exits without user interaction.
                            try { this.Close(); } catch { }
                        }
                    };
                    t.Start();
                }
            };
        }

        /// <summary>
        /// Builds the layout in code. The Fill panel is added before the Top and Bottom panels
        /// because later-added controls dock first, leaving the log to take the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            Text = BuildWindowTitle();
            StartPosition = FormStartPosition.CenterScreen;

            Icon = new Icon(new MemoryStream(Properties.Resources.logo));
            Width = 820;
            Height = 560;

            var top = new Panel { Dock = DockStyle.Top, Height = 112 };
            var mid = new Panel { Dock = DockStyle.Fill };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64 };

            lblLocal = new Label { Left = 16, Top = 12, Width = 780, Height = 34, Font = new System.Drawing.Font("Segoe UI", 10.5f) };
            lblCloud = new Label { Left = 16, Top = 46, Width = 780, Height = 34, Font = new System.Drawing.Font("Segoe UI", 10.5f) };
            lblStatus = new Label { Left = 16, Top = 80, Width = 780, Height = 24, Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold) };

            top.Controls.Add(lblLocal);
            top.Controls.Add(lblCloud);
            top.Controls.Add(lblStatus);

            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Consolas", 10f)
            };

            mid.Controls.Add(txtLog);

            btnUpgrade = new Button { Text = "一键升级", Width = 160, Height = 38, Left = 16, Top = 12 };
            btnClose = new Button { Text = "关闭", Width = 160, Height = 38, Left = 186, Top = 12 };

            btnUpgrade.Click += (s, e) => StartUpgrade();
            btnClose.Click += (s, e) => Close();

            bottom.Controls.Add(btnUpgrade);
            bottom.Controls.Add(btnClose);

            Controls.Add(mid);
            Controls.Add(top);
            Controls.Add(bottom);

            lblLocal.Text = "本地：-";
            lblCloud.Text = "云端：-";
            lblStatus.Text = "状态：读取中...";
        }

        /// <summary>
        /// Disables both buttons while a refresh or upgrade runs, so the window cannot be closed
        /// mid-upgrade; calls from worker threads are posted to the UI thread.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetBusy), busy);
                return;
            }

            btnUpgrade.Enabled = !busy;
            btnClose.Enabled = !busy;
        }

        /// <summary>
        /// Prefixes each message with the local time as HH:mm:ss and posts it to the UI thread when
        /// called from a worker.
        /// </summary>
        private void Log(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), msg);
                return;
            }

            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
        }

        /// <summary>
        /// Must be called on the UI thread because it clears the log directly; the manifest fetch
        /// itself runs on a background thread.
        /// </summary>
        private void RefreshOnce()
        {
            SetBusy(true);
            txtLog.Clear();

            var th = new Thread(() =>
            {
                try
                {
                    // Local versions are actually read later, inside BuildModules.
                    Log("读取本地版本...");
                    Log("获取云端版本...");
                    // An INI ManifestUrl value overrides the built-in default.
                    _cloud = CloudUpdateClient.GetManifest(GetIniValue(LocalIniSection, LocalIniManifestUrlKey, ManifestUrl));

                    BuildModules();
                    UpdateHeader();
                }
                catch (Exception ex)
                {
                    // Runs on the worker thread, so the label is updated through the marshalling
                    // helper.
                    lblStatusSafe("状态：读取失败");
                    Log("❌ " + ex.Message);
                }
                finally
                {
                    // Set in finally so the auto-mode timer stops waiting even after a failure.
                    _refreshDone = true;
                    SetBusy(false);
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Rebuilds the module list from the current INI contents and _cloud; a missing manifest
        /// gives every module null cloud fields, so none is marked for update. The print service
        /// installs into the app directory; the PDA and QR services install into the "pda" and "qr"
        /// subfolders.
        /// </summary>
        private void BuildModules()
        {
            var list = new List<UpdateModule>();

            // MustCheck makes the main program count as installed even when its exe is missing.
            list.Add(new UpdateModule
            {
                Name = "主程序",
                VersionKey = LocalIniAppVersionKey,
                LocalVersion = GetIniValue(LocalIniSection, LocalIniAppVersionKey, ""),
                CloudVersion = _cloud != null ? _cloud.AppVersion : null,
                Url = _cloud != null ? _cloud.AppUrl : null,
                ZipName = "Release.zip",
                ExtractToDir = _appDir,
                CheckFilePath = Path.Combine(_appDir, PosExeName),
                ProcessName = Path.GetFileNameWithoutExtension(PosExeName),
                MustCheck = true
            });

            list.Add(new UpdateModule
            {
                Name = "打印服务",
                VersionKey = LocalIniPrintVersionKey,
                LocalVersion = GetIniValue(LocalIniSection, LocalIniPrintVersionKey, ""),
                CloudVersion = _cloud != null ? _cloud.PrintVersion : null,
                Url = _cloud != null ? _cloud.PrintUrl : null,
                ZipName = "print.zip",
                ExtractToDir = _appDir,
                CheckFilePath = Path.Combine(_appDir, "PrintService.exe"),
                ProcessName = "PrintService",
                MustCheck = false
            });

            list.Add(new UpdateModule
            {
                Name = "PDA 点菜宝服务",
                VersionKey = LocalIniPdaVersionKey,
                LocalVersion = GetIniValue(LocalIniSection, LocalIniPdaVersionKey, ""),
                CloudVersion = _cloud != null ? _cloud.PdaVersion : null,
                Url = _cloud != null ? _cloud.PdaUrl : null,
                ZipName = "pda.zip",
                ExtractToDir = Path.Combine(_appDir, "pda"),
                CheckFilePath = Path.Combine(_appDir, "pda", "AltaRia.exe"),
                ProcessName = "AltaRia",
                MustCheck = false
            });

            list.Add(new UpdateModule
            {
                Name = "QR 二维码点单服务",
                VersionKey = LocalIniQrVersionKey,
                LocalVersion = GetIniValue(LocalIniSection, LocalIniQrVersionKey, ""),
                CloudVersion = _cloud != null ? _cloud.QrVersion : null,
                Url = _cloud != null ? _cloud.QrUrl : null,
                ZipName = "QRmenuService.zip",
                ExtractToDir = Path.Combine(_appDir, "qr"),
                CheckFilePath = Path.Combine(_appDir, "qr", "QRmenuService.exe"),
                ProcessName = "QRmenuService",
                MustCheck = false
            });

            foreach (var m in list)
            {
                // Optional modules count as installed only when their check executable exists, so
                // they are never installed fresh.
                m.ExistsLocal = m.MustCheck || File.Exists(m.CheckFilePath);
                m.NeedUpdate = ShouldUpdateModule(m);
            }

            _modules = list;
        }

        /// <summary>
        /// Tests in order: the module is not installed, or the manifest lacks a version or URL,
        /// means no update. A blank local version means update. Otherwise the two versions are
        /// compared.
        /// </summary>
        private bool ShouldUpdateModule(UpdateModule m)
        {
            if (m == null) return false;
            if (!m.ExistsLocal) return false;
            if (string.IsNullOrEmpty(m.CloudVersion) || string.IsNullOrEmpty(m.Url)) return false;

            if (string.IsNullOrWhiteSpace(m.LocalVersion))
            {
                return true;
            }

            return IsCloudVersionNewer(m.CloudVersion, m.LocalVersion);
        }

        /// <summary>
        /// True when at least one module in the current list is flagged; an empty or null list
        /// means no upgrade.
        /// </summary>
        private bool NeedUpgrade()
        {
            if (_modules == null || _modules.Count == 0) return false;
            foreach (var m in _modules)
            {
                if (m.NeedUpdate) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks modules up by VersionKey and joins the four texts with " | " into the local and
        /// cloud labels.
        /// </summary>
        private void UpdateHeader()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateHeader));
                return;
            }

            var app = _modules.FirstOrDefault(m => m.VersionKey == LocalIniAppVersionKey);
            var print = _modules.FirstOrDefault(m => m.VersionKey == LocalIniPrintVersionKey);
            var pda = _modules.FirstOrDefault(m => m.VersionKey == LocalIniPdaVersionKey);
            var qr = _modules.FirstOrDefault(m => m.VersionKey == LocalIniQrVersionKey);

            lblLocal.Text = "本地："
                + ModuleVersionText(app) + " | "
                + ModuleVersionText(print) + " | "
                + ModuleVersionText(pda) + " | "
                + ModuleVersionText(qr);

            lblCloud.Text = "云端："
                + ModuleCloudText(app) + " | "
                + ModuleCloudText(print) + " | "
                + ModuleCloudText(pda) + " | "
                + ModuleCloudText(qr);

            lblStatus.Text = NeedUpgrade() ? "状态：需要升级" : "状态：已是最新";

            UpdateWindowTitle();
        }

        private void UpdateWindowTitle()
        {
            Text = BuildWindowTitle();
        }

        /// <summary>
        /// Shows the updater version stored in the INI, or a placeholder when it is blank.
        /// </summary>
        private string BuildWindowTitle()
        {
            try
            {
                string v = GetIniValue(LocalIniSection, LocalIniUpdaterVersionKey, "");
                if (string.IsNullOrWhiteSpace(v)) v = "未记录";
                return "OBSAREN Restaurante - 升级  v" + v.Trim();
            }
            catch
            {
                return "OBSAREN Restaurante - 升级";
            }
        }

        private void lblStatusSafe(string t)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(lblStatusSafe), t);
                return;
            }

            lblStatus.Text = t;
        }

        /// <summary>
        /// An optional module that is not installed shows as not installed; the main program always
        /// shows its version or a placeholder.
        /// </summary>
        private string ModuleVersionText(UpdateModule m)
        {
            if (m == null) return "-";
            if (!m.ExistsLocal && !m.MustCheck) return m.Name + " 未安装";
            return m.Name + " " + (string.IsNullOrWhiteSpace(m.LocalVersion) ? "未记录" : m.LocalVersion);
        }

        /// <summary>
        /// Skipped modules show a skip marker instead of the cloud version.
        /// </summary>
        private string ModuleCloudText(UpdateModule m)
        {
            if (m == null) return "-";
            if (!m.ExistsLocal && !m.MustCheck) return m.Name + " 跳过";
            return m.Name + " " + (string.IsNullOrWhiteSpace(m.CloudVersion) ? "-" : m.CloudVersion);
        }

        /// <summary>
        /// Works in phases, so every package is downloaded and extracted before any service is
        /// stopped or any file is overwritten. Any exception aborts the remaining phases, logs the
        /// error and restarts services stopped so far.
        /// </summary>
        private void StartUpgrade()
        {
            SetBusy(true);

            var th = new Thread(() =>
            {
                // Zips and the temporary folder go under the updater's base directory, which can
                // differ from _appDir.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var tmpRoot = Path.Combine(baseDir, "_tmp_update");

                try
                {
                    if (_cloud == null) throw new Exception("云端版本未获取成功");

                    // Recomputes the decisions from the current INI and files instead of trusting
                    // the state from the last refresh.
                    BuildModules();

                    List<UpdateModule> doUpdate = _modules.Where(m => m.NeedUpdate).ToList();

                    // Returning here still runs the finally block, so the buttons are re-enabled.
                    if (doUpdate.Count == 0)
                    {
                        Log("已是最新，无需升级");
                        UpdateHeader();
                        return;
                    }

                    Log("准备升级...");

                    // Removes leftovers from an earlier run before extracting.
                    SafeDeleteDir(tmpRoot);
                    Directory.CreateDirectory(tmpRoot);

                    foreach (var m in doUpdate)
                    {
                        m.LocalZipPath = Path.Combine(baseDir, m.ZipName);
                        SafeDeleteFile(m.LocalZipPath);

                        Log("下载 " + m.Name + " 升级包...");
                        CloudUpdateClient.DownloadFile(m.Url, m.LocalZipPath);

                        var fi = new FileInfo(m.LocalZipPath);
                        // A missing or zero-length download aborts the whole upgrade before any
                        // service is touched.
                        if (!fi.Exists || fi.Length <= 0) throw new Exception(m.Name + " 升级包下载失败或为空");
                    }

                    foreach (var m in doUpdate)
                    {
                        // Each package gets its own subfolder named after its zip; for example,
                        // "print.zip" extracts to "_tmp_update\print".
                        m.TempExtractDir = Path.Combine(tmpRoot, SafeFolderName(m.ZipName));
                        Log("解压 " + m.Name + " 升级包...");
                        ZipUtil.ExtractZip(m.LocalZipPath, m.TempExtractDir);
                        m.PackageRoot = DetectPackageRoot(m.TempExtractDir);
                    }

                    Log("检查并停止需要升级的服务...");
                    // Only optional modules being updated are checked here; WasRunning records
                    // which ones to restart later.
                    foreach (var m in doUpdate.Where(x => !x.MustCheck && x.ExistsLocal))
                    {
                        m.WasRunning = IsProcessRunning(m.ProcessName);

                        if (m.WasRunning)
                        {
                            Log("停止 " + m.Name + "...");
                            CloseProcessByName(m.ProcessName, 8000);
                        }
                    }

                    var ma = doUpdate.FirstOrDefault(m => m.VersionKey == LocalIniAppVersionKey);
                    if (ma != null)
                    {
                        // The main program is closed whenever it is in the update set, and this
                        // happens before update.sql runs and files are copied.
                        CloseProcessByName(Path.GetFileNameWithoutExtension(PosExeName), 8000, "关闭主程序...");
                    }

                    if (ma != null)
                    {
                        // Searches the whole extracted main package and uses the first update.sql
                        // found; the database step runs only when the main program is updated.
                        string sql = FindFirstFile(ma.PackageRoot, "update.sql");
                        if (!string.IsNullOrEmpty(sql) && File.Exists(sql))
                        {
                            Log("升级数据库...");
                            // Throws if no connection string is available, aborting before any
                            // file is copied.
                            EnsureConnStrReady();
                            using (var conn = new SqlConnection(_connStr))
                            {
                                conn.Open();
                                SqlRunner.ExecuteSqlFileIfExists(conn, sql);
                            }
                        }
                        else
                        {
                            Log("数据库无需升级");
                        }
                    }

                    // Files are copied only after the services and the main program have been
                    // stopped.
                    foreach (var m in doUpdate)
                    {
                        Log("覆盖 " + m.Name + " 文件...");

                        if (!Directory.Exists(m.ExtractToDir)) Directory.CreateDirectory(m.ExtractToDir);

                        FileCopier.CopyAllFromExtractDir(m.PackageRoot, m.ExtractToDir);
                    }

                    Log("写入本地版本...");
                    // Versions are written only after every copy succeeds, so a failed upgrade
                    // keeps the old versions and the next check offers it again.
                    foreach (var m in doUpdate)
                    {
                        SetIniValue(LocalIniSection, m.VersionKey, m.CloudVersion);
                    }

                    Log("✅ 升级完成");

                    foreach (var m in doUpdate)
                    {
                        SafeDeleteFile(m.LocalZipPath);
                    }

                    SafeDeleteDir(tmpRoot);

                    // Must run before the BuildModules call below: it reads WasRunning from the
                    // current _modules, and a rebuilt list would have every flag false.
                    RestoreStoppedServices();

                    BuildModules();
                    UpdateHeader();

                    // Runs on the UI thread. After the user confirms the modal message, it
                    // launches the main program from _appDir and closes the updater. Errors here
                    // are swallowed.
                    BeginInvoke(new Action(delegate()
                    {
                        try
                        {
                            MessageBox.Show(this,
                                "升级完成！点击“确定”将自动打开主程序。",
                                "OBSAREN Restaurante - 升级",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);

                            Log("启动主程序...");
                            var mainExe = Path.Combine(_appDir, PosExeName);
                            if (File.Exists(mainExe))
                            {
                                Process.Start(new ProcessStartInfo(mainExe) { WorkingDirectory = _appDir });
                            }
                            else
                            {
                                Log("找不到主程序（请确认文件存在）");
                            }

                            Close();
                        }
                        catch { }
                    }));
                }
                catch (Exception ex)
                {
                    Log("❌ 升级失败: " + ex.Message);
                    RestoreStoppedServices();
                }
                finally
                {
                    // Runs before the posted completion dialog, re-enabling the buttons.
                    SetBusy(false);
                }
            });

            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Restarts only modules this run stopped: optional, installed, updated and previously
        /// running. It skips any that are already running again. A failure for one module, such as
        /// a declined elevation prompt, is logged and the loop continues.
        /// </summary>
        private void RestoreStoppedServices()
        {
            try
            {
                if (_modules == null) return;

                Log("恢复服务...");

                foreach (var m in _modules.Where(x => !x.MustCheck && x.ExistsLocal && x.NeedUpdate && x.WasRunning))
                {
                    try
                    {
                        if (IsProcessRunning(m.ProcessName))
                        {
                            continue;
                        }

                        if (File.Exists(m.CheckFilePath))
                        {
                            Log("以管理员身份启动 " + m.Name + "...");
                            StartProcessAsAdmin(m.CheckFilePath, Path.GetDirectoryName(m.CheckFilePath));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("⚠ " + m.Name + " 启动失败：" + ex.Message);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the "runas" verb, which requires UseShellExecute, to request elevation; the working
        /// directory defaults to the exe's folder.
        /// </summary>
        private void StartProcessAsAdmin(string exePath, string workingDir)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return;

            Process.Start(new ProcessStartInfo(exePath)
            {
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDir)
                    ? Path.GetDirectoryName(exePath)
                    : workingDir,
                UseShellExecute = true,
                Verb = "runas"
            });
        }

        /// <summary>
        /// When both strings parse as System.Version, the comparison is numeric: "1.10.0" against
        /// "1.9.2" is newer. If either fails to parse, such as "5" or "v2", any case-insensitive
        /// difference in the trimmed text counts as newer.
        /// </summary>
        private bool IsCloudVersionNewer(string cloudVersion, string localVersion)
        {
            try
            {
                if (Version.TryParse((cloudVersion ?? "").Trim(), out var cv))
                {
                    if (Version.TryParse((localVersion ?? "0.0.0").Trim(), out var lv))
                    {
                        return cv > lv;
                    }
                }
            }
            catch { }

            return !string.Equals((cloudVersion ?? "").Trim(), (localVersion ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the base directory, then Directory.GetParent of it, then GetParent of that result,
        /// returning the first one that contains PosExeName. If none matches or an error occurs, it
        /// returns baseDir.
        /// </summary>
        private string ResolveAppDir(string baseDir)
        {
            try
            {
                if (string.IsNullOrEmpty(baseDir)) return AppDomain.CurrentDomain.BaseDirectory;
                var dir = baseDir;
                string parent = null;
                string parent2 = null;

                try { parent = Directory.GetParent(dir)?.FullName; } catch { }
                try { parent2 = Directory.GetParent(parent ?? "")?.FullName; } catch { }

                if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, PosExeName))) return dir;
                if (!string.IsNullOrEmpty(parent) && File.Exists(Path.Combine(parent, PosExeName))) return parent;
                if (!string.IsNullOrEmpty(parent2) && File.Exists(Path.Combine(parent2, PosExeName))) return parent2;
            }
            catch { }

            return baseDir;
        }

        /// <summary>
        /// If the extracted folder has no loose files and exactly one subfolder, that subfolder
        /// becomes the root. For example, a zip holding only "Release\..." is copied from
        /// "_tmp_update\Release\Release". Otherwise, and on any error, it returns tempDir itself.
        /// </summary>
        private string DetectPackageRoot(string tempDir)
        {
            try
            {
                if (string.IsNullOrEmpty(tempDir) || !Directory.Exists(tempDir)) return tempDir;

                var files = Directory.GetFiles(tempDir, "*.*", SearchOption.TopDirectoryOnly);
                var dirs = Directory.GetDirectories(tempDir, "*", SearchOption.TopDirectoryOnly);

                if ((files == null || files.Length == 0))
                {
                    if (dirs != null && dirs.Length == 1) return dirs[0];
                }

                return tempDir;
            }
            catch
            {
                return tempDir;
            }
        }

        /// <summary>
        /// Searches recursively and returns the first entry Directory.GetFiles yields; it returns
        /// null for a missing root, no match or any error.
        /// </summary>
        private string FindFirstFile(string rootDir, string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(rootDir) || !Directory.Exists(rootDir)) return null;
                var files = Directory.GetFiles(rootDir, fileName, SearchOption.AllDirectories);
                if (files == null || files.Length == 0) return null;
                return files[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The error text from DbConfig is discarded. An empty connection string throws, which
        /// aborts the upgrade through StartUpgrade's catch.
        /// </summary>
        private void EnsureConnStrReady()
        {
            if (!string.IsNullOrEmpty(_connStr)) return;

            Log("读取数据库配置...");

            string err;
            _connStr = DbConfig.GetConnectionString(out err);

            if (string.IsNullOrEmpty(_connStr))
            {
                throw new Exception("无法读取 dbconfig（需要执行 update.sql 时必须能连接数据库）");
            }
        }

        /// <summary>
        /// Drops the extension and replaces invalid filename characters with '_'. It falls back to
        /// "pkg" when nothing remains, as with ".zip".
        /// </summary>
        private string SafeFolderName(string name)
        {
            var v = Path.GetFileNameWithoutExtension(name ?? "pkg");
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                v = v.Replace(c, '_');
            }
            return string.IsNullOrEmpty(v) ? "pkg" : v;
        }

        /// <summary>
        /// Deletes recursively; failures are swallowed, so leftovers can remain.
        /// </summary>
        private void SafeDeleteDir(string dir)
        {
            try
            {
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
        }

        /// <summary>
        /// Missing files and delete failures are both ignored.
        /// </summary>
        private void SafeDeleteFile(string file)
        {
            try
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                    File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// Expects a name without ".exe"; a lookup error counts as not running.
        /// </summary>
        private bool IsProcessRunning(string processName)
        {
            try
            {
                var ps = Process.GetProcessesByName(processName);
                return ps != null && ps.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// First asks each windowed instance to close, then polls every 300 ms until none remain.
        /// With timeoutMs of 8000 that is 27 polls, about 8.1 seconds. It then kills the survivors
        /// and pauses 600 ms. Unlike IsProcessRunning, lookup errors here propagate to the caller.
        /// </summary>
        private void CloseProcessByName(string processName, int timeoutMs, string logText = null)
        {
            var ps = Process.GetProcessesByName(processName);
            if (ps == null || ps.Length == 0) return;

            if (!string.IsNullOrEmpty(logText)) Log(logText);

            foreach (var p in ps)
            {
                try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
            }

            int sp = 0;
            while (sp < timeoutMs)
            {
                Thread.Sleep(300);
                sp += 300;
                ps = Process.GetProcessesByName(processName);
                if (ps == null || ps.Length == 0) return;
            }

            foreach (var p in ps)
            {
                try { p.Kill(); } catch { }
            }

            Thread.Sleep(600);
        }

        /// <summary>
        /// A minimal INI reader: it skips blank lines and lines starting with ';' or '#', and
        /// matches section and key case-insensitively. The first match wins and its value is
        /// everything after the first '=', trimmed, so "Version = 1.2.3" gives "1.2.3". A missing
        /// file, section or key, or a read error, returns fallback.
        /// </summary>
        private string GetIniValue(string section, string key, string fallback)
        {
            try
            {
                var path = Path.Combine(_appDir, LocalIniName);
                if (!File.Exists(path)) return fallback;

                string curSection = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = (raw ?? "").Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith(";") || line.StartsWith("#")) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        curSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    if (!string.Equals(curSection, section, StringComparison.OrdinalIgnoreCase)) continue;

                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines whose key would be empty.
                    if (eq <= 0) continue;

                    var k = line.Substring(0, eq).Trim();
                    if (!string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) continue;

                    return line.Substring(eq + 1).Trim();
                }

                return fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Rewrites the whole file and works only in the first matching section. An existing key
        /// line is replaced; otherwise the entry is inserted right after the header. If the section
        /// is missing, it is appended after a blank separator line. Errors are swallowed, so a
        /// failed write leaves the old value in place.
        /// </summary>
        private void SetIniValue(string section, string key, string value)
        {
            try
            {
                var path = Path.Combine(_appDir, LocalIniName);

                var lines = File.Exists(path)
                    ? new List<string>(File.ReadAllLines(path))
                    : new List<string>();

                bool inSection = false;
                int idxSection = -1;
                int idxKey = -1;

                for (int i = 0; i < lines.Count; i++)
                {
                    var line = (lines[i] ?? "").Trim();

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        var sec = line.Substring(1, line.Length - 2).Trim();
                        if (string.Equals(sec, section, StringComparison.OrdinalIgnoreCase))
                        {
                            inSection = true;
                            idxSection = i;
                            continue;
                        }

                        // The next section header ends the search, so keys of the same name in
                        // later sections are never touched.
                        if (inSection) break;
                    }

                    if (!inSection) continue;

                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;

                    var k = line.Substring(0, eq).Trim();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    {
                        idxKey = i;
                        break;
                    }
                }

                if (idxSection < 0)
                {
                    if (lines.Count > 0) lines.Add("");
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + value);
                }
                else
                {
                    if (idxKey >= 0)
                    {
                        lines[idxKey] = key + "=" + value;
                    }
                    else
                    {
                        lines.Insert(idxSection + 1, key + "=" + value);
                    }
                }

                File.WriteAllLines(path, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Holds three groups of fields: configuration and versions set by BuildModules, the
        /// ExistsLocal and NeedUpdate decisions made there, and per-run paths and the WasRunning
        /// flag filled in by StartUpgrade.
        /// </summary>
        private class UpdateModule
        {
            public string Name;
            public string VersionKey;
            public string LocalVersion;
            public string CloudVersion;
            public string Url;

            public string ZipName;
            public string ExtractToDir;
            public string CheckFilePath;
            public string ProcessName;
            public bool MustCheck;

            public bool ExistsLocal;
            public bool NeedUpdate;
            public bool WasRunning;

            public string LocalZipPath;
            public string TempExtractDir;
            public string PackageRoot;
        }
    }
}
