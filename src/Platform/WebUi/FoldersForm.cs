/*
 * Window that shows folder cards in folders.html, building the markup in C# from a JSON payload
 * and injecting it with script. Messages from the page drive it: 'ready' replays the stored config
 * and the last folder payload, and 'refreshFolders' shows a loading state and raises
 * RefreshRequested. 'dropFile' raises FileDropped with the dropped file's data, and 'openUrl'
 * opens a browser only for http, https or mailto addresses. SetFoldersRaw stores its payload
 * before rendering, so the page can be filled once it reports ready.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ScreenShh.Config;

namespace ScreenShh.Platform.WebUi;

public sealed class FoldersForm : WebForm
{
    public event Action? RefreshRequested;
    /// <summary>
    /// Arguments, in order: folder id as raw JSON text, project, file name, and the file data
    /// string sent by the page.
    /// </summary>
    public event Action<string, string, string, string>? FileDropped;
    /// <summary>
    /// Last folder payload, replayed by FlushPending on 'ready' and cleared by SetLoggedOut.
    /// </summary>
    private string _foldersJson = "";
    private string _configJson = "";
    private bool _ready;

    public FoldersForm()
    {
        FormBorderStyle = FormBorderStyle.Sizable;
        Text = "ScreenShh — Папки";
        ShowInTaskbar = true;
        MaximizeBox = true;
        MinimizeBox = true;
        Width = 520;
        Height = 480;
        MinimumSize = new Size(320, 300);
        StartPosition = FormStartPosition.CenterScreen;
        MessageReceived += OnMessage;
        // The page starts loading on first show, not at construction.
        Shown += async (_, _) => await InitAsync("folders.html");
    }

    private void OnMessage(string json)
    {
        // A malformed message or a missing property throws inside the try, and the message is
        // silently ignored; unknown types fall through the switch.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";
            switch (type)
            {
                case "ready":
                    _ready = true;
                    // Config goes out first, then any stored folder payload is rendered.
                    PushState();
                    FlushPending();
                    break;
                case "openUrl":
                    var url = doc.RootElement.GetProperty("url").GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(url)) OpenBrowser(url);
                    break;
                case "refreshFolders":
                    PushLoading();
                    RefreshRequested?.Invoke();
                    break;
                case "dropFile":
                    // GetRawText keeps the id in JSON form, so numeric id 42 arrives as 42 and a
                    // string id arrives with its quotes.
                    var folderId = doc.RootElement.GetProperty("folderId").GetRawText();
                    var project = doc.RootElement.GetProperty("project").GetString() ?? "";
                    var fileName = doc.RootElement.GetProperty("fileName").GetString() ?? "";
                    var dataUrl = doc.RootElement.GetProperty("fileData").GetString() ?? "";
                    FileDropped?.Invoke(folderId, project, fileName, dataUrl);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Expects an object with an int total, a folders array, and optional favorites and defaults.
    /// Only folders with no parentId, or a null one, are shown, grouped by company after a
    /// favorites section.
    /// </summary>
    public void SetFoldersRaw(string json)
    {
        _foldersJson = json;
        DebugLog.Write($"SetFoldersRaw: {json.Length} bytes");
        if (Web.CoreWebView2 == null) { DebugLog.Write("SetFoldersRaw: CoreWebView2=NULL"); return; }
        try
        {
            // Build HTML entirely in C#
            using var doc = JsonDocument.Parse(json);
            int total = doc.RootElement.GetProperty("total").GetInt32();
            var folders = doc.RootElement.GetProperty("folders");
            var topLevel = new List<JsonElement>();
            foreach (var el in folders.EnumerateArray())
            {
                if (!el.TryGetProperty("parentId", out var pid) || pid.ValueKind == JsonValueKind.Null)
                    topLevel.Add(el);
            }
            var favsArr = new List<JsonElement>();
            if (doc.RootElement.TryGetProperty("favorites", out var favsEl) && favsEl.ValueKind == JsonValueKind.Array)
                foreach (var f in favsEl.EnumerateArray()) favsArr.Add(f);

            string ssName = "", vidName = "";
            if (doc.RootElement.TryGetProperty("defaults", out var defs))
            {
                // Default target names are looked up by raw id among top-level folders, then
                // favorites, and fall back to #id, e.g. #42 when no folder has id 42.
                if (defs.TryGetProperty("screenshot", out var ss) && ss.TryGetProperty("folderId", out var ssId))
                { var id = ssId.GetRawText(); ssName = FindName(topLevel, id) ?? FindName(favsArr, id) ?? $"#{id}"; }
                if (defs.TryGetProperty("video", out var vid) && vid.TryGetProperty("folderId", out var vidId))
                { var id = vidId.GetRawText(); vidName = FindName(topLevel, id) ?? FindName(favsArr, id) ?? $"#{id}"; }
            }

            DebugLog.Write($"Parsed: topLevel={topLevel.Count} favs={favsArr.Count} total={total}");

            var hb = new StringBuilder();

            // Favorites section
            if (favsArr.Count > 0)
            {
                hb.Append($"<div class=\"section-title\">★ Избранное ({favsArr.Count})</div>");
                hb.Append("<div class=\"grid\">");
                foreach (var f in favsArr) hb.Append(BuildCard(f));
                hb.Append("</div>");
            }

            // Group by company
            foreach (var group in GroupByCompany(topLevel))
            {
                hb.Append($"<div class=\"section-title\">{HtmlEscape(group.Key)}</div>");
                hb.Append("<div class=\"grid\">");
                foreach (var f in group.Value) hb.Append(BuildCard(f));
                hb.Append("</div>");
            }

            // The markup goes into a single-quoted JavaScript literal, so backslashes and single
            // quotes are escaped and line breaks are dropped. Backslashes are escaped first so the
            // ones added before quotes are not doubled.
            var html = hb.ToString().Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
            var statusStr = "Подключено";
            // The status shows the default screenshot and video folder names when either is known,
            // otherwise a connected message.
            if (!string.IsNullOrEmpty(ssName) || !string.IsNullOrEmpty(vidName))
            {
                statusStr = "";
                if (!string.IsNullOrEmpty(ssName)) statusStr += $"📷 {ssName} ";
                if (!string.IsNullOrEmpty(vidName)) statusStr += $"🎬 {vidName}";
            }
            // Same JavaScript string escaping as the markup, with no HTML escaping: the text goes
            // in through textContent.
            var statusJs = statusStr.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
            // The counter reads visible top-level/total plus a star count, e.g. (3/10 ★2) with two
            // favorites or (3/10) with none.
            var script = $"document.getElementById('count').textContent='({topLevel.Count}/{total}{(favsArr.Count > 0 ? $" ★{favsArr.Count}" : "")})';document.getElementById('statusText').textContent='{statusJs}';document.getElementById('content').innerHTML='{html}';document.getElementById('loading').style.display='none';";
            Web.CoreWebView2.ExecuteScriptAsync(script);
            DebugLog.Write($"ExecuteScriptAsync OK, script len={script.Length}");
        }
        catch (Exception)
        {
            DebugLog.Write("SetFoldersRaw EXCEPTION");
            // On failure only the counter changes, to show an error; the loading indicator is not
            // touched.
            try { Web.CoreWebView2.ExecuteScriptAsync("document.getElementById('count').textContent='(ERR)';"); } catch { }
        }
    }

    /// <summary>
    /// Builds one clickable card whose click posts an openUrl message back to this form. The URL is
    /// escaped for the single-quoted JS string first, then HTML-escaped for the attribute, because
    /// the browser decodes the attribute before the handler runs.
    /// </summary>
    private static string BuildCard(JsonElement f)
    {
        var name = HtmlEscape(GetString(f, "name"));
        var url = HtmlEscape(GetString(f, "openUrl").Replace("\\", "\\\\").Replace("'", "\\'"));
        var cover = HtmlEscape(GetString(f, "coverUrl"));
        bool hasCover = !string.IsNullOrEmpty(cover);
        // A flag counts only when its property is literally JSON true; a missing property or any
        // other value gives false.
        bool isScreenshot = f.TryGetProperty("isDefaultScreenshotTarget", out var ds) && ds.ValueKind == JsonValueKind.True;
        bool isVideo = f.TryGetProperty("isDefaultVideoTarget", out var dv) && dv.ValueKind == JsonValueKind.True;
        bool isFav = f.TryGetProperty("isScreenshhFavorite", out var fv) && fv.ValueKind == JsonValueKind.True;
        var hb = new StringBuilder();
        hb.Append($"<div class=\"card\" data-id=\"{HtmlEscape(f.GetProperty("id").GetRawText())}\" data-project=\"{HtmlEscape(GetString(f, "project"))}\" onclick=\"window.Native.post({{type:'openUrl',url:'{url}'}})\">");
        hb.Append("<div class=\"card-cover\">");
        if (hasCover)
            hb.Append($"<img src=\"{cover}\" />");
        else
            hb.Append("<div class=\"placeholder\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"/></svg></div>");
        // Badges appear in this order: favorite, screenshot, video.
        if (isScreenshot || isVideo || isFav)
        {
            hb.Append("<div class=\"default-badge\">");
            if (isFav) hb.Append("<div class=\"badge\" style=\"color:#f5a623\">★</div>");
            if (isScreenshot) hb.Append("<div class=\"badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h4l2-3h6l2 3h4a2 2 0 0 1 2 2z\"/><circle cx=\"12\" cy=\"13\" r=\"4\"/></svg></div>");
            if (isVideo) hb.Append("<div class=\"badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polygon points=\"5 3 19 12 5 21 5 3\"/></svg></div>");
            hb.Append("</div>");
        }
        hb.Append("</div>");
        hb.Append($"<div class=\"card-body\"><div class=\"card-name\">{name}</div></div>");
        hb.Append("</div>");
        return hb.ToString();
    }

    /// <summary>
    /// The key is company › label, where the label falls back to project when projectDisplayName is
    /// empty. With no company the key is the project alone, and with neither it is ---. E.g.
    /// company A with project p1 and no display name gives A › p1.
    /// </summary>
    private static Dictionary<string, List<JsonElement>> GroupByCompany(List<JsonElement> list)
    {
        var groups = new Dictionary<string, List<JsonElement>>();
        foreach (var e in list)
        {
            var company = e.TryGetProperty("companyName", out var co) ? co.GetString() ?? "" : "";
            var label = e.TryGetProperty("projectDisplayName", out var pd) ? pd.GetString() ?? "" : "";
            var proj = e.TryGetProperty("project", out var p) ? p.GetString() ?? "" : "";
            var key = string.IsNullOrEmpty(company) ? proj : company + " › " + (string.IsNullOrEmpty(label) ? proj : label);
            if (string.IsNullOrEmpty(key)) key = "---";
            if (!groups.ContainsKey(key)) groups[key] = new List<JsonElement>();
            groups[key].Add(e);
        }
        return groups;
    }

    private static string GetString(JsonElement el, string prop)
    {
        // A missing property or JSON null gives an empty string; a non-string value makes
        // GetString throw.
        return el.TryGetProperty(prop, out var v) ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// Ampersand is replaced first so the entities made by later replacements are not escaped
    /// again; single quotes are left unchanged.
    /// </summary>
    private static string HtmlEscape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Returns the first match's name, or null when that element has no name, which lets callers
    /// fall back to the #id label.
    /// </summary>
    private static string? FindName(List<JsonElement> list, string id)
    {
        foreach (var el in list)
        {
            if (el.TryGetProperty("id", out var elementId) && elementId.GetRawText() == id)
                return el.TryGetProperty("name", out var n) ? n.GetString() : null;
        }
        return null;
    }

    public void SetConfigJson(string json)
    {
        _configJson = json;
    }

    /// <summary>
    /// Tells the page it is logged out and forgets the stored payload, so a later 'ready' does not
    /// re-render old folders.
    /// </summary>
    public void SetLoggedOut()
    {
        if (Web.CoreWebView2 != null)
        {
            try { Web.CoreWebView2.PostWebMessageAsString("{\"type\":\"loggedOut\"}"); } catch { }
        }
        _foldersJson = "";
    }

    private void PushState()
    {
        if (Web.CoreWebView2 == null) return;
        try
        {
            // The config travels as a JSON string inside the message, not as a nested object, so
            // the page must parse it a second time.
            var state = new { type = "config", config = _configJson };
            Web.CoreWebView2.PostWebMessageAsString(JsonSerializer.Serialize(state));
        }
        catch { }
    }

    private void PushLoading()
    {
        if (Web.CoreWebView2 == null) return;
        try { Web.CoreWebView2.PostWebMessageAsString("{\"type\":\"loading\"}"); } catch { }
    }

    private void FlushPending()
    {
        if (string.IsNullOrWhiteSpace(_foldersJson)) return;
        SetFoldersRaw(_foldersJson);
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            if (!TryGetExternalUrl(url, out var safeUrl)) return;
            WinShell.Open(safeUrl);
        }
        catch { }
    }

    /// <summary>
    /// Accepts only absolute http, https or mailto URIs after trimming, and returns the normalized
    /// AbsoluteUri; file, javascript and other schemes are rejected.
    /// </summary>
    private static bool TryGetExternalUrl(string? url, out string safeUrl)
    {
        safeUrl = "";
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto) return false;
        safeUrl = uri.AbsoluteUri;
        return true;
    }

    private static void FLog(string msg)
    {
        try { AppPaths.EnsureCreated(); System.IO.File.AppendAllText(System.IO.Path.Combine(AppPaths.Temp, "folders.log"), $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}"); } catch { }
    }
}
