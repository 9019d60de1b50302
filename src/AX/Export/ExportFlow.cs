using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace AX.Export;

public enum TimecodeFont
{
    Monospace,
}

public enum TimecodePlace
{
    BottomRight,
}

public enum TimecodeRate
{
    Full,
}

/// <summary>A timecode burned into the export; the editor always passes it switched off.</summary>
public sealed record TimecodeOptions(bool Enabled, TimecodeFont Font, string FontFamily, double FontSize,
    TimecodePlace Place, TimecodeRate Rate, double Margin, string Color, int Opacity, bool Shadow, bool Background);

/// <summary>What to render: the project between From and To (sequence frames) into Output.</summary>
public sealed record ProjectExportRequest(Project Project, long From, long To, string Output, bool Overwrite,
    string? VideoCodec, bool DropAudio, TimecodeOptions Timecode, int? Width, int? Height);

/// <summary>The written file, or null, and the status line that tells how it went.</summary>
public sealed record ExportOutcome(string? Output, string Status);

/// <summary>Renders a project into a new file with the bundled ffmpeg.</summary>
public static class ExportFlow
{
    /// <summary>
    /// The first of "name-trim1", "name-trim2" … (name from the source, in folder) that is not taken by
    /// a file, nor by a recording's work files under that name.
    /// </summary>
    public static string NextTrimPath(string source, string folder, bool allowExisting, string extension)
    {
        for (var n = 1; ; n++)
        {
            var name = $"{Path.GetFileNameWithoutExtension(source)}-trim{n}";
            var path = Path.Combine(folder, name + extension);
            if ((allowExisting || !File.Exists(path))
                && !Directory.EnumerateFiles(folder, name + ".rec*").Any(WorkFiles.IsWorkFile)) return path;
        }
    }

    /// <summary>
    /// One ffmpeg run: each track's clips cut from their sources and joined with black or silent gaps
    /// between From and To, rendered beside Output under a work name and moved into place when done.
    /// A cancel kills ffmpeg; the work name is removed whatever happens.
    /// </summary>
    public static async Task<ExportOutcome> RunAsync(object? owner, ProjectExportRequest request, Action<string> status,
        IProgress<double> progress, CancellationToken token, Action? speedsChanged = null)
    {
        var codec = request.VideoCodec ?? "libx264";
        var rate = request.Project.Sequence.FrameRate;
        // The exact rate: a rounded one (29.97003) never meets the trims' frame counts and the run never ends.
        var fps = rate.Fps.ToString("R", CultureInfo.InvariantCulture);
        var seconds = rate.ToSeconds(request.To - request.From);
        status(SaveSpeed.TimeLeft(codec, seconds) is { } left ? $"내보내는 중 · 약 {left} 남음 ·" : "내보내는 중…");
        var size = request.Width is { } w && request.Height is { } h ? $"{w}x{h}" : await SizeAsync(request.Project, token);
        if (token.IsCancellationRequested) return new(null, "내보내기를 멈췄습니다");
        var temp = Path.ChangeExtension(request.Output, ".part" + Path.GetExtension(request.Output));
        var args = new List<string> { "-hide_banner", "-v", "error", "-nostats", "-progress", "pipe:1", "-y" };
        var graph = new StringBuilder();
        var inputs = 0;
        var maps = new List<string>();
        foreach (var video in new[] { true, false })
        {
            var clips = ProjectQueries.FirstTrack(request.Project, video ? TrackKind.Video : TrackKind.Audio)?.Clips
                .OfType<MediaClip>().OrderBy(c => c.Start).ToList() ?? [];
            // The picture is always made, black where there are no clips; a project without sound gets none.
            if (!video && (request.DropAudio || clips.Count == 0)) continue;
            var pieces = Pieces(clips, request.From, request.To).ToList();
            for (var k = 0; k < pieces.Count; k++)
            {
                var (clip, from, frames) = pieces[k];
                if (clip is not null) args.AddRange(["-ss", Num(rate.ToSeconds(from)), "-t", Num(rate.ToSeconds(frames)), "-i", clip.Source]);
                // Every piece is padded, then cut to its exact length, so the tracks stay in step.
                graph.Append((video, clip) switch
                {
                    (true, null) => $"color=c=black:s={size}:r={fps}",
                    (true, _) => $"[{inputs++}:v]setpts=PTS-STARTPTS,fps={fps},scale={size.Replace('x', ':')},setsar=1,tpad=stop=-1:stop_mode=clone",
                    (false, null) => "anullsrc=r=48000:cl=stereo",
                    (false, _) => $"[{inputs++}:a]asetpts=PTS-STARTPTS,aformat=sample_rates=48000:channel_layouts=stereo,apad",
                }).Append(video ? $",trim=end_frame={frames}[v{k}];" : $",atrim=duration={Num(rate.ToSeconds(frames))}[a{k}];");
            }
            var join = video ? 'v' : 'a';
            graph.Append(string.Concat(Enumerable.Range(0, pieces.Count).Select(k => $"[{join}{k}]")))
                .Append($"concat=n={pieces.Count}:v={(video ? 1 : 0)}:a={(video ? 0 : 1)}[{join}];");
            maps.AddRange(["-map", $"[{join}]"]);
        }
        args.AddRange(["-filter_complex", graph.ToString().TrimEnd(';'), .. maps, "-c:v", codec, "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-movflags", "+faststart", temp]);
        var clock = Stopwatch.StartNew();
        try
        {
            var (code, error) = await RunToolAsync("ffmpeg", args, line =>
            {
                if (line.StartsWith("out_time=") && TimeSpan.TryParse(line[9..], CultureInfo.InvariantCulture, out var done))
                    progress.Report(Math.Clamp(done.TotalSeconds / seconds, 0, 1));
            }, token);
            if (token.IsCancellationRequested) return new(null, "내보내기를 멈췄습니다 · 만들던 파일은 지웠습니다");
            if (code != 0) return new(null, "내보내지 못했습니다 · " + error.Split('\n')[^1]);
            File.Move(temp, request.Output, request.Overwrite);
            SaveSpeed.Record(codec, seconds / clock.Elapsed.TotalSeconds);
            speedsChanged?.Invoke();
            return new(request.Output, $"내보냈습니다 · {Path.GetFileName(request.Output)} · {SaveSpeed.Clock(clock.Elapsed.TotalSeconds)} 걸림");
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>A track's pieces between from and to: (clip, source frame, frames), a null clip for a gap.</summary>
    private static IEnumerable<(MediaClip? Clip, long From, long Frames)> Pieces(List<MediaClip> clips, long from, long to)
    {
        var at = from;
        foreach (var clip in clips)
        {
            long start = Math.Max(clip.Start, at), end = Math.Min(clip.End, to);
            if (end <= start) continue;
            if (start > at) yield return (null, 0, start - at);
            yield return (clip, clip.In + start - clip.Start, end - start);
            at = end;
        }
        if (to > at) yield return (null, 0, to - at);
    }

    /// <summary>The picture size ("WxH") of the first source in the project, by the bundled ffprobe; "" after a cancel.</summary>
    private static async Task<string> SizeAsync(Project project, CancellationToken token)
    {
        var source = project.Tracks.SelectMany(t => t.Clips).OfType<MediaClip>().FirstOrDefault()?.Source
            ?? throw new IOException("내보낼 클립이 없습니다");
        var size = "";
        await RunToolAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height",
            "-of", "csv=p=0:s=x", source], line => size = size.Length > 0 ? size : line.Trim(), token);
        return size.Length > 0 || token.IsCancellationRequested ? size : throw new IOException("영상 크기를 읽지 못했습니다 · " + source);
    }

