namespace AX.Settings;

/// <summary>The name and version the settings window shows for a tool.</summary>
public sealed record SettingsAbout(string Name, string Version)
{
    /// <summary>The tool id in capitals ("zendevan" → "ZENDEVAN") and this program's version.</summary>
    public static SettingsAbout For(string toolId) =>
        new(toolId.ToUpperInvariant(), typeof(SettingsAbout).Assembly.GetName().Version?.ToString(3) ?? "");
}

/// <summary>What the settings window edits: the suite's common settings and the tool's own.</summary>
public abstract class CommonSettingsHost(CommonSettings common, Func<HotkeyRelay?> relay, Action<string> notify)
{
    public CommonSettings Common { get; } = common;
    public abstract SettingsAbout About { get; }
    public abstract RecordingOptions SavedRecording { get; }
    /// <summary>Throws ArgumentException on options the recorder does not take.</summary>
    public abstract void SaveRecording(RecordingOptions value);
    public abstract bool CaptureCursor { get; }
    public abstract void SetCaptureCursor(bool enabled);
    public abstract void RestoreNvidiaDefaults();
    public abstract IReadOnlyList<ShortcutDef> ShortcutRows { get; }
    public abstract ScreenRegion CaptureRegion { get; }
    public abstract bool IsRecording { get; }
    public abstract bool IsBusy { get; }
    public abstract bool IsClosing { get; }
    public abstract event EventHandler RecordingChanged;
    /// <summary>Raised after the shortcuts are saved and the hotkeys reloaded.</summary>
    public event EventHandler? ShortcutsSaved;

    /// <summary>
    /// Merges the given keys into the saved ones; a key equal to its default is not kept, so a
    /// later change of the default reaches it. Keys that are saved but could not be registered
    /// (another program holds them) end it with an ArgumentException naming them, which the
    /// settings window tells in its status and through Notify in place of "saved".
    /// </summary>
    public void SaveShortcuts(IReadOnlyDictionary<string, string> shortcuts)
    {
        var all = new Dictionary<string, string>(Common.Shortcuts);
        foreach (var (id, key) in shortcuts)
            if (key == Shortcuts.Find(id)?.Default) all.Remove(id);
            else all[id] = key;
        Common.SetShortcuts(all);
        Relay?.Reload();
        ShortcutsSaved?.Invoke(this, EventArgs.Empty);
        if (Relay?.Refused is [_, ..] refused) throw new ArgumentException("단축키를 저장했지만 등록하지 못했습니다 · " + string.Join(" · ", refused));
    }

    public void Notify(string text) => notify(text);
    protected HotkeyRelay? Relay => relay();
}
