// Stand-in for the WebView2 (Edge renderer) WinForms control, drawing no page: it only hands
// the forms a CoreWebView2 that logs what they send and reads what a page would post.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        /// <summary>Completes at once, so the caller's continuation stays on the UI thread.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 is null) CoreWebView2 = new CoreWebView2(environment.UserDataFolder);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Stop();
            base.Dispose(disposing);
        }
    }
}
