using System.Text.RegularExpressions;

namespace AX.Capture;

/// <summary>How one recording is encoded: video rate and codec, the two audio sources and the audio format.</summary>
public sealed record RecordingOptions(
    int Fps,
    string Codec,
    bool SystemAudio,
    bool Microphone,
    double SystemVolume,
    double MicVolume,
    string Preset,
    int ReferenceMbps,
    int Bitrate,
    bool CaptureCursor,
    string MicDevice,
    string SystemDevice,
    int SampleRate,
    int Channels,
    int AudioKbps)
{
    /// <summary>60 fps on NVENC at the "60h" preset with system sound, 48 kHz stereo at 192 kbps: what RestoreNvidiaDefaults restores.</summary>
    public static RecordingOptions Defaults { get; } = new(60, "h264_nvenc", true, false, 1, 1, "60h", 60, 0, false, "", "", 48000, 2, 192);
}

/// <summary>A named quality: frame rate and the bitrate a 1920x1080 region gets.</summary>
public sealed record QualityPreset(string Id, int Fps, int ReferenceMbps)
{
    /// <summary>What the preset pickers show.</summary>
    public override string ToString() => $"{Fps}fps · {ReferenceMbps}Mbps";
}

/// <summary>The presets, codecs and audio formats a recording may use.</summary>
public static class EncodingProfile
{
    /// <summary>The encoder every machine has; the fallback when NVENC will not open.</summary>
    public const string SoftwareCodec = "libx264";

    public static IReadOnlyList<int> Rates { get; } = [15, 24, 25, 30, 50, 60];
    public static IReadOnlyList<string> Codecs { get; } = ["h264_nvenc", SoftwareCodec];
    public static IReadOnlyList<int> AudioKbps { get; } = [96, 128, 160, 192, 256, 320];
    private static readonly Regex UserId = new(@"^u(\d{1,3})-(\d{1,3})$", RegexOptions.CultureInvariant);

    public static IReadOnlyList<QualityPreset> Presets { get; } =
    [
        new("30l", 30, 16),
        new("30h", 30, 40),
        new("60l", 60, 30),
        new("60h", 60, 60),
        new("60x", 60, 100),
    ];

    /// <summary>A built-in preset by id, or the user preset an id like "u60-45" names; null otherwise.</summary>
    public static QualityPreset? Find(string? id) =>
        Presets.FirstOrDefault(p => p.Id == id) ?? (TryReadUserPreset(id, out var fps, out var mbps) ? UserPreset(fps, mbps) : null);

    public static QualityPreset UserPreset(int fps, int mbps) => new($"u{fps}-{mbps}", fps, mbps);

    /// <summary>Reads a user preset id ("u" fps "-" Mbps); false unless both parts are allowed values.</summary>
    public static bool TryReadUserPreset(string? id, out int fps, out int mbps)
    {
        var match = UserId.Match(id ?? "");
        fps = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        mbps = match.Success ? int.Parse(match.Groups[2].Value) : 0;
        return IsFps(fps) && mbps is >= 1 and <= 250;
    }

    public static bool IsFps(int fps) => Rates.Contains(fps);

    public static bool IsCodec(string? codec) => Codecs.Contains(codec ?? "");

    public static bool IsValidAudio(int sampleRate, int channels, int kbps) =>
        sampleRate is 44100 or 48000 && channels is 1 or 2 && AudioKbps.Contains(kbps);

    /// <summary>The video bitrate in kbps: the reference Mbps scaled by the region's pixels against 1920x1080.</summary>
    public static int Bitrate(int referenceMbps, int width, int height) =>
        (int)Math.Max(1, Math.Round(referenceMbps * 1000d * width * height / (1920 * 1080)));
}

/// <summary>A rectangle of the screen in physical pixels.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height)
{
    /// <summary>At least 2x2: the encoders take even sizes and the session rounds down to them.</summary>
    public bool IsValid => Width >= 2 && Height >= 2;
}

public enum RecordingState
{
    Idle,
    Starting,
    Recording,
    Pausing,
    Paused,
    Resuming,
    Lost,
    Reconnecting,
    Stopping,
}

/// <summary>One move of the recording state machine.</summary>
public sealed class RecordingStateChange(RecordingState from, RecordingState to) : EventArgs
{
    public RecordingState From { get; } = from;
    public RecordingState To { get; } = to;
}
