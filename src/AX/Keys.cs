using System.Windows.Input;

namespace AX;

/// <summary>One shortcut: its id, settings group, Korean label and default key text.</summary>
public sealed record ShortcutDef(string Id, string Group, string Label, string Default);

public static class Shortcuts
{
    public static IReadOnlyList<ShortcutDef> All => throw new NotImplementedException();
    public static ShortcutDef? Find(string id) => throw new NotImplementedException();
}

/// <summary>A key with its modifiers, parsed from text such as "Ctrl+Shift+R".</summary>
public readonly record struct ShortcutKey(int Modifiers, int Key)
{
    public static bool TryParse(string? text, out ShortcutKey key) => throw new NotImplementedException();
    public bool Matches(KeyEventArgs e) => throw new NotImplementedException();
}

/// <summary>The global hotkeys of one tool.</summary>
public sealed class HotkeyRelay : IDisposable
{
    public HotkeyRelay(string toolId, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> onHotkey, Func<bool> force) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Reload() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

public static class HotkeyActions
{
    public static Task<string?> ShotAsync(CommonSettings common, ShotSettings shot, bool last, Action<string> tell) => throw new NotImplementedException();
}
