/*
 * Runs a desktop launcher for one fixed HTTPS site and holds the helpers it relies on. AppInfo
 * checks URLs against that single host, opens only http or https links in the system browser, and
 * manages a per-user Windows autostart entry. Preferences keeps a download directory in a JSON
 * file under local application data. Main either runs the URL self-checks and returns an exit
 * code, or takes a named mutex so only one instance runs before it shows the main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Galdalix {
  static class AppInfo {
    public const string Version = "1.0.2";
    public const string Home = "https://sklad.galdalix.example/";
    public const string RuntimePage = "https://developer.microsoft.com/microsoft-edge/webview2/";
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    public static string InstallDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GALDALIX"); } }
    public static string ProfileDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALDALIX", "WebView2"); } }
    public static bool Trusted(string value) {
      Uri uri;
      return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo == "" && string.Equals(uri.DnsSafeHost, "sklad.galdalix.example", StringComparison.OrdinalIgnoreCase);
    }
    public static bool Document(string value) {
      // The blob check is an ordinal prefix match against Home, so only blob URLs created by the
      // trusted origin pass.
      return Trusted(value) || value.StartsWith("blob:" + Home, StringComparison.Ordinal) || value == "about:blank";
    }
    public static void OpenBrowser(string url) {
      Uri uri;
      // Any other scheme, or a URL with user info, is silently ignored rather than handed to the
      // shell.
      if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http") && uri.UserInfo == "") {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      }
    }
    public static bool AutoStartEnabled(string executable) {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) {
        // The stored value must equal the quoted executable path, ignoring case; a missing key or
        // a non-string value gives false.
        return key != null && string.Equals(key.GetValue("GALDALIX") as string, "\"" + executable + "\"", StringComparison.OrdinalIgnoreCase);
      }
    }
    public static void SetAutoStart(string executable, bool enabled) {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
        if (enabled) {
          key.SetValue("GALDALIX", "\"" + executable + "\"");
        } else if (AutoStartEnabled(executable)) {
          key.DeleteValue("GALDALIX", false);
        }
      }
    }
  }
  [DataContract]
  class Preferences {
    [DataMember] public string DownloadDirectory;
    static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALDALIX", "preferences.json"); } }
    public static Preferences Load() {
      // Any read or parse failure, such as a missing file, falls back to empty preferences.
      try {
        using (FileStream stream = File.OpenRead(FileName)) {
          return (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(stream);
        }
      } catch {
        return new Preferences();
      }
    }
    public void Save() {
      Directory.CreateDirectory(Path.GetDirectoryName(FileName));
      // Writing to a temporary file first means an interrupted write leaves the previous
      // preferences file intact.
      string temporary = FileName + ".tmp";
      using (FileStream stream = File.Create(temporary)) {
        new DataContractJsonSerializer(typeof(Preferences)).WriteObject(stream, this);
      }
      if (File.Exists(FileName)) {
        File.Replace(temporary, FileName, null);
      } else {
        File.Move(temporary, FileName);
      }
    }
  }
  static class Program {
    [STAThread]
    public static int Main(string[] args) {
      // Exit code 0 means every URL check matched its expected result, and 1 means at least one
      // did not.
      if (args.Length == 1 && args[0] == "--self-test") {
        bool ok = AppInfo.Trusted(AppInfo.Home) &&
          !AppInfo.Trusted("https://sklad.galdalix.example.evil.test/") &&
          !AppInfo.Trusted("http://sklad.galdalix.example/") &&
          !AppInfo.Trusted("https://user@sklad.galdalix.example/") &&
          !AppInfo.Trusted("https://sklad.galdalix.example:444/") &&
          AppInfo.Document("blob:https://sklad.galdalix.example/123") &&
          !AppInfo.Document("file:///C:/Windows/");
        return ok ? 0 : 1;
      }
      string smoke = args.Length == 2 && args[0] == "--smoke-test" ? Path.GetFullPath(args[1]) : null;
      // Smoke runs use their own mutex name, so one can run beside a normal instance.
      string mutexName = smoke == null ? "Local\\GALDALIX.Desktop" : "Local\\GALDALIX.Desktop.Smoke";
      bool createdNew;
      // The mutex is requested already owned and stays held until the window closes; if the name
      // already exists, createdNew is false.
      using (Mutex ownership = new Mutex(true, mutexName, out createdNew)) {
        if (!createdNew) {
          MessageBox.Show("GALDALIX уже открыт. Переключитесь в его окно на панели задач.", "GALDALIX");
          return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new WarehouseWindow(null, false, smoke));
        // Returns whatever exit code was set during the run, which is 0 if nothing changed it.
        return Environment.ExitCode;
      }
    }
  }
}
