namespace AX;

/// <summary>What a capture session is grabbing.</summary>
public enum CaptureTarget
{
    /// <summary>
    /// Frame is first, so a default CaptureTarget is Frame.
    /// </summary>
    Frame,
    Screen,
    Window,
}
