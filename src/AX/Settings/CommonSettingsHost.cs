namespace AX.Settings;

/// <summary>The name and version the settings window shows for a tool.</summary>
public sealed record SettingsAbout(string Name, string Version)
{
    public static SettingsAbout For(string toolId) => throw new NotImplementedException();
}

/// <summary>What the settings window edits: the suite's common settings and the tool's own.</summary>
public abstract class CommonSettingsHost(CommonSettings common, Func<HotkeyRelay?> relay, Action<string> notify)
{
    public CommonSettings Common { get; } = common;
    public abstract SettingsAbout About { get; }
    public abstract RecordingOptions SavedRecording { get; }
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
    public event EventHandler? ShortcutsSaved;
    public void SaveShortcuts(IReadOnlyDictionary<string, string> shortcuts) => throw new NotImplementedException();
    public void Notify(string text) => notify(text);
    protected HotkeyRelay? Relay => relay();
}
