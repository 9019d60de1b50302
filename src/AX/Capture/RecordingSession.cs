using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AX.Capture;

/// <summary>
/// One recording, made of segments: the bundled ffmpeg captures the region with gdigrab into a
/// fragmented "name.rec.mp4" (later segments "name.rec2.mp4" and on) that stays readable after a
/// crash, and WASAPI writes the system loopback and the microphone into "name.rec.sys.wav" and
/// "name.rec.mic.wav" beside it. FinishAsync joins them into "name.mp4". This backend cannot move,
/// pause or bridge a running capture; those members say so and the director reopens instead.
/// </summary>
public sealed partial class RecordingSession : IDisposable
{
    private static readonly Regex Part = WorkFiles.Pattern;
    private static readonly Regex EncoderFault = new("encoder|nvenc", RegexOptions.IgnoreCase);
    private static readonly Regex DiskFault = new("No space|Permission denied", RegexOptions.IgnoreCase);
    private static readonly Regex CaptureFault = new(@"\[gdigrab @[^\]]*\] *(Failed|Could)", RegexOptions.IgnoreCase);

    /// <summary>The first segment's final path without ".mp4"; every segment's work files are named after it.</summary>
    private string? _stem;
    private RecordingOptions _options = RecordingOptions.Defaults;
    private int _segments;
    private string? _fallback;
    private bool _audioFailed;
    private Recorder? _video;
    private AudioTrack? _system, _mic;

    public void Reset()
    {
        StopSegment();
        _video?.Dispose();
        _video = null;
        _stem = null;
        _options = RecordingOptions.Defaults;
        _segments = 0;
        _fallback = null;
        _audioFailed = false;
    }

    /// <summary>Starts the next segment; returns the warnings of audio devices that failed (video goes on without them).</summary>
    public Task<IReadOnlyList<string>> StartSegmentAsync(ScreenRegion region, RecordingOptions options, string finalPath) =>
        Task.Run(() => StartSegment(region, options, finalPath));

    /// <summary>Stops the open segment; <paramref name="final"/> marks the last one, which this backend stops the same way.</summary>
    public Task<IReadOnlyList<string>> StopSegmentAsync(bool final) => Task.Run(StopSegment);

    /// <summary>Joins every segment and its audio into the final .mp4 carrying the options, and removes the work files.</summary>
    public async Task<(string Path, IReadOnlyList<string> Warnings)> FinishAsync()
    {
        var stem = _stem ?? throw new InvalidOperationException("저장할 녹화가 없습니다");
        var warnings = new List<string>();
        return (await JoinAsync(stem, _options, true, warnings), warnings);
    }

    /// <summary>Takes the work files already beside finalPath as this recording's segments (tests hand them in so).</summary>
    internal void Adopt(string finalPath, RecordingOptions options) => (_stem, _options) = (Path.ChangeExtension(finalPath, null), options);

    public bool SegmentOpen => _video is { Stopped: false };
    public bool VideoAlive => _video is { Stopped: false, Exited: false };
    /// <summary>ffmpeg's last error line once it has ended.</summary>
    public string? VideoError => _video is { Exited: true } video ? video.LastLine : null;

    /// <summary>Fatal when ffmpeg ended for a reason reopening won't mend (the encoder, the disk).</summary>
    public (bool Fatal, string Message) Diagnose()
    {
        if (CaptureLostReason is { } lost) return (false, lost);
        var error = VideoError ?? "";
        if (EncoderFault.IsMatch(error) || DiskFault.IsMatch(error)) return (true, error);
        return (false, error.Length > 0 ? error : "녹화 프로그램이 멈췄습니다");
    }

    public long RecordedBytes
    {
        get
        {
            try { return _stem is null ? 0 : WorkFilesOf(_stem).Sum(f => new FileInfo(f.Path).Length); }
            catch (IOException) { return 0; }
        }
    }

    public long? FreeBytes => _stem is null ? null : FreeSpace(Path.GetDirectoryName(_stem)!);
    /// <summary>The join writes the video again beside its work files.</summary>
    public long SaveRoomBytes => RecordedBytes;
    public string Backend => _video is { } video ? "gdigrab · " + video.Codec : "";
    public string? FallbackReason => _fallback;
    public bool AudioFailed => _audioFailed || _system?.Failure != null || _mic?.Failure != null;
    public bool CaptureLost => _video is { Stopped: false, Lost: true };
    public string? CaptureLostReason => CaptureLost ? "화면을 잡지 못함 · 보안 화면(UAC 등)" : null;

