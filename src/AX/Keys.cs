namespace AX;

/// <summary>One shortcut: its id, settings group, Korean label and default key text.</summary>
public sealed record ShortcutDef(string Id, string Group, string Label, string Default);

/// <summary>
/// Every shortcut of the suite. The "녹화" and "스크린샷" groups are global hotkeys (HotkeyRelay);
/// the others are keys a window matches itself.
/// </summary>
public static class Shortcuts
{
    public static readonly string[] GlobalGroups = ["녹화", "스크린샷"];

    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        new("record.start", "녹화", "녹화 시작", "Ctrl+Alt+R"),
        new("record.pause", "녹화", "일시 중지", "Ctrl+Alt+P"),
        new("record.resume", "녹화", "이어 녹화", "Ctrl+Alt+U"),
        new("record.stop", "녹화", "녹화 끝", "Ctrl+Alt+S"),
        new("shot.capture", "스크린샷", "영역 스크린샷", "Ctrl+Alt+A"),
        new("shot.lastRegion", "스크린샷", "지난 영역 다시 찍기", "Ctrl+Alt+L"),
        new("tab.switch", "창 전환", "녹화 · 편집 탭 전환", "Ctrl+Tab"),
        new("edit.play", "편집", "재생 / 멈춤", "Space"),
        new("edit.split", "편집", "자르기", "S"),
        new("edit.delete", "편집", "클립 빼기", "Delete"),
        new("edit.undo", "편집", "되돌리기", "Ctrl+Z"),
        new("edit.redo", "편집", "다시 하기", "Ctrl+Y"),
        new("edit.export", "편집", "내보내기", "Ctrl+E"),
        new("edit.selectionStart", "편집", "반복 구간 시작", "["),
        new("edit.selectionEnd", "편집", "반복 구간 끝", "]"),
        new("edit.in", "편집", "내보낼 구간 시작", "I"),
        new("edit.out", "편집", "내보낼 구간 끝", "O"),
        new("edit.prev", "편집", "이전 프레임", "Left"),
        new("edit.next", "편집", "다음 프레임", "Right"),
    ];

    public static ShortcutDef? Find(string id) => All.FirstOrDefault(s => s.Id == id);
}

/// <summary>
/// A key with its modifiers, parsed from text such as "Ctrl+Shift+R": Modifiers are the Win32 MOD_*
/// flags (which equal WPF's ModifierKeys), Key the Win32 virtual-key code, as RegisterHotKey takes them.
/// </summary>
public readonly record struct ShortcutKey(int Modifiers, int Key)
{
    // In the order ToString writes them.
    private static readonly (string Name, int Flag)[] Mods = [("Ctrl", 2), ("Alt", 1), ("Shift", 4), ("Win", 8)];

    private static readonly Dictionary<string, int> Names = KeyNames();

    private static Dictionary<string, int> KeyNames()
    {
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Space"] = 0x20, ["Enter"] = 0x0D, ["Esc"] = 0x1B, ["Tab"] = 0x09, ["Backspace"] = 0x08,
            ["Delete"] = 0x2E, ["Insert"] = 0x2D, ["Home"] = 0x24, ["End"] = 0x23, ["PageUp"] = 0x21,
            ["PageDown"] = 0x22, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
            ["PrintScreen"] = 0x2C, ["Pause"] = 0x13,
            [";"] = 0xBA, ["="] = 0xBB, [","] = 0xBC, ["-"] = 0xBD, ["."] = 0xBE, ["/"] = 0xBF,
            ["`"] = 0xC0, ["["] = 0xDB, ["\\"] = 0xDC, ["]"] = 0xDD, ["'"] = 0xDE,
        };
        // Letters and digits are their own virtual-key codes; F1 is 0x70.
        for (char c = 'A'; c <= 'Z'; c++) names[c.ToString()] = c;
        for (char c = '0'; c <= '9'; c++) names[c.ToString()] = c;
        for (int i = 1; i <= 24; i++) names["F" + i] = 0x6F + i;
        return names;
    }

    /// <summary>Modifiers first, one key last; an unknown name, a repeated modifier or no key is refused.</summary>
    public static bool TryParse(string? text, out ShortcutKey key)
    {
        key = default;
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        int mods = 0;
        foreach (var part in parts[..^1])
        {
            int flag = Array.Find(Mods, m => m.Name.Equals(part, StringComparison.OrdinalIgnoreCase)).Flag;
            if (flag == 0 || (mods & flag) != 0) return false;
            mods |= flag;
        }
        if (!Names.TryGetValue(parts[^1], out var vk)) return false;
        key = new ShortcutKey(mods, vk);
        return true;
    }

    /// <summary>The canonical text, e.g. "Ctrl+Alt+R", which TryParse reads back.</summary>
    public override string ToString()
    {
        var mods = Modifiers;
        var key = Key;
        return string.Concat(Mods.Where(m => (mods & m.Flag) != 0).Select(m => m.Name + "+"))
            + Names.FirstOrDefault(n => n.Value == key).Key;
    }
}
