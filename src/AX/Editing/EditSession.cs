namespace AX.Editing;

/// <summary>A project before and after one change.</summary>
public sealed class ProjectChange(Project before, Project after) : EventArgs
{
    public Project Before { get; } = before;
    public Project After { get; } = after;
}

/// <summary>The open edit of one video, with undo and redo.</summary>
public sealed class EditSession
{
    public static EditSession FromVideo(string path, MediaProbe probe, string? name = null, FrameRate? rate = null,
        RecordingOptions? profile = null, string? audioSource = null) => throw new NotImplementedException();

    public Project Project => throw new NotImplementedException();
    public event EventHandler<ProjectChange>? Changed;
    public EditResult Do(EditCommand command) => throw new NotImplementedException();
    public bool Undo() => throw new NotImplementedException();
    public bool Redo() => throw new NotImplementedException();
    public bool CanUndo => throw new NotImplementedException();
    public bool CanRedo => throw new NotImplementedException();
    public string? UndoLabel => throw new NotImplementedException();
    public string? RedoLabel => throw new NotImplementedException();
    public bool IsDirty => throw new NotImplementedException();
    public string? FirstVideo => throw new NotImplementedException();
}
