/*
 * Shows an image or video file in a WebView2 window and trades JSON with preview.html. LoadAndShow
 * stores the request and config, sizes and centres the window for the media on the cursor's
 * monitor, navigates, and posts a preview payload once the page reports ready. Later page messages
 * set a minimum size, copy the image to the clipboard, or save an annotated image and report a
 * PreviewResult. Copying, saving and closing with the window button each call the result callback
 * and hide the window instead of closing it.
 */
using System.Text.Json;
using System.IO;
using ScreenShh.Config;
using ScreenShh.Core;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform.WebUi;

/// <summary>
/// Native window for screenshot preview: size matches image + chrome; limited to the screen working area; WebView part not draggable.
/// </summary>
public sealed class PreviewForm : WebForm
{
    /// <summary>
    /// Null until LoadAndShow; BuildPayload and the copy and save branches read it.
    /// </summary>
    private PreviewRequest? _request;
    /// <summary>
    /// Set by the page's ready message and never cleared, so a later LoadAndShow posts its payload
    /// at once.
    /// </summary>
    private bool _ready;
    private readonly Action<PreviewResult> _onResult;
    /// <summary>Chrome height: header + footer (px).</summary>
    private const int ChromeH = 52 + 224;
    /// <summary>Chrome width (px).</summary>
    private const int ChromeW = 56;
    private const int ScreenMargin = 40; // Margin per side kept free within the working area

    private string _configJson = "";

    public PreviewForm(Action<PreviewResult> onResult)
    {
        _onResult = onResult;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        Text = "ScreenShh — Предпросмотр";
        ShowInTaskbar = true;
        MaximizeBox = true;
        MinimizeBox = true;
        MinimumSize = new System.Drawing.Size(320, 200);
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;

        MessageReceived += OnMessage;
    }

    /// <summary>
    /// Posts here only if the page has already said ready; otherwise the ready branch of OnMessage
    /// posts once the page does, so either order delivers the payload.
    /// </summary>
    public async void LoadAndShow(PreviewRequest request, string configJson)
    {
        _request = request;
        _configJson = configJson;

        ApplyOptimalSize(request.Width, request.Height);

        await InitAsync("preview.html");
        Show();

        if (_ready)
            PostToWeb(BuildPayload());
    }

    /// <summary>
    /// Works in pixels divided by the cursor monitor's DPI scale: at 96 dpi on a 1920×1040 working
    /// area at the origin, an 800×600 image gives 856×876, which fits under 1840×960 and is placed
    /// at (532, 82); a 1920×1080 image gives 1976×1356, shrunk by 960/1356 to about 1398×960.
    /// </summary>
    private void ApplyOptimalSize(int mediaW, int mediaH)
    {
        var cursorPos = System.Windows.Forms.Cursor.Position;
        var monitor   = Native.NativeMethods.MonitorFromPoint(
            new Native.NativeMethods.POINT { X = cursorPos.X, Y = cursorPos.Y },
            Native.NativeMethods.MONITOR_DEFAULTTONEAREST);
        // Only the horizontal DPI is read, and it scales both axes.
        Native.NativeMethods.GetDpiForMonitor(monitor, 0, out uint dpiX, out uint _);
        double scale = dpiX / 96.0;

        var wa = System.Windows.Forms.Screen.FromPoint(cursorPos).WorkingArea;
        int maxW = (int)Math.Round(wa.Width  / scale) - ScreenMargin * 2;
        int maxH = (int)Math.Round(wa.Height / scale) - ScreenMargin * 2;

        // A non-positive width or height falls back to a window 560 wide or 460 high respectively.
        int rawMediaW = mediaW > 0 ? (int)Math.Round(mediaW / scale) : 0;
        int rawMediaH = mediaH > 0 ? (int)Math.Round(mediaH / scale) : 0;

        // Calculate ideal window size with chrome
        int idealW = rawMediaW > 0 ? rawMediaW + ChromeW : 560;
        int idealH = rawMediaH > 0 ? rawMediaH + ChromeH : 460;

        // Cap at the screen working area minus margins
        int finalW, finalH;
        if (idealW <= maxW && idealH <= maxH)
        {
            finalW = idealW;
            finalH = idealH;
        }
        else
        {
            // Scale down proportionally
            double ratioX = (double)maxW / idealW;
            double ratioY = (double)maxH / idealH;
            double ratio = Math.Min(ratioX, ratioY);
            
            finalW = (int)(idealW * ratio);
            finalH = (int)(idealH * ratio);
        }

        // Absolute minimum constraints
        finalW = Math.Max(finalW, 320);
        finalH = Math.Max(finalH, 200);

        // Final cap at screen max
        finalW = Math.Min(finalW, maxW);
        // Applied after the 320×200 floor, so on a small working area the cap wins and the window
        // can end up under that floor.
        finalH = Math.Min(finalH, maxH);

        Width = finalW;
        Height = finalH;
        
        // Center on screen
        int waX = (int)Math.Round(wa.X / scale);
        // Centres on the working area of the cursor's monitor, converted into the same scaled
        // units as the size.
        int waY = (int)Math.Round(wa.Y / scale);
        int waWidth = (int)Math.Round(wa.Width / scale);
        int waHeight = (int)Math.Round(wa.Height / scale);
        Location = new System.Drawing.Point(
            waX + (waWidth - finalW) / 2,
            waY + (waHeight - finalH) / 2
        );
    }

