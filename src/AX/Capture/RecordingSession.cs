namespace AX.Capture;

/// <summary>One recording, made of segments recorded with the bundled ffmpeg and WASAPI audio.</summary>
public sealed class RecordingSession : IDisposable
{
    public void Reset() => throw new NotImplementedException();
    public Task<IReadOnlyList<string>> StartSegmentAsync(ScreenRegion region, RecordingOptions options, string finalPath) => throw new NotImplementedException();
    public Task<IReadOnlyList<string>> StopSegmentAsync(bool final) => throw new NotImplementedException();
    public Task<(string Path, IReadOnlyList<string> Warnings)> FinishAsync() => throw new NotImplementedException();
    public bool SegmentOpen => throw new NotImplementedException();
    public bool VideoAlive => throw new NotImplementedException();
    public string? VideoError => throw new NotImplementedException();
    public (bool Fatal, string Message) Diagnose() => throw new NotImplementedException();
    public long RecordedBytes => throw new NotImplementedException();
    public long? FreeBytes => throw new NotImplementedException();
    public long SaveRoomBytes => throw new NotImplementedException();
    public string Backend => throw new NotImplementedException();
    public string? FallbackReason => throw new NotImplementedException();
    public bool AudioFailed => throw new NotImplementedException();
    public bool CaptureLost => throw new NotImplementedException();
    public string? CaptureLostReason => throw new NotImplementedException();
    public bool Follow(ScreenRegion region) => throw new NotImplementedException();
    public bool PauseInPlace() => throw new NotImplementedException();
    public bool ResumeInPlace(ScreenRegion region) => throw new NotImplementedException();
    public bool PausedInPlace => throw new NotImplementedException();
    public bool CanBridge => throw new NotImplementedException();
    public bool Bridging => throw new NotImplementedException();
    public Task BridgeAsync() => throw new NotImplementedException();
    public TimeSpan BridgeAge => throw new NotImplementedException();
    public Task<bool> ReopenVideoAsync(ScreenRegion region) => throw new NotImplementedException();
    public static bool HasOrphans(string directory) => throw new NotImplementedException();
    public static Task<IReadOnlyList<string>> RecoverOrphansAsync(string directory, List<string> problems) => throw new NotImplementedException();
    public static long FreeSpace(string directory) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
