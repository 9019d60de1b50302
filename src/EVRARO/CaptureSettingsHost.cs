#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace EVRARO;

/// <summary>설정 창이 기대는 캡처 설정.</summary>
public sealed class CaptureSettingsHost : CommonSettingsHost
{
    private readonly CaptureDirector _director;
    /// <summary>
    /// Filled once by the static constructor and shared by every instance.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutDef> Rows;

    public CaptureSettingsHost(CaptureDirector director, CommonSettings common, Func<HotkeyRelay> relay, Action<string> notify)
        : base(common, relay, notify)
    {
        _director = director;
        About = SettingsAbout.For("zendevan");
    }

    public override SettingsAbout About { get; }
    public override RecordingOptions SavedRecording => _director.SavedRecording;
    public override void SaveRecording(RecordingOptions value) => _director.SaveRecording(value);
    public override bool CaptureCursor => _director.CaptureCursor;
    public override void SetCaptureCursor(bool enabled) => _director.SetCaptureCursor(enabled);
    public override void RestoreNvidiaDefaults() => _director.RestoreNvidiaDefaults();
    public override IReadOnlyList<ShortcutDef> ShortcutRows => Rows;
    public override ScreenRegion CaptureRegion => _director.CaptureRegion;
    public override bool IsRecording => _director.IsRecording;
    public override bool IsBusy => _director.IsBusy;
    public override bool IsClosing => _director.IsClosing;
    /// <summary>
    /// Subscriptions go straight to the director, so handlers stay attached to it rather than to
    /// this host.
    /// </summary>
    public override event EventHandler RecordingChanged
    {
        add => _director.RecordingChanged += value;
        remove => _director.RecordingChanged -= value;
    }

    static CaptureSettingsHost()
    {
        // Only shortcuts in the "녹화" and "창 전환" groups are shown, in the order of Shortcuts.All.
        Rows = [.. Shortcuts.All.Where(s => s.Group is "녹화" or "창 전환")];
    }
}
