using System.Windows;

namespace AX.Ui;

/// <summary>Unhandled exceptions are logged and shown; the ones on the dispatcher are handled, so the app goes on.</summary>
public static class CrashGuardUi
{
    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            Report("ui", e.Exception);
        };
        // The process ends after this one, so it is shown on the thread that failed.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report("fatal", (Exception)e.ExceptionObject);
        // These come on the finalizer thread, which must not wait on a message box.
        TaskScheduler.UnobservedTaskException += (_, e) => app.Dispatcher.InvokeAsync(() => Report("task", e.Exception));
    }

    private static void Report(string tag, Exception ex)
    {
        CrashGuard.Log(tag, ex);
        Tell($"문제가 생겼습니다 · {ex.Message}\n기록: {CrashGuard.LogPath}", error: true);
    }

    internal static void Tell(string text, bool error) =>
        MessageBox.Show(text, "ZENDEVAN", MessageBoxButton.OK, error ? MessageBoxImage.Error : MessageBoxImage.Information);
}
