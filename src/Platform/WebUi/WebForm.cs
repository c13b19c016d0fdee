/*
 * Base for the WebView2 windows: the constructor docks a dark WebView2 control over the form, and
 * a subclass calls InitAsync with a page name to create the core from the shared environment, map
 * MediaHost to AppPaths.Temp and navigate to that page in AppPaths.UiDir. Page messages arrive in
 * OnWebMessage, where a drag request moves the window and anything else goes to MessageReceived.
 * PostToWeb and RunScript reach the page only after InitAsync has started navigation; earlier
 * calls are dropped, not queued. Progress and failures are appended to webview.log in
 * AppPaths.Temp.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using ScreenShh.Config;

namespace ScreenShh.Platform.WebUi;

/// <summary>
/// Base WinForms window hosting a WebView2 UI. Bidirectional messaging via JSON.
/// </summary>
public class WebForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Set only when InitAsync reaches navigation; after a failed start it stays false and
    /// PostToWeb and RunScript do nothing.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Pages load files from AppPaths.Temp through this host name, and PreviewForm builds video
    /// URLs with it.
    /// </summary>
    public const string MediaHost = "screenshh.media";

    public event Action<string>? MessageReceived;
    protected readonly WebView2 Web = new();

    public WebForm()
    {
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        ShowInTaskbar = false;
        // The form and the control share this colour so the window looks the same before the page
        // paints.
        BackColor = System.Drawing.Color.FromArgb(10, 10, 11);

        Web.Dock = System.Windows.Forms.DockStyle.Fill;
        Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(10, 10, 11);
        Controls.Add(Web);
    }

    private static void Log(string msg)
    {
        try
        {
            ScreenShh.Config.AppPaths.EnsureCreated();
            File.AppendAllText(Path.Combine(ScreenShh.Config.AppPaths.Temp, "webview.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}");
        }
        catch { }
    }

    protected async Task InitAsync(string uiFileName)
    {
        try
        {
            Log("[" + uiFileName + "] InitAsync start");
            var env = await WebEnv.GetAsync();
            // All windows share the one environment from WebEnv, with its runtime folder and
            // user-data folder.
            await Web.EnsureCoreWebView2Async(env);
            Log("[" + uiFileName + "] core ready");

            var s = Web.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            // The clearing task is not awaited, so it may still be running when navigation starts.
            try { Web.CoreWebView2.Profile.ClearBrowsingDataAsync(); } catch { }

            // Serve media by virtual host
            Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                MediaHost, AppPaths.Temp, CoreWebView2HostResourceAccessKind.Allow);

            // Web → native
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.NavigationCompleted += (_, e) => Log($"[{uiFileName}] nav completed success={e.IsSuccess} status={e.WebErrorStatus}");
            Web.CoreWebView2.ProcessFailed += (_, e) => Log($"[{uiFileName}] PROCESS FAILED kind={e.ProcessFailedKind}");

            var uiPath = Path.Combine(AppPaths.UiDir, uiFileName);
            // Unique query forces a fresh navigation (cache bust)
            var uri = new Uri(uiPath).AbsoluteUri + "?v=" + DateTime.UtcNow.Ticks;
            Log($"[{uiFileName}] navigate -> {uri} (exists={File.Exists(uiPath)})");
            Web.CoreWebView2.Navigate(uri);
            _ready = true;
        }
        catch (Exception ex)
        {
            Log($"[{uiFileName}] EXCEPTION {ex}");
            MessageBox.Show("Не удалось запустить WebView2:\n\n" + ex, "ScreenShh — ошибка UI",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        // A string message is read as-is; for a JSON object TryGetWebMessageAsString throws and
        // the raw JSON is used, so subclasses parse either kind.
        try { json = e.TryGetWebMessageAsString(); } catch { json = e.WebMessageAsJson; }
        Log("web->native: " + (json?.Length ?? 0) + " chars");
        if (HandleBuiltin(json)) return;
        MessageReceived?.Invoke(json);
    }

    /// <summary>Built-in window commands handled by every UI window (drag, …).</summary>
    private bool HandleBuiltin(string json)
    {
        // A message whose "type" is "drag" starts a window drag; any other message, one that is not
        // JSON included, goes on to MessageReceived.
        string? type = null;
        try { using var doc = JsonDocument.Parse(json); type = doc.RootElement.GetProperty("type").GetString(); } catch { }
        if (type == "drag")
        {
            // Queue on the UI thread instead of calling from the WebView2 callback itself.
            BeginInvoke(new Action(() =>
            {
                // Releasing capture, then sending WM_NCLBUTTONDOWN with HTCAPTION, makes Windows
                // treat the held button as a press on the title bar, so the window moves with the
                // mouse.
                Native.NativeMethods.ReleaseCapture();
                Native.NativeMethods.SendMessage(
                    Handle,
                    Native.NativeMethods.WM_NCLBUTTONDOWN,
                    Native.NativeMethods.HTCAPTION,
                    IntPtr.Zero);
            }));
            return true;
        }
        return false;
    }

    public void PostToWeb(string message)
    {
        if (_ready && Web.CoreWebView2 is not null)
            Web.CoreWebView2.PostWebMessageAsString(message);
    }

    public async void RunScript(string script)
    {
        if (_ready && Web.CoreWebView2 is not null)
        {
            // Script errors are swallowed, and as async void the caller can neither wait for the
            // script nor read its result.
            try { await Web.CoreWebView2.ExecuteScriptAsync(script); } catch { }
        }
    }
}
