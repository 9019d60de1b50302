/*
 * Runs MediaTools.ProbeSourceAsync and AudioWaveform.LoadAsync against small files that ffmpeg
 * generates into a temp folder owned by one test instance. The constructor calls ToolLinks.Ensure
 * before any test runs ffmpeg. Make builds each input from lavfi sources, and Dispose deletes the
 * folder with everything in it.
 */
using System.Text.Json;

namespace Zendevan.Tests;

public sealed class MediaToolsTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps tests from sharing or overwriting each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mediatools-" + Guid.NewGuid());

    public MediaToolsTests()
    {
        ToolLinks.Ensure();
        Directory.CreateDirectory(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Makes a file with ffmpeg from lavfi sources; args go between the inputs and the output.</summary>
    private string Make(string name, params string[] args)
    {
        var path = Path.Combine(_dir, name);
        // -nostdin keeps ffmpeg from reading the console, -v error limits its output to errors,
        // and -y overwrites an existing file. The output path is always appended last.
        ToolLinks.Run("ffmpeg", [.. new[] { "-nostdin", "-v", "error", "-y" }.Concat(args).Append(path)]);
        return path;
    }

    private static readonly string[] Video = ["-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=2"];
    private static readonly string[] Tone = ["-f", "lavfi", "-i", "sine=frequency=440:duration=2"];
    /// <summary>
    /// anullsrc has no end of its own, so -t 2 cuts it to the same two seconds as the other
    /// sources.
    /// </summary>
    private static readonly string[] Silence = ["-f", "lavfi", "-i", "anullsrc=r=48000:cl=mono", "-t", "2"];

    [Fact]
    public async Task ProbeTellsVideoAudioRateAndStoredProfile()
    {
        var plain = await MediaTools.ProbeSourceAsync(Make("plain.mp4", [.. Video, "-c:v", "mpeg4"]));
        Assert.True(plain.HasVideo);
        Assert.False(plain.HasAudio);
        Assert.Equal(25, plain.FrameRate);
        Assert.InRange(plain.Duration, 1.9, 2.1);
        Assert.Null(plain.Profile);

        // The profile is these options serialized to JSON in the container's comment tag, and the
        // probe must read back an equal record.
        var options = new RecordingOptions(30, "h264_nvenc", true, false, 1.0, 0.5, "60h", 60, 12000, true, "", "", 48000, 2, 192);
        var recorded = await MediaTools.ProbeSourceAsync(Make("recorded.mp4",
            [.. Video, .. Tone, "-c:v", "mpeg4", "-c:a", "aac", "-metadata", "comment=" + JsonSerializer.Serialize(options)]));
        Assert.True(recorded.HasVideo && recorded.HasAudio);
        Assert.Equal(options, recorded.Profile);

        // A comment that is not the options is no profile.
        var other = await MediaTools.ProbeSourceAsync(Make("other.mp4",
            [.. Video, "-c:v", "mpeg4", "-metadata", "comment={\"Fps\":30}"]));
        Assert.Null(other.Profile);
    }

    [Fact]
    public async Task ProbeRefusesWhatIsNeitherVideoNorAudio()
    {
        var text = Path.Combine(_dir, "note.mp4");
        File.WriteAllText(text, "not a video");
        // A file ffprobe cannot read as media must fail with an IOException or a subclass of it.
        await Assert.ThrowsAnyAsync<IOException>(() => MediaTools.ProbeSourceAsync(text));
        // ffprobe reads subtitles, but there is nothing to play.
        var subtitles = Path.Combine(_dir, "words.srt");
        File.WriteAllText(subtitles, "1\n00:00:00,000 --> 00:00:01,000\nhello\n");
        await Assert.ThrowsAnyAsync<IOException>(() => MediaTools.ProbeSourceAsync(subtitles));
    }

    [Fact]
    public async Task WaveformPeaksFollowTheSound()
    {
        var tone = await AudioWaveform.LoadAsync(Make("tone.m4a", [.. Tone, "-c:a", "aac"]), CancellationToken.None);
        var quiet = await AudioWaveform.LoadAsync(Make("quiet.m4a", [.. Silence, "-c:a", "aac"]), CancellationToken.None);
        // Peaks count times Bucket is the span covered in seconds, so it must match the two-second
        // tone.
        Assert.InRange(tone.Peaks.Length * tone.Bucket, 1.9, 2.1);
        Assert.True(tone.Peaks.Average() > 0.05);
        Assert.True(quiet.Peaks.Max() < 0.01);
        // A file without an audio stream gives empty peaks rather than an error.
        var mute = await AudioWaveform.LoadAsync(Make("mute.mp4", [.. Video, "-c:v", "mpeg4"]), CancellationToken.None);
        Assert.Empty(mute.Peaks);
    }

    [Fact]
    public async Task WaveformLoadStopsWhenCancelled()
    {
        var path = Make("tone.m4a", [.. Tone, "-c:a", "aac"]);
        using var cancel = new CancellationTokenSource();
        var load = AudioWaveform.LoadAsync(path, cancel.Token);
        // Cancelling right after the call starts checks that the returned task honours the token.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => load);
    }
}
