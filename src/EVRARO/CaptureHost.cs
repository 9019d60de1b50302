#nullable disable
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

public static class CaptureHost
{
    private static CommonSettings _common;
    private static CaptureSettings _capture;
    private static ShotSettings _shot;
    private static CaptureDirector _director;

    public static string SettingsFolderOverride { get; set; }

    /// <summary>
    /// Settings objects are created lazily on first use, so SettingsFolderOverride must be set
    /// before any of these getters is read.
    /// </summary>
    public static CommonSettings Common => _common ??= new CommonSettings(SettingsFolderOverride);
    public static CaptureSettings Capture => _capture ??= new CaptureSettings(SettingsFolderOverride);
    public static ShotSettings Shot => _shot ??= new ShotSettings(SettingsFolderOverride);

    public static CaptureDirector Director
    {
        get
        {
            if (_director is not null) return _director;
            _director = new CaptureDirector(Common, Capture, SettingsFolderOverride, AttachSignals)
            {
                Relay = Relay,
            };
            // When the director ends, hotkeys are stopped before the application shuts down.
            _director.Ended += (_, _) =>
            {
                StopHotkeys();
                Application.Current?.Shutdown();
            };
            return _director;
        }
    }

    public static HotkeyRelay Relay { get; private set; }

    public static void StartHotkeys()
    {
        // Starting is idempotent; the relay is also handed to an already-built director, because
        // the director may exist before the hotkeys do.
        if (Relay is not null) return;
        Relay = new HotkeyRelay("zendevan", () => Common.Shortcuts, OnHotkey, () => Common.ForceHotkeys);
        Relay.Start();
        if (_director is not null) _director.Relay = Relay;
    }

    public static void StopHotkeys()
    {
        Relay?.Dispose();
        Relay = null;
        if (_director is not null) _director.Relay = null;
    }

    private static void OnHotkey(string id)
    {
        // Screenshot hotkeys run separately from the director; every other id goes to it.
        if (id is "shot.capture" or "shot.lastRegion")
        {
            _ = ShotAsync(id == "shot.lastRegion");
            return;
        }
        Director.RunHotkeyAsync(id);
    }

    private static async Task ShotAsync(bool last)
    {
        // Shot settings are reloaded before each screenshot so edits made in other processes take
        // effect.
        Shot.Reload();
        var saved = await HotkeyActions.ShotAsync(Common, Shot, last, Director.TellShot);
        if (saved is not null) Director.TellShot(saved);
    }

    public static void OnToolMessage(ToolMessage message)
    {
        switch (message.Cmd)
        {
            case "activate" or "open-capture":
                Given(message.Frame);
                Director.ShowOverlay();
                break;
            // A record command without an action is ignored, as is any unknown command.
            case "record" when message.Action is { } action:
                Given(message.Frame);
                Director.RunHotkeyAsync("record." + action);
                break;
        }
    }

    private static void Given(string frame)
    {
        // Only the first frame is kept; later messages never replace a frame that is already set,
        // and unparsable frames are ignored.
        if (Director.GivenFrame is null &&
            SettingsBook<CaptureSettings.State>.ParseFrame(frame) is (var x, var y, var w, var h))
            Director.GivenFrame = new Rect(x, y, w, h);
    }

    public static void AttachSignals(Window window)
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle());
        source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // Reacts only to SettingsSaved signals from other processes, so this process's own broadcast
            // doesn't trigger a second reload.
            if (msg == ToolSignal.Message && wParam.ToInt32() == (int)ToolSignalKind.SettingsSaved &&
                lParam.ToInt32() != Environment.ProcessId)
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Common.Reload();
                    Relay?.Reload();
                    _director?.Overlay?.RefreshShortcutLabels();
                }));
            return IntPtr.Zero;
        });
    }
}
