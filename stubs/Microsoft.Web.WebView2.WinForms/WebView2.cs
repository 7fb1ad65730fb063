// Plain stand-in for the WebView2 SDK's WinForms control (not the SDK itself, and no browser): the
// control shows what its CoreWebView2 loads, see CoreWebView2.cs in the Core stand-in.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Creates the control's CoreWebView2 once; later calls keep it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
