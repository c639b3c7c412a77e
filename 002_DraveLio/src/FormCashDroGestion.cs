/*
 * Shows a CashDro web page from the [CASHDRO] settings in Local_Settings.ini inside a WebView2
 * that fills this form. The constructor reads the icon and settings and builds the controls, and
 * OnShown then creates the browser environment, hooks its events, injects a script that adds old
 * Internet Explorer functions, and navigates to the menu URL, which carries the credentials in its
 * hash. A five-second one-shot timer starts with the navigation; if no navigation has succeeded by
 * then, a background TCP probe of the host decides whether to replace the browser with an error
 * card. The two flags _loadedOk and _showingError are shared by the timer, the probe callback, the
 * navigation handler and the error page, so that each check runs at most once per attempt. Windows
 * opened by the page become child forms whose WebView2 instances share the same environment and
 * handlers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveLio
{
    /// <summary>
    /// CashDro 管理页面。将配置中的 CashDro 地址直接嵌入当前窗口显示。
    /// </summary>
    public class FormCashDroGestion : Form
    {
        /// <summary>
        /// Full menu URL built by LoadConfig; when it is left empty, InitAndNavigateAsync shows the
        /// "address not set" card instead of loading anything.
        /// </summary>
        private string _url = string.Empty;
        private string _origin = string.Empty;
        /// <summary>
        /// The trimmed username and password from the ini file, escaped into the URL hash by
        /// BuildCashDroMenuUrl.
        /// </summary>
        private string _username = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// The configured host name; certificate and permission requests are matched against it,
        /// and the reachability probe connects to it.
        /// </summary>
        private string _host = string.Empty;
        /// <summary>
        /// 443 unless BaseUrl names a different port.
        /// </summary>
        private int _port = 443;
        private WebView2 web;
        /// <summary>
        /// One-shot watchdog: started just before navigation and stopped by a successful load, by
        /// its own first tick, or by the error page.
        /// </summary>
        private Timer navTimer;
        /// <summary>
        /// Kept so that popup windows can be created in the same environment as the main view.
        /// </summary>
        private CoreWebView2Environment _env;
        /// <summary>
        /// Set by a successful navigation; it stops the watchdog from probing.
        /// </summary>
        private bool _loadedOk;
        /// <summary>
        /// Set while the error card is shown, so the timer and the probe callback do not build a
        /// second card.
        /// </summary>
        private bool _showingError;

        /// <summary>
        /// One background colour shared by the form, both WebView2 defaults, the error page and the
        /// popup forms.
        /// </summary>
        private readonly Color CBack = Color.FromArgb(242, 242, 247);

        /// <summary>
        /// Only prepares the form; the browser is started later in OnShown, after the window has
        /// been shown.
        /// </summary>
        public FormCashDroGestion()
        {
            Text = Lang.TMulti("cashdro.gestion.title", "CashDro 管理");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1220, 700);
            MinimumSize = new Size(1220, 700);
            BackColor = CBack;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // The icon is set first, so the popup forms created later can clone it.
            LoadInheritedIcon();
            LoadConfig();
            BuildUI();
        }

        /// <summary>
        /// Because this is async void, any exception escaping here would not reach a caller, which
        /// is why InitAndNavigateAsync catches its own failures.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await InitAndNavigateAsync();
        }

        /// <summary>
        /// The timer and the view are set to null after disposal, so a later timer tick or queued
        /// probe callback finds nothing to stop.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (navTimer != null)
                {
                    navTimer.Stop();
                    navTimer.Dispose();
                    navTimer = null;
                }
                if (web != null)
                {
                    web.Dispose();
                    web = null;
                }
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Takes the icon of the first open form, which is usually the main window, and falls back
        /// to logo.ico in the application folder; if both fail, the default icon stays.
        /// </summary>
        private void LoadInheritedIcon()
        {
            try
            {
                if (Application.OpenForms != null && Application.OpenForms.Count > 0 && Application.OpenForms[0].Icon != null)
                {
                    // A clone is assigned so that this form holds its own Icon object rather than
                    // sharing the other form's instance.
                    Icon = (Icon)Application.OpenForms[0].Icon.Clone();
                    return;
                }
            }
            catch { }

            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
                if (File.Exists(p))
                {
                    Icon = new Icon(p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a new WebView2 and a new timer on each call; the constructor calls it once, and
        /// the reload button calls it again after clearing the controls.
        /// </summary>
        private void BuildUI()
        {
            web = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = CBack
            };
            if (Type.GetType("Mono.Runtime") == null) Controls.Add(web); // its paint calls user32, which Mono lacks: the page then cannot be shown

            // The timer is only configured here; InitAndNavigateAsync is what starts it.
            navTimer = new Timer();
            // Five seconds of grace before a page that has not loaded is treated as a possible
            // connection problem.
            navTimer.Interval = 5000;
            navTimer.Tick += NavTimer_Tick;
        }

        private void LoadConfig()
        {
            string raw = ReadIni("CASHDRO", "BaseUrl");
            raw = (raw ?? string.Empty).Trim();

            // The credentials are read even when BaseUrl is empty, but they are only used once an
            // origin exists.
            _username = (ReadIni("CASHDRO", "Username") ?? string.Empty).Trim();
            _password = (ReadIni("CASHDRO", "Password") ?? string.Empty).Trim();

            // With no address, all three fields are cleared and _url stays empty, which makes
            // InitAndNavigateAsync show the "not set" card.
            if (raw.Length == 0)
            {
                _url = string.Empty;
                _origin = string.Empty;
                _host = string.Empty;
                return;
            }

            // Any http or https prefix is dropped here and https is added back below, so the
            // device is always addressed over https.
            raw = RemoveProtocol(raw).Trim().TrimStart('/').TrimEnd('/');

            try
            {
                // Any path after the host is parsed but then dropped by GetLeftPart, so the origin
                // keeps only scheme, host and port.
                Uri parsed = new Uri("https://" + raw);
                _host = parsed.Host;
                // For https, IsDefaultPort is true exactly when the port is 443, so an explicit
                // ":443" and no port give the same value.
                _port = parsed.IsDefaultPort ? 443 : parsed.Port;
                _origin = parsed.GetLeftPart(UriPartial.Authority);
            }
            catch
            {
                string hostPort = raw.Split('/')[0];
                _host = hostPort.Split(':')[0];
                _port = 443;
                _origin = "https://" + hostPort;
            }

            // CashDro 原页面的登录入口是 #/menu?username=...&password=...
            _url = BuildCashDroMenuUrl();
        }

        /// <summary>
        /// Each credential is percent-escaped so it cannot break the hash query. Example: user
        /// "admin" and password "a&amp;b c" give
        /// ".../Cashdro3Web/index.html#/menu?username=admin&amp;password=a%26b%20c".
        /// </summary>
        private string BuildCashDroMenuUrl()
        {
            string user = System.Uri.EscapeDataString(_username ?? string.Empty);
            string pass = System.Uri.EscapeDataString(_password ?? string.Empty);
            return _origin.TrimEnd('/') + "/Cashdro3Web/index.html#/menu?username=" + user + "&password=" + pass;
        }

        private string RemoveProtocol(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            text = text.Trim();
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return text.Substring(7);
            }
            if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return text.Substring(8);
            }
            return text;
        }

        /// <summary>
        /// Each call resets both flags first, so a reload starts a fresh watchdog cycle.
        /// </summary>
        private async System.Threading.Tasks.Task InitAndNavigateAsync()
        {
            if (string.IsNullOrWhiteSpace(_url))
            {
                ShowErrorPage(Lang.TMulti("cashdro.error.no_url", "CashDro 地址未设置。"), false);
                return;
            }

            try
            {
                _loadedOk = false;
                _showingError = false;

                // The browser profile is kept per user under
                // LocalApplicationData\DraveLio\WebView2_CashDro; CreateDirectory does nothing if
                // the folder already exists.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DraveLio",
                    "WebView2_CashDro");

                Directory.CreateDirectory(userDataFolder);

                // Chromium command-line switches for the browser process; the last one embeds
                // _origin, so LoadConfig must have run before this point.
                string args =
                    "--allow-insecure-localhost " +
                    "--disable-popup-blocking " +
                    "--allow-running-insecure-content " +
                    "--disable-features=BlockInsecurePrivateNetworkRequests " +
                    "--unsafely-treat-insecure-origin-as-secure=" + _origin;

                // The environment is stored in _env because NewWindowRequested creates popups with
                // this same environment.
                _env = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    new CoreWebView2EnvironmentOptions(args));

                // CoreWebView2 stays null until this await completes, so the events can only be
                // hooked after it.
                await web.EnsureCoreWebView2Async(_env);
                HookWebView2Events();

                // Stop then Start restarts the full five-second countdown from this moment,
                // including when the reload button runs this method.
                if (navTimer != null)
                {
                    navTimer.Stop();
                    navTimer.Start();
                }

                // The timer is started before Navigate, so a page that never answers is still
                // caught by the watchdog.
                web.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                // Any failure in creating the environment or the view shows a card with a reload
                // button, with the exception text on a second line.
                ShowErrorPage(
                    Lang.TMulti("cashdro.error.webview2_missing", "当前内嵌浏览器组件不可用，请安装 Microsoft.Web.WebView2。") + "\r\n" + ex.Message,
                    true);
            }
        }

        /// <summary>
        /// Returns without doing anything if the view has not been initialised; otherwise it wires
        /// the handlers and applies the browser settings.
        /// </summary>
        private void HookWebView2Events()
        {
            if (web == null || web.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                // Removing each handler first keeps a repeated call from subscribing it twice;
                // removing a handler that was never added has no effect on a C# event.
                web.CoreWebView2.ServerCertificateErrorDetected -= CoreWebView2_ServerCertificateErrorDetected;
                web.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                web.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                web.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                web.CoreWebView2.PermissionRequested -= CoreWebView2_PermissionRequested;
                web.CoreWebView2.ScriptDialogOpening -= CoreWebView2_ScriptDialogOpening;
            }
            catch { }

            web.CoreWebView2.ServerCertificateErrorDetected += CoreWebView2_ServerCertificateErrorDetected;
            web.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            web.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            web.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            web.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
            web.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;

            // This async void call is started and not awaited, so the method goes on to apply the
            // settings while the script registration is still in progress.
            TryInstallCashDroJsCompatibility();

            try
            {
                // CashDro 老页面大量使用 window.alert / window.confirm / window.prompt。
                // WebView2 需要显式允许并由宿主接管。
                web.CoreWebView2.Settings.IsScriptEnabled = true;
                web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                web.CoreWebView2.Settings.AreHostObjectsAllowed = true;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Registers the compatibility script with AddScriptToExecuteOnDocumentCreatedAsync, so it
        /// runs on every new document in this view before the page's own scripts; any error is
        /// ignored.
        /// </summary>
        private async void TryInstallCashDroJsCompatibility()
        {
            try
            {
                if (web == null || web.CoreWebView2 == null)
                {
                    return;
                }

                // CashDro 老页面大量使用 IE/JScript 语法。Edge/WebView2 是 Chromium，
                // 没有 attachEvent/detachEvent、window.event、showModalDialog。
                // 这些兼容脚本必须在页面脚本加载之前执行。
                string script = @"
(function(){
    // CashDro old web pages are often written for IE. WebView2/Edge does not provide
    // attachEvent/window.event/showModalDialog, so some buttons may look like they cannot be clicked.
    try{
        function addCompatEvent(obj){
            if(!obj || obj.attachEvent) return;
            obj.attachEvent = function(name, handler){
                try{
                    var ev = String(name || '').replace(/^on/i,'');
                    var wrap = function(e){
                        try{ window.event = e; }catch(x){}
                        try{ return handler.call(obj, e); }catch(ex){ return handler(e); }
                    };
                    if(!this.__obsarenAttachEvents) this.__obsarenAttachEvents = [];
                    this.__obsarenAttachEvents.push({name:name, handler:handler, wrap:wrap});
                    this.addEventListener(ev, wrap, false);
                    return true;
                }catch(e){ return false; }
            };
            obj.detachEvent = function(name, handler){
                try{
                    var ev = String(name || '').replace(/^on/i,'');
                    var arr = this.__obsarenAttachEvents || [];
                    for(var i=arr.length-1;i>=0;i--){
                        if(arr[i].name==name && arr[i].handler==handler){
                            this.removeEventListener(ev, arr[i].wrap, false);
                            arr.splice(i,1);
                        }
                    }
                    return true;
                }catch(e){ return false; }
            };
        }
        addCompatEvent(window);
        addCompatEvent(document);
        if(window.Element && Element.prototype) addCompatEvent(Element.prototype);
        if(window.HTMLElement && HTMLElement.prototype) addCompatEvent(HTMLElement.prototype);

        if(window.Event && Event.prototype){
            try{ Object.defineProperty(Event.prototype, 'srcElement', { get:function(){ return this.target; } }); }catch(e){}
            try{ Object.defineProperty(Event.prototype, 'returnValue', { get:function(){ return !this.defaultPrevented; }, set:function(v){ if(v===false) this.preventDefault(); } }); }catch(e){}
            try{ Object.defineProperty(Event.prototype, 'cancelBubble', { get:function(){ return false; }, set:function(v){ if(v) this.stopPropagation(); } }); }catch(e){}
        }

        document.addEventListener('click', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('mousedown', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('mouseup', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('keydown', function(e){ try{ window.event = e; }catch(x){} }, true);
    }catch(e){}

    function normalizeDialogFeatures(features){
        try{
            if(!features) return 'width=1000,height=650,resizable=yes,scrollbars=yes';
            var f = String(features);
            f = f.replace(/dialogWidth\s*:\s*/ig, 'width=');
            f = f.replace(/dialogHeight\s*:\s*/ig, 'height=');
            f = f.replace(/dialogTop\s*:\s*/ig, 'top=');
            f = f.replace(/dialogLeft\s*:\s*/ig, 'left=');
            f = f.replace(/px/ig, '');
            f = f.replace(/;/g, ',');
            if(f.indexOf('resizable') < 0) f += ',resizable=yes';
            if(f.indexOf('scrollbars') < 0) f += ',scrollbars=yes';
            return f;
        }catch(e){ return 'width=1000,height=650,resizable=yes,scrollbars=yes'; }
    }
    window.showModalDialog = function(url, arg, features){
        var w = window.open(url, '_blank', normalizeDialogFeatures(features));
        try{ if(w){ w.dialogArguments = arg; w.focus(); } }catch(e){}
        return null;
    };
    window.showModelessDialog = function(url, arg, features){
        var w = window.open(url, '_blank', normalizeDialogFeatures(features));
        try{ if(w){ w.dialogArguments = arg; w.focus(); } }catch(e){}
        return w;
    };
})();";
                // The script maps attachEvent and detachEvent onto addEventListener, keeping the
                // wrappers on the object so they can be removed later; it sets window.event on
                // each call, adds srcElement, returnValue and cancelBubble, and turns
                // showModalDialog into window.open. Example:
                // "dialogWidth:800px;dialogHeight:600px" becomes
                // "width=800,height=600,resizable=yes,scrollbars=yes". That window.open then
                // raises NewWindowRequested. The modal version returns null at once instead of
                // waiting.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
            catch { }
        }

        /// <summary>
        /// Hosts each window.open from the page in a new owned form. The deferral keeps the request
        /// pending across the awaits, and the finally block completes it on every path.
        /// </summary>
        private async void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            CoreWebView2Deferral deferral = null;
            try
            {
                deferral = e.GetDeferral();

                Form popup = new Form
                {
                    Text = Lang.TMulti("cashdro.gestion.title", "CashDro 管理"),
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(1000, 650),
                    MinimumSize = new Size(800, 520),
                    BackColor = CBack,
                    Font = new Font("Segoe UI", 9F, FontStyle.Regular)
                };

                try
                {
                    if (Icon != null)
                    {
                        popup.Icon = (Icon)Icon.Clone();
                    }
                }
                catch { }

                WebView2 popupWeb = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = CBack
                };
                popup.Controls.Add(popupWeb);

                // The popup view uses the shared _env, so it has the same profile folder and
                // switches as the main view.
                await popupWeb.EnsureCoreWebView2Async(_env);

                try
                {
                    string popupScript = @"
(function(){
    // CashDro old web pages are often written for IE. WebView2/Edge does not provide
    // attachEvent/window.event/showModalDialog, so some buttons may look like they cannot be clicked.
    try{
        function addCompatEvent(obj){
            if(!obj || obj.attachEvent) return;
            obj.attachEvent = function(name, handler){
                try{
                    var ev = String(name || '').replace(/^on/i,'');
                    var wrap = function(e){
                        try{ window.event = e; }catch(x){}
                        try{ return handler.call(obj, e); }catch(ex){ return handler(e); }
                    };
                    if(!this.__obsarenAttachEvents) this.__obsarenAttachEvents = [];
                    this.__obsarenAttachEvents.push({name:name, handler:handler, wrap:wrap});
                    this.addEventListener(ev, wrap, false);
                    return true;
                }catch(e){ return false; }
            };
            obj.detachEvent = function(name, handler){
                try{
                    var ev = String(name || '').replace(/^on/i,'');
                    var arr = this.__obsarenAttachEvents || [];
                    for(var i=arr.length-1;i>=0;i--){
                        if(arr[i].name==name && arr[i].handler==handler){
                            this.removeEventListener(ev, arr[i].wrap, false);
                            arr.splice(i,1);
                        }
                    }
                    return true;
                }catch(e){ return false; }
            };
        }
        addCompatEvent(window);
        addCompatEvent(document);
        if(window.Element && Element.prototype) addCompatEvent(Element.prototype);
        if(window.HTMLElement && HTMLElement.prototype) addCompatEvent(HTMLElement.prototype);

        if(window.Event && Event.prototype){
            try{ Object.defineProperty(Event.prototype, 'srcElement', { get:function(){ return this.target; } }); }catch(e){}
            try{ Object.defineProperty(Event.prototype, 'returnValue', { get:function(){ return !this.defaultPrevented; }, set:function(v){ if(v===false) this.preventDefault(); } }); }catch(e){}
            try{ Object.defineProperty(Event.prototype, 'cancelBubble', { get:function(){ return false; }, set:function(v){ if(v) this.stopPropagation(); } }); }catch(e){}
        }

        document.addEventListener('click', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('mousedown', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('mouseup', function(e){ try{ window.event = e; }catch(x){} }, true);
        document.addEventListener('keydown', function(e){ try{ window.event = e; }catch(x){} }, true);
    }catch(e){}

    function normalizeDialogFeatures(features){
        try{
            if(!features) return 'width=1000,height=650,resizable=yes,scrollbars=yes';
            var f = String(features);
            f = f.replace(/dialogWidth\s*:\s*/ig, 'width=');
            f = f.replace(/dialogHeight\s*:\s*/ig, 'height=');
            f = f.replace(/dialogTop\s*:\s*/ig, 'top=');
            f = f.replace(/dialogLeft\s*:\s*/ig, 'left=');
            f = f.replace(/px/ig, '');
            f = f.replace(/;/g, ',');
            if(f.indexOf('resizable') < 0) f += ',resizable=yes';
            if(f.indexOf('scrollbars') < 0) f += ',scrollbars=yes';
            return f;
        }catch(e){ return 'width=1000,height=650,resizable=yes,scrollbars=yes'; }
    }
    window.showModalDialog = function(url, arg, features){
        var w = window.open(url, '_blank', normalizeDialogFeatures(features));
        try{ if(w){ w.dialogArguments = arg; w.focus(); } }catch(e){}
        return null;
    };
    window.showModelessDialog = function(url, arg, features){
        var w = window.open(url, '_blank', normalizeDialogFeatures(features));
        try{ if(w){ w.dialogArguments = arg; w.focus(); } }catch(e){}
        return w;
    };
})();";
                    // The same compatibility script as in the main view, so pages inside popups
                    // can use the IE shims too.
                    await popupWeb.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(popupScript);
                }
                catch { }

                try
                {
                    // Popups get the certificate, permission, dialog and nested new-window
                    // handlers, but not NavigationCompleted or ProcessFailed, so the watchdog and
                    // the error page follow the main view only.
                    popupWeb.CoreWebView2.ServerCertificateErrorDetected += CoreWebView2_ServerCertificateErrorDetected;
                    popupWeb.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
                    popupWeb.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
                    popupWeb.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                    popupWeb.CoreWebView2.Settings.IsScriptEnabled = true;
                    popupWeb.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                    popupWeb.CoreWebView2.Settings.AreHostObjectsAllowed = true;
                    popupWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    popupWeb.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    popupWeb.CoreWebView2.Settings.IsStatusBarEnabled = false;
                }
                catch { }

                // Handing over the popup's CoreWebView2 makes the browser load the requested page
                // into it, and window.open in the page returns a reference to that popup.
                e.NewWindow = popupWeb.CoreWebView2;
                e.Handled = true;

                // The popup's WebView2 is disposed when its form closes.
                popup.FormClosed += (s, ev) =>
                {
                    try { popupWeb.Dispose(); }
                    catch { }
                };

                // Shown without blocking and owned by this form, so it stays above it.
                popup.Show(this);
                try
                {
                    popup.Activate();
                    popup.BringToFront();
                }
                catch { }
            }
            catch
            {
                try
                {
                    // 无法创建新窗口时，至少允许本页继续导航，避免按钮完全无响应。
                    e.Handled = true;
                    // If building the popup failed, the requested URL is opened in the main view
                    // instead, as long as the request has a URL.
                    if (!string.IsNullOrWhiteSpace(e.Uri) && web != null && web.CoreWebView2 != null)
                    {
                        web.CoreWebView2.Navigate(e.Uri);
                    }
                }
                catch { }
            }
            finally
            {
                try
                {
                    if (deferral != null)
                    {
                        deferral.Complete();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces the browser's script dialogs with message boxes. Alert accepts after OK.
        /// Confirm accepts only on OK, so Cancel makes confirm() return false. Prompt shows nothing
        /// and accepts its default text. Any other kind is accepted at once.
        /// </summary>
        private void CoreWebView2_ScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            try
            {
                string message = e.Message ?? string.Empty;
                string title = Lang.TMulti("cashdro.gestion.title", "CashDro 管理");

                if (e.Kind == CoreWebView2ScriptDialogKind.Alert)
                {
                    MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    e.Accept();
                    return;
                }

                if (e.Kind == CoreWebView2ScriptDialogKind.Confirm)
                {
                    DialogResult r = MessageBox.Show(this, message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.OK)
                        e.Accept();
                    return;
                }

                if (e.Kind == CoreWebView2ScriptDialogKind.Prompt)
                {
                    // With no input box, prompt() returns its default value, or an empty string
                    // when there is none.
                    try { e.ResultText = e.DefaultText ?? string.Empty; }
                    catch { }
                    e.Accept();
                    return;
                }

                e.Accept();
            }
            catch
            {
                // If showing the box fails, the dialog is accepted anyway.
                try { e.Accept(); }
                catch { }
            }
        }

        /// <summary>
        /// Allows every permission that a page on the configured host requests; for other hosts the
        /// state is left unchanged, so the browser's default applies.
        /// </summary>
        private void CoreWebView2_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                // 仅对配置的设备地址自动授予权限，其他页面交由浏览器默认处理。
                Uri requestUri;
                // Only the host name is compared, so a request from the same host on another port
                // or scheme matches too.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out requestUri) &&
                    !string.IsNullOrWhiteSpace(_host) &&
                    string.Equals(requestUri.Host, _host, StringComparison.OrdinalIgnoreCase))
                {
                    e.State = CoreWebView2PermissionState.Allow;
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets the load continue for certificate errors on the configured host and cancels it for
        /// any other host; if the handler throws, no action is set.
        /// </summary>
        private void CoreWebView2_ServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            try
            {
                // CashDro 常见是本机/内网下发自签名证书。仅对配置的设备地址继续访问。
                Uri requestUri;
                // The host is matched the same way as in the permission handler, ignoring port and
                // scheme.
                if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out requestUri) &&
                    !string.IsNullOrWhiteSpace(_host) &&
                    string.Equals(requestUri.Host, _host, StringComparison.OrdinalIgnoreCase))
                {
                    // AlwaysAllow makes the browser remember the decision for that host, so later
                    // errors from it do not raise this event again in the session.
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                }
                else
                {
                    e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only a successful navigation changes state; a failed one is left to the watchdog and the
        /// TCP probe.
        /// </summary>
        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                bool success = e != null && e.IsSuccess;

                if (success)
                {
                    _loadedOk = true;
                    _showingError = false;
                    if (navTimer != null)
                    {
                        // A successful load stops the watchdog, so no probe and no error card
                        // follow.
                        navTimer.Stop();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Any failure of a browser process, whatever its kind, replaces the view with an error
        /// card that offers a reload.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                ShowErrorPage(Lang.TMulti("cashdro.error.webview2_process_failed", "内嵌浏览器进程异常，请重新打开页面。"), true);
            }
            catch { }
        }

        /// <summary>
        /// The timer is stopped on its first tick, so each navigation attempt gets at most one
        /// check.
        /// </summary>
        private void NavTimer_Tick(object sender, EventArgs e)
        {
            if (navTimer != null)
            {
                navTimer.Stop();
            }

            // No check is needed if the page has already loaded or an error card is already up.
            if (_loadedOk || _showingError)
            {
                return;
            }

            BeginCheckPortThenShowErrorIfOffline();
        }

        /// <summary>
        /// Runs the TCP check on a thread-pool thread, since it can block for up to 2.5 seconds,
        /// and then moves the result back to the UI thread with BeginInvoke.
        /// </summary>
        private void BeginCheckPortThenShowErrorIfOffline()
        {
            try
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    bool ok = CanConnectTcp(_host, _port, 2500);
                    try
                    {
                        this.BeginInvoke(new MethodInvoker(delegate ()
                        {
                            // The flags are read again on the UI thread because the page may have
                            // finished loading, or an error may have been shown, while the probe
                            // was running.
                            if (_loadedOk || _showingError)
                            {
                                return;
                            }
                            // If the port answers, no card is shown and the page is left to go on
                            // loading.
                            if (!ok)
                            {
                                ShowConnectFailed();
                            }
                            else
                            {
                                if (navTimer != null)
                                {
                                    navTimer.Stop();
                                }
                            }
                        }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns true only if a TCP connection to host:port completes within timeoutMs; the
        /// connection is closed again when the using block ends. A blank host, a timeout or a
        /// refused connection gives false.
        /// </summary>
        private bool CanConnectTcp(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    // A timeout here returns false without waiting for the pending connect to
                    // finish.
                    bool wait = ar.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!wait)
                    {
                        return false;
                    }
                    // EndConnect throws if the connect failed, for example when the port is
                    // closed, and the catch turns that into false.
                    client.EndConnect(ar);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The "cannot connect to the device" message with a reload button.
        /// </summary>
        private void ShowConnectFailed()
        {
            ShowErrorPage(Lang.TMulti("cashdro.error.connect_failed", "当前无法连接到设备，请检查设备配置或者状态！"), true);
        }

        /// <summary>
        /// Sets the flags and stops the timer first, so that no further checks run while the card
        /// is up. Then it replaces every control on the form, including the WebView2, with a
        /// centred card.
        /// </summary>
        private void ShowErrorPage(string message, bool showReloadButton)
        {
            _showingError = true;
            _loadedOk = false;

            if (navTimer != null)
            {
                navTimer.Stop();
            }

            // Removing the WebView2 from the form leaves the _env and web fields as they are.
            this.Controls.Clear();

            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = CBack;
            this.Controls.Add(root);

            Panel card = new Panel();
            card.Size = new Size(760, 350);
            card.BackColor = Color.White;
            // The card is centred using the size that root has when this runs, and
            // AnchorStyles.None then keeps it centred as the form is resized. For a root 1200
            // pixels wide, Left is (1200 - 760) / 2 = 220.
            card.Left = Math.Max(0, (root.Width - card.Width) / 2);
            card.Top = Math.Max(0, (root.Height - card.Height) / 2);
            card.Anchor = AnchorStyles.None;
            // Draws a one-pixel grey border; the last pixel column and row are Width-1 and
            // Height-1, hence the minus one.
            card.Paint += delegate (object s, PaintEventArgs pe)
            {
                using (Pen pen = new Pen(Color.FromArgb(209, 209, 214)))
                {
                    pe.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                }
            };
            root.Controls.Add(card);

            Label icon = new Label();
            icon.Text = "!";
            icon.Font = new Font("Segoe UI", 28F, FontStyle.Bold);
            icon.ForeColor = Color.FromArgb(142, 142, 147);
            icon.TextAlign = ContentAlignment.MiddleCenter;
            icon.Size = new Size(64, 64);
            icon.Location = new Point((card.Width - 64) / 2, 42);
            card.Controls.Add(icon);

            Label title = new Label();
            title.Text = Lang.TMulti("cashdro.gestion.title", "CashDro 管理");
            title.Font = new Font("Segoe UI", 20F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(28, 28, 30);
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Size = new Size(card.Width - 80, 42);
            title.Location = new Point(40, 120);
            card.Controls.Add(title);

            Label body = new Label();
            // A null message shows an empty body rather than throwing.
            body.Text = message == null ? string.Empty : message;
            body.Font = new Font("Segoe UI", 12F, FontStyle.Regular);
            body.ForeColor = Color.FromArgb(58, 58, 60);
            body.TextAlign = ContentAlignment.MiddleCenter;
            body.AutoSize = false;
            body.Size = new Size(card.Width - 100, 90);
            body.Location = new Point(50, 168);
            card.Controls.Add(body);

            if (showReloadButton)
            {
                Button btnReload = new Button();
                btnReload.Text = Lang.TMulti("cashdro.btn.reload", "重新加载");
                btnReload.Size = new Size(150, 42);
                btnReload.Location = new Point((card.Width - 150) / 2, 270);
                btnReload.FlatStyle = FlatStyle.Flat;
                btnReload.BackColor = Color.FromArgb(249, 249, 251);
                btnReload.ForeColor = Color.FromArgb(28, 28, 30);
                btnReload.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
                btnReload.FlatAppearance.BorderColor = Color.FromArgb(209, 209, 214);
                btnReload.FlatAppearance.MouseOverBackColor = Color.FromArgb(242, 242, 247);
                btnReload.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 234);
                // Reload removes the card, builds a new WebView2 and timer, and runs the whole
                // initialisation again with the settings that were already loaded.
                btnReload.Click += async delegate (object s, EventArgs ev)
                {
                    this.Controls.Clear();
                    BuildUI();
                    await InitAndNavigateAsync();
                };
                card.Controls.Add(btnReload);
            }
        }

        /// <summary>
        /// Minimal ini reader for Local_Settings.ini in the application folder. It returns the
        /// value of the first matching key in a matching section, ignoring case, or an empty string
        /// when the file, the section or the key is missing or reading fails.
        /// </summary>
        private string ReadIni(string section, string key)
        {
            try
            {
                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                string filePath = Path.Combine(appPath, "Local_Settings.ini");
                if (!File.Exists(filePath))
                {
                    return string.Empty;
                }

                string[] lines = File.ReadAllLines(filePath);
                bool inSection = false;

                foreach (string rawLine in lines)
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    // Blank lines and lines starting with ';' or '#' are skipped.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string currentSection = line.Substring(1, line.Length - 2).Trim();
                        // Each section header switches matching on or off, so keys are read from
                        // whichever section is current, even if the same section name appears more
                        // than once.
                        inSection = string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    if (!inSection)
                    {
                        continue;
                    }

                    int pos = line.IndexOf('=');
                    // Lines with no '=' or with an empty key (an '=' in the first position) are
                    // skipped.
                    if (pos <= 0)
                    {
                        continue;
                    }

                    string currentKey = line.Substring(0, pos).Trim();
                    if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The value is everything after the first '=', trimmed. Example: "Password
                        // = a=b" gives "a=b".
                        return line.Substring(pos + 1).Trim();
                    }
                }
            }
            catch { }

            return string.Empty;
        }
    }
}
