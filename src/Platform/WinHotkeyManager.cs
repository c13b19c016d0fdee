/*
 * Installs a global low-level keyboard hook and turns matching key-down events into Pressed
 * events. Apply builds a reverse map from hotkey to action. Start hooks the keyboard and remembers
 * the caller's synchronization context. Each callback builds a Hotkey from the current modifiers
 * and key code, swallows the key when it is bound and posts the action to that context.
 * SetSuspended lets every key pass through untouched, and Stop removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;
using ScreenShh.Platform.Native;

namespace ScreenShh.Platform;

/// Глобальные хоткеи через WH_KEYBOARD_LL (без NativeWindow, отдельный hook-поток).
/// Stop-хоткей не вызывается: его обрабатывает Esc внутри оверлея/пикера.
public sealed class WinHotkeyManager : IHotkeyManager
{
    private readonly Dictionary<Hotkey, HotkeyAction> _bindings = new();
    private nint _hook = IntPtr.Zero;
    private NativeMethods.LowLevelKeyboardProc? _proc;
    private SynchronizationContext? _ui;
    private bool _suspended;

    public event Action<HotkeyAction>? Pressed;

    public void Apply(IReadOnlyDictionary<HotkeyAction, Hotkey> bindings)
    {
        _bindings.Clear();
        foreach (var kv in bindings)
        {
            if (kv.Value.IsEmpty) continue;
            // The map is keyed by Hotkey, so when two actions share a combination only the later
            // one stays. Empty hotkeys are skipped.
            _bindings[kv.Value] = kv.Key;
        }
    }

    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        _ui = SynchronizationContext.Current;
        // The delegate is kept in a field so it stays alive while native code holds a pointer to
        // it.
        _proc = HookCallback;
        var module = NativeMethods.GetModuleHandle(null);
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, module, 0);
    }

    public void Stop()
    {
        if (_hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _proc = null;
    }

    public void SetSuspended(bool suspended) => _suspended = suspended;

    nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && !_suspended)
        {
            var msg = (int)wParam;
            if (msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN)
            {
                var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                // Modifiers come from GetAsyncKeyState at callback time (the physical keyboard, not
                // this thread's stale key state while another app has focus), so pressing Ctrl
                // alone has its own vk code and matches only a binding with that key.
                var hk = new Hotkey(CurrentModifiers(), (int)data.vkCode, "");
                if (_bindings.TryGetValue(hk, out var action))
                {
                    Dispatch(action);
                    return 1; // съесть событие
                }
            }
        }
        // Unbound keys, key-ups and all keys while suspended go to the next hook unchanged.
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    void Dispatch(HotkeyAction action)
    {
        if (_ui != null)
            _ui.Post(_ => Pressed?.Invoke(action), null);
        else
            Pressed?.Invoke(action);
    }

    static HotkeyModifiers CurrentModifiers()
    {
        var m = HotkeyModifiers.None;
        if (Down(NativeMethods.VK_CONTROL)) m |= HotkeyModifiers.Ctrl;
        if (Down(NativeMethods.VK_MENU)) m |= HotkeyModifiers.Alt;
        if (Down(NativeMethods.VK_SHIFT)) m |= HotkeyModifiers.Shift;
        if (Down(NativeMethods.VK_LWIN) || Down(NativeMethods.VK_RWIN)) m |= HotkeyModifiers.Win;
        return m;
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit 0x8000 while the key is held down.
    /// </summary>
    static bool Down(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
}
