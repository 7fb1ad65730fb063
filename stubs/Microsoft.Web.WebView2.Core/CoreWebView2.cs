// Plain stand-in for the WebView2 SDK's CoreWebView2 (not the SDK itself, and no browser engine): it
// fetches pages with HttpWebRequest and shows each plainly in its control, the title and then every
// link as a LinkLabel. It runs no scripts, so it never raises PermissionRequested, and having no browser
// process it never raises ProcessFailed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control view;
        private readonly List<string> history = new List<string>();
        private int current = -1;

        internal CoreWebView2(Control view)
        {
            this.view = view;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable CS0067 // Never raised, as said at the top.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> ProcessFailed;
#pragma warning restore CS0067

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool CanGoBack => current > 0;

        public void Navigate(string uri) => Load(uri, false, 1);
        public void Reload() => Load(Source, false, 0);

        public void GoBack()
        {
            if (CanGoBack) Load(history[current - 1], false, -1);
        }

        /// <summary>
        /// ExecuteScriptAsync throws NotSupportedException for every script, where WebView2 runs
        /// the script in the page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            throw new NotSupportedException("The WebView2 stand-in runs no scripts.");
        }

        /// <summary>
        /// The image is always PNG, whatever imageFormat says, and it holds only the texts that
        /// Snapshot draws; WebView2 writes the rendered page in the format asked for.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (Bitmap image = Snapshot()) image.Save(imageStream, ImageFormat.Png);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens WinForms' print dialog for a document that prints what the control shows.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            using (Bitmap image = Snapshot())
            using (var document = new PrintDocument { DocumentName = Source })
            using (var dialog = new PrintDialog { Document = document, UseEXDialog = true })
            {
                document.PrintPage += (sender, e) => e.Graphics.DrawImage(image, e.MarginBounds.Location);
                if (dialog.ShowDialog(view.FindForm()) == DialogResult.OK) document.Print();
            }
        }

        /// <summary>
        /// Draws the shown page's texts where they stand; Mono's DrawToBitmap leaves child controls out.
        /// </summary>
        private Bitmap Snapshot()
        {
            var image = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height));
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(view.BackColor);
                foreach (Control page in view.Controls)
                    foreach (Control item in page.Controls)
                        TextRenderer.DrawText(graphics, item.Text, item.Font, new Point(page.Left + item.Left, page.Top + item.Top), item is LinkLabel link ? link.LinkColor : item.ForeColor);
            }
            return image;
        }

        /// <summary>
        /// Step 1 adds the page to the history after the current entry, 0 reloads it, -1 goes back.
        /// </summary>
        private async void Load(string uri, bool userInitiated, int step)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            string page = null;
            var error = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                page = await Task.Run(() => {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    using (WebResponse response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
                });
            }
            catch (Exception e) { error = Status(e); }
            if (page != null)
            {
                Source = uri;
                if (step == 1)
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(uri);
                }
                current += step;
                if (step != 0) HistoryChanged?.Invoke(this, null);
                Show(new Uri(uri), page);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(page != null, error));
        }

        private static CoreWebView2WebErrorStatus Status(Exception error)
        {
            switch ((error as WebException)?.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.ProtocolError: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        private void Show(Uri address, string page)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
            Match title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            panel.Controls.Add(new Label { Text = title.Success ? Text(title.Groups[1].Value) : address.AbsoluteUri, AutoSize = true, Font = new Font(view.Font.FontFamily, 16, FontStyle.Bold), Margin = new Padding(0, 0, 0, 12) });
            foreach (Match anchor in Regex.Matches(page, @"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string attributes = anchor.Groups[1].Value;
                string href = Attribute(attributes, "href");
                if (href == null) continue;
                string target = new Uri(address, href).AbsoluteUri;
                bool blank = Attribute(attributes, "target") == "_blank";
                string download = Attribute(attributes, "download");
                var link = new LinkLabel { Text = Text(anchor.Groups[2].Value), AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
                // What a browser does with a user's click on the link.
                link.LinkClicked += delegate {
                    if (download != null) Download(target, download);
                    else if (blank) OpenWindow(target);
                    else Load(target, true, 1);
                };
                panel.Controls.Add(link);
            }
            view.SuspendLayout();
            while (view.Controls.Count > 0) view.Controls[0].Dispose();
            view.Controls.Add(panel);
            view.ResumeLayout();
        }

        /// <summary>
        /// The value of an HTML attribute: null when it is missing, "" when it has no value.
        /// </summary>
        private static string Attribute(string attributes, string name)
        {
            Match match = Regex.Match(attributes, @"(?:^|\s)" + name + @"(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+)))?(?=\s|/|$)", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) : null;
        }

        private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();

        /// <summary>
        /// A window the handler hands over as NewWindow loads the page. The stand-in opens no windows
        /// of its own, so an unhandled request loads the page here.
        /// </summary>
        private async void OpenWindow(string uri)
        {
            var request = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, request);
            if (request.Deferral != null) await request.Deferral.Completed.Task;
            if (request.NewWindow != null) request.NewWindow.Navigate(uri);
            else if (!request.Handled) Load(uri, true, 1);
        }

        /// <summary>
        /// Handled only hides a browser's own download UI, and the stand-in has none.
        /// </summary>
        private async void Download(string uri, string name)
        {
            if (name == "") name = Path.GetFileName(new Uri(uri).LocalPath);
            var operation = new CoreWebView2DownloadOperation();
            var starting = new CoreWebView2DownloadStartingEventArgs(operation) {
                ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name)
            };
            DownloadStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            operation.ResultFilePath = starting.ResultFilePath;
            await operation.Fetch(uri);
        }
    }
}
