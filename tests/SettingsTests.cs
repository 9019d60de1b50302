/*
 * Exercises SettingsBook and CommonSettings over JSON files in fresh temp folders. Values set
 * through the API survive a reload, and keys the book does not own stay in the file. A key listed
 * in Dropped disappears when Write omits it. A corrupt file or value falls back to its default one
 * key at a time. Frame text must parse and format the same under any current culture.
 */
using System.Globalization;
using System.Text.Json;

namespace Zendevan.Tests;

public class SettingsTests
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Files are flat maps from key to string, so structured values such as shortcuts are stored as
    /// JSON text inside a string value.
    /// </summary>
    private static Dictionary<string, string> Saved(string file) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;

    /// <summary>A book whose one key is Dropped when its state is null.</summary>
    private sealed class FrameBook(string path) : SettingsBook<string?>(path, null)
    {
        /// <summary>
        /// Keys that are neither written nor listed here are kept, as "other" shows. Listing
        /// "frame" is what lets Commit(null) remove it.
        /// </summary>
        protected override IReadOnlyCollection<string> Dropped => ["frame"];
        protected override void Read(Dictionary<string, string> saved, ref string? state) => state = saved.GetValueOrDefault("frame");
        protected override Dictionary<string, string> Write(string? state) => state is null ? [] : new() { ["frame"] = state };
    }

    [Fact]
    public void CommonSettingsRoundTripKeepsUnknownKeys()
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, "common.json");
        File.WriteAllText(file, """{"otherTool":"kept"}""");
        var common = new CommonSettings(folder);
        Assert.Equal("ZENDEVAN", common.FilePrefix);
        common.SetOutputDirectory(Path.Combine(folder, "out"));
        common.SetFilePrefix("REC");
        common.SetShortcuts(new Dictionary<string, string> { ["record.start"] = "Ctrl+F9" });
        common.SetSaveSpeeds(new Dictionary<string, double> { ["h264"] = 2.5 });
        // A prefix containing a path separator is refused, and the earlier "REC" stays saved, as
        // the reload below confirms.
        Assert.Throws<ArgumentException>(() => common.SetFilePrefix("a/b"));

        var again = new CommonSettings(folder);
        Assert.Equal(Path.Combine(folder, "out"), again.OutputDirectory);
        Assert.Equal("REC", again.FilePrefix);
        Assert.Equal("Ctrl+F9", again.Shortcuts["record.start"]);
        Assert.Equal(2.5, again.SaveSpeeds!["h264"]);
        // The foreign key written before the first load survives every Set call.
        Assert.Equal("kept", Saved(file)["otherTool"]);

        // Reload picks up what another process wrote.
        new CommonSettings(folder).SetFilePrefix("CLIP");
        common.Reload();
        Assert.Equal("CLIP", common.FilePrefix);
    }

    [Fact]
    public void DroppedKeyGoesWhenWriteLeavesItOut()
    {
        var file = Path.Combine(NewFolder(), "book.json");
        File.WriteAllText(file, """{"other":"1"}""");
        var book = new FrameBook(file);
        book.Commit("1,2,3,4");
        Assert.Equal("1,2,3,4", new FrameBook(file).Current);
        book.Commit(null);
        var saved = Saved(file);
        Assert.False(saved.ContainsKey("frame"));
        Assert.Equal("1", saved["other"]);
    }

    /// <summary>Shortcuts.All comes from the keys part; this passes once it is merged.</summary>
    [Fact]
    public void ShortcutForFallsBackToTheDefault()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "common.json"), """{"shortcuts":"{\"record.start\":\"Ctrl+F9\"}"}""");
        var common = new CommonSettings(folder);
        Assert.Equal("Ctrl+F9", common.ShortcutFor("record.start"));
        var fallback = Shortcuts.Find("record.resume")?.Default;
        Assert.NotNull(fallback);
        Assert.Equal(fallback, common.ShortcutFor("record.resume"));
        Assert.Null(common.ShortcutFor("no.such.shortcut"));
    }

    [Fact]
    public void ParseFrameTakesOnlyFourFiniteNumbersWithPositiveSize()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, which would clash with the comma between
        // the four numbers. Parsing and formatting therefore must not follow the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal((-10, 20.5, 300, 200), SettingsBook<string>.ParseFrame("-10,20.5,300,200"));
            // Neither 0.1 nor -1/3 has an exact short decimal form. Getting them back equal shows
            // that FormatFrame writes enough digits to round-trip.
            var text = SettingsBook<string>.FormatFrame(0.1, -1.0 / 3, 1920, 1080.25);
            Assert.Equal((0.1, -1.0 / 3, 1920, 1080.25), SettingsBook<string>.ParseFrame(text));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // Each of these is refused: missing text, too few or too many parts, non-numbers, zero or
        // negative width or height, NaN, Infinity, and 1e400, which overflows double.
        foreach (var bad in new[] { null, "", "1,2,3", "1,2,3,4,5", "a,b,c,d", "1,2,0,5", "1,2,5,-1", "NaN,0,1,1", "0,0,Infinity,1", "1e400,0,1,1" })
            Assert.Null(SettingsBook<string>.ParseFrame(bad));
    }

    [Fact]
    public void CorruptFileOrValueKeepsTheDefaults()
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, "common.json");
        File.WriteAllText(file, "not json");
        var common = new CommonSettings(folder);
        Assert.Equal("ZENDEVAN", common.FilePrefix);
        // The default output folder ends in the default prefix.
        Assert.EndsWith("ZENDEVAN", common.OutputDirectory);
        Assert.Empty(common.Shortcuts);
        Assert.Null(common.SaveSpeeds);

        // A bad value falls back alone; the rest of the file is read.
        File.WriteAllText(file, """{"filePrefix":"REC","shortcuts":"{bad","forceHotkeys":"maybe"}""");
        // "maybe" is not a boolean, so forceHotkeys reads as false while filePrefix from the same
        // file still loads.
        common.Reload();
        Assert.Equal("REC", common.FilePrefix);
        Assert.Empty(common.Shortcuts);
        Assert.False(common.ForceHotkeys);
    }
}
