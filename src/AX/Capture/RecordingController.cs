namespace AX.Capture;

/// <summary>The recording state machine with its loss window and reconnect timing.</summary>
public sealed class RecordingController
{
    public static readonly TimeSpan LostPause = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan ReconnectSettle = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ReconnectRetry = TimeSpan.FromSeconds(3);

    /// <summary>How long capture may be lost before the segment is given up as lost.</summary>
    private static readonly TimeSpan LostGrace = TimeSpan.FromSeconds(2);
    private const int MaxLosses = 4;
    private const int MaxReconnectFailures = 5;

    private DateTime _openedAt;
    private DateTime? _lostSince;
    private int _losses;
    private DateTime _reconnectAt;
    private int _reconnectFailures;

    public RecordingState State { get; private set; }
    public bool IsRecording => State != RecordingState.Idle;
    public bool IsPaused => State is RecordingState.Paused or RecordingState.Lost;
    public bool IsBusy => State is RecordingState.Starting or RecordingState.Pausing or RecordingState.Resuming
        or RecordingState.Reconnecting or RecordingState.Stopping;
    public event EventHandler<RecordingStateChange>? Changed;

    /// <summary>Enters a transition state, only from a state that transition may leave.</summary>
    public bool TryEnter(RecordingState transition)
    {
        var allowed = transition switch
        {
            RecordingState.Starting => State == RecordingState.Idle,
            RecordingState.Pausing => State == RecordingState.Recording,
            RecordingState.Resuming => State is RecordingState.Paused or RecordingState.Lost,
            RecordingState.Reconnecting => State == RecordingState.Lost,
            RecordingState.Stopping => State is RecordingState.Recording or RecordingState.Paused or RecordingState.Lost,
            _ => false,
        };
        if (!allowed) return false;
        // A new recording starts with no losses counted.
        if (transition == RecordingState.Starting) _losses = 0;
        MoveTo(transition, nameof(TryEnter));
        return true;
    }

    /// <summary>Sets the state and raises Changed, even when the state stays the same; reason names the caller.</summary>
    public void MoveTo(RecordingState state, string reason)
    {
        var from = State;
        State = state;
        Changed?.Invoke(this, new RecordingStateChange(from, state));
    }

    public void SegmentOpened(DateTime now)
    {
        _openedAt = now;
        _lostSince = null;
        _reconnectFailures = 0;
    }

    /// <summary>True once capture has been lost without a break for longer than a short grace.</summary>
    public bool LostTooLong(bool lost, DateTime now)
    {
        if (!lost)
        {
            _lostSince = null;
            return false;
        }
        _lostSince ??= now;
        return now - _lostSince.Value > LostGrace;
    }

    /// <summary>
    /// Counts one loss: true keeps waiting for the screen (Lost), false gives up into Paused once
    /// losses come too often. A segment that ran for LostPause or longer starts the count afresh.
    /// </summary>
    public bool CountLoss(DateTime now)
    {
        if (now - _openedAt >= LostPause) _losses = 0;
        return ++_losses <= MaxLosses;
    }

    public bool ReconnectDue(DateTime now) => State == RecordingState.Lost && now >= _reconnectAt;

    public void PostponeReconnect(DateTime until) => _reconnectAt = until;

    /// <summary>Counts one failed reconnect: true while attempts may go on, false once the limit is reached.</summary>
    public bool CountReconnectFailure() => ++_reconnectFailures < MaxReconnectFailures;
}
