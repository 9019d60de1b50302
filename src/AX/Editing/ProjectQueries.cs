namespace AX.Editing;

/// <summary>Questions the editor and timeline ask of a project.</summary>
public static class ProjectQueries
{
    private static IEnumerable<Clip> Clips(Project project) => project.Tracks.SelectMany(t => t.Clips);

    /// <summary>The end of the last clip on any track; 0 for a project without clips.</summary>
    public static long SequenceLength(Project project) => Clips(project).Select(c => c.End).DefaultIfEmpty(0).Max();

    public static Track? FirstTrack(Project project, TrackKind kind) => project.Tracks.FirstOrDefault(t => t.Kind == kind);

    public static Clip? FindClip(Project project, string id) => Clips(project).FirstOrDefault(c => c.Id == id);

    /// <summary>The clips under a frame (Start &lt;= frame &lt; End); with atEnd a clip ending at the frame counts too.</summary>
    public static IReadOnlyList<(Track Track, Clip Clip)> ClipsAt(Project project, long frame, bool atEnd) =>
        project.Tracks.SelectMany(t => t.Clips.Where(c => c.Start <= frame && (frame < c.End || atEnd && frame == c.End)).Select(c => (t, c)))
            .ToList();

    /// <summary>The clip and every clip sharing its link; empty when the id is not in the project.</summary>
    public static IReadOnlyList<Clip> LinkGroup(Project project, string id) => FindClip(project, id) switch
    {
        MediaClip { Link: { } link } => Clips(project).Where(c => c is MediaClip m && m.Link == link).ToList(),
        { } clip => [clip],
        null => [],
    };

    /// <summary>The ids and the ids of their linked partners, each once.</summary>
    public static IReadOnlyList<string> WithLinked(Project project, IReadOnlyList<string> ids) =>
        ids.Concat(ids.SelectMany(id => LinkGroup(project, id)).Select(c => c.Id)).Distinct().ToList();

    /// <summary>The loop range once both ends are set and the start lies before the end.</summary>
    public static (long Start, long End)? LoopRange(Project project) =>
        project.Marks is { LoopIn: { } start, LoopOut: { } end } && start < end ? (start, end) : null;

    /// <summary>The export range; a missing In is 0 and a missing Out the sequence's end.</summary>
    public static (long From, long To) MarkedRange(Project project) =>
        (project.Marks.In ?? 0, project.Marks.Out ?? SequenceLength(project));

    /// <summary>The whole sequence, from 0 or from the first clip's start.</summary>
    public static (long From, long To) ExportRange(Project project, bool fromStart) =>
        (fromStart ? 0 : Clips(project).Select(c => c.Start).DefaultIfEmpty(0).Min(), SequenceLength(project));
}
