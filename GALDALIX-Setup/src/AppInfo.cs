/*
 * Holds the app's version, addresses and per-user folder paths, checks URLs against one fixed
 * HTTPS host, opens web links in the default handler, and reads and writes the current user's Run
 * entry that starts the app at sign-in. Setup uses the install path and the autostart helpers both
 * when installing and when removing.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Galdalix
{
    internal static class AppInfo
    {
        public const string Version = "1.0.2";
        public const string Home = "https://app.warehouse.example/";
        public const string RuntimePage = "https://developer.microsoft.com/microsoft-edge/webview2/";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static string InstallDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "GALDALIX");

        public static string ProfileDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GALDALIX", "WebView2");

        /// <summary>
        /// Passes only absolute https URLs on port 443 with no user info whose host equals the
        /// fixed host name in any letter case; the same host on another port or with a user name
        /// fails.
        /// </summary>
        public static bool Trusted(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443
                && uri.UserInfo == "" && string.Equals(uri.DnsSafeHost,
                    "app.warehouse.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Also accepts blob URLs whose text starts with the host's https origin, compared
        /// case-sensitively, and the exact string about:blank.
        /// </summary>
        public static bool Document(string value)
        {
            return Trusted(value) ||
                value.StartsWith("blob:https://app.warehouse.example/",
                    StringComparison.Ordinal) || value == "about:blank";
        }

        /// <summary>
        /// Anything that is not an absolute http or https URL, or that carries user info, is
        /// dropped without an error; the rest goes to the shell's default handler.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttps
                    && uri.Scheme != Uri.UriSchemeHttp)
                || uri.UserInfo != "")
            {
                return;
            }
            System.Diagnostics.Process.Start(new
                System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Counts as enabled only when the Run value equals the quoted path, ignoring case. A
        /// GALDALIX value pointing anywhere else reads as disabled.
        /// </summary>
        public static bool AutoStartEnabled(string executable)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && string.Equals(key.GetValue("GALDALIX")
                    as string, "\"" + executable + "\"",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disabling deletes the value only when it points at this executable, so a GALDALIX entry
        /// for another path is kept.
        /// </summary>
        public static void SetAutoStart(string executable, bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is stored in quotes, which is the same form AutoStartEnabled compares
                // against.
                if (enabled) key.SetValue("GALDALIX", "\"" + executable + "\"");
                else if (AutoStartEnabled(executable)) key.DeleteValue("GALDALIX", false);
            }
        }
    }
}
