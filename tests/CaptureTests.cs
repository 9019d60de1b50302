/*
 * Exercises the recording pipeline with real ffmpeg and ffprobe processes. Helpers write short
 * test-pattern video and sine audio work files into a fresh temp folder, RecordingSession joins or
 * recovers them, and ffprobe's JSON output is checked. The helpers start their processes through
 * the same RecordingSession.RunAsync the session uses, so a failing tool shows up as an assertion
 * carrying its error text. The last three tests need no tools: they step RecordingController
 * through its states and timers at fixed times, and check EncodingProfile's lookups and
 * validators.
 */
using System.Text.Json;

namespace Zendevan.Tests;

public class CaptureTests
{
    /// <summary>
    /// These options are compared twice: once after being read back from the joined file's comment
    /// tag, and once after a JSON round trip. A field that JSON loses would fail both checks.
    /// </summary>
    private static readonly RecordingOptions Options = new(30, "libx264", true, true, 1, 0.5, "30h", 40, 0, false, "", "", 48000, 2, 192);

    private static string TempDir()
    {
        // A new GUID-named folder per call keeps tests that run in parallel from seeing each
        // other's files.
        var dir = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A segment's video work file as the recorder writes it: fragmented mp4.</summary>
    private static Task Video(string path, int seconds) => Ffmpeg("-f", "lavfi", "-i", "testsrc=s=160x120:r=30", "-t", seconds.ToString(),
        "-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-f", "mp4", path);

    /// <summary>
    /// The output format follows the path's extension, so the .wav names used below produce wav
    /// files.
    /// </summary>
    private static Task Sine(string path, int seconds, int rate, int channels) => Ffmpeg("-f", "lavfi", "-i", $"sine=r={rate}", "-t", seconds.ToString(), "-ac", channels.ToString(), path);

    private static async Task Ffmpeg(params string[] args)
    {
        // -y overwrites an existing output, and -loglevel error limits stderr to real errors. That
        // keeps the text handed to Assert.True down to the useful message when the exit code is
        // not zero.
        var (code, _, error) = await RecordingSession.RunAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", .. args]);
        Assert.True(code == 0, error);
    }

    private static async Task<JsonElement> Probe(string path)
    {
        // Only each stream's codec_type, the container duration and its comment tag are requested,
        // as JSON. The exit code and error text are ignored here.
        var (_, output, _) = await RecordingSession.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type:format=duration:format_tags=comment", "-of", "json", path]);
        return JsonDocument.Parse(output).RootElement;
    }

    [Fact]
    public async Task FinishJoinsSegmentsAndAudioIntoOneFileCarryingTheOptions()
    {
        ToolLinks.Ensure();
        var dir = TempDir();
        var final = Path.Combine(dir, "clip.mp4");
        // Work files are named name.rec.mp4 for the first segment and name.recN.mp4 for later
        // ones, with .sys.wav or .mic.wav beside a segment for its sound.
        await Video(Path.Combine(dir, "clip.rec.mp4"), 2);
        await Video(Path.Combine(dir, "clip.rec2.mp4"), 1);
        // The first segment has system sound only, the second a mono 44.1 kHz microphone only.
        await Sine(Path.Combine(dir, "clip.rec.sys.wav"), 2, 48000, 2);
        await Sine(Path.Combine(dir, "clip.rec2.mic.wav"), 1, 44100, 1);
        using var session = new RecordingSession();
        // Adopt is given only the final path and picks up the work files already written beside
        // it, so FinishAsync runs without a live capture.
        session.Adopt(final, Options);

        var (path, warnings) = await session.FinishAsync();

        Assert.Equal(final, path);
        Assert.Empty(warnings);
        var probe = await Probe(path);
        var format = probe.GetProperty("format");
        // The 2 s and 1 s segments join to about 3 s, and the 0.1 s margin allows for container
        // rounding.
        Assert.InRange(double.Parse(format.GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture), 2.9, 3.1);
        // There is exactly one audio stream. Segment one's stereo 48 kHz system sound and segment
        // two's mono 44.1 kHz microphone end up in a single track.
        Assert.Equal(["video", "audio"], probe.GetProperty("streams").EnumerateArray().Select(s => s.GetProperty("codec_type").GetString()));
        Assert.Equal(Options, JsonSerializer.Deserialize<RecordingOptions>(format.GetProperty("tags").GetProperty("comment").GetString()!));
        // Only the final file remains, because every video and wav work file was removed. That is
        // also why HasOrphans is false afterwards.
        Assert.Equal(["clip.mp4"], Directory.GetFiles(dir).Select(Path.GetFileName));
        Assert.False(RecordingSession.HasOrphans(dir));
    }

    [Fact]
    public async Task RecoverJoinsACrashsWorkFilesAndReportsABrokenOne()
    {
        ToolLinks.Ensure();
        var dir = TempDir();
        // A stray file that only looks like a work file is not a recording to recover.
        File.WriteAllText(Path.Combine(dir, "talk.rec.wav"), "");
        // An empty talk.rec.wav on its own does not make HasOrphans true.
        Assert.False(RecordingSession.HasOrphans(dir));
        await Video(Path.Combine(dir, "a.rec.mp4"), 1);
        // A crash right at the start of a's second segment left it empty.
        File.WriteAllText(Path.Combine(dir, "a.rec2.mp4"), "");
        // A work file ffprobe cannot read.
        await File.WriteAllBytesAsync(Path.Combine(dir, "b.rec.mp4"), new byte[] { 0, 0, 0, 8, (byte)'f', (byte)'r', (byte)'e', (byte)'e', 1, 2, 3 });
        // The readable a.rec.mp4 and the unreadable b.rec.mp4 now make the folder count as holding
        // orphans.
        Assert.True(RecordingSession.HasOrphans(dir));
        var problems = new List<string>();

        // Problems are appended to the given list, one line each, rather than thrown. The return
        // value holds only the final paths produced.
        var recovered = await RecordingSession.RecoverOrphansAsync(dir, problems);

        Assert.Equal([Path.Combine(dir, "a.mp4")], recovered);
        // Only a is rebuilt, from its one good segment. The result has a single stream because a
        // had no audio work files.
        Assert.True((await Probe(recovered[0])).GetProperty("streams").GetArrayLength() == 1);
        Assert.Contains(problems, p => p.StartsWith("a.rec2.mp4"));
        // Each problem line begins with the name it concerns, and the message for b is matched by
        // its opening words.
        Assert.Contains(problems, p => p.StartsWith("b 를 되살리지"));
        // a's work files are gone, while b's unreadable work file and the stray wav are left in
        // place.
        Assert.Equal(["a.mp4", "b.rec.mp4", "talk.rec.wav"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ControllerEntersTransitionsOnlyFromTheirStatesAndReportsEveryMove()
    {
        var rec = new RecordingController();
        var moves = new List<(RecordingState, RecordingState)>();
        // Every move raises Changed, a move to the same state included, so this list records the
        // full path.
        rec.Changed += (_, c) => moves.Add((c.From, c.To));

        // From Idle only Starting can be entered, and Pausing and Stopping are refused.
        Assert.False(rec.TryEnter(RecordingState.Pausing));
        Assert.False(rec.TryEnter(RecordingState.Stopping));
        Assert.True(rec.TryEnter(RecordingState.Starting));
        Assert.True(rec.IsBusy && rec.IsRecording);
        Assert.False(rec.TryEnter(RecordingState.Starting));
        rec.MoveTo(RecordingState.Recording, "test");
        // While Recording, Resuming and Reconnecting are refused but Pausing is allowed.
        Assert.False(rec.TryEnter(RecordingState.Resuming));
        Assert.False(rec.TryEnter(RecordingState.Reconnecting));
        Assert.True(rec.TryEnter(RecordingState.Pausing));
        rec.MoveTo(RecordingState.Lost, "test");
        // Lost counts as paused and not busy. From it both Reconnecting and Stopping can be
        // entered.
        Assert.True(rec.IsPaused && !rec.IsBusy);
        Assert.True(rec.TryEnter(RecordingState.Reconnecting));
        rec.MoveTo(RecordingState.Lost, "test");
        rec.MoveTo(RecordingState.Lost, "test");
        Assert.True(rec.TryEnter(RecordingState.Stopping));
        rec.MoveTo(RecordingState.Idle, "test");
        Assert.False(rec.IsRecording);

        // The list holds nine moves in call order, and refused TryEnter calls add nothing to it.
        Assert.Equal([(RecordingState.Idle, RecordingState.Starting), (RecordingState.Starting, RecordingState.Recording),
            (RecordingState.Recording, RecordingState.Pausing), (RecordingState.Pausing, RecordingState.Lost),
            (RecordingState.Lost, RecordingState.Reconnecting), (RecordingState.Reconnecting, RecordingState.Lost),
            (RecordingState.Lost, RecordingState.Lost), (RecordingState.Lost, RecordingState.Stopping),
            (RecordingState.Stopping, RecordingState.Idle)], moves);
    }

    [Fact]
    public void ControllerLimitsLossesAndReconnects()
    {
        var rec = new RecordingController();
        // A fixed UTC instant makes every deadline below exact.
        var t = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        rec.TryEnter(RecordingState.Starting);
        rec.SegmentOpened(t);
        rec.MoveTo(RecordingState.Recording, "test");

        // Only a loss that lasts past the grace counts, and a break starts it over.
        Assert.False(rec.LostTooLong(true, t));
        Assert.False(rec.LostTooLong(false, t.AddSeconds(5)));
        // The false at t+5 cleared the loss that began at t, so the grace now counts from t+6.
        // Being too long at t+9 puts the grace at 3 s or less.
        Assert.False(rec.LostTooLong(true, t.AddSeconds(6)));
        Assert.True(rec.LostTooLong(true, t.AddSeconds(9)));

        // Losses that come quickly give up after a few; a segment that ran long starts the count afresh.
        Assert.All(Enumerable.Range(0, 4), _ => Assert.True(rec.CountLoss(t)));
        Assert.False(rec.CountLoss(t));
        Assert.True(rec.CountLoss(t + RecordingController.LostPause));

        Assert.False(rec.ReconnectDue(t));
        rec.MoveTo(RecordingState.Lost, "test");
        // ReconnectDue becomes true at exactly the postponed instant, not only after it.
        rec.PostponeReconnect(t + RecordingController.ReconnectRetry);
        Assert.False(rec.ReconnectDue(t));
        Assert.True(rec.ReconnectDue(t + RecordingController.ReconnectRetry));

        // Four reconnect failures are tolerated and the fifth returns false. SegmentOpened then
        // resets the count.
        Assert.All(Enumerable.Range(0, 4), _ => Assert.True(rec.CountReconnectFailure()));
        Assert.False(rec.CountReconnectFailure());
        rec.SegmentOpened(t);
        Assert.True(rec.CountReconnectFailure());
    }

    [Fact]
    public void PresetsResolveAndSettingsKeepTheirRules()
    {
        Assert.Equal(new QualityPreset("60h", 60, 60), EncodingProfile.Find("60h"));
        var user = EncodingProfile.UserPreset(30, 45);
        // A user preset's id carries its fps and bitrate, which is how Find and TryReadUserPreset
        // rebuild it from the id alone.
        Assert.Equal(user, EncodingProfile.Find(user.Id));
        Assert.True(EncodingProfile.TryReadUserPreset(user.Id, out var fps, out var mbps) && fps == 30 && mbps == 45);
        // Find returns null for a user preset at 31 fps and for an unknown id.
        Assert.Null(EncodingProfile.Find(EncodingProfile.UserPreset(31, 45).Id));
        Assert.Null(EncodingProfile.Find("60h2"));
        // The bitrate scales with pixel count: 960x540 is a quarter of 1920x1080, so 60_000
        // becomes 15_000.
        Assert.Equal(60_000, EncodingProfile.Bitrate(60, 1920, 1080));
        Assert.Equal(15_000, EncodingProfile.Bitrate(60, 960, 540));

        // What CaptureSettings.ValidateRecording accepts (its class holds WPF types, so it is not loaded here).
        Assert.True(EncodingProfile.IsCodec("h264_nvenc") && EncodingProfile.IsCodec(EncodingProfile.SoftwareCodec));
        Assert.False(EncodingProfile.IsCodec("h265") || EncodingProfile.IsCodec(null));
        Assert.True(EncodingProfile.IsFps(60) && !EncodingProfile.IsFps(61));
        Assert.True(EncodingProfile.IsValidAudio(44100, 1, 128) && EncodingProfile.IsValidAudio(48000, 2, 192));
        // Rates of 44100 and 48000 with one or two channels at 128 or 192 are accepted. 22050 Hz,
        // three channels and 100 are refused.
        Assert.False(EncodingProfile.IsValidAudio(22050, 2, 192) || EncodingProfile.IsValidAudio(48000, 3, 192) || EncodingProfile.IsValidAudio(48000, 2, 100));
        Assert.Equal(Options, JsonSerializer.Deserialize<RecordingOptions>(JsonSerializer.Serialize(Options)));
    }
}
