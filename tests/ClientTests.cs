using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

namespace Galdalix.Tests
{
    /// <summary>
    /// The client through its own code, with the warehouse stand-in running (stubs/warehouse/start.sh)
    /// and the home that test.runsettings gives the test host.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void SelfTestPassesTheUrlRules()
        {
            // Main runs in this process, so only its return value is checked; 0 means every URL
            // rule passed.
            Assert.Equal(0, Program.Main(new[] { "--self-test" }));
        }

        [Fact]
        public void SmokeTestLoadsTheWarehouseAndWritesItsPreview()
        {
            string folder = SetupTests.NewFolder();
            // The same Run helper that starts the installer starts the client under Mono, so a
            // client that hangs fails the test after Run's 120-second wait.
            Assert.Equal(0, SetupTests.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GALDALIX.exe"), "--smoke-test", folder));
            Assert.StartsWith("OK", File.ReadAllText(Path.Combine(folder, "result.txt")));
            Assert.True(new FileInfo(Path.Combine(folder, "preview.png")).Length > 0);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MainWindowLoadsHomeOffersTheUpdateKeepsToTheSiteAndOpensDocuments()
        {
            OnMainWindow(async window => {
                var core = window.Controls.OfType<WebView2>().Single().CoreWebView2;
                await Until("home page", () => core.Source == "https://sklad.galdalix.example/");
                // The stand-in's manifest names 1.1.0, newer than 1.0.2.
                await Until("update button", () => window.Controls.OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>())
                    .Any(i => i.Text == "Скачать обновление 1.1.0" && i.Available));

                bool completed = false;
                core.NavigationCompleted += delegate { completed = true; };
                core.Navigate("http://sklad.galdalix.example/");
                await Task.Delay(1000);
                Assert.False(completed);

                LinkLabel document = window.Controls.OfType<WebView2>().Single().Controls[0].Controls
                    .OfType<LinkLabel>().Single(l => l.Text == "Накладная №17");
                // OnLinkClicked is protected. Calling it by reflection with the label's first Link
                // raises LinkClicked as a user's click would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(document, new object[] { new LinkLabelLinkClickedEventArgs(document.Links[0]) });
                await Until("document window", () => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Документ — GALDALIX" &&
                    f.Controls.OfType<WebView2>().Single().CoreWebView2.Source.EndsWith("/docs/nakladnaya-17.html")));
            });
        }

        [Fact]
        public void PreferencesKeepTheDownloadFolderAcrossSaveAndLoad()
        {
            // The file is deleted first, so Load sees only these two saves; the second save must
            // replace the first.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALDALIX", "preferences.json"));
            new Preferences { DownloadDirectory = "/srv/first" }.Save();
            new Preferences { DownloadDirectory = "/srv/documents" }.Save();
            Assert.Equal("/srv/documents", Preferences.Load().DownloadDirectory);
        }

        [Fact]
        public void AutoStartSetsKeepsAnotherProgramsEntryAndRemovesItsOwn()
        {
            const string mine = "/opt/GALDALIX/GALDALIX.exe";
            AppInfo.SetAutoStart(mine, true);
            Assert.True(AppInfo.AutoStartEnabled(mine));
            // Switching autostart off for another program's path must leave the entry that names
            // mine.
            AppInfo.SetAutoStart("/opt/other/GALDALIX.exe", false);
            Assert.True(AppInfo.AutoStartEnabled(mine));
            AppInfo.SetAutoStart(mine, false);
            // The entry lives under the value name GALDALIX in the current user's Run key.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue("GALDALIX"));
        }

        /// <summary>
        /// WinForms needs an STA thread running its own message loop. The script starts on Shown,
        /// so the window already has its handle, and its awaits resume on that thread.
        /// </summary>
        private static void OnMainWindow(Func<WarehouseWindow, Task> script)
        {
            Exception failure = null;
            var thread = new Thread(() => {
                var window = new WarehouseWindow(null, false, null);
                window.Shown += async delegate {
                    // The handler is async void, so an exception would otherwise be lost; it is
                    // kept in failure and rethrown after Join.
                    try { await script(window); }
                    catch (Exception e) { failure = e; }
                    // Closing the main window ends Application.Run(window). The copy of the list
                    // lets forms close while it is walked, and it takes in document windows too.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
                };
                Application.Run(window);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the window did not close");
            if (failure != null) throw new Exception("in the window", failure);
        }

        private static async Task Until(string what, Func<bool> condition)
        {
            // Up to 200 polls 100 ms apart give about 20 seconds. The condition is then checked
            // once more, so a failure names what was awaited.
            for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
            Assert.True(condition(), what);
        }
    }
}
