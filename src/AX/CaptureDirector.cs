/*
 * Coordinates one screen-recording session: it owns the capture overlay, a recording state machine
 * (_rec), the capture session that writes files (_session), and an editor window shown as a second
 * tab over the overlay. Every state change flows through _rec.Changed into two handlers,
 * subscribed in constructor order. The first starts or stops the 250 ms timer and takes or
 * releases the recording flag and folder lock. The second swaps tabs and tells the editor what was
 * saved. Each timer tick refreshes the status, then takes at most one action: loss handling,
 * disk-space checks, closing a bridge, or reconnecting. Open, pause and stop share _activeRegion,
 * _activeOptions, _elapsed and _recordingPath. Quitting stops and saves, asks the editor to close,
 * waits for orphan recovery, and only then closes the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using AX.Capture;
using AX.Export;
using AX.Ui;

namespace AX;

/// <summary>
/// Implements IRegionOverlayHost, so the overlay it creates calls back into it for recording,
/// settings, folders and frame storage.
/// </summary>
public sealed class CaptureDirector : IRegionOverlayHost
{
    /// <summary>
    /// Free-space floor of 300 MiB. Below it a new segment refuses to start, and a running
    /// recording is stopped and saved.
    /// </summary>
    private const long StopBelowBytes = 300L * 1024 * 1024;
    /// <summary>
    /// Below 1 GiB free, a single warning is shown per recording. _spaceWarned tracks whether that
    /// warning has gone out.
    /// </summary>
    private const long WarnBelowBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Divisor used to print byte counts as gigabytes with one decimal. For example, 1.5 × 2^30
    /// bytes prints as "1.5".
    /// </summary>
    private const double GiB = 1024d * 1024 * 1024;

    private readonly CommonSettings _common;
    private readonly CaptureSettings _capture;
    private readonly string? _settingsFolder;
    /// <summary>
    /// Called with each window this class creates (the overlay and the editor). It defaults to a
    /// no-op, so callers may omit it.
    /// </summary>
    private readonly Action<Window> _attach;
    private RegionOverlay? _overlay;
    private bool _closeRequested;
    /// <summary>
    /// The last orphan-recovery task. CloseOverlay waits for it if it has not finished, so recovery
    /// is not cut short by closing.
    /// </summary>
    private Task? _recovering;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// UTC deadline for the second quit press. The default DateTime value lies in the past, so
    /// quitting starts unarmed.
    /// </summary>
    private DateTime _quitArmedUntil;
    /// <summary>
    /// Region of the last opened segment. Resume, reconnect and the in-place move path reuse it.
    /// </summary>
    private ScreenRegion _activeRegion;
    /// <summary>
    /// Set to a fresh name when a new segment starts, and replaced with the final path after
    /// FinishAsync. QuitAsync clears it before stopping, so a value still null afterwards means the
    /// save did not succeed.
    /// </summary>
    private string? _recordingPath;
    private DateTime _nextSpaceCheck;
    private bool _spaceWarned;
    /// <summary>
    /// Held while the state is anything but Idle, together with _dirHold. Both are taken with ??=
    /// and released on Idle, so each is held at most once.
    /// </summary>
    private IDisposable? _recordingFlag;
    private IDisposable? _dirHold;
    /// <summary>
    /// The running bridge close, if any. While it is set, ticks and OpenAsync return early and
    /// StopAndSaveAsync waits for it.
    /// </summary>
    private Task? _bridgeClose;
    /// <summary>
    /// One-shot debounce. QueueMemoryTrim restarts it, so the trim runs five seconds after the last
    /// request, and TrimMemory stops it again.
    /// </summary>
    private readonly DispatcherTimer _idleTrim = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly RecordingController _rec = new();
    private readonly RecordingSession _session = new();
    /// <summary>
    /// Started when the state enters Recording and stopped only at Idle. It keeps ticking through
    /// Paused and Lost, which lets the tick drive reconnection.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Recorded time. It is restarted only on a fresh start, stopped on pause, and resumed when a
    /// segment reopens, so the pauses are not counted.
    /// </summary>
    private readonly Stopwatch _elapsed = new();
    private RecordingOptions _activeOptions = RecordingOptions.Defaults;
    /// <summary>
    /// Audio warnings collected across every segment of one recording, without duplicates. They
    /// lead the save report and are cleared after a stop or on a fresh start.
    /// </summary>
    private readonly List<string> _audioWarnings = new();

    /// <summary>
    /// HookRecording runs before HookEdit. _rec.Changed therefore runs OnRecordingStateChanged
    /// first, and FollowRecordingForEdit sees the timer and locks already updated.
    /// </summary>
    public CaptureDirector(CommonSettings common, CaptureSettings capture, string? settingsFolder = null, Action<Window>? attach = null)
    {
        _common = common;
        _capture = capture;
        _settingsFolder = settingsFolder;
        _attach = attach ?? (_ => { });
        HookRecording();
        HookEdit();
        _idleTrim.Tick += (_, _) => TrimMemory();
    }

    public event EventHandler? Ended;
    public Rect? GivenFrame { get; set; }
    public string OutputDirectory => _common.OutputDirectory;

    public bool IsClosing => _closeRequested;

    public RegionOverlay? Overlay => _overlay;

    /// <summary>
    /// An existing overlay is restored from minimized and brought forward. Otherwise a new one
    /// becomes the application's MainWindow and is handed to _attach.
    /// </summary>
    public RegionOverlay ShowOverlay()
    {
        if (_overlay is { } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Show();
            WindowHelpers.BringToFront(open);
            return open;
        }
        var overlay = _overlay = new RegionOverlay(this);
        var app = Application.Current;
        if (app is not null) app.MainWindow = overlay;
        overlay.Show();
        _attach(overlay);
        // A status buffered by Tell before any overlay existed is delivered at Loaded priority,
        // after the overlay's content is built, and only once.
        var pending = _pendingStatus;
        if (pending is not null)
        {
            _pendingStatus = null;
            overlay.Dispatcher.BeginInvoke(() => overlay.SetStatus(pending), DispatcherPriority.Loaded);
        }
        Bench.Mark("capture-shown");
        return overlay;
    }

    /// <summary>
    /// Runs when the overlay goes away. Clearing _overlay first makes any later Tell buffer its
    /// text. The settings and editor windows close, the timer stops, the session is disposed, and
    /// Ended fires.
    /// </summary>
    public void CancelCaptureOverlay()
    {
        _overlay = null;
        _settingsWindow?.Close();
        DropEditWindow();
        _timer.Stop();
        _session.Dispose();
        Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Holds only the newest text. Two Tell calls made before the overlay exists leave just the
    /// second one.
    /// </summary>
    private string? _pendingStatus;

    /// <summary>
    /// Writes to the overlay when there is one; otherwise it keeps the text for ShowOverlay.
    /// TellShot, by contrast, drops text when there is no overlay.
    /// </summary>
    private void Tell(string text)
    {
        if (_overlay is { } o)
            o.SetStatus(text);
        else
            _pendingStatus = text;
    }

    public void TellShot(string text) => _overlay?.SetStatus(text);

    /// <summary>
    /// Hotkeys are ignored while a transition is running or a quit is under way, and unknown ids
    /// fall through the switch. A start is also refused while recording or while a screenshot is
    /// being taken.
    /// </summary>
    public async Task RunHotkeyAsync(string id)
    {
        if (IsBusy || _closeRequested) return;
        switch (id)
        {
            case "record.start":
                if (IsRecording || AX.Shot.ShotTaker.Busy) return;
                await ShowOverlay().BeginRecordingAsync();
                break;
            case "record.pause": await PauseRecordingAsync(); break;
            case "record.resume": await ResumeRecordingAsync(); break;
            case "record.stop": await StopRecordingAsync(); break;
        }
    }

    public bool IsRecording => _rec.IsRecording;
    public bool IsPaused => _rec.IsPaused;
    public bool IsBusy => _rec.IsBusy;
    public RecordingState RecordingState => _rec.State;

    public event EventHandler<RecordingStateChange>? RecordingStateChanged;

    /// <summary>
    /// Stores the task so CloseOverlay can wait for a recovery that is still running.
    /// </summary>
    public Task<IReadOnlyList<string>> RecoverOrphansAsync()
    {
        var task = RecoverOrphansCoreAsync();
        _recovering = task;
        return task;
    }

    /// <summary>
    /// Waits 1.5 s, then polls every 500 ms until the recording is neither active nor
    /// mid-transition. It gives up if a quit begins meanwhile.
    /// </summary>
    public async Task RecoverOrphansAfterRecordingAsync()
    {
        await Task.Delay(1500);
        while ((IsRecording || IsBusy) && !_closeRequested) await Task.Delay(500);
        if (_closeRequested) return;
        await RecoverOrphansAsync();
    }

    private async Task<IReadOnlyList<string>> RecoverOrphansCoreAsync()
    {
        // Both tools are required. The error names ffmpeg when ffmpeg is missing, and ffprobe only
        // when ffmpeg is present.
        if (ToolPaths.IsMissing("ffmpeg") || ToolPaths.IsMissing("ffprobe"))
        {
            var toolError = new BundledToolMissingException(ToolPaths.IsMissing("ffmpeg") ? "ffmpeg" : "ffprobe",
                ToolPaths.Folder);
            CrashGuard.Log("tool-missing", toolError);
            Tell(toolError.Message);
            return [];
        }
        var directory = OutputDirectory;
        try
        {
            // A cheap check comes before the lock. If the folder lock cannot be taken, which
            // includes while a recording holds it (see OnRecordingStateChanged), recovery ends
            // quietly with an empty list.
            if (!RecordingSession.HasOrphans(directory)) return [];
            using var hold = RecordDirLock.TryTake(directory);
            if (hold == null) return [];
            Tell("끝맺지 못한 녹화를 되살리는 중…");
            var problems = new List<string>();
            // Recovery runs on the thread pool so the UI stays responsive. Per-file problems are
            // collected into the list and shown after the recovered names.
            var fixedUp = await Task.Run(() => RecordingSession.RecoverOrphansAsync(directory, problems));
            var lines = new List<string>();
            if (fixedUp.Count > 0) lines.Add($"끝맺지 못한 녹화 {fixedUp.Count}개를 되살렸습니다 · " +
                                             string.Join(", ", fixedUp.Select(Path.GetFileName)));
            lines.AddRange(problems);
            if (lines.Count > 0) Tell(string.Join("\n", lines));
            return fixedUp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            CrashGuard.Log("recover", ex);
            Tell($"끝맺지 못한 녹화를 되살리지 못했습니다 · {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Builds prefix-yyyyMMdd-HHmmss.mp4 and takes the first name for which neither the .mp4 nor
    /// its .rec.mp4 work file exists. For example, if the bare stamp is taken, stamp-2 is tried
    /// next. After 999 taken names the current milliseconds are appended instead.
    /// </summary>
    private string NextRecordingPath()
    {
        var stamp = $"{_common.FilePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}";
        for (int i = 1; i <= 999; i++)
        {
            var name = i == 1 ? stamp : $"{stamp}-{i}";
            var path = Path.Combine(OutputDirectory, name + ".mp4");
            if (!File.Exists(path) && !File.Exists(Path.Combine(OutputDirectory, name + ".rec.mp4"))) return path;
        }
        return Path.Combine(OutputDirectory, $"{stamp}-{DateTime.Now:fff}.mp4");
    }

    /// <summary>The newest video that is neither a work file nor hidden from the editor's list.</summary>
    public string? LatestClipPath
    {
        get
        {
            try
            {
                // Clips hidden in the editor are excluded by full path. System files and
                // inaccessible entries are skipped, an empty folder yields null through MaxBy, and
                // listing errors also give null.
                var hidden = EditorHiddenClips.Read(_settingsFolder);
                var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
                return new DirectoryInfo(OutputDirectory).EnumerateFiles("*", options)
                    .Where(f => MediaFolders.IsVideo(f.Name) && !WorkFiles.IsWorkFile(f.Name))
                    .Where(f => !hidden.Contains(f.FullName))
                    .MaxBy(f => f.LastWriteTimeUtc)?.FullName;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A missing or empty path falls back to opening the folder. A non-null result from ShellReveal
    /// is a note, shown together with the path.
    /// </summary>
    public void RevealInExplorer(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            OpenFolder();
            return;
        }
        if (ShellReveal.Reveal([path]) is { } note) _overlay?.SetStatus(note + " · " + path);
    }

    /// <summary>Opens the recording folder.</summary>
    public void OpenFolder()
    {
        // The folder is created first so there is something to reveal. If creation fails, its
        // message is shown and nothing opens.
        try { Directory.CreateDirectory(OutputDirectory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { _overlay?.SetStatus(ex.Message); return; }
        if (ShellReveal.Reveal([OutputDirectory]) is { } note) _overlay?.SetStatus(note);
    }

    public string? ShortcutFor(string id) => _common.ShortcutFor(id);

    public RecordingOptions? SavedRecording => _capture.Recording;

    public IReadOnlyList<QualityPreset> UserPresets => _capture.UserPresets;
    public void SaveUserPresets(IEnumerable<QualityPreset> presets) => _capture.SetUserPresets(presets);

    public event EventHandler? RecordingChanged;

    /// <summary>
    /// Each setter that changes recording options raises RecordingChanged afterwards, so listeners
    /// re-read SavedRecording and CaptureCursor.
    /// </summary>
    private void AnnounceRecordingChange() => RecordingChanged?.Invoke(this, EventArgs.Empty);

    public void SaveRecording(RecordingOptions value)
    {
        _capture.SetRecording(value);
        AnnounceRecordingChange();
    }

    public void RestoreNvidiaDefaults()
    {
        _capture.RestoreNvidiaDefaults();
        AnnounceRecordingChange();
    }

    public bool CaptureCursor => _capture.CaptureCursor;
    public void SetCaptureCursor(bool enabled)
    {
        _capture.SetCaptureCursor(enabled);
        AnnounceRecordingChange();
    }

    /// <summary>
    /// The overlay's live topmost state wins. The saved setting is used only while no overlay
    /// exists.
    /// </summary>
    public bool Pinned => _overlay?.AlwaysOnTop ?? _capture.Pinned;
    public void RememberPinned(bool on) => _capture.SetPinned(on);

    public ScreenRegion CaptureRegion
    {
        get
        {
            // When there is no overlay or its planned region is invalid, a 1920×1080 region at the
            // origin is returned.
            return _overlay?.PlannedRegion is { IsValid: true } r ? r : new ScreenRegion(0, 0, 1920, 1080);
        }
    }

    public Rect? SessionBounds
    {
        get
        {
            // The saved bounds take precedence over the frame passed in through GivenFrame.
            return _capture.Bounds ?? GivenFrame;
        }
    }
    public void SaveSessionFrame(Rect bounds)
    {
        // A failed write of the frame is ignored; the session keeps running with unsaved bounds.
        try { _capture.SetBounds(bounds); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string? FrameText => _overlay is { } o ? FrameOf(o.CurrentFrame) : null;

    /// <summary>
    /// Returns null for an empty or zero-width rectangle, so only real frames are formatted.
    /// </summary>
    private static string? FrameOf(Rect frame) =>
        frame.IsEmpty || frame.Width <= 0 ? null : SettingsBook<CaptureSettings.State>.FormatFrame(frame.X, frame.Y, frame.Width, frame.Height);

    /// <summary>
    /// A loaded settings window is reused and moved under the new owner, unless that owner is
    /// already set or is the window itself. Relay is passed as a getter, so a Relay assigned later
    /// is still seen. The Closed handler clears the field only if it still points at this window,
    /// so a newer window is not lost.
    /// </summary>
    public void OpenSettings(Window owner, SettingsPage page = SettingsPage.Model)
    {
        if (_settingsWindow is { } open && open.IsLoaded)
        {
            if (!ReferenceEquals(open.Owner, owner) && !ReferenceEquals(open, owner)) open.Owner = owner;
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.ShowPage(page);
            open.Activate();
            return;
        }
        var host = new CaptureSettingsHost(this, _common, () => Relay, text => _overlay?.SetStatus(text));
        host.ShortcutsSaved += (_, _) => _overlay?.RefreshShortcutLabels();
        var settings = _settingsWindow = new SettingsWindow(host) { Owner = owner };
        settings.Closed += (_, _) => { if (ReferenceEquals(_settingsWindow, settings)) _settingsWindow = null; };
        settings.Show();
        settings.ShowPage(page);
    }

    public HotkeyRelay? Relay { get; set; }

    // ── Quitting ──────────

    /// <summary>
    /// A running recording is stopped and saved first, then everything closes. While a recording is running the
    /// first press only arms the quit; a second press within four seconds goes through.
    /// </summary>
    public async Task QuitAsync(bool fromOutside = false)
    {
        if (_closeRequested) return;
        // Example: recording, not armed, and pressed in-app arms the quit for four seconds and
        // returns. A second press before the deadline, or any outside request, goes through.
        if (NeedsSecondPress(IsRecording || IsBusy, DateTime.UtcNow <= _quitArmedUntil, fromOutside))
        {
            _quitArmedUntil = DateTime.UtcNow + TimeSpan.FromSeconds(4);
            _overlay?.SetStatus("녹화 중입니다 · 한 번 더 누르면 저장하고 닫습니다");
            return;
        }
        _closeRequested = true;
        _overlay?.SetStatus("저장 후 종료 중…");
        while (IsBusy) await Task.Delay(100);
        if (IsRecording)
        {
            // StopAndSaveAsync sets the path only after FinishAsync succeeds. If it is still null
            // here, the save failed, and the quit is abandoned with _closeRequested reset so
            // another attempt is possible.
            _recordingPath = null;
            await StopRecordingAsync();
            if (_recordingPath == null)
            {
                _closeRequested = false;
                CrashGuard.Note("capture-quit-save-failed", "끝내기 중 녹화 저장 실패 · 캡처 창을 닫지 않음");
                return;
            }
        }
        // The editor may refuse to close, for example when a trimmed clip is unsaved. The quit is
        // then cancelled, and the status says whether the recording itself was saved.
        if (!await CloseEditWindowAsync(fromOutside))
        {
            _closeRequested = false;
            _overlay?.SetStatus(_recordingPath != null ? "녹화는 저장했습니다 · 편집 창에 자른 것이 남아 끝내지 않았습니다" : "편집 창에 자른 것이 남아 끝내지 않았습니다");
            return;
        }
        CloseOverlay();
    }

    /// <summary>
    /// True only when something is working, the quit is not yet armed, and the request came from
    /// inside the app.
    /// </summary>
    internal static bool NeedsSecondPress(bool working, bool armed, bool fromOutside) => working && !armed && !fromOutside;

    /// <summary>
    /// Waits for any unfinished orphan recovery and logs a failure instead of throwing. It then
    /// lets the overlay close itself, or raises Ended directly when no overlay exists.
    /// </summary>
    private async void CloseOverlay()
    {
        if (_recovering is { IsCompleted: false } recovering)
        {
            Tell("끝맺지 못한 녹화를 마저 되살리는 중입니다 · 끝나면 닫습니다");
            try { await recovering; }
            catch (Exception ex) { CrashGuard.Log("recover-wait", ex); }
        }
        if (_overlay is { } overlay) overlay.CloseAfterRecording();
        else Ended?.Invoke(this, EventArgs.Empty);
    }

    public void FlushFrame() => _overlay?.SaveFrameNow();

    /// <summary>
    /// No trim is queued during recording, transitions or a quit. Stop followed by Start restarts
    /// the five-second countdown.
    /// </summary>
    public void QueueMemoryTrim()
    {
        if (IsRecording || IsBusy || _closeRequested) return;
        _idleTrim.Stop();
        _idleTrim.Start();
    }

    public void CancelMemoryTrim() => _idleTrim.Stop();

    /// <summary>
    /// Checks the conditions again at fire time, and also skips while the editor tab is shown or
    /// the overlay is active. It then requests a one-time large-object-heap compaction with a
    /// forced, blocking, compacting full collection.
    /// </summary>
    private void TrimMemory()
    {
        _idleTrim.Stop();
        if (IsRecording || IsBusy || _closeRequested || _editTab || (_overlay?.IsActive ?? false)) return;
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
    }

    // ── Editing window ──────────────────────────────────────────────────

    public Window? EditWindow => _editWindow;

    private Window? _editWindow;
    private string? _lastSaved;

    private const double EditHeaderHeight = 40;

    /// <summary>
    /// True while the editor is shown in place of the hidden overlay.
    /// </summary>
    private bool _editTab;
    /// <summary>
    /// Ensures OnOverlayActivated is attached to the overlay only once, however often the tab is
    /// shown.
    /// </summary>
    private bool _activationHooked;

    /// <summary>
    /// Header parts of the editor whose visibility mirrors the overlay's title parts. They are
    /// filled in by EditTabHeader.
    /// </summary>
    private TextBlock? _editNote, _editRecordLabel, _editEditLabel;
    private AxToolbar? _editSessions;

    private void HookEdit()
    {
        _rec.Changed += FollowRecordingForEdit;
    }

    /// <summary>
    /// Leaving Idle switches back to the record tab without moving the overlay and marks the editor
    /// as recording. Returning to Idle hands over a saved path only after Stopping, when the file
    /// exists and is not a work file. Example: a failed pause goes from Pausing to Idle, so the
    /// editor gets null.
    /// </summary>
    private void FollowRecordingForEdit(object? sender, RecordingStateChange change)
    {
        if (change.From == RecordingState.Idle && change.To != RecordingState.Idle)
        {
            ShowRecordTab(false);
            if (_editWindow is { } window) TellRecording(window, true, null);
            return;
        }
        if (change.To != RecordingState.Idle || change.From == RecordingState.Idle) return;
        string? saved;
        if (change.From == RecordingState.Stopping
            && _recordingPath is { } recorded && File.Exists(recorded) && !WorkFiles.IsWorkFile(Path.GetFileName(recorded))) saved = recorded;
        else saved = null;
        if (saved is not null)
        {
            _lastSaved = saved;
            _overlay?.MarkNewRecording();
        }
        if (_editWindow is { } editor) TellRecording(editor, false, saved);
    }

    /// <summary>
    /// ZendevanEditor is named only inside NoInlining helpers like this one. That way the editor type is
    /// loaded only when an editor is actually used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TellRecording(Window window, bool recording, string? saved) => ((ZendevanEditor)window).SetRecording(recording, saved);

    /// <summary>
    /// Refused while this class or another tool is recording, during a transition, or while
    /// quitting.
    /// </summary>
    public void OpenEditWindow()
    {
        if (IsRecording || ToolState.IsRecording || IsBusy || _closeRequested) return;
        _overlay?.BreatheEdit(false);
        ShowEditWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowEditWindow()
    {
        // A loaded editor is reused. It is pointed at the output folder again when its root
        // differs after full-path, case-insensitive comparison, and then shown as the tab with the
        // newest clip.
        if (_editWindow is ZendevanEditor editor && editor.IsLoaded)
        {
            if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
            if (!string.Equals(Path.GetFullPath(editor.Explorer.Root), Path.GetFullPath(OutputDirectory), StringComparison.OrdinalIgnoreCase))
                editor.Refresh(OutputDirectory, null);
            ShowEditTab(editor);
            WindowHelpers.BringToFront(editor);
            OpenNewest(editor);
            return;
        }
        // The lambda is evaluated by the editor when it needs it, so it always sees the current
        // recording state.
        var zendevan = new ZendevanEditor(OutputDirectory, () => ToolState.IsRecording || IsRecording || IsBusy, _common, _capture.EditLook);
        zendevan.LookChanged += (_, look) => SaveEditLook(look);
        _editWindow = zendevan;
        // The overlay becomes the owner only if it is visible when the editor is created.
        if (_overlay is { IsVisible: true } overlay) zendevan.Owner = overlay;
        zendevan.OutsideClose = () => _ = QuitAsync(fromOutside: true);
        DressAsTab(zendevan);
        zendevan.WindowStartupLocation = WindowStartupLocation.Manual;
        // Only the saved size is applied here. The position comes from ShowEditTab, which aligns
        // the editor with the overlay.
        if (_capture.EditBounds is { } frame && SessionFrame.IsUsable(frame))
        {
            zendevan.Width = frame.Width;
            zendevan.Height = frame.Height;
        }
        // Bounds are saved only when no handler cancelled the close. The Closed handler clears the
        // field only if it still refers to this editor.
        zendevan.Closing += (_, e) => { if (!e.Cancel) SaveEditBounds(zendevan); };
        zendevan.Closed += (_, _) =>
        {
            if (ReferenceEquals(_editWindow, zendevan)) _editWindow = null;
            EditWindowClosed();
        };
        _attach(zendevan);
        ShowEditTab(zendevan);
        OpenNewest(zendevan);
    }

    /// <summary>
    /// Opens the clip just saved this session, else the editor's first listed clip; when a clip is already open
    /// the list selection follows instead.
    /// </summary>
    private void OpenNewest(ZendevanEditor editor)
    {
        var newest = _lastSaved is { } saved && File.Exists(saved)
            ? saved : editor.Explorer.Paths.FirstOrDefault();
        // The just-saved path is used once. Later calls fall back to the editor's list.
        _lastSaved = null;
        if (newest is null) return;
        // The open is started without waiting for it to finish.
        if (editor.OpenPath == null) editor.OpenAsync(newest);
        else editor.Explorer.Select(newest);
    }

    private void SaveEditLook(ZendevanExplorerLook look)
    {
        // Save failures are ignored, like the other settings writes in this class.
        try { _capture.SetEditLook(look); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void SaveEditBounds(Window editor)
    {
        try { _capture.SetEditBounds(SessionFrame.Current(editor)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ── Tabs ─────────────

    public bool EditTabShown => _editTab;

    /// <summary>
    /// Places the editor so its toolbar lands where the overlay's toolbar was, but only when the
    /// editor is in Normal state. Example: overlay at (100, 50) with offset (8, 30) puts the editor
    /// at (108, 80). The overlay is then hidden, and activating it forwards activation to the
    /// editor.
    /// </summary>
    private void ShowEditTab(Window editor)
    {
        _editTab = true;
        if (_overlay is { } overlay)
        {
            var offset = overlay.ToolbarOffset();
            if (editor.WindowState == WindowState.Normal)
            {
                editor.Left = overlay.Left + offset.X;
                editor.Top = overlay.Top + offset.Y;
            }
            MirrorTitleParts(overlay);
            overlay.HideForEdit(true);
            if (!_activationHooked)
            {
                overlay.Activated += OnOverlayActivated;
                _activationHooked = true;
            }
        }
        editor.Show();
        editor.Activate();
    }

    /// <summary>
    /// Back to the capture page. <paramref name="move"/> is false when the overlay should keep its own position.
    /// </summary>
    public void ShowRecordTab(bool move = true)
    {
        if (!_editTab) return;
        _editTab = false;
        if (_editWindow is { } editor)
        {
            if (move && _overlay is { } overlay && editor.WindowState == WindowState.Normal)
            {
                var offset = overlay.ToolbarOffset();
                // The inverse of ShowEditTab's placement, so switching tabs back and forth keeps
                // the toolbar in place.
                overlay.Left = editor.Left - offset.X;
                overlay.Top = editor.Top - offset.Y;
            }
            // Bounds are saved and playback paused before hiding, so a hidden editor neither loses
            // its frame nor keeps playing.
            if (editor.IsVisible) SaveEditBounds(editor);
            PauseEditor(editor);
            editor.Hide();
        }
        _overlay?.HideForEdit(false);
        _overlay?.Activate();
    }

    /// <summary>
    /// Copies the overlay's title-part visibility and its session toolbar spacing, so both tabs'
    /// headers look the same.
    /// </summary>
    private void MirrorTitleParts(RegionOverlay overlay)
    {
        if (_editNote is { } note) note.Visibility = overlay.TitleName.Visibility;
        if (_editRecordLabel is { } rec) rec.Visibility = overlay.RecordTabLabel.Visibility;
        if (_editEditLabel is { } edit) edit.Visibility = overlay.EditLabel.Visibility;
        if (_editSessions is { } sessions)
            sessions.WideGap = overlay.Sessions.WideGap;
    }

    /// <summary>
    /// While the editor tab is showing, activating the hidden overlay, for example from the
    /// taskbar, brings the editor forward instead.
    /// </summary>
    private void OnOverlayActivated(object? sender, EventArgs e)
    {
        if (_editTab && _editWindow is { IsVisible: true } editor) editor.Activate();
    }

    /// <summary>
    /// If the editor closes while its tab is showing, the overlay is made visible again. It is not
    /// activated here.
    /// </summary>
    private void EditWindowClosed()
    {
        if (!_editTab) return;
        _editTab = false;
        _overlay?.HideForEdit(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PauseEditor(Window window) => ((ZendevanEditor)window).Viewer.Pause();

    /// <summary>
    /// Frozen brushes cannot change and can be shared from static fields by every header built on
    /// any thread.
    /// </summary>
    private static SolidColorBrush FrozenArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The editor's existing content is detached before it is re-parented under the new header,
    /// because a WPF element can have only one parent. Custom chrome then gives a 38-pixel drag
    /// caption and 6-pixel resize edges with no system frame.
    /// </summary>
    private void DressAsTab(Window editor)
    {
        var body = editor.Content as UIElement;
        editor.Content = null;
        var header = EditTabHeader(editor);
        DockPanel.SetDock(header, Dock.Top);
        var dock = new DockPanel();
        dock.Children.Add(header);
        if (body is not null) dock.Children.Add(body);
        editor.Content = new Border { BorderBrush = LineBrush, BorderThickness = new Thickness(1), Child = dock };
        editor.WindowStyle = WindowStyle.None;
        editor.ResizeMode = ResizeMode.CanResize;
        WindowChrome.SetWindowChrome(editor, new WindowChrome
        {
            CaptionHeight = 38,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
            CornerRadius = new CornerRadius(0),
        });
    }

    /// <summary>
    /// Builds a single-cell grid in which the left group (name, note, tabs) and the right group
    /// (sessions, minimize, close) overlap, with the right group aligned right. It also stores the
    /// note, labels and toolbar for MirrorTitleParts.
    /// </summary>
    private FrameworkElement EditTabHeader(Window editor)
    {
        var app = Application.Current;
        var name = new TextBlock
        {
            Text = "ZENDEVAN", Foreground = TitleBrush, FontWeight = FontWeights.SemiBold, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        };
        var note = new TextBlock
        {
            Foreground = app?.TryFindResource("MutedBrush") as Brush ?? OffText, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DevTitle.SetRole(name, "Name");
        DevTitle.SetRole(note, "Note");
        _editNote = note;
        // The record tab is drawn as inactive. Clicking it returns to the overlay and moves it
        // under the editor's position.
        var recordTab = TabButton("녹화", false, null, null);
        recordTab.Click += (_, _) => ShowRecordTab(true);
        var editTab = TabButton("편집", true, app?.TryFindResource("Icon.Edit") as Geometry, OnTabBrush);
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        tabs.Children.Add(recordTab);
        tabs.Children.Add(editTab);
        var left = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0) };
        foreach (var part in new UIElement[] { name, note, tabs }) left.Children.Add(part);
        var sessions = new AxToolbar { Current = "zendevan", GrowOnHover = true, VerticalAlignment = VerticalAlignment.Center };
        sessions.SettingsRequested += (_, _) => OpenSettings(editor);
        _editSessions = sessions;
        // Minimizes the overlay, not the editor window that holds this button.
        var minimize = CaptionButton("작업 표시줄로 최소화", "Icon.Minimize", "CaptionButton", () =>
        {
            if (_overlay is { } overlay) overlay.WindowState = WindowState.Minimized;
        });
        // Notes the tool before quitting. This is an in-app quit, so the second-press rule applies
        // while recording.
        var close = CaptionButton("종료", "Icon.Close", "CloseCaptionButton", () =>
        {
            LastToolWatch.Note("zendevan");
            _ = QuitAsync(false);
        });
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch };
        right.Children.Add(sessions);
        right.Children.Add(minimize);
        right.Children.Add(close);
        var grid = new Grid { Height = EditHeaderHeight, Background = HeaderBrush };
        grid.Children.Add(left);
        grid.Children.Add(right);
        // Inside the caption area clicks would drag the window. These elements are marked
        // hit-testable so they receive clicks instead.
        foreach (var element in new UIElement[] { recordTab, editTab, sessions, minimize, close })
            WindowChrome.SetIsHitTestVisibleInChrome(element, true);
        return new Border { BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };

        // Without an icon the button shows a small red dot. The active tab uses onBrush, or
        // TabOnBrush when onBrush is null, with white text and no hand cursor, and its label is
        // stored as the edit label.
        Button TabButton(string label, bool on, Geometry? icon, Brush? onBrush)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon is null)
            {
                content.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = RecordRed, VerticalAlignment = VerticalAlignment.Center });
            }
            else
            {
                var glyph = new System.Windows.Shapes.Path { Data = icon, Width = 12, Height = 12, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
                if (app?.TryFindResource("Icon") is Style iconStyle) glyph.Style = iconStyle;
                content.Children.Add(glyph);
            }
            var text = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            content.Children.Add(text);
            if (on) _editEditLabel = text;
            else _editRecordLabel = text;
            var button = new Button
            {
                Template = TabTemplate,
                Content = content,
                Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(on ? 2 : 0, 0, 0, 0),
                Focusable = false,
                Background = on ? onBrush ?? TabOnBrush : Brushes.Transparent,
                Foreground = on ? OnText : OffText,
                Cursor = on ? null : Cursors.Hand,
                ToolTip = on ? label + " · 지금 보는 탭" : label + " 탭으로",
            };
            AutomationProperties.SetName(button, label + " 탭");
            return button;
        }

        // Geometry and styles are looked up by resource key. A missing resource leaves the glyph
        // empty or the default style in place.
        Button CaptionButton(string tip, string icon, string style, Action act)
        {
            var glyph = new System.Windows.Shapes.Path { Data = app?.TryFindResource(icon) as Geometry };
            if (app?.TryFindResource("CaptionGlyph") is Style glyphStyle) glyph.Style = glyphStyle;
            var button = new Button { Content = glyph, ToolTip = tip, Focusable = false };
            if (app?.TryFindResource(style) is Style buttonStyle) button.Style = buttonStyle;
            AutomationProperties.SetName(button, tip);
            button.Click += (_, _) => act();
            return button;
        }
    }

    // ── Recording ──────────

    private void HookRecording()
    {
        _rec.Changed += OnRecordingStateChanged;
        // The async lambda is fire-and-forget from the timer's point of view. A slow tick does not
        // block later ticks, which is why _bridgeClose and the state checks guard re-entry.
        _timer.Tick += async (_, _) => await OnRecordingTickAsync();
    }

    /// <summary>
    /// The timer starts only on entering Recording and stops only at Idle. The recording flag and
    /// folder lock are held from the first non-Idle state until Idle, then a tool signal is posted
    /// and the change forwarded.
    /// </summary>
    private void OnRecordingStateChanged(object? sender, RecordingStateChange change)
    {
        if (change.To == RecordingState.Idle) _timer.Stop();
        else if (change.To == RecordingState.Recording) _timer.Start();
        if (change.To == RecordingState.Idle)
        {
            _recordingFlag?.Dispose();
            _recordingFlag = null;
            _dirHold?.Dispose();
            _dirHold = null;
        }
        else
        {
            _recordingFlag ??= ToolState.HoldRecording();
            _dirHold ??= RecordDirLock.TryTake(OutputDirectory);
        }
        ToolSignal.Post(ToolSignalKind.Recording);
        RecordingStateChanged?.Invoke(this, change);
    }

    private async Task OnRecordingTickAsync()
    {
        var state = _rec.State;
        // Ticks do nothing while a bridge is closing, or outside Recording, Paused and Lost. Lost
        // counts as paused, so the first three checks below run only while actively recording.
        if (_bridgeClose != null || !(state is RecordingState.Recording or RecordingState.Paused or RecordingState.Lost)) return;
        var paused = state != RecordingState.Recording;
        var bridging = state == RecordingState.Lost && _session.Bridging;
        var bytes = _session.RecordedBytes;
        if (_overlay is { } overlay)
        {
            // The pause mark is dropped while bridging, because audio and filler video are still
            // being recorded.
            var elapsed = $"{(paused && !bridging ? "Ⅱ " : "")}{_elapsed.Elapsed:hh\\:mm\\:ss}";
            // Status is the state phrase, then the size in MB, backend, fallback reason and audio
            // fault when present. Example: 1,572,864 bytes divided by 1024 twice gives "1.5 MB";
            // zero bytes omits the size.
            var status = (bridging ? "보안 화면(UAC 등) · 소리는 녹음 중 · 영상은 마지막 장면으로 채움 · 돌아오면 이어서 녹화 · "
                    : state == RecordingState.Lost ? "화면을 놓침 · 돌아오면 이어서 녹화 · "
                    : _session.CaptureLost ? (_session.CaptureLostReason ?? "보안 화면(UAC 등) · 마지막 장면으로 이어 녹화 중") + " · "
                    : paused ? "일시 중지 · " : "녹화 중 · ")
                + (bytes <= 0 ? "" : $"{bytes / 1024d / 1024d:0.#} MB")
                + (_session.Backend.Length > 0 ? " · " + _session.Backend : "")
                + (_session.FallbackReason is { } reason ? " (" + reason + ")" : "")
                + (_session.AudioFailed ? " · 오디오 장치 오류" : "");
            overlay.SetElapsed(elapsed, status);
        }
        var now = DateTime.UtcNow;
        // The checks run in priority order and return after the first action, so one tick never
        // starts two transitions.
        if (!paused && _rec.LostTooLong(_session.CaptureLost, now))
        {
            await LoseCaptureAsync(_session.CaptureLostReason);
            return;
        }
        if (!paused && !_session.VideoAlive)
        {
            await OnVideoStoppedAsync();
            return;
        }
        if (!paused && now >= _nextSpaceCheck)
        {
            await CheckFreeSpaceAsync();
            return;
        }
        if (bridging && _session.BridgeAge >= RecordingController.LostPause)
        {
            await CloseBridgeAsync();
            return;
        }
        // A due reconnect is postponed by ReconnectSettle while the input desktop is not the
        // user's, such as during a secure prompt.
        if (!_rec.ReconnectDue(now)) return;
        if (!InputDesktop.IsUserDesktop())
        {
            _rec.PostponeReconnect(now + RecordingController.ReconnectSettle);
            return;
        }
        await ReconnectCaptureAsync();
    }

    /// <summary>
    /// Stops when recording. Otherwise it starts through the overlay, or just shows the overlay
    /// when none exists.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        if (IsBusy || _closeRequested) return;
        if (IsRecording) await StopRecordingAsync();
        else if (_overlay is not null) await _overlay.BeginRecordingAsync();
        else ShowOverlay();
    }

    public Task StartRecordingAsync(ScreenRegion region, RecordingOptions? options = null) =>
        OpenAsync(RecordingState.Starting, region, options, false);

    /// <summary>
    /// A plain pause from Recording only, without bridging.
    /// </summary>
    public Task PauseRecordingAsync()
    {
        if (_rec.State != RecordingState.Recording) return Task.CompletedTask;
        return PauseAsync(RecordingState.Paused, "저장 중…", false);
    }

    /// <summary>
    /// Resumes from Paused or Lost with the stored region and options, which MoveRecordingAsync may
    /// have updated while paused.
    /// </summary>
    public Task ResumeRecordingAsync()
    {
        if (_rec.State is not (RecordingState.Paused or RecordingState.Lost)) return Task.CompletedTask;
        return OpenAsync(RecordingState.Resuming, _activeRegion, _activeOptions, false);
    }

    public Task StopRecordingAsync() => StopAndSaveAsync(null);

    /// <summary>
    /// Only while Recording. The session is asked to follow the region without breaking the
    /// segment, and the result is ignored.
    /// </summary>
    public void FollowRecording(ScreenRegion region)
    {
        if (IsBusy || _rec.State != RecordingState.Recording || !region.IsValid) return;
        _session.Follow(region);
    }

    public ScreenRegion ActiveRegion => _activeRegion;

    /// <summary>
    /// While paused or lost, only the stored region changes, and resume opens there. While
    /// recording, an in-place follow is tried first; otherwise the segment is paused and reopened
    /// at the new region, but only if the pause landed in Paused.
    /// </summary>
    public async Task MoveRecordingAsync(ScreenRegion region)
    {
        if (IsBusy || _closeRequested || !region.IsValid) return;
        if (_rec.State is RecordingState.Paused or RecordingState.Lost)
        {
            _activeRegion = region;
            return;
        }
        if (_rec.State != RecordingState.Recording) return;
        if (_session.Follow(region))
        {
            _activeRegion = region;
            return;
        }
        if (region == _activeRegion) return;
        await PauseAsync(RecordingState.Paused, "영역 이동", false);
        if (_rec.State == RecordingState.Paused)
            await OpenAsync(RecordingState.Resuming, region, _activeOptions, false);
    }

    /// <summary>
    /// A fatal fault stops and saves what exists, with the fault as the notice. Anything else is
    /// handled as a lost capture.
    /// </summary>
    private async Task OnVideoStoppedAsync()
    {
        var fault = _session.Diagnose();
        if (fault.Fatal)
        {
            await StopAndSaveAsync("녹화가 멈춰 지금까지를 저장했습니다 · " + fault.Message);
            return;
        }
        await LoseCaptureAsync(fault.Message);
    }

    /// <summary>
    /// CountLoss decides whether to keep waiting in Lost, bridging audio when possible, or give up
    /// into Paused. The resume hint is shown only when the pause actually settled in Paused; a null
    /// cause leaves an empty slot in the message.
    /// </summary>
    private async Task LoseCaptureAsync(string? cause = null)
    {
        var keepWaiting = _rec.CountLoss(DateTime.UtcNow);
        await PauseAsync(keepWaiting ? RecordingState.Lost : RecordingState.Paused,
            keepWaiting && _session.CanBridge
                ? "화면을 놓쳤습니다 · 소리는 이어 녹음하고 영상은 마지막 장면으로 채웁니다"
                : "화면을 놓쳤습니다 · 돌아오면 이어서 녹화합니다",
            keepWaiting);
        if (keepWaiting || _rec.State != RecordingState.Paused) return;
        _overlay?.SetStatus($"녹화가 거듭 끊겨 일시 중지했습니다 · {cause} · {ShortcutFor("record.resume")} 로 다시 시도하세요");
    }

    /// <summary>
    /// Single-flight: a concurrent caller awaits the running close instead of starting another. The
    /// field is cleared in finally even if the close throws.
    /// </summary>
    private async Task CloseBridgeAsync()
    {
        if (_bridgeClose is { } running)
        {
            await running;
            return;
        }
        _bridgeClose = CloseBridgeCoreAsync();
        try { await _bridgeClose; }
        finally { _bridgeClose = null; }
    }

    /// <summary>
    /// Ends the bridged segment and shows paused time. On failure a Lost state is moved to Paused,
    /// so the tick stops trying to bridge. The overlay's capture indicator ends in every case.
    /// </summary>
    private async Task CloseBridgeCoreAsync()
    {
        _elapsed.Stop();
        try
        {
            await _session.StopSegmentAsync(false);
            _overlay?.SetElapsed($"Ⅱ {_elapsed.Elapsed:hh\\:mm\\:ss}", "일시 중지");
        }
        catch (Exception ex)
        {
            _overlay?.SetStatus("저장 실패 · " + ex.Message);
            if (_rec.State == RecordingState.Lost) _rec.MoveTo(RecordingState.Paused, nameof(CloseBridgeCoreAsync));
        }
        finally
        {
            _overlay?.EndCapture();
        }
    }

    private async Task ReconnectCaptureAsync()
    {
        // Postponing first means the next tick will not retry at once, even if this attempt takes
        // long or fails.
        _rec.PostponeReconnect(DateTime.UtcNow + RecordingController.ReconnectRetry);
        // Quiet, so a failed attempt shows no start error.
        await OpenAsync(RecordingState.Reconnecting, _activeRegion, _activeOptions, true);
        if (_rec.State == RecordingState.Recording)
        {
            _overlay?.SetStatus("화면이 돌아와 녹화를 이어 갑니다");
            return;
        }
        // A non-Lost state means the open succeeded or something else changed the state. A true
        // result from CountReconnectFailure means keep waiting in Lost for the next retry.
        if (_rec.State != RecordingState.Lost || _rec.CountReconnectFailure()) return;
        // Out of retries: any bridge is closed first, then the state is moved to Paused if it is
        // still Lost, with a hint to resume by hand.
        if (_session.Bridging) await CloseBridgeAsync();
        if (_rec.State != RecordingState.Lost) return;
        _rec.MoveTo(RecordingState.Paused, nameof(ReconnectCaptureAsync));
        _overlay?.SetStatus("녹화를 이어 가지 못했습니다 · " + ShortcutFor("record.resume") + " 로 다시 시도하세요");
    }

    /// <summary>
    /// Reschedules itself five seconds ahead and skips when the session reports no figure. free
    /// &gt;&gt; 20 is MiB, so 200 × 2^20 bytes prints 200.
    /// </summary>
    private async Task CheckFreeSpaceAsync()
    {
        _nextSpaceCheck = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        if (_session.FreeBytes is not { } free) return;
        if (free < StopBelowBytes)
        {
            await StopAndSaveAsync($"디스크 남은 공간이 {free >> 20} MB 뿐이라 녹화를 멈추고 저장했습니다.");
            return;
        }
        var room = _session.SaveRoomBytes;
        // Returns when space is plentiful and covers the room needed to save, or when the warning
        // was already shown. Example: 2 GiB free with 3 GiB room needed warns once with the room
        // message.
        if (free >= WarnBelowBytes && free >= room || _spaceWarned) return;
        _spaceWarned = true;
        _overlay?.SetStatus(free < room
            ? $"디스크 남은 공간 {free / GiB:0.0} GB · 저장에 {room / GiB:0.0} GB 가 들어 소리는 공간이 생기면 붙입니다 · 더 줄면 녹화를 멈춥니다"
            : $"디스크 남은 공간 {free / GiB:0.0} GB · 더 줄면 녹화를 멈춥니다");
    }

    /// <summary>
    /// One entry for fresh starts, resumes and reconnects. It tries in order an in-place resume, a
    /// video reopen under an audio bridge, and a new segment. The previous state is captured so
    /// that a failure leaves the machine where it was.
    /// </summary>
    private async Task OpenAsync(RecordingState via, ScreenRegion region, RecordingOptions? options = null, bool quiet = false)
    {
        if (IsBusy || _closeRequested || !region.IsValid || _bridgeClose != null) return;
        var before = _rec.State;
        if (!_rec.TryEnter(via)) return;
        var continuing = via != RecordingState.Starting;
        options ??= RecordingOptions.Defaults;
        // A known preset overrides fps and the reference rate. A bitrate of zero or less is then
        // computed from the reference rate and the region's size.
        if (EncodingProfile.Find(options.Preset) is { } preset)
            options = options with { Fps = preset.Fps, ReferenceMbps = preset.ReferenceMbps };
        if (options.Bitrate <= 0)
            options = options with { Bitrate = EncodingProfile.Bitrate(options.ReferenceMbps, region.Width, region.Height) };
        _activeOptions = options;
        _activeRegion = region;
        // The session is reset only on a fresh start; continuing keeps earlier segments for the
        // final join.
        if (!continuing) _session.Reset();
        string? failure = null;
        try
        {
            _overlay?.PrepareCapture();
            if (continuing && _session.PausedInPlace)
            {
                // The return inside try still runs finally, but the state is already Recording, so
                // nothing is rolled back.
                if (_session.ResumeInPlace(region))
                {
                    _elapsed.Start();
                    _nextSpaceCheck = DateTime.UtcNow;
                    _rec.MoveTo(RecordingState.Recording, nameof(OpenAsync));
                    return;
                }
                // The in-place resume failed, so that segment is closed and the bridge or
                // new-segment path below is tried.
                await _session.StopSegmentAsync(false);
            }
            if (continuing && _session.Bridging)
            {
                if (await _session.ReopenVideoAsync(region))
                {
                    _rec.SegmentOpened(DateTime.UtcNow);
                    _nextSpaceCheck = DateTime.UtcNow;
                    _rec.MoveTo(RecordingState.Recording, nameof(OpenAsync));
                }
                else if (!quiet)
                {
                    _overlay?.SetStatus("이어 가기 실패 · " + (_session.VideoError ?? "녹화를 다시 열지 못했습니다"));
                }
                // On a failed reopen the state is still the entry state, so finally rolls it back
                // to the previous state, normally Lost.
                return;
            }
            Directory.CreateDirectory(OutputDirectory);
            var free = RecordingSession.FreeSpace(OutputDirectory);
            // The IOException is caught below and reported as a start failure, unless quiet.
            if (free < StopBelowBytes)
                throw new IOException($"저장 폴더의 디스크 공간이 부족합니다 · 남은 공간 {free >> 20} MB");
            // Each new segment gets its own unused file name.
            _recordingPath = NextRecordingPath();
            if (continuing) _overlay?.SetStatus("다시 켜는 중…");
            else _elapsed.Restart();
            var audio = await _session.StartSegmentAsync(region, options, _recordingPath);
            if (continuing)
            {
                _elapsed.Start();
                if (via == RecordingState.Resuming) _overlay?.SetStatus("녹화 중 · 이어서 녹화합니다");
            }
            _rec.SegmentOpened(DateTime.UtcNow);
            // Clearing the flag before the check below lets a fresh recording warn once, even if
            // an earlier recording already did.
            if (!continuing) _spaceWarned = false;
            _nextSpaceCheck = DateTime.UtcNow;
            _rec.MoveTo(RecordingState.Recording, nameof(OpenAsync));
            if (free < WarnBelowBytes && !_spaceWarned)
            {
                _spaceWarned = true;
                _overlay?.SetStatus($"디스크 남은 공간 {free / GiB:0.0} GB · 더 줄면 녹화를 멈춥니다");
            }
            if (!continuing) _audioWarnings.Clear();
            if (audio.Count > 0)
            {
                foreach (var warning in audio)
                    if (!_audioWarnings.Contains(warning)) _audioWarnings.Add(warning);
                _overlay?.SetStatus("오디오 상태 · 영상 녹화는 계속됩니다 · " + string.Join(" · ", audio));
            }
        }
        catch (Exception ex)
        {
            _elapsed.Stop();
            failure = ex.Message;
        }
        finally
        {
            // If no video is running after any path, the overlay leaves its capture display.
            if (!_session.VideoAlive) _overlay?.EndCapture();
            // A state still equal to the entry state means no success path moved it. Example: a
            // resume from Paused that throws returns to Paused.
            if (_rec.State == via) _rec.MoveTo(before, nameof(OpenAsync));
        }
        if (failure != null && !quiet)
        {
            _overlay?.ReportEncoderFailure(failure);
            _overlay?.SetStatus("시작 실패 · " + failure);
        }
    }

    /// <summary>
    /// Bridging keeps audio running and fills video with the last frame. Because _elapsed is not
    /// stopped on that path, bridged time is counted. A failed bridge falls through to a normal
    /// pause.
    /// </summary>
    private async Task PauseAsync(RecordingState settle, string status = "저장 중…", bool bridge = false)
    {
        if (IsBusy || !_rec.TryEnter(RecordingState.Pausing)) return;
        _overlay?.SetStatus(status);
        if (bridge && _session.CanBridge)
        {
            try
            {
                await _session.BridgeAsync();
                _rec.MoveTo(settle, nameof(PauseAsync));
                return;
            }
            catch (Exception ex)
            {
                _overlay?.SetStatus("화면을 놓쳤습니다 · " + ex.Message);
            }
        }
        _elapsed.Stop();
        try
        {
            // An in-place pause keeps the segment open. Otherwise the segment is closed and the
            // overlay's capture display ends even if closing throws.
            if (_session.PauseInPlace())
            {
                _overlay?.PauseCapture();
            }
            else
            {
                try { await _session.StopSegmentAsync(false); }
                finally { _overlay?.EndCapture(); }
            }
            _rec.MoveTo(settle, nameof(PauseAsync));
            _overlay?.SetElapsed($"Ⅱ {_elapsed.Elapsed:hh\\:mm\\:ss}", "일시 중지");
        }
        catch (Exception ex)
        {
            // A failed pause leaves the machine in Idle with the error shown.
            _rec.MoveTo(RecordingState.Idle, nameof(PauseAsync));
            _overlay?.SetStatus("저장 실패 · " + ex.Message);
        }
    }

    private async Task StopAndSaveAsync(string? notice)
    {
        if (_bridgeClose is { } closing) await closing;
        // A pending bridge close is awaited first, because the stop would otherwise be refused
        // while the bridge holds the state.
        if (IsBusy || !_rec.TryEnter(RecordingState.Stopping)) return;
        string? failure = null;
        _overlay?.SetStatus("저장 중…");
        _elapsed.Stop();
        var warnings = new List<string>();
        var saved = false;
        try
        {
            // The segment is closed with true only when one is open; a paused, closed recording
            // goes straight to FinishAsync.
            if (_session.SegmentOpen)
            {
                try { warnings.AddRange(await _session.StopSegmentAsync(true)); }
                finally { _overlay?.EndCapture(); }
            }
            var (path, finishWarnings) = await _session.FinishAsync();
            _recordingPath = path;
            // Final order: notice, accumulated audio warnings, stop warnings, finish warnings. The
            // two inserts at index 0 put the notice ahead of the audio warnings.
            warnings.InsertRange(0, _audioWarnings);
            _audioWarnings.Clear();
            warnings.AddRange(finishWarnings);
            if (notice != null) warnings.Insert(0, notice);
            saved = true;
        }
        catch (Exception ex)
        {
            failure = "저장 실패 · " + ex.Message + (notice != null ? "\n" + notice : "");
        }
        finally
        {
            // The machine always returns to Idle, so FollowRecordingForEdit sees a transition from
            // Stopping and picks up _recordingPath.
            _rec.MoveTo(RecordingState.Idle, nameof(StopAndSaveAsync));
            if (failure != null) _overlay?.SetStatus(failure);
        }
        if (saved && _recordingPath is { } recorded) await HandOffAsync(recorded, warnings, notice);
    }

    private Task HandOffAsync(string path, List<string> warnings, string? notice)
    {
        // Nothing is reported during a quit. A notice, which comes only from automatic stops, is
        // shown as a modal box owned by the overlay when one exists.
        if (_closeRequested) return Task.CompletedTask;
        if (notice != null)
        {
            if (_overlay is { } overlay) MessageBox.Show(overlay, notice + "\n\n" + path, "녹화를 멈췄습니다");
            else MessageBox.Show(notice + "\n\n" + path, "녹화를 멈췄습니다");
        }
        _overlay?.SetStatus("저장 완료 · " + path + (warnings.Count > 0 ? " · " + string.Join(" · ", warnings) : ""));
        AfterRecordingSaved?.Invoke();
        // The callback runs once and is cleared, so it fires only for the next successful save.
        AfterRecordingSaved = null;
        return Task.CompletedTask;
    }

    public Action? AfterRecordingSaved { get; set; }

    /// <summary>
    /// Tries the hardware encoder once per ffmpeg and encoder key; where it fails and the saved
    /// codec is an NVENC one, the recording options fall back to the software codec.
    /// </summary>
    public async Task PrecheckNvencAsync()
    {
        try
        {
            if (ToolPaths.IsMissing("ffmpeg")) return;
            // The key changes when the bundled ffmpeg is replaced, so a new build is tried again.
            var tool = new FileInfo(ToolPaths.Ffmpeg);
            var key = $"{tool.FullName}|{tool.Length}|{tool.LastWriteTimeUtc.Ticks}|h264_nvenc";
            if (_capture.NvencChecked == key) return;
            // Encodes a single generated 256×256 frame with h264_nvenc into the null muxer. A
            // nonzero exit switches codecs only when the saved codec ends in _nvenc. The key is
            // stored either way, so the test is not repeated for the same ffmpeg file.
            var (code, _, error) = await RecordingSession.RunAsync("ffmpeg",
                ["-hide_banner", "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "color=s=256x256", "-frames:v", "1", "-c:v", "h264_nvenc", "-f", "null", "-"]);
            if (code != 0 && _capture.Recording.Codec.EndsWith("_nvenc", StringComparison.Ordinal))
            {
                SaveRecording(_capture.Recording with { Codec = EncodingProfile.SoftwareCodec });
                Tell("NVIDIA 하드웨어 인코더를 쓸 수 없어 소프트웨어 인코더(libx264)로 녹화합니다" + (error.Length > 0 ? " · " + error : ""));
            }
            _capture.SetNvencChecked(key);
        }
        catch (Exception ex)
        {
            // Any failure is logged and leaves both the options and the stored key unchanged, so
            // the check runs again next time.
            CrashGuard.Log("nvenc-precheck", ex);
        }
    }

    /// <summary>
    /// No editor means nothing blocks the quit. A hidden editor is brought back first when quitting
    /// from inside the app and not recording, so any prompt it shows can be seen.
    /// </summary>
    private async Task<bool> CloseEditWindowAsync(bool fromOutside)
    {
        if (_editWindow is not { } window) return true;
        if (!fromOutside && !window.IsVisible && !IsRecording) ShowEditTab(window);
        if (!AskEditorToClose(window, fromOutside)) return false;
        // If the window is still tracked after it agreed to close, it is finishing an export. The
        // loop polls every 200 ms until the Closed handler clears the field.
        if (_editWindow == null) return true;
        _overlay?.SetStatus("편집 창이 내보내는 중입니다 · 끝나면 닫습니다");
        while (_editWindow != null) await Task.Delay(200);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool AskEditorToClose(Window window, bool fromOutside)
    {
        var editor = (ZendevanEditor)window;
        if (fromOutside)
        {
            editor.CloseQuietly();
            return true;
        }
        if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
        editor.CloseByPerson();
        return !editor.IsVisible || editor.ClosingAfterExport;
    }

    private void DropEditWindow()
    {
        // Closes without asking; used when the overlay is cancelled.
        if (_editWindow is { } window) CloseQuietly(window);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseQuietly(Window window) => ((ZendevanEditor)window).CloseQuietly();

    private static readonly Brush HeaderBrush = Frozen(0x2E, 0x2E, 0x2E);
    private static readonly Brush LineBrush = Frozen(0x14, 0x14, 0x14);
    private static readonly Brush TabOnBrush = Frozen(0x25, 0x25, 0x25);
    private static readonly Brush TabTrackBrush = Frozen(0x1C, 0x1C, 0x1C);
    private static readonly Brush TabLineBrush = Frozen(0x3A, 0x3A, 0x3A);
    private static readonly Brush OnText = Frozen(0xFF, 0xFF, 0xFF);
    private static readonly Brush OffText = Frozen(0x9A, 0x9A, 0x9A);
    private static readonly Brush TitleBrush = Frozen(0xE8, 0xE8, 0xE8);
    private static readonly Brush RecordRed = Frozen(0xD6, 0x45, 0x45);
    /// <summary>
    /// Translucent white, used as the active edit tab's background over the dark header.
    /// </summary>
    private static readonly Brush OnTabBrush = FrozenArgb(0x26, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// Parsed once when the type initializes and shared by both tab buttons. The border takes the
    /// button's Background and Padding with rounded corners, and hovering turns the text white.
    /// </summary>
    private static readonly ControlTemplate TabTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}'>" +
        "<ContentPresenter VerticalAlignment='Center' HorizontalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFFFFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
}
