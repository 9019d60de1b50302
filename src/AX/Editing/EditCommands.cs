namespace AX.Editing;

/// <summary>What a command made: the new project, or the same one and a refusal for the status line.</summary>
public sealed record EditResult(Project Project, string? Refusal = null);

/// <summary>One undoable edit of a project.</summary>
public abstract class EditCommand
{
    public abstract string Label { get; }
    public abstract EditResult Apply(Project project);

    /// <summary>The project with each track's clips replaced by what pick gives for it, kept in start order.</summary>
    protected static Project Rebuild(Project project, Func<Track, IEnumerable<Clip>> pick) =>
        project with { Tracks = project.Tracks.Select(t => t with { Clips = pick(t).OrderBy(c => c.Start).ToList() }).ToList() };

    /// <summary>The named clips, with their linked partners when linked.</summary>
    protected static HashSet<string> Targets(Project project, IReadOnlyList<string> ids, bool linked) =>
        (linked ? ProjectQueries.WithLinked(project, ids) : ids).ToHashSet(StringComparer.Ordinal);

    protected static bool Any(Project project, HashSet<string> ids) => ids.Any(id => ProjectQueries.FindClip(project, id) is not null);

    /// <summary>The project with new marks; the same project when they do not change.</summary>
    protected static EditResult Marked(Project project, Marks marks) =>
        new(project.Marks == marks ? project : project with { Marks = marks });

    protected static string NewId() => Guid.NewGuid().ToString("N")[..12];
}

public sealed class SetLoopRange(long? loopIn, long? loopOut) : EditCommand
{
    public override string Label => "반복 구간";
    public override EditResult Apply(Project project) => Marked(project, project.Marks with { LoopIn = loopIn, LoopOut = loopOut });
}

public sealed class SetMarks(long? markIn, long? markOut) : EditCommand
{
    public override string Label => "구간";
    public override EditResult Apply(Project project) => Marked(project, project.Marks with { In = markIn, Out = markOut });
}

/// <summary>Cuts each clip that spans <c>at</c> into two; the right parts get new ids and links of their own.</summary>
public sealed class SplitClips(IReadOnlyList<string> ids, long at, bool linked) : EditCommand
{
    public override string Label => "자르기";

    public override EditResult Apply(Project project)
    {
        var targets = Targets(project, ids, linked);
        targets.RemoveWhere(id => ProjectQueries.FindClip(project, id) is not MediaClip c || at <= c.Start || at >= c.End);
        if (targets.Count == 0) return new(project, "자를 클립이 없습니다 · 재생헤드를 클립 안에 두세요");
        // Right parts of clips that shared a link share one new link, so they stay together.
        var links = new Dictionary<string, string>();
        return new(Rebuild(project, t => t.Clips.SelectMany(c => c is MediaClip m && targets.Contains(m.Id)
            ? new Clip[]
            {
                m with { Length = at - m.Start },
                m with
                {
                    Id = NewId(), Start = at, Length = m.End - at, In = m.In + at - m.Start,
                    Link = m.Link is null ? null : links.TryGetValue(m.Link, out var l) ? l : links[m.Link] = NewId(),
                },
            }
            : [c])));
    }
}

/// <summary>Takes clips out and leaves their gap; with ripple the later clips on each track close it.</summary>
public sealed class DeleteClips(IReadOnlyList<string> ids, bool ripple, bool linked) : EditCommand
{
    public override string Label => "클립 빼기";

    public override EditResult Apply(Project project)
    {
        var targets = Targets(project, ids, linked);
        if (!Any(project, targets)) return new(project, "뺄 클립이 없습니다");
        return new(Rebuild(project, t => t.Clips.Where(c => !targets.Contains(c.Id)).Select(c => !ripple ? c
            : c with { Start = c.Start - t.Clips.Where(r => targets.Contains(r.Id) && r.End <= c.Start).Sum(r => r.Length) })));
    }
}

/// <summary>
/// Moves a clip's head or tail to a frame. The move stops at the source's ends, at frame 0 and at the
/// neighbouring clips of every clip it moves; a trim that stops where it was gives back the same project.
/// </summary>
public sealed class TrimClip(string id, ClipEdge edge, long frame, bool ripple, bool linked) : EditCommand
{
    public override string Label => "다듬기";

    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, id) is not { } clip) return new(project, "다듬을 클립이 없습니다");
        var ids = (linked ? ProjectQueries.LinkGroup(project, id) : [clip]).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var head = edge == ClipEdge.Head;
        var delta = frame - (head ? clip.Start : clip.End);
        foreach (var t in project.Tracks)
            foreach (var c in t.Clips.OfType<MediaClip>().Where(c => ids.Contains(c.Id)))
            {
                if (head) delta = Math.Max(delta, Math.Max(-c.In,
                    t.Clips.Where(o => o.End <= c.Start).Select(o => o.End).DefaultIfEmpty(0).Max() - c.Start));
                else delta = Math.Min(delta, Math.Min(c.SourceLength - c.In - c.Length,
                    t.Clips.Where(o => o.Start >= c.End).Select(o => o.Start).DefaultIfEmpty(long.MaxValue).Min() - c.End));
                if ((head ? c.Length - delta : c.Length + delta) <= 0) return new(project, "클립 길이가 0이 됩니다 · 더 줄일 수 없습니다");
            }
        if (delta == 0) return new(project);
        return new(Rebuild(project, t => t.Clips.Select(c => c is not MediaClip m || !ids.Contains(m.Id) ? c
            : head ? m with { Start = m.Start + delta, In = m.In + delta, Length = m.Length - delta }
            : m with { Length = m.Length + delta })));
    }
}

/// <summary>Moves clips along their tracks; refused before frame 0 or onto another clip.</summary>
public sealed class MoveClips(IReadOnlyList<string> ids, long delta, int trackDelta, bool linked) : EditCommand
{
    public override string Label => "옮기기";

    public override EditResult Apply(Project project)
    {
        var targets = Targets(project, ids, linked);
        if (!Any(project, targets)) return new(project, "옮길 클립이 없습니다");
        var moved = Rebuild(project, t => t.Clips.Select(c => targets.Contains(c.Id) ? c with { Start = c.Start + delta } : c));
        if (moved.Tracks.Any(t => t.Clips.Any(c => c.Start < 0)))
            return new(project, "0초보다 앞으로 옮길 수 없습니다");
        // Clips are in start order, so any overlap shows between neighbours.
        if (moved.Tracks.Any(t => t.Clips.Zip(t.Clips.Skip(1)).Any(p => p.First.End > p.Second.Start)))
            return new(project, "다른 클립 위로 옮길 수 없습니다 · 틈으로 옮기세요");
        return new(moved);
    }
}
