// Plain stand-in for the WebView2 SDK's smaller types (not the SDK itself): only what the client calls.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public string BrowserVersionString => "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;

        /// <summary>
        /// Makes the user data folder; the stand-in keeps nothing else there.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // No runtime is looked for, so this never throws WebView2RuntimeNotFoundException,
            // which WebView2 throws when no runtime is installed.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated)
        {
            Uri = uri; IsUserInitiated = userInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = success; WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        /// <summary>
        /// Requests come only from a user's click on a link.
        /// </summary>
        public bool IsUserInitiated => true;
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        internal CoreWebView2Deferral Deferral { get; private set; }

        public CoreWebView2Deferral GetDeferral() => Deferral ?? (Deferral = new CoreWebView2Deferral());
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completed = new TaskCompletionSource<bool>();

        public void Complete() => Completed.TrySetResult(true);
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation)
        {
            DownloadOperation = operation;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public event EventHandler<object> StateChanged;

        public CoreWebView2DownloadState State { get; private set; }
        public string ResultFilePath { get; internal set; }

        internal async Task Fetch(string uri)
        {
            try
            {
                await Task.Run(() => { using (var client = new WebClient()) client.DownloadFile(uri, ResultFilePath); });
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception) { State = CoreWebView2DownloadState.Interrupted; }
            StateChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Declared for the client's handler; the stand-in never raises the event that carries it.
    /// </summary>
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2PermissionKind { Camera }
    public enum CoreWebView2PermissionState { Allow, Deny }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2PrintDialogKind { System }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, CannotConnect, HostNameNotResolved }
}
