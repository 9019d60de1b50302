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
    int AudioKbps);

/// <summary>A named quality: frame rate and the bitrate a 1920x1080 region gets.</summary>
public sealed record QualityPreset(string Id, int Fps, int ReferenceMbps)
{
    public override string ToString() => throw new NotImplementedException();
}

/// <summary>The presets, codecs and audio formats a recording may use.</summary>
public static class EncodingProfile
{
    public static IReadOnlyList<QualityPreset> Presets => throw new NotImplementedException();
    public static QualityPreset? Find(string? id) => throw new NotImplementedException();
    public static QualityPreset UserPreset(int fps, int mbps) => throw new NotImplementedException();
    public static bool TryReadUserPreset(string? id, out int fps, out int mbps) => throw new NotImplementedException();
    public static bool IsFps(int fps) => throw new NotImplementedException();
    public static bool IsCodec(string? codec) => throw new NotImplementedException();
    public static bool IsValidAudio(int sampleRate, int channels, int kbps) => throw new NotImplementedException();
    public static int Bitrate(int referenceMbps, int width, int height) => throw new NotImplementedException();
}

/// <summary>A rectangle of the screen in physical pixels.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height)
{
    public bool IsValid => throw new NotImplementedException();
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
