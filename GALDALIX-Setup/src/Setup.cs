/*
 * Installs and removes the app for the current user, and can check the bundled files on its own.
 * Main branches on the command line: --verify-payload extracts into a given folder and returns 0
 * or 1, --uninstall asks for confirmation and starts a temporary copy with --remove-installed, and
 * that switch deletes the files, shortcuts, Run value and uninstall key. With no switch, Main
 * shows a form whose Install button checks that the app is not running, extracts the hash-checked
 * payload to a new temp folder, copies the files in, copies itself as Uninstall.exe, creates
 * shortcuts and registers the uninstall entry. The Files list is the exact set the payload must
 * contain, the set that gets copied and the set that gets deleted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Galdalix
{
    internal static class Setup
    {
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GALDALIX";
        /// <summary>
        /// Extract rejects a payload with any other entry names or a different count, and
        /// RemoveInstalled deletes only these names plus Uninstall.exe.
        /// </summary>
        private static readonly string[] Files = {
            "GALDALIX.exe", "GALDALIX.exe.config",
            "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll", "NOTICE.txt", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt"
        };

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exits with 0 only when the resource exists, its hash and entry names match, and
            // every file is written; any exception gives exit code 1.
            if (args.Length == 2 && args[0] == "--verify-payload")
            {
                try { Extract(Path.GetFullPath(args[1])); return 0; }
                catch { return 1; }
            }
            if (args.Length == 1 && args[0] == "--uninstall") { Uninstall(); return 0; }
            // Nothing is touched unless the argument resolves, ignoring case, to the install
            // directory; Uninstall passes exactly that path.
            if (args.Length == 2 && args[0] == "--remove-installed")
            {
                if (!string.Equals(Path.GetFullPath(args[1]), AppInfo.InstallDirectory,
                    StringComparison.OrdinalIgnoreCase)) return 1;
                RemoveInstalled(); return 0;
            }

            Form form = new Form {
                Text = "Установка GALDALIX", ClientSize = new Size(590, 350),
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10)
            };
            try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            form.Controls.Add(new Label {
                Text = "GALDALIX для Windows", Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Location = new Point(24, 22), AutoSize = true
            });
            form.Controls.Add(new Label {
                Text = "Склад в отдельном окне: документы, этикетки и печать.\n" +
                    "Установка только для вашего пользователя, без прав администратора.\n" +
                    "Нужны интернет и Microsoft Edge WebView2 Runtime.",
                Location = new Point(25, 72), Size = new Size(540, 75)
            });
            CheckBox shortcut = new CheckBox {
                Text = "Создать ярлык на рабочем столе", Checked = true,
                Location = new Point(25, 154), AutoSize = true
            };
            CheckBox autorun = new CheckBox {
                Text = "Запускать при входе в Windows",
                Checked = AppInfo.AutoStartEnabled(Path.Combine(AppInfo.InstallDirectory,
                    "GALDALIX.exe")),
                Location = new Point(25, 184), AutoSize = true
            };
            CheckBox launch = new CheckBox {
                Text = "Открыть после установки", Checked = true,
                Location = new Point(25, 214), AutoSize = true
            };
            Label status = new Label { Location = new Point(25, 247), Size = new Size(540, 40) };
            Button install = new Button { Text = "Установить",
                Location = new Point(420, 294), Size = new Size(145, 38) };
            form.Controls.AddRange(new Control[] { shortcut, autorun, launch, status, install });
            install.Click += delegate {
                // The button stays disabled while the install runs and is enabled again only after
                // a failure, so a second click cannot start an overlapping install.
                install.Enabled = false;
                try
                {
                    EnsureClosed();
                    status.Text = "Устанавливаем…"; status.Refresh();
                    // A fresh GUID-named folder, so Extract's refusal to overwrite existing files
                    // does not trip.
                    string temp = Path.Combine(Path.GetTempPath(),
                        "GALDALIX-install-" + Guid.NewGuid().ToString("N"));
                    Extract(temp);
                    Directory.CreateDirectory(AppInfo.InstallDirectory);
                    // Existing files are overwritten, so running over an earlier install updates
                    // it in place.
                    foreach (string file in Files)
                        File.Copy(Path.Combine(temp, file),
                            Path.Combine(AppInfo.InstallDirectory, file), true);
                    string uninstall = Path.Combine(AppInfo.InstallDirectory, "Uninstall.exe");
                    // When this already is the installed Uninstall.exe, the copy is skipped,
                    // because copying a file onto itself throws.
                    if (!string.Equals(Application.ExecutablePath, uninstall,
                        StringComparison.OrdinalIgnoreCase))
                        File.Copy(Application.ExecutablePath, uninstall, true);
                    string executable = Path.Combine(AppInfo.InstallDirectory, "GALDALIX.exe");
                    // The Start menu shortcut is always made and the desktop one only when
                    // checked; either call throws if a GALDALIX.lnk there points at another
                    // program.
                    CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                        executable);
                    if (shortcut.Checked)
                        CreateShortcut(Environment.GetFolderPath(
                            Environment.SpecialFolder.DesktopDirectory), executable);
                    AppInfo.SetAutoStart(executable, autorun.Checked);
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    {
                        key.SetValue("DisplayName", "GALDALIX");
                        key.SetValue("DisplayVersion", AppInfo.Version);
                        key.SetValue("Publisher", "GALDALIX");
                        key.SetValue("InstallLocation", AppInfo.InstallDirectory);
                        key.SetValue("DisplayIcon", executable);
                        // The installed-apps list runs this command, which reaches the --uninstall
                        // branch of Main.
                        key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall");
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                    // Extract wrote only the listed names into temp, so the folder is empty after
                    // these deletes and Directory.Delete succeeds; after an exception the temp
                    // folder is left in place.
                    foreach (string file in Files) File.Delete(Path.Combine(temp, file));
                    Directory.Delete(temp);
                    status.Text = "Установка завершена.";
                    if (launch.Checked)
                        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
                    else MessageBox.Show(form, "GALDALIX установлен. Откройте его через " +
                        "меню «Пуск» или ярлык на рабочем столе.", "Готово");
                    // Closing the form ends Application.Run, and Main then returns 0.
                    form.Close();
                }
                catch (Exception error)
                {
                    status.Text = "Установка не завершена.";
                    MessageBox.Show(form, error.Message, "GALDALIX",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    install.Enabled = true;
                }
            };
            Application.Run(form);
            return 0;
        }

        private static void EnsureClosed()
        {
            // WaitOne(0) tries the session-local named mutex without waiting. An abandoned mutex
            // counts as acquired; an acquired one is released at once, so the caller only learns
            // that no other process holds it. If another process holds it, an IOException asks the
            // user to close the window first.
            using (Mutex mutex = new Mutex(false, @"Local\GALDALIX.Desktop"))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException(
                        "Сначала закройте окно GALDALIX, затем повторите действие.");
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        private static void Extract(string target)
        {
            using (Stream payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.zip"))
            {
                if (payload == null)
                    throw new IOException("В установщике отсутствуют файлы приложения.");
                // ComputeHash reads the stream to its end, which is why Position is reset before
                // the zip is opened.
                using (SHA256 sha = SHA256.Create())
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(payload))
                        .Replace("-", "").ToLowerInvariant();
                    if (hash != BuildInfo.PayloadSha256)
                        throw new IOException(
                            "Установщик повреждён. Скачайте его заново.");
                }
                payload.Position = 0;
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    // An equal count with every name in Files still allows a duplicate name in
                    // place of a missing one, and the File.Exists check below catches that. Names
                    // that contain folders fail Contains, so no entry can land outside target.
                    if (archive.Entries.Count != Files.Length ||
                        archive.Entries.Any(e => !Files.Contains(e.FullName)))
                        throw new IOException("Неверный состав установщика.");
                    Directory.CreateDirectory(target);
                    // A target that is a reparse point, such as a junction or symbolic link, is
                    // rejected after being created or found.
                    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Нельзя установить приложение в перенаправленную папку.");
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(target, entry.FullName);
                        // Refuses to overwrite: a folder that already holds a listed file, or a
                        // second entry with the same name, stops extraction.
                        if (File.Exists(path))
                            throw new IOException("Временная папка уже содержит файлы.");
                        using (Stream input = entry.Open())
                        using (FileStream output = File.Create(path))
                            input.CopyTo(output);
                    }
                }
            }
        }

        private static object Shell()
        {
            // Late-bound Windows Script Host shell object, used through dynamic by both callers.
            return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        }

        private static void CreateShortcut(string folder, string executable)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "GALDALIX.lnk");
            dynamic shell = Shell();
            // The shell's CreateShortcut loads an existing .lnk at that path, so TargetPath reads
            // its current target. A shortcut to another program throws, and one already pointing
            // here is rewritten.
            dynamic shortcut = shell.CreateShortcut(path);
            if (File.Exists(path) && !string.Equals((string)shortcut.TargetPath, executable,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("Ярлык GALDALIX уже занят другой программой: " + path);
            shortcut.TargetPath = executable;
            shortcut.WorkingDirectory = AppInfo.InstallDirectory;
            shortcut.Description = "GALDALIX — Склад";
            shortcut.IconLocation = executable + ",0";
            shortcut.Save();
        }

        private static void Uninstall()
        {
            // Runs only from the installed copy, identified by its folder matching the install
            // directory, ignoring case.
            if (!string.Equals(Path.GetDirectoryName(Application.ExecutablePath),
                AppInfo.InstallDirectory, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Откройте удаление через «Установленные приложения» Windows.");
                return;
            }
            if (MessageBox.Show("Удалить GALDALIX с этого компьютера?\n\n" +
                "Документы, профиль входа и данные склада сохранятся.",
                "GALDALIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;
            try
            {
                EnsureClosed();
                // A temporary copy with a unique .exe name performs the removal, so the installed
                // Uninstall.exe can be deleted after this process returns; it is started without
                // waiting and without a window.
                string temp = Path.Combine(Path.GetTempPath(),
                    "GALDALIX-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, temp);
                Process.Start(new ProcessStartInfo(temp,
                    "--remove-installed \"" + AppInfo.InstallDirectory + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "GALDALIX");
            }
        }

        private static void RemoveInstalled()
        {
            try
            {
                EnsureClosed();
                // One-second pause before deleting anything, giving the launching Uninstall.exe
                // process time to exit.
                Thread.Sleep(1000);
                string directory = AppInfo.InstallDirectory;
                string executable = Path.Combine(directory, "GALDALIX.exe");
                if (!Directory.Exists(directory) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Неверная папка приложения.");
                // Deletion goes ahead only if the uninstall key exists and its InstallLocation
                // equals the directory, ignoring case.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    if (key == null || !string.Equals(key.GetValue("InstallLocation") as string,
                        directory, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Установка не зарегистрирована.");
                AppInfo.SetAutoStart(executable, false);
                // In the Start menu and desktop folders, a shortcut is deleted only when it
                // targets this install's executable.
                foreach (string folder in new[] { Environment.GetFolderPath(
                    Environment.SpecialFolder.Programs), Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory) })
                {
                    string shortcutPath = Path.Combine(folder, "GALDALIX.lnk");
                    if (!File.Exists(shortcutPath)) continue;
                    dynamic shell = Shell();
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    if (string.Equals((string)shortcut.TargetPath, executable,
                        StringComparison.OrdinalIgnoreCase))
                        File.Delete(shortcutPath);
                }
                // Only the known file names are deleted, and the folder goes only if nothing else
                // is left in it. ProfileDirectory lies outside the install directory, so it is
                // kept.
                foreach (string file in Files.Concat(new[] { "Uninstall.exe" }))
                {
                    string path = Path.Combine(directory, file);
                    if (File.Exists(path)) File.Delete(path);
                }
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
                // With false, no exception is thrown if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                MessageBox.Show("GALDALIX удалён. Сохранённые документы и данные склада не затронуты.", "GALDALIX");
            }
            catch (Exception error)
            {
                MessageBox.Show("Не удалось завершить удаление: " + error.Message, "GALDALIX");
            }
        }
    }
}
