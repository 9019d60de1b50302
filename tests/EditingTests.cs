/*
 * Drives EditSession with frame-based edit commands on an in-memory project, checking clip layout
 * through ProjectQueries and the undo and redo stack. Do returns a result whose Refusal is null on
 * success. A refused or no-op edit keeps the same Project instance, so Assert.Same shows nothing
 * changed and no step was recorded. Undo and redo restore the exact earlier Project objects, not
 * rebuilt copies.
 */
namespace Zendevan.Tests;

public class EditingTests
{
    // A 3 s source at 30 fps: 90 frames, video v1 linked with audio a1.
    private static EditSession Open(bool audio = true) =>
        EditSession.FromVideo(Path.Combine(Path.GetTempPath(), "clip.mp4"), new MediaProbe(3, true, 30, audio, null));

    /// <summary>
    /// Index i is the clip's position within the first track of that kind.
    /// </summary>
    private static Clip Video(EditSession s, int i) => ProjectQueries.FirstTrack(s.Project, TrackKind.Video)!.Clips[i];
    private static Clip Audio(EditSession s, int i) => ProjectQueries.FirstTrack(s.Project, TrackKind.Audio)!.Clips[i];

    [Fact]
    public void SplitThenDeleteLeavesGapAndUndoRedoRestoreExactProjects()
    {
        var s = Open();
        Assert.Equal(Path.Combine(Path.GetTempPath(), "clip.mp4"), s.FirstVideo);
        Assert.Equal(90, ProjectQueries.SequenceLength(s.Project));
        var opened = s.Project;
        var changes = new List<ProjectChange>();
        s.Changed += (_, c) => changes.Add(c);
        // Splitting v1 at frame 30 gives right pieces that start at 30, last 60 and read from
        // source frame 30. The video and audio right halves stay linked to each other but not to
        // v1.
        Assert.Null(s.Do(new SplitClips(["v1"], 30, true)).Refusal);
        var split = s.Project;
        var (right, rightAudio) = (Video(s, 1), Audio(s, 1));
        Assert.Equal((30L, 60L, 30L), (right.Start, right.Length, ((MediaClip)right).In));
        Assert.Equal([right.Id, rightAudio.Id], ProjectQueries.LinkGroup(s.Project, right.Id).Select(c => c.Id));
        Assert.DoesNotContain(right.Id, ProjectQueries.WithLinked(s.Project, ["v1"]));
        // After the split v1 ends at 30, so frame 60 lies outside it and the split is refused.
        Assert.NotNull(s.Do(new SplitClips(["v1"], 60, true)).Refusal);

        // The deletion leaves a gap: the right halves keep their start, and the sequence length
        // stays 90.
        s.Do(new DeleteClips(["v1"], false, true));
        Assert.Equal([right, rightAudio], s.Project.Tracks.SelectMany(t => t.Clips));
        Assert.Equal(90, ProjectQueries.SequenceLength(s.Project));
        Assert.Empty(ProjectQueries.ClipsAt(s.Project, 10, false));
        Assert.Equal(2, ProjectQueries.ClipsAt(s.Project, 30, false).Count);
        Assert.Empty(ProjectQueries.ClipsAt(s.Project, 90, false));
        // At frame 90, the end of the clips, ClipsAt finds them only when the flag is true.
        Assert.Equal(2, ProjectQueries.ClipsAt(s.Project, 90, true).Count);
        Assert.Equal((0L, 90L), ProjectQueries.ExportRange(s.Project, true));

        var deleted = s.Project;
        // Each step carries a label, and RedoLabel is null while there is nothing to redo.
        Assert.Equal(("클립 빼기", (string?)null), (s.UndoLabel, s.RedoLabel));
        Assert.True(s.Undo());
        Assert.Same(split, s.Project);
        Assert.Equal(("자르기", "클립 빼기"), (s.UndoLabel, s.RedoLabel));
        Assert.True(s.Undo());
        Assert.Same(opened, s.Project);
        // Back at the opened project, the session is not dirty and has nothing left to undo.
        Assert.False(s.IsDirty || s.Undo());
        Assert.True(s.Redo() && s.Redo());
        Assert.Same(deleted, s.Project);
        Assert.True(s.IsDirty && !s.CanRedo);
        // Six events are counted: two edits, two undos and two redos.
        Assert.Equal(6, changes.Count);
        Assert.Same(deleted, changes[^1].After);
    }

