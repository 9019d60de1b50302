using System.IO;
using System.Diagnostics;

namespace AX;

/// <summary>A tool of the suite; Send lists the file endings it accepts, null when it takes none.</summary>
public sealed record ToolInfo(string Id, string Label, IReadOnlyList<string>? Send);

/// <summary>The suite's tools: this one and the ones it can hand files to.</summary>
public static class ToolTable
{
    public static IReadOnlyList<ToolInfo> All { get; } =
    [
        new("zendevan", "ZENDEVAN", null),
        new("capture", "CAPTURE", [".png", ".jpg", ".jpeg", ".bmp", ".gif"]),
        new("axe", "AXE", MediaFolders.VideoEndings),
    ];

    public static ToolInfo? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The program of a tool, installed beside this one.</summary>
    internal static string ProgramOf(string id) => Path.Combine(AppContext.BaseDirectory, id + ".exe");

    /// <summary>This tool always is; another one when its program is installed beside this one.</summary>
    public static bool Available(string id) =>
        string.Equals(id, "zendevan", StringComparison.OrdinalIgnoreCase) || Find(id) is not null && File.Exists(ProgramOf(id));
}

public sealed record ToolSplit(IReadOnlyList<string> Accepted, IReadOnlyList<string> Rejected);

public static class ToolSend
{
    /// <summary>Parts the paths by their ending into what the tool accepts and what it does not.</summary>
    public static ToolSplit Split(string id, IReadOnlyList<string> paths)
    {
        var endings = ToolTable.Find(id)?.Send ?? [];
        bool Takes(string path) => endings.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        return new(paths.Where(Takes).ToList(), paths.Where(p => !Takes(p)).ToList());
    }

    public static string SentNote(ToolInfo tool, ToolSplit split) =>
        $"{split.Accepted.Count}개를 {tool.Label}(으)로 보냈습니다"
        + (split.Rejected.Count > 0 ? $" · {split.Rejected.Count}개는 받지 않아 뺐습니다" : "");
}

public static class ToolLauncher
{
    /// <summary>Hands the message to the tool's running instance, starting the tool first when none
    /// runs; false when it could not be started or reached.</summary>
    public static async Task<bool> OpenAsync(string id, ToolMessage message, string? arguments)
    {
        try
        {
            // A claim that can be taken means no instance holds the tool.
            if (ToolHost.Claim(id, startTray: false) is { } free)
            {
                free.Dispose();
                Process.Start(ToolTable.ProgramOf(id), arguments ?? "")?.Dispose();
            }
            await SecondInstance.HandOffAsync(id, message);
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or System.ComponentModel.Win32Exception) { return false; }
    }
}

public static class ToolOpen
{
    public static string Failed(string id) => $"{ToolTable.Find(id)?.Label ?? id} 을(를) 열지 못했습니다";
}
