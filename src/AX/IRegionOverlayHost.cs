using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using AX.Ui;

namespace AX;

/// <summary>What a capture instance asks of the tray that spawned it.</summary>
public interface IRegionOverlayHost
{
    public RecordingState RecordingState { get; }

    public bool IsRecording { get; }

    public bool IsPaused { get; }

    public bool IsBusy { get; }

    public bool IsClosing { get; }

    /// <summary>Where the recording is, as it changes.</summary>
    public event EventHandler<RecordingStateChange>? RecordingStateChanged;

    public ScreenRegion ActiveRegion { get; }

    public Task StartRecordingAsync(ScreenRegion region, RecordingOptions? options = null);

    public Task StopRecordingAsync();

    public Task PauseRecordingAsync();

    public Task ResumeRecordingAsync();

    /// <summary>Point the recording at a different surface.</summary>
    public Task MoveRecordingAsync(ScreenRegion region);

    public void FollowRecording(ScreenRegion region);

    public RecordingOptions? SavedRecording { get; }

    public string OutputDirectory { get; }

    public void SaveRecording(RecordingOptions value);

    public bool CaptureCursor { get; }

    public IReadOnlyList<QualityPreset> UserPresets { get; }

    public void SaveUserPresets(IEnumerable<QualityPreset> presets);

    public event EventHandler? RecordingChanged;

    /// <summary>Null when no frame moved during any of this session's captures.</summary>
    public Rect? SessionBounds { get; }

    public void SaveSessionFrame(Rect bounds);

    public string ShortcutFor(string id);

    /// <summary>The finished clip under the open edit window.</summary>
    public string? LatestClipPath { get; }

    public void RevealInExplorer(string path);

    public void OpenSettings(Window owner, SettingsPage page = SettingsPage.General);

    /// <summary>Raise the open recording's full editor.</summary>
    public void OpenEditWindow();

    /// <summary>Quit the instance it's called on.</summary>
    public Task QuitAsync(bool fromOutside = false);

    public void CancelCaptureOverlay();

    public void QueueMemoryTrim();

    public void CancelMemoryTrim();

    /// <summary>
    /// Default members apply to any host that doesn't override them; DetachedOverlayHost doesn't,
    /// so it always reports pinned and drops RememberPinned calls.
    /// </summary>
    public bool Pinned => true;

    public void RememberPinned(bool on)
    {
    }
}

/// <summary>Answers every question 'ax capture' asks when the window was opened on its own rather
/// than from the tray — nothing here can reach a recording in progress or change one.</summary>
internal sealed class DetachedOverlayHost : IRegionOverlayHost
{
    /// <summary>
    /// Holds no state, so one shared instance serves every detached window.
    /// </summary>
    public static readonly DetachedOverlayHost Instance = new();

    /// <summary>
    /// Never null here, unlike the interface's type; SaveRecording discards changes, so every read
    /// returns these same values.
    /// </summary>
    public RecordingOptions SavedRecording { get; } = RecordingOptions.Defaults;

    public RecordingState RecordingState => RecordingState.Idle;

    public bool IsRecording => false;

    public bool IsPaused => false;

    public bool IsBusy => false;

    public bool IsClosing => false;

    /// <summary>
    /// Handlers are not stored, so this event never fires and removing a handler needs no earlier
    /// add.
    /// </summary>
    public event EventHandler<RecordingStateChange>? RecordingStateChanged { add { } remove { } }

    /// <summary>
    /// The default ScreenRegion, since nothing is ever being recorded.
    /// </summary>
    public ScreenRegion ActiveRegion => default;

    /// <summary>
    /// Completes at once without recording anything; IsRecording stays false afterward.
    /// </summary>
    public Task StartRecordingAsync(ScreenRegion region, RecordingOptions? options = null) => Task.CompletedTask;

    public Task StopRecordingAsync() => Task.CompletedTask;

    public Task PauseRecordingAsync() => Task.CompletedTask;

    public Task ResumeRecordingAsync() => Task.CompletedTask;

    public Task MoveRecordingAsync(ScreenRegion region) => Task.CompletedTask;

    public void FollowRecording(ScreenRegion region)
    {
    }

    public string OutputDirectory => Path.GetTempPath();

    public void SaveRecording(RecordingOptions value)
    {
    }

    public bool CaptureCursor => false;

    /// <summary>
    /// Always empty, since SaveUserPresets keeps nothing.
    /// </summary>
    public IReadOnlyList<QualityPreset> UserPresets => [];

    public void SaveUserPresets(IEnumerable<QualityPreset> presets)
    {
    }

    public event EventHandler? RecordingChanged { add { } remove { } }

    /// <summary>
    /// Always null, because SaveSessionFrame keeps no frame.
    /// </summary>
    public Rect? SessionBounds => null;

    public void SaveSessionFrame(Rect bounds)
    {
    }

    /// <summary>
    /// An unknown id yields an empty string rather than null.
    /// </summary>
    public string ShortcutFor(string id) => Shortcuts.Find(id)?.Default ?? "";

    public string? LatestClipPath => null;

    public void RevealInExplorer(string path)
    {
    }

    public void OpenSettings(Window owner, SettingsPage page = SettingsPage.General) { }

    public void OpenEditWindow()
    {
    }

    /// <summary>
    /// Returns a finished task without closing anything.
    /// </summary>
    public Task QuitAsync(bool fromOutside = false) => Task.CompletedTask;

    public void CancelCaptureOverlay()
    {
    }

    public void QueueMemoryTrim()
    {
    }

    public void CancelMemoryTrim()
    {
    }
}
