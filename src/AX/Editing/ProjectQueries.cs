namespace AX.Editing;

/// <summary>Questions the editor and timeline ask of a project.</summary>
public static class ProjectQueries
{
    public static long SequenceLength(Project project) => throw new NotImplementedException();
    public static Track? FirstTrack(Project project, TrackKind kind) => throw new NotImplementedException();
    public static Clip? FindClip(Project project, string id) => throw new NotImplementedException();
    public static IReadOnlyList<(Track Track, Clip Clip)> ClipsAt(Project project, long frame, bool atEnd) => throw new NotImplementedException();
    public static IReadOnlyList<Clip> LinkGroup(Project project, string id) => throw new NotImplementedException();
    public static IReadOnlyList<string> WithLinked(Project project, IReadOnlyList<string> ids) => throw new NotImplementedException();
    public static (long Start, long End)? LoopRange(Project project) => throw new NotImplementedException();
    public static (long From, long To) MarkedRange(Project project) => throw new NotImplementedException();
    public static (long From, long To) ExportRange(Project project, bool fromStart) => throw new NotImplementedException();
}
