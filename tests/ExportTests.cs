/*
 * Runs real exports through ExportFlow on a 2 s NTSC-rate clip made by ffmpeg, then checks the
 * output with ffprobe and by sampling frame brightness. Edits are made through EditSession as in
 * the editor, and the request carries the export range in sequence frames. A progress sink either
 * records how far the export got or cancels it, and the cancel test checks that nothing is left
 * behind.
 */
namespace Zendevan.Tests;

public class ExportTests
{
    /// <summary>
    /// Forwards Report calls to a delegate, so a test can record progress or react to it.
    /// </summary>
    private sealed class Sink(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    // A 2 s, NTSC-rate (30000/1001) source with sound (60 frames) in a new folder, opened as the editor opens it.
    private static (string Folder, EditSession Session) Source()
    {
        ToolLinks.Ensure();
        var folder = Path.Combine(Path.GetTempPath(), "zd-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "src.mp4");
        ToolLinks.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=176x144:rate=30000/1001:duration=2", "-f", "lavfi",
            "-i", "sine=duration=2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path);
        return (folder, EditSession.FromVideo(path, new MediaProbe(2, true, 30000 / 1001.0, true, null)));
    }

    // As ZendevanEditor.RequestFor builds it (that type is WPF and cannot load here).
    private static ProjectExportRequest Request(Project project, long from, long to, string output) =>
        new(project, from, to, output, false, null, false,
            new TimecodeOptions(false, TimecodeFont.Monospace, "Consolas", 34, TimecodePlace.BottomRight, TimecodeRate.Full, 30,
                "#FFFFFF", 100, true, true), null, null);

    /// <summary>
    /// Scaling one frame to a single gray pixel gives that frame's average brightness as a value
    /// from 0 to 255.
    /// </summary>
    private static int Luma(string file, double at, string folder)
    {
        var raw = Path.Combine(folder, "frame.gray");
        ToolLinks.Run("ffmpeg", "-v", "error", "-y", "-ss", at.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", file,
            "-frames:v", "1", "-vf", "scale=1:1,format=gray", "-f", "rawvideo", raw);
        var value = File.ReadAllBytes(raw)[0];
        File.Delete(raw);
        return value;
    }

    [Fact]
    public async Task SplitAndDeletedClipExportsTheMarkedRangeWithItsGap()
    {
        var (folder, s) = Source();
        s.Do(new SplitClips(["v1"], 15, true));
        s.Do(new SplitClips([ProjectQueries.ClipsAt(s.Project, 20, false)[0].Clip.Id], 30, true));
        // Splitting at 15 and 30 and then deleting the piece found at frame 20 leaves a gap from
        // 15 to 30.
        s.Do(new DeleteClips([ProjectQueries.ClipsAt(s.Project, 20, false)[0].Clip.Id], false, true));
        // The range 5 to 45 spans 40 frames, about 1.33 s at 29.97 fps, which is the duration
        // checked below.
        s.Do(new SetMarks(5, 45));
        var (from, to) = ProjectQueries.MarkedRange(s.Project);
        // The output is named after the source with a -trim suffix and the first free number, here
        // src-trim1.mp4.
        var output = ExportFlow.NextTrimPath(s.FirstVideo!, folder, false, ".mp4");
        double done = 0;
        var saved = false;
        var outcome = await ExportFlow.RunAsync(null, Request(s.Project, from, to, output), _ => { },
            new Sink(p => done = Math.Max(done, p)), new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token, () => saved = true);

        Assert.True(outcome.Output == output, outcome.Status);
        Assert.Equal(["src-trim1.mp4", "src.mp4"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var duration = double.Parse(ToolLinks.Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output),
            System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(duration, 40 / 29.97 - 0.08, 40 / 29.97 + 0.08);
        Assert.Contains("audio", ToolLinks.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", output));
        // Sequence frames 15-30 were taken out: 0.33-0.83 s of the export is black, the clips around it are not.
        Assert.InRange(Luma(output, 0.6, folder), 0, 20);
        // 0.2 s falls before the gap. 1.2 s is about sequence frame 5 + 36 = 41, inside the last
        // piece.
        Assert.True(Luma(output, 0.2, folder) > 40 && Luma(output, 1.2, folder) > 40);
        // Progress reached past 0.9, the final callback ran, and SaveSpeed holds an entry for
        // libx264 afterwards.
        Assert.True(done > 0.9 && saved && SaveSpeed.Snapshot().ContainsKey("libx264"));
    }

    [Fact]
    public async Task CancelledExportLeavesNoFile()
    {
        var (folder, s) = Source();
        using var cancel = new CancellationTokenSource();
        var output = Path.Combine(folder, "out.mp4");
        // The sink cancels on the first progress report, so the export stops partway through.
        var outcome = await ExportFlow.RunAsync(null, Request(s.Project, 0, 50, output), _ => { },
            new Sink(_ => cancel.Cancel()), cancel.Token);
        Assert.Null(outcome.Output);
        Assert.Contains("멈췄", outcome.Status);
        // A cancel while the picture size is still being read stops the same way.
        outcome = await ExportFlow.RunAsync(null, Request(s.Project, 0, 50, output), _ => { }, new Sink(_ => { }), new CancellationToken(true));
        Assert.Contains("멈췄", outcome.Status);
        // Neither run leaves out.mp4 or any other file behind, only the source.
        Assert.Equal([Path.Combine(folder, "src.mp4")], Directory.GetFiles(folder));
    }

    [Fact]
    public void NextTrimPathSkipsTakenNamesAndWorkFiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-trim-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a-trim1.mp4"), "");
        File.WriteAllText(Path.Combine(folder, "a-trim2.rec.sys.wav"), "");
        // Both a-trim1 and a-trim2 are taken, one by a work file, so 3 is picked. Only the target
        // folder is searched, not the source's.
        Assert.Equal(Path.Combine(folder, "a-trim3.mp4"), ExportFlow.NextTrimPath(@"elsewhere/a.mp4", folder, false, ".mp4"));
    }
}
