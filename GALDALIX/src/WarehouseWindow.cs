/*
 * Hosts the warehouse site from AppInfo.Home in a WinForms window built on WebView2, with a
 * toolbar for back, home, reload, print, settings and update download. The constructor builds the
 * UI, and the Shown event calls Initialize, which creates the WebView2 core and attaches handlers
 * that limit navigation, new windows, downloads and permissions. Document pop-ups are further
 * WarehouseWindow instances that reuse the parent's environment and accept only AppInfo.Document
 * addresses. When a smoke directory is given, the first trusted page load, a failure or a
 * 45-second timeout writes result.txt, sets the exit code and closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Galdalix
{
    internal class WarehouseWindow : Form
    {
        private readonly ToolStripButton update = new ToolStripButton();
        /// <summary>
        /// 60 * 60 * 1000 = 3,600,000 ms, so a silent update check runs once an hour after Shown
        /// starts the timer.
        /// </summary>
        private readonly Timer updateTimer = new Timer { Interval = 60 * 60 * 1000 };
        /// <summary>
        /// Set and cleared only inside CheckUpdate, so the timer, the menu item and the startup
        /// check never overlap.
        /// </summary>
        private bool checkingUpdate;
        private readonly WebView2 web = new WebView2();
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("Подключаемся к складу…");
        private readonly ToolStripButton back = new ToolStripButton("Назад");
        /// <summary>
        /// May arrive null, in which case Initialize creates it once. Pop-ups receive this value so
        /// they share the same environment and profile.
        /// </summary>
        private CoreWebView2Environment environment;
        /// <summary>
        /// Taken from the constructor's document argument. It switches navigation checks to
        /// AppInfo.Document, skips the Home navigation and hides the update UI.
        /// </summary>
        private readonly bool popup;
        private readonly string smoke;
        private readonly Preferences preferences;
        /// <summary>
        /// Created only by Initialize when a smoke directory is set. FormClosed stops it.
        /// </summary>
        private Timer smokeTimeout;

        public WarehouseWindow(CoreWebView2Environment shared, bool document, string smokeDirectory)
        {
            environment = shared; popup = document; smoke = smokeDirectory;
            // A smoke run starts from a new Preferences object instead of loading the saved one.
            preferences = smoke == null ? Preferences.Load() : new Preferences();
            Text = popup ? "Документ — GALDALIX" : "GALDALIX";
            Width = 1320; Height = 880; MinimumSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F);
            // If the icon cannot be extracted, the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 0, 4, 0), BackColor = Color.FromArgb(13, 103, 93), ForeColor = Color.White };
            // These handlers check CoreWebView2 for null because the core only exists after
            // Initialize finishes, so clicks made earlier do nothing.
            back.Click += delegate { if (web.CoreWebView2 != null && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); }; tools.Items.Add(back);
            var homeButton = new ToolStripButton("Склад");
            homeButton.Click += delegate { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(AppInfo.Home); }; tools.Items.Add(homeButton);
            var reload = new ToolStripButton("Обновить");
            reload.Click += delegate { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); }; tools.Items.Add(reload);
            var print = new ToolStripButton("Печать");
            print.Click += delegate { try { if (web.CoreWebView2 != null) web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System); } catch { MessageBox.Show(this, "Откройте документ и попробуйте печать ещё раз.", "Печать"); } }; tools.Items.Add(print);
            var settings = new ToolStripDropDownButton("Настройки");
            var folder = new ToolStripMenuItem("Папка для скачивания…");
            folder.Click += delegate {
                // A null DownloadDirectory opens the dialog with an empty starting path.
                using (var dialog = new FolderBrowserDialog { Description = "Выберите папку для документов GALDALIX", SelectedPath = preferences.DownloadDirectory ?? "" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { preferences.DownloadDirectory = dialog.SelectedPath; preferences.Save(); }
            }; settings.DropDownItems.Add(folder);
            // The checked state is read once here. The item is disabled in smoke runs and pop-ups.
            var startup = new ToolStripMenuItem("Запускать при входе в Windows") { CheckOnClick = true, Checked = AppInfo.AutoStartEnabled(Application.ExecutablePath), Enabled = smoke == null && !popup };
            startup.CheckedChanged += delegate { try { AppInfo.SetAutoStart(Application.ExecutablePath, startup.Checked); } catch { MessageBox.Show(this, "Не удалось изменить автозапуск.", "GALDALIX"); } };
            settings.DropDownItems.Add(startup);
            var browser = new ToolStripMenuItem("Открыть склад в браузере"); browser.Click += delegate { AppInfo.OpenBrowser(AppInfo.Home); }; settings.DropDownItems.Add(browser);
            var about = new ToolStripMenuItem("О приложении"); about.Click += delegate { MessageBox.Show(this, "GALDALIX для Windows " + AppInfo.Version + "\n\nРаботает с вашим складом по защищённому соединению.\nНужны интернет и доступный сервер склада.\nИзменения сайта появляются автоматически.\nПечать выполняется с выбором принтера.", "GALDALIX"); };
            settings.DropDownItems.Add(about); tools.Items.Add(settings);
            foreach (ToolStripItem item in tools.Items) item.ForeColor = Color.White;
            var bar = new StatusStrip { Visible = false }; bar.Items.Add(status);
            // The status strip is visible only while the label has text, so assigning "" elsewhere
            // hides it.
            status.TextChanged += delegate { bar.Visible = !string.IsNullOrEmpty(status.Text); };
            // The fill control is added first so that the later-added toolbar and status strip
            // claim their edges and the web view takes the remaining area.
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            Controls.Add(tools);
            Controls.Add(bar);
            tools.Dock = DockStyle.Top;
            // Update checking and the download button exist only in a normal main window.
            if (!popup && smoke == null)
            {
                var updateMenu = new ToolStripMenuItem("Проверить обновления"); updateMenu.Click += async delegate { await CheckUpdate(true); }; settings.DropDownItems.Add(updateMenu);
                // The button stays hidden until CheckUpdate finds a newer version.
                update.Visible = false; update.ToolTipText = "Сохраните установщик, закройте GALDALIX и запустите скачанный файл."; update.ForeColor = Color.White;
                update.Click += async delegate {
                    try
                    {
                        var core = web.CoreWebView2;
                        // The download runs only from a page that passes AppInfo.Trusted. The
                        // relative href resolves against that page's origin, and the resulting
                        // download still goes through the DownloadStarting handler below.
                        if (core == null || !AppInfo.Trusted(core.Source)) { MessageBox.Show(this, "Сначала откройте склад, затем повторите скачивание.", "GALDALIX"); return; }
                        await core.ExecuteScriptAsync("(function(){var a=document.createElement('a');a.href='/downloads/GALDALIX-Setup.exe';a.download='GALDALIX-Setup.exe';a.click();})()");
                    }
                    catch { if (!IsDisposed) MessageBox.Show(this, "Не удалось начать скачивание. Повторите попытку.", "GALDALIX"); }
                };
                tools.Items.Add(update); updateTimer.Tick += async delegate { await CheckUpdate(false); };
            }
            // Pop-ups were already initialized by their opener, so this Initialize call does
            // nothing for them. The main window navigates Home, then starts the hourly timer and
            // runs one silent check.
            FormClosed += delegate { updateTimer.Dispose(); if (smokeTimeout != null) smokeTimeout.Stop(); web.Dispose(); }; Shown += async delegate { await Initialize(!popup); if (!popup && smoke == null && !IsDisposed) { updateTimer.Start(); await CheckUpdate(false); } };
        }

        /// <summary>
        /// Only the galdalix_windows_version key is mapped; the serializer ignores other keys in
        /// the manifest.
        /// </summary>
        [DataContract]
        private sealed class ReleaseManifest
        {
            [DataMember(Name = "galdalix_windows_version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// interactive is true only from the menu item. In that case success and failure are both
        /// reported; otherwise failures are silent.
        /// </summary>
        private async Task CheckUpdate(bool interactive)
        {
            // A request made while a check is in flight returns with no message, even when
            // interactive.
            if (checkingUpdate) return;
            checkingUpdate = true;
            try
            {
                // The blocking HTTP call runs on the thread pool. The await resumes on the UI
                // thread, so the button and message boxes below are touched there.
                Version latest = await Task.Run(delegate
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppInfo.Home + "manifest.webmanifest");
                    // Redirects are not followed, so a 3xx response fails the status check below
                    // and ends in the catch.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 8000;
                    request.ReadWriteTimeout = 8000;
                    request.UserAgent = "Mozilla/5.0 GALDALIX/" + AppInfo.Version;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // Only a declared length over 16384 is rejected; an unknown length (-1)
                        // passes.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384) throw new IOException("Unexpected release response");
                        using (Stream stream = response.GetResponseStream())
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ReleaseManifest));
                            ReleaseManifest manifest = (ReleaseManifest)serializer.ReadObject(stream);
                            // A missing or malformed value, such as null or "v1.2", makes
                            // Version.Parse throw, which counts as a failed check.
                            return Version.Parse(manifest.Version);
                        }
                    }
                });
                if (IsDisposed) return;
                update.Text = "Скачать обновление " + latest;
                // Comparison is by numeric component. For example, 1.10.0 against an installed
                // 1.9.0 gives CompareTo > 0, so the button shows "Скачать обновление 1.10.0".
                update.Visible = latest.CompareTo(Version.Parse(AppInfo.Version)) > 0;
                if (interactive && !update.Visible) MessageBox.Show(this, "Установлена актуальная версия.", "GALDALIX");
            }
            catch { if (interactive && !IsDisposed) MessageBox.Show(this, "Не удалось проверить обновления. Попробуйте позже.", "GALDALIX"); }
            finally { checkingUpdate = false; }
        }

        internal async Task Initialize(bool navigate)
        {
            try
            {
                // Repeat calls after the core exists do nothing, which makes the extra call from
                // Shown harmless.
                if (web.CoreWebView2 == null)
                {
                    string profile = smoke == null ? AppInfo.ProfileDirectory : Path.Combine(smoke, "profile");
                    if (environment == null) environment = await CoreWebView2Environment.CreateAsync(null, profile);
                    await web.EnsureCoreWebView2Async(environment);
                    var core = web.CoreWebView2; core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.AreDevToolsEnabled = smoke != null; core.Settings.AreHostObjectsAllowed = false; core.Settings.IsWebMessageEnabled = false;
                    core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs e) {
                        // The main window admits addresses that pass AppInfo.Trusted, and pop-ups
                        // admit those that pass AppInfo.Document. A blocked link that the user
                        // clicked opens in the external browser; other blocked navigations are
                        // dropped silently.
                        bool allowed = popup ? AppInfo.Document(e.Uri) : AppInfo.Trusted(e.Uri);
                        if (!allowed)
                        {
                            e.Cancel = true;
                            if (e.IsUserInitiated) AppInfo.OpenBrowser(e.Uri);
                        }
                        else status.Text = "";
                    };
                    core.HistoryChanged += delegate { back.Enabled = core.CanGoBack; };
                    core.NavigationCompleted += async delegate (object sender, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        status.Text = e.IsSuccess ? "" : "Не удалось подключиться. Проверьте интернет и нажмите «Обновить».";
                        // All code from here to the end of this handler runs only in smoke runs.
                        if (smoke == null) return;
                        if (!e.IsSuccess) { SmokeResult("Navigation failed: " + e.WebErrorStatus, false); return; }
                        // A successful load of an address that fails AppInfo.Trusted is ignored,
                        // leaving the timeout or a later navigation to settle the run.
                        if (!AppInfo.Trusted(core.Source)) return;
                        // Waits 1.5 s so the page can render before preview.png is captured.
                        await Task.Delay(1500);
                        using (var image = File.Create(Path.Combine(smoke, "preview.png"))) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                        SmokeResult("OK: trusted HTTPS warehouse loaded; WebView2 " + environment.BrowserVersionString, true);
                    };
                    core.NewWindowRequested += async delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e)
                    {
                        // Marking the request handled in every case stops WebView2 from opening
                        // its own window.
                        e.Handled = true;
                        // Both the target address and the opener's current page must pass
                        // AppInfo.Document; otherwise nothing opens.
                        if (!AppInfo.Document(e.Uri)) { if (e.IsUserInitiated) AppInfo.OpenBrowser(e.Uri); return; }
                        if (!AppInfo.Document(core.Source)) return;
                        // The deferral holds the request open across the await until NewWindow is
                        // assigned. The finally block completes it on every path.
                        var deferral = e.GetDeferral(); WarehouseWindow window = null;
                        // The pop-up is built with no smoke directory and Initialize(false), so it
                        // does not navigate Home; WebView2 loads the requested address into
                        // e.NewWindow. If its setup failed, CoreWebView2 is still null and the
                        // window is discarded.
                        try { window = new WarehouseWindow(environment, true, null); await window.Initialize(false); if (window.web.CoreWebView2 == null) { window.Dispose(); return; } e.NewWindow = window.web.CoreWebView2; window.Show(this); }
                        catch { if (window != null) window.Dispose(); status.Text = "Не удалось открыть документ. Попробуйте скачать его."; }
                        finally { deferral.Complete(); }
                    };
                    core.DownloadStarting += delegate (object sender, CoreWebView2DownloadStartingEventArgs e)
                    {
                        // Downloads are allowed only while the current page passes
                        // AppInfo.Document.
                        if (!AppInfo.Document(core.Source)) { e.Cancel = true; return; }
                        string name = Path.GetFileName(e.ResultFilePath);
                        if (string.IsNullOrWhiteSpace(name)) name = "Документ";
                        // Each character that is invalid in file names becomes '_', so a suggested
                        // "a/b.pdf" is shown as "a_b.pdf".
                        foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
                        using (var dialog = new SaveFileDialog { FileName = name, InitialDirectory = Directory.Exists(preferences.DownloadDirectory) ? preferences.DownloadDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Personal), OverwritePrompt = true, RestoreDirectory = true })
                        {
                            // Handled = true hides WebView2's own download UI, so the status label
                            // reports progress instead.
                            e.Handled = true;
                            if (dialog.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                            e.ResultFilePath = dialog.FileName; status.Text = "Скачиваем: " + Path.GetFileName(dialog.FileName);
                            CoreWebView2DownloadOperation operation = e.DownloadOperation;
                            operation.StateChanged += delegate {
                                if (IsDisposed) return;
                                status.Text = operation.State == CoreWebView2DownloadState.Completed ? "Сохранено: " + Path.GetFileName(operation.ResultFilePath) : operation.State == CoreWebView2DownloadState.Interrupted ? "Скачивание прервано. Повторите сохранение." : "Скачивание…";
                            };
                        }
                    };
                    core.PermissionRequested += delegate (object sender, CoreWebView2PermissionRequestedEventArgs e) {
                        // Every request starts as denied. Only a camera request from a trusted
                        // origin on a trusted page, outside a smoke run and confirmed by the user,
                        // is allowed.
                        e.State = CoreWebView2PermissionState.Deny;
                        if (!AppInfo.Trusted(e.Uri) || !AppInfo.Trusted(core.Source)) return;
                        if (e.PermissionKind == CoreWebView2PermissionKind.Camera && smoke == null && MessageBox.Show(this, "Разрешить складу доступ к камере для сканирования?", "GALDALIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) e.State = CoreWebView2PermissionState.Allow;
                    };
                    core.ProcessFailed += delegate { status.Text = "Окно приложения остановилось. Закройте его и откройте GALDALIX снова."; };
                    // In a smoke run, the result is reported as a failure if nothing settles it
                    // within 45 s.
                    if (smoke != null) { Directory.CreateDirectory(smoke); smokeTimeout = new Timer { Interval = 45000 }; smokeTimeout.Tick += delegate { SmokeResult("Timed out waiting for warehouse", false); }; smokeTimeout.Start(); }
                    if (navigate) core.Navigate(AppInfo.Home);
                }
            }
            catch (Exception ex)
            {
                // In a smoke run, startup exceptions are written to the result instead of being
                // shown to the user.
                if (smoke != null) { SmokeResult(ex.GetType().Name + ": " + ex.Message, false); return; }
                status.Text = "Не удалось запустить окно склада.";
                string message = ex is WebView2RuntimeNotFoundException ? "Для работы нужен Microsoft Edge WebView2 Runtime. Открыть страницу Microsoft для установки?" : "Не удалось открыть приложение. Можно попробовать обновить Microsoft Edge WebView2 Runtime. Открыть страницу Microsoft?";
                if (MessageBox.Show(this, message, "GALDALIX", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) AppInfo.OpenBrowser(AppInfo.RuntimePage);
            }
        }
        /// <summary>
        /// Closing disposes the form, so later calls, such as a timer tick after a navigation
        /// result, return early. Exit code 0 means success and 1 means failure.
        /// </summary>
        private void SmokeResult(string message, bool success) { if (IsDisposed) return; Directory.CreateDirectory(smoke); File.WriteAllText(Path.Combine(smoke, "result.txt"), message); Environment.ExitCode = success ? 0 : 1; Close(); }
    }
}
