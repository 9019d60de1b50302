using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AX.Ui;

namespace AX;

/// <summary>
/// The ZENDEVAN application. Startup claims the single instance, takes the command line and starts
/// the global hotkeys; when another instance already runs, the command is handed to it and this one
/// exits. OnExit cleans up.
/// </summary>
public partial class CaptureApp : System.Windows.Application
{
    private ToolHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuardUi.Install(this);
        DevTitle.Install();
        try { await StartAsync(e.Args); }
        catch (Exception ex)
        {
            // A startup failure is logged and reported to the user.
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex);
            Shutdown(1);
        }
    }

    private async Task StartAsync(string[] args)
    {
        Bench.Mark("startup");
        // Command line
        string? framePath = null; bool recordMode = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--record": recordMode = true; break;
                case "--frame": framePath = Next(); break;
                // --tool takes a value that is consumed and ignored. A trailing flag with no value
                // yields null.
                case "--tool": Next(); break;
            }
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }

        var msg = recordMode
            ? new ToolMessage("record", Action: "start", Frame: framePath)
            : new ToolMessage("open-capture", Frame: framePath);

        // Single-instance claim
        _host = ToolHost.Claim("zendevan", startTray: true);
        // A null host means another instance holds the claim, so this process forwards its command
        // and exits without hotkeys or tray.
        if (_host is null)
        {
            // Another instance runs: hand this command to it and exit.
            await SecondInstance.HandOffAsync("zendevan", msg);
            Shutdown();
            return;
        }

        // Messages arrive off the UI thread; BeginInvoke queues them onto the dispatcher because
        // the handlers touch WPF state.
        _host.Listen(m =>
            Dispatcher.BeginInvoke(new Action(() => CaptureHost.OnToolMessage(m))));
        ToolSignal.Post(ToolSignalKind.StateChanged);
        CaptureHost.StartHotkeys();   // global hotkeys

        // The current frame is saved before the Windows session ends.
        SessionEnding += (_, _) => CaptureHost.Director.FlushFrame();

        // Work files of recordings that did not finish last time are recovered.
        if (recordMode) CaptureHost.Director.RecoverOrphansAfterRecordingAsync();
        else CaptureHost.Director.RecoverOrphansAsync();
        // The parsed command goes through the same handler a second instance would hand off to, so
        // the first launch and a forwarded launch behave alike.
        CaptureHost.OnToolMessage(msg);
        if (recordMode)
        {
            // Record mode: the precheck and the update check wait until the recording is saved.
            CaptureHost.Director.AfterRecordingSaved = () =>
            {
                CaptureHost.Director.PrecheckNvencAsync();
                AppUpdate.CheckInBackground("ZENDEVAN", holdMark: false);
                ProblemReporter.CheckInBackground();
            };
        }
        else
        {
            // The precheck and the update check run without being awaited.
            CaptureHost.Director.PrecheckNvencAsync();
            AppUpdate.CheckInBackground("ZENDEVAN", holdMark: false);
            ProblemReporter.CheckInBackground();
        }
    }

    /// <summary>
    /// Hotkeys are released and the host disposed before the state signal, so listeners see the
    /// instance as gone.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        CaptureHost.StopHotkeys();
        _host?.Dispose();
        _host = null;
        ToolSignal.Post(ToolSignalKind.StateChanged);
        AppUpdate.ApplyOnExit();
        base.OnExit(e);
    }
}