    [Fact]
    public void TrimStopsAtSourceEndsAndNeighbours()
    {
        var s = Open();
        s.Do(new MoveClips(["v1"], 10, 0, true));
        var before = s.Project;
        // Head cannot reach before the source's first frame, tail not past its last.
        Assert.Same(before, new TrimClip("v1", ClipEdge.Head, 2, false, true).Apply(before).Project);
        Assert.Same(before, new TrimClip("v1", ClipEdge.Tail, 200, false, true).Apply(before).Project);
        s.Do(new TrimClip("v1", ClipEdge.Head, 25, false, true));
        // The linked audio follows the head trim to 25: it starts at 25, reads from source frame
        // 15 and lasts 90 - 15 = 75.
        Assert.Equal((25L, 75L, 15L), (Audio(s, 0).Start, Audio(s, 0).Length, ((MediaClip)Audio(s, 0)).In));
        s.Do(new TrimClip("v1", ClipEdge.Head, 0, false, true));
        Assert.Equal((10L, 0L), (Video(s, 0).Start, ((MediaClip)Video(s, 0)).In));
        Assert.Equal("다듬기", s.UndoLabel);

        s.Do(new SplitClips(["v1"], 50, true));
        var right = Video(s, 1);
        // v1 now ends at 50, where the right piece begins, so that neighbour stops its tail from
        // reaching 70.
        Assert.Same(s.Project, new TrimClip("v1", ClipEdge.Tail, 70, false, true).Apply(s.Project).Project);
        // Trimming the right piece's tail to its own start would leave a length of 0, and the
        // refusal text names that 0.
        var zero = new TrimClip(right.Id, ClipEdge.Tail, 50, false, true).Apply(s.Project);
        Assert.Same(s.Project, zero.Project);
        Assert.Contains("0", zero.Refusal);
    }

    [Fact]
    public void LinkedMoveCarriesAudioAndIsRefusedBeforeZeroOrOntoAClip()
    {
        var s = Open();
        s.Do(new MoveClips(["v1"], 15, 0, true));
        Assert.Equal((15L, 15L), (Video(s, 0).Start, Audio(s, 0).Start));
        var before = s.Project;
        // A move of -16 would put the clips at -1, before frame 0.
        Assert.NotNull(s.Do(new MoveClips(["v1"], -16, 0, true)).Refusal);
        s.Do(new SplitClips(["v1"], 40, true));
        // Moving the right piece 10 frames earlier would overlap the left piece. The refusal adds
        // no step, so the split's label is still on top.
        Assert.NotNull(s.Do(new MoveClips([Video(s, 1).Id], -10, 0, true)).Refusal);
        Assert.Equal("자르기", s.UndoLabel);
        s.Undo();
        Assert.Same(before, s.Project);
        Assert.Equal("옮기기", s.UndoLabel);
    }

    [Fact]
    public void MarksAndLoopRangeFillOrWaitForTheirEnds()
    {
        var s = Open(audio: false);
        Assert.Empty(ProjectQueries.FirstTrack(s.Project, TrackKind.Audio)!.Clips);
        s.Do(new SetMarks(10, null));
        Assert.Equal((10L, 90L), ProjectQueries.MarkedRange(s.Project));
        // A null clears a mark instead of keeping it, so the earlier in mark of 10 is gone.
        s.Do(new SetMarks(null, 40));
        Assert.Equal((0L, 40L), ProjectQueries.MarkedRange(s.Project));
        Assert.Equal("구간", s.UndoLabel);
        s.Do(new SetLoopRange(5, null));
        Assert.Null(ProjectQueries.LoopRange(s.Project));
        s.Do(new SetLoopRange(20, 5));
        // LoopRange stays null until both ends are set with in before out, yet the reversed values
        // are stored as given.
        Assert.Null(ProjectQueries.LoopRange(s.Project));
        Assert.Equal((20L, 5L), (s.Project.Marks.LoopIn!.Value, s.Project.Marks.LoopOut!.Value));
        s.Do(new SetLoopRange(5, 20));
        Assert.Equal((5L, 20L), ProjectQueries.LoopRange(s.Project));
        Assert.Equal("반복 구간", s.UndoLabel);
        // Setting what is already set adds no undo step.
        s.Do(new SetLoopRange(5, 20));
        // Because the repeat added no step, one Undo returns to the loop state of 5 with no out.
        s.Undo();
        Assert.Null(ProjectQueries.LoopRange(s.Project));
    }
}