    // gdigrab captures a fixed rectangle: moving, pausing in place and bridging are not possible.
    public bool Follow(ScreenRegion region) => false;
    public bool PauseInPlace() => false;
    public bool ResumeInPlace(ScreenRegion region) => false;
    public bool PausedInPlace => false;
    public bool CanBridge => false;
    public bool Bridging => false;
    public Task BridgeAsync() => throw new InvalidOperationException("이 녹화 방식은 화면을 이어 채울 수 없습니다");
    public TimeSpan BridgeAge => TimeSpan.Zero;
    public Task<bool> ReopenVideoAsync(ScreenRegion region) => Task.FromResult(false);

    public static bool HasOrphans(string directory) =>
        Directory.Exists(directory) && Directory.EnumerateFiles(directory).Any(f => WorkFiles.IsWorkFile(Path.GetFileName(f)));

    /// <summary>Joins the work files a crash left behind, one recording per stem; a stem that fails keeps its files and gets a line in problems.</summary>
    public static async Task<IReadOnlyList<string>> RecoverOrphansAsync(string directory, List<string> problems)
    {
        var stems = Directory.EnumerateFiles(directory).Select(f => Part.Match(Path.GetFileName(f))).Where(m => m.Success)
            .Select(m => Path.Combine(directory, m.Groups["stem"].Value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var recovered = new List<string>();
        foreach (var stem in stems)
        {
            // The options are not known: no profile is stored, so the editor reads the file as it is.
            try { recovered.Add(await JoinAsync(stem, RecordingOptions.Defaults, false, problems)); }
            catch (IOException ex) when (ex is not BundledToolMissingException)
            {
                problems.Add($"{Path.GetFileName(stem)} 를 되살리지 못했습니다 · {ex.Message}");
            }
        }
        return recovered;
    }

    /// <summary>Free bytes for the folder; Windows is asked for the folder itself, so a network share answers too.</summary>
    public static long FreeSpace(string directory) => !OperatingSystem.IsWindows()
        ? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace
        : GetDiskFreeSpaceEx(Path.GetFullPath(directory).TrimEnd('\\') + '\\', out var free, out _, out _) ? (long)free
        : throw new IOException("남은 공간을 읽지 못했습니다 · " + directory);

    [LibraryImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetDiskFreeSpaceEx(string directory, out ulong free, out ulong total, out ulong totalFree);

    public void Dispose()
    {
        StopSegment();
        _video?.Dispose();
        _video = null;
    }

    private IReadOnlyList<string> StartSegment(ScreenRegion region, RecordingOptions options, string finalPath)
    {
        if (ToolPaths.IsMissing("ffmpeg")) throw new BundledToolMissingException("ffmpeg", ToolPaths.Folder);
        _stem ??= Path.ChangeExtension(finalPath, null);
        _options = options;
        var index = _segments + 1;
        var path = WorkPath(index, "");
        var video = Recorder.Start(region, options, _fallback is null ? options.Codec : EncodingProfile.SoftwareCodec, path);
        if (video.Exited && video.Codec != EncodingProfile.SoftwareCodec && video.EncoderFailed)
        {
            video.Dispose();
            _fallback = "NVENC를 열지 못함";
            video = Recorder.Start(region, options, EncodingProfile.SoftwareCodec, path);
        }
        if (video.Exited)
        {
            var error = video.LastLine ?? "ffmpeg가 바로 끝났습니다";
            video.Dispose();
            File.Delete(path);
            throw new IOException(error);
        }
        _video?.Dispose();
        _video = video;
        _segments = index;
        var warnings = new List<string>();
        if (options.SystemAudio) _system = OpenAudio(true, options.SystemDevice, WorkPath(index, ".sys"), video.StartedAt, warnings);
        if (options.Microphone) _mic = OpenAudio(false, options.MicDevice, WorkPath(index, ".mic"), video.StartedAt, warnings);
        return warnings;
    }

    private IReadOnlyList<string> StopSegment()
    {
        _video?.Stop();
        var warnings = new List<string>();
        foreach (var track in new[] { _system, _mic })
        {
            if (track is null) continue;
            track.Close();
            if (track.Failure is not { } failure) continue;
            _audioFailed = true;
            warnings.Add($"{track.Label} 끊김 · {failure.Message}");
        }
        _system = _mic = null;
        return warnings;
    }

    private string WorkPath(int index, string kind) =>
        $"{_stem}.rec{(index == 1 ? "" : index)}{kind}.{(kind.Length == 0 ? "mp4" : "wav")}";

    private AudioTrack? OpenAudio(bool loopback, string device, string path, long startedAt, List<string> warnings)
    {
        var label = loopback ? "시스템 소리" : "마이크";
        try
        {
            return new AudioTrack(label, loopback, device, path, startedAt);
        }
        catch (Exception ex)
        {
            // A device that fails must not stop the video: the recording goes on without it.
            _audioFailed = true;
            File.Delete(path);
            warnings.Add($"{label} 녹음 불가 · {ex.Message}");
            return null;
        }
    }

    /// <summary>The work files of one recording, with their segment number and kind ("" video, "sys", "mic").</summary>
    private static IEnumerable<(int Segment, string Kind, string Path)> WorkFilesOf(string stem)
    {
        var name = Path.GetFileName(stem);
        foreach (var path in Directory.EnumerateFiles(Path.GetDirectoryName(stem)!, name + ".rec*"))
        {
            var match = Part.Match(Path.GetFileName(path));
            if (!match.Success || !string.Equals(match.Groups["stem"].Value, name, StringComparison.OrdinalIgnoreCase)) continue;
            var n = match.Groups["n"].Value;
            yield return (n.Length == 0 ? 1 : int.Parse(n), match.Groups["kind"].Value.ToLowerInvariant(), path);
        }
    }

    /// <summary>
    /// Joins the segments of stem into stem.mp4 and removes the work files. Video is copied when all
    /// segments share codec and size, else re-encoded to the first one's size at the options' rate; each segment's audio
    /// (the mix of its sources at their volumes, or silence) is cut to its video's length.
    /// </summary>
    private static async Task<string> JoinAsync(string stem, RecordingOptions options, bool storeProfile, List<string> warnings)
    {
        var files = WorkFilesOf(stem).ToList();
        var parts = new List<(string Video, string Duration, List<(string Path, double Volume)> Audio)>();
        string? shape = null;
        var copy = true;
        foreach (var segment in files.GroupBy(f => f.Segment).OrderBy(g => g.Key))
        {
            if (segment.FirstOrDefault(f => f.Kind.Length == 0).Path is not { } video) continue;
            // A segment that can't be read (a crash at its start) is left out; only none at all fails.
            if (await ProbeAsync(video) is not { } probe)
            {
                warnings.Add($"{Path.GetFileName(video)} 를 읽지 못해 그 장면을 뺐습니다");
                continue;
            }
            // A segment that ended before its first frame holds nothing.
            if (probe.Duration <= 0) continue;
            copy &= shape is null || shape == probe.Shape;
            shape ??= probe.Shape;
            var audio = new List<(string, double)>();
            foreach (var (_, kind, path) in segment.Where(f => f.Kind.Length > 0).OrderBy(f => f.Kind))
            {
                if (await ProbeAsync(path) is null) warnings.Add($"{Path.GetFileName(path)} 를 읽지 못해 그 소리를 뺐습니다");
                else audio.Add((path, kind == "sys" ? options.SystemVolume : options.MicVolume));
            }
            parts.Add((video, probe.Duration.ToString(CultureInfo.InvariantCulture), audio));
        }
        if (parts.Count == 0) throw new IOException("녹화된 장면이 없습니다");

        var output = stem + ".mp4";
        var list = copy ? Path.GetTempFileName() : null;
        var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "error" };
        if (list != null)
        {
            File.WriteAllLines(list, parts.Select(p => $"file '{p.Video.Replace("'", @"'\''")}'"));
            args.AddRange(["-f", "concat", "-safe", "0", "-i", list]);
        }
        else parts.ForEach(p => args.AddRange(["-i", p.Video]));
        var size = shape!.Split(',');
        var (width, height) = (int.Parse(size[1]), int.Parse(size[2]));
        var layout = options.Channels == 1 ? "mono" : "stereo";
        var hasAudio = parts.Any(p => p.Audio.Count > 0);
        var filters = new List<string>();
        var input = copy ? 1 : parts.Count;
        var joined = "";
        for (var i = 0; i < parts.Count; i++)
        {
            var (_, duration, audio) = parts[i];
            if (!copy)
            {
                filters.Add($"[{i}:v]fps={options.Fps},scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:-1:-1,setsar=1[v{i}]");
                joined += $"[v{i}]";
            }
            if (!hasAudio) continue;
            var sources = "";
            foreach (var (path, volume) in audio)
            {
                args.AddRange(["-i", path]);
                filters.Add($"[{input}:a]volume={volume.ToString(CultureInfo.InvariantCulture)},aformat=sample_rates={options.SampleRate}:channel_layouts={layout}[s{input}]");
                sources += $"[s{input++}]";
            }
            var head = audio.Count switch
            {
                0 => $"anullsrc=r={options.SampleRate}:cl={layout},",
                1 => sources,
                _ => $"{sources}amix=inputs={audio.Count}:duration=longest:normalize=0,",
            };
            filters.Add($"{head}apad=whole_dur={duration},atrim=end={duration}[a{i}]");
            joined += $"[a{i}]";
        }
        if (joined.Length > 0)
            filters.Add($"{joined}concat=n={parts.Count}:v={(copy ? 0 : 1)}:a={(hasAudio ? 1 : 0)}{(copy ? "" : "[v]")}{(hasAudio ? "[a]" : "")}");
        if (filters.Count > 0) args.AddRange(["-filter_complex", string.Join(";", filters)]);
        args.AddRange(["-map", copy ? "0:v" : "[v]"]);
        if (copy) args.AddRange(["-c:v", "copy"]);
        else args.AddRange(["-c:v", EncodingProfile.SoftwareCodec, "-preset", "veryfast", "-pix_fmt", "yuv420p",
            "-b:v", EncodingProfile.Bitrate(options.ReferenceMbps, width, height) + "k"]);
        if (hasAudio) args.AddRange(["-map", "[a]", "-c:a", "aac", "-b:a", options.AudioKbps + "k",
            "-ar", options.SampleRate.ToString(), "-ac", options.Channels.ToString()]);
        if (storeProfile) args.AddRange(["-metadata", "comment=" + JsonSerializer.Serialize(options)]);
        args.AddRange(["-movflags", "+faststart", "-y", output]);
        try
        {
            var (code, _, error) = await RunAsync("ffmpeg", args);
            if (code != 0)
            {
                File.Delete(output);
                throw new IOException("합치지 못했습니다 · " + error);
            }
        }
        finally
        {
            if (list != null) File.Delete(list);
        }
        foreach (var (_, _, path) in files)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { warnings.Add($"작업 파일을 지우지 못했습니다 · {Path.GetFileName(path)}"); }
        }
        return output;
    }

    /// <summary>The first stream's "codec,width,height" and the duration in seconds (0 when unknown); null when ffprobe can't read the file.</summary>
    private static async Task<(string Shape, double Duration)?> ProbeAsync(string path)
    {
        var (code, output, _) = await RunAsync("ffprobe",
            ["-v", "error", "-show_entries", "stream=codec_name,width,height:format=duration", "-of", "csv=p=0", path]);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (code != 0 || lines.Length < 2) return null;
        return (lines[0], double.TryParse(lines[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0);
    }

    /// <summary>Runs a bundled tool to its end: exit code, standard output and the last line of standard error.</summary>
    internal static async Task<(int Code, string Output, string Error)> RunAsync(string tool, IEnumerable<string> args)
    {
        using var process = ToolPaths.Start(tool, args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, LastLine(await error) ?? "");
    }

    private static string? LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();

    /// <summary>One ffmpeg capturing the screen into a segment's video work file.</summary>
    private sealed class Recorder : IDisposable
    {
        private readonly Process _process;

        private Recorder(Process process, string codec) => (_process, Codec) = (process, codec);

        public string Codec { get; }
        /// <summary>When ffmpeg was launched (Stopwatch ticks): the audio's clock starts there too.</summary>
        public long StartedAt { get; } = Stopwatch.GetTimestamp();
        public string? LastLine { get; private set; }
        /// <summary>An encoder fault on any line: newer ffmpeg ends such a run with other lines.</summary>
        public bool EncoderFailed { get; private set; }
        public bool Lost { get; private set; }
        public bool Stopped { get; private set; }
        public bool Exited => _process.HasExited;

        /// <summary>Starts ffmpeg and waits until the file has its header (the encoder opened) or ffmpeg has ended.</summary>
        public static Recorder Start(ScreenRegion region, RecordingOptions options, string codec, string path)
        {
            File.Delete(path);
            string fps = options.Fps.ToString(), width = (region.Width & ~1).ToString(), height = (region.Height & ~1).ToString();
            string[] args =
            [
                "-hide_banner", "-nostats", "-loglevel", "error",
                "-f", "gdigrab", "-framerate", fps, "-offset_x", region.X.ToString(), "-offset_y", region.Y.ToString(),
                "-video_size", $"{width}x{height}", "-draw_mouse", options.CaptureCursor ? "1" : "0", "-i", "desktop",
                "-c:v", codec, .. codec == EncodingProfile.SoftwareCodec ? ["-preset", "veryfast"] : Array.Empty<string>(),
                "-b:v", options.Bitrate + "k", "-pix_fmt", "yuv420p", "-g", (options.Fps * 2).ToString(),
                // Fragments written at every keyframe keep the file readable when the program dies.
                "-flush_packets", "1", "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-f", "mp4", "-y", path,
            ];
            var recorder = new Recorder(ToolPaths.Start("ffmpeg", args, input: true), codec);
            recorder._process.ErrorDataReceived += (_, e) => recorder.Read(e.Data);
            recorder._process.BeginErrorReadLine();
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(5);
            while (!recorder.Exited && DateTime.UtcNow < until && !(File.Exists(path) && new FileInfo(path).Length > 0))
                Thread.Sleep(100);
            // Waiting without a limit on an ended process also drains its last error lines.
            if (recorder.Exited) recorder._process.WaitForExit();
            return recorder;
        }

        private void Read(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            LastLine = line.Trim();
            if (EncoderFault.IsMatch(line)) EncoderFailed = true;
            if (CaptureFault.IsMatch(line)) Lost = true;
        }

        /// <summary>"q" ends ffmpeg cleanly with the last fragment written; one that hangs is killed.</summary>
        public void Stop()
        {
            if (Stopped) return;
            Stopped = true;
            try
            {
                if (!Exited)
                {
                    _process.StandardInput.Write('q');
                    _process.StandardInput.Flush();
                }
            }
            catch (IOException) { }
            if (!_process.WaitForExit(10_000)) _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose() => _process.Dispose();
    }

#pragma warning disable CS0618 // The event-based capture classes, marked obsolete in favour of WasapiRecorder, still work.
    /// <summary>One WASAPI source (system loopback or a microphone) written into a .wav work file.</summary>
    private sealed class AudioTrack
    {
        private readonly WasapiCapture _capture;
        private readonly WaveFileWriter _writer;
        /// <summary>One second of silence; also the lock of the writer.</summary>
        private readonly byte[] _silence;
        private readonly long _startedAt;
        private readonly ManualResetEventSlim _stopped = new();
        private long _flushed;
        private bool _closed;

        public AudioTrack(string label, bool loopback, string device, string path, long startedAt)
        {
            (Label, _startedAt) = (label, startedAt);
            using (var devices = new MMDeviceEnumerator())
            {
                var endpoint = device.Length > 0 ? devices.GetDevice(device)
                    : devices.GetDefaultAudioEndpoint(loopback ? DataFlow.Render : DataFlow.Capture, Role.Console);
                _capture = loopback ? new WasapiLoopbackCapture(endpoint) : new WasapiCapture(endpoint);
            }
            _silence = new byte[_capture.WaveFormat.AverageBytesPerSecond];
            try
            {
                _writer = new WaveFileWriter(path, _capture.WaveFormat);
                _capture.DataAvailable += OnData;
                _capture.RecordingStopped += (_, e) =>
                {
                    Failure = e.Exception;
                    _stopped.Set();
                };
                _capture.StartRecording();
            }
            catch
            {
                _writer?.Dispose();
                _capture.Dispose();
                throw;
            }
        }

        public string Label { get; }
        public Exception? Failure { get; private set; }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            lock (_silence)
            {
                if (_closed) return;
                // Loopback delivers nothing while the system is silent, and sound starts after
                // ffmpeg: gaps are filled with silence so the sound stays in step with the video.
                // Under a tenth of a second is jitter.
                var block = _writer.WaveFormat.BlockAlign;
                var gap = (long)(Stopwatch.GetElapsedTime(_startedAt).TotalSeconds * _silence.Length) / block * block - _writer.Length - e.BytesRecorded;
                if (gap > _silence.Length / 10)
                    for (; gap > 0; gap -= _silence.Length) _writer.Write(_silence, 0, (int)Math.Min(gap, _silence.Length));
                _writer.Write(e.BufferSpan);
                // The header is brought up to date every second, so a crash leaves a readable file.
                if (_writer.Length - _flushed < _silence.Length) return;
                _writer.Flush();
                _flushed = _writer.Length;
            }
        }

        public void Close()
        {
            _capture.StopRecording();
            _stopped.Wait(TimeSpan.FromSeconds(2));
            lock (_silence)
            {
                _closed = true;
                _writer.Dispose();
            }
            _capture.Dispose();
        }
    }
#pragma warning restore CS0618
}
