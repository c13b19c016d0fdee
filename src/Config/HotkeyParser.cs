using ScreenShh.Core.Domain;

namespace ScreenShh.Config;

/// <summary>
/// Hotkey text such as "Ctrl+Shift+F2": modifier names of HotkeyModifiers joined by "+" before a
/// key name (F1–F24, A–Z, 0–9, or a Keys name such as PrintScreen or PageUp).
/// </summary>
public static class HotkeyParser
{
    /// <summary>Empty or unreadable text gives an empty hotkey (IsEmpty), which binds nothing.</summary>
    public static Hotkey Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        var parts = text!.Split('+').Select(p => p.Trim()).ToArray();
        var mods = HotkeyModifiers.None;
        foreach (var part in parts.Take(parts.Length - 1))
        {
            if (part.Equals("Control", StringComparison.OrdinalIgnoreCase)) mods |= HotkeyModifiers.Ctrl;
            else if (Enum.TryParse<HotkeyModifiers>(part, true, out var m) && m != HotkeyModifiers.None) mods |= m;
            else return default;
        }
        var key = KeyCode(parts[^1]);
        if (key == 0) return default;
        var display = string.Join("+", new[] { HotkeyModifiers.Ctrl, HotkeyModifiers.Alt, HotkeyModifiers.Shift, HotkeyModifiers.Win }
            .Where(m => mods.HasFlag(m)).Select(m => m.ToString()).Append(parts[^1]));
        return new Hotkey(mods, key, display);
    }

    /// <summary>Windows virtual-key code of a key name, 0 when unknown.</summary>
    static int KeyCode(string name)
    {
        if (name.Length == 1 && char.IsDigit(name[0])) return name[0];
        if (name.Length == 1 && char.IsLetter(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.Length < 2 || char.IsDigit(name[0])) return 0;
        // Keys values are the virtual-key codes; modifier flags and mouse buttons are not keys here.
        return Enum.TryParse<Keys>(name, true, out var k) && (int)k is > 7 and <= 0xFE
            && k is not (Keys.ControlKey or Keys.ShiftKey or Keys.Menu) ? (int)k : 0;
    }
}
