using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace AX;

/// <summary>A command one instance of a tool hands another.</summary>
public sealed record ToolMessage(string Cmd, string? Action = null, string? Frame = null, IReadOnlyList<string>? Paths = null)
{
    public static ToolMessage Send(IReadOnlyList<string> paths) => new("send", Paths: paths);
}

/// <summary>The single-instance claim of a tool, its message listener and its tray icon.</summary>
public sealed class ToolHost : IDisposable
{
    private readonly string _toolId;
    private readonly FileStream _claim;
    private readonly CancellationTokenSource _stop = new();
    private Action<ToolMessage>? _onMessage;
    private IDisposable? _tray;

    private ToolHost(string toolId, FileStream claim)
    {
        _toolId = toolId;
        _claim = claim;
    }

    /// <summary>The pipe the claiming instance listens on; per user, as named pipes are machine-wide.</summary>
    internal static string PipeName(string toolId) => $"AX.Tool.{toolId}.{Environment.UserName}";

    /// <summary>Takes the tool for this process; null when another instance, in any process, holds it.</summary>
    public static ToolHost? Claim(string toolId, bool startTray)
    {
        FileStream claim;
        // An unshared open of the lock file is the claim: it belongs to the handle rather than a
        // thread, and the system lets it go when the process ends.
        try { claim = new FileStream(Path.Combine(Path.GetTempPath(), $"AX.Tool.{toolId}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
        var host = new ToolHost(toolId, claim);
        if (startTray && OperatingSystem.IsWindows())
            host._tray = ToolTray.Start(() => host._onMessage?.Invoke(new ToolMessage("activate")));
        return host;
    }

    /// <summary>Serves messages handed off by other instances (onMessage is called off the UI thread) and the tray icon's activate.</summary>
    public void Listen(Action<ToolMessage> onMessage)
    {
        _onMessage = onMessage;
        _ = Task.Run(ServeAsync);
    }

    /// <summary>One connection at a time, each bringing JSON lines; a client that comes between two
    /// connections waits in its connect.</summary>
    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName(_toolId), PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe);
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                    if (JsonSerializer.Deserialize<ToolMessage>(line) is { } message) _onMessage?.Invoke(message);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _tray?.Dispose();
        _claim.Dispose();
    }
}

/// <summary>The tray icon: a left click or 열기 activates the tool.</summary>
internal static class ToolTray
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IDisposable Start(Action activate)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => activate());
        var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "ZENDEVAN",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // The right button opens the menu instead.
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) activate();
        };
        return icon;
    }
}

public static class SecondInstance
{
    /// <summary>Delivers the message to the instance that holds the tool, waiting a while for its
    /// listener, which may still be starting.</summary>
    public static async Task HandOffAsync(string toolId, ToolMessage message)
    {
        await using var pipe = new NamedPipeClientStream(".", ToolHost.PipeName(toolId), PipeDirection.Out, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        await using var writer = new StreamWriter(pipe);
        await writer.WriteLineAsync(JsonSerializer.Serialize(message));
    }
}
