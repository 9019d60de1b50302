using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AX;

/// <summary>
/// Plays the project as edited: the source frame under the playhead, gaps black and silent.
/// Position and Length are frames of the project's frame rate.
/// </summary>
public sealed class ZendevanViewer : Border
{
    private readonly MediaElement _media = new()
    {
        LoadedBehavior = MediaState.Manual, ScrubbingEnabled = true, Stretch = Stretch.Uniform,
        Visibility = Visibility.Hidden,
    };
    private readonly DispatcherTimer _timer = new();
    private readonly Stopwatch _clock = new();
    private Project? _project;
    private long _position, _from, _to, _started;
    private bool _playing, _loop, _held, _released;
    /// <summary>The clip the media is on; null in a gap or with nothing open.</summary>
    private MediaClip? _shown;
    /// <summary>The file the media holds open.</summary>
    private string? _source;

    public ZendevanViewer()
    {
        Background = Brushes.Black;
        Child = _media;
        _timer.Tick += (_, _) => Advance();
        // A position set while the file was opening may not hold, so it is set again.
        _media.MediaOpened += (_, _) => Show(true);
        _media.MediaFailed += (_, e) => Notice?.Invoke(this, "미리보기를 열지 못했습니다 · " + e.ErrorException.Message);
    }

    public long Position => _position;
    public long Length => _project is null ? 0 : ProjectQueries.SequenceLength(_project);
    public FrameRate Rate => _project?.Sequence.FrameRate ?? FrameRate.Default;
    public bool IsPlaying => _playing;
    /// <summary>Asked before playing: a reason not to play, or null.</summary>
    public Func<string?>? PlayBlock { get; set; }
    public event EventHandler<long>? PositionChanged;
    public event EventHandler? PlaybackChanged;
    public event EventHandler<string>? Notice;

    /// <summary>Shows another project (or none), keeping the position inside its length.</summary>
    public void SetProject(Project? project)
    {
        _project = project;
        if (project is null) Pause();
        // A file the project no longer uses is let go (the list may be about to delete it).
        if (project?.Tracks.SelectMany(t => t.Clips).OfType<MediaClip>().Any(c => c.Source == _source) != true) Close();
        MoveTo(Math.Clamp(_position, 0, Length));
        Show();
    }

    /// <summary>Plays from the position when it lies in from..to, else from `from`, up to `to`; loops when asked.</summary>
    public void Play(long from, long to, bool loop)
    {
        if (PlayBlock?.Invoke() is { } reason) { Notice?.Invoke(this, reason); return; }
        if (_project is null) return;
        if (_held) { Notice?.Invoke(this, "미리보기를 잠시 놓았습니다 · 끝나면 다시 누르세요"); return; }
        (_from, _to, _loop, _playing) = (from, to, loop, true);
        Restart(_position >= from && _position < to ? _position : from);
        _timer.Interval = TimeSpan.FromSeconds(1 / Math.Max(1, Rate.Fps));
        _timer.Start();
        PlaybackChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        if (!_playing) return;
        _playing = false;
        _timer.Stop();
        // The paused frame is lined up with the position.
        Show(true);
        PlaybackChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Goes to a frame inside 0..Length; playing goes on from there.</summary>
    public void Seek(long frame) => Restart(Math.Clamp(frame, 0, Length));

    /// <summary>Lets go of the media file while on (recording or exporting) and opens it again at the position after.</summary>
    public void Hold(bool on)
    {
        on |= _released;
        if (on == _held) return;
        _held = on;
        if (on) { Pause(); Close(); }
        Show(true);
    }

    /// <summary>Lets go of the media for good (the window closed).</summary>
    public void Release()
    {
        _released = true;
        Hold(true);
    }

    /// <summary>"m:ss.ff", or "h:mm:ss.ff" from an hour on.</summary>
    public static string Clock(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time:mm\\:ss\\.ff}" : $"{(int)time.TotalMinutes}:{time:ss\\.ff}";
    }

    private void Restart(long frame)
    {
        _started = frame;
        _clock.Restart();
        MoveTo(frame);
        Show(true);
    }

    /// <summary>A timer tick: the position follows the clock; at `to` it loops or stops.</summary>
    private void Advance()
    {
        var frame = _started + (long)(_clock.Elapsed.TotalSeconds * Rate.Fps);
        if (frame < _to) { MoveTo(frame); Show(); }
        else if (_loop) Restart(_from);
        else { MoveTo(_to); Pause(); }
    }

    private void MoveTo(long frame)
    {
        if (frame == _position) return;
        _position = frame;
        PositionChanged?.Invoke(this, frame);
    }

    /// <summary>
    /// Puts the media on the clip under the position: another clip opens or seeks, the same one
    /// plays on (or seeks when asked); a gap is black and silent.
    /// </summary>
    private void Show(bool seek = false)
    {
        var (clip, audible) = _held ? (null, false) : At(_position);
        _media.IsMuted = !audible;
        _media.Visibility = clip is VideoClip ? Visibility.Visible : Visibility.Hidden;
        if (clip == _shown && !seek) return;
        _shown = clip;
        if (clip is null) { _media.Pause(); return; }
        if (_source != clip.Source) _media.Source = new Uri(_source = clip.Source);
        // At the very end the clip's last frame is shown, not the first one cut away after it.
        _media.Position = TimeSpan.FromSeconds(Rate.ToSeconds(clip.In + Math.Min(_position, clip.End - 1) - clip.Start));
        if (_playing) _media.Play(); else _media.Pause();
    }

    /// <summary>The clip to show at a frame (video before audio) and whether sound is there.</summary>
    private (MediaClip? Clip, bool Audible) At(long frame)
    {
        if (_project is null) return (null, false);
        // At the very end the last frame stays in view.
        var here = ProjectQueries.ClipsAt(_project, Math.Min(frame, Length - 1), false).Select(x => x.Clip).ToList();
        return (here.OfType<VideoClip>().FirstOrDefault() ?? here.OfType<MediaClip>().FirstOrDefault(), here.Any(c => c is AudioClip));
    }

    private void Close()
    {
        _media.Close();
        _media.Source = null;
        _source = null;
        _shown = null;
    }
}
