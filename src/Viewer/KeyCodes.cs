/*
 * Maps Windows key input to the physical-key code names sent to the remote device. FromScan looks
 * up a set-1 scan code in one of two tables, chosen by the extended flag. FromVirtualKey is the
 * fallback when the scan code gives nothing. In it, letters and top-row digits take their name
 * from the key's character value, while numpad digits and F-keys use their offset in the enum, so
 * NumberPad3 gives Numpad3 and F13 gives F13. Generic Shift, Control and Menu count as the
 * left-hand keys, and anything unlisted returns null.
 */
using Windows.System;

namespace RalneVex.Desktop.Viewer;

/// <summary>
/// キーを、端末へ送るキーの名前(キーボードの物理キーの code 名: "KeyA"・"Enter"・"MetaLeft" など)に直す。
/// 物理キーを表すスキャンコードを先に見て、引けなければ仮想キーで引く。
/// </summary>
public static class KeyCodes
{
    /// <summary>
    /// Built once, when the type initializes, from the literal entries plus the generated letter,
    /// digit and F-key rows.
    /// </summary>
    static readonly Dictionary<uint, string> Plain = BuildPlain();

    /// <summary>拡張フラグの付くキー。同じスキャンコードでも、付かなければテンキーや左側のキー。</summary>
    static readonly Dictionary<uint, string> Extended = new()
    {
        [0x1C] = "NumpadEnter", [0x1D] = "ControlRight", [0x35] = "NumpadDivide", [0x37] = "PrintScreen",
        [0x38] = "AltRight", [0x45] = "NumLock", [0x47] = "Home", [0x48] = "ArrowUp", [0x49] = "PageUp",
        [0x4B] = "ArrowLeft", [0x4D] = "ArrowRight", [0x4F] = "End", [0x50] = "ArrowDown", [0x51] = "PageDown",
        [0x52] = "Insert", [0x53] = "Delete", [0x5B] = "MetaLeft", [0x5C] = "MetaRight", [0x5D] = "ContextMenu",
    };

    /// <summary>
    /// The names follow physical positions, so a key is named after its QWERTY letter whatever
    /// layout is active.
    /// </summary>
    static Dictionary<uint, string> BuildPlain()
    {
        // Codes that also appear in Extended, such as 0x1C for Enter, name the key that sends the
        // code without the extended flag.
        var d = new Dictionary<uint, string>
        {
            [0x01] = "Escape", [0x0C] = "Minus", [0x0D] = "Equal", [0x0E] = "Backspace", [0x0F] = "Tab",
            [0x1A] = "BracketLeft", [0x1B] = "BracketRight", [0x1C] = "Enter", [0x1D] = "ControlLeft",
            [0x27] = "Semicolon", [0x28] = "Quote", [0x29] = "Backquote", [0x2A] = "ShiftLeft", [0x2B] = "Backslash",
            [0x33] = "Comma", [0x34] = "Period", [0x35] = "Slash", [0x36] = "ShiftRight", [0x37] = "NumpadMultiply",
            [0x38] = "AltLeft", [0x39] = "Space", [0x3A] = "CapsLock", [0x45] = "Pause", [0x46] = "ScrollLock",
            [0x47] = "Numpad7", [0x48] = "Numpad8", [0x49] = "Numpad9", [0x4A] = "NumpadSubtract",
            [0x4B] = "Numpad4", [0x4C] = "Numpad5", [0x4D] = "Numpad6", [0x4E] = "NumpadAdd",
            [0x4F] = "Numpad1", [0x50] = "Numpad2", [0x51] = "Numpad3", [0x52] = "Numpad0", [0x53] = "NumpadDecimal",
            [0x56] = "IntlBackslash", [0x57] = "F11", [0x58] = "F12",
            [0x70] = "KanaMode", [0x73] = "IntlRo", [0x79] = "Convert", [0x7B] = "NonConvert", [0x7D] = "IntlYen",
        };
        // Assigns consecutive scan codes to the characters in order: Row(0x10, "QWERTYUIOP",
        // "Key") maps 0x10 to KeyQ, 0x11 to KeyW and so on up to 0x19 for KeyP.
        void Row(uint first, string keys, string prefix)
        {
            for (int i = 0; i < keys.Length; i++) d[first + (uint)i] = prefix + keys[i];
        }
        Row(0x02, "1234567890", "Digit");
        Row(0x10, "QWERTYUIOP", "Key");
        Row(0x1E, "ASDFGHJKL", "Key");
        Row(0x2C, "ZXCVBNM", "Key");
        // F1 to F10 take 0x3B to 0x44, while F11 and F12 come from the literal entries at 0x57 and
        // 0x58.
        for (uint i = 0; i < 10; i++) d[0x3B + i] = "F" + (i + 1);
        return d;
    }

    /// <summary>スキャンコード(セット 1)から。知らないコードなら null。</summary>
    public static string? FromScan(uint scanCode, bool extended) =>
        (extended ? Extended : Plain).TryGetValue(scanCode, out var code) ? code : null;

    /// <summary>仮想キーから。送れないキーなら null。</summary>
    public static string? FromVirtualKey(VirtualKey key) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z => "Key" + (char)key,
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => "Digit" + (char)key,
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => "Numpad" + (key - VirtualKey.NumberPad0),
        >= VirtualKey.F1 and <= VirtualKey.F24 => "F" + (key - VirtualKey.F1 + 1),
        VirtualKey.Enter => "Enter",
        VirtualKey.Escape => "Escape",
        VirtualKey.Tab => "Tab",
        VirtualKey.Back => "Backspace",
        VirtualKey.Space => "Space",
        VirtualKey.Left => "ArrowLeft",
        VirtualKey.Up => "ArrowUp",
        VirtualKey.Right => "ArrowRight",
        VirtualKey.Down => "ArrowDown",
        VirtualKey.Home => "Home",
        VirtualKey.End => "End",
        VirtualKey.PageUp => "PageUp",
        VirtualKey.PageDown => "PageDown",
        VirtualKey.Insert => "Insert",
        VirtualKey.Delete => "Delete",
        VirtualKey.Shift or VirtualKey.LeftShift => "ShiftLeft",
        VirtualKey.RightShift => "ShiftRight",
        VirtualKey.Control or VirtualKey.LeftControl => "ControlLeft",
        VirtualKey.RightControl => "ControlRight",
        VirtualKey.Menu or VirtualKey.LeftMenu => "AltLeft",
        VirtualKey.RightMenu => "AltRight",
        VirtualKey.LeftWindows => "MetaLeft",
        VirtualKey.RightWindows => "MetaRight",
        VirtualKey.Application => "ContextMenu",
        VirtualKey.CapitalLock => "CapsLock",
        VirtualKey.NumberKeyLock => "NumLock",
        VirtualKey.Scroll => "ScrollLock",
        VirtualKey.Pause => "Pause",
        VirtualKey.Snapshot => "PrintScreen",
        VirtualKey.Multiply => "NumpadMultiply",
        VirtualKey.Add => "NumpadAdd",
        VirtualKey.Subtract => "NumpadSubtract",
        VirtualKey.Decimal => "NumpadDecimal",
        VirtualKey.Divide => "NumpadDivide",
        _ => null,
    };
}
