using System.IO;

namespace AX.Editing;

/// <summary>The project after one change.</summary>
public sealed class ProjectChange(Project after) : EventArgs
{
    public Project After { get; } = after;
}

/// <summary>The open edit of one video, with undo and redo.</summary>
public sealed class EditSession
{
    private readonly Project _opened;
    private readonly Stack<(Project Project, string Label)> _undo = new(), _redo = new();

    private EditSession(Project project) => Project = _opened = project;

    /// <summary>
    /// The one-clip project of a video: the whole source on the video track and, when it has sound, a
    /// linked audio clip on the audio track, at the probed frame rate (else the profile's, else the default).
    /// </summary>
    public static EditSession FromVideo(string path, MediaProbe probe, string? name = null, FrameRate? rate = null,
        RecordingOptions? profile = null, string? audioSource = null)
    {
        var full = Path.GetFullPath(path);
        name ??= Path.GetFileNameWithoutExtension(full);
        var fps = rate ?? (probe.FrameRate is { } f and > 0 ? new FrameRate(f)
            : profile is { } p ? new FrameRate(p.Fps) : FrameRate.Default);
        var length = fps.RoundFrames(probe.Duration);
        var link = probe.HasAudio ? "link1" : null;
        Clip[] audio = probe.HasAudio ? [new AudioClip("a1", name, 0, length, audioSource ?? full, 0, length, link)] : [];
        return new(new Project(new Sequence(fps),
            [new Track(TrackKind.Video, [new VideoClip("v1", name, 0, length, full, 0, length, link)]), new Track(TrackKind.Audio, audio)],
            new Marks()));
    }

    public Project Project { get; private set; }
    public event EventHandler<ProjectChange>? Changed;

    /// <summary>Applies a command; a refusal or a command that changes nothing leaves no undo step.</summary>
    public EditResult Do(EditCommand command)
    {
        var result = command.Apply(Project);
        if (result.Refusal is not null || ReferenceEquals(result.Project, Project)) return result;
        _undo.Push((Project, command.Label));
        _redo.Clear();
        Set(result.Project);
        return result;
    }

    public bool Undo() => Step(_undo, _redo);
    public bool Redo() => Step(_redo, _undo);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.TryPeek(out var step) ? step.Label : null;
    public string? RedoLabel => _redo.TryPeek(out var step) ? step.Label : null;

    /// <summary>True while the project differs from the one opened.</summary>
    public bool IsDirty => Project != _opened;

    /// <summary>The full path of the first video clip's source; the opened one when every video clip is gone.</summary>
    public string? FirstVideo => VideoOf(Project) ?? VideoOf(_opened);

    private static string? VideoOf(Project project) =>
        ProjectQueries.FirstTrack(project, TrackKind.Video)?.Clips.OfType<VideoClip>().MinBy(c => c.Start)?.Source;

    private bool Step(Stack<(Project Project, string Label)> from, Stack<(Project Project, string Label)> to)
    {
        if (!from.TryPop(out var step)) return false;
        to.Push((Project, step.Label));
        Set(step.Project);
        return true;
    }

    private void Set(Project project)
    {
        Project = project;
        Changed?.Invoke(this, new ProjectChange(project));
    }
}
