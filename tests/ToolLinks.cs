namespace Zendevan.Tests;

/// <summary>Links Debian's ffmpeg and ffprobe into the tools folder where ToolPaths looks, and runs them.</summary>
internal static class ToolLinks
{
    private static readonly object Gate = new();

    public static void Ensure()
    {
        lock (Gate)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "tools");
            Directory.CreateDirectory(folder);
            foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            {
                var link = Path.Combine(folder, OperatingSystem.IsWindows() ? tool + ".exe" : tool);
                if (!File.Exists(link) && !OperatingSystem.IsWindows()) File.CreateSymbolicLink(link, "/usr/bin/" + tool);
            }
        }
    }

    /// <summary>Runs a tool to its end and gives its output; a failed run fails the test with ffmpeg's message.</summary>
    public static string Run(string tool, params string[] args)
    {
        Ensure();
        using var process = ToolPaths.Start(tool, args);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
        return output;
    }
}
