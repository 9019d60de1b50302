using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AX.Ui;

namespace AX;

/// <summary>
/// ZENDEVAN 的应用核心。
/// 启动：单实例认领 + 命令入口 + 全局热键；已有实例在跑时把本次命令转交给它并退出；
/// OnExit 干净收尾。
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
            // 启动期异常：写进日志，并把错误告知用户
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex);
            Shutdown(1);
        }
    }

    private async Task StartAsync(string[] args)
    {
        Bench.Mark("startup");
        // 解析 CLI
        string? framePath = null; bool recordMode = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--record": recordMode = true; break;
                case "--frame": framePath = Next(); break;
                // --tool takes a value that is consumed and ignored. A trailing flag with no value
                // yields null.
                case "--tool": Next(); break;   // 跳过其参数
            }
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }

        var msg = recordMode
            ? new ToolMessage("record", Action: "start", Frame: framePath)
            : new ToolMessage("open-capture", Frame: framePath);

        // 单实例认领
        _host = ToolHost.Claim("zendevan", startTray: true);
        // A null host means another instance holds the claim, so this process forwards its command
        // and exits without hotkeys or tray.
        if (_host is null)
        {
            // 别的实例在跑：本次命令转交给它后退出
            await SecondInstance.HandOffAsync("zendevan", msg);
            Shutdown();
            return;
        }

        // Messages arrive off the UI thread; BeginInvoke queues them onto the dispatcher because
        // the handlers touch WPF state.
        _host.Listen(m =>
            Dispatcher.BeginInvoke(new Action(() => CaptureHost.OnToolMessage(m))));
        ToolSignal.Post(ToolSignalKind.StateChanged);
        CaptureHost.StartHotkeys();   // 全局快捷键

        // 会话结束前 flush 当前帧
        SessionEnding += (_, _) => CaptureHost.Director.FlushFrame();

        // 恢复上次未正常收尾的录制残片
        if (recordMode) CaptureHost.Director.RecoverOrphansAfterRecordingAsync();
        else CaptureHost.Director.RecoverOrphansAsync();
        // The parsed command goes through the same handler a second instance would hand off to, so
        // the first launch and a forwarded launch behave alike.
        CaptureHost.OnToolMessage(msg);
        if (recordMode)
        {
            // 录制模式：预检与更新检查推迟到录制保存之后
            CaptureHost.Director.AfterRecordingSaved = () =>
            {
                CaptureHost.Director.PrecheckNvencAsync();
                AppUpdate.CheckInBackground("ZENDEVAN", holdMark: false);
                ProblemReporter.CheckInBackground();
            };
        }
        else
        {
            // 启动预检与更新检查（fire-and-forget）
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