    private static string Num(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Runs a tool, handing each line it prints to line; the token kills it.</summary>
    private static async Task<(int Code, string Error)> RunToolAsync(string tool, IEnumerable<string> args, Action<string> line,
        CancellationToken token)
    {
        using var process = ToolPaths.Start(tool, args);
        using var stop = token.Register(() => process.Kill(true));
        var error = process.StandardError.ReadToEndAsync();
        while (await process.StandardOutput.ReadLineAsync() is { } text) line(text);
        await process.WaitForExitAsync();
        return (process.ExitCode, (await error).Trim());
    }
}

/// <summary>Measured export speed (media seconds per second of rendering), kept across runs.</summary>
public static class SaveSpeed
{
    private static readonly Dictionary<string, double> Speeds = [];

    public static void Load(IReadOnlyDictionary<string, double> saved)
    {
        Speeds.Clear();
        foreach (var (codec, speed) in saved) if (speed > 0) Speeds[codec] = speed;
    }

    public static IReadOnlyDictionary<string, double> Snapshot() => new Dictionary<string, double>(Speeds);

    /// <summary>Keeps a new measure, averaged with the one before so one slow run does not rule.</summary>
    internal static void Record(string codec, double speed) =>
        Speeds[codec] = Speeds.TryGetValue(codec, out var before) ? (before + speed) / 2 : speed;

    /// <summary>How long media of this many seconds should take, or null before the first measure.</summary>
    internal static string? TimeLeft(string codec, double seconds) =>
        Speeds.TryGetValue(codec, out var speed) ? Clock(seconds / speed) : null;

    internal static string Clock(double seconds) =>
        seconds < 60 ? $"{Math.Ceiling(seconds)}초" : $"{(int)(seconds / 60)}분 {(int)(seconds % 60)}초";
}
