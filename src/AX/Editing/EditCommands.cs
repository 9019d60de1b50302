namespace AX.Editing;

/// <summary>What a command made: the new project, or the same one and a refusal for the status line.</summary>
public sealed record EditResult(Project Project, string? Refusal = null);

/// <summary>One undoable edit of a project.</summary>
public abstract class EditCommand
{
    public abstract string Label { get; }
    public abstract EditResult Apply(Project project);
}

public sealed class SetLoopRange(long? loopIn, long? loopOut) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}

public sealed class SetMarks(long? markIn, long? markOut) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}

public sealed class SplitClips(IReadOnlyList<string> ids, long at, bool linked) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}

public sealed class DeleteClips(IReadOnlyList<string> ids, bool ripple, bool linked) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}

public sealed class TrimClip(string id, ClipEdge edge, long frame, bool ripple, bool linked) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}

public sealed class MoveClips(IReadOnlyList<string> ids, long delta, int trackDelta, bool linked) : EditCommand
{
    public override string Label => throw new NotImplementedException();
    public override EditResult Apply(Project project) => throw new NotImplementedException();
}
