using System.IO;

namespace AX.Capture;

/// <summary>The work files a recording writes before its final .mp4.</summary>
public static class WorkFiles
{
    public static bool IsWorkFile(string name) => throw new NotImplementedException();
}

/// <summary>What counts as a video, and what lies inside a folder.</summary>
public static class MediaFolders
{
    public static bool IsVideo(string name) => throw new NotImplementedException();
    public static bool IsInside(string folder, string path) => throw new NotImplementedException();
}

/// <summary>The bundled tools in the tools folder beside the program.</summary>
public static class ToolPaths
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "tools");
    public static string Ffmpeg => throw new NotImplementedException();
    public static string Ffprobe => throw new NotImplementedException();
    public static bool IsMissing(string tool) => throw new NotImplementedException();
}

/// <summary>A bundled tool is not where the program looks for it.</summary>
public sealed class BundledToolMissingException(string tool, string folder)
    : IOException($"{tool} 가 없습니다 · {folder}")
{
    public string Tool { get; } = tool;
}

/// <summary>Which desktop takes input now.</summary>
public static class InputDesktop
{
    public static bool IsUserDesktop() => throw new NotImplementedException();
}
