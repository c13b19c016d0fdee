// Stand-in for the WebView2 (Edge renderer) core API, drawing no page: what the forms send is
// appended to webview2.log in the user-data folder, and what a page would post is read from
// <page>.inbox there, one JSON message per line.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        internal string UserDataFolder { get; }

        /// <summary>
        /// browserExecutableFolder is ignored here, whereas the real CreateAsync uses it to find
        /// the WebView2 runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public sealed class CoreWebView2
    {
        private readonly string _folder;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 150 };
        private string _page = "";
        private long _offset;
        private bool? _navigated;

        internal CoreWebView2(string userDataFolder)
        {
            _folder = userDataFolder;
            _timer.Tick += (_, _) => Poll();
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        /// <summary>Never raised: there is no page process.</summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

        /// <summary>
        /// This body is empty, so no host name is mapped. In WebView2 the host then serves files
        /// from folderPath.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) { }

        /// <summary>The page is the URI's file name; its inbox is read from its current end on.</summary>
        public void Navigate(string uri)
        {
            var bare = uri.Split('?', '#')[0];
            _page = Uri.UnescapeDataString(bare.Substring(bare.LastIndexOf('/') + 1));
            Write("navigate", uri);
            var inbox = new FileInfo(Inbox);
            _offset = inbox.Exists ? inbox.Length : 0;
            _navigated = Uri.TryCreate(bare, UriKind.Absolute, out var u) && u.IsFile && File.Exists(u.LocalPath);
            _timer.Start();
        }

        public void PostWebMessageAsString(string webMessageAsString) => Write("post", webMessageAsString);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Write("script", javaScript);
            return Task.FromResult("null");
        }

        internal void Stop() => _timer.Dispose();

        private string Inbox => Path.Combine(_folder, _page + ".inbox");

        private void Write(string what, string text)
        {
            Directory.CreateDirectory(_folder);
            File.AppendAllText(Path.Combine(_folder, "webview2.log"),
                $"{_page} {what} {text.Replace('\r', ' ').Replace('\n', ' ')}\n");
        }

        /// <summary>On the UI thread (timer): raises NavigationCompleted once, then one
        /// WebMessageReceived per complete line appended to the inbox.</summary>
        private void Poll()
        {
            if (_navigated is bool ok)
            {
                _navigated = null;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            }
            byte[] data;
            try
            {
                using var fs = new FileStream(Inbox, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (fs.Length < _offset) _offset = 0;
                fs.Position = _offset;
                data = new BinaryReader(fs).ReadBytes((int)(fs.Length - _offset));
            }
            catch (IOException) { return; }
            int end = Array.LastIndexOf(data, (byte)'\n');
            if (end < 0) return;
            // Advanced before raising, so a nested message loop in a handler sees no line twice.
            _offset += end + 1;
            foreach (var line in Encoding.UTF8.GetString(data, 0, end).Split('\n'))
            {
                var message = line.TrimEnd('\r');
                if (message.Length > 0)
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
            }
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Profile
    {
        /// <summary>
        /// This clears nothing, while the real method deletes the profile's browsing data.
        /// </summary>
        public Task ClearBrowsingDataAsync() => Task.CompletedTask;
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
        /// <summary>
        /// This is always Unknown here, even when IsSuccess is false. WebView2 reports the actual
        /// error.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.Unknown;
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        private CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind => CoreWebView2ProcessFailedKind.BrowserProcessExited;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;

        /// <summary>The message as a JSON string literal.</summary>
        public string WebMessageAsJson
        {
            get
            {
                var sb = new StringBuilder("\"");
                foreach (var c in _message)
                    sb.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
                return sb.Append('"').ToString();
            }
        }
    }
}
