namespace Zendevan.Tests;

/// <summary>Links Debian's ffmpeg and ffprobe into the tools folder where ToolPaths looks.</summary>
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
}
