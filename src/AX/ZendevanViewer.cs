using System.Windows;

namespace AX;

/// <summary>Plays the project as edited: the source under the playhead, gaps black and silent.</summary>
public sealed class ZendevanViewer : FrameworkElement
{
    public long Position => throw new NotImplementedException();
    public long Length => throw new NotImplementedException();
    public FrameRate Rate => throw new NotImplementedException();
    public bool IsPlaying => throw new NotImplementedException();
    public Func<string?>? PlayBlock { get; set; }
    public event EventHandler<long>? PositionChanged;
    public event EventHandler? PlaybackChanged;
    public event EventHandler<string>? Notice;
    public void SetProject(Project? project) => throw new NotImplementedException();
    public void Play(long from, long to, bool loop) => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Seek(long frame) => throw new NotImplementedException();
    public void Hold(bool on) => throw new NotImplementedException();
    public void Release() => throw new NotImplementedException();
    public static string Clock(double seconds) => throw new NotImplementedException();
}
