using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AX.Capture;

/// <summary>The work files a recording writes before its final .mp4.</summary>
public static class WorkFiles
{
    /// <summary>
    /// "name.rec.mp4" (the first segment), "name.rec2.mp4" and on (later segments) and their audio,
    /// "name.rec.sys.wav" and "name.rec.mic.wav" (likewise numbered).
    /// </summary>
    internal static readonly Regex Pattern = new(@"^(?<stem>.+?)\.rec(?<n>\d*)(?:\.mp4|\.(?<kind>sys|mic)\.wav)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsWorkFile(string name) => Pattern.IsMatch(name);
}

/// <summary>What counts as a video, and what lies inside a folder.</summary>
public static class MediaFolders
{
    public static readonly string[] VideoEndings = [".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".wmv"];

    public static bool IsVideo(string name) =>
        VideoEndings.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when path lies below folder (not the folder itself); case is ignored.</summary>
    public static bool IsInside(string folder, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The bundled tools in the tools folder beside the program.</summary>
public static class ToolPaths
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "tools");
    public static string Ffmpeg => PathOf("ffmpeg");

    public static string PathOf(string tool) => Path.Combine(Folder, OperatingSystem.IsWindows() ? tool + ".exe" : tool);

    public static bool IsMissing(string tool) => !File.Exists(PathOf(tool));

    /// <summary>The bundled tool started without a window, its output and errors read as UTF-8; standard input too when asked.</summary>
    public static Process Start(string tool, IEnumerable<string> args, bool input = false)
    {
        if (IsMissing(tool)) throw new BundledToolMissingException(tool, Folder);
        var info = new ProcessStartInfo(PathOf(tool))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info) ?? throw new IOException(tool + " 를 시작하지 못했습니다");
    }
}

/// <summary>A bundled tool is not where the program looks for it.</summary>
public sealed class BundledToolMissingException(string tool, string folder)
    : IOException($"{tool} 가 없습니다 · {folder}")
{
    public string Tool { get; } = tool;
}

/// <summary>Which desktop takes input now.</summary>
public static partial class InputDesktop
{
    private const int UoiName = 2;
    private const uint DesktopReadObjects = 0x0001;

    /// <summary>
    /// True while the user's own desktop ("Default") takes input; a secure desktop (UAC, sign-in)
    /// refuses to open or has another name. Always true off Windows.
    /// </summary>
    public static bool IsUserDesktop()
    {
        if (!OperatingSystem.IsWindows()) return true;
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new char[64];
            return GetUserObjectInformation(desktop, UoiName, name, name.Length * sizeof(char), out _)
                && new string(name).TrimEnd('\0') == "Default";
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    [LibraryImport("user32.dll")]
    private static partial IntPtr OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint access);

    [LibraryImport("user32.dll", EntryPoint = "GetUserObjectInformationW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetUserObjectInformation(IntPtr handle, int index, [Out] char[] info, int length, out int needed);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseDesktop(IntPtr desktop);
}
