/*
 * Lets the user pick another window by covering the whole virtual screen with a dim topmost
 * overlay that tracks the window under the cursor. The overlay polls the cursor every 50 ms and
 * also reacts to its own mouse moves. It cuts a hole over the target so that window shows
 * undimmed, and draws a glow outline around it. A left click, caught by a low-level mouse hook or
 * by the form itself, returns the target's screen rectangle; Escape cancels, and PickWindow turns
 * a cancel or an empty rectangle into null.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;
using ScreenShh.Platform.Native;

namespace ScreenShh.Platform;

public sealed class WinWindowPicker : IWindowPicker
{
    /// <summary>
    /// Windows of this process are skipped, so the picker cannot select the app's own windows.
    /// </summary>
    private static readonly uint OwnPid = (uint)System.Environment.ProcessId;

    public PixelRect? PickWindow()
    {
        using var form = new PickerForm();
        if (form.ShowDialog() != DialogResult.OK) return null;
        var sel = form.Selection;
        return sel.IsEmpty ? null : sel;
    }

    private sealed class PickerForm : Form
    {
        /// <summary>
        /// _target is in form-client coordinates, used for painting and the region; _targetScreen
        /// holds the same window in screen coordinates for the result.
        /// </summary>
        private Rectangle _target;
        private PixelRect _targetScreen;
        private nint _mouseHook;
        /// <summary>
        /// Kept in a field so the delegate stays alive while the native hook holds a pointer to it.
        /// </summary>
        private NativeMethods.LowLevelKeyboardProc _hookProc = null!;
        private readonly System.Windows.Forms.Timer _trackTimer = new() { Interval = 50 };

        public PixelRect Selection { get; private set; }

        public PickerForm()
        {
            var vs = SystemInformation.VirtualScreen;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Bounds = vs;
            BackColor = Color.Black;
            Opacity = 0.25;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            KeyPreview = true;
            _trackTimer.Tick += OnTrackTick;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _trackTimer.Start();
            _hookProc = MouseHookProc;
            // A global hook is needed because the hole in the region lets clicks over the target
            // reach the window below instead of this form.
            _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _hookProc, IntPtr.Zero, 0);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (_mouseHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(_mouseHook);
                _mouseHook = IntPtr.Zero;
            }
            _trackTimer.Stop();
            _trackTimer.Dispose();
            base.OnHandleDestroyed(e);
        }

        private nint MouseHookProc(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0 && (int)wParam == NativeMethods.WM_LBUTTONDOWN && !_targetScreen.IsEmpty)
            {
                Selection = _targetScreen;
                BeginInvoke(new Action(() => { DialogResult = DialogResult.OK; Close(); }));
                // Returning 1 swallows the click so the window under the hole never receives it.
                // Closing is deferred with BeginInvoke so it runs after the hook callback has
                // returned.
                return 1;
            }
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        private void OnTrackTick(object? sender, EventArgs e)
        {
            NativeMethods.GetCursorPos(out var pt);
            UpdateTarget(pt);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var vs = SystemInformation.VirtualScreen;
            // Client coordinates become screen coordinates by adding the virtual screen origin,
            // e.g. x 100 with origin -1920 gives -1820.
            var pt = new NativeMethods.POINT { X = e.X + vs.X, Y = e.Y + vs.Y };
            UpdateTarget(pt);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // This path only sees clicks on the dimmed part of the form, since the target area is
            // cut out of its region.
            if (e.Button == MouseButtons.Left && !_targetScreen.IsEmpty)
            {
                Selection = _targetScreen;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_target.Width <= 0 || _target.Height <= 0) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var g = e.Graphics;
            // Three strokes, each narrower and more opaque than the last, are drawn 4 px outside
            // the target to make a soft glow; the widest reaches only the target's edge.
            var r = Rectangle.Inflate(_target, 4, 4);
            using var pen = new Pen(Color.FromArgb(60, 212, 255, 38), 8);
            g.DrawRectangle(pen, r);
            using var pen2 = new Pen(Color.FromArgb(140, 212, 255, 38), 4);
            g.DrawRectangle(pen2, r);
            using var pen3 = new Pen(Color.FromArgb(212, 255, 38), 2);
            g.DrawRectangle(pen3, r);
        }

        private void UpdateTarget(NativeMethods.POINT screenPt)
        {
            if (TryFindWindow(screenPt, out var wr))
            {
                var vs = SystemInformation.VirtualScreen;
                var local = new Rectangle(wr.X - vs.X, wr.Y - vs.Y, wr.Width, wr.Height);
                // An unchanged target returns early, so the region is not rebuilt and the form not
                // repainted on every tick.
                if (local == _target) return;
                _targetScreen = wr;
                _target = local;
            }
            else if (!_target.IsEmpty)
            {
                _target = Rectangle.Empty;
                _targetScreen = default;
            }
            else return;
            ApplyRegion();
            Invalidate();
        }

        private void ApplyRegion()
        {
            if (_target.Width > 0 && _target.Height > 0)
            {
                // The region is the full form minus the target, so the target window shows through
                // undimmed; a null region restores the whole form.
                var full = new Region(new Rectangle(0, 0, Bounds.Width, Bounds.Height));
                full.Exclude(_target);
                Region = full;
            }
            else
            {
                Region = null;
            }
        }

        private static bool IsOwnWindow(nint hWnd)
        {
            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
            return pid == OwnPid;
        }

        private bool TryFindWindow(NativeMethods.POINT pt, out PixelRect rect)
        {
            rect = default;
            nint self = Handle;
            nint found = IntPtr.Zero;
            PixelRect foundRect = default;
            // EnumWindows walks top-level windows from the top of the Z order, so the first
            // visible, non-minimized foreign window that contains the point is the topmost one;
            // returning false stops the walk.
            NativeMethods.EnumWindows((hWnd, _) =>
            {
                if (hWnd == self) return true;
                if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                if (NativeMethods.IsIconic(hWnd)) return true;
                if (IsOwnWindow(hWnd)) return true;
                PixelRect wr = GetFrameBounds(hWnd);
                if (wr.IsEmpty) return true;
                if (pt.X >= wr.X && pt.X < wr.Right && pt.Y >= wr.Y && pt.Y < wr.Bottom)
                { found = hWnd; foundRect = wr; return false; }
                return true;
            }, IntPtr.Zero);

            if (found == IntPtr.Zero) return false;
            rect = foundRect;
            return true;
        }

        private static PixelRect GetFrameBounds(nint hWnd)
        {
            // DWM extended frame bounds leave out the invisible resize borders that GetWindowRect
            // includes. GetWindowRect is the fallback when the DWM call fails or gives an empty
            // rect.
            int hr = NativeMethods.DwmGetWindowAttribute(hWnd,
                NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out NativeMethods.RECT dr,
                System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>());
            if (hr == 0 && dr.Width > 0 && dr.Height > 0)
            {
                var frame = new PixelRect(dr.Left, dr.Top, dr.Width, dr.Height);
                return TryGetBrowserContent(hWnd) ?? frame;
            }
            if (NativeMethods.GetWindowRect(hWnd, out NativeMethods.RECT wr2) && wr2.Width > 0 && wr2.Height > 0)
                return new PixelRect(wr2.Left, wr2.Top, wr2.Width, wr2.Height);
            return default;
        }

        /// <summary>
        /// For Chromium-class windows, narrows the pick to the render widget child so the result
        /// covers the page content. Content smaller than 200×100 returns null, and the caller keeps
        /// the frame.
        /// </summary>
        private static PixelRect? TryGetBrowserContent(nint hWnd)
        {
            var cls = new StringBuilder(256);
            if (NativeMethods.GetClassName(hWnd, cls, cls.Capacity) == 0) return null;
            if (!cls.ToString().StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal)) return null;

            nint content = NativeMethods.FindWindowEx(hWnd, IntPtr.Zero, "Chrome_RenderWidgetHostHWND", null);
            if (content == IntPtr.Zero) return null;
            if (!NativeMethods.GetWindowRect(content, out NativeMethods.RECT cr) || cr.Width <= 0 || cr.Height <= 0) return null;

            var rect = new PixelRect(cr.Left, cr.Top, cr.Width, cr.Height);
            if (rect.Width < 200 || rect.Height < 100) return null;
            return rect;
        }
    }
}
