/*
 * Checks ExplorerLook.List, which keeps the file kinds a cleaned ZendevanExplorerLook allows and
 * orders them newest first, and Clean, which brings out-of-range look settings back into range.
 */
namespace Zendevan.Tests;

public class ExplorerTests
{
    [Fact]
    public void ListsVideosAndImagesNewestFirstWithoutWorkFilesOrHiddenClips()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-explorer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var now = DateTime.UtcNow;
        var names = new[] { "old.mp4", "shot.PNG", "take.rec.mp4", "take.rec.sys.wav", "note.txt", "new.mkv", "gone.mp4" };
        for (var i = 0; i < names.Length; i++)
        {
            var file = Path.Combine(folder, names[i]);
            File.WriteAllText(file, "x");
            // Each file is a minute newer than the one before it, so the expected order is the
            // reverse of names with the dropped files left out.
            File.SetLastWriteTimeUtc(file, now.AddMinutes(i));
        }
        // The set ignores case, so GONE.mp4 hides gone.mp4.
        var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(folder, "GONE.mp4") };

        string[] Listed(ZendevanExplorerLook look) =>
            ExplorerLook.List(folder, look.Clean(), hidden).Select(f => f.Name).ToArray();

        // Recording work files, the .txt file and the hidden clip are left out. An uppercase .PNG
        // still counts as an image.
        Assert.Equal(new[] { "new.mkv", "shot.PNG", "old.mp4" }, Listed(new ZendevanExplorerLook()));
        Assert.Equal(new[] { "new.mkv", "old.mp4" }, Listed(new ZendevanExplorerLook(Images: false)));
        Assert.Equal(new[] { "shot.PNG" }, Listed(new ZendevanExplorerLook(Videos: false)));
        // Clean keeps videos on when both kinds are off.
        Assert.Equal(new[] { "new.mkv", "old.mp4" }, Listed(new ZendevanExplorerLook(Images: false, Videos: false)));
    }

    [Fact]
    public void CleanKeepsTileSizeInRange()
    {
        // NaN falls back to 120, and other sizes are clamped to the range 72 to 240.
        Assert.Equal(120, new ZendevanExplorerLook(TileSize: double.NaN).Clean().TileSize);
        Assert.Equal(240, new ZendevanExplorerLook(TileSize: 5000).Clean().TileSize);
        Assert.Equal(72, new ZendevanExplorerLook(TileSize: 10).Clean().TileSize);
        Assert.Equal(150, new ZendevanExplorerLook(TileSize: 150).Clean().TileSize);
    }
}