    /// <summary>
    /// A user close becomes a cancelled result and a hide, so the form stays alive for the next
    /// LoadAndShow; other close reasons go on to the base.
    /// </summary>
    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
    {
        // X button → cancel preview, keep app alive in tray
        if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
        {
            e.Cancel = true;
            _onResult(PreviewResult.Cancelled());
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";

            if (type == "ready")
            {
                _ready = true;
                if (_request != null)
                    PostToWeb(BuildPayload());
            }
            else if (type == "minSize")
            {
                // Web reports the minimum content size (toolbar + image).
                // Convert CSS pixels → WinForms pixels and set MinimumSize.
                var reqW = doc.RootElement.TryGetProperty("width", out var wp)  ? wp.GetInt32() : 0;
                // A missing width or height counts as 0 and leaves MinimumSize unchanged.
                var reqH = doc.RootElement.TryGetProperty("height", out var hp) ? hp.GetInt32() : 0;
                if (reqW > 0 && reqH > 0)
                {
                    var mon = Native.NativeMethods.MonitorFromPoint(
                        new Native.NativeMethods.POINT { X = Location.X, Y = Location.Y },
                        Native.NativeMethods.MONITOR_DEFAULTTONEAREST);
                    Native.NativeMethods.GetDpiForMonitor(mon, 0, out uint dx, out uint dy);
                    double sc = dx / 96.0;
                    // DPI comes from the monitor nearest the window's top-left corner, e.g. 500
                    // CSS px at 144 dpi becomes ceiling(500 / 1.5) = 334.
                    int minW = (int)Math.Ceiling(reqW / sc);
                    int minH = (int)Math.Ceiling(reqH / sc);
                    // Queued through BeginInvoke so the size change runs after this WebView2
                    // callback; the window grows if it is below the new minimum, which never drops
                    // under 320×200.
                    BeginInvoke(new Action(() =>
                    {
                        MinimumSize = new System.Drawing.Size(Math.Max(minW, 320), Math.Max(minH, 200));
                        if (Width < MinimumSize.Width || Height < MinimumSize.Height) 
                        { Width = Math.Max(Width, MinimumSize.Width); Height = Math.Max(Height, MinimumSize.Height); }
                    }));
                }
            }
            else if (type == "copyToClipboard")
            {
                var dataUrl = doc.RootElement.TryGetProperty("annotatedDataUrl", out var d2) ? d2.GetString() : null;
                // An edited image from the page wins over the file on disk; videos are never
                // copied, though the cancelled result below is still reported.
                if (!string.IsNullOrEmpty(dataUrl) && !_request!.IsVideo)
                {
                    // User edited image in web — use edited version
                    var bytes = FromDataUrl(dataUrl);
                    // The new Bitmap is a copy, so the clipboard image does not depend on the
                    // stream and image disposed at the end of this block.
                    using var ms = new MemoryStream(bytes);
                    using var img = System.Drawing.Image.FromStream(ms);
                    System.Windows.Forms.Clipboard.SetImage(new System.Drawing.Bitmap(img));
                }
                else if (_request is not null && File.Exists(_request.MediaPath) && !_request.IsVideo)
                {
                    // Blank / unmodified — copy original file
                    using var fs  = new FileStream(_request.MediaPath, FileMode.Open, FileAccess.Read);
                    using var img = System.Drawing.Image.FromStream(fs);
                    System.Windows.Forms.Clipboard.SetImage(new System.Drawing.Bitmap(img));
                }
                // Notify backend as cancelled so the editor closes (file already saved)
                _onResult(PreviewResult.Cancelled());
                Hide();
            }
            else if (type == "previewResult")
            {
                // A missing or non-boolean accepted throws; the catch shows the error and the
                // window stays open with no result reported.
                var accepted = doc.RootElement.GetProperty("accepted").GetBoolean();
                var format   = doc.RootElement.TryGetProperty("format",   out var p0) ? p0.GetString() ?? "png" : "png";
                var fileName = doc.RootElement.TryGetProperty("fileName", out var p1) ? p1.GetString() ?? "" : "";
                var dataUrl  = doc.RootElement.TryGetProperty("annotatedDataUrl", out var p2) ? p2.GetString() : null;
                // Only a JSON true enables upload; a missing property, false or the string "true"
                // all give false.
                var upload   = doc.RootElement.TryGetProperty("uploadToServer",   out var p3) && p3.ValueKind == JsonValueKind.True;
                var desc     = doc.RootElement.TryGetProperty("description",      out var p4) ? p4.GetString() : null;

                // Overwrites the original file with the edited image before the callback runs, so
                // the result refers to the edited file at MediaPath.
                if (!string.IsNullOrEmpty(dataUrl) && _request is not null && !_request.IsVideo)
                {
                    var bytes = FromDataUrl(dataUrl);
                    File.WriteAllBytes(_request.MediaPath, bytes);
                }

                // Any format other than jpg, ignoring case, including a missing one, becomes Png.
                var result = new PreviewResult(
                    accepted,
                    format.Equals("jpg", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Jpg : ImageFormat.Png,
                    fileName,
                    upload,
                    desc);

                _onResult(result);
                Hide();
            }
        }
        catch (Exception ex)
        {
            // A copy or save that failed (a busy clipboard, an unwritable file) is shown; the window
            // stays open so the person can try again.
            MessageBox.Show(ex.Message, "ScreenShh — ошибка UI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private string BuildPayload()
    {
        string? dataUrl = null;
        string? videoUrl = null;

        if (_request is not null && File.Exists(_request.MediaPath))
        {
            if (_request.IsVideo)
            {
                var ext = Path.GetExtension(_request.MediaPath).ToLowerInvariant();
                // Only these extensions get a URL; other videos leave videoUrl null.
                if (ext is ".mp4" or ".webm" or ".m4v")
                {
                    var name = Uri.EscapeDataString(Path.GetFileName(_request.MediaPath));
                    // Resolves through the MediaHost mapping to AppPaths.Temp, so it finds the
                    // file only when MediaPath lies directly in that folder; the name is escaped
                    // for spaces and reserved characters.
                    videoUrl = $"https://{MediaHost}/{name}";
                }
            }
            else
            {
                var bytes = File.ReadAllBytes(_request.MediaPath);
                // Embeds the whole file as base64, which makes the message about a third larger
                // than the image.
                dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
        }

        // Read current clipboard text (empty if not text)
        string clipText = "";
        try { if (System.Windows.Forms.Clipboard.ContainsText()) clipText = System.Windows.Forms.Clipboard.GetText().Trim(); } catch { }

        // mediaPath carries SuggestedName rather than the file path, and config stays a JSON
        // string inside the message instead of a nested object.
        return JsonSerializer.Serialize(new
        {
            type        = "preview",
            isVideo     = _request?.IsVideo ?? false,
            mediaPath   = _request?.SuggestedName ?? "",
            defaultFormat = _request?.DefaultFormat == ImageFormat.Jpg ? "jpg" : "png",
            width       = _request?.Width ?? 0,
            height      = _request?.Height ?? 0,
            imageDataUrl = dataUrl,
            videoUrl    = videoUrl,
            clipboardText = clipText,
            config      = _configJson,
        });
    }

    /// <summary>
    /// Decodes everything after the first comma, e.g. data:image/png;base64,AAAA decodes AAAA;
    /// input without a comma is decoded whole, and invalid base64 throws FormatException, which the
    /// caller's catch reports.
    /// </summary>
    private static byte[] FromDataUrl(string dataUrl)
    {
        var comma = dataUrl.IndexOf(',');
        return comma >= 0 ? Convert.FromBase64String(dataUrl[(comma + 1)..]) : Convert.FromBase64String(dataUrl);
    }
}
