using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace PiHeadTracker;

/// <summary>
/// A global hotkey: modifiers plus one key, written as text like "Ctrl+Shift+Home".
/// </summary>
public readonly struct Hotkey
{
    /// <summary>The text of a cleared binding.</summary>
    public const string None = "";

    private const uint ModNoRepeat = 0x4000;

    public ModifierKeys Modifiers { get; }
    public Key Key { get; }

    public Hotkey(ModifierKeys modifiers, Key key)
    {
        Modifiers = modifiers;
        Key = key;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public static Hotkey Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var mods = ModifierKeys.None;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": mods |= ModifierKeys.Control; break;
                case "alt": mods |= ModifierKeys.Alt; break;
                case "shift": mods |= ModifierKeys.Shift; break;
                case "win": mods |= ModifierKeys.Windows; break;
                default: return default;
            }
        }
        // Numeric text would parse as a raw enum value, so a key name must start with a letter.
        var name = parts[^1];
        return name.Length > 0 && char.IsLetter(name[0]) && Enum.TryParse<Key>(name, true, out var key)
            ? new Hotkey(mods, key)
            : default;
    }

    public override string ToString()
    {
        var text = "";
        if (Modifiers.HasFlag(ModifierKeys.Control)) text += "Ctrl+";
        if (Modifiers.HasFlag(ModifierKeys.Alt)) text += "Alt+";
        if (Modifiers.HasFlag(ModifierKeys.Shift)) text += "Shift+";
        if (Modifiers.HasFlag(ModifierKeys.Windows)) text += "Win+";
        return text + Key;
    }

    public bool IsValid() => Key != Key.None && !IsModifierKey(Key) && Modifiers != ModifierKeys.None;

    // ModifierKeys' Alt/Control/Shift/Windows values equal RegisterHotKey's MOD_ flags.
    public bool TryRegister(nint hwnd, int id) =>
        RegisterHotKey(hwnd, id, (uint)Modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(Key));

    public static void Unregister(nint hwnd, int id) => UnregisterHotKey(hwnd, id);

    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift
        or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;
}
