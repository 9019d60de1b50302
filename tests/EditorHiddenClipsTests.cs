/*
 * Checks EditorHiddenClips.Read against a folder's axe.json, whose hiddenClips value is a JSON
 * array stored inside a JSON string.
 */
namespace Zendevan.Tests;

public class EditorHiddenClipsTests
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-hidden-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void ReadsIdsSkippingBlanksAndMatchesAnyCase()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "axe.json"), """{"hiddenClips":"[\"C:\\\\Rec\\\\A.mp4\",\" \",\"\"]"}""");
        var clips = EditorHiddenClips.Read(folder);
        Assert.Single(clips);
        // Blank and whitespace entries are dropped, and the returned set compares paths ignoring
        // case.
        Assert.Contains(@"c:\rec\a.MP4", clips);
    }

    [Fact]
    public void BadFileGivesEmptySetAndRewrittenFileIsReadAgain()
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, "axe.json");
        File.WriteAllText(file, "not json");
        Assert.Empty(EditorHiddenClips.Read(folder));
        File.WriteAllText(file, """{"hiddenClips":"[\"one.mp4\",\"two.mp4\"]"}""");
        // The write time is moved forward so it differs from the time seen by the earlier read.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
        Assert.Equal(2, EditorHiddenClips.Read(folder).Count);
    }
}
