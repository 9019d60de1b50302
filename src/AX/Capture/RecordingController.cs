namespace AX.Capture;

/// <summary>The recording state machine with its loss window and reconnect timing.</summary>
public sealed class RecordingController
{
    public static readonly TimeSpan LostPause = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan ReconnectSettle = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ReconnectRetry = TimeSpan.FromSeconds(3);

    public RecordingState State => throw new NotImplementedException();
    public bool IsRecording => throw new NotImplementedException();
    public bool IsPaused => throw new NotImplementedException();
    public bool IsBusy => throw new NotImplementedException();
    public event EventHandler<RecordingStateChange>? Changed;
    public bool TryEnter(RecordingState transition) => throw new NotImplementedException();
    public void MoveTo(RecordingState state, string reason) => throw new NotImplementedException();
    public void SegmentOpened(DateTime now) => throw new NotImplementedException();
    public bool LostTooLong(bool lost, DateTime now) => throw new NotImplementedException();
    public bool CountLoss(DateTime now) => throw new NotImplementedException();
    public bool ReconnectDue(DateTime now) => throw new NotImplementedException();
    public void PostponeReconnect(DateTime until) => throw new NotImplementedException();
    public bool CountReconnectFailure() => throw new NotImplementedException();
}
