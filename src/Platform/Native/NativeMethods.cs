/*
 * Declares the Win32 functions, structs and constants that the desktop code calls through
 * P/Invoke: low-level keyboard hooks, key and cursor state, window enumeration and bounds, window
 * regions and dragging, and monitor DPI.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenShh.Platform.Native;

/// Win32 imports and constants used by the hotkey manager, the window picker and the WebUi forms.
/// Off Windows, stubs/win32 supplies these DLLs as libuser32.so etc. beside the exe.
internal static class NativeMethods
{
    /// <summary>
    /// These are hook type ids for SetWindowsHookEx; the declared callback has the keyboard shape,
    /// and its lParam points to a KBDLLHOOKSTRUCT.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_LBUTTONDOWN = 0x0201;
    /// <summary>
    /// Sent with HTCAPTION after ReleaseCapture, this makes Windows move a borderless window as
    /// though its title bar had been grabbed.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0x00A1;
    public const int HTCAPTION = 2;
    /// <summary>
    /// These are virtual-key codes for GetAsyncKeyState, whose result has its high bit set, and so
    /// is negative, while the key is down.
    /// </summary>
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    /// <summary>
    /// Sequential layout keeps the fields in native order, so each struct marshals as its Win32
    /// counterpart.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Both are derived from the edges: a Left of 100 and a Right of 350 give a Width of 250.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed, or the garbage collector may collect it while Windows still calls it.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a zero handle came back.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// It writes at most nMaxCount characters, the terminator included, into the builder, so pass
    /// the builder's capacity.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowEx(nint hwndParent, nint hwndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    public static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("gdi32.dll")]
    public static extern nint CreatePolygonRgn(POINT[] lppt, int cPoints, int fnPolyFillMode);

    /// <summary>
    /// With DWMWA_EXTENDED_FRAME_BOUNDS this gives the visible frame without the drop shadow that
    /// GetWindowRect includes; cbAttribute is the size of RECT, and the return is an HRESULT that
    /// is zero on success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// A null name returns the handle of the process's own executable module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>Per-monitor DPI awareness v2, set before any window exists (Windows 10 1703+).</summary>
    public static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(nint value);
}
